/*
 * A library file whose Id joins a path and the shell id with '<'; the path is the parent's Path
 * plus a backslash and Name, or passed in when there is no parent.
 */
using ShellAPI;
using System.IO;

namespace CloudStorageService.Local
{
    abstract class LibraryTypeFile : LocalFile
    {
        private string _path;

        public LibraryTypeFile(IShellItem item, LibraryTypeFolderBase parent, LocalService service) : base(item, parent, service)
        {
            _path = parent.Path + @"\" + Name;
        }

        public LibraryTypeFile(IShellItem item, LocalService service, string path) : base(item, null, service)
        {
            _path = path;
        }

        public override string Id { get { return _path + "<" + _id; } }
    }
}
