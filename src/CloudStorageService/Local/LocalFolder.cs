/*
 * Wraps a shell folder item as a cloud folder that lists its children, searches below itself
 * through the Windows search folder factory, and creates files and folders, running shell calls on
 * STA tasks. Listing and search both pass each shell item to EnumShellItems. It turns streams into
 * files and browsable folders into folders, and can drop hidden items. A shared HashSet keeps
 * duplicate Ids out. Search first fetches the folder's ID list on an STA task, then, on a chosen
 * STA scheduler, builds a query from the search text and hands each hit to
 * HandleSearchResultInSTA, which reports batches through a callback. CheckListHResult maps shell
 * HRESULTs to cloud exceptions.
 */
using ShellAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.Local
{
    internal class LocalFolder : LocalEntry, ICloudFolder, ICloudFolderCreateFileWrite, ICloudFolderSearchFiles
    {
        public LocalFolder(IShellItem item, ICloudFolder parent, LocalService service)
            : base(item, parent, service)
        {
        }


        public LocalFolder(IShellItem item, ICloudFolder parent, LocalService service, LocalEntry oldEntry)
            : base(item, parent, service, oldEntry)
        {
        }


        /// <summary>
        /// Decided first by position, then by a trial create check. Items with no parent, top-level
        /// items whose Id starts with a backslash under a parent other than My Computer, and
        /// sublibraries can only hold subfolders. Children of a sublibrary may also create files,
        /// without the check.
        /// </summary>
        public override EntryCapability Capability
        {
            get
            {
                if (Parent == null || (Parent.Parent == null && Id.StartsWith(@"\") && Parent.Id != Utils.CLSID_MY_COMPUTER))
                {
                    return EntryCapability.HasSubFolder;
                }
                if (this is ISubLibrary)//sublibrary has only subfolder
                {
                    return EntryCapability.HasSubFolder;
                }
                if (Parent is ISubLibrary)
                {
                    return EntryCapability.CanCreateFile | EntryCapability.HasSubFolder;
                }


                EntryCapability createFileCapability = EntryCapability.CanCreateFile | EntryCapability.HasSubFolder;

                try
                {
                    // CheckCreateOperation runs on an STA task and is waited on. Any exception,
                    // including the attribute test failing, leaves the folder able to hold
                    // subfolders only.
                    Task.Factory.StartNewTaskInSTA(() =>
                    {
                        CheckCreateOperation();
                    }).Wait();
                }
                catch
                {
                    return EntryCapability.HasSubFolder;
                }

                // Folders directly under a root, or directly under the user profile folder, get
                // only the create capability, without anything base.Capability would add.
                if (Parent.Parent == null || Parent.Id == Environment.GetEnvironmentVariable(@"USERPROFILE"))
                {
                    return createFileCapability;
                }


                return base.Capability | createFileCapability;

            }
        }


        /// <summary>
        /// Runs on an STA task. CheckListOperation is a hook that subclasses can use to stop the
        /// listing by throwing before enumeration starts.
        /// </summary>
        public virtual Task<ICloudEntry[]> List(CancellationToken cancellationToken = default)
        {
            return Task<ICloudEntry[]>.Factory.StartNewTaskInSTA(() =>
            {
                CheckListOperation();
                List<ICloudEntry> entryList = new List<ICloudEntry>();
                IEnumShellItems esi = LocalAPI.BindIShellItemToIEnumShellItems(_item);
                if (esi != null)
                {
                    HashSet<string> entryIdSet = new HashSet<string>();
                    uint fetched;
                    IShellItem shellItem;
                    uint hresult = 0;
                    // Read once per listing; when hidden files are not shown, EnumShellItems drops
                    // items carrying the hidden attribute.
                    bool isNotShowHidden = !LocalAPI.IsShowHiddenSysFiles();

                    // Next is asked for one item at a time; the loop ends on any HRESULT other
                    // than 0, such as S_FALSE after the last item, or when no item comes back.
                    while ((hresult = esi.Next(1, out shellItem, out fetched)) == 0 && (fetched == 1))
                    {
                        if (cancellationToken.CanBeCanceled && cancellationToken.IsCancellationRequested)
                        {
                            // Cancellation only stops the loop, so the task still completes with
                            // the entries gathered so far.
                            break;
                        }
                        EnumShellItems(shellItem, isNotShowHidden, entryList, entryIdSet);
                    }
                    Marshal.FinalReleaseComObject(esi);
                    // hresult holds the last Next result: S_FALSE at the end passes, while an
                    // error turns the listing into a mapped exception.
                    CheckListHResult(hresult);
                }

                return entryList.ToArray();

            });
        }

        /// <summary>
        /// The task's result is null when no callback is given. Otherwise it holds every entry
        /// collected during the search, while the callback receives each batch as it is found.
        /// </summary>
        public Task<ICloudEntry[]> SearchFiles(string searchName, SearchOptions searchOptions, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, CancellationToken cancellationToken = default)
        {
            TaskCompletionSource<ICloudEntry[]> tcs = new TaskCompletionSource<ICloudEntry[]>();
            // The search runs on the second external STA scheduler when it exists, otherwise on
            // the first one.
            var scheduler = ExternalManager.ExternalThread2 == null ? ExternalManager.ExternalThread.STATaskScheduler : ExternalManager.ExternalThread2.STATaskScheduler2;
            // The ID list is fetched in its own STA task, and the memory it returns is owned by
            // whichever step runs next: it is freed either below on cancellation or by
            // SearchFilesInternal.
            Task<IntPtr>.Factory.StartNewTaskInSTA(() =>
            {
                return LocalAPI.GetShellItemIDList(_item);

            }).ContinueWith(task =>
            {
                if (task.Status == TaskStatus.Faulted)
                {
                    // Only the first inner exception of the aggregate is passed on to the caller's
                    // task.
                    tcs.SetException(task.Exception.InnerException);
                    return;
                }
                if ((task.Status == TaskStatus.Canceled) || (cancellationToken.IsCancellationRequested))
                {
                    // SearchFilesInternal is not reached, so the ID list is freed here.
                    if (task.Status == TaskStatus.RanToCompletion) Marshal.FreeCoTaskMem(task.Result);
                    tcs.SetCanceled();
                    return;
                }

                // Filled by EnumShellItems across all batches, because each batch adds to this
                // same list.
                List<ICloudEntry> results = new List<ICloudEntry>();
                tcs.Execute(() =>
                {
                    SearchFilesInternal(task.Result, searchName, searchOptions, (pidls, paths) => HandleSearchResultInSTA(pidls, paths, enumCloudEntryVirtualizationAction, results, cancellationToken), cancellationToken);
                    // SearchFilesInternal returns quietly when cancelled, so the token is checked
                    // again here to report cancellation rather than a partial result.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        tcs.SetCanceled();
                        return;
                    }

                    tcs.SetResult(enumCloudEntryVirtualizationAction == null ? null : results.ToArray());
                });
            }, CancellationToken.None, TaskContinuationOptions.None, scheduler);
            return tcs.Task;
        }

        /// <summary>
        /// Converts one batch of hits into entries on a Win7 STA task and reports them. The caller
        /// is blocked until that work ends; on cancellation, Wait throws
        /// OperationCanceledException.
        /// </summary>
        private void HandleSearchResultInSTA(IntPtr[] pidls, string[] paths, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, List<ICloudEntry> results, CancellationToken cancellationToken)
        {
            var tryCheckTask = Task.Factory.StartNew(() =>
            {
                Task.Factory.StartNewTaskInWin7STA(() =>
                {
                    bool isNotShowHidden = !LocalAPI.IsShowHiddenSysFiles();
                    // The Id set is new for each batch, so duplicates are caught within a batch
                    // only, while results keeps growing across batches.
                    HashSet<string> entryIdSet = new HashSet<string>();
                    List<IShellItem> shellItems = new List<IShellItem>();
                    List<ICloudEntry> newResult = new List<ICloudEntry>();
                    // Each path is parsed back into a shell item. Index i of paths, pidls,
                    // shellItems and entrys always refers to the same hit.
                    shellItems = new List<string>(paths).ConvertAll(path =>
                    {
                        return LocalAPI.CreateItemWithParsingName(path);
                    });
                    List<ICloudEntry> entrys = new List<ICloudEntry>();
                    entrys = shellItems.ConvertAll(item => EnumShellItems(item, isNotShowHidden, results, entryIdSet, true));
                    for (int i = 0; i < entrys.Count; i++)
                    {
                        // An entry built from the path is kept only if the parsed item's reference
                        // path matches the path the search reported; otherwise the entry is
                        // rebuilt from the ID list.
                        if (shellItems[i] != null && paths[i] == LocalAPI.GetShellItemRefPath(shellItems[i]) && entrys[i] != null)
                        {
                            newResult.Add(entrys[i]);
                            continue;
                        }
                        // The path-based entry is not reported, so it leaves the results and the
                        // entry from the ID list takes its place.
                        if (entrys[i] != null)
                        {
                            results.Remove(entrys[i]);
                            entryIdSet.Remove(entrys[i].Id);
                        }
                        // pidls[i] is still valid here because SearchFilesInternal frees it only
                        // after this handler returns.
                        var shellItem = LocalAPI.CreateItemFromIDList(pidls[i]);
                        LocalEntry localEntry = EnumShellItems(shellItem, isNotShowHidden, results, entryIdSet, true) as LocalEntry;
                        if (localEntry != null)
                        {
                            var path = localEntry.Id;
                            // An Id containing exactly one '<' splits into two parts, and the part
                            // after it becomes the path; for example, "a<b" gives "b". Any other
                            // Id is used as it stands.
                            if (localEntry.Id.Split(new char[] { '<' }).Length == 2)
                            {
                                path = localEntry.Id.Split(new char[] { '<' })[1];
                            }
                            var newShellItem = LocalAPI.CreateItemWithParsingName(path);
                            // The entry built from the ID list is rebound to a shell item parsed
                            // from that path before it is reported.
                            localEntry.UpdateShellItem(newShellItem);
                            newResult.Add(localEntry);
                        }
                    }
                    // The callback runs only for a non-empty batch, and never once the token has
                    // been cancelled.
                    if (newResult.Count > 0)
                    {
                        bool isAllEntryNotNull = newResult.TrueForAll(entry => entry != null) ? true : false;
                        if (isAllEntryNotNull)
                        {
                            if (enumCloudEntryVirtualizationAction != null && !cancellationToken.IsCancellationRequested)
                            {
                                enumCloudEntryVirtualizationAction(newResult.ToArray());
                            }
                        }
                    }
                }).Wait(cancellationToken);
            }, cancellationToken, TaskCreationOptions.None, TaskScheduler.Default);
            tryCheckTask.Wait(cancellationToken);
        }

        /// <summary>
        /// Owns the searchFolder ID list and frees it in finally on every path, together with each
        /// COM object it created. Each hit is passed to handleResults as it arrives, not collected.
        /// </summary>
        private void SearchFilesInternal(IntPtr searchFolder, string searchName, SearchOptions searchOptions, Action<IntPtr[], string[]> handleResults, CancellationToken cancellationToken)
        {
            ISearchFolderItemFactory sff = null;
            IShellItemArray scopeItems = null;
            ICondition condition = null;
            IShellItem resultItem = null;
            IShellItem shellItem = null;
            IEnumShellItems esi = null;
            IQueryParser parser = null;
            IQuerySolution solution = null;
            IntPtr sffPtr = IntPtr.Zero;
            uint hresult = 0;
            try
            {
                if ((hresult = NativeMethods.CoCreateInstance(
                    ref NativeMethods.CLSID_SearchFolderItemFactory,
                    IntPtr.Zero,
                    0x3,
                    ref NativeMethods.IID_ISearchFolderItemFactory,
                    out sffPtr)) == 0)
                {
                    sff = Marshal.GetTypedObjectForIUnknown(sffPtr, typeof(ISearchFolderItemFactory)) as ISearchFolderItemFactory;
                }
                else
                {
                    CheckListHResult(hresult);
                    return;
                }
                // The search scope is a one-item array holding the folder rebuilt from its ID
                // list; if no array comes back, the HRESULT decides which exception is thrown.
                hresult = NativeMethods.SHCreateShellItemArrayFromShellItem(LocalAPI.CreateItemFromIDList(searchFolder), typeof(IShellItemArray).GUID, out scopeItems);

                if (scopeItems == null)
                {
                    CheckListHResult(hresult);
                    return;
                }
                // SetScope is called while an SRCHScopeHook instance exists, and the hook is
                // disposed right after.
                using (new SRCHScopeHook())
                {
                    hresult = sff.SetScope(scopeItems);
                }
                SetQueryParser(out parser);
                hresult = parser.Parse(searchName, null, out solution);
                // If parsing fails or yields no solution, condition stays null, SetCondition is
                // skipped, and the code still goes on to GetShellItem.
                if (hresult == 0 && solution != null)
                {
                    IEntity fuzzyEntity = null;
                    hresult = solution.GetQuery(out condition, out fuzzyEntity);
                    // Only the query condition is used; the entity returned alongside it is
                    // released at once.
                    if (fuzzyEntity != null)
                    {
                        Marshal.FinalReleaseComObject(fuzzyEntity);
                    }
                }
                if (hresult == 0 && condition != null)
                {
                    hresult = sff.SetCondition(condition);
                }
                Guid shellItemGuid = typeof(IShellItem).GUID;
                hresult = sff.GetShellItem(ref shellItemGuid, out resultItem);
                if (hresult == 0 && resultItem != null)
                {
                    esi = LocalAPI.BindIShellItemToIEnumShellItems(resultItem);
                }

                // A null enumerator means GetShellItem or binding failed, and the last HRESULT
                // decides the exception.
                if (esi == null)
                {
                    CheckListHResult(hresult);
                    return;
                }

                uint fetched;
                while ((hresult = esi.Next(1, out shellItem, out fetched)) == 0 && (fetched == 1))
                {
                    if (cancellationToken.CanBeCanceled && cancellationToken.IsCancellationRequested)
                    {
                        // Returning here still runs finally; SearchFiles then sees the token and
                        // cancels its task.
                        return;
                    }
                    IntPtr pidl;
                    string path;
                    pidl = LocalAPI.GetShellItemIDList(shellItem);
                    path = LocalAPI.GetShellItemRefPath(shellItem);
                    try
                    {
                        // Each hit goes to the handler alone, as a one-element ID list array and
                        // path array.
                        handleResults(new[] { pidl }, new[] { path });
                    }
                    finally
                    {
                        // The hit's ID list is freed once the handler returns or throws, so the
                        // handler must not keep the pointer.
                        if (pidl != IntPtr.Zero) Marshal.FreeCoTaskMem(pidl);
                    }
                }
                CheckListHResult(hresult);
            }
            catch (Exception)
            {
                // Failures reach SearchFiles, which fails its task with them.
                throw;
            }
            finally
            {
                if (searchFolder != IntPtr.Zero) Marshal.FreeCoTaskMem(searchFolder);

                if (shellItem != null) Marshal.FinalReleaseComObject(shellItem);
                if (resultItem != null) Marshal.FinalReleaseComObject(resultItem);
                if (esi != null) Marshal.FinalReleaseComObject(esi);
                if (condition != null) Marshal.FinalReleaseComObject(condition);
                if (solution != null) Marshal.FinalReleaseComObject(solution);
                if (parser != null) Marshal.FinalReleaseComObject(parser);
                if (sff != null) Marshal.FinalReleaseComObject(sff);
                if (scopeItems != null) Marshal.FinalReleaseComObject(scopeItems);
                // The raw pointer from CoCreateInstance carries its own reference, so it is
                // released apart from the typed wrapper built on it.
                if (sffPtr != IntPtr.Zero) Marshal.Release(sffPtr);
            }
        }

        protected virtual void CheckListOperation()
        {

        }

        /// <summary>
        /// Creates a query parser for the SystemIndex catalog in the current culture and registers
        /// each LocalAPI.PropertiesList name as a default property for its semantic type. If the
        /// parser manager cannot be created, queryParser stays null and nothing is thrown.
        /// </summary>
        protected void SetQueryParser(out IQueryParser queryParser)
        {
            queryParser = null;
            IQueryParserManager parserManager = null;
            IntPtr qpmPtr = IntPtr.Zero;
            uint hresult = 0;
            if (NativeMethods.CoCreateInstance(
                    ref NativeMethods.CLSID_QueryParserManager,
                    IntPtr.Zero,
                    0x1,
                    ref NativeMethods.IID_IQueryParserManager,
                    out qpmPtr) == 0)
            {
                parserManager = Marshal.GetTypedObjectForIUnknown(qpmPtr, typeof(IQueryParserManager)) as IQueryParserManager;
            }
            else
            {
                return;
            }
            Guid parserGuid = typeof(IQueryParser).GUID;
            hresult = parserManager.CreateLoadedParser("SystemIndex", (ushort)System.Globalization.CultureInfo.CurrentCulture.LCID, ref parserGuid, out queryParser);
            if (hresult == 0 && queryParser != null)
            {
                hresult = parserManager.InitializeOptions(false, true, queryParser);
                // The loop stops at the first failing HRESULT, which then reaches CheckListHResult
                // below.
                for (var i = 0; i < LocalAPI.PropertiesList.Count && hresult == 0; ++i)
                {
                    // Each name is copied to unmanaged UTF-16 memory for the PROPVARIANT and freed
                    // after SetMultiOption returns.
                    IntPtr pMem = Marshal.StringToHGlobalUni(LocalAPI.PropertiesList[i].PropertyName);
                    PropVariant propVariant = new PropVariant() { variantType = (UInt16)VarEnum.VT_LPWSTR, pointerValue = pMem };
                    hresult = queryParser.SetMultiOption(STRUCTURED_QUERY_MULTIOPTION.SQMO_DEFAULT_PROPERTY, LocalAPI.PropertiesList[i].SemanticType, ref propVariant);

                    Marshal.FreeHGlobal(pMem);
                }
            }
            if (qpmPtr != IntPtr.Zero) Marshal.Release(qpmPtr);
            if (parserManager != null) Marshal.FinalReleaseComObject(parserManager);
            // The parser handed out is released by the caller, also when this throws.
            CheckListHResult(hresult);
        }

        /// <summary>
        /// Maps shell HRESULTs to cloud exceptions. S_OK and S_FALSE return normally, and E_FAIL is
        /// also accepted when this folder is the HomeGroup folder.
        /// </summary>
        protected void CheckListHResult(uint hresult)
        {
            // ERROR_PATH_NOT_FOUND
            if (hresult == 0x80070003)
            {
                throw new CloudFolderNotFoundException();
            }
            // E_ACCESSDENIED
            else if (hresult == 0x80070005)
            {
                throw new CloudAccessDeniedException(Id);
            }
            // ERROR_BAD_NETPATH, ERROR_NETNAME_DELETED, ERROR_BAD_NET_NAME
            else if (hresult == 0x80070035 || hresult == 0x80070040 || hresult == 0x80070043)
            {
                throw new CloudNoNetworkConnnectionException(null);
            }
            // E_FAIL
            else if (hresult == 0x80004005)
            {
                if (Id == Utils.CLSID_HOMEGROUP)
                {
                    return;
                }
                throw new CloudUnspecifiedException(null);
            }
            // S_OK or S_FALSE
            else if (hresult != 0x00000000 && hresult != 0x00000001)
            {
                // Any other code is carried as its signed value; for example, 0x80004001 becomes
                // -2147467263.
                throw new CloudShellUnknownException((int)hresult);
            }
        }






        /// <summary>
        /// Creates the file on an STA task through FileOperation.NewFile, collecting consequences
        /// in cons and mapping this folder to the new file in result. RecordConsequenceAndResult
        /// receives the task together with both collections, which the task fills.
        /// </summary>
        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            var cons = new List<FileOpConsequence>();
            var result = new Dictionary<ICloudEntry, ICloudEntry>();
            var task = Task<ICloudFile>.Factory.StartNewTaskInSTA(() =>
            {
                CheckCreateOperation();

                var newItem = FileOperation.NewFile(_item, name, false,
                    cons);

                LocalFile localFile = Service.CreateFile(newItem, this);
                result.Add(this, localFile);

                return (ICloudFile)localFile;
            });

            return RecordConsequenceAndResult(task, cons, result);
        }


        /// <summary>
        /// Runs the same create check as CreateFile, but collects no consequences (null is passed)
        /// and records no result.
        /// </summary>
        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            return Task<ICloudFolder>.Factory.StartNewTaskInSTA(() =>
            {
                CheckCreateOperation();

                var newItem = FileOperation.NewFolder(_item, name, false,
                    null);

                return Service.CreateFolder(newItem, this);
            });
        }

        /// <summary>
        /// Asks for FILESYSTEM and READONLY together and requires exactly FILESYSTEM; for example,
        /// FILESYSTEM|READONLY differs from FILESYSTEM, so a read-only folder throws, as does any
        /// folder outside the file system.
        /// </summary>
        protected virtual void CheckCreateOperation()
        {
            _item.GetAttributes(SFGAO.FILESYSTEM | SFGAO.READONLY, out var attr);
            if (attr != SFGAO.FILESYSTEM)
            {
                throw new CloudCreateFileNotSupportException();
            }
        }

        public Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A shell item produced by a file operation on this entry is wrapped as a folder under the
        /// given parent.
        /// </summary>
        protected override ICloudEntry CreateFileOperationItem(IShellItem movedItem, ICloudFolder parent)
        {
            return Service.CreateFolder(movedItem, parent);
        }

        /// <summary>
        /// Returns the new entry, or null for a null, hidden (when hiding), unsupported, Id-less or
        /// duplicate item. Only non-null results are added to entryList and entryIdSet.
        /// </summary>
        protected ICloudEntry EnumShellItems(IShellItem shellItem, bool isNotShowHidden, List<ICloudEntry> entryList, HashSet<string> entryIdSet, bool isSearch = false)
        {
            if (shellItem == null) return null;
            shellItem.GetAttributes(SFGAO.FOLDER | SFGAO.CAN_COPY | SFGAO.FILESYSANCESTOR | SFGAO.HIDDEN | SFGAO.STREAM, out var attr);

            if (attr.HasFlag(SFGAO.HIDDEN) && isNotShowHidden)
            {
                return null;
            }

            ICloudEntry cloudEntry;
            // STREAM is checked first, so an item that is also a folder becomes a file. A folder
            // needs FILESYSANCESTOR or CAN_COPY, so folders with neither are skipped.
            if (attr.HasFlag(SFGAO.STREAM))
            {
                // Search hits are created with a null parent; listed children get this folder as
                // parent.
                cloudEntry = Service.CreateFile(shellItem, isSearch ? null : this);
            }
            else if (attr.HasFlag(SFGAO.FOLDER) && (attr.HasFlag(SFGAO.FILESYSANCESTOR) || attr.HasFlag(SFGAO.CAN_COPY)))
            {
                cloudEntry = Service.CreateFolder(shellItem, isSearch ? null : this);
            }
            else
            {
                return null;
            }

            if (cloudEntry.Id == null)
            {
                return null;
            }
            if (entryIdSet.Contains(cloudEntry.Id))
            {
                return null;
            }

            entryList.Add(cloudEntry);
            entryIdSet.Add(cloudEntry.Id);

            return cloudEntry;
        }

    }
}
