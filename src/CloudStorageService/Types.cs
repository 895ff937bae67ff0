using System;

namespace CloudStorageService
{
    public enum KnownFolderKey
    {
        AllFolder = 0,
        Recent = 1,
        /// <summary>The top of a service: its root folder.</summary>
        Desktop = AllFolder,
        Computer = 3,
        Network = 4,
        NetHood = Network,
        Library = 6,
        Libraries = Library,
        RootLibrary = Library,
        Favorites = 9,
        FavoritesUserSpace = 10,
        UserDocumentsSpace = FavoritesUserSpace,
        HomeGroup = 12,
    }

    [Flags]
    public enum CloudCapability
    {
        None = 0x0,
        CanLinkToFolder = 0x1,
    }

    [Flags]
    public enum EntryCapability
    {
        None = 0x0,
        Default = 0x1,
        Delete = 0x2,
        Move = 0x4,
        Rename = 0x8,
        Copy = 0x10,
        Temporary = 0x20,
        HasSubFolder = 0x40,
        CanCreateFile = 0x80,
    }

    [Flags]
    public enum SearchCapability
    {
        None = 0x0,
        DisplayName = 0x1,
        Extension = 0x2,
        Folder = 0x4,
        File = 0x8,
        CreatedTime = 0x10,
        ModifiedTime = 0x20,
        Store = 0x40,
        SearchWhole = 0x80,
        SearchExactly = 0x100,
        SearchContent = 0x200,
        SearchMetadata = 0x400,
        SearchCurrentFolder = 0x800,
    }

    public class CloudQuota
    {
        public long available;
        public long total;
    }

    /// <summary>Account details of a service that has accounts.</summary>
    public class CloudAccountInfo
    {
    }

    /// <summary>Progress of a file operation, as the copy engine reports it.</summary>
    public class ProgressStatusData
    {
        public string currentItem;
        public long pointsCurrent;
        public long pointsTotal;
        public long sizeCurrent;
        public long sizeTotal;
        public long itemsCurrent;
        public long itemsTotal;
        public double speedCurrent;
    }

    /// <summary>Carried through the undo steps of an operation, from the caller's undo call to its result.</summary>
    public class CloudEntryReplaceList
    {
    }

    /// <summary>Options of a search, passed through to the search.</summary>
    public class SearchOptions
    {
    }
}
