/*
 * Exposes the local computer as a picker. Its service comes from the local service factory keyed
 * on the local-computer known folder, and its tree starts at a computer root folder. Below the
 * root, each folder becomes either a drive folder or an ordinary local folder, and each file
 * becomes a local picker file. The base picker calls the three factory overrides as it meets each
 * cloud entry, so every node's type is chosen here from the entry's id.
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
    ///     Picker representing the user's computer. Will
    /// list each available drive, allow for exploration
    /// of subfolders, creation of new folders and selection
    /// of files.
    /// </summary>
    internal class ComputerPicker : Picker
    {
        // Public //

        public ComputerPicker(CloudStoragePicker.IPickerCallback callback,
            int id, string name,
            int maxIdLength, int maxNameLength,
            bool comboPicker, ulong caps,
            RegistryKey regKey, RegistryKey globalKey)
            : base(callback,
            id, name, maxIdLength, maxNameLength,
            comboPicker, caps,
            PickerType.Computer, String.Empty, String.Empty, null,
            regKey, globalKey)
        {
        }

        /// <summary>
        /// The handler argument is ignored; the service depends only on the known-folder key.
        /// </summary>
        protected override ICloudService CreateService(IAuthHandler handler)
        {
            return CloudStorageService.Local.ServiceFactory.Create(KnownFolderKey.LocalComputer);
        }

        public override BaseRootPickerFolder CreateRootFolder(int serviceIndex, ICloudFolder cloudFolder, IPickerFolder parent, string sortIndex, IconImages iconImages, bool forcedExpanded = false)
        {
            return new ComputerRootPickerFolder(this.Service, cloudFolder.Name, this, cloudFolder, parent, sortIndex, iconImages);
        }

        public override BasePickerFolder CreatePickerFolder(CloudStorageService.ICloudFolder cloudFolder, IPickerFolder parent, IconImages iconImages)
        {
            // An id such as "C:\" counts as a drive, while "C:\Users" is longer than three
            // characters and becomes a plain folder.
            if (IsDrive(cloudFolder))
            {
                return new LocalPickerDriveFolder(this.ShortDesc, this, cloudFolder, parent, iconImages);
            }
            else
            {
                return new LocalPickerFolder(this.ShortDesc, this, cloudFolder, parent, iconImages);
            }
        }

        public override BasePickerFile CreatePickerFile(ICloudFile cloudFile, IPickerFolder parent, IconImages iconImages)
        {
            return new LocalPickerFile(this.ShortDesc, this, cloudFile, parent, iconImages);
        }

        private const string DRIVENAME_SUFFIX = @":\";

        /// <summary>
        /// True only for a three-character id ending in colon-backslash, so "D:\" passes while "D:"
        /// or "\\server" fail.
        /// </summary>
        private static bool IsDrive(ICloudFolder entry)
        {
            return entry.Id.Length == 3 && entry.Id.EndsWith(DRIVENAME_SUFFIX);
        }
    }
}
