/*
 * Exercises the favorites service and picker over a machine folder whose Favorites and Recent
 * folders hold .lnk entries. Each link file's text is its target path. The tests check listing
 * order, link target properties, and parent loading up to the favorites root. They also check the
 * recent-places folder, reached by its own id, and its picker counterpart.
 */
using System;
using System.Linq;
using CloudStorageService;
using CloudStorageService.Local;
using CloudStoragePicker;
using CloudStoragePicker.PickerEntry;
using Xunit;

namespace CloudStorage.Tests
{
    public class FavoritesTests : IDisposable
    {
        /// <summary>
        /// Parsing-name ids for the favorites root and the recent-places folder; the service
        /// returns them unchanged as the folders' Id.
        /// </summary>
        const string FavoritesId = "::{323CA680-C24D-4099-B94D-446DD2D7249E}";
        const string RecentId = "::{22877a6d-37a1-461a-91b0-dbda5aaebc99}";
        readonly Machine _machine = new Machine();

        public FavoritesTests()
        {
            _machine.File("Drives/C/Docs/a.txt");
            // A link entry here is a text file whose content is the target path, as the
            // TargetSystemPath check shows.
            _machine.File("Favorites/a.lnk", @"C:\Docs\a.txt");
            _machine.File("Favorites/Docs.lnk", @"C:\Docs");
            _machine.Dir("Favorites/Folder");
            _machine.File("Recent/Docs.lnk", @"C:\Docs");
        }

        public void Dispose() => _machine.Dispose();

        [Fact]
        public void RootRecentPlacesAndLinkTargets()
        {
            ICloudService service = ServiceFactory.Create(KnownFolderKey.Favorites);
            ICloudFolder root = service.GetFolderById(FavoritesId, null);
            Assert.Equal(FavoritesId, root.Id);
            ICloudEntry[] entries = root.List(default).Result;
            // Link files keep their .lnk extension in Name; the plain Folder directory is listed
            // as an ICloudFolder.
            Assert.Equal(new[] { "a.lnk", "Docs.lnk", "Folder" }, entries.Select(e => e.Name));
            Assert.IsAssignableFrom<ICloudFolder>(entries[2]);

            var file = (ILinkFile)entries[0];
            Assert.True(file.TargetIsFileSystemFile);
            Assert.Equal(@"C:\Docs\a.txt", file.TargetSystemPath);
            var folder = (ILinkFile)entries[1];
            Assert.True(folder.TargetIsFileSystemFolder && !folder.TargetIsFileSystemFile);
            // The target parse name has the form Computer\C:\\Docs, with a doubled backslash after
            // the drive.
            Assert.Equal(@"Computer\C:\\Docs", folder.TargetParseName);
            Assert.IsAssignableFrom<ShellAPI.IShellItem>(folder.TargetShellItem);

            entries[2].Load().Wait();
            // A folder inside favorites resolves its parent to the favorites root on Load.
            Assert.Equal(FavoritesId, entries[2].Parent.Id);
            root.Load().Wait();
            Assert.Null(root.Parent);

            ICloudFolder recent = service.GetFolderById(RecentId, null);
            Assert.Equal(RecentId, recent.Id);
            // A recent entry's id is the recent-places id followed by a backslash and the entry
            // name.
            Assert.Equal(RecentId + @"\Docs.lnk", recent.List(default).Result.Single().Id);
        }

        [Fact]
        public void FavoritesPickerFilesAndRecentPlacesRoot()
        {
            var root = ComputerPickerTests.OpenRoot(PickerType.Favorite);
            Assert.IsType<FavoritesRootPickerFolder>(root);
            var files = root.List(IntPtr.Zero).Result.OfType<BasePickerFile>().ToArray();
            Assert.All(files, f => Assert.IsType<FavoritesPickerFile>(f));
            // A favorites file reports overlay index 0.
            Assert.Equal(0, files[0].DisplayInfo.overlayIndex);
            // The picker lists the recent-places root name in upper case, but the lookup below
            // succeeds with the lower-case form.
            Assert.Equal("::{22877A6D-37A1-461A-91B0-DBDA5AAEBC99}", root.ParserRootFoldersNames.Last());
            var recent = (IPickerFolder)root.GetParseRootFolder("::{22877a6d-37a1-461a-91b0-dbda5aaebc99}");
            Assert.Equal("Docs.lnk", recent.List(IntPtr.Zero).Result.Single().Name);
        }
    }
}
