/*
 * A collapsed root folder with an empty FullPath whose DisplayChildType is OnlySave. It adds the
 * RecentPlacesPath id to the parse root names from the base. When a lookup by display name finds
 * nothing and the name is that id, it fetches the folder by that id from the service and wraps it
 * as a child picker folder.
 */
using System.Collections.Generic;
using CloudStorageService;
using ShellAPI;
using CloudStoragePicker.V205;

namespace CloudStoragePicker.V205.PickerEntry
{
    sealed class FavoritesRootPickerFolder : LocalBaseRootPickerFolder
    {
        const string RecentPlacesPath = "::{22877A6D-37A1-461A-91B0-DBDA5AAEBC99}";
        public FavoritesRootPickerFolder(ICloudService service, string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, string sortIndex, IconImages iconImages)
           : base(service, serviceName, picker, entry, parent, sortIndex, iconImages)
        { }

        protected override IPickerEntry CreateNewEntry(ICloudFolder cloudEntry)
        {
            return new FavoritesRootPickerFolder(_service, _serviceName, _picker, cloudEntry, _parent, _sortIndex, _iconImages);
        }

        public override string FullPath => string.Empty;

        public override DefaultExpandStatus DefaultExpandStatus => DefaultExpandStatus.ForceCollapse;
        public override DisplayChildType DisplayChildType => DisplayChildType.OnlySave;

        public override string[] ParserRootFoldersNames
        {
            get
            {
                var res = base.ParserRootFoldersNames;
                // Copies the base names and appends the id last. For base names Favorites and
                // Desktop, the result is Favorites, Desktop, then RecentPlacesPath.
                var link = new string[res.Length+1];
                res.CopyTo(link,0);
                link[res.Length] = RecentPlacesPath;
                return link;
            }
        }

        public override IPickerFolder GetParseRootFolder(string folderName)
        {
            var res = base.GetParseRootFolder(folderName);
            // Only reached when the base found no display-name match. This id comparison uses the
            // current culture, unlike the base's invariant comparison.
            if (res==null && RecentPlacesPath.Equals(folderName, System.StringComparison.CurrentCultureIgnoreCase))
            {
                var item = _service.GetFolderById(RecentPlacesPath);
                res = CreateChildPickerFolder(item);
            }
            return res;
        }     
    }
}
