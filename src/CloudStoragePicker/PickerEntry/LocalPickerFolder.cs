/*
 * Lists local folders. It makes sure the entry is loaded, lets the shell prepare any physical path
 * using the owner window, then lists the entry and turns the results into child picker entries.
 * Results and cancellation flow through one TaskCompletionSource, from List down to child entry
 * creation. Icon loading prefers the search shell item, as local files do.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using ShellAPI;

namespace CloudStoragePicker.PickerEntry
{
	internal class LocalPickerFolder : BasePickerFolder
	{
		public override SortGroup SortGroup => (SortGroup)2;

		public LocalPickerFolder(string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, IconImages iconImages)
			: base(serviceName, picker, entry, parent, iconImages)
		{
		}

		protected override IPickerEntry CreateNewEntry(ICloudFolder cloudEntry)
		{
			return new LocalPickerFolder(_serviceName, _picker, cloudEntry, _parent, _iconImages);
		}

		public override Task<IPickerEntry[]> List(IntPtr owner, Action<IPickerEntry[], TaskCompletionSource<IPickerEntry[]>, CancellationToken> enumPickerEntryVirtualizationAction = null, CancellationToken cancellationToken = default(CancellationToken), bool refresh = false)
		{
			return Task<IPickerEntry[]>.Factory.StartNewTCS(delegate(TaskCompletionSource<IPickerEntry[]> tcs)
			{
				// An unloaded entry is loaded first and listing continues in the load's
				// continuation, so both paths complete the same tcs.
				if (_entry.Loaded)
				{
					ListLoadedFolder(tcs, cancellationToken, owner);
				}
				else
				{
					Load().ContinueWithTCS(tcs, delegate
					{
						ListLoadedFolder(tcs, cancellationToken, owner);
					});
				}
			});
		}

		private void ListLoadedFolder(TaskCompletionSource<IPickerEntry[]> tcs, CancellationToken cancellationToken, IntPtr owner)
		{
			string validPath = GetValidPath();
			// Only entries with a physical path go through SHPathPrepareForWrite. When it returns
			// this particular code the listing is cancelled; any other result lets listing go on.
			if (validPath != null && NativeMethods.SHPathPrepareForWrite(owner, null, validPath, 0u) == 2147943623u)
			{
				tcs.SetCanceled();
			}
			else
			{
				_entry.List(cancellationToken).ContinueWithTCS(tcs, delegate(ICloudEntry[] cloudEntries)
				{
					CreateChildEntries(tcs, cloudEntries);
				});
			}
		}

		private string GetValidPath()
		{
			// Returns null for entries that are not ILocalItem or that have a null or empty
			// physical path, so those entries skip the prepare step.
			ILocalItem localItem = _entry as ILocalItem;
			if (localItem == null || string.IsNullOrEmpty(localItem.PhysicalPath))
			{
				return null;
			}
			return localItem.PhysicalPath;
		}

		public override Task LoadIcon(CancellationToken cancellationToken = default(CancellationToken))
		{
			// Unlike LocalPickerFile, the task body does not recheck the token once it has
			// started.
			return Task.Factory.StartNew(delegate
			{
				IShellItem shellItem = (IShellItem)(_entry as ILocalItem).ShellItem;
				if ((IShellItem)(_entry as ILocalItem).SearchShellItem != null)
				{
					shellItem = (IShellItem)(_entry as ILocalItem).SearchShellItem;
				}
				LoadShellItemIcon(shellItem);
				LoadShellItemThumbnail(shellItem);
			}, cancellationToken, TaskCreationOptions.None, TaskScheduler.Default);
		}
	}
}
