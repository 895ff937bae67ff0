// Stand-in for the Windows Shell namespace: a shell item over a folder of this machine that plays a
// Windows machine (SHELLAPI_ROOT; layout in the README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;

namespace ShellAPI
{
    public sealed class ShellItem : IShellItem2, IShellItemImageFactory
    {
        internal const uint S_OK = 0, S_FALSE = 1, E_FAIL = 0x80004005, E_NOINTERFACE = 0x80004002,
            E_NOTIMPL = 0x80004001, E_PATH_NOT_FOUND = 0x80070003, E_ACCESS_DENIED = 0x80070005;

        internal const string DesktopId = "::{B4BFCC3A-DB2C-424C-B029-7FE99A87C641}";
        internal const string ComputerId = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
        internal const string NetworkId = "::{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}";
        internal const string LibrariesId = "::{031E4825-7B94-4dc3-B131-E946B44C8DD5}";
        internal const string HomeGroupId = "::{B4FB3F98-C1EA-428d-A78A-D1F5659CBA93}";
        internal const string FavoritesId = "::{323CA680-C24D-4099-B94D-446DD2D7249E}";
        internal const string RecentId = "::{22877a6d-37a1-461a-91b0-dbda5aaebc99}";

        internal enum Kind { Desktop, Virtual, Drive, Server, Member, Library, Item }

        // one row a desktop child: id, shown name, machine folder, kind of its children
        static readonly string[][] VirtualFolders =
        {
            new[] { ComputerId, "Computer", "Drives" },
            new[] { NetworkId, "Network", "Network" },
            new[] { LibrariesId, "Libraries", "Libraries" },
            new[] { HomeGroupId, "Homegroup", "HomeGroup" },
            new[] { FavoritesId, "Favorites", "Favorites" },
            new[] { RecentId, "Recent places", "Recent" },
        };

        internal readonly Kind ItemKind;
        internal readonly ShellItem ParentItem;
        internal readonly string RelName;
        internal readonly string Display;
        /// <summary>Windows path of a file-system item or server, else null.</summary>
        internal readonly string WinPath;
        /// <summary>The file or folder of this machine behind the item, else null.</summary>
        public readonly string RealPath;
        DateTime _created, _modified;
        ulong _size;
        bool _exists;
        IEnumerable<ShellItem> _matches;

        ShellItem(Kind kind, ShellItem parent, string relName, string display, string winPath, string realPath)
        {
            ItemKind = kind; ParentItem = parent; RelName = relName; Display = display; WinPath = winPath; RealPath = realPath;
            Update(null);
        }

        public static string Root
        {
            get { return Environment.GetEnvironmentVariable("SHELLAPI_ROOT") ?? Path.Combine(Path.GetTempPath(), "shellapi-root"); }
        }

        internal static ShellItem Desktop { get { return new ShellItem(Kind.Desktop, null, DesktopId, "Desktop", null, null); } }

        internal string ParsingName
        {
            get
            {
                if (WinPath != null) return WinPath;
                if (ParentItem == null || ParentItem.ItemKind == Kind.Desktop) return RelName;
                return ParentItem.ParsingName + @"\" + RelName;
            }
        }

        internal bool IsFolder
        {
            get { return ItemKind != Kind.Item || Directory.Exists(RealPath); }
        }

        internal bool IsFileSystem
        {
            get { return ItemKind == Kind.Drive || (ItemKind == Kind.Item && WinPath != null); }
        }

