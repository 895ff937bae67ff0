/*
 * Picker for the Computer view. CreateService ignores its auth handler and asks ServiceFactory for
 * the Computer known folder service. The top folder is wrapped in a ComputerRootPickerFolder, and
 * each child folder or file becomes a drive folder, a plain local folder or a local file. The
 * forcedExpanded flag is not used.
 */
using CloudStorageService;
using CloudStorageService.Local;
using Microsoft.Win32;
using System;
using System.Drawing;
using CloudStoragePicker.PickerEntry;

namespace CloudStoragePicker.Local
{
	internal class ComputerPicker : Picker
	{
		const string DRIVENAME_SUFFIX = @":\";

		public ComputerPicker(int id, string name, int maxIdLength, ulong caps, string shortDesc, string longDesc,
			Icon icon, RegistryKey regKey) :
			base(id, name, maxIdLength, caps, PickerType.Computer, shortDesc, longDesc, icon, regKey)
		{
		}
		protected override ICloudService CreateService(IAuthHandler handler)
		{
			return ServiceFactory.Create(KnownFolderKey.Computer);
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
			return new ComputerRootPickerFolder(_service, cloudFolder.Name, this, cloudFolder, parent, sortIndex, iconImages);
		}
		public override BasePickerFolder CreatePickerFolder(ICloudFolder cloudFolder,
			IPickerFolder parent, IconImages iconImages)
		{
			if (IsDrive(cloudFolder))
			{
				return new LocalPickerDriveFolder(ShortDesc, this, cloudFolder, parent, iconImages);
			}
			else
			{
				return new LocalPickerFolder(ShortDesc, this, cloudFolder, parent, iconImages);
			}
		}
		public override BasePickerFile CreatePickerFile(ICloudFile cloudFile,
			IPickerFolder parent, IconImages iconImages)
		{
			return new LocalPickerFile(ShortDesc, this, cloudFile, parent, iconImages);
		}
		/// <summary>
		/// An entry counts as a drive only when its Id is exactly three characters ending in ":\".
		/// So "C:\" yields true and gets a LocalPickerDriveFolder, while "C:\Users" (eight
		/// characters) yields false and gets a LocalPickerFolder.
		/// </summary>
		private static bool IsDrive(ICloudFolder entry)
		{
			return entry.Id.Length == 3 && entry.Id.EndsWith(DRIVENAME_SUFFIX);
		}
	}
}
