/*
 * Shared base for local root folders that sort by an index given by the caller and resolve parse
 * roots by display name. ParserRootFoldersNames lists the root's own display name followed by its
 * children's, loading the children first if needed. GetParseRootFolder maps one of those names
 * back to the root itself or to a child folder.
 */
using System.Collections.Generic;
using CloudStorageService;
using ShellAPI;
using System.Threading;
using System.Threading.Tasks;
using CloudStoragePicker.V205;
namespace CloudStoragePicker.V205.PickerEntry
{
    abstract class LocalBaseRootPickerFolder : BaseRootPickerFolder
    {
        protected readonly string _sortIndex;
        public LocalBaseRootPickerFolder(ICloudService service, string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, string sortIndex, IconImages iconImages)
           : base(service, serviceName, picker, entry, parent, iconImages)
        {
            _sortIndex = sortIndex;
        }

        public override string SortName => _sortIndex;

        public override string ParseName => Name;
        public override string[] ParserRootFoldersNames
        {
            get
            {
                List<string> res = new List<string>{DisplayName};
                // The loop needs FolderChildren, so when it is null, List runs synchronously with
                // no owner window and its result is dropped. The listing is relied on to fill
                // FolderChildren.
                if (FolderChildren == null)
                {
                    var eles=List(System.IntPtr.Zero).Result;
                }
                for (int i = 0; i < FolderChildren.Length; i++)
                {
                    res.Add(FolderChildren[i].DisplayName);
                }
                return res.ToArray();
            }
        }
        public override IPickerFolder GetParseRootFolder(string folderName)
        {
            if (folderName.Equals(DisplayName,System.StringComparison.InvariantCultureIgnoreCase))
                return this;
            // Searches _childFolders with the same invariant, case-insensitive rule; null means
            // neither the root nor any child matched.
            foreach (var folder in _childFolders)
            {
                if (folderName.Equals(folder.DisplayName, System.StringComparison.InvariantCultureIgnoreCase))
                    return folder;
            }
            return null;
        }
        public override Task LoadIcon(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTaskInSTA(() =>
            {
                IShellItem shellItem = _entry.AsLocal().ShellItem;
                LoadShellItemIcon(shellItem);
                LoadShellItemThumbnail(shellItem);
            });
        }
    }
}
