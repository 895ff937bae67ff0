using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using ShellAPI;

namespace CloudStoragePicker
{
	/// <summary>The images that the picker's entries have loaded, in the order they came.</summary>
	public class IconImages
	{
		readonly List<Image> _images = new List<Image>();

		public int Add(Image image)
		{
			lock (_images)
			{
				_images.Add(image);
				return _images.Count - 1;
			}
		}

		public Image this[int index] { get { lock (_images) return _images[index]; } }

		public int Count { get { lock (_images) return _images.Count; } }
	}

	/// <summary>What folder and file entries share: their picker, parent and images; icon and thumbnail come
	/// from the entry's shell item.</summary>
	public abstract class PickerEntryImages
	{
		protected const int IconSize = 16, ThumbnailSize = 96;

		protected string _serviceName;
		protected Picker _picker;
		protected IPickerFolder _parent;
		protected IconImages _iconImages;

		protected PickerEntryImages(string serviceName, Picker picker, IPickerFolder parent, IconImages iconImages)
		{
			_serviceName = serviceName;
			_picker = picker;
			_parent = parent;
			_iconImages = iconImages;
		}

		public Image Icon { get; private set; }
		public Image Thumbnail { get; private set; }
		public int IconIndex { get; private set; } = -1;

		protected void LoadShellItemIcon(IShellItem shellItem)
		{
			if (shellItem is IShellItemImageFactory factory && factory.GetImage(new Size(IconSize, IconSize), SIIGBF.SIIGBF_ICONONLY, out Bitmap icon) == NativeMethods.S_OK)
			{
				Icon = icon;
				IconIndex = _iconImages != null ? _iconImages.Add(icon) : -1;
			}
		}

		protected void LoadShellItemThumbnail(IShellItem shellItem)
		{
			if (shellItem is IShellItemImageFactory factory && factory.GetImage(new Size(ThumbnailSize, ThumbnailSize), SIIGBF.SIIGBF_THUMBNAILONLY, out Bitmap thumbnail) == NativeMethods.S_OK)
				Thumbnail = thumbnail;
		}

		/// <summary>The name the shell shows for the entry's item (a drive shows "C:\"), else the entry's name.</summary>
		protected static string ShellDisplayName(ICloudEntry entry)
		{
			if ((entry as ILocalItem)?.ShellItem is IShellItem item && item.GetDisplayName(SIGDN.SIGDN_NORMALDISPLAY, out string name) == NativeMethods.S_OK)
				return name;
			return entry.Name;
		}
	}

	public abstract class BasePickerFolder : PickerEntryImages, IPickerFolder
	{
		protected ICloudFolder _entry;
		protected List<IPickerFolder> _childFolders = new List<IPickerFolder>();
		protected IPickerEntry[] _childEntries;
		protected bool _childEntriesFullLoaded;

		protected BasePickerFolder(string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, IconImages iconImages)
			: base(serviceName, picker, parent, iconImages)
		{
			_entry = entry;
		}

		public ICloudFolder Entry { get { return _entry; } }
		public virtual string Name { get { return _entry.Name; } }
		public virtual string DisplayName { get { return ShellDisplayName(_entry); } }
		public virtual IPickerFolder Parent { get { return _parent; } }
		public virtual SortGroup SortGroup { get { return SortGroup.Default; } }
		public virtual string SortName { get { return Name; } }
		/// <summary>The path that a typed location resolves: the entry's id.</summary>
		public virtual string ParseName { get { return _entry.Id; } }
		public virtual string FullPath { get { return (_entry as ILocalItem)?.PhysicalPath ?? _entry.Id; } }
		public virtual bool SupportMove { get { return (_entry.Capability & EntryCapability.Move) != 0; } }
		public virtual bool CanbeSelected { get { return true; } }
		public virtual bool HasQuota { get { return false; } }
		public virtual bool QuotaAvaliable { get { return false; } }
		public virtual long QuotaFree { get { return 0; } }
		public virtual long QuotaUsed { get { return 0; } }
		public virtual long? QuotaTotal { get { return null; } }

		/// <summary>A folder without a quota has nothing to read.</summary>
		public virtual Task GetQuota()
		{
			return Task.Factory.StartNew(() => { });
		}

		/// <summary>The child folders once the folder has been listed, else null.</summary>
		protected IPickerFolder[] FolderChildren
		{
			get { lock (_childFolders) return _childEntriesFullLoaded ? _childFolders.ToArray() : null; }
		}

		/// <summary>The children of the last full listing, else null.</summary>
		public IPickerEntry[] Children { get { return _childEntriesFullLoaded ? _childEntries : null; } }

		public abstract Task LoadIcon(CancellationToken cancellationToken = default(CancellationToken));

		public Task Load()
		{
			return _entry.Load();
		}

		/// <summary>Loads the entry when needed, then lists it (handing batches to the action where the folder
		/// lists in batches).</summary>
		public virtual Task<IPickerEntry[]> List(IntPtr owner, Action<IPickerEntry[], TaskCompletionSource<IPickerEntry[]>, CancellationToken> enumPickerEntryVirtualizationAction = null, CancellationToken cancellationToken = default(CancellationToken), bool refresh = false)
		{
			return Task<IPickerEntry[]>.Factory.StartNewTCS(tcs =>
			{
				if (_entry.Loaded && !refresh)
					ListLoadedFolderVirtualization(tcs, enumPickerEntryVirtualizationAction, cancellationToken);
				else
					Load().ContinueWithTCS(tcs, () => ListLoadedFolderVirtualization(tcs, enumPickerEntryVirtualizationAction, cancellationToken));
			});
		}

