/*
 * Lists a network root folder by reporting its children one at a time through a callback instead
 * of returning an array. ListVirtualization runs as a long-running task on the default scheduler
 * rather than an STA task. It follows the same hidden-item and duplicate rules as LocalFolder.List
 * and passes a one-element array for each entry that EnumShellItems accepts.
 */
using ShellAPI;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace CloudStorageService.Local
{
    internal class NetworkRootFolder : LocalFolder, ICloudFolderVirtualizationList
    {
        public NetworkRootFolder(IShellItem item, ICloudFolder parent, LocalService service)
            : base(item, parent, service)
        {
        }


        public NetworkRootFolder(IShellItem item, ICloudFolder parent, LocalService service, LocalEntry oldEntry)
            : base(item, parent, service, oldEntry)
        {
        }

        /// <summary>
        /// The returned task carries no entries; the callback is the only way results arrive, and
        /// it runs on the task's thread.
        /// </summary>
        public Task ListVirtualization(Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, CancellationToken cancellationToken = default)
        {
            return Task.Factory.StartNew(() =>
            {
                CheckListOperation();
                List<ICloudEntry> entryList = new List<ICloudEntry>();
                IEnumShellItems esi = LocalAPI.BindIShellItemToIEnumShellItems(_item);
                if (esi != null)
                {
                    HashSet<string> entryIdSet = new HashSet<string>();
                    uint hresult = 0;
                    bool isNotShowHidden = !LocalAPI.IsShowHiddenSysFiles();

                    while ((hresult = esi.Next(1, out var shellItem, out var fetched)) == 0 && (fetched == 1))
                    {
                        if (cancellationToken.CanBeCanceled && cancellationToken.IsCancellationRequested)
                        {
                            // Cancellation only stops the loop; because the token is also given to
                            // StartNew, cancelling before the task starts cancels it outright.
                            break;
                        }
                        var itm = EnumShellItems(shellItem, isNotShowHidden, entryList, entryIdSet);
                        if (itm != null)
                        {
                            enumCloudEntryVirtualizationAction(new[] { itm });
                        }
                    }
                    Marshal.FinalReleaseComObject(esi);
                    // An error code is thrown only after the entries before it have already been
                    // reported through the callback.
                    CheckListHResult(hresult);
                }

            }, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
    }
}
