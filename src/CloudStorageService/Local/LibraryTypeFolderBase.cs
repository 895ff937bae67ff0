/*
 * Common base for library-type folders, holding the _path that derived constructors assign and
 * that children read through Path to build their own; this constructor leaves it unset.
 */
using ShellAPI;
using System.IO;

namespace CloudStorageService.Local
{
    abstract class LibraryTypeFolderBase : LocalFolder
    {
        protected string _path;

        /// <summary>
        /// 库的物理路径，如果是子文件夹使用库的完整物理路径
        /// </summary>
        public string Path
        {
            get
            {
                return _path;
            }
        }

        protected LibraryTypeFolderBase(IShellItem item, LibraryTypeFolderBase parent, LocalService service) : base(item, parent, service)
        {

        }
    }
}
