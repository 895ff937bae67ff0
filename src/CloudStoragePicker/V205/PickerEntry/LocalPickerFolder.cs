/*
 * Lists a local folder as picker entries. List loads the underlying entry if it is not loaded yet.
 * ListLoadedFolder then asks the shell to prepare the physical path, lists the entry's children
 * and turns them into child entries, all settling the one TaskCompletionSource. Icons come from
 * the shell item on an STA task.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ShellAPI;
using CloudStorageService;
using System.Collections.Generic;
using System.Threading;
using CloudStoragePicker.V205;

namespace CloudStoragePicker.V205.PickerEntry
{
    class LocalPickerFolder : BasePickerFolder
    {
        public LocalPickerFolder(string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, IconImages iconImages)
           : base(serviceName, picker, entry, parent, iconImages)
        { }
        protected override IPickerEntry CreateNewEntry(ICloudFolder cloudEntry)
        {
            return new LocalPickerFolder(_serviceName, _picker, cloudEntry as ICloudFolder, _parent, _iconImages);
        }

        public override Task<IPickerEntry[]> List(nint owner,
            System.Action<IPickerEntry[], TaskCompletionSource<IPickerEntry[]>, CancellationToken> enumPickerEntryVirtualizationAction = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<IPickerEntry[]>.Factory.StartNewTCS(tcs =>
            {
                // Both branches end in ListLoadedFolder, so listing always runs against a loaded
                // entry.
                if(_entry.Loaded)
                {
                    ListLoadedFolder(tcs, cancellationToken, owner);
                }
                else
                {
                    Load().ContinueWithTCS(tcs, () => {
                        ListLoadedFolder(tcs, cancellationToken, owner);
                    });
                }
            });
        }
        public override SortGroup SortGroup => SortGroup.Folder;

        void ListLoadedFolder(TaskCompletionSource<IPickerEntry[]> tcs
            , CancellationToken cancellationToken, nint owner)
        {
            var actualPath = GetValidPath();
            if (actualPath != null)
            {                
                // SHPathPrepareForWrite can show UI parented to owner to make the path available.
                // Only E_CANCELLED cancels the listing; any other result lets it go on.
                if (NativeMethods.SHPathPrepareForWrite(owner, null, actualPath, 0) == NativeMethods.E_CANCELLED)
                {
                    tcs.SetCanceled();
                    return;
                }
            }
            // Child entries are created only after the entry's own listing completes, using the
            // same cancellation token.
            _entry.List(cancellationToken).ContinueWithTCS(tcs, cloudEntries => 
            {
                CreateChildEntries(tcs, cloudEntries);
            });
        }

        /// <summary>
        /// Returns null for entries that are not ILocalItem or have no physical path, so such
        /// folders skip the prepare step.
        /// </summary>
        string GetValidPath()
        {
            var localFolder = _entry as ILocalItem;
            if (localFolder == null || string.IsNullOrEmpty(localFolder.PhysicalPath))
                return null;
            return localFolder.PhysicalPath;
        }

        public override Task LoadIcon(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTaskInSTA(() =>
            {
                IShellItem shellItem = _entry.AsLocal().ShellItem;
                LoadShellItemIcon(shellItem);
                LoadShellItemThumbnail(shellItem);
            });
        }

        static class NativeMethods
        {
            /// <summary>
            /// Kept as uint to match the uint return below, so this value, which lies beyond int
            /// range, compares without a cast.
            /// </summary>
            public const uint E_CANCELLED = 0x800704C7;

            [DllImport("shell32.dll", EntryPoint = "SHPathPrepareForWrite", CharSet = CharSet.Unicode)]
            public static extern uint SHPathPrepareForWrite(nint hwnd, [MarshalAs(UnmanagedType.IUnknown)] object punkEnableModless, string path, uint dwFlag);
        }
    }
}
