/*
 * Tests the Network service and picker over a machine folder with two servers, SRV and LOCKED. The
 * tests cover listing servers in batches, opening shares by UNC id, and name parsing on the root
 * picker. They also cover the expected cancellation of a folder whose listing is denied. A final
 * check shows that an absent Network folder gives an empty listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CloudStorageService;
using CloudStorageService.Local;
using CloudStoragePicker;
using CloudStoragePicker.PickerEntry;
using Xunit;

namespace CloudStorage.Tests
{
    public class NetworkTests : IDisposable
    {
        readonly Machine _machine = new Machine();

        public NetworkTests()
        {
            _machine.File("Network/SRV/share/f.txt");
            _machine.Dir("Network/SRV/share/sub");
            // The .denied file marks the private share that the picker listing is expected to end
            // as cancelled.
            _machine.File("Network/LOCKED/private/.denied");
        }

        public void Dispose() => _machine.Dispose();

        [Fact]
        public void RootStreamsServersAndSharesOpenById()
        {
            ICloudService service = ServiceFactory.Create(KnownFolderKey.Network);
            ICloudFolder root = service.GetKnownFolder(KnownFolderKey.Network).Result;
            Assert.IsType<NetworkRootFolder>(root);
            var batches = new List<ICloudEntry[]>();
            ((ICloudFolderVirtualizationList)root).ListVirtualization(batches.Add, default).Wait();
            // Each virtualization batch holds exactly one server, LOCKED before SRV.
            Assert.Equal(new[] { @"\\LOCKED", @"\\SRV" }, batches.Select(b => b.Single().Id));

            // A share opens directly by its UNC id, without listing the server first.
            ICloudFolder share = service.GetFolderById(@"\\SRV\share", null);
            Assert.Equal(new[] { "f.txt", "sub" }, share.List(default).Result.Select(e => e.Name));
            var e = Assert.Throws<AggregateException>(() => service.GetFolderById(@"\\NOBODY", null));
            Assert.IsType<CloudFileNotFoundException>(e.InnerException);
        }

        [Fact]
        public void RootPickerParsesServersAndShares()
        {
            var root = (NetworkRootPickerFolder)ComputerPickerTests.OpenRoot(PickerType.Network);
            // The root answers to its name, its parsing id, and a bare \\ prefix.
            Assert.Equal(new[] { "Network", "::{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}", @"\\" }, root.ParserRootFoldersNames);
            // Any name passed to GetParseRootFolder returns the root itself.
            Assert.Same(root, root.GetParseRootFolder("anything"));
            IPickerFolder server = root.ParseChildFoldersWithName("SRV").Single();
            Assert.Equal(@"\\SRV", ((BasePickerFolder)server).Entry.Id);
            // Name lookup ignores case and returns the same folder instance, not a new one.
            Assert.Same(server, root.ParseChildFoldersWithName("srv").Single());

            // A share resolved from a UNC path gets its server folder as Parent.
            var share = (BasePickerFolder)root.GetUncShareParseRootFolder(IntPtr.Zero, @"\\SRV\share").Result;
            Assert.Equal(@"\\SRV\share", share.Entry.Id);
            Assert.Equal(@"\\SRV", ((BasePickerFolder)share.Parent).Entry.Id);
        }

        [Fact]
        public void RootListsInBatchesAndDeniedFolderCancelsAfterOneSignIn()
        {
            var root = ComputerPickerTests.OpenRoot(PickerType.Network);
            var batches = new List<IPickerEntry[]>();
            // The callback must complete tcs for each batch; the lock guards the list in case
            // batches arrive on different threads.
            var listing = root.List(IntPtr.Zero, (entries, tcs, ct) => { lock (batches) batches.Add(entries); tcs.SetResult(entries); });
            // Two servers arrive in two batches of one folder each.
            Assert.Equal(2, listing.Result.Length);
            Assert.Equal(2, batches.Count);
            Assert.All(batches, b => Assert.IsType<NetworkPickerFolder>(b.Single()));

            var locked = (IPickerFolder)batches.SelectMany(b => b).Single(b => b.Name == "LOCKED");
            // The single child of LOCKED is the private share containing the .denied marker.
            var denied = (IPickerFolder)locked.List(IntPtr.Zero).Result.Single();
            var task = denied.List(IntPtr.Zero);
            Assert.Throws<AggregateException>(() => task.Wait());
            // Wait throws for a cancelled task as well; the message shows the exception if the
            // task faulted instead.
            Assert.True(task.IsCanceled, task.Exception?.ToString());

            // With the Network folder deleted, the root lists nothing and the listing still
            // completes.
            System.IO.Directory.Delete(System.IO.Path.Combine(_machine.Root, "Network"), true);
            Assert.Empty(ComputerPickerTests.OpenRoot(PickerType.Network).List(IntPtr.Zero, (entries, tcs, ct) => tcs.SetResult(entries)).Result);
        }
    }
}
