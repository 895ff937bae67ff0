/*
 * A local file entry for the favorites view whose display info always uses overlay index 0. Its
 * copies stay favorites files because CreateNewEntry builds the same type.
 */
using CloudStorageService;

namespace CloudStoragePicker.PickerEntry
{
	internal sealed class FavoritesPickerFile : LocalPickerFile
	{
		public FavoritesPickerFile(string serviceName, Picker picker, ICloudFile entry, IPickerFolder parent, IconImages iconImages)
			: base(serviceName, picker, entry, parent, iconImages)
		{
		}

		protected override IPickerEntry CreateNewEntry(ICloudFile cloudEntry)
		{
			return new FavoritesPickerFile(_serviceName, _picker, cloudEntry, _parent, _iconImages);
		}

		protected override DisplayInfo GenerateDisplayInfo()
		{
			DisplayInfo result = base.GenerateDisplayInfo();
			// Overrides whatever overlay the base chose and leaves the rest of the display info
			// unchanged.
			result.overlayIndex = 0;
			return result;
		}
	}
}
