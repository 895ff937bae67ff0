/*
 * Declares what storage services and their entries provide. A service signs in, hands out known
 * folders and entries by id, and reports quota and account data. Each entry, folder or file has
 * its own name, dates, capabilities and operations, all of which return tasks. Optional interfaces
 * add abilities that callers test for with a cast or `is`, such as batched listing, name search,
 * stream reading and writing, shell items, shortcuts and libraries. Multi-entry operations return
 * a result that maps source entries to result entries and can also give an undo function.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    /// <summary>A storage service: its known folders, entries by id, quota and account.</summary>
    public interface ICloudService
    {
        CloudCapability GetCapability();
        /// <summary>
        /// Picker.OpenRootFolder waits for this to finish before it asks for the AllFolder known
        /// folder.
        /// </summary>
        Task Login();
        Task Logout();
        KnownFolderKey SupportedFolders { get; }
        bool IsEmptyTrashSupport { get; }
        Task EmptyTrash();
        bool SupportGetTrashedItems { get; }
        Task<ICloudEntry[]> GetTrashedItems(CancellationToken cancellationToken = default(CancellationToken));
        Task<CloudAccountInfo> GetAccountInfo();
        /// <summary>
        /// The result may be null; Picker.OpenRootFolder turns a null root into
        /// CloudFileNotFoundException carrying the picker's name.
        /// </summary>
        Task<ICloudFolder> GetKnownFolder(KnownFolderKey key);
        ICloudFile GetFileById(string fileId, string filename = null);
        /// <summary>
        /// Returns the folder directly, not a task; Program passes a path such as "C:" as the id
        /// and null as the name.
        /// </summary>
        ICloudFolder GetFolderById(string folderId, string foldername);
        Task<CloudQuota> GetQuota();
    }

    /// <summary>Lookups of a service over the local shell namespace.</summary>
    public interface ILocalService
    {
        ICloudFolder TryGetFolderByPIDL(IntPtr pidl);
        ICloudEntry TryGetEntryByShellItem(object item);
    }

    /// <summary>File operations on several entries at once.</summary>
    public interface ICloudMultiEntryOp
    {
        /// <summary>
        /// Each bulk operation takes a cancellation token and a progress callback. Move, Copy and
        /// recycling return a result object, while DeleteEntries returns only a task.
        /// </summary>
        Task<IFileMultiOpResult> Move(ICloudEntry[] cloudEntries, ICloudFolder folder, CancellationToken cancellationToken, Action<ProgressStatusData> progress);
        Task<IFileMultiOpResult> Copy(ICloudEntry[] cloudEntries, ICloudFolder folder, CancellationToken cancellationToken, Action<ProgressStatusData> progress);
        Task DeleteEntries(ICloudEntry[] cloudEntries, CancellationToken cancellationToken, Action<ProgressStatusData> progress);
        Task<IFileMultiOpResult> MoveEntriesToRecycleBin(ICloudEntry[] cloudEntries, IntPtr owner, CancellationToken cancellationToken, Action<ProgressStatusData> progress);
    }

    /// <summary>The outcome of a multi-entry operation: source to result entries, and its undo.</summary>
    public interface IFileMultiOpResult
    {
        Dictionary<ICloudEntry, ICloudEntry> GetResult();
        bool HasDuplicateFiles();
        MultiOpUndoFunc GetUndoFunc(Action<ICloudEntry, ICloudEntry> triggerOnChange);
    }

    public delegate Task<CloudEntryReplaceList> MultiOpUndoFunc(CloudEntryReplaceList cloudEntryReplaceList, CancellationToken cancellationToken, Action<ProgressStatusData> progress);

    public interface ICloudEntry
    {
        string Id { get; }
        string Name { get; }
        ICloudFolder Parent { get; }
        /// <summary>
        /// BasePickerFolder.List calls Load first when this is false or a refresh is asked for, and
        /// lists at once otherwise.
        /// </summary>
        bool Loaded { get; }
        DateTime CreateDate { get; }
        DateTime ModifiedDate { get; }
        /// <summary>
        /// Treated as a flag set; BasePickerFolder.SupportMove tests its Move bit.
        /// </summary>
        EntryCapability Capability { get; }
        Task Load();
        Task<ICloudEntry> Rename(string name);
        Task<ICloudEntry> Move(ICloudFolder folder);
        Task<ICloudEntry> Move(ICloudFolder folder, string name);
        Task<ICloudEntry> Copy(ICloudFolder folder);
        Task<ICloudEntry> Copy(ICloudFolder folder, string name);
        Task Delete(CancellationToken cancellationToken = default(CancellationToken));
        Task MoveToRecycleBin(IntPtr owner, CancellationToken cancellationToken = default(CancellationToken));
        Task<ICloudEntry> Restore();
        Task<Uri> GetSharedLink();
        Task TrashDelete(CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface ICloudFolder : ICloudEntry
    {
        /// <summary>
        /// BasePickerFolder wraps each result by its type as a picker folder or picker file, and
        /// drops entries that are neither.
        /// </summary>
        Task<ICloudEntry[]> List(CancellationToken cancellationToken);
        Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken);
        Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken);
    }

    public interface ICloudFile : ICloudEntry
    {
        long FileSize { get; }
    }

    /// <summary>An entry backed by a shell item of this machine.</summary>
    public interface ILocalItem
    {
        /// <summary>
        /// Typed as object. Picker code casts it to IShellItem for icons and names, and falls back
        /// to the entry's Name when the cast or the display-name call fails.
        /// </summary>
        object ShellItem { get; }
        object SearchShellItem { get; }
        /// <summary>
        /// Picker entries take FullPath from here, and use the entry's Id instead when this is null
        /// or the entry is not an ILocalItem.
        /// </summary>
        string PhysicalPath { get; }
    }

    /// <summary>Cancellation, progress and undo of the tasks that an entry's operations return.</summary>
    public interface IControllableTask
    {
        /// <summary>
        /// Each member is tied to a task object that an entry operation returned, not passed into
        /// the operation itself.
        /// </summary>
        void SetCancellationToken(Task task, CancellationToken cancellationToken);
        void SetTaskProgressReporter(Task task, Action<ProgressStatusData> progress);
        Func<CloudEntryReplaceList, Task<CloudEntryReplaceList>> TakeUndoTask(Task task, Action<ICloudEntry, ICloudEntry> triggerOnChange);
    }

    /// <summary>A folder whose listing hands over its entries as they are found.</summary>
    public interface ICloudFolderVirtualizationList
    {
        /// <summary>
        /// The returned Task carries no entries, so batches reach the caller only through the
        /// action.
        /// </summary>
        Task ListVirtualization(Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, CancellationToken cancellationToken);
    }

    public interface ICloudFolderSearchFiles
    {
        /// <summary>
        /// Program passes null options, prints each batch from the action as it arrives, and counts
        /// the array of the finished task.
        /// </summary>
        Task<ICloudEntry[]> SearchFiles(string searchName, SearchOptions searchOptions, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface ICloudFolderCreateFileWrite
    {
        Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken);
    }

    public interface ICloudFileReadWrite
    {
        Task ReadStream(Func<long, Stream, Task> readAction, long rangeOffset, long rangeSize, CancellationToken cancellationToken);
        Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken);
    }

    /// <summary>A shortcut file and its target.</summary>
    public interface ILinkFile
    {
        /// <summary>
        /// BasePickerFile draws files that implement this interface with DisplayInfo.LinkOverlay on
        /// their icon.
        /// </summary>
        bool TargetIsFileSystemFolder { get; }
        bool TargetIsFileSystemFile { get; }
        string TargetParseName { get; }
        string TargetSystemPath { get; }
        object TargetShellItem { get; }
    }

    /// <summary>A library: the folders it includes and the one new files go to.</summary>
    public interface ISubLibrary
    {
        string ShellOpenPath { get; }
        string DefaultFolderPath { get; }
        ICloudFolder DefaultFolder { get; }
        string[] GetAllFolderPath { get; }
    }

    /// <summary>Handed in by the host to services that sign in; local services need none.</summary>
    public interface IAuthHandler
    {
    }
}
