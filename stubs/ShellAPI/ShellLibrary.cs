// Stand-in for the shell's library object (CLSID_ShellLibrary) over the machine folder's .library-ms files.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ShellAPI
{
    public class ShellLibrary : IShellLibrary
    {
        List<ShellItem> _folders = new List<ShellItem>();

        public void LoadLibraryFromItem(IShellItem psiLibrary, STGM grfMode)
        {
            var item = psiLibrary as ShellItem;
            if (item == null || item.ItemKind != ShellItem.Kind.Library)
                throw new ArgumentException("not a library", nameof(psiLibrary));
            _folders = item.LibraryFolders();
        }

        /// <summary>The first folder of the library, or null when it has none.</summary>
        public void GetDefaultSaveFolder(DefaultSaveFolderType dsft, Guid riid, out IShellItem ppv)
        {
            ppv = _folders.FirstOrDefault();
        }

        public void GetFolders(LibraryFolderFilter lff, Guid riid, out IntPtr ppv)
        {
            var folders = lff == LibraryFolderFilter.LFF_FORCEFILESYSTEM ? _folders.Where(f => f.IsFileSystem) : _folders;
            ppv = ObjectPointers.Get(new ShellItemArray(folders.Cast<IShellItem>().ToList()));
        }
    }

    /// <summary>Stand-in for the hook that lets a search scope be set: the stand-in's search folder needs none.</summary>
    public sealed class SRCHScopeHook : IDisposable
    {
        public void Dispose() { }
    }
}
