/*
 * Wraps Windows Shell COM calls as static helpers that turn an IShellItem, a known-folder GUID, a
 * parsing name, a PIDL or a .lnk item into paths, display names, times, sizes and attribute flags,
 * or build shell items from them. Most boolean tests rely on IShellItem.GetAttributes returning
 * S_OK only when every requested SFGAO bit is set. Most getters turn a failing HRESULT into a
 * neutral value (null, DateTime.MinValue, 0 or an empty string) instead of throwing.
 * GetShellItemParsingName and ParseLink combine the path and flag helpers, and ParseLink binds a
 * link to its target without resolving it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using NativeMethods = ShellAPI.NativeMethods;
using IFileOperation = ShellAPI.IFileOperation;
using IShellItem = ShellAPI.IShellItem;
using IShellItem2 = ShellAPI.IShellItem2;
using IShellItemArray = ShellAPI.IShellItemArray;
using IEnumShellItems = ShellAPI.IEnumShellItems;
using IQueryInfo = ShellAPI.IQueryInfo;
using BHID = ShellAPI.BHID;

namespace CloudStorageService.Local
{
    internal class LocalAPI
    {
        public const uint S_OK = 0;

        /// <summary>
        /// Creates the shell's FileOperation coclass and casts it to IFileOperation; each call
        /// returns a new COM object.
        /// </summary>
        public static IFileOperation CreateFileOperationInstance()
        {
            return (IFileOperation)new ShellAPI.FileOperation();
        }

        /// <summary>
        /// 获取指定Guid的文件夹的ShellItem引用
        /// </summary>
        public static IShellItem GetShellItemByGuid(Guid itemGuid, ShellAPI.KNOWN_FOLDER_FLAG flag = ShellAPI.KNOWN_FOLDER_FLAG.DEFAULT)
        {
            IShellItem folderItem;

            // Passing null as the relative item name binds to the known folder itself rather than
            // to an item inside it.
            NativeMethods.SHCreateItemInKnownFolder(itemGuid, flag, null, typeof(IShellItem).GUID, out folderItem);

            return folderItem;
        }

        /// <summary>
        /// 获取ShellItem的文件系统路径
        /// </summary>
        public static string GetShellItemRefPath(IShellItem item)
        {
            string path;

            // SIGDN_FILESYSPATH asks for a full file-system path, which only items backed by the
            // file system have.
            item.GetDisplayName(ShellAPI.SIGDN.SIGDN_FILESYSPATH, out path);

            return path;
        }

        /// <summary>
        /// 获取ShellItemArray的文件系统路径名称
        /// </summary>
        public static string[] GetShellItemRefPaths(IShellItemArray itemArray)
        {
            UInt32 count;
            itemArray.GetCount(out count);

            List<string> nameList = new List<string>();

            for (UInt32 i = 0; i < count; i++)
            {
                IShellItem item;

                itemArray.GetItemAt(i, out item);

                // Null entries are skipped, so the returned array can be shorter than the count
                // and its indices need not match the source array's.
                if (item != null)
                    nameList.Add(GetShellItemRefPath(item));
            }

            return nameList.ToArray();
        }

        /// <summary>
        /// 获取ShellItem的文件系统路径/文件名
        /// </summary>
        public static string GetShellItemDisplayName(IShellItem item)
        {
            string path;

            // SIGDN_PARENTRELATIVEFORADDRESSBAR gives a single name segment as the address bar
            // shows it, not a full path; GetShellItemParsingName joins these segments.
            item.GetDisplayName(ShellAPI.SIGDN.SIGDN_PARENTRELATIVEFORADDRESSBAR, out path);

            return path;
        }

        /// <summary>
        /// 获取ShellItem相对父级的解析名称
        /// </summary>
        public static string GetShellItemRelativeParsingName(IShellItem item)
        {
            string path;

            // SIGDN_PARENTRELATIVEPARSING gives the name that the parent folder parses back to
            // this item, which can differ from the displayed name.
            item.GetDisplayName(ShellAPI.SIGDN.SIGDN_PARENTRELATIVEPARSING, out path);

            return path;
        }

        /// <summary>
        /// 获取ShellItem在桌面上的pidl
        /// </summary>
        public static IntPtr GetShellItemIDList(IShellItem item)
        {
            IntPtr pidl;

            // The shell allocates the PIDL and the caller owns it, so it must be freed (for
            // example with Marshal.FreeCoTaskMem) once no longer needed.
            NativeMethods.SHGetIDListFromObject(item, out pidl);

            return pidl;
        }

        /// <summary>
        /// 获取文件时间属性
        /// </summary>
        public static DateTime GetFileTime(IShellItem2 item2, ShellAPI.PropertyKey property)
        {
            FILETIME fileTime;

            uint result = item2.GetFileTime(ref property, out fileTime);

            if (result == NativeMethods.S_OK)
            {
                // FILETIME stores 100-nanosecond ticks as two 32-bit halves. The high half is
                // shifted up 32 bits, and the low half is cast to UInt32 first so a negative int
                // does not sign-extend over it. Example: high 1 and low -1 give 0x1FFFFFFFF ticks.
                // FromFileTime then converts from UTC to local time.
                return DateTime.FromFileTime((long)((UInt64)fileTime.dwHighDateTime << 32 | (UInt32)fileTime.dwLowDateTime));
            }
            else
            {
                // A failing property read yields DateTime.MinValue, so callers can recognise an
                // unknown time.
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// 获取文件大小
        /// </summary>
        public static UInt64 GetFileSize(IShellItem2 item2)
        {
            ShellAPI.PropertyKey size = ShellAPI.PropertyKey.Size;

            UInt64 fileSize;

            // Reads the Size property as an unsigned 64-bit value; a missing property or failing
            // call returns 0, which looks the same as an empty file.
            uint result = item2.GetUInt64(ref size, out fileSize);

            if (result == NativeMethods.S_OK)
                return fileSize;
            else
                return 0UL;
        }

        /// <summary>
        /// 从指定ID生成ShellItem引用
        /// </summary>
        /// <param name="id">解析名称</param>

        public static IShellItem CreateItemWithParsingName(string id)
        {
            IBindCtx bindContext = null;

            // A fresh bind context (reserved argument 0) is passed to the parse.
            NativeMethods.CreateBindCtx(0, out bindContext);

            IShellItem item;

            // Only S_OK yields an item; any other HRESULT makes the method return null rather than
            // throw.
            if (NativeMethods.SHCreateItemFromParsingName(id, bindContext, typeof(IShellItem).GUID, out item) == NativeMethods.S_OK)
            {
                return item;
            }
            return null;
        }

        /// <summary>
        /// 从桌面的PIDL生成ShellItem引用
        /// </summary>
        public static IShellItem CreateItemFromIDList(IntPtr pidl)
        {
            IShellItem item;

            // As with parsing names, failure gives null; the PIDL is not consumed and stays owned
            // by the caller.
            if (NativeMethods.SHCreateItemFromIDList(pidl, typeof(IShellItem).GUID, out item) == NativeMethods.S_OK)
            {
                return item;
            }
            return null;
        }

        /// <summary>
        /// Binds the item to its EnumItems handler to enumerate its children; the as-cast gives
        /// null when the handler object does not implement IEnumShellItems.
        /// </summary>
        public static IEnumShellItems BindIShellItemToIEnumShellItems(IShellItem item)
        {
            object enumItemObject;
            item.BindToHandler(null, BHID.EnumItems,
                typeof(IEnumShellItems).GUID,
                out enumItemObject);

            return enumItemObject as IEnumShellItems;

        }

        /// <summary>
        /// Builds a backslash-joined path of parent-relative display names by climbing from the
        /// item through every file-system ancestor, then adds the first non-file-system ancestor's
        /// name as the top segment. Example: file b in file-system folder a, whose parent P lacks
        /// SFGAO_FILESYSTEM, gives P\a\b.
        /// </summary>
        public static string GetShellItemParsingName(IShellItem item)
        {
            string path = string.Empty;
            IShellItem currentShellItem = item;
            ShellAPI.SFGAO atts;

            // GetAttributes returns S_OK only when SFGAO_FILESYSTEM is set, so the loop stops at
            // the first ancestor outside the file system, or at once if the item itself is outside
            // it.
            while (currentShellItem.GetAttributes(ShellAPI.SFGAO.SFGAO_FILESYSTEM, out atts) == NativeMethods.S_OK)
            {
                // Each name is prepended, and the separator is left out for the first segment, so
                // the result has no trailing backslash.
                path = GetShellItemDisplayName(currentShellItem) + (path == string.Empty ? string.Empty : @"\" + path);
                // GetParent overwrites currentShellItem in place. When there is no parent the walk
                // ends, and setting it to null stops the block below from adding another segment.
                if (currentShellItem.GetParent(out currentShellItem) != NativeMethods.S_OK)
                {
                    currentShellItem = null;
                    break;
                }
            }
            if (currentShellItem != null)
            {
                // At this point currentShellItem is the first item on the chain that is not in the
                // file system, and its name becomes the leading segment.
                path = GetShellItemDisplayName(currentShellItem) + (path == string.Empty ? string.Empty : @"\" + path);
            }

            return path;
        }

        /// <summary>
        /// Parse .lnk file
        /// </summary>
        public static bool ParseLink(IShellItem linkItem, out string parseName, out string systemPath, out bool isFileSystemFile, out bool isFileSystemFolder, out IShellItem shellItem)
        {
            // All outputs are reset first, so a false return leaves nulls and false flags.
            parseName = systemPath = null;
            isFileSystemFile = isFileSystemFolder = false;
            shellItem = null;

            IBindCtx linkResolveContext;

            NativeMethods.CreateBindCtx(0, out linkResolveContext);

            IBindCtx linkTargetBindCtx;

            NativeMethods.CreateBindCtx(0, out linkTargetBindCtx);

            // This is the shell's STR_DONT_RESOLVE_LINK bind-context key: registering any object
            // under it asks the link handler to return the stored target without searching for a
            // moved or missing one.
            linkResolveContext.RegisterObjectParam("Don't Resolve Link", linkTargetBindCtx);

            object itemResolvedLinkTarget;

            // BHID_LinkTargetItem yields the link's target as an IShellItem; any other HRESULT
            // makes the method return false with the outputs still reset.
            if (linkItem.BindToHandler(linkResolveContext, BHID.LinkTargetItem,
                typeof(IShellItem).GUID,
                out itemResolvedLinkTarget) == NativeMethods.S_OK)
            {
                shellItem = itemResolvedLinkTarget as IShellItem;
                parseName = GetShellItemParsingName(shellItem);
                systemPath = GetShellItemRefPath(shellItem);
                isFileSystemFile = IsFileSystemFile(shellItem);
                // The folder test runs only when the target is not a stream, so at most one of the
                // two flags is true.
                isFileSystemFolder = !isFileSystemFile && IsFileSystemFolder(shellItem);

                return true;
            }

            return false;
        }

        /// <summary>
        /// ShellItem是否文件夹(不是虚拟文件夹)
        /// </summary>
        public static bool IsFileSystemFolder(IShellItem item)
        {
            ShellAPI.SFGAO atts;
            // Unlike the other tests, this checks the returned bits directly. Both SFGAO_FOLDER
            // and SFGAO_FILESYSANCESTOR must be set, so a folder without the file-system ancestor
            // bit gives false.
            item.GetAttributes(ShellAPI.SFGAO.SFGAO_FOLDER | ShellAPI.SFGAO.SFGAO_FILESYSANCESTOR, out atts);
            return (atts & (ShellAPI.SFGAO.SFGAO_FOLDER | ShellAPI.SFGAO.SFGAO_FILESYSANCESTOR)) == (ShellAPI.SFGAO.SFGAO_FOLDER | ShellAPI.SFGAO.SFGAO_FILESYSANCESTOR);
        }

        /// <summary>
        /// 是否是文件
        /// </summary>
        public static bool IsFileSystemFile(IShellItem item)
        {
            ShellAPI.SFGAO atts;
            // SFGAO_STREAM marks items that can be opened as a stream, which this code treats as
            // files; S_OK means the bit is set.
            return item.GetAttributes(ShellAPI.SFGAO.SFGAO_STREAM, out atts) == NativeMethods.S_OK;
        }

        public static string GetShellItemInfoTip(IShellItem item)
        {
            object obj;
            string tip = null;

            // Binds to the item's UI object to get IQueryInfo; when no object comes back, the
            // method returns null.
            item.BindToHandler(null, BHID.SFUIObject, typeof(IQueryInfo).GUID, out obj);

            if (obj != null)
            {
                ((IQueryInfo)obj).GetInfoTip(ShellAPI.QITIPF.QITIPF_USESLOWTIP, out tip);
                // The IQueryInfo object is released right after use, so the COM reference does not
                // wait for finalization.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
            }
            return tip;
        }

        /// <summary>
        /// Each entry pairs a generic property name with its structured-query type name; the list
        /// is static, shared and mutable.
        /// </summary>
        public static List<ShellAPI.PropertyOption> PropertiesList = new List<ShellAPI.PropertyOption>()
        {
            new ShellAPI.PropertyOption("System.Generic.String","System.StructuredQueryType.String"),
            new ShellAPI.PropertyOption("System.Generic.Integer","System.StructuredQueryType.Integer"),
            new ShellAPI.PropertyOption("System.Generic.DateTime","System.StructuredQueryType.DateTime"),
            new ShellAPI.PropertyOption("System.Generic.Boolean","System.StructuredQueryType.Boolean"),
            new ShellAPI.PropertyOption("System.Generic.FloatingPoint","System.StructuredQueryType.FloatingPoint"),
         };

        /// <summary>
        /// 判断文件/文件夹是否隐藏属性
        /// </summary>
        public static bool IsShellItemHidden(IShellItem item)
        {
            ShellAPI.SFGAO atts;
            // As with the other single-flag tests, S_OK from GetAttributes means the SFGAO bit is
            // set; S_FALSE or an error gives false.
            return item.GetAttributes(ShellAPI.SFGAO.SFGAO_HIDDEN, out atts) == NativeMethods.S_OK;
        }

        /// <summary>
        /// 判断文件/文件夹是否系统属性
        /// </summary>
        public static bool IsShellItemSystem(IShellItem item)
        {
            ShellAPI.SFGAO atts;
            return item.GetAttributes(ShellAPI.SFGAO.SFGAO_SYSTEM, out atts) == NativeMethods.S_OK;
        }

        /// <summary>
        /// 判断文件/文件夹是否可移动
        /// </summary>
        public static bool IsShellItemInRemovableDevices(IShellItem item)
        {
            ShellAPI.SFGAO atts;
            return item.GetAttributes(ShellAPI.SFGAO.SFGAO_REMOVABLE, out atts) == NativeMethods.S_OK;
        }



        ///<summary>
        /// Get Enterprise Id
        ///</summary> 
        ///<param name="path">Full path of file or folder</param> 
        ///<returns>Enterprise ID</returns>        
        public static string GetEnterpriseId(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            try
            {
                StringBuilder sb = new StringBuilder(259);

                // The builder's capacity is passed along as the buffer size for the lookup to
                // write into.
                ShellAPI.EDPAPIHelper.GetEnterpriseIdByPath(path, sb, sb.Capacity);

                return sb.ToString();
            }
            catch
            {

            }

            // Any exception from the lookup is swallowed and yields an empty string, the same
            // result as a null or empty path.
            return string.Empty;
        }

        /// <summary>
        /// 系统是否显示隐藏文件
        /// </summary>
        public static bool IsShowHiddenSysFiles()
        {
            ShellAPI.NativeMethods.SHELLFLAGSTATE settings;
            ShellAPI.NativeMethods.SHGetSettings(out settings, (uint)ShellAPI.NativeMethods.SSF_MASK.SSF_SHOWSYSFILES);
            // SHELLFLAGSTATE's fShowSysFiles is set when "Don't show hidden files, folders, or
            // drives" is selected, so the result is true when the bit is clear.
            return (settings & ShellAPI.NativeMethods.SHELLFLAGSTATE.SSF_SHOWSYSFILES) != ShellAPI.NativeMethods.SHELLFLAGSTATE.SSF_SHOWSYSFILES;
        }

        /// <summary>
        /// 是否可删除
        /// </summary>
        public static bool IsShellItemCanBeDelete(IShellItem item)
        {
            ShellAPI.SFGAO atts;
            // This only reports the shell's SFGAO_CANDELETE flag; it does not attempt the
            // deletion.
            return item.GetAttributes(ShellAPI.SFGAO.SFGAO_CANDELETE, out atts) == NativeMethods.S_OK;
        }

        /// <summary>
        /// 判断文件/文件夹是否能重命名
        /// </summary>
        public static bool IsShellItemCanRename(IShellItem item)
        {
            ShellAPI.SFGAO atts;
            // S_OK means SFGAO_CANRENAME is set; no rename is attempted.
            return item.GetAttributes(ShellAPI.SFGAO.SFGAO_CANRENAME, out atts) == NativeMethods.S_OK;
        }
    }
}
