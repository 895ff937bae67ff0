/*
 * Exposes one shell known folder, located by GUID, as a cloud service whose entries wrap shell
 * items. Nearly every shell call runs on an STA thread through StartNewTaskInSTA, and the
 * lookup-by-id methods block on that task's Result. Whether an item is the root is decided by
 * comparing its reference path with the root folder's path, which is cached on first use. That
 * test steers which folder class CreateFolder and CreateFolderByOld build and where LoadParent
 * stops. Batch move, copy and recycle operations fill a FileBatchOpConsequence during the shell
 * operation. They hand it to LocalMultiFileOpResult, together with a map from each source entry to
 * its resulting entry, and its undo function calls the batch's Undo.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.Extension;
using System.Runtime.InteropServices.ComTypes;

namespace CloudStorageService.Local
{
    internal class LocalService : ICloudService, ICloudMultiEntryOp, ILocalService
    {
        public const char ID_SEPARATOR = '<';
        public const char PATH_SEPARATOR = '\\';
        /// <summary>
        /// Taken from the external STA thread when one exists at construction; otherwise it stays
        /// null.
        /// </summary>
        private readonly TaskScheduler _taskScheduler = null;
        /// <summary>
        /// The single folder key this service stands for; GetKnownFolder accepts it and
        /// SupportedFolders returns it.
        /// </summary>
        private readonly KnownFolderKey _defaultKey;
        private readonly Guid _folderGuid;
        /// <summary>
        /// Reference path of the root folder. IsItemARoot fills it on first use and reuses it
        /// afterwards.
        /// </summary>
        private string _rootPath;

        public LocalService(KnownFolderKey defaultFolder, Guid folderGuid)
        {
            if (ExternalManager.ExternalThread != null)
            {
                _taskScheduler = ExternalManager.ExternalThread.STATaskScheduler;
            }
            _defaultKey = defaultFolder;
            _folderGuid = folderGuid;
            _rootPath = null;
        }

        #region CloudService Interface Implementation
        public CloudCapability GetCapability()
        {
            // The only capability advertised; trash and account features all report unsupported or
            // throw.
            return CloudCapability.CanLinkToFolder;
        }

        public Task Login()
        {
            // Local folders have no sign-in, so both Login and Logout complete at once.
            return Task.Factory.CompletedTask();
        }

        public Task Logout()
        {
            return Task.Factory.CompletedTask();
        }

        public KnownFolderKey SupportedFolders
        {
            get { return _defaultKey; }
        }

        public bool IsEmptyTrashSupport { get { return false; } }
        public Task EmptyTrash()
        {
            throw new NotSupportedException();
        }

        public bool SupportGetTrashedItems { get { return false; } }
        public Task<ICloudEntry[]> GetTrashedItems(CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotSupportedException();
        }

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            throw new NotSupportedException();
        }

        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            // AllFolder, Recent and the service's own key are accepted, and all three resolve to
            // the same root folder. Any other key throws synchronously, before any task starts.
            if (key != KnownFolderKey.AllFolder && key != KnownFolderKey.Recent && key != _defaultKey)
            {
                throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
            }

            return Task<ICloudFolder>.Factory.StartNewTaskInSTA(() =>
            {
                ShellAPI.IShellItem item = GetRootShellItem();
                // A root that cannot be resolved gives a completed task with a null folder rather
                // than a faulted one.
                if (item == null) return null;

                return CreateRootFolder(item);
            });
        }

        /// <summary>
        /// Virtual so a derived service can supply another root; IsShellItemListValid compares
        /// against whatever this returns.
        /// </summary>
        protected virtual ShellAPI.IShellItem GetRootShellItem()
        {
            return LocalAPI.GetShellItemByGuid(_folderGuid);
        }

        protected virtual ICloudFolder CreateRootFolder(ShellAPI.IShellItem item)
        {
            return CreateFolder(item, null);
        }

        /// <summary>
        /// Blocks the caller until the STA task finishes. The id is a shell parsing name. An
        /// unresolvable id throws CloudFileNotFoundException, which reaches the caller wrapped in
        /// an AggregateException through Result. The entry is built with no parent.
        /// </summary>
        public virtual ICloudFile GetFileById(string fileId, string filename = null)
        {
            return Task<ICloudFile>.Factory.StartNewTaskInSTA(() =>
            {
                return CreateFile(CreateShellItem(fileId), null);
            }).Result;
        }

        public virtual ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            return Task<ICloudFolder>.Factory.StartNewTaskInSTA(() =>
            {
                return CreateFolder(CreateShellItem(folderId), null);
            }).Result;
        }

        /// <summary>
        /// Returns a folder only when the PIDL resolves to an item under this service's root. A
        /// PIDL that does not resolve at all throws instead of returning null.
        /// </summary>
        public virtual ICloudFolder TryGetFolderByPIDL(IntPtr pidl)
        {
            return Task<ICloudFolder>.Factory.StartNewTaskInSTA(() =>
            {
                var itemList = CreateShellItemListByPIDL(pidl);
                if (IsShellItemListValid(itemList))
                    return CreateFolder(itemList[0], null);

                return null;
            }).Result;
        }

        public virtual ICloudEntry TryGetEntryByShellItem(object item)
        {
            return Task<ICloudEntry>.Factory.StartNewTaskInSTA(() =>
            {
                ShellAPI.IShellItem thisItem = item as ShellAPI.IShellItem;
                var itemList = CreateShellItemListByItem(thisItem);

                if (!IsShellItemListValid(itemList))
                    return null;
                // Files are tested before folders; a valid item that is neither gives null.
                if (LocalAPI.IsFileSystemFile(thisItem))
                    return CreateFile(itemList[0], null);
                else if (LocalAPI.IsFileSystemFolder(thisItem))
                    return CreateFolder(itemList[0], null);
                return null;
            }).Result;
        }

        /// <summary>
        /// itemList runs from the item up to its topmost ancestor, so a single element means the
        /// item has no parent and is rejected. Otherwise the ancestor one step below the top must
        /// match the root item. For a chain [item, X, root, top], Count - 2 is 2, which selects
        /// root, so the check passes.
        /// </summary>
        private bool IsShellItemListValid(List<ShellAPI.IShellItem> itemList)
        {
            if (itemList.Count == 1) return false;

            // only allow subFolders under LocalService root folder
            ShellAPI.IShellItem rootItem = GetRootShellItem();
            if (!FileOperation.CompareIShellItem(itemList[itemList.Count - 2], rootItem))
                return false;
            return true;
        }

        protected ShellAPI.IShellItem CreateShellItem(string itemId)
        {
            // A null result from parsing becomes CloudFileNotFoundException carrying the id.
            ShellAPI.IShellItem item = LocalAPI.CreateItemWithParsingName(itemId);
            if (item == null)
                throw new CloudFileNotFoundException(itemId);

            return item;
        }

        protected ShellAPI.IShellItem CreateShellItem(IntPtr pidl)
        {
            ShellAPI.IShellItem item = LocalAPI.CreateItemFromIDList(pidl);
            if (item == null)
                throw new CloudFileNotFoundException(string.Empty);

            return item;
        }

        /// <summary>
        /// Builds the ancestor chain: index 0 is the item, and each later element is the parent of
        /// the one before. The chain ends when GetParent returns a non-zero HRESULT, which it does
        /// at the top of the shell namespace.
        /// </summary>
        protected List<ShellAPI.IShellItem> CreateShellItemListByPIDL(IntPtr pidl)
        {
            ShellAPI.IShellItem lastItem = CreateShellItem(pidl);
            var itemList = new List<ShellAPI.IShellItem>();
            itemList.Add(lastItem);

            while (true)
            {
                ShellAPI.IShellItem item;
                if (itemList[itemList.Count - 1].GetParent(out item) != 0)
                    break;

                itemList.Add(item);
            }

            return itemList;
        }

        /// <summary>
        /// The ID list from SHGetIDListFromObject is released with FreeCoTaskMem in the finally
        /// block, so it is freed even when building the chain throws.
        /// </summary>
        protected List<ShellAPI.IShellItem> CreateShellItemListByItem(ShellAPI.IShellItem item)
        {
            IntPtr pidl;
            ShellAPI.NativeMethods.SHGetIDListFromObject(item, out pidl);

            try
            {
                return CreateShellItemListByPIDL(pidl);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pidl);
            }
        }

        public Task<CloudQuota> GetQuota()
        {
            // Fixed figures of 1024 available out of 1024 total, so the quota always reads as
            // unused.
            return Task<CloudQuota>.Factory.CompletedTask(new CloudQuota() { available = 1024, total = 1024 });
        }

        #endregion

        #region other method
        /// <summary>
        /// Root items get a special class only when the service's key is Network or Computer. Every
        /// other item, and the root under any other key, becomes a plain LocalFolder.
        /// </summary>
        internal virtual LocalFolder CreateFolder(ShellAPI.IShellItem item, ICloudFolder parent)
        {
            if (_defaultKey == KnownFolderKey.Network && IsItemARoot(item))
                return new NetworkRootFolder(item, parent, this);
            else if (_defaultKey == KnownFolderKey.Computer && IsItemARoot(item))
                return new ComputerFolder(item, parent, this);
            return new LocalFolder(item, parent, this);
        }

        /// <summary>
        /// Like CreateFolder but passes oldEntry into the new object; only the Network root is
        /// special-cased here, and a Computer root becomes a plain LocalFolder.
        /// </summary>
        internal virtual LocalFolder CreateFolderByOld(ShellAPI.IShellItem item, ICloudFolder parent, LocalEntry oldEntry)
        {
            if (_defaultKey == KnownFolderKey.Network && IsItemARoot(item))
                return new NetworkRootFolder(item, parent, this, oldEntry);
            return new LocalFolder(item, parent, this, oldEntry);
        }

        internal virtual LocalFile CreateFile(ShellAPI.IShellItem item, ICloudFolder parent)
        {
            ShellAPI.SFGAO attributes;
            // GetAttributes returns S_OK (0) only when every requested attribute is set, so 0 here
            // means the item is a shell link.
            if (item.GetAttributes(ShellAPI.SFGAO.LINK, out attributes) == 0)
                return new LocalLinkFile(item, parent, this);
            return new LocalFile(item, parent, this);
        }

        internal virtual LocalFile CreateFileByOld(ShellAPI.IShellItem item, ICloudFolder parent, LocalEntry oldEntry)
        {
            // The link kind is taken from the old entry rather than re-queried from the new item's
            // attributes.
            if (oldEntry is LocalLinkFile)
                return new LocalLinkFile(item, parent, this, oldEntry);
            return new LocalFile(item, parent, this, oldEntry);
        }

        /// <summary>
        /// Returns null for the root, so walking up parents stops there. Any other item gives a new
        /// folder for its shell parent, whose own parent is left unset. If the parent cannot be
        /// obtained, it throws CloudFileNotFoundException.
        /// </summary>
        internal virtual ICloudFolder LoadParent(LocalEntry entry)
        {
            ShellAPI.IShellItem item = (ShellAPI.IShellItem)entry.ShellItem;

            if (!IsItemARoot(item))
            {
                ShellAPI.IShellItem parentItem;
                if (item.GetParent(out parentItem) == 0 && parentItem != null)
                    return CreateFolder(parentItem, null);
                else
                    throw new CloudFileNotFoundException(string.Empty);
            }
            return null;
        }

        private bool IsItemARoot(ShellAPI.IShellItem item)
        {
            // Resolves the GUID directly rather than through GetRootShellItem; the cached path is
            // then compared as an exact string.
            if (_rootPath == null)
            {
                ShellAPI.IShellItem rootItem = LocalAPI.GetShellItemByGuid(_folderGuid);
                _rootPath = LocalAPI.GetShellItemRefPath(rootItem);
            }
            return _rootPath == LocalAPI.GetShellItemRefPath(item);
        }

        /// <summary>
        /// Checks the whole input before any work: an element that is not a LocalEntry, including
        /// null, throws ArgumentException, and an empty array gives an empty one.
        /// </summary>
        private LocalEntry[] TransferToLocalEntries(ICloudEntry[] cloudEntries)
        {
            LocalEntry[] localEntries = new LocalEntry[cloudEntries.Length];
            for(int i = 0; i < localEntries.Length; i++)
            {
                if(cloudEntries[i] is LocalEntry)
                {
                    localEntries[i] = (LocalEntry)cloudEntries[i];
                }
                else
                {
                    throw new ArgumentException();
                }
            }
            return localEntries;
        }

        /// <summary>
        /// Adapts a CancellationToken and an optional callback to IProgressController; with a null
        /// reporter, OnProgress does nothing.
        /// </summary>
        class ProgressMultiOpController : IProgressController
        {
            CancellationToken _cancellationToken;
            Action<ProgressStatusData> _progressReporter;
            public ProgressMultiOpController(CancellationToken cancellationToken, Action<ProgressStatusData> progressReporter)
            {
                _cancellationToken = cancellationToken;
                _progressReporter = progressReporter;
            }

            public bool IsCancelRequested
            {
                get 
                {
                    return _cancellationToken.IsCancellationRequested;
                }
            }

            public void OnProgress(ProgressStatusData progressStatusData)
            {
                if(_progressReporter != null)
                {
                    _progressReporter(progressStatusData);
                }
            }
        }

        /// <summary>
        /// Keeps the source-to-result entry map and the recorded batch, so the caller can check for
        /// duplicates and request an undo later.
        /// </summary>
        class LocalMultiFileOpResult : IFileMultiOpResult
        {
            private Dictionary<ICloudEntry, ICloudEntry> _resultDict;
            private FileBatchOpConsequence _batchOp;

            public LocalMultiFileOpResult(Dictionary<ICloudEntry, ICloudEntry> resultDict, FileBatchOpConsequence batchOp)
            {
                _resultDict = resultDict;
                _batchOp = batchOp;
            }

            public Dictionary<ICloudEntry, ICloudEntry> GetResult()
            {
                return _resultDict;
            }

            public bool HasDuplicateFiles()
            {
                // True as soon as any recorded Copy consequence has isFileCovered set.
                foreach(var op in _batchOp.batchOpList)
                {
                    if (op.isFileCovered && op.opType == FileOpType.Copy)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Returns null when there is no batch or it is empty. Each call of the returned
            /// function installs a new controller, built from that call's token and callback, on
            /// the shared batch. It then runs the batch's Undo on an STA thread with the same
            /// result map.
            /// </summary>
            public MultiOpUndoFunc GetUndoFunc(Action<ICloudEntry, ICloudEntry> triggerOnChange)
            {
                if(_batchOp != null && !_batchOp.IsEmpty)
                {
                    return (cloudEntryReplaceList, cancellationToken, progress) =>
                    {
                        var controller = new ProgressMultiOpController(cancellationToken, progress);
                        _batchOp.Controller = controller;
                        return Task<CloudEntryReplaceList>.Factory.StartNewTaskInSTA(() => {
                            cloudEntryReplaceList = _batchOp.Undo(cloudEntryReplaceList, _resultDict,triggerOnChange);
                            return cloudEntryReplaceList;
                        });
                    };
                }
                return null;
            }
        }

        /// <summary>
        /// Argument checks and entry conversion run on the calling thread, so they throw directly
        /// instead of faulting the returned task.
        /// </summary>
        public Task<IFileMultiOpResult> Move(ICloudEntry[] cloudEntries, ICloudFolder folder, CancellationToken cancellationToken, Action<ProgressStatusData> progress)
        {
            if (!(folder is LocalFolder))
                throw new ArgumentException();

            LocalEntry[] localEntries = TransferToLocalEntries(cloudEntries);
            ProgressMultiOpController controller = new ProgressMultiOpController(cancellationToken, progress);
            FileBatchOpConsequence batchcons = new FileBatchOpConsequence();
            return Task<IFileMultiOpResult>.Factory.StartNewTaskInSTA(() => {
                ShellAPI.IShellItem[] items = localEntries.GetShellItemArray();
                // Each entry's shell item is captured before the move, because the move result is
                // keyed by source shell items and the lookup below reuses these same objects.
                // Duplicate entries in the input make Add throw.
                var srcLocalEntryToItemDict = new Dictionary<ICloudEntry, ShellAPI.IShellItem>();
                foreach (var localEntry in localEntries)
                {
                    srcLocalEntryToItemDict.Add(localEntry, (ShellAPI.IShellItem)localEntry.ShellItem);
                }
                // batchcons is filled in during the move and later drives undo through
                // LocalMultiFileOpResult.
                var resultDict = FileOperation.MoveItems(items, (folder as LocalFolder).ShellItem as ShellAPI.IShellItem, null, batchcons, ShellAPI.FileOperationFlag.FOF_SILENT, controller);
                var cloudEntryResultDict = new Dictionary<ICloudEntry, ICloudEntry>();
                for (int i = 0; i < localEntries.Length; ++i)
                {
                    ShellAPI.IShellItem srcItem = srcLocalEntryToItemDict[localEntries[i]];
                    // A source missing from the move result maps to null. For example, moving
                    // a.txt and folder b when only a.txt appears in resultDict gives {a.txt: new
                    // entry in the target, b: null}.
                    if (resultDict.ContainsKey(srcItem))
                    {
                        ShellAPI.IShellItem destItem = resultDict[srcItem];
                        ICloudEntry cloudEntry = null;
                        if (localEntries[i] is LocalFolder)
                            cloudEntry = (folder as LocalFolder).Service.CreateFolderByOld(destItem, folder, localEntries[i]);
                        else
                            cloudEntry = (folder as LocalFolder).Service.CreateFileByOld(destItem, folder, localEntries[i]);
                        cloudEntryResultDict.Add(localEntries[i], cloudEntry);
                    }
                    else
                    {
                        cloudEntryResultDict.Add(localEntries[i], null);
                    }
                }
                return new LocalMultiFileOpResult(cloudEntryResultDict, batchcons);
            });
        }

        /// <summary>
        /// Same flow as Move, but results are built with CreateFolder and CreateFile, so they carry
        /// no state from the source entries.
        /// </summary>
        public Task<IFileMultiOpResult> Copy(ICloudEntry[] cloudEntries, ICloudFolder folder, CancellationToken cancellationToken, Action<ProgressStatusData> progress)
        {
            if (!(folder is LocalFolder))
                throw new ArgumentException();

            LocalEntry[] localEntries = TransferToLocalEntries(cloudEntries);
            ProgressMultiOpController controller = new ProgressMultiOpController(cancellationToken, progress);
            FileBatchOpConsequence batchcons = new FileBatchOpConsequence();

            return Task<IFileMultiOpResult>.Factory.StartNewTaskInSTA(() => {
                ShellAPI.IShellItem[] items = localEntries.GetShellItemArray();
                var srcLocalEntryToItemDict = new Dictionary<ICloudEntry, ShellAPI.IShellItem>();
                foreach (var localEntry in localEntries)
                {
                    srcLocalEntryToItemDict.Add(localEntry, (ShellAPI.IShellItem)localEntry.ShellItem);
                }
                var resultDict = FileOperation.CopyItems(items, (folder as LocalFolder).ShellItem as ShellAPI.IShellItem, null, batchcons, ShellAPI.FileOperationFlag.FOF_SILENT, controller);
                var cloudEntryResultDict = new Dictionary<ICloudEntry, ICloudEntry>();
                for (int i = 0; i < localEntries.Length; ++i)
                {
                    ShellAPI.IShellItem srcItem = srcLocalEntryToItemDict[localEntries[i]];
                    if (resultDict.ContainsKey(srcItem))
                    {
                        ShellAPI.IShellItem destItem = resultDict[srcItem];
                        ICloudEntry cloudEntry = null;
                        if (localEntries[i] is LocalFolder)
                            cloudEntry = (folder as LocalFolder).Service.CreateFolder(destItem, folder);
                        else
                            cloudEntry = (folder as LocalFolder).Service.CreateFile(destItem, folder);
                        cloudEntryResultDict.Add(localEntries[i], cloudEntry);
                    }
                    else
                    {
                        cloudEntryResultDict.Add(localEntries[i], null);
                    }
                }
                return new LocalMultiFileOpResult(cloudEntryResultDict, batchcons);
            });
        }

        /// <summary>
        /// No batch consequence is recorded and the task returns no result, so this path offers no
        /// undo function.
        /// </summary>
        public Task DeleteEntries(ICloudEntry[] cloudEntries, CancellationToken cancellationToken, Action<ProgressStatusData> progress)
        {
             LocalEntry[] localEntries = TransferToLocalEntries(cloudEntries);
             ProgressMultiOpController controller = new ProgressMultiOpController(cancellationToken, progress);

             return Task.Factory.StartNewTaskInSTA(() => {
                 ShellAPI.IShellItem[] items = localEntries.GetShellItemArray();
                 FileOperation.MultiDelete(items, controller);
             });
        }

        public Task<IFileMultiOpResult> MoveEntriesToRecycleBin(ICloudEntry[] cloudEntries, IntPtr owner, CancellationToken cancellationToken, Action<ProgressStatusData> progress)
        {
            LocalEntry[] localEntries = TransferToLocalEntries(cloudEntries);
            ProgressMultiOpController controller = new ProgressMultiOpController(cancellationToken, progress);
            FileBatchOpConsequence batchcons = new FileBatchOpConsequence();

            // Every input maps to null up front, because recycled items have no new entry. This
            // runs on the calling thread, and duplicate entries make Add throw.
            Dictionary<ICloudEntry, ICloudEntry> resultDict = new Dictionary<ICloudEntry, ICloudEntry>();
            foreach(var cloudEntry in cloudEntries)
            {
                resultDict.Add(cloudEntry, null);
            }
            return Task<IFileMultiOpResult>.Factory.StartNewTaskInSTA(() => {
                ShellAPI.IShellItem[] items = localEntries.GetShellItemArray();
                // owner is passed straight to the shell operation; what it records in batchcons is
                // what the returned result's undo function hands to Undo.
                FileOperation.MoveEntriesToRecycleBin(items, owner, batchcons, controller);
                return new LocalMultiFileOpResult(resultDict, batchcons);
            });
        }

        #endregion
    }
}
