/*
 * Maps a KnownFolderKey to its ICloudService. Computer and Network become LocalService instances
 * rooted at their known folder IDs, Library, Favorites and HomeGroup get dedicated services, and
 * any other key throws ArgumentOutOfRangeException.
 */
using System;

namespace CloudStorageService.Local
{
    public static class ServiceFactory
    {
        /// <summary>
        /// Each call creates a new service instance.
        /// </summary>
        public static ICloudService Create(KnownFolderKey key)
        {
            switch (key)
            {
                case KnownFolderKey.Computer:
                    return new LocalService(KnownFolderKey.Computer, ShellAPI.KnownFolderID.ComputerFolder);

                case KnownFolderKey.Network:
                    return new LocalService(KnownFolderKey.Network, ShellAPI.KnownFolderID.NetworkFolder);

                case KnownFolderKey.Library:
                    return new LibraryService();
                case KnownFolderKey.Favorites:
                    return new FavoritesService();

                case KnownFolderKey.HomeGroup:
                    return new HomeGroupService();

                default:
                    throw new ArgumentOutOfRangeException("key", "Not supported KnownFolderKey");
            }
        }
    }
}
