/*
 * Picker for the Libraries known folder. CreateService ignores its auth handler and gets the
 * Libraries service from ServiceFactory. Child folders become LibraryPickerFolder instances and
 * files LocalPickerFile instances. PickerAuthId is the creator id as text.
 */
using CloudStorageService;
using CloudStorageService.Local;
using Microsoft.Win32;
using System.Drawing;
using CloudStoragePicker.PickerEntry;

namespace CloudStoragePicker.Local
{
	internal class LibraryPicker : Picker
	{
		public LibraryPicker(int id, string name, int maxIdLength, ulong caps, string shortDesc, string longDesc,
			Icon icon, RegistryKey regKey) :
			base(id, name, maxIdLength, caps, PickerType.Library, shortDesc, longDesc, icon, regKey)
		{
		}
		protected override ICloudService CreateService(IAuthHandler handler)
		{
			return ServiceFactory.Create(KnownFolderKey.Libraries);
		}
		public override string PickerAuthId
		{
			get
			{
				return PickerCreatorId.ToString();
			}
		}
		public override BaseRootPickerFolder CreateRootFolder(
			ICloudFolder cloudFolder, IPickerFolder parent, string sortIndex, IconImages iconImages, bool forcedExpanded = false)
		{
			// Of the five local pickers here, this is the only root that receives forcedExpanded,
			// so a caller can force the library root open. Computer, Favorite, HomeGroup and
			// Network drop the flag.
			return new LibraryRootPickerFolder(_service, cloudFolder.Name, this, cloudFolder, parent, sortIndex, iconImages, forcedExpanded);
		}
		public override BasePickerFolder CreatePickerFolder(ICloudFolder cloudFolder,
			IPickerFolder parent, IconImages iconImages)
		{
			return new LibraryPickerFolder(ShortDesc, this, cloudFolder, parent, iconImages);
		}
		public override BasePickerFile CreatePickerFile(ICloudFile cloudFile,
			IPickerFolder parent, IconImages iconImages)
		{
			return new LocalPickerFile(ShortDesc, this, cloudFile, parent, iconImages);
		}
	}
}
