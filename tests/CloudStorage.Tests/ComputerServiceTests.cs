/*
 * Runs the Computer cloud service against a fake machine folder. The tests cover drive listing,
 * entry sizes and dates, hidden-file filtering, lookup by id, and lazy parent loading through
 * Load. They also cover round trips from shell items and item-ID lists back to service entries.
 * Every async call is awaited with Result or Wait, so failures arrive as AggregateException.
 */
using System;
using System.IO;
using System.Linq;
using CloudStorageService;
using CloudStorageService.Local;
using Xunit;

namespace CloudStorage.Tests
{
    public class ComputerServiceTests : IDisposable
    {
        readonly Machine _machine = new Machine();
        readonly ICloudService _service;

        public ComputerServiceTests()
        {
            // "twelve bytes" is 12 characters, which is the FileSize checked for report.txt later.
            _machine.File("Drives/C/Docs/report.txt", "twelve bytes");
            _machine.File("Drives/C/notes.txt");
            // Hidden by default because Machine clears SHELLAPI_SHOW_HIDDEN in its constructor.
            _machine.File("Drives/C/.hidden.txt");
            _machine.Dir("Drives/D");
            _service = ServiceFactory.Create(KnownFolderKey.Computer);
        }

        public void Dispose() => _machine.Dispose();

        /// <summary>
        /// Lists synchronously with a default cancellation token.
        /// </summary>
        ICloudEntry[] List(ICloudFolder folder) => folder.List(default).Result;

        [Fact]
        public void RootListsDrivesAndADriveListsItsEntries()
        {
            ICloudFolder root = _service.GetKnownFolder(KnownFolderKey.Computer).Result;
            ICloudEntry[] drives = List(root);
            // Ids keep the trailing backslash (C:\), but display names drop it (C:).
            Assert.Equal(new[] { @"C:\", @"D:\" }, drives.Select(d => d.Id));
            Assert.Equal(new[] { "C:", "D:" }, drives.Select(d => d.Name));

            ICloudEntry[] entries = List((ICloudFolder)drives[0]);
            // .hidden.txt is absent here because the show-hidden setting is off.
            Assert.Equal(new[] { "Docs", "notes.txt" }, entries.Select(e => e.Name));
            Assert.Equal(@"C:\Docs", entries[0].Id);
            Assert.IsAssignableFrom<ICloudFolder>(entries[0]);
            var report = (ICloudFile)List((ICloudFolder)entries[0]).Single();
            Assert.Equal(12, report.FileSize);
            // The modified date must match the file's disk timestamp to within one second.
            Assert.Equal(File.GetLastWriteTime(Path.Combine(_machine.Root, "Drives/C/Docs/report.txt")), report.ModifiedDate, TimeSpan.FromSeconds(1));
        }

        [Fact]
        public void HiddenItemsFollowTheShowHiddenSetting()
        {
            ICloudFolder c = _service.GetFolderById(@"C:\", null);
            Assert.DoesNotContain(List(c), e => e.Name == ".hidden.txt");
            // The same folder object is listed again after the variable is set, so the setting is
            // read each time the folder is listed, not when the folder is created.
            Environment.SetEnvironmentVariable("SHELLAPI_SHOW_HIDDEN", "1");
            Assert.Contains(List(c), e => e.Name == ".hidden.txt");
        }

        [Fact]
        public void UnknownIdsFailWithNotFound()
        {
            // Lookup by id is synchronous, but a missing path throws an AggregateException that
            // wraps CloudFileNotFoundException; an unknown drive letter fails the same way.
            var e = Assert.Throws<AggregateException>(() => _service.GetFolderById(@"C:\missing", null));
            Assert.IsType<CloudFileNotFoundException>(e.InnerException);
            e = Assert.Throws<AggregateException>(() => _service.GetFileById(@"Q:\a.txt"));
            Assert.IsType<CloudFileNotFoundException>(e.InnerException);
        }

        [Fact]
        public void EntriesAreFoundByIdAndLoadResolvesTheParent()
        {
            ICloudFile file = _service.GetFileById(@"C:\Docs\report.txt");
            // An entry fetched by id has no Parent until Load resolves it, one level per Load
            // call.
            Assert.Null(file.Parent);
            file.Load().Wait();
            Assert.Equal(@"C:\Docs", file.Parent.Id);
            file.Parent.Load().Wait();
            Assert.Equal(@"C:\", file.Parent.Parent.Id);

            // The AllFolder root stays parentless even after Load.
            ICloudFolder root = _service.GetKnownFolder(KnownFolderKey.AllFolder).Result;
            root.Load().Wait();
            Assert.Null(root.Parent);
        }

        [Fact]
        public void ShellItemsAndItemListsGiveTheSameEntryBack()
        {
            var local = (ILocalService)_service;
            var docs = (ILocalItem)_service.GetFolderById(@"C:\Docs", null);
            // Turns the Docs shell item into an item-ID list, which TryGetFolderByPIDL must map
            // back to the same id.
            ShellAPI.NativeMethods.SHGetIDListFromObject((ShellAPI.IShellItem)docs.ShellItem, out IntPtr pidl);
            Assert.Equal(@"C:\Docs", local.TryGetFolderByPIDL(pidl).Id);
            // The ID list is COM task memory, so the caller frees it.
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pidl);

            var file = (ILocalItem)_service.GetFileById(@"C:\notes.txt");
            ICloudEntry entry = local.TryGetEntryByShellItem(file.ShellItem);
            Assert.IsAssignableFrom<ICloudFile>(entry);
            Assert.Equal(@"C:\notes.txt", entry.Id);

            // A UNC share lies outside the Computer service, so the shell item for it maps to
            // null.
            _machine.Dir("Network/SRV/share");
            ShellAPI.NativeMethods.SHCreateItemFromParsingName(@"\\SRV\share", null, Guid.Empty, out var outside);
            Assert.Null(local.TryGetEntryByShellItem(outside));
        }
    }
}
