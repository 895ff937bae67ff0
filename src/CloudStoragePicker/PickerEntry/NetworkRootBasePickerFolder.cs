/*
 * Root folders for the network and HomeGroup views. The shared base opens expanded and treats its
 * own name and entry id as parse roots. It resolves an unknown child name by asking the service
 * for the "\\"-prefixed UNC folder, and lists children batch by batch when its entry supports
 * virtualized listing. The two sealed roots differ in the class CreateNewEntry builds. The network
 * root also accepts "\\" as a parse root and can open a UNC share once the shell has prepared the
 * path.
 */
using CloudStoragePicker;
using CloudStorageService;
using System;
using System.Threading;
using System.Threading.Tasks;
using static CloudStorageService.LogExtension;
using ShellAPI;

namespace CloudStoragePicker.PickerEntry
{
	/// <summary>
	/// An abstract root picker folder class taking care the network directories showing in Explorer|Network or Explorer|HomeGroup
	/// It only shows the <see cref="BasePickerFolder.Name"/> and <see cref="CloudStorageService.ICloudEntry.Id"/> as its root container names
	/// <see cref="IPickerFolder.CreateChildPickerFolder(ICloudFolder)"/> and <see cref="IPickerFolder.EnumVirtualization(ICloudEntry[], CancellationToken, bool, Action{IPickerEntry[], TaskCompletionSource{IPickerEntry[]}, CancellationToken})"/> for <see cref="CloudStorageService.ICloudFolderVirtualizationList"/>
	/// Always defaultly expanded
	/// </summary>
	internal abstract class NetworkRootBasePickerFolder: LocalBaseRootPickerFolder
	{
		public NetworkRootBasePickerFolder(ICloudService service, string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, string sortIndex, IconImages iconImages):
			base(service, serviceName, picker, entry, parent, sortIndex, iconImages)
		{
		}

		/// <summary>
		/// Default is expanded
		/// </summary>
		public override DefaultExpandStatus DefaultExpandStatus
		{
			get
			{
				return DefaultExpandStatus.Expanded;
			}
		}

		public override string[] ParserRootFoldersNames
		{
			get
			{
				return new string[] { Name, Entry.Id };
			}
		}
         
		/// <summary>
		/// Every parse root name resolves to this same folder; folderName is not inspected.
		/// </summary>
		public override IPickerFolder GetParseRootFolder(string folderName)
		{
			return this;
		}

		public override IPickerFolder[] ParseChildFoldersWithName(string name)
		{
			// Known children are tried first, and the name is looked up as a UNC path only when
			// none match: name "server" is requested as "\\server". A found folder is added as a
			// child, so a later parse finds it through the base call. A miss returns the empty
			// array.
			IPickerFolder[] arr = base.ParseChildFoldersWithName(name);
			if (arr.Length == 0)
			{
				ICloudFolder folder = _service.GetFolderById(@"\\" + name, null);
				if (folder != null)
				{
					var newFolder = CreateChildPickerFolder(folder);
					AddChild(newFolder);
					return new IPickerFolder[] { newFolder };
				}
			}
			return arr;
		}
        protected override void ListLoadedFolderVirtualization(System.Threading.Tasks.TaskCompletionSource<IPickerEntry[]> tcs, Action<IPickerEntry[], TaskCompletionSource<IPickerEntry[]>, CancellationToken> enumPickerEntryVirtualizationAction, CancellationToken cancellationToken)
        {
			_childEntriesFullLoaded = false;
			if(enumPickerEntryVirtualizationAction != null && Entry is ICloudFolderVirtualizationList virtualizationList)
			{
				var enumTasks = new System.Collections.Generic.List<Task<IPickerEntry[]>>();

				// ListVirtualization calls this once per batch of cloud entries. Each batch gets
				// its own task, which turns the entries into picker entries with
				// EnumVirtualization and hands them, with that task's completion source, to the
				// caller's action. The task is collected so the final result can wait for every
				// batch.
				Action<ICloudEntry[]> enumCloudEntryVirtualizationAction = cloudEntries =>
				{
					var task = Task<IPickerEntry[]>.Factory.StartNewTCS(tcs1 =>
					{
						EnumVirtualization(cloudEntries, cancellationToken).ContinueWithTCS(tcs1,
							pickerEntries => enumPickerEntryVirtualizationAction(pickerEntries, tcs1, cancellationToken));
					});
					enumTasks.Add(task);
				};
				virtualizationList.ListVirtualization(enumCloudEntryVirtualizationAction, cancellationToken)
					.ContinueWithTCS(tcs, () =>
					{
						// tcs completes only after every batch task finishes, with the entries of
						// all batches; the per-batch counts are logged.
						if (enumTasks.Count > 0)
						{
							Task.Factory.ContinueWhenAllTCSTask(enumTasks.ToArray(), tcs, ts =>
							{
								var entries = new System.Collections.Generic.List<IPickerEntry>();
								foreach (var t in ts)
								{
									TraceLoggingDebugInfo($"Child entry virtualizated list Count={((t as Task<IPickerEntry[]>)?.Result?.Length ?? 0)}");
									entries.AddRange(((Task<IPickerEntry[]>)t).Result ?? new IPickerEntry[0]);
								}
								tcs.TrySetResult(entries.ToArray());
							});
						}
						else
						{
							tcs.TrySetResult(new IPickerEntry[0]);
						}
					});
			}
			else
			{
				// Without a callback, or when the entry does not support virtualized listing,
				// listing falls back to the base behaviour.
				base.ListLoadedFolderVirtualization(tcs, enumPickerEntryVirtualizationAction, cancellationToken);
			}
		}
	}

