/*
 * Exposes the Windows HomeGroup shell namespace as cloud folders and files. RootHomeGroupFolder
 * enumerates its shell children, and HomeGroupService.CreateFolder picks a folder class for each
 * child from the parent's type: a users folder, a library folder (SubHomeGroupFolder) or a plain
 * HomeGroupFolder. Ids have either one segment, which is resolved by listing down from the root,
 * or two segments joined by '<' (container path, then physical parsing path), from which a shell
 * item is rebuilt. Shell work runs through StartNewTaskInSTA, and the public lookups block on
 * Result.
 */
using ShellAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.Local
{
    class HomeGroupFile: LibraryTypeFile
    {
        public HomeGroupFile(IShellItem item, LibraryTypeFolderBase parent, HomeGroupService service)
            : base(item, parent, service)
        {
        }

        public HomeGroupFile(IShellItem item, HomeGroupService service, string path)
            : base(item, service, path)
        {

        }
    }

    class HomeGroupLinkFile: LibraryTypeLinkFile
    {
        public HomeGroupLinkFile(IShellItem item, LibraryTypeFolderBase parent, HomeGroupService service)
            : base(item, parent, service)
        {
        }

        public HomeGroupLinkFile(IShellItem item, HomeGroupService service, string path)
            : base(item, service, path)
        {

        }
    }

    class RootHomeGroupFolder : RootLibraryTypeFolder
    {
        public RootHomeGroupFolder(IShellItem item, HomeGroupService service)
            : base(item, null, service)
        {
            // The path is set after the base constructor has run, from the shell item's reference
            // path.
            this._path = LocalAPI.GetShellItemRefPath(this._item);
        }

        public override Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The COM enumeration runs on an STA thread, and the returned task completes with the
            // collected entries.
            return Task<ICloudEntry[]>.Factory.StartNewTaskInSTA<ICloudEntry[]>(() =>
            {
                // The operation check runs before any binding, so a listing that is not allowed
                // fails before COM objects are created.
                CheckListOperation();

                List<ICloudEntry> entryList = new List<ICloudEntry>();
                uint result = 0;

                object comObject;
                // If the bind fails, comObject is not an IShellFolder, enumeration is skipped, and
                // the bind's HRESULT is the one passed to CheckListHResult.
                result = _item.BindToHandler(null, ShellAPI.BHID.BHID_SFObject, typeof(IShellFolder).GUID, out comObject);

                IShellFolder shellFolder = comObject as IShellFolder;
                if (shellFolder != null)
                {
                    // The enumeration asks for folders, non-folders, hidden items and navigation
                    // items, so nothing visible in the navigation pane is filtered out.
                    SHCONTF nFlags = SHCONTF.SHCONTF_FOLDERS | SHCONTF.SHCONTF_NONFOLDERS | SHCONTF.SHCONTF_INCLUDEHIDDEN | SHCONTF.SHCONTF_NAVIGATION_ENUM;
                    IEnumIDList ppenumIDList;
                    result = shellFolder.EnumObjects(IntPtr.Zero, nFlags, out ppenumIDList);

                    if (ppenumIDList != null)
                    {
                        IntPtr child = IntPtr.Zero;
                        uint nFetched;
                        // Children are fetched one PIDL at a time. The loop stops on the first
                        // HRESULT other than S_OK (S_FALSE at the end of the list) or when nothing
                        // is fetched, and that last HRESULT is what gets checked after the loop.
                        while ((result = ppenumIDList.Next(1U, out child, out nFetched)) == LocalAPI.S_OK && nFetched == 1U)
                        {
                            IShellItem childItem;
                            // The child PIDL is relative to shellFolder, so the item is created
                            // with that folder as its parent. Every child becomes a folder through
                            // Service.CreateFolder with this root as parent, which makes it a
                            // UsersHomeGroupFolder.
                            NativeMethods.SHCreateItemWithParent(IntPtr.Zero, shellFolder, child, typeof(IShellItem).GUID, out childItem);

                            LocalFolder childFolder = Service.CreateFolder(childItem, this);
                            entryList.Add(childFolder);

                            // The PIDL handed out by the enumerator is owned here and is freed
                            // once SHCreateItemWithParent has used it.
                            NativeMethods.ILFree(child);
                        }
                    }
                    Marshal.ReleaseComObject(comObject);
                }

                // The last HRESULT is checked even when entries were collected.
                CheckListHResult(result);

                return entryList.ToArray();
            });
        }
    }

    class UsersHomeGroupFolder : RootLibraryTypeFolder
    {
        public UsersHomeGroupFolder(IShellItem item, LibraryTypeFolderBase parent, HomeGroupService service)
            : base(item, parent, service)
        {
            // Like the root, a users folder takes its path from the item's reference path.
            this._path = LocalAPI.GetShellItemRefPath(this._item);
        }
    }

    class SubHomeGroupFolder : SubLibraryTypeFolder
    {
        /// <summary>
        /// These constants are, in order, the open mode for LoadLibraryFromItem, the detection
        /// option for GetDefaultSaveFolder and the filter flag for GetFolders.
        /// </summary>
        private const int STGM_SHARE_DENY_NONE = 0x40;
        private const int DSFT_DETECT = 1;
        private const int LFF_FORCEFILESYSTEM = 1;

        public SubHomeGroupFolder(IShellItem item, UsersHomeGroupFolder parent, HomeGroupService service)
            : base(item, parent, service)
        {
            this._path = LocalAPI.GetShellItemRefPath(this._item);
        }

        /// <summary>
        /// The two-part "path&lt;default folder path" form is the one that GetFolderById,
        /// GetFileById and LoadParent split on '&lt;'. For example, Path "H\U\Docs" with default
        /// folder "C:\Docs" gives "H\U\Docs&lt;C:\Docs".
        /// </summary>
        public override string Id
        {
            get
            {
                return this.Path + "<" + DefaultFolderPath;
            }
        }

        /// <summary>
        /// Creation needs a default save folder whose attributes, masked to FILESYSTEM and
        /// READONLY, equal FILESYSTEM alone. A missing folder, a read-only folder or a
        /// non-file-system folder each throw CloudCreateFileNotSupportException.
        /// </summary>
        protected override void CheckCreateOperation()
        {
            IShellItem libraryDefaultItem = GetLibraryDefaultFolder();
            if (libraryDefaultItem == null)
            {
                throw new CloudCreateFileNotSupportException();
            }

            SFGAO attr;
            libraryDefaultItem.GetAttributes(SFGAO.SFGAO_FILESYSTEM | SFGAO.SFGAO_READONLY, out attr);

            if (attr != SFGAO.SFGAO_FILESYSTEM)
            {
                throw new CloudCreateFileNotSupportException();
            }
        }

        /// <summary>
        /// The library is loaded from this item's shell item and queried for its default save
        /// folder. The library object is released before returning, and the result can be null,
        /// which CheckCreateOperation treats as "not supported".
        /// </summary>
        protected override IShellItem GetLibraryDefaultFolder()
        {
            IShellLibrary shellLibrary = (IShellLibrary)new ShellLibrary();
            shellLibrary.LoadLibraryFromItem(_item, STGM_SHARE_DENY_NONE);

            IShellItem defaultFolder;
            shellLibrary.GetDefaultSaveFolder(DSFT_DETECT, typeof(IShellItem).GUID, out defaultFolder);

            Marshal.FinalReleaseComObject(shellLibrary);

            return defaultFolder;
        }

        protected override IShellItemArray GetLibraryAllFolders()
        {
            IntPtr folders;
            IShellLibrary shellLibrary = (IShellLibrary)new ShellLibrary();
            shellLibrary.LoadLibraryFromItem(_item, STGM_SHARE_DENY_NONE);
            // GetFolders is asked to return only file-system locations.
            shellLibrary.GetFolders(LFF_FORCEFILESYSTEM, typeof(IShellItemArray).GUID, out folders);
            // GetObjectForIUnknown adds its own reference to the pointer, so Marshal.Release drops
            // the raw pointer's reference and leaves the returned wrapper holding the object.
            IShellItemArray shellItemArray = (IShellItemArray)Marshal.GetObjectForIUnknown(folders);
            Marshal.Release(folders);

            Marshal.FinalReleaseComObject(shellLibrary);

            return shellItemArray;
        }
    }

    class HomeGroupFolder : LibraryTypeFolder
    {
        public HomeGroupFolder(IShellItem item, LibraryTypeFolderBase parent, HomeGroupService service)
            : base(item, parent, service)
        {
        }

        public HomeGroupFolder(IShellItem item, HomeGroupService service, string path)
            : base(item, service, path)
        {

        }
    }

    /// <summary>
    /// The service's root is the HomeGroup known folder, and it builds every HomeGroup entry type.
    /// </summary>
    class HomeGroupService : LocalService
    {
        public HomeGroupService()
            : base(KnownFolderKey.HomeGroup, KnownFolderID.HomeGroup)
        {
        }

        protected override ICloudFolder CreateRootFolder(IShellItem item)
        {
            return new RootHomeGroupFolder(item, this);
        }


        /// <summary>
        /// A file id must have exactly two '&lt;' segments. The second, a parsing path, both
        /// rebuilds the shell item and becomes the file's path. The shell call runs on an STA
        /// thread, and this method blocks until it finishes.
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
        /// A one-segment id is searched for by listing down from the root. A two-segment id is
        /// rebuilt directly as a HomeGroupFolder from segs[1] with segs[0] as its path. Any other
        /// count, or a failed search, throws.
        /// </summary>
        public override ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            string[] segs = folderId.Split('<');
            switch (segs.Length)
            {
                case 1:
                    LibraryTypeFolderBase id = FindHomeGroupFolderWithId(folderId);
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
        /// The search starts at the folder registered under KnownFolderKey.Desktop and returns null
        /// if that is not a RootHomeGroupFolder. At each level it lists the current folder and
        /// follows the first entry whose Id is a prefix of folderId, stopping on an exact match.
        /// For example, "R\U\L" matches "R\U" under the root and then "R\U\L" in its listing. The
        /// search ends with null when a level has no prefix match or the matched entry is not a
        /// folder.
        /// </summary>
        private LibraryTypeFolderBase FindHomeGroupFolderWithId(string folderId)
        {
            RootHomeGroupFolder rootHomeGroup = GetKnownFolder(KnownFolderKey.Desktop).Result as RootHomeGroupFolder;
            if (rootHomeGroup == null || folderId == rootHomeGroup.Id)
            {
                return rootHomeGroup;
            }

            ICloudFolder parentFolder = rootHomeGroup as ICloudFolder;
            while (parentFolder != null)
            {
                ICloudEntry[] entryList = parentFolder.List(default(CancellationToken)).Result;
                // The folder is cleared before scanning, so the loop stops unless a matching entry
                // is found.
                parentFolder = null;

                foreach (ICloudEntry entry in entryList)
                {
                    if (folderId.StartsWith(entry.Id))
                    {
                        parentFolder = entry as ICloudFolder;
                        if (folderId == entry.Id)
                        {
                            return entry as LibraryTypeFolderBase;
                        }
                        break;
                    }
                }
            }

            return null;
        }
        
        private LocalFolder CreateFolder(IShellItem item, string path)
        {
            return new HomeGroupFolder(item, this, path);
        }

        /// <summary>
        /// The folder class depends on the parent. Children of the root are users folders. Under a
        /// users folder, a ".library-ms" item becomes a SubHomeGroupFolder, and an item whose
        /// reference path starts with the parent's Id stays a users folder. Everything else,
        /// including children of any other parent, becomes a HomeGroupFolder.
        /// </summary>
        internal override LocalFolder CreateFolder(IShellItem item, ICloudFolder parent)
        {
            if (parent is RootHomeGroupFolder)
            {
                return new UsersHomeGroupFolder(item, parent as RootHomeGroupFolder, this);
            }
            else if (parent is UsersHomeGroupFolder)
            {
                if (IsItemALibrary(item))
                {
                    return new SubHomeGroupFolder(item, parent as UsersHomeGroupFolder, this);
                }
                else if (LocalAPI.GetShellItemRefPath(item).StartsWith(parent.Id))
                {
                    return new UsersHomeGroupFolder(item, parent as LibraryTypeFolderBase, this);
                }
                else
                {
                    return new HomeGroupFolder(item, parent as LibraryTypeFolderBase, this);
                }
            }
            else
            {
                return new HomeGroupFolder(item, parent as LibraryTypeFolderBase, this);
            }
        }

        /// <summary>
        /// EndsWith uses the default culture-sensitive, case-sensitive comparison on the relative
        /// parsing name.
        /// </summary>
        private bool IsItemALibrary(IShellItem item)
        {
            return LocalAPI.GetShellItemRelativeParsingName(item).EndsWith(".library-ms");
        }

        /// <summary>
        /// The item list puts the target at index 0 and its ancestors at higher indexes. With two
        /// or fewer items, the resolved folder is the answer itself; otherwise a folder for the
        /// target is built under the rebuilt parent chain.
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
        /// Resolves the parent chain the same way as for PIDLs. For deeper items, it builds a file
        /// or folder depending on whether the shell item is a file-system file or folder, and
        /// returns null when it is neither.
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
        /// The second-to-last item is looked up by its relative parsing name, and the intermediate
        /// items are then wrapped top-down. For example, with four items [target, p1, p2, top], p2
        /// is looked up, p1 is created under it, and the folder for p1 is returned. With two items,
        /// the looked-up folder is the target's own; with one item there is nothing to resolve.
        /// </summary>
        private ICloudFolder GetParentFolder(List<IShellItem> itemList)
        {
            if (itemList.Count == 1)
            {
                return null;
            }

            LibraryTypeFolderBase parentFolder = FindHomeGroupFolderWithId(LocalAPI.GetShellItemRelativeParsingName(itemList[itemList.Count - 2]));
            if (parentFolder == null)
            {
                return null;
            }
            else if (itemList.Count == 2)
            {
                return parentFolder as LibraryTypeFolderBase;
            }

            ICloudFolder retFolder = parentFolder as ICloudFolder;
            for (int i = itemList.Count - 3; i >= 1; i--)
            {
                retFolder = CreateFolder(itemList[i], retFolder);
            }

            return retFolder;
        }

        private LocalFile CreateFile(IShellItem item, string path)
        {
            SFGAO shellItemAttribute;

            // GetAttributes returns S_OK only when every requested attribute is set, so S_OK here
            // means the item is a link.
            uint result = item.GetAttributes(SFGAO.SFGAO_LINK, out shellItemAttribute);

            if (result == LocalAPI.S_OK)
            {
                return new HomeGroupLinkFile(item, this, path);
            }
            else
            {
                return new HomeGroupFile(item, this, path);
            }
        }

        /// <summary>
        /// Uses the same link test as the path-based overload, but attaches the file to a parent
        /// folder instead of giving it an explicit path.
        /// </summary>
        internal override LocalFile CreateFile(IShellItem item, ICloudFolder parent)
        {
            SFGAO shellItemAttribute;
            uint result = item.GetAttributes(SFGAO.SFGAO_LINK, out shellItemAttribute);

            if (result == LocalAPI.S_OK)
            {
                return new HomeGroupLinkFile(item, parent as LibraryTypeFolderBase, this);
            }
            else
            {

                return new HomeGroupFile(item, parent as LibraryTypeFolderBase, this);
            }
        }

        /// <summary>
        /// With a one-segment id such as "R\U\L", the parent id "R\U" is searched for from the
        /// root, and a failed search throws. A container path with no backslash has no parent and
        /// returns null. A two-segment id is first matched by listing from the root. Failing that,
        /// the parent is built from the entry's shell parent, with the last container segment
        /// removed.
        /// </summary>
        internal override ICloudFolder LoadParent(LocalEntry entry)
        {
            string[] parentIdSegs = entry.Id.Split('<');

            int pos = parentIdSegs[0].LastIndexOf('\\');

            if (pos == -1)
            {
                return null;
            }

            string parentId;

            if (parentIdSegs.Length == 1)
            {
                parentId = parentIdSegs[0].Substring(0, pos);

                LibraryTypeFolderBase parentFolder = FindHomeGroupFolderWithId(parentId);

                if (parentFolder == null)
                {
                    throw new CloudFileNotFoundException(string.Empty);
                }

                return parentFolder;
            }
            else
            {
                RootHomeGroupFolder rootHomeGroup = GetKnownFolder(KnownFolderKey.Desktop).Result as RootHomeGroupFolder;
                ICloudFolder parentFolder = FindParentFolder(rootHomeGroup, parentIdSegs);
                if (parentFolder != null)
                {
                    return parentFolder;
                }

                IShellItem containerItem;
                if (((IShellItem)entry.ShellItem).GetParent(out containerItem) == LocalAPI.S_OK &&
                    containerItem != null)
                {
                    string[] segs = parentIdSegs[0].Split('\\');
                    // For "R\U\L<C:\x", segs ends with "L", which is found at index 4. Taking
                    // Substring(0, 3) drops that segment and its backslash, which gives "R\U".
                    return CreateFolder(containerItem, parentIdSegs[0].Substring(0, parentIdSegs[0].LastIndexOf(segs[segs.Length - 1]) - 1));
                }

                throw new CloudFileNotFoundException(string.Empty);
            }
        }

        /// <summary>
        /// Descends from the given folder, following folder entries whose container path (the part
        /// of the Id before '&lt;') prefixes the target container path, compared
        /// case-insensitively. A HomeGroupFolder is followed only if its PhysicalPath prefixes the
        /// target path. When the PhysicalPath equals the target path, that entry is the target, so
        /// its Parent is returned. The result is null when a level has no match.
        /// </summary>
        private ICloudFolder FindParentFolder(ICloudFolder parentFolder, string[] targetIdSegs)
        {
            string containerParsingPath = targetIdSegs[0];
            string targetParsingPath = targetIdSegs[1];
            bool found = false;
            while (parentFolder != null && !found)
            {
                ICloudEntry[] entryList = parentFolder.List(default(CancellationToken)).Result;
                parentFolder = null;

                foreach (ICloudEntry entry in entryList)
                {
                    if (entry is ICloudFolder)
                    {
                        string entryShortPath = entry.Id.Split('<')[0];

                        if (containerParsingPath.StartsWith(entryShortPath, StringComparison.OrdinalIgnoreCase))
                        {
                            if (entry is HomeGroupFolder)
                            {
                                HomeGroupFolder entryFolder = entry as HomeGroupFolder;
                                if (!targetParsingPath.StartsWith(entryFolder.PhysicalPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    // A prefix match on the container path alone is not enough for
                                    // a HomeGroupFolder, so scanning continues with the next
                                    // sibling.
                                    continue;
                                }
                                else if (targetParsingPath == entryFolder.PhysicalPath)
                                {
                                    found = true;
                                    parentFolder = entry.Parent;
                                    break;
                                }
                            }
                            
                            parentFolder = entry as ICloudFolder;
                            break;
                        }
                    }
                }
            }

            return parentFolder as ICloudFolder;
        }
    }
}
