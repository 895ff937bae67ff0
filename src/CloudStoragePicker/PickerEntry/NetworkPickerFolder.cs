/*
 * Network folder entry that lists its children and, when listing fails with access denied, asks
 * the user to connect to the share and then lists once more. The retry runs inside the listing
 * continuation. ListLoadedFolder passes faults to HandleNetwokExceptionAndRetry, which calls
 * NetworkLogin and re-enters ListLoadedFolder with loggedin set. A second access denial is
 * therefore reported rather than prompting again. Native error codes from the connection call
 * become readable system messages in the thrown exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using ShellAPI;

namespace CloudStoragePicker.PickerEntry
{
	internal class NetworkPickerFolder : BasePickerFolder
	{
		private static class NativeMethods
		{
			/// <summary>
			/// Flag values for FormatMessage; only allocate-buffer, ignore-inserts and from-system
			/// are combined here.
			/// </summary>
			[Flags]
			public enum FormatMessageFlags : uint
			{
				FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x100u,
				FORMAT_MESSAGE_IGNORE_INSERTS = 0x200u,
				FORMAT_MESSAGE_FROM_SYSTEM = 0x1000u,
				FORMAT_MESSAGE_ARGUMENT_ARRAY = 0x2000u,
				FORMAT_MESSAGE_FROM_HMODULE = 0x800u,
				FORMAT_MESSAGE_FROM_STRING = 0x400u
			}

			/// <summary>
			/// Field order must match the native NETRESOURCE structure, because this struct is
			/// passed by reference to WNetAddConnection3 with the default sequential layout.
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

			/// <summary>
			/// NetworkLogin compares results against the literal values of these two constants:
			/// 1223 makes it return false, and 170 makes it try again.
			/// </summary>
			public const uint ERROR_CANCELLED = 1223u;

			public const uint ERROR_BUSY = 170u;

			/// <summary>
			/// Its value, 8, is what NetworkLogin passes as the flags, allowing the connection call
			/// to prompt for credentials over the owner window.
			/// </summary>
			public const uint CONNECT_INTERACTIVE = 8u;

			[DllImport("mpr.dll", EntryPoint = "WNetAddConnection3")]
			public static extern uint WNetAddConnection3(IntPtr owner, ref NETRESOURCE netResource, string password, string username, uint flags);

			[DllImport("kernel32.dll", EntryPoint = "LocalFree")]
			public static extern IntPtr LocalFree(IntPtr hMem);

			[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "FormatMessage")]
			public static extern int FormatMessage(FormatMessageFlags dwFlags, IntPtr lpSource, uint dwMessageId, uint dwLanguageId, out IntPtr lpBuffer, uint nSize, IntPtr Arguments);
		}

		public NetworkPickerFolder(string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, IconImages iconImages)
			: base(serviceName, picker, entry, parent, iconImages)
		{
		}

		public override Task LoadIcon(CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task.Factory.StartNew(delegate
			{
				IShellItem shellItem = (IShellItem)(_entry as ILocalItem).ShellItem;
				LoadShellItemIcon(shellItem);
				LoadShellItemThumbnail(shellItem);
			}, cancellationToken, TaskCreationOptions.None, TaskScheduler.Default);
		}

		protected override IPickerEntry CreateNewEntry(ICloudFolder cloudEntry)
		{
			return new NetworkPickerFolder(_serviceName, _picker, cloudEntry, _parent, _iconImages);
		}

		public override Task<IPickerEntry[]> List(IntPtr owner, Action<IPickerEntry[], TaskCompletionSource<IPickerEntry[]>, CancellationToken> enumPickerEntryVirtualizationAction = null, CancellationToken cancellationToken = default(CancellationToken), bool refresh = false)
		{
			return Task<IPickerEntry[]>.Factory.StartNewTCS(delegate(TaskCompletionSource<IPickerEntry[]> tcs)
			{
				if (_entry.Loaded)
				{
					ListLoadedFolder(tcs, enumPickerEntryVirtualizationAction, cancellationToken, this, owner);
				}
				else
				{
					Load().ContinueWithTCS(tcs, delegate
					{
						ListLoadedFolder(tcs, enumPickerEntryVirtualizationAction, cancellationToken, this, owner);
					});
				}
			});
		}

		private void ListLoadedFolder(TaskCompletionSource<IPickerEntry[]> tcs, Action<IPickerEntry[], TaskCompletionSource<IPickerEntry[]>, CancellationToken> enumPickerEntryVirtualizationAction, CancellationToken cancellationToken, IPickerFolder parent, IntPtr owner, bool loggedin = false)
		{
			_entry.List(cancellationToken).ContinueWithTCSTask(tcs, delegate(Task<ICloudEntry[]> task)
			{
				// Faults go to the login-and-retry handler with the first inner exception, and
				// cancellation cancels the result. Any other status is not expected once the
				// listing task has finished.
				switch (task.Status)
				{
				case TaskStatus.RanToCompletion:
					CreateChildEntries(tcs, task.Result);
					break;
				case TaskStatus.Faulted:
					HandleNetwokExceptionAndRetry(tcs, enumPickerEntryVirtualizationAction, cancellationToken, task.Exception.InnerException, parent, owner, loggedin);
					break;
				case TaskStatus.Canceled:
					tcs.SetCanceled();
					break;
				default:
					throw new InvalidOperationException();
				}
			});
		}

		private void HandleNetwokExceptionAndRetry(TaskCompletionSource<IPickerEntry[]> tcs, Action<IPickerEntry[], TaskCompletionSource<IPickerEntry[]>, CancellationToken> enumPickerEntryVirtualizationAction, CancellationToken cancellationToken, Exception exception, IPickerFolder parent, IntPtr owner, bool loggedin)
		{
			// Only the first access denial triggers a login; a denial on the retry, or any other
			// exception, faults the result.
			if (exception is CloudAccessDeniedException && !loggedin)
			{
				if (NetworkLogin(_entry.Id, owner))
				{
					ListLoadedFolder(tcs, enumPickerEntryVirtualizationAction, cancellationToken, parent, owner, loggedin: true);
				}
				else
				{
					// Cancelling the login prompt cancels the listing instead of reporting an
					// error.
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
			// Only the type and remote name are set; the other fields stay zero or null. No
			// password or username is passed, so credentials are left to the prompt.
			NativeMethods.NETRESOURCE netResource = default(NativeMethods.NETRESOURCE);
			netResource.dwType = 1;
			netResource.lpRemoteName = uncPath;
			uint num = 0u;
			// Tries up to 10 times, repeating only while the call reports busy (170). Success
			// returns true, cancellation (1223) returns false, and any other code throws at once
			// with its system message. Ten busy results in a row also throw.
			for (int i = 0; i < 10; i++)
			{
				num = NativeMethods.WNetAddConnection3(owner, ref netResource, null, null, 8u);
				if (num == 0)
				{
					return true;
				}
				if (num == 1223)
				{
					return false;
				}
				if (num != 170)
				{
					throw new CloudAccessDeniedException(GetErrorCodeMessage(num));
				}
			}
			throw new CloudAccessDeniedException(GetErrorCodeMessage(num));
		}

		private static string GetErrorCodeMessage(uint errorCode)
		{
			string text = string.Empty;
			// FormatMessage allocates the buffer itself, so the text is copied out before the
			// buffer is released with LocalFree. A zero return leaves the message empty.
			if (NativeMethods.FormatMessage(NativeMethods.FormatMessageFlags.FORMAT_MESSAGE_ALLOCATE_BUFFER | NativeMethods.FormatMessageFlags.FORMAT_MESSAGE_IGNORE_INSERTS | NativeMethods.FormatMessageFlags.FORMAT_MESSAGE_FROM_SYSTEM, IntPtr.Zero, errorCode, 0u, out IntPtr lpBuffer, 0u, IntPtr.Zero) > 0)
			{
				text = Marshal.PtrToStringUni(lpBuffer);
				NativeMethods.LocalFree(lpBuffer);
			}
			return text;
		}

		public override bool CanbeSelected
		{
			get
			{
				// Selectable only when the entry has a grandparent. An entry two or more levels
				// below a top-level entry can be selected, while a top-level entry or its direct
				// child cannot.
				if (_entry.Parent != null)
				{
					return ((ICloudEntry)_entry.Parent).Parent != null;
				}
				return false;
			}
		}
	}
}
