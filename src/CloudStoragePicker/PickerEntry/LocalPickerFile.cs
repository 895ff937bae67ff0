/*
 * Local file entry that loads icons, thumbnails and an image's date taken on background tasks,
 * each honouring the cancellation token. Icons come from the entry's search shell item when it has
 * one, otherwise from its ordinary shell item.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using ShellAPI;

namespace CloudStoragePicker.PickerEntry
{
	internal class LocalPickerFile : BasePickerFile
	{
		public LocalPickerFile(string serviceName, Picker picker, ICloudFile entry, IPickerFolder parent, IconImages iconImages)
			: base(serviceName, picker, entry, parent, iconImages)
		{
		}

		public override Task LoadIcon(CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task.Factory.StartNew(delegate
			{
				// Checked again inside the task because the token may be cancelled after the task
				// was queued. A token that cannot be cancelled always proceeds.
				if (!cancellationToken.CanBeCanceled || !cancellationToken.IsCancellationRequested)
				{
					IShellItem shellItem = (IShellItem)(_entry as ILocalItem).ShellItem;
					// A search result's shell item takes precedence over the plain one.
					if ((IShellItem)(_entry as ILocalItem).SearchShellItem != null)
					{
						shellItem = (IShellItem)(_entry as ILocalItem).SearchShellItem;
					}
					LoadShellItemIcon(shellItem);
					LoadShellItemThumbnail(shellItem);
				}
			}, cancellationToken, TaskCreationOptions.None, TaskScheduler.Default);
		}

		public override Task<DateTime?> LoadDateTaken(CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task<DateTime?>.Factory.StartNewTCS(delegate(TaskCompletionSource<DateTime?> tcs)
			{
				// A cancelled token cancels the returned task. Otherwise the date is read from the
				// image at FullPath and becomes the result.
				if (cancellationToken.CanBeCanceled && cancellationToken.IsCancellationRequested)
				{
					tcs.SetCanceled();
				}
				else
				{
					DateTime dateTakenFromImage = ImageHelper.GetDateTakenFromImage(FullPath);
					tcs.TrySetResult(dateTakenFromImage);
				}
			});
		}

		protected override IPickerEntry CreateNewEntry(ICloudFile cloudEntry)
		{
			return new LocalPickerFile(_serviceName, _picker, cloudEntry, _parent, _iconImages);
		}
	}
}
