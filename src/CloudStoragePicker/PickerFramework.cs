using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using Microsoft.Win32;

namespace CloudStoragePicker
{
	public enum PickerType
	{
		Computer = 0,
		Favorite = 1,
		HomeGroup = 2,
		Library = 3,
		Network = 4,
	}

	/// <summary>Order of entries in the tree: groups first, then sort names.</summary>
	public enum SortGroup
	{
		Default = 0,
		File = 1,
		Folder = 2,
		Drive = 3,
	}

	public enum DefaultExpandStatus
	{
		None = 0,
		Collapsed = 1,
		Expanded = 2,
	}

	/// <summary>Which children a root shows in the tree.</summary>
	public enum DisplayChildType
	{
		FoldersOnly = 0,
		FoldersAndFiles = 1,
	}

	/// <summary>How an entry is drawn: its name and the overlay on its icon (1: shortcut arrow).</summary>
	public struct DisplayInfo
	{
		public const int LinkOverlay = 1;
		public string displayName;
		public int overlayIndex;
	}

	/// <summary>
	/// Makes the pickers of one kind. The host creates the creator and asks it for a picker.
	/// </summary>
	public abstract class PickerCreator
	{
		protected RegistryKey _authRootKey;
		protected int _id;
		protected string _name;
		protected int _maxIdLength;
		protected ulong _caps;
		protected string _shortDesc;
		protected string _longDesc;
		protected Icon _icon;

		protected PickerCreator(RegistryKey authRootKey, int id, string name, int maxIdLength, ulong caps, string shortDesc, string longDesc, Icon icon)
		{
			_authRootKey = authRootKey;
			_id = id;
			_name = name;
			_maxIdLength = maxIdLength;
			_caps = caps;
			_shortDesc = shortDesc;
			_longDesc = longDesc;
			_icon = icon;
		}

		public abstract bool SupportMultiAccount { get; }

		public abstract PickerType PickerType { get; }

		protected abstract Picker Create(RegistryKey regKey);

		/// <summary>A picker for the creator's one account, whose settings live under the auth root key.</summary>
		public Picker CreatePicker()
		{
			return Create(_authRootKey);
		}
	}

	/// <summary>
	/// One storage place in the picker's tree: builds its service, its root folder and its entries.
	/// </summary>
	public abstract class Picker
	{
		protected ICloudService _service;

		protected Picker(int id, string name, int maxIdLength, ulong caps, PickerType pickerType, string shortDesc, string longDesc, Icon icon, RegistryKey regKey)
		{
			PickerCreatorId = id;
			Name = name;
			MaxIdLength = maxIdLength;
			Caps = caps;
			PickerType = pickerType;
			ShortDesc = shortDesc;
			LongDesc = longDesc;
			Icon = icon;
			RegKey = regKey;
		}

		public int PickerCreatorId { get; }
		public string Name { get; }
		public int MaxIdLength { get; }
		public ulong Caps { get; }
		public PickerType PickerType { get; }
		public string ShortDesc { get; }
		public string LongDesc { get; }
		public Icon Icon { get; }
		public RegistryKey RegKey { get; }
		public ICloudService Service { get { return _service; } }

		public abstract string PickerAuthId { get; }

		protected abstract ICloudService CreateService(IAuthHandler handler);

		public abstract BaseRootPickerFolder CreateRootFolder(ICloudFolder cloudFolder, IPickerFolder parent, string sortIndex, IconImages iconImages, bool forcedExpanded);

		public abstract BasePickerFolder CreatePickerFolder(ICloudFolder cloudFolder, IPickerFolder parent, IconImages iconImages);

		public abstract BasePickerFile CreatePickerFile(ICloudFile cloudFile, IPickerFolder parent, IconImages iconImages);

		/// <summary>Builds the service, signs in and opens the service's root as the picker's root folder.</summary>
		public Task<BaseRootPickerFolder> OpenRootFolder(IAuthHandler handler, IconImages iconImages, string sortIndex, bool forcedExpanded = false)
		{
			_service = CreateService(handler);
			return Task<BaseRootPickerFolder>.Factory.StartNewTCS(tcs =>
				_service.Login().ContinueWithTCS(tcs, () =>
					_service.GetKnownFolder(KnownFolderKey.AllFolder).ContinueWithTCS(tcs, root =>
					{
						if (root == null)
							throw new CloudFileNotFoundException(Name);
						tcs.SetResult(CreateRootFolder(root, null, sortIndex, iconImages, forcedExpanded));
					})));
		}
	}

	public interface IPickerEntry
	{
		string Name { get; }
		string DisplayName { get; }
		string FullPath { get; }
		IPickerFolder Parent { get; }
		Task LoadIcon(CancellationToken cancellationToken = default(CancellationToken));
	}

	public interface IPickerFolder : IPickerEntry
	{
		string ParseName { get; }
		Task<IPickerEntry[]> List(IntPtr owner, Action<IPickerEntry[], TaskCompletionSource<IPickerEntry[]>, CancellationToken> enumPickerEntryVirtualizationAction = null, CancellationToken cancellationToken = default(CancellationToken), bool refresh = false);
	}

	/// <summary>A root of the network tree that also opens UNC shares.</summary>
	public interface INetworkParserRootFolderCluster
	{
		Task<IPickerFolder> GetUncShareParseRootFolder(IntPtr owner, string uncSharePath);
	}
}
