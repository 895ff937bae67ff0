/*
 * A library root whose default expand state is fixed per instance: forced open when constructed
 * with forcedExpanded, forced closed otherwise.
 */
using CloudStorageService;
using ShellAPI;
using CloudStoragePicker.V205;


namespace CloudStoragePicker.V205.PickerEntry
{
    sealed class LibraryRootPickerFolder :LocalBaseRootPickerFolder
    {
        private bool _forcedExpanded;
        public LibraryRootPickerFolder(ICloudService service, string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, string sortIndex, IconImages iconImages, bool forcedExpanded)
           : base(service, serviceName, picker, entry, parent, sortIndex, iconImages)
        {
            _forcedExpanded = forcedExpanded;
        }

        protected override IPickerEntry CreateNewEntry(ICloudFolder cloudEntry)
        {
            // Passing _forcedExpanded on means a recreated entry keeps the same expand behaviour
            // instead of falling back to collapsed.
            return new LibraryRootPickerFolder(_service, _serviceName, _picker, cloudEntry, _parent, _sortIndex, _iconImages, _forcedExpanded);
        }
        public override DefaultExpandStatus DefaultExpandStatus 
            => _forcedExpanded?DefaultExpandStatus.ForceExpand:DefaultExpandStatus.ForceCollapse;
    }
}
