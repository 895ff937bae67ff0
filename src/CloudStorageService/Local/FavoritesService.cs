/*
 * Presents a local shell namespace rooted at a fixed shell parsing name as a cloud service.
 * GetFolderById maps one fixed id to a RecentPlacesFolder and the root id to the user documents
 * known folder before deferring to the base lookup. LoadParent stops climbing at that root.
 */
using ShellAPI;
using System;

namespace CloudStorageService.Local
{
    class FavoritesService : LocalService
    {
        public FavoritesService() : base(KnownFolderKey.FavoritesUserSpace, Guid.Empty)
        {

        }

        protected override IShellItem GetRootShellItem()
        {
            return LocalAPI.CreateItemWithParsingName(@"shell:::{323CA680-C24D-4099-B94D-446DD2D7249E}");
        }

        public override ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            // The match ignores case, so any casing of this id yields a new RecentPlacesFolder,
            // while IsRoot below needs an exact match.
            if (@"::{22877a6d-37a1-461a-91b0-dbda5aaebc99}".Equals(folderId, StringComparison.CurrentCultureIgnoreCase))
            {
                return new RecentPlacesFolder(this);
            }

            if (IsRoot(folderId))
            {
                return GetKnownFolder(KnownFolderKey.UserDocumentsSpace).Result;
            }

            return base.GetFolderById(folderId, foldername);
        }

        internal override ICloudFolder LoadParent(LocalEntry entry)
        {
            if (IsRoot(entry.Id))
            {
                return null;
            }

            IShellItem pItem;
            // GetParent returns an HRESULT; only zero with a non-null parent counts as success,
            // and anything else throws not-found.
            if (((IShellItem)entry.ShellItem).GetParent(out pItem) == 0 && pItem != null)
            {
                return CreateFolder(pItem, null);
            }

            throw new CloudFileNotFoundException(string.Empty);
        }

        private bool IsRoot(string id)
        {
            return id == @"::{323CA680-C24D-4099-B94D-446DD2D7249E}";
        }
    }
}
