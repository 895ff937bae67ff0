/*
 * Tests the library and HomeGroup services and pickers over .library-ms files. Each line of such a
 * file is one included folder path. Library entries carry composite ids: a path inside the
 * library, then '<', then the disk path. The tests resolve these ids back to entries, compute
 * parents from them, and map shell items and item-ID lists onto them. Operations on library
 * folders act on the real disk folders.
 */
using System;
using System.IO;
using System.Linq;
using CloudStorageService;
using CloudStorageService.Local;
using CloudStoragePicker;
using CloudStoragePicker.PickerEntry;
using Xunit;

namespace CloudStorage.Tests
{
    public class LibraryTests : IDisposable
    {
        readonly Machine _machine = new Machine();

        public LibraryTests()
        {
            _machine.File("Drives/C/Docs/Work/w.txt");
            _machine.File("Drives/C/Music/m.txt");
            _machine.Dir("Drives/C/Music/Sub");
            // Each newline-separated line is a folder the library includes; Docs comes first, so
            // it becomes the default folder.
            _machine.File("Libraries/Docs.library-ms", "C:\\Docs\nC:\\Music\n");
            // A library file with no folder lines, so listing it must fail.
            _machine.File("Libraries/Empty.library-ms", "");
            // A HomeGroup member folder holding one library that includes C:\Music.
            _machine.File("HomeGroup/ALICE/Pics.library-ms", "C:\\Music\n");
        }

        public void Dispose() => _machine.Dispose();

        [Fact]
        public void LibrariesListTheirFoldersAndIdsResolveBack()
        {
            ICloudService service = ServiceFactory.Create(KnownFolderKey.Library);
            ICloudFolder root = service.GetKnownFolder(KnownFolderKey.AllFolder).Result;
            ICloudEntry[] libraries = root.List(default).Result;
            // Library names drop the .library-ms extension.
            Assert.Equal(new[] { "Docs", "Empty" }, libraries.Select(l => l.Name));
            var docs = (ICloudFolder)libraries[0];
            var library = (ISubLibrary)docs;
            // The default folder is the library's first folder, matching
            // ShellLibrary.GetDefaultSaveFolder, which returns the first folder or null.
            Assert.Equal(@"C:\Docs", library.DefaultFolderPath);
            // The part of the id after '<' is the disk path.
            Assert.Equal(@"C:\Docs", library.DefaultFolder.Id.Split('<')[1]);
            Assert.Equal(new[] { @"C:\Docs", @"C:\Music" }, library.GetAllFolderPath);
            // A library with no folders fails to list with CloudLibraryNotIncludeFolderException.
            var e = Assert.Throws<AggregateException>(() => ((ICloudFolder)libraries[1]).List(default).Wait());
            Assert.IsType<CloudLibraryNotIncludeFolderException>(e.InnerException);

            ICloudEntry[] folders = docs.List(default).Result;
            // Ids read as library file, backslash, folder name, then '<' and the disk path, e.g.
            // Docs.library-ms\Music<C:\Music.
            Assert.Equal(new[] { @"Docs.library-ms\Docs<C:\Docs", @"Docs.library-ms\Music<C:\Music" }, folders.Select(f => f.Id));
            // Creating a file in the library's Music folder writes it into C:\Music on disk.
            ICloudFile created = ((ICloudFolder)folders[1]).CreateFile("new.txt", default).Result;
            Assert.True(System.IO.File.Exists(Path.Combine(_machine.Root, "Drives/C/Music/new.txt")));

            // A nested id keeps the library path before '<', and lookup returns it unchanged.
            ICloudFolder work = service.GetFolderById(@"Docs.library-ms\Docs\Work<C:\Docs\Work", null);
            Assert.Equal(@"Docs.library-ms\Docs\Work<C:\Docs\Work", work.Id);
            work.Load().Wait();
            // Load gives Work's parent as the library's Docs folder id.
            Assert.Equal(@"Docs.library-ms\Docs<C:\Docs", work.Parent.Id);
            // With no library prefix, Load still resolves the parent from the disk path after '<'.
            ICloudFolder loose = service.GetFolderById(@"Work<C:\Docs\Work", null);
            loose.Load().Wait();
            Assert.Equal(@"C:\Docs", loose.Parent.Id.Split('<')[1]);
            // For a file, the prefix before '<' is replaced by the disk path, so both halves
            // become C:\Music\new.txt.
            Assert.Equal(@"C:\Music\new.txt<C:\Music\new.txt", service.GetFileById(@"x<C:\Music\new.txt").Id);

            var local = (ILocalService)service;
            var item = (ShellAPI.IShellItem)((ILocalItem)docs.List(default).Result[0]).ShellItem;
            // A parsing name that reaches Work through the Docs library, without naming the Docs
            // folder.
            ShellAPI.NativeMethods.SHCreateItemFromParsingName(@"::{031E4825-7B94-4dc3-B131-E946B44C8DD5}\Docs.library-ms\Work", null, Guid.Empty, out var inLibrary);
            ShellAPI.NativeMethods.SHGetIDListFromObject(inLibrary, out IntPtr pidl);
            // The id mirrors that parsing name (Docs.library-ms\Work), while the disk half still
            // names C:\Docs\Work.
            Assert.Equal(@"Docs.library-ms\Work<C:\Docs\Work", local.TryGetFolderByPIDL(pidl).Id);
            ShellAPI.NativeMethods.SHCreateItemFromParsingName(@"::{031E4825-7B94-4dc3-B131-E946B44C8DD5}\Docs.library-ms\m.txt", null, Guid.Empty, out var file);
            // m.txt is found through the library even though it lives in the second folder,
            // C:\Music.
            Assert.Equal(@"Docs.library-ms\m.txt<C:\Music\m.txt", local.TryGetEntryByShellItem(file).Id);
        }

