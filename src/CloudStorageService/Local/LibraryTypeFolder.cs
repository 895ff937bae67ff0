/*
 * Library sub-folders build their paths the same way as files: _path is the parent's Path plus a
 * backslash and Name, or a given path, and Id appends '<' and the shell id.
 */
using ShellAPI;
using System.IO;

namespace CloudStorageService.Local
{
    abstract class LibraryTypeFolder : LibraryTypeFolderBase
    {
        public override string Id { get { return _path + "<" + _id; } }

        public LibraryTypeFolder(IShellItem item, LibraryTypeFolderBase parent, LocalService service) : base(item, parent, service)
        {
            _path = parent.Path + @"\" + Name;
        }

        public LibraryTypeFolder(IShellItem item, LocalService service, string path) : base(item, null, service)
        {
            _path = path;
        }
    }
}
