// Stand-in for the Windows Shell's COM declarations (shell32, propsys, structuredquery):
// plain C# interfaces, enums and structs with the members that the project calls.
using System;
using System.Runtime.InteropServices.ComTypes;

namespace ShellAPI
{
    /// <summary>
    /// A plain C# interface here, with no COM import attributes or GUID, so only managed classes
    /// implement it, not shell objects as with the real IShellItem.
    /// </summary>
    public interface IShellItem
    {
        uint BindToHandler(IBindCtx pbc, Guid bhid, Guid riid, out object ppv);
        uint GetParent(out IShellItem ppsi);
        uint GetDisplayName(SIGDN sigdnName, out string ppszName);
        uint GetAttributes(SFGAO sfgaoMask, out SFGAO psfgaoAttribs);
        uint Compare(IShellItem psi, uint hint, out int piOrder);
    }

    /// <summary>
    /// Only three of the real IShellItem2 methods; the property-store and typed getters such as
    /// GetString are absent.
    /// </summary>
    public interface IShellItem2 : IShellItem
    {
        void Update(IBindCtx pbc);
        uint GetFileTime(ref PropertyKey key, out FILETIME pft);
        uint GetUInt64(ref PropertyKey key, out ulong pull);
    }

    /// <summary>
    /// Only GetCount and GetItemAt; the real IShellItemArray also has BindToHandler, GetAttributes
    /// and EnumItems, among others.
    /// </summary>
    public interface IShellItemArray
    {
        void GetCount(out uint pdwNumItems);
        void GetItemAt(uint dwIndex, out IShellItem ppsi);
    }

    /// <summary>
    /// Only Next, fetching a single item; the real interface fills an array and also has Skip,
    /// Reset and Clone.
    /// </summary>
    public interface IEnumShellItems
    {
        uint Next(uint celt, out IShellItem rgelt, out uint pceltFetched);
    }

    /// <summary>
    /// Only EnumObjects of the real IShellFolder; parsing, binding and comparing are absent.
    /// </summary>
    public interface IShellFolder
    {
        uint EnumObjects(IntPtr hwnd, SHCONTF grfFlags, out IEnumIDList ppenumIDList);
    }

    /// <summary>
    /// Only Next; the real enumerator also has Skip, Reset and Clone.
    /// </summary>
    public interface IEnumIDList
    {
        uint Next(uint celt, out IntPtr rgelt, out uint pceltFetched);
    }

    public interface IQueryInfo
    {
        void GetInfoTip(QITIPF dwFlags, out string ppwszTip);
    }

    /// <summary>
    /// Only three of the real IShellLibrary methods, so a library can be read here but not changed
    /// or saved.
    /// </summary>
    public interface IShellLibrary
    {
        void LoadLibraryFromItem(IShellItem psiLibrary, STGM grfMode);
        void GetDefaultSaveFolder(DefaultSaveFolderType dsft, Guid riid, out IShellItem ppv);
        void GetFolders(LibraryFolderFilter lff, Guid riid, out IntPtr ppv);
    }

    /// <summary>The int-constant call forms of IShellLibrary (a COM interface carries no overloads).</summary>
    public static class ShellLibraryIntOverloads
    {
        public static void LoadLibraryFromItem(this IShellLibrary library, IShellItem psiLibrary, int grfMode)
            => library.LoadLibraryFromItem(psiLibrary, (STGM)grfMode);
        public static void GetDefaultSaveFolder(this IShellLibrary library, int dsft, Guid riid, out IShellItem ppv)
            => library.GetDefaultSaveFolder((DefaultSaveFolderType)dsft, riid, out ppv);
        public static void GetFolders(this IShellLibrary library, int lff, Guid riid, out IntPtr ppv)
            => library.GetFolders((LibraryFolderFilter)lff, riid, out ppv);
    }

