/*
 * A folder inside a library whose entries cannot be moved and whose parse name is built from its
 * parent's.
 */
using CloudStorageService;

namespace CloudStoragePicker.PickerEntry
{
	internal class LibraryPickerFolder : LocalPickerFolder
	{
		public override bool SupportMove => false;

		/// <summary>
		/// Recurses up the parents until it reaches a root, whose ParseName is its Name. For
		/// example, parent "Documents" and name "Reports" give "Documents\Reports". Parent must be
		/// non-null.
		/// </summary>
		public override string ParseName => base.Parent.ParseName + "\\" + base.Name;

		public LibraryPickerFolder(string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, IconImages iconImages)
			: base(serviceName, picker, entry, parent, iconImages)
		{
		}

		protected override IPickerEntry CreateNewEntry(ICloudFolder cloudEntry)
		{
			return new LibraryPickerFolder(_serviceName, _picker, cloudEntry, _parent, _iconImages);
		}
	}
}