        /// <summary>A child item for a file or folder of this machine inside this item.</summary>
        internal ShellItem ChildItem(string realPath)
        {
            string name = Path.GetFileName(realPath);
            string winPath = WinPath == null ? null : WinPath.EndsWith(@"\") ? WinPath + name : WinPath + @"\" + name;
            return new ShellItem(Kind.Item, this, name, name, winPath, realPath);
        }

        /// <summary>The same item placed under another parent (library contents).</summary>
        internal ShellItem WithParent(ShellItem parent)
        {
            return new ShellItem(ItemKind, parent, RelName, Display, WinPath, RealPath);
        }

        /// <summary>A search folder on the desktop whose items are the given matches.</summary>
        internal static ShellItem SearchFolder(IEnumerable<ShellItem> matches)
        {
            return new ShellItem(Kind.Virtual, Desktop, "::{190337d1-b8ca-4121-a639-6d472d16972a}", "Search Results", null, null) { _matches = matches };
        }

        internal IEnumerable<ShellItem> Children()
        {
            if (_matches != null) return _matches;
            switch (ItemKind)
            {
                case Kind.Desktop:
                    return VirtualFolders.Select(v => new ShellItem(Kind.Virtual, this, v[0], v[1], null, Path.Combine(Root, v[2])));
                case Kind.Virtual:
                    if (RelName == ComputerId)
                        return Dirs(RealPath).Select(d => { var n = Path.GetFileName(d).ToUpperInvariant() + @":\"; return new ShellItem(Kind.Drive, this, n, n, n, d); });
                    if (RelName == NetworkId)
                        return Dirs(RealPath).Select(d => { var n = @"\\" + Path.GetFileName(d); return new ShellItem(Kind.Server, this, n, Path.GetFileName(d), n, d); });
                    if (RelName == LibrariesId)
                        return Libraries(RealPath);
                    if (RelName == HomeGroupId)
                        return Dirs(RealPath).Select(d => new ShellItem(Kind.Member, this, Path.GetFileName(d), Path.GetFileName(d), null, d));
                    return Entries(RealPath).Select(ChildItem);
                case Kind.Server:
                    return Dirs(RealPath).Select(d => new ShellItem(Kind.Item, this, Path.GetFileName(d), Path.GetFileName(d), WinPath + @"\" + Path.GetFileName(d), d));
                case Kind.Member:
                    return Libraries(RealPath);
                case Kind.Library:
                    return LibraryFolders().SelectMany(f => f.Children()).Select(c => c.WithParent(this));
                default:
                    return IsFolder ? Entries(RealPath).Select(ChildItem) : Enumerable.Empty<ShellItem>();
            }
        }

        IEnumerable<ShellItem> Libraries(string folder)
        {
            return Entries(folder).Where(f => f.EndsWith(".library-ms", StringComparison.OrdinalIgnoreCase))
                .Select(f => new ShellItem(Kind.Library, this, Path.GetFileName(f), Path.GetFileNameWithoutExtension(f), null, f));
        }

        /// <summary>A library file holds one folder parsing name a line; the first is the default save folder.</summary>
        internal List<ShellItem> LibraryFolders()
        {
            return File.ReadAllLines(RealPath).Where(l => l.Trim().Length > 0).Select(l => Parse(l.Trim())).Where(i => i != null).ToList();
        }

        static IEnumerable<string> Dirs(string folder)
        {
            return Directory.Exists(folder) ? Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase) : Enumerable.Empty<string>();
        }

        static IEnumerable<string> Entries(string folder)
        {
            return Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase) : Enumerable.Empty<string>();
        }

        internal ShellItem FindChild(string relName)
        {
            return Children().FirstOrDefault(c => string.Equals(c.RelName, relName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Resolves a parsing name: "::{…}\…" paths, "shell:::{…}", "C:\…" and "\\SRV\share\…".</summary>
        public static ShellItem Parse(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)) name = name.Substring(6);
            ShellItem desktop = Desktop;
            ShellItem item;
            string rest;
            if (name.StartsWith("::"))
            {
                int cut = name.IndexOf('\\');
                string first = cut < 0 ? name : name.Substring(0, cut);
                rest = cut < 0 ? string.Empty : name.Substring(cut + 1);
                item = string.Equals(first, DesktopId, StringComparison.OrdinalIgnoreCase) ? desktop : desktop.FindChild(first);
            }
            else if (name.StartsWith(@"\\"))
            {
                string[] segs = name.Substring(2).Split(new[] { '\\' }, 2);
                item = desktop.FindChild(NetworkId).FindChild(@"\\" + segs[0]);
                rest = segs.Length > 1 ? segs[1] : string.Empty;
            }
            else if (name.Length >= 2 && name[1] == ':' && char.IsLetter(name[0]))
            {
                item = desktop.FindChild(ComputerId).FindChild(name.Substring(0, 2) + @"\");
                rest = name.Substring(2).TrimStart('\\');
            }
            else
                return null;
            foreach (string seg in rest.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (item == null) return null;
                item = item.FindChild(seg);
            }
            return item;
        }

        /// <summary>The item list from the desktop down, as the relative parsing names of each level.</summary>
        internal List<string> IdList()
        {
            var list = new List<string>();
            for (ShellItem i = this; i.ParentItem != null; i = i.ParentItem) list.Insert(0, i.RelName);
            return list;
        }

        internal static ShellItem FromIdList(IEnumerable<string> names)
        {
            ShellItem item = Desktop;
            foreach (string n in names)
            {
                item = item.FindChild(n);
                if (item == null) return null;
            }
            return item;
        }

        internal bool Hidden
        {
            get { return ItemKind == Kind.Item && (RelName.StartsWith(".") || RelName.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)); }
        }

        internal SFGAO Attributes
        {
            get
            {
                SFGAO a = 0;
                if (IsFolder) a |= SFGAO.FOLDER | SFGAO.FILESYSANCESTOR;
                else a |= SFGAO.STREAM;
                if (IsFileSystem) a |= SFGAO.FILESYSTEM;
                if (ItemKind == Kind.Item)
                {
                    a |= SFGAO.CAN_COPY | SFGAO.SFGAO_CANMOVE | SFGAO.SFGAO_CANRENAME | SFGAO.SFGAO_CANDELETE;
                    if (!IsFolder && RelName.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) a |= SFGAO.LINK;
                    if (Hidden) a |= SFGAO.HIDDEN;
                    if (NativeMethods.IsReadOnly(RealPath)) a |= SFGAO.READONLY;
                }
                return a;
            }
        }

        public uint BindToHandler(IBindCtx pbc, Guid bhid, Guid riid, out object ppv)
        {
            ppv = null;
            if (bhid == BHID.EnumItems || bhid == BHID.SFObject)
            {
                if (!IsFolder) return E_NOINTERFACE;
                ppv = new ShellItemEnumerator(this);
                return S_OK;
            }
            if (bhid == BHID.LinkTargetItem)
            {
                if (!Attributes.HasFlag(SFGAO.LINK)) return E_NOINTERFACE;
                // Windows .lnk files are binary shell links; here the target is taken from the
                // file's first line, read as plain text and parsed as a parsing name.
                ppv = Parse(File.ReadLines(RealPath).FirstOrDefault()?.Trim());
                return ppv == null ? E_PATH_NOT_FOUND : S_OK;
            }
            return E_NOTIMPL;
        }

        public uint GetParent(out IShellItem ppsi)
        {
            ppsi = ParentItem;
            return ParentItem == null ? E_FAIL : S_OK;
        }

        public uint GetDisplayName(SIGDN sigdnName, out string ppszName)
        {
            switch (sigdnName)
            {
                case SIGDN.SIGDN_NORMALDISPLAY:
                case SIGDN.SIGDN_PARENTRELATIVEFORADDRESSBAR: ppszName = Display; break;
                case SIGDN.SIGDN_PARENTRELATIVEPARSING: ppszName = RelName; break;
                // Every other form, SIGDN_FILESYSPATH and SIGDN_URL among them, gives the parsing
                // name, even for virtual items such as Computer, where Windows fails
                // SIGDN_FILESYSPATH.
                default: ppszName = ParsingName; break;
            }
            return S_OK;
        }

        public uint GetAttributes(SFGAO sfgaoMask, out SFGAO psfgaoAttribs)
        {
            psfgaoAttribs = Attributes & sfgaoMask;
            return psfgaoAttribs == sfgaoMask ? S_OK : S_FALSE;
        }

        public uint Compare(IShellItem psi, uint hint, out int piOrder)
        {
            var other = psi as ShellItem;
            // Order is the case-insensitive comparison of the joined relative names, with the
            // SICHINT_DISPLAY and SICHINT_CANONICAL bits that Windows honours ignored; any item
            // not of this class counts as greater.
            piOrder = other == null ? 1 : string.Compare(string.Join("\\", IdList()), string.Join("\\", other.IdList()), StringComparison.OrdinalIgnoreCase);
            // SICHINT_TEST_FILESYSPATH_IF_NOT_EQUAL: two items of one file-system path are the same item
            if (piOrder != 0 && other != null && WinPath != null && (hint & (uint)SICHINTF.SICHINT_TEST_FILESYSPATH_IF_NOT_EQUAL) != 0
                && string.Equals(WinPath, other.WinPath, StringComparison.OrdinalIgnoreCase))
                piOrder = 0;
            return piOrder == 0 ? S_OK : S_FALSE;
        }

        public void Update(IBindCtx pbc)
        {
            _exists = RealPath != null && (File.Exists(RealPath) || Directory.Exists(RealPath));
            if (!_exists) return;
            var info = File.Exists(RealPath) ? (FileSystemInfo)new FileInfo(RealPath) : new DirectoryInfo(RealPath);
            _created = info.CreationTime;
            _modified = info.LastWriteTime;
            _size = info is FileInfo f ? (ulong)f.Length : 0;
        }

        public uint GetFileTime(ref PropertyKey key, out FILETIME pft)
        {
            pft = default(FILETIME);
            // Only DateCreated and DateModified are known; any other key, DateAccessed among them,
            // gives E_FAIL, as does an item with no file behind it, whereas Windows reads any
            // FILETIME property.
            DateTime? time = !_exists ? (DateTime?)null : key.Equals(PropertyKey.DateCreated) ? _created : key.Equals(PropertyKey.DateModified) ? _modified : (DateTime?)null;
            if (time == null) return E_FAIL;
            long ft = time.Value.ToFileTime();
            pft.dwHighDateTime = (int)(ft >> 32);
            pft.dwLowDateTime = (int)(ft & 0xFFFFFFFF);
            return S_OK;
        }

        public uint GetUInt64(ref PropertyKey key, out ulong pull)
        {
            pull = _size;
            // Only the Size key of an existing file succeeds; other UInt64 properties, which
            // Windows can read, give E_FAIL here.
            return _exists && key.Equals(PropertyKey.Size) && !IsFolder ? S_OK : E_FAIL;
        }

        /// <summary>Icons are plain placeholders (a folder's and a file's colour); a picture's thumbnail is the
        /// picture, scaled to fit; other items have no thumbnail.</summary>
        public uint GetImage(System.Drawing.Size size, SIIGBF flags, out System.Drawing.Bitmap image)
        {
            image = null;
            if ((flags & SIIGBF.SIIGBF_THUMBNAILONLY) != 0)
            {
                if (IsFolder || !_exists) return E_FAIL;
                try
                {
                    using (var picture = System.Drawing.Image.FromFile(RealPath))
                    {
                        double scale = Math.Min((double)size.Width / picture.Width, (double)size.Height / picture.Height);
                        image = new System.Drawing.Bitmap(picture, Math.Max(1, (int)(picture.Width * scale)), Math.Max(1, (int)(picture.Height * scale)));
                    }
                    return S_OK;
                }
                catch (Exception e) when (e is OutOfMemoryException || e is ArgumentException || e is IOException)
                {
                    return E_FAIL;
                }
            }
            // Without SIIGBF_THUMBNAILONLY the result is always a flat placeholder at the full
            // requested size, never a thumbnail, whereas Windows gives a picture's thumbnail
            // unless SIIGBF_ICONONLY is set; other flags, such as SIIGBF_RESIZETOFIT, change
            // nothing.
            image = new System.Drawing.Bitmap(size.Width, size.Height);
            using (var g = System.Drawing.Graphics.FromImage(image))
                g.Clear(IsFolder ? System.Drawing.Color.Goldenrod : System.Drawing.Color.SlateGray);
            return S_OK;
        }

        public override string ToString() { return ParsingName; }
    }

    /// <summary>The children of a folder, one per Next call (EnumItems), or as item lists (BHID_SFObject).</summary>
    sealed class ShellItemEnumerator : IEnumShellItems, IShellFolder, IEnumIDList
    {
        readonly ShellItem _folder;
        List<ShellItem> _items;
        int _next;

        public ShellItemEnumerator(ShellItem folder) { _folder = folder; }

        /// <summary>Network folders that hold a file named .denied refuse their listing.</summary>
        uint Fetch()
        {
            if (_items != null) return ShellItem.S_OK;
            if (_folder.WinPath != null && _folder.WinPath.StartsWith(@"\\") && File.Exists(Path.Combine(_folder.RealPath, ".denied")))
                return ShellItem.E_ACCESS_DENIED;
            if (_folder.RealPath != null && !File.Exists(_folder.RealPath) && !Directory.Exists(_folder.RealPath) && _folder.ItemKind != ShellItem.Kind.Virtual)
                return ShellItem.E_PATH_NOT_FOUND;
            _items = _folder.Children().ToList();
            return ShellItem.S_OK;
        }

        public uint Next(uint celt, out IShellItem rgelt, out uint pceltFetched)
        {
            rgelt = null; pceltFetched = 0;
            uint hr = Fetch();
            if (hr != ShellItem.S_OK) return hr;
            // celt is ignored: at most one item comes per call, where Windows fills up to celt
            // items.
            if (_next >= _items.Count) return ShellItem.S_FALSE;
            rgelt = _items[_next++];
            pceltFetched = 1;
            return ShellItem.S_OK;
        }

        public uint EnumObjects(IntPtr hwnd, SHCONTF grfFlags, out IEnumIDList ppenumIDList)
        {
            // grfFlags is ignored, so hidden items and non-folders are never filtered out, unlike
            // Windows, which honours SHCONTF_FOLDERS, SHCONTF_NONFOLDERS and
            // SHCONTF_INCLUDEHIDDEN.
            ppenumIDList = new ShellItemEnumerator(_folder);
            return ShellItem.S_OK;
        }

        public uint Next(uint celt, out IntPtr rgelt, out uint pceltFetched)
        {
            uint hr = Next(celt, out IShellItem item, out pceltFetched);
            rgelt = item == null ? IntPtr.Zero : NativeMethods.AllocIdList((ShellItem)item);
            return hr;
        }
    }
}
