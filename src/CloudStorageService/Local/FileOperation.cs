/*
 * Runs file operations through the shell's IFileOperation object and turns their outcomes into the
 * program's Cloud* exceptions. The operations are rename, move, copy, delete, recycle, create and
 * undo, each for a single item or a batch. Each operation method creates a fresh operation object
 * and a FileOperationProgressSink. The sink's handlers record the new items, collect
 * FileOpConsequence entries for later undo and, in most methods, poll an IProgressController for
 * cancellation. The method then queues the work, calls PerformOperations and unhooks the sink.
 * Flags set inside the callbacks are checked after PerformOperations returns, so cancel and ignore
 * outcomes are raised before the raw result goes through ConvertErrorCode or
 * ConvertMultiOpErrorCode.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.CompilerServices;
using Microsoft.Win32;


namespace CloudStorageService.Local
{
    /// <summary>
    /// Stateless helpers: every operation builds its own IFileOperation and sink, so calls share
    /// nothing beyond the constants below.
    /// </summary>
    internal static class FileOperation
    {
        /// <summary>
        /// HRESULT codes compared against PerformOperations results and sink callback codes.
        /// HR_FAIL is also what the cancel checks return from callbacks to ask the engine to stop.
        /// ConvertMultiOpErrorCode reports both HR_CANCELLED and HR_USER_CANCELLED as user
        /// cancellation.
        /// </summary>
        const uint HR_FAIL = 0x80004005;
        const uint HR_PATH_NOT_FOUND = 0x80070003;
        const uint HR_ACCESS_DENIED = 0x80070005;
        const uint HR_CANCELLED = 0x800704C7;
        const uint HR_USER_CANCELLED = 0x80270000;

        /// <summary>
        /// Refreshes a shell item after the engine has created, moved or renamed it, so later reads
        /// of its name or attributes see the new state. The item is passed by ref because on the
        /// oldest OS branch the caller's reference is replaced by a newly bound item.
        /// </summary>
        static void UpdateItem(ref ShellAPI.IShellItem item)
        {
            // Below OS version 6.1 the item is rebuilt from its parent and its parent-relative
            // parsing name instead of being updated in place. From 6.1 up to but not including 6.2
            // it is refreshed through IShellItem2.Update, which requires the object to also
            // implement IShellItem2. From 6.2 on neither branch runs and the item is left as it
            // is.
            if (Environment.OSVersion.Version < new Version(6, 1))
            {
                ShellAPI.IShellItem parent = null;
                string name = String.Empty;

                item.GetParent(out parent);
                item.GetDisplayName(ShellAPI.SIGDN.SIGDN_PARENTRELATIVEPARSING, out name);

                ShellAPI.NativeMethods.SHCreateItemFromRelativeName(parent, name, IntPtr.Zero,
                                        typeof(ShellAPI.IShellItem).GUID, out item);
            }
            else if (Environment.OSVersion.Version < new Version(6, 2))
            {
                ((ShellAPI.IShellItem2)item).Update(null);
            }
        }

        /// <summary>
        /// Treats two shell items as equal when they are the same reference (including both null),
        /// or when IShellItem.Compare with the canonical and file-system-path hints returns S_OK. A
        /// single null or any other Compare result counts as different. Callbacks hand back
        /// separate objects for the items the caller queued, so this is how they are matched.
        /// </summary>
        public static bool CompareIShellItem(ShellAPI.IShellItem item1, ShellAPI.IShellItem item2)
        {
            if (item1 == item2)
                return true;

            if (item1 == null || item2 == null)
                return false;

            int comp;
            return item1.Compare(item2, (uint)(ShellAPI.SICHINTF.SICHINT_CANONICAL | ShellAPI.SICHINTF.SICHINT_TEST_FILESYSPATH_IF_NOT_EQUAL), out comp) == ShellAPI.NativeMethods.S_OK;
        }

        /// <summary>
        /// Linear search that removes and returns the first list entry matching item. The caller
        /// thus gets back its own queued object rather than the engine's object, and that is the
        /// object CopyItems and MoveItems use as the dictionary key. Returns null when nothing
        /// matches. When the list outlives one callback, the removal keeps a later callback for the
        /// same item from matching again.
        /// </summary>
        static ShellAPI.IShellItem CompareAndDeleteIShellItemInList(List<ShellAPI.IShellItem> itemList, ShellAPI.IShellItem item)
        {
            for (var i = 0; i < itemList.Count; i++)
            {
                if (CompareIShellItem(itemList[i], item))
                {
                    var ret = itemList[i];
                    itemList.RemoveAt(i);
                    return ret;
                }
            }

            return null;
        }
        
        /// <summary>
        /// Maps the result of a single-item PerformOperations to an exception, tested in this
        /// order: path not found, access denied, then any other non-zero result. A zero result
        /// still throws when the engine reports that some operation was aborted, using the callback
        /// code hr, or -1 when that code is zero. It returns normally only for a zero result with
        /// nothing aborted.
        /// </summary>
        static void ConvertErrorCode(ShellAPI.IFileOperation fo, ShellAPI.IShellItem item, uint result, ShellAPI.COPY_ENGINE_ERROR hr)
        {
            if (result == HR_PATH_NOT_FOUND)
            {
                string name;
                // The missing path is reported as the item's file-system path only when item is
                // non-null and the name lookup succeeds. NewItem passes null, so its
                // path-not-found errors always carry an empty name.
                if (item != null && item.GetDisplayName(ShellAPI.SIGDN.SIGDN_FILESYSPATH, out name) == ShellAPI.NativeMethods.S_OK)
                    throw new CloudFileNotFoundException(name);
                else
                    throw new CloudFileNotFoundException(String.Empty);
            }
            else if (result == HR_ACCESS_DENIED)
            {
                throw new CloudAccessDeniedException(String.Empty);
            }
            else if (result != 0)
            {
                throw new CloudShellUnknownException(unchecked((int)result));
            }
            else
            {
                bool aborted = false;
                fo.GetAnyOperationsAborted(out aborted);
                if (aborted)
                {
                    if (hr != 0)
                        throw new CloudShellUnknownException(unchecked((int)hr));
                    else
                        throw new CloudShellUnknownException(-1);
                }
            }
        }

        /// <summary>
        /// Maps a batch result to an exception. For path not found it walks items in order and
        /// reports the first one whose file-system path no longer exists. Example: with items A, B,
        /// C where only B is gone, the loop stops at B and B's path is reported. If every path
        /// still exists, or items is empty, the name is empty. Any other non-zero result becomes an
        /// unknown-shell exception. A zero result returns without asking whether anything was
        /// aborted.
        /// </summary>
        static void ConvertMultiOpErrorCode(ShellAPI.IFileOperation fo, ShellAPI.IShellItem[] items, uint result)
        {
            if (result == HR_PATH_NOT_FOUND)
            {
                string name = String.Empty;
                bool isFileExists = true;
                foreach (var item in items)
                {
                    item.GetDisplayName(ShellAPI.SIGDN.SIGDN_FILESYSPATH, out name);
                    isFileExists = ShellAPI.NativeMethods.PathFileExists(name);
                    if (!isFileExists)
                        break;
                }

                if (isFileExists)
                    throw new CloudFileNotFoundException(String.Empty);
                else
                    throw new CloudFileNotFoundException(name);
            }
            else if (result == HR_CANCELLED)
            {
                throw new CloudOperationCancelledByUserException(null);
            }
            else if (result == HR_USER_CANCELLED)
            {
                throw new CloudOperationCancelledByUserException(null);
            }
            else if (result != 0)
            {
                throw new CloudShellUnknownException(unchecked((int)result));
            }
        }
        /// <summary>
        /// Renames one item and returns the shell item for the renamed result, refreshed by
        /// UpdateItem. Names longer than 254 characters are rejected before any shell call. The
        /// sink is handed to RenameItem for this one item rather than registered through Advise,
        /// and no progress dialog or cancel polling is set up.
        /// </summary>
        public static ShellAPI.IShellItem Rename(ShellAPI.IShellItem item, String name, List<FileOpConsequence> cons)
        {
            if (name.Length > 254)
                throw new CloudNameTooLongException();

            ShellAPI.IShellItem ret = null;
            ShellAPI.IFileOperation fo = LocalAPI.CreateFileOperationInstance();
            FileOperationProgressSink sink = new FileOperationProgressSink();
            bool userIgnored = false;
            ShellAPI.COPY_ENGINE_ERROR hr = 0;

            // Runs during PerformOperations. The last callback's code is kept in hr for the error
            // path. A skip by the user, access denied at the destination and a user cancel all
            // count as an ignored outcome. ret is set only when the callback reports the item the
            // caller passed in.
            sink.PostRenameItem += delegate(uint dwFlags, ShellAPI.IShellItem psiItem, string pszNewName, uint hrRename, ShellAPI.IShellItem psiNewlyCreated)
            {
                hr = unchecked((ShellAPI.COPY_ENGINE_ERROR)hrRename);
                if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_USER_IGNORED ||
                    hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_E_ACCESS_DENIED_DEST ||
                    hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_E_USER_CANCELLED)
                    userIgnored = true;

                if (CompareIShellItem(item, psiItem))
                {
                    ret = psiNewlyCreated;
                }

                // A Rename consequence pairing the original and the new item is recorded only once
                // ret is known, so unrelated callbacks add nothing.
                if (cons != null)
                {
                    if (ret != null)
                        cons.Add(new FileOpConsequence(FileOpType.Rename, item, psiNewlyCreated));
                }

                // Returning zero lets the engine carry on with the operation.
                return 0;
            };

            fo.SetOperationFlags(
                ShellAPI.FileOperationFlag.FOF_NOCONFIRMATION |
                ShellAPI.FileOperationFlag.FOF_SILENT | // any dialog will not be shown
                ShellAPI.FileOperationFlag.FOF_NOCONFIRMMKDIR); // auto create directories
            fo.RenameItem(item, name, sink);
            uint result = fo.PerformOperations();
            // The ignored check runs before ConvertErrorCode, so a skipped rename is reported as
            // ignored even when the overall result is also an error code.
            if (userIgnored)
                throw new CloudOperationIgnoredByUserException(null);

            ConvertErrorCode(fo, item, result, hr);

            // A zero result with no matching callback ends here, with hr as the code, which is
            // zero if no callback ran.
            if (ret == null)
                throw new CloudShellUnknownException((int)hr);

            UpdateItem(ref ret);

            return ret;
        }

        /// <summary>
        /// Replays the undo steps held in batchCons as one shell operation. It returns the raw
        /// PerformOperations result without converting it to an exception. A null or empty batch
        /// returns 0 without creating anything. Every pre, post and progress callback polls
        /// batchCons.Controller, so a cancel request stops the engine at the next callback.
        /// </summary>
        public static uint BatchUndo(FileBatchOpConsequence batchCons)
        {
            if (batchCons == null || batchCons.IsEmpty)
                return 0;

            ShellAPI.IFileOperation fo = LocalAPI.CreateFileOperationInstance();
            FileOperationProgressSink sink = new FileOperationProgressSink();
            bool userCanceled = false;
            // Returns HR_FAIL and remembers the cancellation when the controller asks to cancel. A
            // null controller never cancels.
            Func<uint> checkCancel = () =>
            {
                if (batchCons.Controller != null && batchCons.Controller.IsCancelRequested)
                {
                    userCanceled = true;
                    return HR_FAIL;
                }
                else
                    return 0;
            };
            // Post callbacks also count an engine-reported user cancel on the item as
            // cancellation, then fall through to the controller check.
            Func<uint, uint> postCheckCancel = (uint hr) =>
            {
                if (hr == HR_USER_CANCELLED)
                    userCanceled = true;
                return checkCancel();
            };

            sink.PreMoveItem += delegate(uint dwFlags, ShellAPI.IShellItem psiItem, ShellAPI.IShellItem psiDestinationFolder, string pszNewName)
            {
                return checkCancel();
            };

            sink.PreNewItem += delegate(uint dwFlags, ShellAPI.IShellItem psiDestinationFolder, string pszNewName)
            {
                return checkCancel();
            };

            sink.PreDeleteItem += delegate(uint dwFlags, ShellAPI.IShellItem psiItem)
            {
                return checkCancel();
            };

            sink.UpdateProgress += delegate(uint iWorkTotal, uint iWorkSoFar)
            {
                return checkCancel();
            };

            fo.SetOperationFlags(
                ShellAPI.FileOperationFlag.FOF_NOCONFIRMATION |
                ShellAPI.FileOperationFlag.FOF_SILENT | // any dialog will not be shown
                ShellAPI.FileOperationFlag.FOF_NOCONFIRMMKDIR);// auto create directories

            // Post callbacks for moves, new items and deletes all route through postCheckCancel,
            // so undo work of any of these kinds can be stopped either by the engine's code or by
            // the controller.
            sink.PostMoveItem += (dwFlags, psiItem, psiDestinationFolder, pszNewName, hr, psiNewlyCreated) => postCheckCancel(hr);
            sink.PostNewItem += (dwFlags, psiDestinationFolder, pszNewName, pszTemplateName, dwFileAttributes, hr, psiNewItem) => postCheckCancel(hr);
            sink.PostDeleteItem += (dwFlags, psiItem, hr, psiNewlyCreated) => postCheckCancel(hr);

            // The custom dialog object replaces the shell's progress UI and takes its progress and
            // stop state from the same controller.
            fo.SetProgressDialog(new FileOPerationProcessDialog(batchCons.Controller));
            uint cookie;
            // The sink has to be advised before PerformOperations so its events fire. The cookie
            // is kept so it can be unadvised right after the run.
            fo.Advise(sink, out cookie);
            Action onSuccess;
            // PerformUndo queues the reverse operations on fo and hands back onSuccess. onSuccess
            // runs whenever the batch was not cancelled, even when the result is non-zero.
            batchCons.PerformUndo(fo, out onSuccess);

            uint result = fo.PerformOperations();
            fo.Unadvise(cookie);
            if (userCanceled)
                throw new CloudOperationCancelledByUserException(null);

            onSuccess();

            return result;
        }

        /// <summary>
        /// Moves one item into destFolder, optionally under newName, and returns the shell item at
        /// its new location. The return can be null when no callback for the item supplied one.
        /// Flags are applied only when they are not NONE; otherwise the engine's defaults stay.
        /// Consequences for undo are recorded for the item and for any child items the engine
        /// reports.
        /// </summary>
        public static ShellAPI.IShellItem Move(ShellAPI.IShellItem item, ShellAPI.IShellItem destFolder, String newName, List<FileOpConsequence> cons, ShellAPI.FileOperationFlag flags, IProgressController controller)
        {
            ShellAPI.IShellItem ret = null;
            ShellAPI.IFileOperation fo = LocalAPI.CreateFileOperationInstance();
            FileOperationProgressSink sink = new FileOperationProgressSink();

            bool userCanceled = false;
            bool userIgnored = false;
            Func<uint> checkCancel = () =>
            {
                if (controller != null && controller.IsCancelRequested)
                {
                    userCanceled = true;
                    return HR_FAIL;
                }
                else
                    return 0;
            };

            sink.PreMoveItem += delegate(uint dwFlags, ShellAPI.IShellItem psiItem, ShellAPI.IShellItem psiDestinationFolder, string pszNewName)
            {
                return checkCancel();
            };

            sink.PostMoveItem += delegate(uint dwFlags, ShellAPI.IShellItem psiItem, ShellAPI.IShellItem psiDestinationFolder, string pszNewName, uint hrMove, ShellAPI.IShellItem psiNewlyCreated)
            {
                ShellAPI.COPY_ENGINE_ERROR hr = unchecked((ShellAPI.COPY_ENGINE_ERROR)hrMove);
                // Only the callback for the caller's own item sets the return value and the cancel
                // or ignore flags. Callbacks for child items only add consequences.
                if (CompareIShellItem(item, psiItem))
                {
                    ret = psiNewlyCreated;
                    if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_E_USER_CANCELLED)
                        userCanceled = true;

                    if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_USER_IGNORED)
                        userIgnored = true;
                }

                // Three codes are recorded: DONT_PROCESS_CHILDREN and NOT_HANDLED as Move, and
                // MERGE as MoveMerge, each only when a new item is given.
                if (cons != null)
                {
                    if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_DONT_PROCESS_CHILDREN && psiNewlyCreated != null)
                    {
                        cons.Add(new FileOpConsequence(FileOpType.Move, psiItem, psiNewlyCreated));
                    }
                    else if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_MERGE && psiNewlyCreated != null)
                    {
                        cons.Add(new FileOpConsequence(FileOpType.MoveMerge, psiItem, psiNewlyCreated));
                    }
                    else if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_NOT_HANDLED && psiNewlyCreated != null)
                    {
                        cons.Add(new FileOpConsequence(FileOpType.Move, psiItem, psiNewlyCreated));
                    }
                }

                // Checked after every post callback, so a cancel request stops the remaining work.
                return checkCancel();
            };

            sink.UpdateProgress += delegate(uint iWorkTotal, uint iWorkSoFar)
            {
                return checkCancel();
            };

            // Only non-NONE flags are applied, so the caller controls prompts and UI.
            if (flags != ShellAPI.FileOperationFlag.NONE)
            {
                fo.SetOperationFlags(flags);
            }

            fo.SetProgressDialog(new FileOPerationProcessDialog(controller));
            uint cookie;
            fo.Advise(sink, out cookie);
            fo.MoveItem(item, destFolder, newName, null);
            uint result = fo.PerformOperations();
            fo.Unadvise(cookie);

            // Cancel takes precedence over ignore, and both are raised before the result code is
            // examined.
            if (userCanceled)
                throw new CloudOperationCancelledByUserException(null);

            if (userIgnored)
                throw new CloudOperationIgnoredByUserException(null);

            // The moved item is refreshed before the result check, so even an early return hands
            // back an up-to-date reference.
            if (ret != null)
                UpdateItem(ref ret);

            // An engine user-cancel result with neither flag set returns whatever was moved,
            // without throwing.
            if (result == HR_USER_CANCELLED)
                return ret;

            // Passing zero as hr means that an aborted run with a zero result throws with code -1.
            ConvertErrorCode(fo, item, result, 0);

            return ret;
        }
        
        /// <summary>
        /// Moves several items into destFolder in one shell operation and returns a map from each
        /// caller item to its moved counterpart. Items that were skipped or produced no new item
        /// are absent from the map. newNameDict, when given, supplies per-item target names keyed
        /// by the same references passed in items.
        /// </summary>
        public static Dictionary<ShellAPI.IShellItem, ShellAPI.IShellItem> MoveItems(ShellAPI.IShellItem[] items, ShellAPI.IShellItem destFolder, 
                        Dictionary<ShellAPI.IShellItem, String> newNameDict, FileBatchOpConsequence batchCons, ShellAPI.FileOperationFlag flags, IProgressController controller)
        {
            Dictionary<ShellAPI.IShellItem, ShellAPI.IShellItem> dict = new Dictionary<ShellAPI.IShellItem, ShellAPI.IShellItem>();

            ShellAPI.IFileOperation fo = LocalAPI.CreateFileOperationInstance();
            FileOperationProgressSink sink = new FileOperationProgressSink();
            bool userCanceled = false;
            Func<uint> checkCancel = () =>
            {
                if (controller != null && controller.IsCancelRequested)
                {
                    userCanceled = true;
                    return HR_FAIL;
                }
                else
                    return 0;
            };


            sink.PreMoveItem += delegate(uint dwFlags, ShellAPI.IShellItem psiItem, ShellAPI.IShellItem psiDestinationFolder, string pszNewName)
            {
                return checkCancel();
            };

            // Source folders that the engine merged into an existing destination folder. Children
            // of a merged folder arrive as separate callbacks that match no top-level item, so
            // their parent is looked up here so their consequences are still recorded.
            List<ShellAPI.IShellItem> mergeFolderList = new List<ShellAPI.IShellItem>();
            sink.PostMoveItem += delegate(uint dwFlags, ShellAPI.IShellItem psiItem, ShellAPI.IShellItem psiDestinationFolder, string pszNewName, uint hrMove, ShellAPI.IShellItem psiNewlyCreated)
            {
                // Copy of the top-level items, used to tell whether this callback is for one of
                // them.
                var unfinishedItems = new List<ShellAPI.IShellItem>(items);
                var hr = unchecked((ShellAPI.COPY_ENGINE_ERROR)hrMove);

                bool needCreateConsAnyway = false;
                ShellAPI.IShellItem psiNewFolder;
                // The parent of the callback's item is compared against every recorded merge
                // folder; any match sets needCreateConsAnyway.
                psiItem.GetParent(out psiNewFolder);
                for (var i = 0; i < mergeFolderList.Count; i++)
                {
                    if (CompareIShellItem(mergeFolderList[i], psiNewFolder))
                    {
                        needCreateConsAnyway = true;
                        break;
                    }
                }

                var cloudItem = CompareAndDeleteIShellItemInList(unfinishedItems, psiItem);
                if (cloudItem != null)
                {
                    // For a top-level item, a user cancel or skip marks the whole batch cancelled;
                    // otherwise a non-null new item is added to the map. Example: moving A and B
                    // where B is skipped makes the method throw after PerformOperations even
                    // though A was moved.
                    if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_E_USER_CANCELLED || hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_USER_IGNORED)
                        userCanceled = true;
                    else if (psiNewlyCreated != null)
                        dict.Add(cloudItem, psiNewlyCreated);

                    // Consequences use the same code mapping as Move. A MERGE also adds the source
                    // folder to mergeFolderList so that its children are recorded.
                    if (batchCons != null)
                    {
                        if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_DONT_PROCESS_CHILDREN && psiNewlyCreated != null)
                        {
                            batchCons.Add(new FileOpConsequence(FileOpType.Move, psiItem, psiNewlyCreated));
                        }
                        else if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_MERGE && psiNewlyCreated != null)
                        {
                            batchCons.Add(new FileOpConsequence(FileOpType.MoveMerge, psiItem, psiNewlyCreated));
                            mergeFolderList.Add(psiItem);
                        }
                        else if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_NOT_HANDLED && psiNewlyCreated != null)
                        {
                            batchCons.Add(new FileOpConsequence(FileOpType.Move, psiItem, psiNewlyCreated));
                        }
                    }
                }
                else if (needCreateConsAnyway)
                {
                    if (batchCons != null)
                    {
                        // Children of merged folders are recorded as Move for
                        // DONT_PROCESS_CHILDREN or NOT_HANDLED and as MoveMerge for MERGE. A
                        // nested merge extends mergeFolderList, so deeper levels are tracked too.
                        if (((hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_DONT_PROCESS_CHILDREN || hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_NOT_HANDLED) && psiNewlyCreated != null))
                        {
                            batchCons.Add(new FileOpConsequence(FileOpType.Move, psiItem, psiNewlyCreated));
                        }
                        else if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_MERGE && psiNewlyCreated != null)
                        {
                            batchCons.Add(new FileOpConsequence(FileOpType.MoveMerge, psiItem, psiNewlyCreated));
                            mergeFolderList.Add(psiItem);
                        }
                    }
                }

                return checkCancel();
            };

            sink.UpdateProgress += delegate(uint iWorkTotal, uint iWorkSoFar)
            {
                return checkCancel();
            };

            if (flags != ShellAPI.FileOperationFlag.NONE)
            {
                fo.SetOperationFlags(flags);
            }

            fo.SetProgressDialog(new FileOPerationProcessDialog(controller));
            uint cookie;
            fo.Advise(sink, out cookie);
            // Each item is queued with its name from newNameDict when one is present, or with a
            // null name otherwise. Nothing runs until PerformOperations.
            foreach (var item in items)
            {
                if (newNameDict != null && newNameDict.ContainsKey(item))
                    fo.MoveItem(item, destFolder, newNameDict[item], null);
                else
                    fo.MoveItem(item, destFolder, null, null);
            }
            uint result = fo.PerformOperations();
            fo.Unadvise(cookie);

            // A cancel from any callback takes precedence over the result code passed to
            // ConvertMultiOpErrorCode.
            if (userCanceled)
                throw new CloudOperationCancelledByUserException(null);

            ConvertMultiOpErrorCode(fo, items, result);

            return dict;
        }

        /// <summary>
        /// Copies one item into destFolder under the engine's default name and returns the new
        /// copy, or null when no callback for the item supplied one. Cancel and ignore handling
        /// mirror Move.
        /// </summary>
        public static ShellAPI.IShellItem Copy(ShellAPI.IShellItem item, ShellAPI.IShellItem destFolder, List<FileOpConsequence> cons, ShellAPI.FileOperationFlag flags, IProgressController controller)
        {
            ShellAPI.IShellItem ret = null;
            ShellAPI.IFileOperation fo = LocalAPI.CreateFileOperationInstance();
            FileOperationProgressSink sink = new FileOperationProgressSink();

            bool userCanceled = false;
            bool userIgnored = false;
            Func<uint> checkCancel = () =>
            {
                if (controller != null && controller.IsCancelRequested)
                {
                    userCanceled = true;
                    return HR_FAIL;
                }
                else
                    return 0;
            };

            sink.PreCopyItem += delegate(uint dwFlags, ShellAPI.IShellItem psiItem, ShellAPI.IShellItem psiDestinationFolder, string pszNewName)
            {
                return checkCancel();
            };

            sink.PostCopyItem += delegate(uint dwFlags, ShellAPI.IShellItem psiItem, ShellAPI.IShellItem psiDestinationFolder, string pszNewName, uint hrCopy, ShellAPI.IShellItem psiNewlyCreated)
            {
                ShellAPI.COPY_ENGINE_ERROR hr = unchecked((ShellAPI.COPY_ENGINE_ERROR)hrCopy);
                if (CompareIShellItem(item, psiItem))
                {
                    ret = psiNewlyCreated;
                    if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_E_USER_CANCELLED)
                        userCanceled = true;

                    if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_USER_IGNORED)
                        userIgnored = true;
                }

                if (cons != null)
                {
                    // A plain copy is recorded on code zero, whereas Move records its items on
                    // DONT_PROCESS_CHILDREN or NOT_HANDLED. MERGE becomes CopyMerge.
                    if (hr == 0 && psiNewlyCreated != null)
                    {
                        cons.Add(new FileOpConsequence(FileOpType.Copy, psiItem, psiNewlyCreated));
                    }
                    else if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_MERGE && psiNewlyCreated != null)
                    {
                        cons.Add(new FileOpConsequence(FileOpType.CopyMerge, psiItem, psiNewlyCreated));
                    }
                }

                return checkCancel();
            };

            sink.UpdateProgress += delegate(uint iWorkTotal, uint iWorkSoFar)
            {
                return checkCancel();
            };

            if (flags != ShellAPI.FileOperationFlag.NONE)
            {
                fo.SetOperationFlags(flags);
            }
            fo.SetProgressDialog(new FileOPerationProcessDialog(controller));
            uint cookie;
            fo.Advise(sink, out cookie);
            fo.CopyItem(item, destFolder, null, null);
            uint result = fo.PerformOperations();
            fo.Unadvise(cookie);

            if (userCanceled)
                throw new CloudOperationCancelledByUserException(null);

            if (userIgnored)
                throw new CloudOperationIgnoredByUserException(null);

            // A copy is refreshed only when the result is not a user cancel; with a user cancel
            // the unrefreshed copy is returned without error conversion. When no copy exists, a
            // user-cancel result still goes to ConvertErrorCode and throws as unknown.
            if (ret != null)
            {
                if (result == HR_USER_CANCELLED)
                    return ret;

                UpdateItem(ref ret);
            }

            ConvertErrorCode(fo, item, result, 0);

            return ret;
        }
        
        /// <summary>
        /// Copies several items in one shell operation and returns a map from each caller item to
        /// its copy, with the same merge-folder tracking as MoveItems. filterItems lives across
        /// callbacks here, so each top-level item matches at most once.
        /// </summary>
        public static Dictionary<ShellAPI.IShellItem, ShellAPI.IShellItem> CopyItems(ShellAPI.IShellItem[] items, ShellAPI.IShellItem destFolder, 
            Dictionary<ShellAPI.IShellItem, String> newNameDict, FileBatchOpConsequence batchCons, ShellAPI.FileOperationFlag flags, IProgressController controller)
        {
            Dictionary<ShellAPI.IShellItem, ShellAPI.IShellItem> dict = new Dictionary<ShellAPI.IShellItem, ShellAPI.IShellItem>();

            ShellAPI.IFileOperation fo = LocalAPI.CreateFileOperationInstance();
            // Set once a top-level callback reports S_PENDING with no new item. From then on it is
            // passed into every later Copy consequence and stays set for the rest of the call.
            bool isFileCovered = false;

            FileOperationProgressSink sink = new FileOperationProgressSink();
            bool userCanceled = false;
            Func<uint> checkCancel = () =>
            {
                if (controller != null && controller.IsCancelRequested)
                {
                    userCanceled = true;
                    return HR_FAIL;
                }
                else
                    return 0;
            };

            sink.PreCopyItem += delegate(uint dwFlags, ShellAPI.IShellItem psiItem, ShellAPI.IShellItem psiDestinationFolder, string pszNewName)
            {
                return checkCancel();
            };

            List<ShellAPI.IShellItem> mergeFolderList = new List<ShellAPI.IShellItem>();

            var filterItems = new List<ShellAPI.IShellItem>(items);
            sink.PostCopyItem += delegate(uint dwFlags, ShellAPI.IShellItem psiItem, ShellAPI.IShellItem psiDestinationFolder, string pszNewName, uint hrCopy, ShellAPI.IShellItem psiNewlyCreated)
            {
                var hr = unchecked((ShellAPI.COPY_ENGINE_ERROR)hrCopy);

                bool needCreateConsAnyway = false;
                ShellAPI.IShellItem psiNewFolder;
                psiItem.GetParent(out psiNewFolder);
                for (var i = 0; i < mergeFolderList.Count; i++)
                {
                    if (CompareIShellItem(mergeFolderList[i], psiNewFolder))
                    {
                        needCreateConsAnyway = true;
                        break;
                    }
                }
                var cloudItem = CompareAndDeleteIShellItemInList(filterItems, psiItem);
                if (cloudItem != null)
                {
                    if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_E_USER_CANCELLED || hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_USER_IGNORED)
                        userCanceled = true;
                    else if (psiNewlyCreated != null)
                        dict.Add(cloudItem, psiNewlyCreated);

                    if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_PENDING && psiNewlyCreated == null)
                    {
                        isFileCovered = true;
                    }

                    if (batchCons != null)
                    {
                        // Top-level copies create consequences only for code zero or MERGE. A
                        // MERGE also registers the source folder so that its children are
                        // recorded.
                        if (hr == 0 && psiNewlyCreated != null)
                        {
                            batchCons.Add(new FileOpConsequence(FileOpType.Copy, psiItem, psiNewlyCreated, isFileCovered));
                        }
                        else if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_MERGE && psiNewlyCreated != null)
                        {
                            batchCons.Add(new FileOpConsequence(FileOpType.CopyMerge, psiItem, psiNewlyCreated));
                            mergeFolderList.Add(psiItem);
                        }
                    }
                }
                else if (needCreateConsAnyway)
                {
                    // Children of merged folders use the same zero and MERGE mapping and carry the
                    // current isFileCovered value.
                    if (batchCons != null)
                    {
                        if (hr == 0 && psiNewlyCreated != null)
                        {
                            batchCons.Add(new FileOpConsequence(FileOpType.Copy, psiItem, psiNewlyCreated, isFileCovered));
                        }
                        else if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_MERGE && psiNewlyCreated != null)
                        {
                            batchCons.Add(new FileOpConsequence(FileOpType.CopyMerge, psiItem, psiNewlyCreated));
                            mergeFolderList.Add(psiItem);
                        }
                    }
                }

                return checkCancel();
            };

            sink.UpdateProgress += delegate(uint iWorkTotal, uint iWorkSoFar)
            {
                return checkCancel();
            };

            if (flags != ShellAPI.FileOperationFlag.NONE)
            {
                fo.SetOperationFlags(flags);
            }

            fo.SetProgressDialog(new FileOPerationProcessDialog(controller));
            uint cookie;
            fo.Advise(sink, out cookie);
            foreach (var item in items)
            {
                if (newNameDict != null && newNameDict.ContainsKey(item))
                    fo.CopyItem(item, destFolder, newNameDict[item], null);
                else
                    fo.CopyItem(item, destFolder, null, null);
            }
            uint result = fo.PerformOperations();
            fo.Unadvise(cookie);

            if (userCanceled)
                throw new CloudOperationCancelledByUserException(null);

            ConvertMultiOpErrorCode(fo, items, result);

            return dict;
        }

        /// <summary>
        /// Deletes the items permanently, with no prompts or UI, no owner window and no undo
        /// record.
        /// </summary>
        public static void MultiDelete(ShellAPI.IShellItem[] items, IProgressController controller)
        {
            DeleteItems(items, ShellAPI.FileOperationFlag.FOF_NOCONFIRMATION | ShellAPI.FileOperationFlag.FOF_NOCONFIRMMKDIR | ShellAPI.FileOperationFlag.FOF_SILENT,
                IntPtr.Zero, null, controller);
        }

        /// <summary>
        /// Sends the items to the Recycle Bin through FOF_ALLOWUNDO and records each recycled item
        /// in batchCons so it can be restored.
        /// </summary>
        public static void MoveEntriesToRecycleBin(ShellAPI.IShellItem[] items, IntPtr owner, FileBatchOpConsequence batchCons, IProgressController controller)
        {
            DeleteItems(items,
                ShellAPI.FileOperationFlag.FOF_ALLOWUNDO |
                ShellAPI.FileOperationFlag.FOF_NOCONFIRMATION | ShellAPI.FileOperationFlag.FOF_NOCONFIRMMKDIR | ShellAPI.FileOperationFlag.FOF_SILENT,
                owner, batchCons, controller);
        }

        /// <summary>
        /// Shared batch delete. The items first pass through CreateReplaceItem. The resulting array
        /// is what gets queued, matched in callbacks and checked by ConvertMultiOpErrorCode.
        /// </summary>
        static void DeleteItems(ShellAPI.IShellItem[] deleteItems, ShellAPI.FileOperationFlag flags, IntPtr owner, FileBatchOpConsequence batchCons, IProgressController controller)
        {
            ShellAPI.IFileOperation fo = LocalAPI.CreateFileOperationInstance();
            FileOperationProgressSink sink = new FileOperationProgressSink();
            var items = CreateReplaceItem(deleteItems);

            bool userCanceled = false;
            Func<uint> checkCancel = () =>
            {
                if (controller != null && controller.IsCancelRequested)
                {
                    userCanceled = true;
                    return HR_FAIL;
                }
                else
                    return 0;
            };
            sink.PreDeleteItem += delegate(uint dwFlags, ShellAPI.IShellItem psiItem)
            {
                return checkCancel();
            };

            sink.UpdateProgress += delegate(uint iWorkTotal, uint iWorkSoFar)
            {
                return checkCancel();
            };

            ShellAPI.COPY_ENGINE_ERROR hr = 0;
            var filterItems = new List<ShellAPI.IShellItem>(items);
            // A consequence is recorded only when batchCons is present and the engine supplies a
            // new item for the deleted one. The entry uses the matching replaced item when one is
            // found, else the callback's own item.
            sink.PostDeleteItem += delegate(uint dwFlags, ShellAPI.IShellItem psiItem, uint hrDelete, ShellAPI.IShellItem psiNewlyCreated)
            {
                hr = unchecked((ShellAPI.COPY_ENGINE_ERROR)hrDelete);

                // Only an engine user cancel marks the batch cancelled; a skip gets no special
                // handling in the batch path.
                if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_E_USER_CANCELLED)
                    userCanceled = true;

                if (batchCons != null && psiNewlyCreated != null)
                {
                    var cloudItem = CompareAndDeleteIShellItemInList(filterItems, psiItem);
                    batchCons.Add(new FileOpConsequence(FileOpType.Delete, cloudItem != null ? cloudItem : psiItem, psiNewlyCreated));
                }

                return checkCancel();
            };

            fo.SetProgressDialog(new FileOPerationProcessDialog(controller));
            if (flags != ShellAPI.FileOperationFlag.NONE)
            {
                fo.SetOperationFlags(flags);
            }
            // An owner window is set only when one is given; MultiDelete passes IntPtr.Zero.
            if (owner != IntPtr.Zero)
                fo.SetOwnerWindow(owner);
            uint cookie;
            fo.Advise(sink, out cookie);
            foreach (var item in items)
            {
                fo.DeleteItem(item, null);
            }
            uint result = fo.PerformOperations();
            fo.Unadvise(cookie);
            
            if (userCanceled)
                throw new CloudOperationCancelledByUserException(null);

            ConvertMultiOpErrorCode(fo, items, result);
        }
        /// <summary>
        /// Single-item delete behind Delete and MoveToRecycleBin. Unlike the batch path, a skip or
        /// access denied at the destination becomes CloudAccessDeniedException, and the last
        /// callback code goes on to ConvertErrorCode.
        /// </summary>
        static void DeleteItem(ShellAPI.IShellItem deleteItem, ShellAPI.FileOperationFlag flags, IntPtr owner, List<FileOpConsequence> cons, IProgressController controller)
        {
            ShellAPI.IFileOperation fo = LocalAPI.CreateFileOperationInstance();
            FileOperationProgressSink sink = new FileOperationProgressSink();
            var item = CreateReplaceItem(deleteItem);

            bool userCanceled = false;
            Func<uint> checkCancel = () =>
            {
                if (controller != null && controller.IsCancelRequested)
                {
                    userCanceled = true;
                    return HR_FAIL;
                }
                else
                    return 0;
            };
            sink.PreDeleteItem += delegate(uint dwFlags, ShellAPI.IShellItem psiItem)
            {
                return checkCancel();
            };

            sink.UpdateProgress += delegate(uint iWorkTotal, uint iWorkSoFar)
            {
                return checkCancel();
            };

            bool userIgnored = false;
            ShellAPI.COPY_ENGINE_ERROR hr = 0;
            sink.PostDeleteItem += delegate(uint dwFlags, ShellAPI.IShellItem psiItem, uint hrDelete, ShellAPI.IShellItem psiNewlyCreated)
            {
                hr = unchecked((ShellAPI.COPY_ENGINE_ERROR)hrDelete);
                if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_USER_IGNORED ||
                    hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_E_ACCESS_DENIED_DEST)
                    userIgnored = true;

                if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_E_USER_CANCELLED)
                    userCanceled = true;

                if (cons != null && psiNewlyCreated != null)
                {
                    cons.Add(new FileOpConsequence(FileOpType.Delete, psiItem, psiNewlyCreated));
                }

                return checkCancel();
            };

            fo.SetProgressDialog(new FileOPerationProcessDialog(controller));
            if (flags != ShellAPI.FileOperationFlag.NONE)
            {
                fo.SetOperationFlags(flags);
            }
            if (owner != IntPtr.Zero)
                fo.SetOwnerWindow(owner);
            uint cookie;
            fo.Advise(sink, out cookie);
            fo.DeleteItem(item, null);
            uint result = fo.PerformOperations();
            fo.Unadvise(cookie);

            // Cancel is checked before access denied, so a run that was both cancelled and skipped
            // reports cancellation.
            if (userCanceled)
                throw new CloudOperationCancelledByUserException(null);

            if (userIgnored)
                throw new CloudAccessDeniedException(null);

            
            ConvertErrorCode(fo, item, result, hr);
        }

        /// <summary>
        /// Applies CreateReplaceItem to each element and returns a new array of the same length and
        /// order.
        /// </summary>
        static ShellAPI.IShellItem[] CreateReplaceItem(ShellAPI.IShellItem[] items)
        {
            ShellAPI.IShellItem[] ret = new ShellAPI.IShellItem[items.Length];
            for (var i = 0; i < items.Length; i++)
            {
                ret[i] = CreateReplaceItem(items[i]);
            }

            return ret;
        }
        /// <summary>
        /// When the item's parent has the fixed parent-relative parsing name tested below, the item
        /// is rebound from its desktop-absolute parsing name through
        /// LocalAPI.CreateItemWithParsingName. An item with any other parent, or with no parent, is
        /// returned unchanged.
        /// </summary>
        static ShellAPI.IShellItem CreateReplaceItem(ShellAPI.IShellItem item)
        {
            ShellAPI.IShellItem parent;
            item.GetParent(out parent);
            if (parent != null)
            {
                string name;
                parent.GetDisplayName(ShellAPI.SIGDN.SIGDN_PARENTRELATIVEPARSING, out name);
                if (name == "::{B4BFCC3A-DB2C-424C-B029-7FE99A87C641}")
                {
                    string displayName;
                    item.GetDisplayName(ShellAPI.SIGDN.SIGDN_DESKTOPABSOLUTEPARSING, out displayName);
                    return LocalAPI.CreateItemWithParsingName(displayName);
                }
            }
            return item;
        }
        /// <summary>
        /// Permanent, silent delete of one item, with no owner window and no consequence list.
        /// </summary>
        public static void Delete(ShellAPI.IShellItem item, IProgressController controller)
        {
            DeleteItem(item, ShellAPI.FileOperationFlag.FOF_NOCONFIRMATION | ShellAPI.FileOperationFlag.FOF_NOCONFIRMMKDIR | ShellAPI.FileOperationFlag.FOF_SILENT,
                IntPtr.Zero, null, controller);
        }

        /// <summary>
        /// Recycles one item. FOF_WANTNUKEWARNING is added to the recycle flags, and a Delete
        /// consequence goes into cons whenever the engine returns a new item.
        /// </summary>
        public static void MoveToRecycleBin(ShellAPI.IShellItem item, IntPtr owner, List<FileOpConsequence> cons, IProgressController controller)
        {
            DeleteItem(item, ShellAPI.FileOperationFlag.FOF_NOCONFIRMATION | ShellAPI.FileOperationFlag.FOF_ALLOWUNDO |
                            ShellAPI.FileOperationFlag.FOF_NOCONFIRMMKDIR | ShellAPI.FileOperationFlag.FOF_SILENT | ShellAPI.FileOperationFlag.FOF_WANTNUKEWARNING,
                owner, cons,  controller);
        }

        /// <summary>
        /// Creates an empty file under parent; NewItem holds the length and renaming rules.
        /// </summary>
        public static ShellAPI.IShellItem NewFile(ShellAPI.IShellItem parent, String name, Boolean failIfRenamed, List<FileOpConsequence> cons)
        {
            return NewItem(parent, name, ShellAPI.FILE_ATTRIBUTE_FLAGS.FILE_ATTRIBUTE_NORMAL, failIfRenamed, cons);
        }

        /// <summary>
        /// Creates a folder under parent after ReplaceInvalidName has adjusted drive-letter-like
        /// names.
        /// </summary>
        public static ShellAPI.IShellItem NewFolder(ShellAPI.IShellItem parent, String name, Boolean failIfRenamed, List<FileOpConsequence> cons)
        {
            return NewItem(parent, ReplaceInvalidName(name), ShellAPI.FILE_ATTRIBUTE_FLAGS.FILE_ATTRIBUTE_DIRECTORY, failIfRenamed, cons);
        }

        /// <summary>
        /// Replaces the colon only in two-character names ending in one, so C: becomes C_, while a
        /// name such as ab: or a lone colon comes back unchanged.
        /// </summary>
        static string ReplaceInvalidName(string name)
        {
            if (name.Length == 2 && name.EndsWith(":"))
                return name.Replace(':', '_');
            return name;
        }

        /// <summary>
        /// Creates a new file or folder under parent and returns it; names longer than 255
        /// characters are rejected first. When failIfRenamed is set and the engine gives the item a
        /// name other than the one requested, the created item is deleted again and the call ends
        /// in an exception instead of returning it.
        /// </summary>
        static ShellAPI.IShellItem NewItem(ShellAPI.IShellItem parent, String name, ShellAPI.FILE_ATTRIBUTE_FLAGS attribute, Boolean failIfRenamed, List<FileOpConsequence> cons)
        {
            if (name.Length > 255)
                throw new CloudNameTooLongException();

            ShellAPI.IShellItem ret = null;
            ShellAPI.IFileOperation fo = LocalAPI.CreateFileOperationInstance();
            FileOperationProgressSink sink = new FileOperationProgressSink();

            var busyItem = (ShellAPI.IShellItem)null;
            bool userIgnored = false;
            ShellAPI.COPY_ENGINE_ERROR hr = 0;
            sink.PostNewItem += delegate(uint dwFlags, ShellAPI.IShellItem psiDestinationFolder, string pszNewName, string pszTemplateName, uint dwFileAttributes, uint hrNew, ShellAPI.IShellItem psiNewItem)
            {
                hr = unchecked((ShellAPI.COPY_ENGINE_ERROR)hrNew);
                if (hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_S_USER_IGNORED ||
                    hr == ShellAPI.COPY_ENGINE_ERROR.COPYENGINE_E_USER_CANCELLED)
                    userIgnored = true;

                // The item already exists when this callback runs under a different name, so it is
                // kept in busyItem for removal after PerformOperations.
                if (name != pszNewName && failIfRenamed)
                {
                    busyItem = psiNewItem;
                    // Returning here, before ret is assigned, leaves ret null.
                    return HR_FAIL;
                }

                ret = psiNewItem;
                if (cons != null && ret != null)
                {
                    cons.Add(new FileOpConsequence(FileOpType.NewItem, null, psiNewItem));
                }

                return ShellAPI.NativeMethods.S_OK;
            };

            fo.SetOperationFlags(
                ShellAPI.FileOperationFlag.FOF_NOCONFIRMATION |
                ShellAPI.FileOperationFlag.FOF_SILENT | // any dialog will not be shown
                ShellAPI.FileOperationFlag.FOF_NOCONFIRMMKDIR);// auto create directories

            fo.NewItem(parent, (uint)attribute, name, null, sink);

            uint result = fo.PerformOperations();

            // The same operation object queues a delete of the renamed item and runs again. Its
            // result is not checked, and ret is cleared so the call cannot return the item.
            if (busyItem != null && failIfRenamed)
            {
                fo.DeleteItem(busyItem, null);
                fo.SetOperationFlags(
                    ShellAPI.FileOperationFlag.FOF_NOCONFIRMATION |
                    ShellAPI.FileOperationFlag.FOF_SILENT | // any dialog will not be shown
                    ShellAPI.FileOperationFlag.FOF_NOCONFIRMMKDIR);
                fo.PerformOperations();
                ret = null;
            }


            // The ignored check runs before error conversion. ConvertErrorCode gets no item here,
            // so a path-not-found error carries an empty name.
            if (userIgnored)
                throw new CloudOperationIgnoredByUserException(null);

            ConvertErrorCode(fo, null, result, hr);
            // Reached when the engine produced no item or the failIfRenamed cleanup cleared it;
            // the code is the last callback code, which is zero if none ran.
            if(ret == null)
                throw new CloudShellUnknownException((int)hr);

            return ret;
        }
        
        /// <summary>
        /// Adapter that exposes the shell progress sink interface as .NET events, so each operation
        /// attaches only the callbacks it needs, as closures over its local state. Each interface
        /// method calls its event when a handler is attached and otherwise returns S_OK.
        /// </summary>
        class FileOperationProgressSink : ShellAPI.IFileOperationProgressSink
        {
            /// <summary>
            /// When several handlers are attached to one event, invoking it returns the value of
            /// the last handler.
            /// </summary>
            public event StartOperationsEventHandler StartOperations;

            public event FinishOperationsEventHandler FinishOperations;

            public event PreRenameItemEventHandler PreRenameItem;

            public event PostRenameItemEventHandler PostRenameItem;

            public event PreMoveItemEventHandler PreMoveItem;

            public event PostMoveItemEventHandler PostMoveItem;

            public event PreCopyItemEventHandler PreCopyItem;

            public event PostCopyItemEventHandler PostCopyItem;

            public event PreDeleteItemEventHandler PreDeleteItem;

            public event PostDeleteItemEventHandler PostDeleteItem;

            public event PreNewItemEventHandler PreNewItem;

            public event PostNewItemEventHandler PostNewItem;

            public event UpdateProgressEventHandler UpdateProgress;

            public event ResetTimerEventHandler ResetTimer;

            public event PauseTimerEventHandler PauseTimer;

            public event ResumeTimerEventHandler ResumeTimer;

            #region Nested Types

            /// <summary>
            /// Handler signatures mirror the interface methods of the same name, parameter for
            /// parameter.
            /// </summary>
            public delegate uint ResumeTimerEventHandler();

            public delegate uint ResetTimerEventHandler();

            public delegate uint UpdateProgressEventHandler(uint iWorkTotal, uint iWorkSoFar);

            public delegate uint PostNewItemEventHandler(uint dwFlags, ShellAPI.IShellItem psiDestinationFolder, string pszNewName, string pszTemplateName, uint dwFileAttributes, uint hrNew, ShellAPI.IShellItem psiNewItem);

            public delegate uint PreNewItemEventHandler(uint dwFlags, ShellAPI.IShellItem psiDestinationFolder, string pszNewName);

            public delegate uint PostDeleteItemEventHandler(uint dwFlags, ShellAPI.IShellItem psiItem, uint hrDelete, ShellAPI.IShellItem psiNewlyCreated);

            public delegate uint PreDeleteItemEventHandler(uint dwFlags, ShellAPI.IShellItem psiItem);

            public delegate uint PostCopyItemEventHandler(uint dwFlags, ShellAPI.IShellItem psiItem, ShellAPI.IShellItem psiDestinationFolder, string pszNewName, uint hrCopy, ShellAPI.IShellItem psiNewlyCreated);

            public delegate uint PreCopyItemEventHandler(uint dwFlags, ShellAPI.IShellItem psiItem, ShellAPI.IShellItem psiDestinationFolder, string pszNewName);

            public delegate uint PostMoveItemEventHandler(uint dwFlags, ShellAPI.IShellItem psiItem, ShellAPI.IShellItem psiDestinationFolder, string pszNewName, uint hrMove, ShellAPI.IShellItem psiNewlyCreated);

            public delegate uint PreMoveItemEventHandler(uint dwFlags, ShellAPI.IShellItem psiItem, ShellAPI.IShellItem psiDestinationFolder, string pszNewName);

            public delegate uint PostRenameItemEventHandler(uint dwFlags, ShellAPI.IShellItem psiItem, string pszNewName, uint hrRename, ShellAPI.IShellItem psiNewlyCreated);

            public delegate uint PreRenameItemEventHandler(uint dwFlags, ShellAPI.IShellItem psiItem, string pszNewName);

            public delegate uint FinishOperationsEventHandler(uint hrResult);

            public delegate uint StartOperationsEventHandler();

            public delegate uint PauseTimerEventHandler();

            #endregion

            #region IFileOperationProgressSink members

            /// <summary>
            /// The interface methods are implemented explicitly, so they are reached only through
            /// the interface and do not clash with the event names.
            /// </summary>
            uint ShellAPI.IFileOperationProgressSink.StartOperations()
            {
                if (StartOperations != null)
                    return this.StartOperations();
                return ShellAPI.NativeMethods.S_OK;
            }

            uint ShellAPI.IFileOperationProgressSink.FinishOperations(uint hrResult)
            {
                if (FinishOperations != null)
                    return this.FinishOperations(hrResult);
                return ShellAPI.NativeMethods.S_OK;
            }

            uint ShellAPI.IFileOperationProgressSink.PreRenameItem(uint dwFlags, ShellAPI.IShellItem psiItem, string pszNewName)
            {
                if (PreRenameItem != null)
                    return this.PreRenameItem(dwFlags, psiItem, pszNewName);
                return ShellAPI.NativeMethods.S_OK;
            }

            uint ShellAPI.IFileOperationProgressSink.PostRenameItem(uint dwFlags, ShellAPI.IShellItem psiItem, string pszNewName, uint hrRename, ShellAPI.IShellItem psiNewlyCreated)
            {
                if (PostRenameItem != null)
                    return this.PostRenameItem(dwFlags, psiItem, pszNewName, hrRename, psiNewlyCreated);
                return ShellAPI.NativeMethods.S_OK;
            }

            uint ShellAPI.IFileOperationProgressSink.PreMoveItem(uint dwFlags, ShellAPI.IShellItem psiItem, ShellAPI.IShellItem psiDestinationFolder, string pszNewName)
            {
                if (PreMoveItem != null)
                    return this.PreMoveItem(dwFlags, psiItem, psiDestinationFolder, pszNewName);
                return ShellAPI.NativeMethods.S_OK;
            }

            uint ShellAPI.IFileOperationProgressSink.PostMoveItem(uint dwFlags, ShellAPI.IShellItem psiItem, ShellAPI.IShellItem psiDestinationFolder, string pszNewName, uint hrMove, ShellAPI.IShellItem psiNewlyCreated)
            {
                if (PostMoveItem != null)
                    return this.PostMoveItem(dwFlags, psiItem, psiDestinationFolder, pszNewName, hrMove, psiNewlyCreated);
                return ShellAPI.NativeMethods.S_OK;
            }

            uint ShellAPI.IFileOperationProgressSink.PreCopyItem(uint dwFlags, ShellAPI.IShellItem psiItem, ShellAPI.IShellItem psiDestinationFolder, string pszNewName)
            {
                if (PreCopyItem != null)
                    return this.PreCopyItem(dwFlags, psiItem, psiDestinationFolder, pszNewName);
                return ShellAPI.NativeMethods.S_OK;
            }

            uint ShellAPI.IFileOperationProgressSink.PostCopyItem(uint dwFlags, ShellAPI.IShellItem psiItem, ShellAPI.IShellItem psiDestinationFolder, string pszNewName, uint hrCopy, ShellAPI.IShellItem psiNewlyCreated)
            {
                if (PostCopyItem != null)
                    return this.PostCopyItem(dwFlags, psiItem, psiDestinationFolder, pszNewName, hrCopy, psiNewlyCreated);
                return ShellAPI.NativeMethods.S_OK;
            }

            uint ShellAPI.IFileOperationProgressSink.PreDeleteItem(uint dwFlags, ShellAPI.IShellItem psiItem)
            {
                if (PreDeleteItem != null)
                    return this.PreDeleteItem(dwFlags, psiItem);
                return ShellAPI.NativeMethods.S_OK;
            }

            uint ShellAPI.IFileOperationProgressSink.PostDeleteItem(uint dwFlags, ShellAPI.IShellItem psiItem, uint hrDelete, ShellAPI.IShellItem psiNewlyCreated)
            {
                if (PostDeleteItem != null)
                    PostDeleteItem(dwFlags, psiItem, hrDelete, psiNewlyCreated);
                return ShellAPI.NativeMethods.S_OK;
            }

            uint ShellAPI.IFileOperationProgressSink.PreNewItem(uint dwFlags, ShellAPI.IShellItem psiDestinationFolder, string pszNewName)
            {
                if (PreNewItem != null)
                    return this.PreNewItem(dwFlags, psiDestinationFolder, pszNewName);
                return ShellAPI.NativeMethods.S_OK;
            }

            uint ShellAPI.IFileOperationProgressSink.PostNewItem(uint dwFlags, ShellAPI.IShellItem psiDestinationFolder, string pszNewName, string pszTemplateName, uint dwFileAttributes, uint hrNew, ShellAPI.IShellItem psiNewItem)
            {
                if (PostNewItem != null)
                    return this.PostNewItem(dwFlags, psiDestinationFolder, pszNewName, pszTemplateName, dwFileAttributes, hrNew, psiNewItem);
                return ShellAPI.NativeMethods.S_OK;
            }

            uint ShellAPI.IFileOperationProgressSink.UpdateProgress(uint iWorkTotal, uint iWorkSoFar)
            {
                if (UpdateProgress != null)
                    return this.UpdateProgress(iWorkTotal, iWorkSoFar);
                return ShellAPI.NativeMethods.S_OK;
            }

            uint ShellAPI.IFileOperationProgressSink.ResetTimer()
            {
                if (ResetTimer != null)
                    return this.ResetTimer();
                return ShellAPI.NativeMethods.S_OK;
            }

            uint ShellAPI.IFileOperationProgressSink.PauseTimer()
            {
                if (PauseTimer != null)
                    return this.PauseTimer();
                return ShellAPI.NativeMethods.S_OK;
            }

            uint ShellAPI.IFileOperationProgressSink.ResumeTimer()
            {
                if (ResumeTimer != null)
                    return this.ResumeTimer();
                return ShellAPI.NativeMethods.S_OK;
            }

            #endregion
        }
        /// <summary>
        /// Stands in for the shell progress dialog. It draws nothing but turns the engine's
        /// progress reports into ProgressStatusData for the controller and estimates speed and
        /// remaining time. It also reports a stopped status once the controller requests cancel. A
        /// null controller is accepted, and progress is then used only for time estimates.
        /// </summary>
        class FileOPerationProcessDialog : ShellAPI.IOperationsProgressDialog
        {
            readonly IProgressController control;
            /// <summary>
            /// Start of the current running interval; it moves forward each time running time is
            /// added to ellapedTime.
            /// </summary>
            DateTime updateTime = DateTime.Now;
            string currentItem = string.Empty;
            /// <summary>
            /// Fixed at construction, so GetMilliseconds measures from when this object was
            /// created.
            /// </summary>
            readonly DateTime startTime = DateTime.Now;
            public FileOPerationProcessDialog(IProgressController control)
            {
                this.control = control;
            }

            /// <summary>
            /// Bytes per second from the last sample, reused on later updates until another second
            /// of running time has built up.
            /// </summary>
            double guessedSpeed;
            /// <summary>
            /// Running milliseconds collected since the last speed sample; SetMode keeps paused
            /// time out of it.
            /// </summary>
            long ellapedTime;
            /// <summary>
            /// Byte count at the last speed sample.
            /// </summary>
            ulong byteCurrent;
            /// <summary>
            /// Fraction done, from 0 to 1, taken as points current over points total.
            /// </summary>
            double percent;
            ShellAPI.PDMODE currentMode;
            #region Implement of IOperationsProgressDialog
            /// <summary>
            /// Showing, hiding, operation type and the timer calls below are all ignored, since
            /// there is no window.
            /// </summary>
            void ShellAPI.IOperationsProgressDialog.StartProgressDialog(IntPtr hwndParent, ShellAPI.PROGDLG dwFlags)
            {
                return;
            }

            void ShellAPI.IOperationsProgressDialog.StopProgressDialog()
            {
                return;
            }

            void ShellAPI.IOperationsProgressDialog.SetOperation(ShellAPI.SPACTION action)
            {
                return;
            }

            /// <summary>
            /// Entering a paused mode adds the running time since updateTime. Going from paused
            /// back to run restarts updateTime, so the paused span is not counted. Example: run 800
            /// ms, pause 5000 ms, resume; ellapedTime holds 800 and the next interval starts at the
            /// resume.
            /// </summary>
            void ShellAPI.IOperationsProgressDialog.SetMode(ShellAPI.PDMODE mode)
            {
                if ((mode & ShellAPI.PDMODE.PDM_PAUSED) > 0)
                    ellapedTime += (long)(DateTime.Now - updateTime).TotalMilliseconds;
                else if ((mode & (ShellAPI.PDMODE.PDM_PAUSED | ShellAPI.PDMODE.PDM_RUN)) == ShellAPI.PDMODE.PDM_RUN &&
                    (currentMode & ShellAPI.PDMODE.PDM_PAUSED) > 0)
                    updateTime = DateTime.Now;

                currentMode = mode;
            }

            /// <summary>
            /// Speed example: after 1500 ms of running time, with sizes going from 1,000,000 to
            /// 4,000,000 bytes, guessedSpeed is 3,000,000 * 1000 / 1500 = 2,000,000 bytes per
            /// second and both counters reset. Updates before a full second has passed keep the
            /// earlier speed.
            /// </summary>
            void ShellAPI.IOperationsProgressDialog.UpdateProgress(ulong ullPointsCurrent, ulong ullPointsTotal, ulong ullSizeCurrent, ulong ullSizeTotal, ulong ullItemsCurrent, ulong ullItemsTotal)
            {
                // A zero points total would divide by zero below, so such updates are dropped and
                // the last percent and speed are kept.
                if (ullPointsTotal == 0)
                    return;

                percent = 1.0 * ullPointsCurrent / ullPointsTotal;

                if (control != null)
                {
                    // Running time is added only in run mode; paused intervals were already
                    // settled in SetMode.
                    if ((currentMode & ShellAPI.PDMODE.PDM_RUN) > 0)
                    {
                        ellapedTime += (long)(DateTime.Now - updateTime).TotalMilliseconds;
                        updateTime = DateTime.Now;
                    }

                    if (ellapedTime > 1000)
                    {
                        guessedSpeed = ((double)(ullSizeCurrent - byteCurrent)) * 1000.0 / ellapedTime;
                        byteCurrent = ullSizeCurrent;
                        ellapedTime = 0;
                    }

                    // The unsigned engine counters are cast to long for the controller.
                    var progress = new ProgressStatusData()
                    {
                        currentItem = currentItem, 
                        pointsCurrent = (long) ullPointsCurrent,
                        pointsTotal = (long) ullPointsTotal,
                        sizeCurrent = (long)ullSizeCurrent, 
                        sizeTotal = (long)ullSizeTotal, 
                        itemsCurrent = (long) ullItemsCurrent, 
                        itemsTotal = (long) ullItemsTotal, 
                        speedCurrent = guessedSpeed
                    };
                    control.OnProgress(progress);
                }
            }

            /// <summary>
            /// Keeps the display name of the item being processed for the next progress report; a
            /// null item or a failed lookup clears it.
            /// </summary>
            void ShellAPI.IOperationsProgressDialog.UpdateLocations(ShellAPI.IShellItem psiSource, ShellAPI.IShellItem psiTarget, ShellAPI.IShellItem psiItem)
            {
                if (psiItem != null && psiItem.GetDisplayName(ShellAPI.SIGDN.SIGDN_NORMALDISPLAY, out currentItem) == ShellAPI.NativeMethods.S_OK)
                    return;

                currentItem = String.Empty;
            }

            void ShellAPI.IOperationsProgressDialog.ResetTimer()
            {
                return;
            }

            void ShellAPI.IOperationsProgressDialog.PauseTimer()
            {
                return;
            }

            void ShellAPI.IOperationsProgressDialog.ResumeTimer()
            {
                return;
            }

            /// <summary>
            /// Remaining time is extrapolated linearly from the fraction done. Example: 10,000 ms
            /// elapsed at 0.25 gives 10,000 / 0.25 * 0.75 = 30,000 ms. Before any progress,
            /// remaining is 0.
            /// </summary>
            void ShellAPI.IOperationsProgressDialog.GetMilliseconds(out ulong pullElapsed, out ulong pullRemaining)
            {
                pullElapsed = (ulong)(DateTime.Now - startTime).TotalMilliseconds;
                pullRemaining = percent > 0 ? (ulong)(pullElapsed / percent * (1 - percent)) : (ulong)0;
            }

            /// <summary>
            /// Reports stopped once the controller requests cancel, and running otherwise,
            /// including when there is no controller.
            /// </summary>
            void ShellAPI.IOperationsProgressDialog.GetOperationStatus(out ShellAPI.PDOPSTATUS popsStatus)
            {
                if (control != null && control.IsCancelRequested)
                    popsStatus = ShellAPI.PDOPSTATUS.PDOPS_STOPPED;
                else
                    popsStatus = ShellAPI.PDOPSTATUS.PDOPS_RUNNING;
            }
            #endregion
        }
    }
}
