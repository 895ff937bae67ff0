/*
 * A folder inside a library that turns moving off and builds its parse name from its parent's.
 */
using CloudStorageService;
using ShellAPI;

namespace CloudStoragePicker.V205.PickerEntry
{
    class LibraryPickerFolder:LocalPickerFolder
    {
        public LibraryPickerFolder(string serviceName, Picker picker, 
            ICloudFolder entry, IPickerFolder parent, IconImages iconImages)
            : base(serviceName, picker, entry, parent, iconImages)
        { }
        protected override IPickerEntry CreateNewEntry(ICloudFolder cloudEntry)
        {
            return new LibraryPickerFolder(_serviceName, _picker, cloudEntry as ICloudFolder, _parent, _iconImages);
        }
        public override bool SupportMove =>false;
        /// <summary>
        /// If the parent's ParseName is Documents and Name is Projects, this gives
        /// Documents\Projects; deeper folders extend the chain the same way.
        /// </summary>
        public override string ParseName=>Parent.ParseName+"\\"+ Name; 
    }
}
