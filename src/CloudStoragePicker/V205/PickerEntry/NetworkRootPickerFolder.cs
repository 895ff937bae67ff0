/*
 * Serves as the root of a network tree, mapping the entries it lists and the names it parses onto
 * network picker folders. Path parsing treats its display name, a bare double backslash and its
 * own id as the root. An unknown child name is resolved by asking the service for the matching UNC
 * id and caching the result as a child. Listing can run in batches: each batch of cloud entries is
 * loaded, turned into picker entries and handed to the caller's callback, and the base class's
 * listing runs only after every batch finishes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CloudStorageService;
using CloudStorageService.Diagnostics;
using CloudStoragePicker.Diagnostics;
using CloudStorageService.Util;

namespace CloudStoragePicker.V205.PickerEntry
{
    /// <summary>
    /// Only Network's entry path is \\\\network\\xxx
    /// </summary>
    internal sealed class NetworkRootPickerFolder : LocalBaseRootPickerFolder
    {
        public NetworkRootPickerFolder(ICloudService service, string serviceName, Picker picker, ICloudFolder entry, IPickerFolder parent, string sortIndex, IconImages iconImages)
            : base(service, serviceName, picker, entry, parent, sortIndex, iconImages)
        {

        }

        protected override IPickerEntry CreateNewEntry(ICloudFolder cloudEntry)
        {
            return new NetworkRootPickerFolder(this._service, this._serviceName, this._picker, cloudEntry, this._parent, this._sortIndex, this._iconImages);
        }

        public override DefaultExpandStatus DefaultExpandStatus
        {
            get
            {
                return DefaultExpandStatus.None;
            }
        }

        public override string[] ParserRootFoldersNames
        {
            // In C#, "\\\\" is two backslashes, so a path beginning "\\" names this root.
            get { return new string[] { this.Name, "\\\\", this.Entry.Id }; }
        }

        public override IPickerFolder GetParseRootFolder(string folderName)
        {
            // Any name, matched or not, yields this same folder.
            return this;
        }

        public override IPickerFolder[] ParseChildFoldersWithName(string name)
        {
            // read from cache first
            var folders = base.ParseChildFoldersWithName(name);

            if (folders.Length == 0)
            {
                // With nothing cached, the service is asked for the UNC id, so name "srv" is
                // looked up as "\\srv"; a null reply returns the empty cache result.
                var f = _service.GetFolderById("\\\\" + name, null);
                if (f != null)
                {
                    var pf = this.CreateChildPickerFolder(f);
                    // Adding the new folder as a child lets the next lookup for the same name be
                    // served from the cache.
                    base.AddChild(pf);
                    return new IPickerFolder[] { pf };
                }
            }

            return folders;
        }

        protected override void ListLoadedFolderVirtualization(TaskCompletionSource<IPickerEntry[]> tcs,
            Action<IPickerEntry[], TaskCompletionSource<IPickerEntry[]>, CancellationToken> enumPickerEntryVirtualizationAction, CancellationToken cancellationToken)
        {
            // Marks the child list incomplete before a new listing begins.
            this._childEntriesFullLoaded = false;

            // Batched listing needs both a caller callback and an entry that supports
            // virtualization; otherwise the base listing runs directly.
            if (enumPickerEntryVirtualizationAction != null && this._entry is ICloudFolderVirtualizationList)
            {
                List<Task<IPickerEntry[]>> enumTasks = new List<Task<IPickerEntry[]>>();

                // Called once per batch; each call queues a task that builds picker entries and
                // passes them, with that batch's own completion source, to the caller's callback.
                Action<ICloudEntry[]> cloudEntriesVirtualizationAction = cloudEntries => {
                    var enumTask = Task<IPickerEntry[]>.Factory.StartNewTCS((tcs1) =>
                    {
                        this.EnumVirtualization(cloudEntries).ContinueWithTCS(tcs1, (pickerEntries) =>
                        {
                            enumPickerEntryVirtualizationAction(pickerEntries, tcs1, cancellationToken);
                        });
                    });
                    enumTasks.Add(enumTask);
                };

                (this._entry as ICloudFolderVirtualizationList).ListVirtualization(
                    cloudEntriesVirtualizationAction, cancellationToken)
                    .ContinueWithTCS(tcs, () =>
                    {
                        // Once listing ends, all batch tasks are awaited before the base listing
                        // runs; with no batches the result is an empty array and the base listing
                        // is skipped.
                        if (enumTasks.Count > 0)
                        {
                            Task.Factory.ContinueWhenAllTCSTask(enumTasks.ToArray(), tcs, (tasks) =>
                            {
                                base.ListLoadedFolderVirtualization(tcs, enumPickerEntryVirtualizationAction, cancellationToken);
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
                base.ListLoadedFolderVirtualization(tcs, enumPickerEntryVirtualizationAction, cancellationToken);
            }
        }

        private Task<IPickerEntry[]> EnumVirtualization(ICloudEntry[] cloudEntries)
        {
            TaskCompletionSource<IPickerEntry[]> tcs = new TaskCompletionSource<IPickerEntry[]>();

            // The work runs through ExecuteNewInDefault, and the caller gets the completion
            // source's task.
            tcs.ExecuteNewInDefault(() =>
            {
                this.CreateNetworkChildEntries(tcs, cloudEntries);
            });

            return tcs.Task;
        }

        private void CreateNetworkChildEntries(TaskCompletionSource<IPickerEntry[]> tcs,
            ICloudEntry[] cloudEntries)
        {
            List<IPickerEntry> pickerEntries = new List<IPickerEntry>();
            List<Task> loadFolderTasks = new List<Task>();

            // check loading state and run load task
            foreach (var cloudEntry in cloudEntries)
            {
                if (!cloudEntry.Loaded) //have to reload the child folder again here, because the folder name and attributes may get changed
                {
                    loadFolderTasks.Add(cloudEntry.Load());
                }
            }

            // create child entries or wait and than create child entries
            if (loadFolderTasks.Count == 0)
            {
                // Every entry is already loaded, so the picker entries are built synchronously.
                var childPickerEntries = this.CreateNetworkChildPickerEntries(cloudEntries);
                tcs.SetResult(childPickerEntries);
            }
            else
            {
                // The first faulted or cancelled load, in array order, decides the outcome;
                // entries are built only when every load succeeded.
                Task.Factory.ContinueWhenAllTCSTask(loadFolderTasks.ToArray(), tcs, (tasks) =>
                {
                    foreach (var loadFolderTask in tasks)
                    {
                        switch (loadFolderTask.Status)
                        {
                            case TaskStatus.Faulted:
                                tcs.TrySetException(loadFolderTask.Exception.InnerExceptions);
                                return;
                            case TaskStatus.Canceled:
                                tcs.TrySetCanceled();
                                return;
                        }
                    }

                    var childPickerEntries = this.CreateNetworkChildPickerEntries(cloudEntries);
                    tcs.SetResult(childPickerEntries);
                });
            }
        }

        private IPickerEntry[] CreateNetworkChildPickerEntries(ICloudEntry[] children)
        {
            List<IPickerEntry> childPickerEntries = new List<IPickerEntry>(children.Length);

            for (int i = 0; i < children.Length; i++)
            {
                // Folders and files keep their input order, and an entry that is neither is
                // dropped.
                if (children[i] is ICloudFolder)
                {
                    childPickerEntries.Add(this.CreateChildPickerFolder((ICloudFolder)children[i]));
                }
                else if (children[i] is ICloudFile)
                {
                    childPickerEntries.Add(this.CreateChildPickerFile((ICloudFile)children[i]));
                }
            }

            return childPickerEntries.ToArray();
        }
    }
}
