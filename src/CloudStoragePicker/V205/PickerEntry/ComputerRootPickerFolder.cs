using System.Threading.Tasks;
using ShellAPI;
using CloudStorageService;
using System.Collections.Generic;
using System.Linq;
using CloudStoragePicker.V205;
using System.IO;

namespace CloudStoragePicker.V205.PickerEntry
{
    /// <summary>
    /// The root for the whole computer. Its quota is the sum over all fixed drives.
    /// </summary>
    sealed class ComputerRootPickerFolder : LocalBaseRootPickerFolder
    {
        long _quotaFree = 0;
        long _quotaUsed = 0;
        long? _quotaTotal;
        bool _quotaAvaliable = false;

        public ComputerRootPickerFolder(ICloudService service, string serviceName, Picker picker,
            ICloudFolder entry, IPickerFolder parent, string sortIndex, IconImages iconImages)
            : base(service, serviceName, picker, entry, parent, sortIndex, iconImages)
        { }
        protected override IPickerEntry CreateNewEntry(ICloudFolder cloudEntry)
        {
            return new ComputerRootPickerFolder(_service, _serviceName, _picker, cloudEntry as ICloudFolder, _parent, _sortIndex, _iconImages);
        }
        public override DefaultExpandStatus DefaultExpandStatus => DefaultExpandStatus.ForceCollapse;
        /// <summary>
        /// The base names come first, followed by the Name (not the DisplayName) of each child, so
        /// either form can be matched as a parse root.
        /// </summary>
        public override string[] ParserRootFoldersNames
        {
            get
            {
                List<string> res = new List<string>(base.ParserRootFoldersNames);
                for (int i = 0; i < FolderChildren.Length; i++)
                {
                    res.Add(FolderChildren[i].Name);
                }
                return res.ToArray();
            }
        }

        public override IPickerFolder GetParseRootFolder(string folderName)
        {
            var res = base.GetParseRootFolder(folderName);
            // Children are searched by Name only after the base lookup by DisplayName has failed.
            if (res == null)
            {
                foreach (var folder in _childFolders)
                {
                    if (folderName.Equals(folder.Name, System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        res = folder;
                        break;
                    }
                }
            }
            return res;
        }

        public override bool HasQuota => true;
        public override bool QuotaAvaliable => _quotaAvaliable;
        public override long QuotaFree => _quotaFree;
        public override long QuotaUsed => _quotaUsed;
        public override long? QuotaTotal => _quotaTotal;
        /// <summary>
        /// Counts only drives that are fixed and ready, so removable and network drives are left
        /// out. For example, a 100 GB drive with 40 GB free and a 500 GB drive with 200 GB free
        /// give total 600, free 240 and used 360. The sums are built in locals and only then
        /// written to the fields, so a repeated call never shows readers a partial sum.
        /// </summary>
        public override Task GetQuota()
        {
            return Task.Factory.StartNew(() =>
            {
                long free = 0;
                long total = 0;
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                    {
                        free += drive.TotalFreeSpace;
                        total += drive.TotalSize;
                    }
                }
                _quotaFree = free;
                _quotaTotal = total;
                _quotaUsed = total - free;
                _quotaAvaliable = true;
            });
        }
    }
}
