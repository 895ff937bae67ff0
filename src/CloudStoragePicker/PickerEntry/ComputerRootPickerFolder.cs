/*
 * Represents the computer root in the local picker. It adds fixed-drive capacity totals and
 * name-based lookup of its children to the shared local root behaviour. Parse root names and
 * lookup combine the base's display-name matches with matches on each child's Name, so a child can
 * be found either way. GetQuota runs on a background task and publishes the summed drive figures
 * through the quota properties. Until it has finished once, QuotaAvaliable stays false and
 * QuotaTotal stays null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CloudStorageService;

namespace CloudStoragePicker.PickerEntry
{
	internal sealed class ComputerRootPickerFolder : LocalBaseRootPickerFolder
	{
		private long _quotaFree;

		private long _quotaUsed;

		private long? _quotaTotal;

		private bool _quotaAvaliable;

		public override DefaultExpandStatus DefaultExpandStatus => (DefaultExpandStatus)1;

		public override string[] ParserRootFoldersNames
		{
			get
			{
				List<string> list = new List<string>(base.ParserRootFoldersNames);
				// The base getter runs first and lists the children if FolderChildren is still
				// null, so FolderChildren is filled by the time this loop reads it.
				for (int i = 0; i < FolderChildren.Length; i++)
				{
					list.Add(FolderChildren[i].Name);
				}
				return list.ToArray();
			}
		}

		public override bool HasQuota => true;

		public override bool QuotaAvaliable => _quotaAvaliable;

		public override long QuotaFree => _quotaFree;

		public override long QuotaUsed => _quotaUsed;

		public override long? QuotaTotal => _quotaTotal;

		public ComputerRootPickerFolder(ICloudService service, string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, string sortIndex, IconImages iconImages)
			: base(service, serviceName, picker, entry, parent, sortIndex, iconImages)
		{
		}

		protected override IPickerEntry CreateNewEntry(ICloudFolder cloudEntry)
		{
			return new ComputerRootPickerFolder(_service, _serviceName, _picker, cloudEntry, _parent, _sortIndex, _iconImages);
		}

		public override IPickerFolder GetParseRootFolder(string folderName)
		{
			IPickerFolder pickerFolder = base.GetParseRootFolder(folderName);
			// Only when no display-name match was found does the lookup fall back to comparing
			// Name, case-insensitively with invariant culture.
			if (pickerFolder == null)
			{
				foreach (IPickerFolder childFolder in _childFolders)
				{
					if (folderName.Equals(childFolder.Name, StringComparison.InvariantCultureIgnoreCase))
					{
						pickerFolder = childFolder;
						break;
					}
				}
			}
			return pickerFolder;
		}

		/// <summary>
		/// Totals are summed afresh in locals, so a repeated call does not add onto the previous
		/// result and readers never see a partial sum.
		/// </summary>
		public override Task GetQuota()
		{
			return Task.Factory.StartNew(delegate
			{
				long free = 0L;
				long total = 0L;
				DriveInfo[] drives = DriveInfo.GetDrives();
				foreach (DriveInfo driveInfo in drives)
				{
					// Any drive that is not Fixed, or is not ready, is skipped. For example, fixed
					// drives of 100 GB with 40 GB free and 200 GB with 60 GB free give total 300,
					// free 100 and used 200.
					if (driveInfo.DriveType == DriveType.Fixed && driveInfo.IsReady)
					{
						free += driveInfo.TotalFreeSpace;
						total += driveInfo.TotalSize;
					}
				}
				_quotaFree = free;
				_quotaTotal = total;
				_quotaUsed = total - free;
				// Set even when no fixed drive was ready, in which case all three figures are
				// zero.
				_quotaAvaliable = true;
			});
		}
	}
}