		protected virtual void ListLoadedFolderVirtualization(TaskCompletionSource<IPickerEntry[]> tcs, Action<IPickerEntry[], TaskCompletionSource<IPickerEntry[]>, CancellationToken> enumPickerEntryVirtualizationAction, CancellationToken cancellationToken)
		{
			_entry.List(cancellationToken).ContinueWithTCS(tcs, cloudEntries => CreateChildEntries(tcs, cloudEntries));
		}

		/// <summary>Child folders whose name is the given one, ignoring case.</summary>
		public virtual IPickerFolder[] ParseChildFoldersWithName(string name)
		{
			lock (_childFolders)
				return _childFolders.Where(f => string.Equals(f.Name, name, StringComparison.InvariantCultureIgnoreCase)).ToArray();
		}

		public IPickerFolder CreateChildPickerFolder(ICloudFolder cloudFolder)
		{
			return _picker.CreatePickerFolder(cloudFolder, this, _iconImages);
		}

		public IPickerEntry CreateChildPickerFile(ICloudFile cloudFile)
		{
			return _picker.CreatePickerFile(cloudFile, this, _iconImages);
		}

		/// <summary>An entry of the same kind as this one over another folder (after a rename or move).</summary>
		protected abstract IPickerEntry CreateNewEntry(ICloudFolder cloudEntry);

		protected void AddChild(IPickerFolder child)
		{
			lock (_childFolders)
				_childFolders.Add(child);
		}

		IPickerEntry[] CreatePickerEntries(ICloudEntry[] cloudEntries)
		{
			var entries = new List<IPickerEntry>();
			foreach (ICloudEntry cloudEntry in cloudEntries)
			{
				if (cloudEntry is ICloudFolder folder)
					entries.Add(CreateChildPickerFolder(folder));
				else if (cloudEntry is ICloudFile file)
					entries.Add(CreateChildPickerFile(file));
			}
			return entries.ToArray();
		}

		/// <summary>Makes the picker entries of a full listing, keeps them as the children and completes tcs
		/// with them.</summary>
		protected void CreateChildEntries(TaskCompletionSource<IPickerEntry[]> tcs, ICloudEntry[] cloudEntries)
		{
			IPickerEntry[] entries = CreatePickerEntries(cloudEntries);
			lock (_childFolders)
			{
				_childFolders = entries.OfType<IPickerFolder>().ToList();
				_childEntries = entries;
				_childEntriesFullLoaded = true;
			}
			tcs.TrySetResult(entries);
		}

		/// <summary>Makes the picker entries of one batch of a listing and adds its folders to the children.</summary>
		protected Task<IPickerEntry[]> EnumVirtualization(ICloudEntry[] cloudEntries, CancellationToken cancellationToken, bool refresh = false, Action<IPickerEntry[], TaskCompletionSource<IPickerEntry[]>, CancellationToken> enumPickerEntryVirtualizationAction = null)
		{
			return Task<IPickerEntry[]>.Factory.StartNewTCS(tcs =>
			{
				cancellationToken.ThrowIfCancellationRequested();
				IPickerEntry[] entries = CreatePickerEntries(cloudEntries);
				foreach (IPickerFolder folder in entries.OfType<IPickerFolder>())
					AddChild(folder);
				if (enumPickerEntryVirtualizationAction != null)
					enumPickerEntryVirtualizationAction(entries, tcs, cancellationToken);
				else
					tcs.TrySetResult(entries);
			});
		}
	}

	public abstract class BaseRootPickerFolder : BasePickerFolder
	{
		protected ICloudService _service;

		protected BaseRootPickerFolder(ICloudService service, string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, IconImages iconImages)
			: base(serviceName, picker, entry, parent, iconImages)
		{
			_service = service;
		}

		public abstract DefaultExpandStatus DefaultExpandStatus { get; }

		public virtual DisplayChildType DisplayChildType { get { return DisplayChildType.FoldersOnly; } }

		/// <summary>The names under which a typed path starts at this root.</summary>
		public abstract string[] ParserRootFoldersNames { get; }

		public abstract IPickerFolder GetParseRootFolder(string folderName);
	}

	public abstract class BasePickerFile : PickerEntryImages, IPickerEntry
	{
		protected ICloudFile _entry;

		protected BasePickerFile(string serviceName, Picker picker, ICloudFile entry, IPickerFolder parent, IconImages iconImages)
			: base(serviceName, picker, parent, iconImages)
		{
			_entry = entry;
		}

		public ICloudFile Entry { get { return _entry; } }
		public string Name { get { return _entry.Name; } }
		public string DisplayName { get { return ShellDisplayName(_entry); } }
		public IPickerFolder Parent { get { return _parent; } }
		public string FullPath { get { return (_entry as ILocalItem)?.PhysicalPath ?? _entry.Id; } }
		public DisplayInfo DisplayInfo { get { return GenerateDisplayInfo(); } }

		public abstract Task LoadIcon(CancellationToken cancellationToken = default(CancellationToken));

		public abstract Task<DateTime?> LoadDateTaken(CancellationToken cancellationToken = default(CancellationToken));

		/// <summary>An entry of the same kind as this one over another file (after a rename or move).</summary>
		protected abstract IPickerEntry CreateNewEntry(ICloudFile cloudEntry);

		/// <summary>Links carry the shortcut overlay.</summary>
		protected virtual DisplayInfo GenerateDisplayInfo()
		{
			return new DisplayInfo { displayName = DisplayName, overlayIndex = _entry is ILinkFile ? DisplayInfo.LinkOverlay : 0 };
		}
	}
}
