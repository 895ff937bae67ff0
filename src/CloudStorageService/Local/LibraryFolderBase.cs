/*
 * Abstract base for library folders that hands its arguments to LocalFolder and exposes Path,
 * which stays null until a subclass sets _path.
 */
using System.IO;
using ShellAPI;
using System.Windows;
using System.Drawing.Imaging;

namespace CloudStorageService.Local
{
	abstract class LibraryFolderBase : LocalFolder
	{
		protected string _path;
		public string Path { get { return _path; } }
		protected LibraryFolderBase(IShellItem item, LibraryFolderBase parent, LibraryService service)
			: base(item, parent, service)
		{
		}
	}
}