	internal sealed class HomegroupRootPickerFolder : NetworkRootBasePickerFolder
	{
		public HomegroupRootPickerFolder(ICloudService service, string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, string sortIndex, IconImages iconImages) :
			base(service, serviceName, picker, entry, parent, sortIndex, iconImages)
		{
		}

		/// <summary>
		/// Siblings are built as the same root type with the new cloud entry, reusing this folder's
		/// service, parent, sort index and icon images.
		/// </summary>
		protected override IPickerEntry CreateNewEntry(ICloudFolder cloudEntry)
		{
			return new HomegroupRootPickerFolder(_service, _serviceName, _picker, cloudEntry, _parent, _sortIndex, _iconImages);
		}
	}

	internal sealed class NetworkRootPickerFolder : NetworkRootBasePickerFolder, INetworkParserRootFolderCluster
	{
		/// <summary>
		/// HRESULT_FROM_WIN32(ERROR_CANCELLED)
		/// </summary>
		const uint HRESULT_ERROR_CANCELLED = 0x800704C7;

		public NetworkRootPickerFolder(ICloudService service, string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, string sortIndex, IconImages iconImages) :
			base(service, serviceName, picker, entry, parent, sortIndex, iconImages)
		{
		}

		protected override IPickerEntry CreateNewEntry(ICloudFolder cloudEntry)
		{
			return new NetworkRootPickerFolder(_service, _serviceName, _picker, cloudEntry, _parent, _sortIndex, _iconImages);
		}

		public override string[] ParserRootFoldersNames
		{
			get
			{
				var names = new System.Collections.Generic.List<string>(base.ParserRootFoldersNames);
				// Adding "\\" lets a bare UNC prefix resolve to this root, in addition to its name
				// and entry id.
				names.Add(@"\\");
				return names.ToArray();
			}
		}
		public Task<IPickerFolder> GetUncShareParseRootFolder(IntPtr owner, string uncSharePath)
		{
			return Task<IPickerFolder>.Factory.StartNewTCS(tcs =>
			{
				// The shell call is given the owner window for any prompt it shows. Only the
				// cancelled result cancels the task; any other result goes on to the lookup.
				if (NativeMethods.SHPathPrepareForWrite(owner, null, uncSharePath, 0) == HRESULT_ERROR_CANCELLED)
				{
					tcs.SetCanceled();
				}
				else
				{
					var folder = _service.GetFolderById(uncSharePath, string.Empty);
					folder.Load().ContinueWithTCS(tcs, () =>
					{
						// After loading, the share's parent is wrapped as a child of this root and
						// the share as a child of that wrapper. The wrapper for the share becomes
						// the task result.
						var parent = CreateChildPickerFolder(folder.Parent);
						tcs.SetResult(((BasePickerFolder)parent).CreateChildPickerFolder(folder));
					});
				}
			});

		}
	}
}
