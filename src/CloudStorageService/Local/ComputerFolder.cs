/*
 * Lists the computer folder's children and, where UIFeature.Windows11_22H2OrGreater holds, adds
 * the file-system folders found under the Quick Access shell location. The base listing runs
 * first. Its entries seed the result list and an Id set. The Quick Access pass then runs in the
 * continuation handed to ContinueWithTCSTask, which ends a TaskCompletionSource with the combined
 * array or cancels it.
 */
using CloudStoragePicker;
using ShellAPI;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.Local
{
    internal class ComputerFolder : LocalFolder
    {
        public ComputerFolder(IShellItem item, ICloudFolder parent, LocalService service)
            : base(item, parent, service)
        {

        }

        public override Task<ICloudEntry[]> List(CancellationToken cancellationToken = default)
        {
            // On older systems the plain base listing is returned, with no Quick Access entries.
            if (!UIFeature.Windows11_22H2OrGreater) return base.List(cancellationToken);

            var tcs = new TaskCompletionSource<ICloudEntry[]>();
            base.List(cancellationToken).ContinueWithTCSTask(tcs, (list) =>
            {
                List<ICloudEntry> entryList = new List<ICloudEntry>(list.Result);
                var quickAccessEntity = LocalAPI.CreateItemWithParsingName("shell:" + Utils.CLSID_QUICKACCESS);
                if (quickAccessEntity != null)
                {
                    // Seeded with the Ids already listed, so a Quick Access folder that is also a
                    // direct child is not added twice; EnumShellItems both checks and extends this
                    // set.
                    HashSet<string> entryIdSet = new HashSet<string>();
                    foreach (var entry in entryList)
                    {
                        entryIdSet.Add(entry.Id);
                    }
                    uint hresult = 0;
                    var esi = LocalAPI.BindIShellItemToIEnumShellItems(quickAccessEntity);
                    while ((hresult = esi.Next(1, out var shellItem, out var fetched)) == 0 && (fetched == 1))
                    {
                        // On cancellation the enumerator is released before the task is cancelled,
                        // and the entries gathered so far are dropped.
                        if (cancellationToken.CanBeCanceled && cancellationToken.IsCancellationRequested)
                        {
                            Marshal.FinalReleaseComObject(esi);
                            tcs.TrySetCanceled();
                            return;
                        }
                        if (LocalAPI.IsFileSystemFolder(shellItem))
                        {
                            // True is passed as isNotShowHidden, so hidden Quick Access items are
                            // skipped whatever the user's hidden-file setting is.
                            EnumShellItems(shellItem, true, entryList, entryIdSet);
                        }
                    }
                    Marshal.FinalReleaseComObject(esi);
                    // hresult is the last Next result, so the ordinary end of enumeration
                    // (S_FALSE) passes and other codes become cloud exceptions.
                    CheckListHResult(hresult);
                }
                tcs.TrySetResult(entryList.ToArray());
            });
            return tcs.Task;
        }
    }
}
