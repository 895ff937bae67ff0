/*
 * Abstract top-level library folder whose Id is the bare _path, without the '<' and shell id
 * suffix that files and sub-folders add, and whose PhysicalPath is empty.
 */
namespace CloudStorageService.Local
{
    abstract class RootLibraryTypeFolder : LibraryTypeFolderBase
    {
        public RootLibraryTypeFolder(ShellAPI.IShellItem item, LibraryTypeFolderBase parent, LocalService service) : base(item, parent, service)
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
    }
}
