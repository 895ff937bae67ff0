/*
 * Covers create, rename, move, copy, delete and recycle on the Computer service, both per entry
 * and in batches through ICloudMultiEntryOp. It also covers the undo delegates returned for those
 * operations. Each test checks results on disk under drive C: of a fresh machine folder. The src
 * tree holds a.txt, b.txt and Sub/c.txt, and dst already has a Sub folder with old.txt, so moves
 * and copies of Sub merge into an existing folder. Helpers re-list folders on every call, so each
 * lookup reflects the current disk state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CloudStorageService;
using CloudStorageService.Local;
using Xunit;

namespace CloudStorage.Tests
{
    public class FileOperationTests : IDisposable
    {
        readonly Machine _machine = new Machine();
        readonly ICloudService _service;
        /// <summary>
        /// Drive C: root, fetched once; the helpers below re-list it on every call.
        /// </summary>
        readonly ICloudFolder _c;

        public FileOperationTests()
        {
            _machine.File("Drives/C/src/a.txt", "aaaa");
            _machine.File("Drives/C/src/b.txt", "bbbbbb");
            _machine.File("Drives/C/src/Sub/c.txt", "cc");
            _machine.File("Drives/C/dst/Sub/old.txt", "old");
            _service = ServiceFactory.Create(KnownFolderKey.Computer);
            _c = _service.GetFolderById(@"C:\", null);
        }

        public void Dispose() => _machine.Dispose();

        /// <summary>
        /// Maps a path relative to drive C: onto the real file under the machine folder.
        /// </summary>
        string OnDisk(string path) => Path.Combine(_machine.Root, "Drives/C", path);
        /// <summary>
        /// Single throws if the name is missing, so a lookup of a moved or deleted entry fails
        /// loudly.
        /// </summary>
        ICloudEntry Child(ICloudFolder folder, string name) => folder.List(default).Result.Single(e => e.Name == name);
        ICloudFolder Folder(string name) => (ICloudFolder)Child(_c, name);
        ICloudEntry Src(string name) => Child(Folder("src"), name);

        [Fact]
        public void CreateFolderAndFileAndUndoTheFile()
        {
            ICloudFolder dst = Folder("dst");
            // Creating a folder returns an entry whose id is the drive-form path of the new
            // directory.
            ICloudFolder made = dst.CreateFolder("New", default).Result;
            Assert.Equal(@"C:\dst\New", made.Id);
            Assert.True(Directory.Exists(OnDisk("dst/New")));

            // The create task is kept because the undo delegate is taken from the task itself.
            var task = dst.CreateFile("n.txt", default);
            Assert.Equal(@"C:\dst\n.txt", task.Result.Id);
            Assert.True(File.Exists(OnDisk("dst/n.txt")));
            ((IControllableTask)dst).TakeUndoTask(task, null)(new CloudEntryReplaceList()).Wait();
            // Running the undo delegate taken above removed the created file.
            Assert.False(File.Exists(OnDisk("dst/n.txt")));

            // A 256-character name makes the task fault with CloudNameTooLongException.
            var e = Assert.Throws<AggregateException>(() => dst.CreateFile(new string('x', 256), default).Wait());
            Assert.IsType<CloudNameTooLongException>(e.InnerException);
        }

        [Fact]
        public void ReadOnlyFolderOffersNoFileCreation()
        {
            Assert.True(Folder("dst").Capability.HasFlag(EntryCapability.CanCreateFile));
            // Setting ReadOnly on the directory makes a fresh lookup drop CanCreateFile;
            // Machine.Dispose clears the attribute before deleting.
            File.SetAttributes(OnDisk("dst"), FileAttributes.ReadOnly | FileAttributes.Directory);
            Assert.False(Folder("dst").Capability.HasFlag(EntryCapability.CanCreateFile));
        }

        [Fact]
        public void RenameRenamesOnDisk()
        {
            // Rename returns a new entry whose id has the new name, and the old file is gone from
            // disk.
            ICloudEntry renamed = Src("a.txt").Rename("z.txt").Result;
            Assert.Equal(@"C:\src\z.txt", renamed.Id);
            Assert.True(File.Exists(OnDisk("src/z.txt")));
            Assert.False(File.Exists(OnDisk("src/a.txt")));
        }

        [Fact]
        public void MoveAndCopyAreUndone()
        {
            ICloudFolder dst = Folder("dst");
            ICloudEntry file = Src("a.txt");
            // The move task is kept so its undo can be run later.
            var move = file.Move(dst);
            Assert.Equal(@"C:\dst\a.txt", move.Result.Id);
            // dst already contains Sub, so moving src\Sub merges: afterwards dst\Sub holds both
            // c.txt and old.txt.
            Src("Sub").Move(Folder("dst")).Wait();
            Assert.False(Directory.Exists(OnDisk("src/Sub")));
            Assert.True(File.Exists(OnDisk("dst/Sub/c.txt")) && File.Exists(OnDisk("dst/Sub/old.txt")));
            // src\Sub no longer exists after the move, so copying the merged dst\Sub back
            // recreates it, old.txt included.
            ICloudEntry copied = Child(Folder("dst"), "Sub").Copy(Folder("src")).Result;
            Assert.Equal(@"C:\src\Sub", copied.Id);
            Assert.True(File.Exists(OnDisk("src/Sub/old.txt")));

            var changes = new List<Tuple<ICloudEntry, ICloudEntry>>();
            ((IControllableTask)file).TakeUndoTask(move, (a, b) => changes.Add(Tuple.Create(a, b)))(null).Wait();
            // Undoing the move brings a.txt back, and the callback gets the pair (moved entry,
            // original entry) checked below.
            Assert.True(File.Exists(OnDisk("src/a.txt")));
            Assert.False(File.Exists(OnDisk("dst/a.txt")));
            Assert.Same(move.Result, changes.Single().Item1);
            Assert.Same(file, changes.Single().Item2);
        }

        [Fact]
        public void CopyIntoItsOwnFolderIsUndoneByRemovingTheCopy()
        {
            ICloudEntry file = Src("b.txt");
            // Copying into the file's own folder adds " - Copy" before the extension, so b.txt
            // becomes "b - Copy.txt".
            var copy = file.Copy(Folder("src"));
            Assert.Equal(@"C:\src\b - Copy.txt", copy.Result.Id);
            ICloudEntry removed = null;
            ((IControllableTask)file).TakeUndoTask(copy, (a, b) => removed = a)(null).Wait();
            // Undoing that copy deletes the copy, and the callback's first argument is the copied
            // entry.
            Assert.False(File.Exists(OnDisk("src/b - Copy.txt")));
            Assert.Same(copy.Result, removed);
        }

        [Fact]
        public void DeleteAndRecycleWithUndo()
        {
            // Delete removes the file permanently, with no recycle-bin copy.
            Src("a.txt").Delete().Wait();
            Assert.False(File.Exists(OnDisk("src/a.txt")));

            ICloudEntry b = Src("b.txt");
            var recycle = b.MoveToRecycleBin(IntPtr.Zero);
            recycle.Wait();
            Assert.False(File.Exists(OnDisk("src/b.txt")));
            // The recycled file lands in the drive's $Recycle.Bin folder as exactly one file.
            Assert.Single(Directory.GetFiles(OnDisk("$Recycle.Bin")));
            ((IControllableTask)b).TakeUndoTask(recycle, null)(null).Wait();
            // Undoing the recycle restores the original content, not just the name.
            Assert.Equal("bbbbbb", File.ReadAllText(OnDisk("src/b.txt")));
        }

        [Fact]
        public void BatchMoveReportsProgressAndIsUndoneIncludingAMerge()
        {
            // The service object itself implements the batch operations.
            var op = (ICloudMultiEntryOp)_service;
            ICloudEntry[] entries = { Src("a.txt"), Src("b.txt"), Src("Sub") };
            var progress = new List<ProgressStatusData>();
            // progress.Add receives each ProgressStatusData the batch move reports.
            IFileMultiOpResult result = op.Move(entries, Folder("dst"), default, progress.Add).Result;
            // GetResult maps each source entry to its moved entry.
            Assert.Equal(new[] { @"C:\dst\a.txt", @"C:\dst\b.txt", @"C:\dst\Sub" }, entries.Select(e => result.GetResult()[e].Id));
            Assert.True(File.Exists(OnDisk("dst/Sub/c.txt")));
            Assert.NotEmpty(progress);
            // Merging Sub into the existing dst\Sub does not count as a duplicate file, because no
            // file names clash.
            Assert.False(result.HasDuplicateFiles());

            // The undo delegate accepts null arguments and a default token.
            result.GetUndoFunc(null)(null, default, null).Wait();
            Assert.True(File.Exists(OnDisk("src/a.txt")) && File.Exists(OnDisk("src/b.txt")) && File.Exists(OnDisk("src/Sub/c.txt")));
            Assert.False(File.Exists(OnDisk("dst/a.txt")) || File.Exists(OnDisk("dst/Sub/c.txt")));
            // Undo moves back only what the batch moved, so old.txt, which was already in dst\Sub,
            // stays.
            Assert.True(File.Exists(OnDisk("dst/Sub/old.txt")));
        }

        [Fact]
        public void BatchCopyDeleteAndRecycle()
        {
            var op = (ICloudMultiEntryOp)_service;
            ICloudEntry[] files = { Src("a.txt"), Src("b.txt") };
            IFileMultiOpResult copy = op.Copy(files, Folder("dst"), default, null).Result;
            // Both files were copied, so both result values are non-null.
            Assert.Equal(2, copy.GetResult().Values.Count(v => v != null));
            copy.GetUndoFunc(null)(null, default, null).Wait();
            Assert.False(File.Exists(OnDisk("dst/a.txt")));

            // Batch recycle removes both source files; its undo below puts them back.
            IFileMultiOpResult recycled = op.MoveEntriesToRecycleBin(files, IntPtr.Zero, default, null).Result;
            Assert.False(File.Exists(OnDisk("src/a.txt")));
            recycled.GetUndoFunc(null)(null, default, null).Wait();
            Assert.True(File.Exists(OnDisk("src/a.txt")) && File.Exists(OnDisk("src/b.txt")));

            op.DeleteEntries(new[] { Src("a.txt"), Src("b.txt") }, default, null).Wait();
            // GetFiles counts files only, so the remaining Sub directory does not affect this
            // check.
            Assert.Empty(Directory.GetFiles(OnDisk("src")));
        }

        [Fact]
        public void BatchRulesCancelAndForeignEntries()
        {
            var op = (ICloudMultiEntryOp)_service;
            // A token that is already cancelled makes the copy fail with
            // CloudOperationCancelledByUserException before anything is written.
            var e = Assert.Throws<AggregateException>(() => op.Copy(new[] { Src("a.txt") }, Folder("dst"), new CancellationToken(true), null).Wait());
            Assert.IsType<CloudOperationCancelledByUserException>(e.InnerException);
            Assert.False(File.Exists(OnDisk("dst/a.txt")));

            // Move is called without waiting, so the ArgumentException for the foreign entry is
            // thrown synchronously, and a.txt stays in place.
            Assert.IsType<ArgumentException>(Record.Exception(() => { op.Move(new[] { Src("a.txt"), new ForeignEntry() }, Folder("dst"), default, null); }));
            Assert.True(File.Exists(OnDisk("src/a.txt")));

            // A different a.txt now sits in dst, so copying a.txt there clashes, while copying
            // b.txt does not.
            _machine.File("Drives/C/dst/a.txt", "other");
            Assert.False(op.Copy(new[] { Src("b.txt") }, Folder("dst"), default, null).Result.HasDuplicateFiles());
            Assert.True(op.Copy(new[] { Src("a.txt"), Src("Sub") }, Folder("dst"), default, null).Result.HasDuplicateFiles());
        }

        /// <summary>
        /// An ICloudEntry that does not come from the local service; every member is a fixed value
        /// or null.
        /// </summary>
        class ForeignEntry : ICloudEntry
        {
            public string Id => "x"; public string Name => "x"; public ICloudFolder Parent => null; public bool Loaded => true;
            public DateTime CreateDate => default; public DateTime ModifiedDate => default; public EntryCapability Capability => 0;
            public System.Threading.Tasks.Task Load() => null; public System.Threading.Tasks.Task<ICloudEntry> Rename(string n) => null;
            public System.Threading.Tasks.Task<ICloudEntry> Move(ICloudFolder f) => null; public System.Threading.Tasks.Task<ICloudEntry> Move(ICloudFolder f, string n) => null;
            public System.Threading.Tasks.Task<ICloudEntry> Copy(ICloudFolder f) => null; public System.Threading.Tasks.Task<ICloudEntry> Copy(ICloudFolder f, string n) => null;
            public System.Threading.Tasks.Task Delete(CancellationToken c = default) => null; public System.Threading.Tasks.Task MoveToRecycleBin(IntPtr o, CancellationToken c = default) => null;
            public System.Threading.Tasks.Task<ICloudEntry> Restore() => null; public System.Threading.Tasks.Task<Uri> GetSharedLink() => null;
            public System.Threading.Tasks.Task TrashDelete(CancellationToken c = default) => null;
        }
    }
}