    public interface IFileOperationProgressSink
    {
        uint StartOperations();
        uint FinishOperations(uint hrResult);
        uint PreRenameItem(uint dwFlags, IShellItem psiItem, string pszNewName);
        uint PostRenameItem(uint dwFlags, IShellItem psiItem, string pszNewName, uint hrRename, IShellItem psiNewlyCreated);
        uint PreMoveItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, string pszNewName);
        uint PostMoveItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, string pszNewName, uint hrMove, IShellItem psiNewlyCreated);
        uint PreCopyItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, string pszNewName);
        uint PostCopyItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, string pszNewName, uint hrCopy, IShellItem psiNewlyCreated);
        uint PreDeleteItem(uint dwFlags, IShellItem psiItem);
        uint PostDeleteItem(uint dwFlags, IShellItem psiItem, uint hrDelete, IShellItem psiNewlyCreated);
        uint PreNewItem(uint dwFlags, IShellItem psiDestinationFolder, string pszNewName);
        uint PostNewItem(uint dwFlags, IShellItem psiDestinationFolder, string pszNewName, string pszTemplateName, uint dwFileAttributes, uint hrNew, IShellItem psiNewItem);
        uint UpdateProgress(uint iWorkTotal, uint iWorkSoFar);
        uint ResetTimer();
        uint PauseTimer();
        uint ResumeTimer();
    }

    public interface IOperationsProgressDialog
    {
        void StartProgressDialog(IntPtr hwndOwner, PROGDLG flags);
        void StopProgressDialog();
        void SetOperation(SPACTION action);
        void SetMode(PDMODE mode);
        void UpdateProgress(ulong ullPointsCurrent, ulong ullPointsTotal, ulong ullSizeCurrent, ulong ullSizeTotal, ulong ullItemsCurrent, ulong ullItemsTotal);
        void UpdateLocations(IShellItem psiSource, IShellItem psiTarget, IShellItem psiItem);
        void ResetTimer();
        void PauseTimer();
        void ResumeTimer();
        void GetMilliseconds(out ulong pullElapsed, out ulong pullRemaining);
        void GetOperationStatus(out PDOPSTATUS popsStatus);
    }

    /// <summary>
    /// Only single-item forms; the real IFileOperation also has RenameItems, MoveItems, CopyItems,
    /// DeleteItems and the property calls.
    /// </summary>
    public interface IFileOperation
    {
        void Advise(IFileOperationProgressSink pfops, out uint pdwCookie);
        void Unadvise(uint dwCookie);
        void SetOperationFlags(FileOperationFlag dwOperationFlags);
        void SetProgressDialog(IOperationsProgressDialog popd);
        void SetOwnerWindow(IntPtr hwndOwner);
        void RenameItem(IShellItem psiItem, string pszNewName, IFileOperationProgressSink pfopsItem);
        uint MoveItem(IShellItem psiItem, IShellItem psiDestinationFolder, string pszNewName, IFileOperationProgressSink pfopsItem);
        void CopyItem(IShellItem psiItem, IShellItem psiDestinationFolder, string pszCopyName, IFileOperationProgressSink pfopsItem);
        uint DeleteItem(IShellItem psiItem, IFileOperationProgressSink pfopsItem);
        uint NewItem(IShellItem psiDestinationFolder, uint dwFileAttributes, string pszName, string pszTemplateName, IFileOperationProgressSink pfopsItem);
        uint PerformOperations();
        void GetAnyOperationsAborted(out bool pfAnyOperationsAborted);
    }

    /// <summary>
    /// Empty here; the real ICondition has methods for walking the condition tree.
    /// </summary>
    public interface ICondition { }
    public interface IEntity { }

    public interface IQuerySolution
    {
        uint GetQuery(out ICondition ppQueryNode, out IEntity ppMainType);
    }

    public interface IQueryParser
    {
        uint Parse(string pszInputString, object pCustomProperties, out IQuerySolution ppSolution);
        uint SetMultiOption(STRUCTURED_QUERY_MULTIOPTION option, string pszOptionKey, ref PropVariant pOptionValue);
    }

    public interface IQueryParserManager
    {
        uint CreateLoadedParser(string pszCatalog, ushort langidForKeywords, ref Guid riid, out IQueryParser ppQueryParser);
        uint InitializeOptions(bool fUnderstandNQS, bool fAutoWildCard, IQueryParser pQueryParser);
    }

    /// <summary>
    /// Only three of the real factory's methods; display name, view and column settings and
    /// GetIDList are absent.
    /// </summary>
    public interface ISearchFolderItemFactory
    {
        uint SetScope(IShellItemArray psiaScope);
        uint SetCondition(ICondition pCondition);
        uint GetShellItem(ref Guid riid, out IShellItem ppv);
    }

    /// <summary>
    /// Only the type tag and one pointer-sized value; the real PROPVARIANT also has three reserved
    /// words and a wider union.
    /// </summary>
    public struct PropVariant
    {
        public ushort variantType;
        public IntPtr pointerValue;
    }

    public struct PropertyKey
    {
        public Guid fmtid;
        public uint pid;
        public PropertyKey(Guid fmtid, uint pid) { this.fmtid = fmtid; this.pid = pid; }
        static readonly Guid StorageFormat = new Guid("B725F130-47EF-101A-A5F1-02608C9EEBAC");
        public static readonly PropertyKey Size = new PropertyKey(StorageFormat, 12);
        public static readonly PropertyKey DateModified = new PropertyKey(StorageFormat, 14);
        public static readonly PropertyKey DateCreated = new PropertyKey(StorageFormat, 15);
    }

    public class PropertyOption
    {
        public PropertyOption(string propertyName, string semanticType) { PropertyName = propertyName; SemanticType = semanticType; }
        public string PropertyName { get; }
        public string SemanticType { get; }
    }

    public static class BHID
    {
        public static readonly Guid SFObject = new Guid("3981e224-f559-11d3-8e3a-00c04f6837d5");
        public static readonly Guid BHID_SFObject = SFObject;
        public static readonly Guid SFUIObject = new Guid("3981e225-f559-11d3-8e3a-00c04f6837d5");
        public static readonly Guid LinkTargetItem = new Guid("3981e228-f559-11d3-8e3a-00c04f6837d5");
        public static readonly Guid EnumItems = new Guid("94f60519-2850-4924-aa5a-d15e84868039");
    }

    public static class KnownFolderID
    {
        public static readonly Guid ComputerFolder = new Guid("0AC0837C-BBF8-452A-850D-79D08E667CA7");
        public static readonly Guid NetworkFolder = new Guid("D20BEEC4-5CA8-4905-AE3B-BF251EA09B53");
        public static readonly Guid Libraries = new Guid("1B3EA5DC-B587-4786-B4EF-BD1DC332AEAE");
        public static readonly Guid HomeGroup = new Guid("52528A6B-B9E3-4ADD-B60D-588C2DBA842D");
    }

    public static class EDPAPIHelper
    {
        /// <summary>No enterprise data protection here: every path belongs to no enterprise.</summary>
        public static void GetEnterpriseIdByPath(string path, System.Text.StringBuilder enterpriseId, int capacity) => enterpriseId.Length = 0;
    }

    [Flags] public enum SFGAO : uint
    {
        CAN_COPY = 0x1, SFGAO_CANCOPY = 0x1, SFGAO_CANMOVE = 0x2, SFGAO_CANRENAME = 0x10, SFGAO_CANDELETE = 0x20,
        SFGAO_SYSTEM = 0x1000, SFGAO_LINK = 0x10000, LINK = 0x10000, SFGAO_READONLY = 0x40000, READONLY = 0x40000,
        SFGAO_HIDDEN = 0x80000, HIDDEN = 0x80000, SFGAO_STREAM = 0x400000, STREAM = 0x400000,
        SFGAO_REMOVABLE = 0x2000000, SFGAO_FILESYSANCESTOR = 0x10000000, FILESYSANCESTOR = 0x10000000,
        SFGAO_FOLDER = 0x20000000, FOLDER = 0x20000000, SFGAO_FILESYSTEM = 0x40000000, FILESYSTEM = 0x40000000,
    }

    public enum SIGDN : uint
    {
        SIGDN_NORMALDISPLAY = 0x0, SIGDN_PARENTRELATIVEPARSING = 0x80018001, SIGDN_DESKTOPABSOLUTEPARSING = 0x80028000,
        SIGDN_PARENTRELATIVEFORADDRESSBAR = 0x8007C001, SIGDN_FILESYSPATH = 0x80058000, FILESYSPATH = 0x80058000,
    }

    [Flags] public enum SICHINTF : uint { SICHINT_CANONICAL = 0x10000000, SICHINT_TEST_FILESYSPATH_IF_NOT_EQUAL = 0x20000000 }

    public enum COPY_ENGINE_ERROR : uint
    {
        COPYENGINE_S_NOT_HANDLED = 0x270003, COPYENGINE_S_USER_IGNORED = 0x270005, COPYENGINE_S_MERGE = 0x270006,
        COPYENGINE_S_DONT_PROCESS_CHILDREN = 0x270008, COPYENGINE_S_PENDING = 0x27000B,
        COPYENGINE_E_USER_CANCELLED = 0x80270000, COPYENGINE_E_ACCESS_DENIED_DEST = 0x80270022,
    }

    [Flags] public enum FileOperationFlag : uint
    {
        NONE = 0x0, FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_NOCONFIRMMKDIR = 0x200,
        FOF_NOERRORUI = 0x400, FOF_WANTNUKEWARNING = 0x4000,
    }

    [Flags] public enum FILE_ATTRIBUTE_FLAGS : uint { FILE_ATTRIBUTE_DIRECTORY = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80 }
    [Flags] public enum KNOWN_FOLDER_FLAG : uint { KF_FLAG_DEFAULT = 0x0, DEFAULT = 0x0 }
    public enum QITIPF { QITIPF_USESLOWTIP = 0x8 }
    [Flags] public enum PDMODE : uint { PDM_DEFAULT = 0x0, PDM_RUN = 0x1, PDM_PAUSED = 0x20 }
    public enum PDOPSTATUS { PDOPS_RUNNING = 0x1, PDOPS_STOPPED = 0x4 }
    [Flags] public enum PROGDLG : uint { PROGDLG_NORMAL = 0x0 }
    public enum SPACTION { SPACTION_NONE = 0, SPACTION_MOVING, SPACTION_COPYING, SPACTION_RECYCLING, SPACTION_APPLYINGATTRIBS, SPACTION_DOWNLOADING, SPACTION_SEARCHING_INTERNET, SPACTION_CALCULATING, SPACTION_UPLOADING, SPACTION_SEARCHING_FILES, SPACTION_DELETING, SPACTION_RENAMING, SPACTION_FORMATTING, SPACTION_COPY_MOVING }
    [Flags] public enum SHCONTF : uint { SHCONTF_FOLDERS = 0x20, SHCONTF_NONFOLDERS = 0x40, SHCONTF_INCLUDEHIDDEN = 0x80, SHCONTF_NAVIGATION_ENUM = 0x1000 }
    [Flags] public enum STGM : uint { READ = 0x0, READWRITE = 0x2, SHARE_DENY_NONE = 0x40 }
    public enum DefaultSaveFolderType { DSFT_DETECT = 0x1 }
    public enum LibraryFolderFilter { LFF_FORCEFILESYSTEM = 0x1 }
    public enum STRUCTURED_QUERY_MULTIOPTION { SQMO_DEFAULT_PROPERTY = 0x1 }
}

namespace ShellAPI
{
    /// <summary>The shell's icons and thumbnails of an item (the image comes back as a bitmap here).</summary>
    public interface IShellItemImageFactory
    {
        uint GetImage(System.Drawing.Size size, SIIGBF flags, out System.Drawing.Bitmap image);
    }

    [Flags] public enum SIIGBF { SIIGBF_RESIZETOFIT = 0x0, SIIGBF_ICONONLY = 0x4, SIIGBF_THUMBNAILONLY = 0x8 }
}
