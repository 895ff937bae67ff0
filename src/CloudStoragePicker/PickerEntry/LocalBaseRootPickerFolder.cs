/*
 * Shared base for local roots: it orders roots by the sort index passed in, uses Name as the parse
 * name and matches parse roots by display name. Icons and thumbnails load on the default scheduler
 * from the entry's shell item, so the entry must be an ILocalItem.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using ShellAPI;

namespace CloudStoragePicker.PickerEntry
{
	internal abstract class LocalBaseRootPickerFolder : BaseRootPickerFolder
	{
		protected readonly string _sortIndex;

		/// <summary>
		/// Roots sort by the caller's sort index, not by their name.
		/// </summary>
		public override string SortName => _sortIndex;

		public override string ParseName => base.Name;

		public override string[] ParserRootFoldersNames
		{
			get
			{
				List<string> list = new List<string>
				{
					base.DisplayName
				};
				// Blocks on a listing with no owner window when the children have not been loaded
				// yet, so this property can be read before any listing has run.
				if (FolderChildren == null)
				{
					List(IntPtr.Zero).Wait();
				}
				for (int i = 0; i < FolderChildren.Length; i++)
				{
					list.Add(FolderChildren[i].DisplayName);
				}
				return list.ToArray();
			}
		}

		public LocalBaseRootPickerFolder(ICloudService service, string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, string sortIndex, IconImages iconImages)
			: base(service, serviceName, picker, entry, parent, iconImages)
		{
			_sortIndex = sortIndex;
		}

		public override IPickerFolder GetParseRootFolder(string folderName)
		{
			// Checks itself first, then each child's display name, all case-insensitively with
			// invariant culture. Null means no match.
			if (folderName.Equals(base.DisplayName, StringComparison.InvariantCultureIgnoreCase))
			{
				return this;
			}
			foreach (IPickerFolder childFolder in _childFolders)
			{
				if (folderName.Equals(childFolder.DisplayName, StringComparison.InvariantCultureIgnoreCase))
				{
					return childFolder;
				}
			}
			return null;
		}

		public override Task LoadIcon(CancellationToken cancellationToken = default(CancellationToken))
		{
			// The token only stops the task if it is cancelled before the work starts; once the
			// task is running, both loads go ahead.
			return Task.Factory.StartNew(delegate
			{
				IShellItem shellItem = (IShellItem)(_entry as ILocalItem).ShellItem;
				LoadShellItemIcon(shellItem);
				LoadShellItemThumbnail(shellItem);
			}, cancellationToken, TaskCreationOptions.None, TaskScheduler.Default);
		}
	}
}
