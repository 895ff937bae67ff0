/*
 * Exposes the Windows Explorer favorites as a picker backed by the local service on the favorites
 * known folder. The tree starts at a favorites root folder, and every subfolder becomes a plain
 * local folder with no drive check. Files become favorites picker files rather than the local
 * picker files the other pickers in this namespace use.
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
    ///     FavoritePicker represents the user's system favorites
    /// as used by Windows Explorer. 
    /// </summary>
    internal class FavoritePicker : Picker
    {
        // Public //

        public FavoritePicker(IPickerCallback callback,
            int id, string name,
            int maxIdLength, int maxNameLength,
            bool comboPicker, ulong caps,
            RegistryKey regKey, RegistryKey globalKey)
            : base(callback,
            id, name, maxIdLength, maxNameLength,
            comboPicker, caps,
            PickerType.Favorites, String.Empty, String.Empty, null,
            regKey, globalKey)
        {
        }

        /// <summary>
        /// The handler is ignored; the service is chosen solely by the known-folder key.
        /// </summary>
        protected override CloudStorageService.ICloudService CreateService(CloudStorageService.IAuthHandler handler)
        {
            return CloudStorageService.Local.ServiceFactory.Create(KnownFolderKey.Favorites);
        }

        public override BaseRootPickerFolder CreateRootFolder(int serviceIndex, ICloudFolder cloudFolder, IPickerFolder parent, string sortIndex, IconImages iconImages, bool forcedExpanded = false)
        {
            return new FavoritesRootPickerFolder(this.Service, cloudFolder.Name, this, cloudFolder, parent, sortIndex, iconImages);
        }

        public override BasePickerFolder CreatePickerFolder(ICloudFolder cloudFolder, IPickerFolder parent, IconImages iconImages)
        {
            // Unlike the computer picker, no drive test is made, so every folder here is a plain
            // local folder.
            return new LocalPickerFolder(this.ShortDesc, this, cloudFolder, parent, iconImages);
        }

        public override BasePickerFile CreatePickerFile(ICloudFile cloudFile, IPickerFolder parent, IconImages iconImages)
        {
            return new FavoritesPickerFile(this.ShortDesc, this, cloudFile, parent, iconImages);
        }
    }
}
