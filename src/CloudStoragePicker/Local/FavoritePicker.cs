/*
 * Picker for the Favorites known folder. CreateService ignores its auth handler and asks
 * ServiceFactory for the Favorites service. The root becomes a FavoritesRootPickerFolder, every
 * child folder a LocalPickerFolder and every file a FavoritesPickerFile. PickerAuthId is the
 * creator id as text, and forcedExpanded is not used.
 */
using CloudStorageService;
using CloudStorageService.Local;
using Microsoft.Win32;
using System.Drawing;
using CloudStoragePicker.PickerEntry;

namespace CloudStoragePicker.Local
{
	internal class FavoritePicker : Picker
	{
		public FavoritePicker(int id, string name, int maxIdLength, ulong caps, string shortDesc, string longDesc,
			Icon icon, RegistryKey regKey) :
			base(id, name, maxIdLength, caps, PickerType.Favorite, shortDesc, longDesc, icon, regKey)
		{
		}
		protected override ICloudService CreateService(IAuthHandler handler)
		{
			return ServiceFactory.Create(KnownFolderKey.Favorites);
		}
		public override string PickerAuthId
		{
			get
			{
				// The auth id comes from the creator id alone, so every picker built by the same
				// creator reports the same value.
				return PickerCreatorId.ToString();
			}
		}
		public override BaseRootPickerFolder CreateRootFolder(
			ICloudFolder cloudFolder, IPickerFolder parent, string sortIndex, IconImages iconImages, bool forcedExpanded = false)
		{
			return new FavoritesRootPickerFolder(_service, cloudFolder.Name, this, cloudFolder, parent, sortIndex, iconImages);
		}
		public override BasePickerFolder CreatePickerFolder(ICloudFolder cloudFolder,
			IPickerFolder parent, IconImages iconImages)
		{
			return new LocalPickerFolder(ShortDesc, this, cloudFolder, parent, iconImages);
		}
		public override BasePickerFile CreatePickerFile(ICloudFile cloudFile,
			IPickerFolder parent, IconImages iconImages)
		{
			return new FavoritesPickerFile(ShortDesc, this, cloudFile, parent, iconImages);
		}
	}
}
