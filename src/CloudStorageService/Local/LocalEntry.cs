/*
 * Wraps a shell item as an ICloudEntry. The constructor takes the display name with backslashes
 * stripped, the file-system path as Id, and (through the virtual LoadProperty) the file times,
 * which can be copied from an older entry instead. Rename, Move, Copy, Delete and MoveToRecycleBin
 * each run a FileOperation call on a task started by StartNewTaskInSTA. A ProgressController ties
 * that task to the cancellation token and progress callback the caller registers for it. Move,
 * Copy and MoveToRecycleBin also store the operation's consequences and old-to-new entry map under
 * the task, and TakeUndoTask later turns these into an undo function.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics.Eventing.Reader;
using System.Security.Cryptography;

namespace CloudStorageService.Local
{
    /// <summary>
    /// LocalEntry
    /// </summary>
    internal abstract class LocalEntry : ICloudEntry, ILocalItem, IControllableTask
    {
        #region ProgressController

        /// <summary>
        /// Passed into FileOperation calls. It learns its task only through SetTask, so until then
        /// cancellation reads false and progress reports are dropped.
        /// </summary>
        private class ProgressController : IProgressController
        {
            Task task;
            readonly LocalEntry entry;

            public ProgressController(LocalEntry entry)
            {
                this.entry = entry;
            }

            public bool IsCancelRequested
            {
                get
                {
                    CancellationToken ct;

                    // Returns false when no task is set yet or no token was registered for it
                    // through SetCancellationToken.
                    if (task == null || !this.entry.GetCancellationToken(task, out ct))
                        return false;

                    return ct.IsCancellationRequested;
                }
            }

            public void SetTask(Task task)
            {
                this.task = task;
            }

            public void OnProgress(ProgressStatusData progressStatusData)
            {
                if (this.task != null)
                {
                    // GetProgressCallback returns a no-op when no reporter is registered, so the
                    // result can be called without a null check.
                    this.entry.GetProgressCallback(task)(progressStatusData);
                }
            }
        }
        #endregion

        protected readonly LocalService _service;
        /// <summary>
        /// The file-system path from SIGDN_FILESYSPATH, also returned as PhysicalPath when the
        /// entry has a parent.
        /// </summary>
        protected readonly string _id;
        protected string _name;
        protected ShellAPI.IShellItem _item;
        /// <summary>
        /// Holds the shell item that UpdateShellItem(IShellItem) replaced.
        /// </summary>
        protected ShellAPI.IShellItem _searchItem;

        protected DateTime _createdDate;
        protected DateTime _updatedDate;
        protected ICloudFolder _parent;
        /// <summary>
        /// False until Load has run once. The first Load only fetches the parent; later calls
        /// refresh the shell item and properties.
        /// </summary>
        protected bool _loaded;
        /// <summary>
        /// The entry this one was made from; when set, its name and times are reused instead of
        /// being read from the shell item.
        /// </summary>
        protected LocalEntry _oldEntry;

        /// <summary>
        /// Wraps the shell item returned by Rename, Move or Copy as the matching entry type under
        /// the given parent.
        /// </summary>
        protected abstract ICloudEntry CreateFileOperationItem(ShellAPI.IShellItem item, ICloudFolder parent);

        public virtual string Id
        {
            get { return this._id; }
        }

        public bool Loaded
        {
            get { return this._loaded; }
        }

        public virtual string Name
        {
            get { return this._name; }
        }

        public ICloudFolder Parent
        {
            get { return this._parent; }
        }

        public DateTime CreateDate
        {
            get { return this._createdDate; }
        }

        public DateTime ModifiedDate
        {
            get { return this._updatedDate; }
        }

        internal LocalService Service
        {
            get { return _service; }
        }

        public virtual EntryCapability Capability
        {
            get { return EntryCapability.Default | EntryCapability.Delete | EntryCapability.Move | EntryCapability.Rename | EntryCapability.Copy | EntryCapability.Temporary; }
        }

        public virtual SearchCapability SearchCapability
        {
            get
            {
                return SearchCapability.DisplayName | SearchCapability.Extension | SearchCapability.Folder | SearchCapability.File
                        | SearchCapability.CreatedTime | SearchCapability.ModifiedTime | SearchCapability.Store;
            }
        }

        public virtual Task Load()
        {
            return
                Task.Factory.StartNewTaskInSTA(() =>
                {
                    // Only a second or later call refreshes; the first call just makes sure the
                    // parent is known and marks the entry loaded.
                    if (this._loaded)
                    {
                        // Before version 6.1 the item is rebuilt from the parent LocalFolder and
                        // the name, and with no parent the old item is kept. Later systems refresh
                        // the existing item in place with IShellItem2.Update.
                        if (Environment.OSVersion.Version < new Version(6, 1))
                        {
                            if (_parent != null)
                                ShellAPI.NativeMethods.SHCreateItemFromRelativeName(
                                    (ShellAPI.IShellItem)(_parent as LocalFolder).ShellItem,
                                    this._name,
                                    IntPtr.Zero,
                                    typeof(ShellAPI.IShellItem).GUID, out this._item);
                        }
                        else
                        {
                            (this._item as ShellAPI.IShellItem2).Update(null);
                        }

                        var item2 = this._item as ShellAPI.IShellItem2;

                        this.LoadProperty(item2);
                    }
                    else
                    {
                        if (this._parent == null)
                        {
                            // LoadParent is called only when the constructor received no parent.
                            this._parent = this._service.LoadParent(this);
                        }
                    }

                    this._loaded = true;
                });
        }

        /// <summary>
        /// LocalEntry constructor
        /// </summary>
        /// <param name="item"></param>
        /// <param name="parent"></param>
        /// <param name="service"></param>
        protected LocalEntry(ShellAPI.IShellItem item, ICloudFolder parent, LocalService service)
        {
            // _oldEntry must be set before LoadProperty because overrides read it. LoadProperty is
            // virtual and runs here, before any subclass constructor body.
            this._item = item;
            this._parent = parent;
            this._service = service;

            this._oldEntry = null;

            this._name = LocalAPI.GetShellItemDisplayName(this._item);

            // Backslashes are removed so Name holds no path separator; for example, a\b becomes
            // ab. UpdateShellItem later rebuilds the item from this name.
            StringBuilder sb = new StringBuilder(this._name);
            sb.Replace(@"\", string.Empty);
            this._name = sb.ToString();
            this._id = LocalAPI.GetShellItemRefPath(this._item);

            this.LoadProperty(item as ShellAPI.IShellItem2);

            // _loaded stays false even though properties were just read, so the first Load only
            // fetches the parent.
            this._loaded = false;
        }

        /// <summary>
        /// Used when an operation yields a new shell item for an existing entry. The Id comes from
        /// the new item, while the name and (in LoadProperty) the times come from oldEntry, which
        /// must not be null.
        /// </summary>
        protected LocalEntry(ShellAPI.IShellItem item, ICloudFolder parent, LocalService service, LocalEntry oldEntry)
        {
            this._item = item;
            this._parent = parent;
            this._service = service;

            this._oldEntry = oldEntry;

            this._name = this._oldEntry.Name;

            this._id = LocalAPI.GetShellItemRefPath(this._item);

            this.LoadProperty(item as ShellAPI.IShellItem2);

            this._loaded = false;
        }

        protected virtual void LoadProperty(ShellAPI.IShellItem2 item2)
        {
            // Times from the old entry take priority over the shell item, so an entry built from
            // an older one keeps that entry's dates.
            if (_oldEntry != null)
            {
                this._createdDate = _oldEntry.CreateDate;
                this._updatedDate = _oldEntry.ModifiedDate;
            }
            else
            {
                // Each time is DateTime.MinValue when its property cannot be read.
                this._createdDate = LocalAPI.GetFileTime(item2, ShellAPI.PropertyKey.DateCreated);
                this._updatedDate = LocalAPI.GetFileTime(item2, ShellAPI.PropertyKey.DateModified);
            }
        }
        public object ShellItem
        {
            get
            {
                return this._item;
            }
        }

        public string SortName
        {
            get
            {
                return _name;
            }
        }

        public virtual string PhysicalPath
        {
            get
            {
                // Entries without a parent report an empty path even though _id is set.
                if (this._parent != null)
                {
                    return this._id;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public string InfoTip
        {
            get
            {
                // The shell call runs on an STA thread, and Result blocks the caller until it
                // finishes; a failure surfaces as an AggregateException.
                return Task.Factory.StartNewTaskInSTA<string>(() =>
                {
                    return LocalAPI.GetShellItemInfoTip(_item);
                }).Result;
            }
        }

        /// <summary>
        /// 文件/文件夹是否隐藏属性
        /// </summary>
        public bool IsHidden
        {
            get
            {
                // This and the flag properties below make a fresh, blocking STA call on every
                // read, so their values are never cached.
                return Task.Factory.StartNewTaskInSTA<bool>(() =>
                {
                    return LocalAPI.IsShellItemHidden(_item);
                }).Result;
            }
        }

        /// <summary>
        /// 文件/文件夹是否系统属性
        /// </summary>
        public bool IsSystem
        {
            get
            {
                return Task.Factory.StartNewTaskInSTA<bool>(() =>
                {
                    return LocalAPI.IsShellItemSystem(_item);
                }).Result;
            }
        }

        /// <summary>
        /// EnterpriseId
        /// </summary>
        public string EnterpriseId
        {
            get
            {
                return Task.Factory.StartNewTaskInSTA<string>(() =>
                {
                    // PhysicalPath is empty for entries without a parent, so GetEnterpriseId
                    // returns an empty string for them at once.
                    return LocalAPI.GetEnterpriseId(PhysicalPath);
                }).Result;
            }
        }

        /// <summary>
        /// 文件/文件夹是否可移动
        /// </summary>
        public bool IsShellItemInRemovableDevices
        {
            get
            {
                return Task.Factory.StartNewTaskInSTA<bool>(() =>
                {
                    return LocalAPI.IsShellItemInRemovableDevices(_item);
                }).Result;
            }
        }

        /// <summary>
        /// 文件/文件夹是否可删除
        /// </summary>
        public bool IsShellItemCanBeDelete
        {
            get
            {
                return Task.Factory.StartNewTaskInSTA<bool>(() =>
                {
                    return LocalAPI.IsShellItemCanBeDelete(_item);
                }).Result;
            }
        }

        /// <summary>
        /// 文件/文件夹是否能重命名
        /// </summary>
        public bool IsShellItemCanRename
        {
            get
            {
                return Task.Factory.StartNewTaskInSTA<bool>(() =>
                {
                    return LocalAPI.IsShellItemCanRename(_item);
                }).Result;
            }
        }

        public object SearchShellItem
        {
            get
            {
                return this._searchItem;
            }
        }

        public void UpdateShellItem(ShellAPI.IShellItem shellItem)
        {
            // Reference comparison: passing the current item changes nothing.
            if (this._item != shellItem)
            {
                // The replaced item becomes the search item, and the properties are reloaded from
                // it rather than from the new item, so it must implement IShellItem2 for the cast.
                this._searchItem = this._item;
                this._item = shellItem;

                this.LoadProperty((ShellAPI.IShellItem2)this._searchItem);
            }
        }

        public void UpdateShellItem()
        {
            Task.Factory.StartNewTaskInSTA(() =>
            {
                // Rebuilds _item from the parent folder's shell item and the stripped name; the
                // parent must be a LocalFolder, and with no parent _item is left as it is. Wait
                // makes the call synchronous.
                if (this._parent != null)
                    ShellAPI.NativeMethods.SHCreateItemFromRelativeName(
                        (ShellAPI.IShellItem)(this._parent as LocalFolder).ShellItem,
                        this._name,
                        IntPtr.Zero,
                        typeof(ShellAPI.IShellItem).GUID, out this._item);
            }).Wait();
        }

        public Task<ICloudEntry> Rename(string name)
        {
            return
            Task<ICloudEntry>.Factory.StartNewTaskInSTA(() =>
            {
                // Rename records no consequences, so TakeUndoTask returns null for this task; the
                // result wraps the renamed item under the same parent.
                var result = FileOperation.Rename(this._item, name, null);
                return CreateFileOperationItem(result, this._parent);
            });
        }



        /// <summary>
        /// Per-task consequence lists, filled through RecordConsequenceAndResult and removed again
        /// by TakeUndoTask.
        /// </summary>
        readonly Dictionary<Task, List<FileOpConsequence>> _undoDict = new Dictionary<Task, List<FileOpConsequence>>();
        /// <summary>
        /// Per-task map from each entry to its result entry (null for a recycled entry), read by
        /// the undo function.
        /// </summary>
        readonly Dictionary<Task, Dictionary<ICloudEntry, ICloudEntry>> _resutlDict = new Dictionary<Task, Dictionary<ICloudEntry, ICloudEntry>>();

        public Task<ICloudEntry> Move(ICloudFolder folder)
        {
            // The shell operation needs the target's shell item, so only LocalFolder targets are
            // accepted.
            if (!(folder is LocalFolder))
                throw new ArgumentException();

            ProgressController progressController = new ProgressController(this);
            // FileOperation.Move fills this list while it runs. The same instance is stored below,
            // so undo sees everything the operation recorded.
            List<FileOpConsequence> consequence = new List<FileOpConsequence>();

            Dictionary<ICloudEntry, ICloudEntry> result = new Dictionary<ICloudEntry, ICloudEntry>();

            Task<ICloudEntry> task = Task<ICloudEntry>.Factory.StartNewTaskInSTA(() =>
            {
                var moveResult = FileOperation.Move(this._item, ((LocalFolder)folder)._item, null, consequence, ShellAPI.FileOperationFlag.NONE, progressController);

                // A null move result gives a null entry and leaves the result map empty.
                if (moveResult != null)
                {
                    var cloudEntry = CreateFileOperationItem(moveResult, folder);
                    result.Add(this, cloudEntry);

                    return cloudEntry;
                }

                return null;
            });
            // The task has already started when the controller learns of it, so progress reported
            // before this line is dropped.
            progressController.SetTask(task);

            // Both collections are stored under the task right after it starts, while the
            // operation may still be filling them.
            return this.RecordConsequenceAndResult(task, consequence, result);
        }

        public virtual Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            if (!(folder is LocalFolder))
                throw new ArgumentException();

            ProgressController progressController = new ProgressController(this);
            List<FileOpConsequence> consequence = new List<FileOpConsequence>();

            Dictionary<ICloudEntry, ICloudEntry> result = new Dictionary<ICloudEntry, ICloudEntry>();

            Task<ICloudEntry> task = Task<ICloudEntry>.Factory.StartNewTaskInSTA(() =>
            {
                // Same flow as Move: the consequence list fills during the copy, and a null result
                // returns null with an empty map.
                var copyResult = FileOperation.Copy(this._item, ((LocalFolder)folder)._item, consequence, ShellAPI.FileOperationFlag.NONE, progressController);

                if (copyResult == null)
                    return null;

                var cloudEntry = CreateFileOperationItem(copyResult, folder);

                result.Add(this, cloudEntry);

                return cloudEntry;
            });
            progressController.SetTask(task);

            return this.RecordConsequenceAndResult(task, consequence, result);
        }

        public Task<ICloudEntry> Move(ICloudFolder folder, string name)
        {
            return Move(folder);
        }

        public virtual Task<ICloudEntry> Copy(ICloudFolder folder, string name)
        {
            return Copy(folder);
        }

        public virtual Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            ProgressController progressController = new ProgressController(this);

            Task task = Task.Factory.StartNewTaskInSTA(() =>
            {
                // Delete records no consequences, so the deletion cannot be undone through
                // TakeUndoTask.
                FileOperation.Delete(this._item, progressController);
            });

            progressController.SetTask(task);

            return task;
        }

        public virtual Task MoveToRecycleBin(IntPtr owner, CancellationToken cancellationToken = default(CancellationToken))
        {
            ProgressController progressController = new ProgressController(this);
            List<FileOpConsequence> consequence = new List<FileOpConsequence>();

            Dictionary<ICloudEntry, ICloudEntry> result = new Dictionary<ICloudEntry, ICloudEntry>();
            // A recycled entry maps to null because it has no replacement entry after moving to
            // the recycle bin.
            result.Add(this, null);

            Task task = Task.Factory.StartNewTaskInSTA(() =>
            {
                FileOperation.MoveToRecycleBin(this._item, owner, consequence, progressController);
            });

            progressController.SetTask(task);

            return RecordConsequenceAndResult(task, consequence, result);
        }

        public virtual Task<ICloudEntry> Restore()
        {
            throw new NotSupportedException();
        }

        public Task<Uri> GetSharedLink()
        {
            throw new NotSupportedException();
        }

        public Task TrashDelete(CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Hands out the undo for a recorded task at most once. The consequences are removed from
        /// _undoDict, so a second call, an unrecorded task or an empty consequence list all give
        /// null.
        /// </summary>
        public virtual Func<CloudEntryReplaceList, Task<CloudEntryReplaceList>> TakeUndoTask(Task task, Action<ICloudEntry, ICloudEntry> triggerOnChange)
        {
            List<FileOpConsequence> consequence;

            if (_undoDict.TryGetValue(task, out consequence))
            {
                _undoDict.Remove(task);

                if (consequence.Count == 0)
                    return null;

                // One controller is shared by all consequences and is rebound to the undo task
                // each time the returned function runs.
                ProgressController progressController = new ProgressController(this);
                foreach (var item in consequence)
                {
                    item.SetProgressController(progressController);
                }

                return (CloudEntryReplaceList replaceList) =>
                {
                    var _task = Task<CloudEntryReplaceList>.Factory.StartNewTaskInSTA(() =>
                    {
                        Dictionary<ICloudEntry, ICloudEntry> resutlDict;
                        // The result map stays in _resutlDict after the consequences are taken; an
                        // empty map is used when none was recorded.
                        if (!_resutlDict.TryGetValue(task, out resutlDict))
                        {
                            resutlDict = new Dictionary<ICloudEntry, ICloudEntry>();
                        }

                        // Consequences are undone in recorded order, and each receives the replace
                        // list the previous one returned. With [c1, c2], list0 passes through
                        // c1.Undo to become list1, and c2.Undo returns list2.
                        foreach (var item in consequence)
                        {
                            replaceList = item.Undo(replaceList, resutlDict, triggerOnChange);
                        }
                        return replaceList;
                    });

                    progressController.SetTask(_task);

                    return _task;
                };
            }

            return null;
        }

        readonly Dictionary<Task, CancellationToken> _cancelDict = new Dictionary<Task, CancellationToken>();
        readonly Dictionary<Task, Action<ProgressStatusData>> _progressDict = new Dictionary<Task, Action<ProgressStatusData>>();

        /// <summary>
        /// Dictionary.Add throws if the task is already recorded; a null task or collection is not
        /// stored. This generic overload keeps the Task&lt;T&gt; type for Move and Copy.
        /// </summary>
        protected Task<T> RecordConsequenceAndResult<T>(Task<T> task, List<FileOpConsequence> cons, Dictionary<ICloudEntry, ICloudEntry> result)
        {
            if (task != null && cons != null)
                _undoDict.Add(task, cons);

            if (task != null && result != null)
                _resutlDict.Add(task, result);

            return task;
        }

        /// <summary>
        /// Non-generic twin used by MoveToRecycleBin, with the same duplicate and null rules.
        /// </summary>
        protected Task RecordConsequenceAndResult(Task task, List<FileOpConsequence> cons, Dictionary<ICloudEntry, ICloudEntry> result)
        {
            if (task != null && cons != null)
                _undoDict.Add(task, cons);

            if (task != null && result != null)
                _resutlDict.Add(task, result);

            return task;
        }

        public void SetCancellationToken(Task task, CancellationToken cancellationToken)
        {
            // Add throws when a token is already registered for this task. The operation's thread
            // reads the map while the caller writes it, hence the lock.
            lock (_cancelDict)
                _cancelDict.Add(task, cancellationToken);
        }

        bool GetCancellationToken(Task task, out CancellationToken ret)
        {
            // Read from the operation's thread through ProgressController.IsCancelRequested.
            lock (_cancelDict)
                return _cancelDict.TryGetValue(task, out ret);
        }

        public void SetTaskProgressReporter(Task task, Action<ProgressStatusData> progress)
        {
            // Like SetCancellationToken, this throws when a reporter is already registered for the
            // task.
            lock (_progressDict)
                _progressDict.Add(task, progress);
        }

        Action<ProgressStatusData> GetProgressCallback(Task task)
        {
            Action<ProgressStatusData> ret;
            bool found;
            // Only the lookup is locked; the callback itself runs outside the lock.
            lock (_progressDict)
                found = _progressDict.TryGetValue(task, out ret);

            if (found)
            {
                return ret;
            }
            else
            {
                // A no-op callback is returned when no reporter is registered, so OnProgress can
                // always call the result.
                return (ProgressStatusData progressStatusData) =>
                {

                };
            }

        }
    }

    internal static class LocalEntryExtension
    {
        /// <summary>
        /// Builds an index-aligned array of the entries' shell items. Any null entry throws
        /// ArgumentException, and each ShellItem must be an IShellItem for the cast.
        /// </summary>
        public static ShellAPI.IShellItem[] GetShellItemArray(this LocalEntry[] localEntries)
        {
            var array = new ShellAPI.IShellItem[localEntries.Length];
            for (int i = 0; i < localEntries.Length; i++)
            {
                if (localEntries[i] != null)
                {
                    array[i] = (ShellAPI.IShellItem)localEntries[i].ShellItem;
                }
                else
                {
                    throw new ArgumentException();
                }
            }

            return array;
        }
    }
}
