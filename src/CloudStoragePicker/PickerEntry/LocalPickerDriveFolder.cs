/*
 * A local drive folder whose capacity comes from a DriveInfo built on the entry's Id, so the Id
 * must be a drive name that DriveInfo accepts. HasQuota checks readiness once, lazily. GetQuota
 * rechecks on a background task and overwrites both the readiness flag and the free and total
 * figures.
 */
using System.IO;
using System.Threading.Tasks;
using CloudStorageService;

namespace CloudStoragePicker.PickerEntry
{
	internal class LocalPickerDriveFolder : LocalPickerFolder
	{
		private bool _hasQuota;

		private bool _isQuotaInit;

		private bool _quotaAvaliable;

		private long _quotaFree;

		private long _quotaTotal;

		public override SortGroup SortGroup => (SortGroup)3;

		public override bool HasQuota
		{
			get
			{
				// The first read caches readiness; later reads return the cached value unless
				// GetQuota has since updated it.
				if (!_isQuotaInit)
				{
					DriveInfo driveInfo = new DriveInfo(_entry.Id);
					_hasQuota = driveInfo.IsReady;
					_isQuotaInit = true;
				}
				return _hasQuota;
			}
		}

		public override bool QuotaAvaliable => _quotaAvaliable;

		public override long QuotaFree => _quotaFree;

		public override long? QuotaTotal => _quotaTotal;

		public LocalPickerDriveFolder(string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, IconImages iconImages)
			: base(serviceName, picker, entry, parent, iconImages)
		{
		}

		protected override IPickerEntry CreateNewEntry(ICloudFolder cloudEntry)
		{
			return new LocalPickerDriveFolder(_serviceName, _picker, cloudEntry, _parent, _iconImages);
		}

		public override Task GetQuota()
		{
			return Task.Factory.StartNew(delegate
			{
				DriveInfo driveInfo = new DriveInfo(Entry.Id);
				if (driveInfo.IsReady)
				{
					_hasQuota = true;
					_quotaFree = driveInfo.TotalFreeSpace;
					_quotaTotal = driveInfo.TotalSize;
					_quotaAvaliable = true;
				}
				else
				{
					// A drive that is not ready reports no quota and zero figures, which clears
					// any earlier values.
					_hasQuota = false;
					_quotaAvaliable = false;
					_quotaFree = 0L;
					_quotaTotal = 0L;
				}
			});
		}
	}
}
