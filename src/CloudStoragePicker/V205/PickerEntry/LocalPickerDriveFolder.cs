/*
 * A drive entry that reports its own free and used space. Whether a quota exists is first taken
 * from the drive's readiness at construction. GetQuota then refreshes both that flag and the
 * figures on a worker task.
 */
using System.Threading.Tasks;
using ShellAPI;
using CloudStorageService;
using CloudStoragePicker.V205;
using System.IO;


namespace CloudStoragePicker.V205.PickerEntry
{
    class LocalPickerDriveFolder : LocalPickerFolder
    {
        bool _hasQuota;
        bool _quotaAvaliable = false;
        long _quotaFree = 0;
        long _quotaTotal = 0;
        public LocalPickerDriveFolder(string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, IconImages iconImages)
           : base(serviceName, picker, entry, parent, iconImages)
        {
            _hasQuota = new DriveInfo(entry.Id).IsReady;
        }
        public override SortGroup SortGroup => SortGroup.Device;
        public override bool HasQuota => _hasQuota;
        public override bool QuotaAvaliable => _quotaAvaliable;
        public override long QuotaFree => _quotaFree;
        /// <summary>
        /// Used space is derived, not stored: a 500 GB drive with 200 GB free reports 300 GB used,
        /// and 0 once the drive is not ready.
        /// </summary>
        public override long QuotaUsed => _quotaTotal - _quotaFree;
        public override long? QuotaTotal => _quotaTotal;
        protected override IPickerEntry CreateNewEntry(ICloudFolder cloudEntry)
        {
            return new LocalPickerDriveFolder(_serviceName, _picker, cloudEntry as ICloudFolder, _parent, _iconImages);
        }
        public override Task GetQuota()
        {
            return Task.Factory.StartNew(() =>
            {
                var drive = new DriveInfo(Entry.Id);
                // A ready drive fills in the figures and sets QuotaAvaliable last. A drive that is
                // not ready clears the flags and zeroes the sizes, so earlier figures are not
                // shown.
                if (drive.IsReady)
                {
                    _hasQuota = true;
                    _quotaFree = drive.TotalFreeSpace;
                    _quotaTotal = drive.TotalSize;
                    _quotaAvaliable = true;
                }
                else
                {
                    _hasQuota = false;
                    _quotaAvaliable = false;
                    _quotaFree = 0;
                    _quotaTotal = 0;
                }
            });
        }
    }
}
