/*
 * A library folder under a root library that works through the shell library COM object. Its Id is
 * the bare _path, and ShellOpenPath exposes the raw shell id instead. Listing and creating are
 * refused when the library has no default save folder. The two helpers load the library from this
 * item, query it and release it. The public properties run those helpers on an STA thread and
 * block for the result.
 */
using ShellAPI;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace CloudStorageService.Local
{
    abstract class SubLibraryTypeFolder : LibraryTypeFolderBase, ISubLibrary
    {
        public SubLibraryTypeFolder(IShellItem item, RootLibraryTypeFolder parent, LocalService service) : base(item, parent, service)
        {

        }

        public override string Id
        {
            get
            {
                return _path;
            }
        }

        public override string PhysicalPath { get { return string.Empty; } }

        public string ShellOpenPath
        {
            get
            {
                return _id;
            }
        }

        protected override void CheckListOperation()
        {
            // Creation below runs the same null test but throws a different exception type, so
            // callers can tell a failed listing from a failed create.
            if (GetLibraryDefaultFolder() == null)
            {
                throw new CloudLibraryNotIncludeFolderException();
            }
        }

        protected override void CheckCreateOperation()
        {
            if (GetLibraryDefaultFolder() == null)
            {
                throw new CloudCreateFileNotSupportException();
            }
        }

        /// <summary>
        /// 方法执行在single-threaded apartment（STA）线程
        /// </summary>
        /// <returns></returns>
        protected virtual IShellItem GetLibraryDefaultFolder()
        {
            var library = (IShellLibrary)new ShellLibrary();

            library.LoadLibraryFromItem(_item, STGM.READWRITE);
            // The folder is requested as an IShellItem by passing that interface's GUID.
            library.GetDefaultSaveFolder(
                DefaultSaveFolderType.DSFT_DETECT,
                typeof(IShellItem).GUID,
                out IShellItem resultPath);

            // FinalReleaseComObject drops every runtime reference to the library at once, so the
            // local wrapper is unusable after this line and only resultPath leaves the method.
            Marshal.FinalReleaseComObject(library);

            return resultPath;
        }

        /// <summary>
        /// 方法执行在single-threaded apartment（STA）线程
        /// </summary>
        protected virtual IShellItemArray GetLibraryAllFolders()
        {
            var library = (IShellLibrary)new ShellLibrary();
            library.LoadLibraryFromItem(_item, STGM.READWRITE);
            // The array comes back as a raw interface pointer rather than a typed object, so it
            // must be wrapped and its reference balanced by hand.
            library.GetFolders(LibraryFolderFilter.LFF_FORCEFILESYSTEM,
                typeof(IShellItemArray).GUID,
                out System.IntPtr resultIntPtr);

            // The raw pointer is wrapped as a managed array, which holds its own reference.
            IShellItemArray resultPaths = (IShellItemArray)Marshal.GetObjectForIUnknown(resultIntPtr);
            // Releasing the reference that GetFolders handed out leaves the array alive through
            // the managed wrapper alone.
            Marshal.Release(resultIntPtr);

            Marshal.FinalReleaseComObject(library);

            return resultPaths;
        }

        /// <summary>
        /// 库的默认保存文件夹的路径
        /// </summary>
        public string DefaultFolderPath
        {
            get
            {
                // Result blocks the calling thread until the STA task has the path.
                var path = Task<string>.Factory.StartNewTaskInSTA(() =>
                {
                    var item = GetLibraryDefaultFolder();
                    if (item == null)
                        return null;
                    return LocalAPI.GetShellItemRefPath(item);
                }).Result;

                // A null path means no default save folder and becomes an exception, unlike
                // DefaultFolder, which returns null in that case.
                if (path == null)
                    throw new CloudLibraryNotIncludeFolderException();
                return path;
            }
        }

        /// <summary>
        /// 库的默认保存文件夹
        /// </summary>
        public ICloudFolder DefaultFolder
        {
            get
            {
                return Task<ICloudFolder>.Factory.StartNewTaskInSTA(() =>
                 {
                     var item = GetLibraryDefaultFolder();
                     if (item == null)
                         return null;
                     // The folder is created on the STA thread with this sub-library as its
                     // parent.
                     return Service.CreateFolder(item, this);
                 }).Result;
            }
        }

        /// <summary>
        /// 库的所有文件夹的路径
        /// </summary>
        public string[] GetAllFolderPath
        {
            get
            {
                var path = Task<string[]>.Factory.StartNewTaskInSTA(() =>
                {
                    var items = GetLibraryAllFolders();
                    if (items == null)
                        return null;
                    return LocalAPI.GetShellItemRefPaths(items);
                }).Result;
                // A null from either the helper or GetShellItemRefPaths becomes an exception, so
                // callers never receive a null array.
                if (path == null)
                    throw new CloudLibraryNotIncludeFolderException();
                return path;
            }
        }
    }
}
