/*
 * Exposes the user's libraries as a picker backed by the local service on the users-libraries
 * known folder. The root is a library root folder, each subfolder is a library picker folder, and
 * files are plain local picker files. Of the five local pickers here, it alone forwards the
 * forcedExpanded flag to its root folder.
 */
using System;
using Microsoft.Win32;
using System.IO;

using Local = CloudStorageService.Local;
using CloudStorageService;
using CloudStoragePicker.V205.PickerEntry;
using CloudStorageService.Util;
using CloudStoragePicker.Resource;

namespace CloudStoragePicker.V205.Local
{
    /// <summary>
    ///     Picker representing the user's libraries.
    /// </summary>
    internal class LibraryPicker : Picker
    {
        // Public //

        public LibraryPicker(CloudStoragePicker.IPickerCallback callback,
            int id, string name,
            int maxIdLength, int maxNameLength,
            bool comboPicker, ulong caps,
            RegistryKey regKey, RegistryKey globalKey)
            : base(callback,
            id, name, maxIdLength, maxNameLength,
            comboPicker, caps,
            PickerType.Library, String.Empty, String.Empty, null,
            regKey, globalKey)
        {
        }

        protected override CloudStorageService.ICloudService CreateService(CloudStorageService.IAuthHandler handler)
        {
            // The handler is ignored; the known-folder key alone selects the service.
            return CloudStorageService.Local.ServiceFactory.Create(KnownFolderKey.UsersLibraries);
        }

        public override BaseRootPickerFolder CreateRootFolder(int serviceIndex, ICloudFolder cloudFolder, IPickerFolder parent, string sortIndex, IconImages iconImages, bool forcedExpanded = false)
        {
            return new LibraryRootPickerFolder(this.Service, cloudFolder.Name, this, cloudFolder, parent, sortIndex, iconImages, forcedExpanded);
        }

        public override BasePickerFolder CreatePickerFolder(CloudStorageService.ICloudFolder cloudFolder, IPickerFolder parent, IconImages iconImages)
        {
            // Subfolders at every depth below the root use the library folder type, not the plain
            // local folder.
            return new LibraryPickerFolder(this.ShortDesc, this, cloudFolder, parent, iconImages);
        }

        public override BasePickerFile CreatePickerFile(ICloudFile cloudFile, IPickerFolder parent, IconImages iconImages)
        {
            // Files inside libraries are treated like any other local file.
            return new LocalPickerFile(this.ShortDesc, this, cloudFile, parent, iconImages);
        }
    }
}
