/*
 * Presents a fixed shell virtual folder as a read-only, parentless ICloudFolder owned by a
 * FavoritesService. Its display name and its created and modified times are read once in the
 * constructor. List resolves the folder again on each call, enumerates its children on a dedicated
 * STA thread and turns their reference paths into entries through the service. Every operation
 * that would change the folder throws NotSupportedException, and Load completes at once because
 * there is nothing to load.
 */
using CloudStorageService.Extension;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.Local
{
    internal class RecentPlacesFolder : ICloudFolder
    {
        // virtual path for shell
        internal const string RecentPlaces = "::{22877a6d-37a1-461a-91b0-dbda5aaebc99}";
        // parent service (Favorite root folder)
        private FavoritesService _service;
        // basic names
        private string _name;
        // basic times
        private DateTime _createdDate;
        private DateTime _updatedDate;

        public RecentPlacesFolder(FavoritesService service)
        {
            _service = service;
            ShellAPI.IShellItem folder = GetRecentFolderItem();

            // basic names
            _name = LocalAPI.GetShellItemDisplayName(folder);

            // basic times
            ShellAPI.IShellItem2 item2 = (ShellAPI.IShellItem2)folder;
            // Both times come from the folder's DateCreated and DateModified properties through
            // IShellItem2; the COM cast above throws InvalidCastException if the item lacks that
            // interface.
            _createdDate = LocalAPI.GetFileTime(item2, ShellAPI.PropertyKey.DateCreated);
            _updatedDate = LocalAPI.GetFileTime(item2, ShellAPI.PropertyKey.DateModified);
        }

        /// <summary>
        /// Runs as an STA task, but the enumeration itself happens on a new STA thread that the
        /// task starts and joins, so the task waits for it. Only path strings leave that thread,
        /// and the task then builds its own shell items from them.
        /// </summary>
        public Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<ICloudEntry[]>.Factory.StartNewTaskInSTA(() =>
            {
                // enum subfolder, create ICloudEntry, and return
                List<string> childList = new List<string>();
                Thread thread = new Thread(()=>
                {
                    object comFolder;
                    GetRecentFolderItem().BindToHandler(null, ShellAPI.BHID.EnumItems, typeof(ShellAPI.IEnumShellItems).GUID, out comFolder);
                    ShellAPI.IEnumShellItems itemList = comFolder as ShellAPI.IEnumShellItems;
                    uint numOfItem;
                    ShellAPI.IShellItem item;
                    // Items are fetched one at a time; the loop stops on any non-zero HRESULT or
                    // when a call returns anything other than exactly one item.
                    while (itemList.Next(1, out item, out numOfItem) == 0 && numOfItem == 1)
                    {
                        string path = LocalAPI.GetShellItemRefPath(item);
                        childList.Add(path);
                    }
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();
                var entryList = new List<ICloudEntry>();
                foreach (var entryID in childList)
                {
                    ShellAPI.IShellItem subItem = LocalAPI.CreateItemWithParsingName(entryID);
                    // Each path is parsed again and handed to the service's CreateFile with this
                    // folder as parent, whatever kind of item it names.
                    entryList.Add(_service.CreateFile(subItem, this));
                }
                return entryList.ToArray();
            });
        }

        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotSupportedException();
        }

        public string Id
        {
            // The constant virtual path also serves as the id.
            get { return RecentPlaces; }
        }

        public bool Loaded
        {
            // Won't need parent, always considered loaded
            get { return true; }
        }

        public string Name
        {
            get { return _name; }
        }

        public ICloudFolder Parent
        {
            // No parent: this folder sits at the top of its own tree, as Loaded's comment relies
            // on.
            get { return null; }
        }

        public DateTime CreateDate
        {
            get { return _createdDate; }
        }

        public DateTime ModifiedDate
        {
            get { return _updatedDate; }
        }

        public EntryCapability Capability
        {
            // None, in line with every mutating member throwing NotSupportedException.
            get { return EntryCapability.None; }
        }

        public Task Load()
        {
            return Task.Factory.CompletedTask();
        }

        public Task<ICloudEntry> Rename(string name)
        {
            throw new NotSupportedException();
        }

        public Task<ICloudEntry> Move(ICloudFolder folder)
        {
            throw new NotSupportedException();
        }

        public Task<ICloudEntry> Move(ICloudFolder folder, string name)
        {
            throw new NotSupportedException();
        }

        public Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotSupportedException();
        }

        public Task MoveToRecycleBin(IntPtr owner, CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotSupportedException();
        }

        public Task<ICloudEntry> Restore()
        {
            throw new NotSupportedException();
        }

        public Task<Uri> GetSharedLink()
        {
            throw new NotSupportedException();
        }

        public Task TrashDelete(CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotSupportedException();
        }

        private ShellAPI.IShellItem GetRecentFolderItem()
        {
            // Builds a new shell item on every call by prefixing the shell: scheme to the virtual
            // path. List calls it inside its worker thread instead of reusing an item from another
            // thread.
            return LocalAPI.CreateItemWithParsingName("shell:" + RecentPlaces);
        }

        public Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            throw new NotSupportedException();
        }

        public Task<ICloudEntry> Copy(ICloudFolder folder, string name)
        {
            throw new NotSupportedException();
        }
    }
}
