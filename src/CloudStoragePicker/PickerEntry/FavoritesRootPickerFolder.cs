/*
 * The favorites root of the local picker reports an empty FullPath. It exposes one extra parse
 * root, the RecentPlacesPath constant, after the names the base supplies. Lookup tries the base's
 * display-name matches first and only then resolves that extra path through the service.
 */
using System;
using CloudStorageService;

namespace CloudStoragePicker.PickerEntry
{
	internal sealed class FavoritesRootPickerFolder : LocalBaseRootPickerFolder
	{
		private const string RecentPlacesPath = "::{22877A6D-37A1-461A-91B0-DBDA5AAEBC99}";

		public override string FullPath => string.Empty;

		public override DefaultExpandStatus DefaultExpandStatus => (DefaultExpandStatus)1;

		public override DisplayChildType DisplayChildType => (DisplayChildType)1;

		public override string[] ParserRootFoldersNames
		{
			get
			{
				string[] parserRootFoldersNames = base.ParserRootFoldersNames;
				string[] array = new string[parserRootFoldersNames.Length + 1];
				parserRootFoldersNames.CopyTo(array, 0);
				// The extra name goes last, after the base's own display name and its children's
				// display names.
				array[parserRootFoldersNames.Length] = RecentPlacesPath;
				return array;
			}
		}

		public FavoritesRootPickerFolder(ICloudService service, string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, string sortIndex, IconImages iconImages)
			: base(service, serviceName, picker, entry, parent, sortIndex, iconImages)
		{
		}

		protected override IPickerEntry CreateNewEntry(ICloudFolder cloudEntry)
		{
			return new FavoritesRootPickerFolder(_service, _serviceName, _picker, cloudEntry, _parent, _sortIndex, _iconImages);
		}

		public override IPickerFolder GetParseRootFolder(string folderName)
		{
			IPickerFolder pickerFolder = base.GetParseRootFolder(folderName);
			// This comparison uses the current culture, whereas the base lookup uses the invariant
			// culture.
			if (pickerFolder == null && RecentPlacesPath.Equals(folderName, StringComparison.CurrentCultureIgnoreCase))
			{
				// The folder is fetched from the service on demand rather than taken from the
				// loaded children, then wrapped as a child picker folder.
				ICloudFolder folderById = _service.GetFolderById(RecentPlacesPath, null);
				pickerFolder = CreateChildPickerFolder(folderById);
			}
			return pickerFolder;
		}
	}
}
