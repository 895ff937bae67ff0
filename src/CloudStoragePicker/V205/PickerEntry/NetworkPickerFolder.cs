/*
 * Represents a folder inside a network tree and lists its children, prompting for network
 * credentials when a listing is refused. List loads the entry first if needed, then
 * ListLoadedFolder awaits the entry's own listing and passes any fault to
 * HandleNetwokExceptionAndRetry. On the first access-denied error that handler calls NetworkLogin;
 * if the connection succeeds, it lists once more with the logged-in flag set, so a second denial
 * is reported instead of prompting again. NetworkLogin calls WNetAddConnection3 from Mpr.dll in
 * interactive mode, and GetErrorCodeMessage turns a failing code into system text through
 * FormatMessage.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using CloudStorageService.Diagnostics;
using CloudStoragePicker.Diagnostics;
using CloudStorageService.Util;
using Win32;
using CloudStoragePicker.Diagnostics.ErrorHandling;
using CloudStoragePicker.Resource;

namespace CloudStoragePicker.V205.PickerEntry
{
    internal class NetworkPickerFolder : BasePickerFolder
    {
        /// <summary>
        /// Win32 declarations used only by the login and error-message helpers.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("Mpr.dll")]
            public static extern UInt32 WNetAddConnection3(IntPtr owner, ref NETRESOURCE netResource, string password, string username, UInt32 flags);

            [Flags]
            public enum FormatMessageFlags : uint
            {
                FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100,
                FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200,
                FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000,
                FORMAT_MESSAGE_ARGUMENT_ARRAY = 0x00002000,
                FORMAT_MESSAGE_FROM_HMODULE = 0x00000800,
                FORMAT_MESSAGE_FROM_STRING = 0x00000400,
            }

            [DllImport("kernel32.dll")]
            public static extern IntPtr LocalFree(IntPtr hMem);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            public static extern int FormatMessage(FormatMessageFlags dwFlags, IntPtr lpSource, uint dwMessageId, uint dwLanguageId, out IntPtr lpBuffer, UInt32 nSize, IntPtr Arguments);

            /// <summary>
            /// Field order mirrors the native NETRESOURCE structure, so it must not be reordered;
            /// only the type and remote name are set before the call.
            /// </summary>
            public struct NETRESOURCE
            {
                public int dwScope;
                public int dwType;
                public int dwDisplayType;
                public int dwUsage;
                public string lpLocalName;
                public string lpRemoteName;
                public string lpComment;
                public string lpProvider;
            }

            public const uint ERROR_CANCELLED = 1223;
            public const uint ERROR_BUSY = 170;
            public const uint CONNECT_INTERACTIVE = 0x00000008;
        }

        public NetworkPickerFolder(string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, IconImages iconImages)
            : base(serviceName, picker, entry, parent, iconImages)
        {
        }

        public override Task LoadIcon(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Shell items are COM objects, so the icon and thumbnail are read on an STA thread;
            // the entry must implement ILocalItem or the cast throws.
            return Task.Factory.StartNewTaskInSTA(() =>
            {
                ShellAPI.IShellItem shellItem = (ShellAPI.IShellItem)((ILocalItem)_entry).ShellItem;
                this.LoadShellItemIcon(shellItem);
                this.LoadShellItemThumbnail(shellItem);
            });
        }

        public override bool CanbeSelected
        {
            get
            {
                // Selectable only when the entry has both a parent and a grandparent, so entries
                // directly under the top of the tree cannot be chosen.
                return this._entry.Parent != null && this._entry.Parent.Parent != null;
            }
        }

        protected override IPickerEntry CreateNewEntry(ICloudFolder cloudEntry)
        {
            // The new folder takes this folder's parent, not this folder, as its parent.
            return new NetworkPickerFolder(this._serviceName, this._picker, cloudEntry, this._parent, this._iconImages);
        }

        public override Task<IPickerEntry[]> List(IntPtr owner, Action<IPickerEntry[], TaskCompletionSource<IPickerEntry[]>, CancellationToken> enumPickerEntryVirtualizationAction = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<IPickerEntry[]>.Factory.StartNewTCS((tcs) =>
            {
                // An unloaded entry is loaded first; on both paths listing starts with the
                // logged-in flag false, so one credential prompt is allowed.
                if (this._entry.Loaded)
                {
                    ListLoadedFolder(tcs, enumPickerEntryVirtualizationAction, cancellationToken, this, owner, false);
                }
                else
                {
                    this.Load().ContinueWithTCS(tcs, () => {
                        ListLoadedFolder(tcs, enumPickerEntryVirtualizationAction, cancellationToken, this, owner, false);
                    });
                }
            });
        }

        private void ListLoadedFolder(TaskCompletionSource<IPickerEntry[]> tcs, Action<IPickerEntry[], TaskCompletionSource<IPickerEntry[]>, CancellationToken>
            enumPickerEntryVirtualizationAction, CancellationToken cancellationToken, IPickerFolder parent, IntPtr owner, bool loggedin)
        {
            this._entry.List(cancellationToken).ContinueWithTCSTask(tcs, (task) => {
                // Only the three final statuses are expected; anything else throws.
                switch (task.Status)
                {
                    case TaskStatus.RanToCompletion:
                        this.CreateChildEntries(tcs, task.Result);
                        break;
                    case TaskStatus.Faulted:
                        // Only the first inner exception of the aggregate is inspected.
                        this.HandleNetwokExceptionAndRetry(tcs, enumPickerEntryVirtualizationAction, cancellationToken, task.Exception.InnerException, parent, owner, loggedin);
                        break;
                    case TaskStatus.Canceled:
                        tcs.SetCanceled();
                        break;
                    default:
                        throw new InvalidOperationException();
                }
            });
        }

        private void HandleNetwokExceptionAndRetry(TaskCompletionSource<IPickerEntry[]> tcs, 
            Action<IPickerEntry[], TaskCompletionSource<IPickerEntry[]>, CancellationToken> enumPickerEntryVirtualizationAction, CancellationToken cancellationToken, Exception exception, 
            IPickerFolder parent, IntPtr owner, bool loggedin)
        {
            // The loggedin flag limits retries to one: after a successful login, a second denial
            // falls through to the error branch.
            if (exception is CloudAccessDeniedException && !loggedin)
            {
                if (this.NetworkLogin(this._entry.Id, owner))
                {
                    this.ListLoadedFolder(tcs, enumPickerEntryVirtualizationAction, cancellationToken, parent, owner, true);
                }
                else
                {
                    // Cancelling the credential prompt cancels the listing instead of failing it.
                    tcs.TrySetCanceled();
                }
            }
            else
            {
                tcs.TrySetException(exception);
            }
        }

        private bool NetworkLogin(string uncPath, IntPtr owner)
        {
            //Attempt to connect to a network share, showing the credentials dialog if needed. Retry while the network is busy.

            NativeMethods.NETRESOURCE netResource = new NativeMethods.NETRESOURCE();
            netResource.dwType = 0x00000001;
            netResource.lpRemoteName = uncPath;
            UInt32 result = 0;


            // Up to ten attempts are made, and only ERROR_BUSY loops, retrying at once with no
            // delay. If all ten report busy, the final throw carries the busy code's message.
            for (int i = 0; i < 10; i++)
            {
                // A null user name and password together with CONNECT_INTERACTIVE let the system
                // prompt for credentials through the owner window when needed.
                result = NativeMethods.WNetAddConnection3(owner, ref netResource, null, null, NativeMethods.CONNECT_INTERACTIVE);

                if (result == 0)
                {
                    return true;
                }
                else
                {
                    if (result == NativeMethods.ERROR_CANCELLED)
                    {
                        return false;
                    }
                    else
                    {
                        if (result == NativeMethods.ERROR_BUSY) //handle 'ERROR_BUSY' by trying again.
                        {
                            continue;
                        }
                        else
                        {
                            // Any other failure ends the attempt at once as an access-denied error
                            // carrying the system's text for the code.
                            throw new CloudAccessDeniedException(GetErrorCodeMessage(result));
                        }
                    }
                }
            }

            throw new CloudAccessDeniedException(GetErrorCodeMessage(result));
        }

        private static string GetErrorCodeMessage(uint errorCode)
        {
            string message = string.Empty;
            IntPtr buffer;

            // With ALLOCATE_BUFFER the system allocates the text and returns its pointer in
            // buffer, which is why it is freed with LocalFree after copying. Language 0 lets the
            // system pick, and a zero return leaves the message empty.
            if (NativeMethods.FormatMessage(NativeMethods.FormatMessageFlags.FORMAT_MESSAGE_ALLOCATE_BUFFER | NativeMethods.FormatMessageFlags.FORMAT_MESSAGE_IGNORE_INSERTS | NativeMethods.FormatMessageFlags.FORMAT_MESSAGE_FROM_SYSTEM,
                                                            IntPtr.Zero, errorCode, 0, out buffer, 0, IntPtr.Zero) > 0)
            {
                message = Marshal.PtrToStringUni(buffer);
                NativeMethods.LocalFree(buffer);
            }

            return message;
        }
    }
}
