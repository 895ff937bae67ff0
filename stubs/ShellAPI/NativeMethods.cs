// Stand-in for the shell32/shlwapi/ole32 functions that the project calls, over the ShellItem namespace.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace ShellAPI
{
    public static class NativeMethods
    {
        public const uint S_OK = 0;

        public static Guid CLSID_SearchFolderItemFactory = new Guid("14010e02-bbbd-41f0-88e3-eda371216584");
        public static Guid IID_ISearchFolderItemFactory = new Guid("a0ffbc28-5482-4366-be27-3e81e78e06c2");
        public static Guid CLSID_QueryParserManager = new Guid("5088b39a-29b4-4d9d-8245-4ee289222f66");
        public static Guid IID_IQueryParserManager = new Guid("a879e3c4-af77-44fb-8f37-ebd1487cf920");

        [Flags] public enum SHELLFLAGSTATE : uint { SSF_SHOWSYSFILES = 0x8 }
        [Flags] public enum SSF_MASK : uint { SSF_SHOWSYSFILES = 0x20 }

        /// <summary>fShowSysFiles is set when hidden items are not shown (SHELLAPI_SHOW_HIDDEN unset).</summary>
        public static void SHGetSettings(out SHELLFLAGSTATE lpsfs, uint dwMask)
        {
            bool show = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SHELLAPI_SHOW_HIDDEN"));
            lpsfs = (dwMask & (uint)SSF_MASK.SSF_SHOWSYSFILES) != 0 && !show ? SHELLFLAGSTATE.SSF_SHOWSYSFILES : 0;
        }

        static uint Result(ShellItem item, out IShellItem ppv)
        {
            ppv = item;
            return item == null ? ShellItem.E_PATH_NOT_FOUND : S_OK;
        }

        public static uint SHCreateItemFromParsingName(string pszPath, IBindCtx pbc, Guid riid, out IShellItem ppv)
            => Result(ShellItem.Parse(pszPath), out ppv);

        public static uint SHCreateItemInKnownFolder(Guid kfid, KNOWN_FOLDER_FLAG dwKFFlags, string pszItem, Guid riid, out IShellItem ppv)
        {
            // Only Computer, Network, Libraries and Homegroup resolve in this stub; every other
            // known folder, Documents among them, gives E_PATH_NOT_FOUND, whereas Windows resolves
            // any registered known folder.
            string id = kfid == KnownFolderID.ComputerFolder ? ShellItem.ComputerId : kfid == KnownFolderID.NetworkFolder ? ShellItem.NetworkId
                : kfid == KnownFolderID.Libraries ? ShellItem.LibrariesId : kfid == KnownFolderID.HomeGroup ? ShellItem.HomeGroupId : null;
            ShellItem folder = id == null ? null : ShellItem.Parse(id);
            return Result(folder != null && pszItem != null ? folder.FindChild(pszItem) : folder, out ppv);
        }

        public static uint SHCreateItemFromRelativeName(IShellItem psiParent, string pszName, IntPtr pbc, Guid riid, out IShellItem ppv)
            => Result((psiParent as ShellItem)?.FindChild(pszName), out ppv);

        /// <summary>An item list: the relative parsing name of each level from the desktop down, each ended by a
        /// zero character, then one more zero character.</summary>
        internal static IntPtr AllocIdList(ShellItem item)
        {
            var sb = new StringBuilder();
            // Real ID lists are binary SHITEMID blocks, each led by its byte count and ended by a
            // zero count; this text form is read only by this stub, so its pointers cannot be
            // handed to real shell functions.
            foreach (string name in item.IdList()) sb.Append(name).Append('\0');
            sb.Append('\0');
            byte[] bytes = Encoding.Unicode.GetBytes(sb.ToString());
            IntPtr p = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, p, bytes.Length);
            return p;
        }

        static List<string> ReadIdList(IntPtr pidl)
        {
            var names = new List<string>();
            if (pidl == IntPtr.Zero) return null;
            for (int offset = 0; ; )
            {
                string name = Marshal.PtrToStringUni(pidl + offset);
                if (name.Length == 0) return names;
                names.Add(name);
                offset += (name.Length + 1) * 2;
            }
        }

        public static uint SHGetIDListFromObject(IShellItem punk, out IntPtr ppidl)
        {
            ppidl = punk is ShellItem item ? AllocIdList(item) : IntPtr.Zero;
            return ppidl == IntPtr.Zero ? 0x80070057 : S_OK;
        }

        public static uint SHCreateItemFromIDList(IntPtr pidl, Guid riid, out IShellItem ppv)
        {
            var names = ReadIdList(pidl);
            return Result(names == null ? null : ShellItem.FromIdList(names), out ppv);
        }

        /// <summary>
        /// Both parent arguments are ignored and pidl is read as a full list from the desktop,
        /// whereas Windows reads it relative to the parent.
        /// </summary>
        public static uint SHCreateItemWithParent(IntPtr pidlParent, IShellFolder psfParent, IntPtr pidl, Guid riid, out IShellItem ppvItem)
            => SHCreateItemFromIDList(pidl, riid, out ppvItem);

        public static void ILFree(IntPtr pidl)
        {
            if (pidl != IntPtr.Zero) Marshal.FreeCoTaskMem(pidl);
        }

        public static uint CreateBindCtx(uint reserved, out IBindCtx ppbc)
        {
            ppbc = new BindCtx();
            return S_OK;
        }

        public static uint SHCreateShellItemArrayFromShellItem(IShellItem psi, Guid riid, out IShellItemArray ppv)
        {
            ppv = psi == null ? null : new ShellItemArray(new List<IShellItem> { psi });
            return psi == null ? 0x80070057 : S_OK;
        }

        public static uint CoCreateInstance(ref Guid rclsid, IntPtr pUnkOuter, uint dwClsContext, ref Guid riid, out IntPtr ppv)
        {
            object instance = rclsid == CLSID_SearchFolderItemFactory ? new SearchFolderItemFactory()
                : rclsid == CLSID_QueryParserManager ? (object)new QueryParserManager() : null;
            ppv = instance == null ? IntPtr.Zero : ObjectPointers.Get(instance);
            return instance == null ? 0x80040154 : S_OK; // REGDB_E_CLASSNOTREG
        }

        /// <summary>Nobody can insert a disk or answer a prompt here: a path that exists is ready, a
        /// missing one fails with ERROR_PATH_NOT_FOUND.</summary>
        public static uint SHPathPrepareForWrite(IntPtr hwnd, object punkEnableModless, string pszPath, uint dwFlags)
            => ShellItem.Parse(pszPath) != null ? S_OK : ShellItem.E_PATH_NOT_FOUND;

        public static bool PathFileExists(string pszPath) => ShellItem.Parse(pszPath) != null;

        public static bool PathIsDirectory(string pszPath) => ShellItem.Parse(pszPath)?.IsFolder ?? false;

        /// <summary>No write bit for the owner: what Windows shows as read-only.</summary>
        internal static bool IsReadOnly(string realPath)
        {
            return realPath != null && (File.Exists(realPath) || Directory.Exists(realPath))
                && (File.GetAttributes(realPath) & FileAttributes.ReadOnly) != 0;
        }
    }

    sealed class ShellItemArray : IShellItemArray
    {
        readonly List<IShellItem> _items;
        public ShellItemArray(List<IShellItem> items) { _items = items; }
        public void GetCount(out uint pdwNumItems) { pdwNumItems = (uint)_items.Count; }
        public void GetItemAt(uint dwIndex, out IShellItem ppsi) { ppsi = _items[(int)dwIndex]; }
    }

    sealed class BindCtx : IBindCtx
    {
        readonly Dictionary<string, object> _params = new Dictionary<string, object>();
        System.Runtime.InteropServices.ComTypes.BIND_OPTS _opts;
        public void RegisterObjectBound(object punk) { }
        public void RevokeObjectBound(object punk) { }
        public void ReleaseBoundObjects() { }
        public void SetBindOptions(ref System.Runtime.InteropServices.ComTypes.BIND_OPTS pbindopts) { _opts = pbindopts; }
        public void GetBindOptions(ref System.Runtime.InteropServices.ComTypes.BIND_OPTS pbindopts) { pbindopts = _opts; }
        /// <summary>
        /// No running object table is given here (null), unlike a Windows bind context, which
        /// returns the system one.
        /// </summary>
        public void GetRunningObjectTable(out IRunningObjectTable pprot) { pprot = null; }
        public void RegisterObjectParam(string pszKey, object punk) { _params[pszKey] = punk; }
        public void GetObjectParam(string pszKey, out object ppunk) { _params.TryGetValue(pszKey, out ppunk); }
        public void EnumObjectParam(out IEnumString ppenum) { ppenum = null; }
        public int RevokeObjectParam(string pszKey) { return _params.Remove(pszKey) ? 0 : 1; }
    }
}
