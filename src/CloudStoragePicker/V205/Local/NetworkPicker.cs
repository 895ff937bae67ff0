/*
 * Exposes network locations as a picker backed by the local service on the network known folder.
 * Its root is a network root folder that resolves "\\name" paths on demand. Each subfolder is a
 * network picker folder that can prompt for share credentials when a listing is denied, and files
 * are plain local picker files.
 */
using System;
using CloudStorageService;
using Local = CloudStorageService.Local;
using Microsoft.Win32;
using CloudStoragePicker.V205.PickerEntry;
using CloudStorageService.Util;

namespace CloudStoragePicker.V205.Local
{
    /// <summary>
    ///     Picker representing the network locations.
    /// </summary>
    internal class NetworkPicker : Picker
    {
        // Public //

        public NetworkPicker(CloudStoragePicker.IPickerCallback callback,
            int id, string name,
            int maxIdLength, int maxNameLength,
            bool comboPicker, ulong caps,
            RegistryKey regKey, RegistryKey globalKey)
            : base(callback,
            id, name, maxIdLength, maxNameLength,
            comboPicker, caps,
            PickerType.Network, String.Empty, String.Empty, null,
            regKey, globalKey)
        {
        }

        protected override CloudStorageService.ICloudService CreateService(CloudStorageService.IAuthHandler handler)
        {
            // The handler is ignored; the network known-folder key alone selects the service.
            return CloudStorageService.Local.ServiceFactory.Create(KnownFolderKey.Network);
        }

        public override BaseRootPickerFolder CreateRootFolder(int serviceIndex, ICloudFolder cloudFolder, IPickerFolder parent, string sortIndex, IconImages iconImages, bool forcedExpanded = false)
        {
            // Same root type as the homegroup picker; forcedExpanded is dropped.
            return new CloudStoragePicker.V205.PickerEntry.NetworkRootPickerFolder(this.Service, cloudFolder.Name, this, cloudFolder, parent, sortIndex, iconImages);
        }

        public override BasePickerFolder CreatePickerFolder(CloudStorageService.ICloudFolder cloudFolder, IPickerFolder parent, IconImages iconImages)
        {
            // Nested folders keep the network type, so access-denied handling applies at every
            // level.
            return new NetworkPickerFolder(this.ShortDesc, this, cloudFolder, parent, iconImages);
        }

        public override BasePickerFile CreatePickerFile(ICloudFile cloudFile, IPickerFolder parent, IconImages iconImages)
        {
            return new LocalPickerFile(this.ShortDesc, this, cloudFile, parent, iconImages);
        }
    }
}
