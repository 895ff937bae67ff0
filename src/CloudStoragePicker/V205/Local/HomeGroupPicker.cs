/*
 * Exposes the homegroup as a picker backed by the local service on the homegroup known folder. It
 * reuses the network tree types: the root is a network root folder and every subfolder is a
 * network picker folder. Listing, credential prompting on access denial and selection rules
 * therefore follow the network classes, while files become ordinary local picker files.
 */
using System;
using CloudStorageService;
using Local = CloudStorageService.Local;
using Microsoft.Win32;
using CloudStoragePicker.V205.PickerEntry;
using CloudStorageService.Util;
using CloudStoragePicker.Resource;

namespace CloudStoragePicker.V205.Local
{
    /// <summary>
    ///     HomeGroupPicker represents the homegroup.
    /// </summary>
    internal class HomeGroupPicker : Picker
    {
        // Public //

        public HomeGroupPicker(CloudStoragePicker.IPickerCallback callback,
            int id, string name,
            int maxIdLength, int maxNameLength,
            bool comboPicker, ulong caps,
            RegistryKey regKey, RegistryKey globalKey)
            : base(callback,
            id, name, maxIdLength, maxNameLength,
            comboPicker, caps,
            PickerType.HomeGroup, String.Empty, String.Empty, null,
            regKey, globalKey)
        {
        }

        protected override ICloudService CreateService(IAuthHandler handler)
        {
            // The handler is ignored; only the known-folder key picks the service.
            return CloudStorageService.Local.ServiceFactory.Create(KnownFolderKey.HomeGroup);
        }

        public override BaseRootPickerFolder CreateRootFolder(int serviceIndex, ICloudFolder cloudFolder, IPickerFolder parent, string sortIndex, IconImages iconImages, bool forcedExpanded = false)
        {
            // The root type is shared with the network picker, and the forcedExpanded flag is not
            // passed on.
            return new CloudStoragePicker.V205.PickerEntry.NetworkRootPickerFolder(this.Service, cloudFolder.Name, this, cloudFolder, parent, sortIndex, iconImages);
        }

        public override BasePickerFolder CreatePickerFolder(CloudStorageService.ICloudFolder cloudFolder, IPickerFolder parent, IconImages iconImages)
        {
            return new NetworkPickerFolder(this.ShortDesc, this, cloudFolder, parent, iconImages);
        }

        public override BasePickerFile CreatePickerFile(ICloudFile cloudFile, IPickerFolder parent, IconImages iconImages)
        {
            // Files need nothing network-specific and use the plain local file type.
            return new LocalPickerFile(this.ShortDesc, this, cloudFile, parent, iconImages);
        }
    }
}