        [Fact]
        public void HomeGroupListsMembersLibrariesAndContents()
        {
            ICloudService service = ServiceFactory.Create(KnownFolderKey.HomeGroup);
            ICloudFolder root = service.GetKnownFolder(KnownFolderKey.AllFolder).Result;
            var alice = (ICloudFolder)root.List(default).Result.Single();
            Assert.Equal("ALICE", alice.Name);
            var pics = (ICloudFolder)alice.List(default).Result.Single();
            // A HomeGroup library id is the member library path, then '<' and the disk path of its
            // folder.
            Assert.Equal(@"::{B4FB3F98-C1EA-428d-A78A-D1F5659CBA93}\ALICE\Pics.library-ms<C:\Music", pics.Id);
            ICloudEntry[] contents = pics.List(default).Result;
            // The library lists the contents of C:\Music directly: m.txt and Sub.
            Assert.Equal(new[] { "m.txt", "Sub" }, contents.Select(c => c.Name));
            Assert.Equal(pics.Id, service.GetFolderById(pics.Id, null).Id);
            var sub = service.GetFolderById(contents[1].Id, null);
            sub.Load().Wait();
            // The Sub folder's parent resolves to the HomeGroup library entry itself.
            Assert.Equal(pics.Id, sub.Parent.Id);
        }

        [Fact]
        public void LibraryAndHomeGroupPickers()
        {
            // Opening with forcedExpanded true yields Expanded; PickerTests checks that false
            // yields Collapsed.
            var root = ComputerPickerTests.OpenRoot(PickerType.Library, true);
            Assert.IsType<LibraryRootPickerFolder>(root);
            Assert.Equal(DefaultExpandStatus.Expanded, root.DefaultExpandStatus);
            var docs = (IPickerFolder)root.List(IntPtr.Zero).Result[0];
            Assert.IsType<LibraryPickerFolder>(docs);
            // The picker's parse name puts the library under Libraries, without the extension.
            Assert.Equal(@"Libraries\Docs", docs.ParseName);

            var homeGroup = ComputerPickerTests.OpenRoot(PickerType.HomeGroup);
            Assert.IsType<HomegroupRootPickerFolder>(homeGroup);
            // The HomeGroup member is shown as a network picker folder.
            Assert.IsType<NetworkPickerFolder>(homeGroup.List(IntPtr.Zero).Result.Single());
        }
    }
}
