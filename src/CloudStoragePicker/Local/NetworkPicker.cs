/*
 * Picker for network locations. CreateService ignores its auth handler and asks ServiceFactory for
 * the NetHood known folder. The root becomes a NetworkRootPickerFolder, which also accepts UNC
 * paths. Child folders become NetworkPickerFolder instances and files LocalPickerFile instances,
 * and PickerAuthId is the creator id as text.
 */
using CloudStorageService;
using CloudStorageService.Local;
using Microsoft.Win32;
using System.Drawing;
using CloudStoragePicker.PickerEntry;

namespace CloudStoragePicker.Local
{
	internal class NetworkPicker : Picker
	{
		public NetworkPicker(int id, string name, int maxIdLength, ulong caps, string shortDesc, string longDesc,
			Icon icon, RegistryKey regKey) :
			base(id, name, maxIdLength, caps, PickerType.Network, shortDesc, longDesc, icon, regKey)
		{
		}
		protected override ICloudService CreateService(IAuthHandler handler)
		{
			return ServiceFactory.Create(KnownFolderKey.NetHood);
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
			// forcedExpanded is not passed on here. NetworkRootPickerFolder reports itself
			// expanded by default through its base class regardless.
			return new NetworkRootPickerFolder(_service, cloudFolder.Name, this, cloudFolder, parent, sortIndex, iconImages);
		}
		public override BasePickerFolder CreatePickerFolder(ICloudFolder cloudFolder,
			IPickerFolder parent, IconImages iconImages)
		{
			return new NetworkPickerFolder(ShortDesc, this, cloudFolder, parent, iconImages);
		}
		public override BasePickerFile CreatePickerFile(ICloudFile cloudFile,
			IPickerFolder parent, IconImages iconImages)
		{
			return new LocalPickerFile(ShortDesc, this, cloudFile, parent, iconImages);
		}
	}
}
