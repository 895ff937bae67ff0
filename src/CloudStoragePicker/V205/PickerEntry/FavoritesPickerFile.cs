/*
 * Shows a local file the same way LocalPickerFile does but adds the slow-file overlay to its
 * display info; icon loading and everything else come from the base class.
 */
using CloudStorageService;
using ShellAPI;

namespace CloudStoragePicker.V205.PickerEntry
{
    sealed class FavoritesPickerFile : LocalPickerFile
    {
        public FavoritesPickerFile(string serviceName, Picker picker,
            ICloudFile entry, IPickerFolder parent, IconImages iconImages)
            : base(serviceName, picker, entry, parent, iconImages)
        { }
        /// <summary>
        /// Building the replacement as FavoritesPickerFile keeps the overlay on recreated entries.
        /// </summary>
        protected override IPickerEntry CreateNewEntry(ICloudFile cloudEntry)
        {
            return new FavoritesPickerFile(_serviceName, _picker, cloudEntry as ICloudFile, _parent, _iconImages);
        }
        protected override DisplayInfo GenerateDisplayInfo()
        {
            DisplayInfo info = base.GenerateDisplayInfo();
            info.overlayIndex = PickerFolderIconOverlayIndex.SlowFile;
            return info;
        }
    }
}
