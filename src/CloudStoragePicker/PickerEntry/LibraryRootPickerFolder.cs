/*
 * A library root whose default expand status depends on a flag fixed at construction and carried
 * into every copy that CreateNewEntry makes.
 */
using CloudStorageService;

namespace CloudStoragePicker.PickerEntry
{
	internal sealed class LibraryRootPickerFolder : LocalBaseRootPickerFolder
	{
		private bool _forcedExpanded;

		public override DefaultExpandStatus DefaultExpandStatus
		{
			get
			{
				// Returns status 1 normally and status 2 when the constructor was given
				// forcedExpanded true.
				if (!_forcedExpanded)
				{
					return (DefaultExpandStatus)1;
				}
				return (DefaultExpandStatus)2;
			}
		}

		public LibraryRootPickerFolder(ICloudService service, string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, string sortIndex, IconImages iconImages, bool forcedExpanded)
			: base(service, serviceName, picker, entry, parent, sortIndex, iconImages)
		{
			_forcedExpanded = forcedExpanded;
		}

		protected override IPickerEntry CreateNewEntry(ICloudFolder cloudEntry)
		{
			return new LibraryRootPickerFolder(_service, _serviceName, _picker, cloudEntry, _parent, _sortIndex, _iconImages, _forcedExpanded);
		}
	}
}
