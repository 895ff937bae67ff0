/*
 * Exposes the Windows Libraries known folder as cloud folders and files. The root lists the
 * libraries, and each SubLibraryFolder lists the folders included in its library rather than its
 * shell children; anything below those becomes a LibraryFolder. LibraryService resolves ids, PIDLs
 * and shell items back to entries. One-segment ids are relative parsing names, matched against the
 * root and its direct children; two-segment ids use the form "container path<physical path". Shell
 * calls run through StartNewTaskInSTA and are awaited through Result.
 */
using ShellAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.Local
{
    class LibraryFile : LibraryTypeFile
    {
        public LibraryFile(IShellItem item, LibraryTypeFolderBase parent, LibraryService service)
            : base(item, parent, service)
        {
        }

        public LibraryFile(IShellItem item, LibraryService service, string path)
            : base(item, service, path)
        {

        }
    }

    class RootLibraryFolder : RootLibraryTypeFolder
    {
        public RootLibraryFolder(IShellItem item, LocalService service)
            : base(item, null, service)
        {
            // The root and library folders take their path from the relative parsing name, which
            // is also what FindLibraryWithId compares against.
            this._path = LocalAPI.GetShellItemRelativeParsingName(this._item);
        }

        /// <summary>
        /// The root, the libraries and the folders inside them all report the same full set of
        /// search capabilities.
        /// </summary>
        public override SearchCapability SearchCapability
        {
            get
            {
                return SearchCapability.SearchWhole | SearchCapability.SearchExactly | 
                    SearchCapability.SearchContent | SearchCapability.SearchMetadata |
                    SearchCapability.SearchCurrentFolder;
            }
        }
    }

    class SubLibraryFolder : SubLibraryTypeFolder
    {
        public SubLibraryFolder(IShellItem item, RootLibraryFolder parent, LocalService service)
            : base(item, parent, service)
        {
            this._path = LocalAPI.GetShellItemRelativeParsingName(this._item);
        }
        
        /// <summary>
        /// Entries come from the library's folder array instead of from shell enumeration. Each
        /// non-null item becomes a LibraryFolder through Service.CreateFolder, because this parent
        /// is not a RootLibraryFolder. A null array gives an empty result, and no HRESULT from the
        /// array calls is checked.
        /// </summary>
        public override Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<ICloudEntry[]>.Factory.StartNewTaskInSTA<ICloudEntry[]>(() =>
            {
                CheckListOperation();

                List<ICloudEntry> entryList = new List<ICloudEntry>();
                IShellItemArray folderList = GetLibraryAllFolders();
                if (folderList != null)
                {
                    uint folderCount;
                    folderList.GetCount(out folderCount);

                    for (uint i = 0; i < folderCount; ++i)
                    {
                        IShellItem childShellItem;
                        folderList.GetItemAt(i, out childShellItem);

                        if (childShellItem != null)
                        {
                            LocalFolder childFolder = Service.CreateFolder(childShellItem, this);
                            entryList.Add(childFolder);
                        }
                    }
                }

                return entryList.ToArray();
            });
        }

        public override SearchCapability SearchCapability
        {
            get
            {
                return SearchCapability.SearchWhole | SearchCapability.SearchExactly |
                    SearchCapability.SearchContent | SearchCapability.SearchMetadata |
                    SearchCapability.SearchCurrentFolder;
            }
        }
    }

    class LibraryFolder : LibraryTypeFolder
    {
        public LibraryFolder(IShellItem item, LibraryTypeFolderBase parent, LocalService service)
            : base(item, parent, service)
        {
        }

        public LibraryFolder(IShellItem item, LocalService service, string path)
            : base(item, service, path)
        {

        }

        public override SearchCapability SearchCapability
        {
            get
            {
                return SearchCapability.SearchWhole | SearchCapability.SearchExactly |
                    SearchCapability.SearchContent | SearchCapability.SearchMetadata |
                    SearchCapability.SearchCurrentFolder;
            }
        }
    }

    class LibraryLinkFile : LibraryTypeLinkFile
    {
        public LibraryLinkFile(IShellItem item, LibraryTypeFolderBase parent, LibraryService service)
            : base(item, parent, service)
        {
        }

        public LibraryLinkFile(IShellItem item, LibraryService service, string path)
            : base(item, service, path)
        {

        }
    }

    class LibraryService : LocalService
    {
        public LibraryService()
            : base(KnownFolderKey.Libraries, KnownFolderID.Libraries)
        {
        }

        protected override ICloudFolder CreateRootFolder(IShellItem item)
        {
            return new RootLibraryFolder(item, this);
        }


        /// <summary>
        /// The id must have exactly two '&lt;' segments. The physical path in the second segment
        /// rebuilds the shell item and becomes the file's path, and the caller blocks until the STA
        /// task finishes.
        /// </summary>
        public override ICloudFile GetFileById(string fileId, string filename = null)
        {
            string[] segs = fileId.Split('<');
            if (segs.Length != 2)
            {
                throw new CloudFileNotFoundException(filename);
            }

            return Task<ICloudFile>.Factory.StartNewTaskInSTA<ICloudFile>(() =>
            {
                return CreateFile(CreateShellItem(segs[1]), segs[1]);
            }).Result;
        }

        /// <summary>
        /// One-segment ids name the root or a library directly, and two-segment ids are rebuilt as
        /// a LibraryFolder whose path is the container segment. Anything else throws.
        /// </summary>
        public override ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            string[] segs = folderId.Split('<');
            switch (segs.Length)
            {
                case 1:
                    LibraryTypeFolderBase id = FindLibraryWithId(folderId);
                    if (id != null)
                    {
                        return id;
                    }
                    break;
                case 2:
                    return CreateFolder(CreateShellItem(segs[1]), segs[0]);
            }
            throw new CloudFileNotFoundException(foldername);
        }

        /// <summary>
        /// Only two levels are checked: the root, then each library it lists. A deeper id such as
        /// "Documents\Work" returns null here.
        /// </summary>
        private LibraryTypeFolderBase FindLibraryWithId(string id)
        {
            RootLibraryFolder library = (RootLibraryFolder)GetKnownFolder(KnownFolderKey.RootLibrary).Result;
            if (this.FindLibraryWithId(library, id))
            {
                return library;
            }

            ICloudEntry[] libraryList = library.List(default(CancellationToken)).Result;
            foreach (ICloudEntry entry in libraryList)
            {
                if (this.FindLibraryWithId(entry as LibraryTypeFolderBase, id))
                {
                    return entry as LibraryTypeFolderBase;
                }
            }

            return null;
        }

        /// <summary>
        /// Entries that are not LibraryTypeFolderBase arrive as null and never match. The match is
        /// an exact, case-sensitive comparison of relative parsing names.
        /// </summary>
        private bool FindLibraryWithId(LibraryTypeFolderBase library, string id)
        {
            return library != null && LocalAPI.GetShellItemRelativeParsingName(library.ShellItem as IShellItem) == id;
        }
        
        private LocalFolder CreateFolder(IShellItem item, string path)
        {
            return new LibraryFolder(item, this, path);
        }

        /// <summary>
        /// Without a parent, the folder gets its reference path as an explicit path. Children of
        /// the root become SubLibraryFolder instances; any other parent yields a LibraryFolder.
        /// </summary>
        internal override LocalFolder CreateFolder(IShellItem item, ICloudFolder parent)
        {
            if (parent == null)
            {
                return new LibraryFolder(item, this, LocalAPI.GetShellItemRefPath(item));
            }
            else if (parent is RootLibraryFolder)
            {
                return new SubLibraryFolder(item, parent as RootLibraryFolder, this);
            }
            else
            {
                return new LibraryFolder(item, parent as LibraryTypeFolderBase, this);
            }
        }

        /// <summary>
        /// Index 0 of the item list is the target and higher indexes are its ancestors. With two or
        /// fewer items, the looked-up library is returned as it is; otherwise a folder for the
        /// target is created under the rebuilt chain.
        /// </summary>
        public override ICloudFolder TryGetFolderByPIDL(IntPtr pidl)
        {
            return Task<ICloudFolder>.Factory.StartNewTaskInSTA<ICloudFolder>(() =>
            {
                List<IShellItem> itemList = CreateShellItemListByPIDL(pidl);
                ICloudFolder parentFolder = GetParentFolder(itemList);
                if (parentFolder == null || itemList.Count <= 2)
                {
                    return parentFolder;
                }
                else
                {
                    return CreateFolder(itemList[0], parentFolder);
                }
            }).Result;
        }

        /// <summary>
        /// Deeper items become a file or a folder according to their file-system attributes; items
        /// that are neither return null.
        /// </summary>
        public override ICloudEntry TryGetEntryByShellItem(object item)
        {
            return Task<ICloudEntry>.Factory.StartNewTaskInSTA<ICloudEntry>(() =>
            {
                IShellItem shellItem = item as IShellItem;
                List<IShellItem> itemList = CreateShellItemListByItem(shellItem);
                ICloudFolder parentFolder = GetParentFolder(itemList);
                if (parentFolder == null || itemList.Count <= 2)
                {
                    return parentFolder;
                }

                if (LocalAPI.IsFileSystemFile(shellItem))
                {
                    return CreateFile(itemList[0], parentFolder);
                }
                else if (LocalAPI.IsFileSystemFolder(shellItem))
                {
                    return CreateFolder(itemList[0], parentFolder);
                }
                
                return null;
            }).Result;
        }

        /// <summary>
        /// The second-to-last item must be the root or a library, as matched by FindLibraryWithId.
        /// The items between it and the target are then wrapped from index Count-3 down to 1. For
        /// example, [target, sub, Documents, Libraries] resolves "Documents", creates "sub" under
        /// it, and returns that folder.
        /// </summary>
        private ICloudFolder GetParentFolder(List<IShellItem> itemList)
        {
            if (itemList.Count == 1)
            {
                return null;
            }

            string parentParsingName = LocalAPI.GetShellItemRelativeParsingName(itemList[itemList.Count - 2]);
            LibraryTypeFolderBase libraryFolder = FindLibraryWithId(parentParsingName);

            if (libraryFolder == null)
            {
                return null;
            }
            else if (itemList.Count == 2)
            {
                return libraryFolder as LibraryTypeFolderBase;
            }

            ICloudFolder retFolder = libraryFolder as ICloudFolder;
            for (int i = itemList.Count - 3; i >= 1; i--)
            {
                retFolder = CreateFolder(itemList[i], retFolder);
            }

            return retFolder;
        }

        private LocalFile CreateFile(IShellItem item, string path)
        {
            SFGAO shellItemAttribute;

            // S_OK from GetAttributes means the link attribute is set, so the file is created as a
            // LibraryLinkFile.
            uint result = item.GetAttributes(SFGAO.SFGAO_LINK, out shellItemAttribute);

            if (result == LocalAPI.S_OK)
            {
                return new LibraryLinkFile(item, this, path);
            }
            else
            {
                return new LibraryFile(item, this, path);
            }
        }

        /// <summary>
        /// Two items are treated as the same when their reference paths are equal. LoadParent uses
        /// this to stop climbing at the Computer folder.
        /// </summary>
        private bool IsItemARoot(IShellItem item)
        {
            IShellItem rootItem = LocalAPI.GetShellItemByGuid(KnownFolderID.ComputerFolder, KNOWN_FOLDER_FLAG.KF_FLAG_DEFAULT);
            return LocalAPI.GetShellItemRefPath(rootItem) == LocalAPI.GetShellItemRefPath(item);
        }

        /// <summary>
        /// A file without a parent is given its reference path and is never checked for the link
        /// attribute.
        /// </summary>
        internal override LocalFile CreateFile(IShellItem item, ICloudFolder parent)
        {
            if (parent == null)
            {
                return new LibraryFile(item, this, LocalAPI.GetShellItemRefPath(item));
            }

            SFGAO shellItemAttribute;
            uint result = item.GetAttributes(SFGAO.SFGAO_LINK, out shellItemAttribute);

            if (result == LocalAPI.S_OK)
            {
                return new LibraryLinkFile(item, parent as LibraryTypeFolderBase, this);
            }
            else
            {

                return new LibraryFile(item, parent as LibraryTypeFolderBase, this);
            }
        }

        /// <summary>
        /// Only two-segment ids have a parent here, so one-segment ids for the root and the
        /// libraries return null. A two-level container path such as "Documents\Work" is first
        /// matched against the listing of the folder under KnownFolderKey.Desktop by comparing the
        /// first segment. Otherwise the shell parent is used, unless the item is the Computer
        /// folder, which also returns null.
        /// </summary>
        internal override ICloudFolder LoadParent(LocalEntry entry)
        {
            string[] parentIdSegs = entry.Id.Split('<');

            if (parentIdSegs.Length == 2)
            {
                string[] segs = parentIdSegs[0].Split('\\');

                if (segs.Length == 2)
                {
                    ICloudEntry[] rootEntries = GetKnownFolder(KnownFolderKey.Desktop).Result.List(default(CancellationToken)).Result;
                    foreach (ICloudEntry rootEntry in rootEntries)
                    {
                        LocalFolder rootFolder = rootEntry as LocalFolder;
                        if (rootFolder != null && LocalAPI.GetShellItemRelativeParsingName(rootFolder.ShellItem as IShellItem) == segs[0])
                        {
                            return rootFolder;
                        }
                    }
                }
                
                IShellItem containerItem = (IShellItem)entry.ShellItem;
                if (!this.IsItemARoot(containerItem))
                {
                    IShellItem parentItem;
                    if (containerItem.GetParent(out parentItem) == LocalAPI.S_OK &&
                        parentItem != null)
                    {
                        // When the container and target paths are the same, or the container path
                        // is empty or a single segment, the parent folder is built with a null path.
                        if (parentIdSegs[0] == parentIdSegs[1] || string.IsNullOrEmpty(parentIdSegs[0]) || segs.Length == 1)
                        {
                            return this.CreateFolder(parentItem, (string)null);
                        }
                        else
                        {
                            // For "Documents\Work\Sub", the last segment "Sub" starts at index 14,
                            // so Substring(0, 13) gives "Documents\Work".
                            return this.CreateFolder(parentItem, parentIdSegs[0].Substring(0, parentIdSegs[0].LastIndexOf(segs[segs.Length - 1]) - 1));
                        }
                    }

                    throw new CloudFileNotFoundException(string.Empty);
                }
            }

            return null;
        }
    }
}
