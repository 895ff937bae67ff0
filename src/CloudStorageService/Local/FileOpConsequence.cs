/*
 * Records one completed shell file operation (its kind, its source and destination shell items and
 * their display names) and reverses it on request. The owner may attach a progress controller with
 * SetProgressController before calling Undo, which passes it to the FileOperation calls. Undo
 * chooses a reverse action by operation kind. It then walks the caller's map of original entries
 * to resulting entries and reports each affected pair through triggerOnChange, where a null member
 * stands for an entry that is gone or that comes back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;

using CloudStorageService;
using System.Collections.Concurrent;

namespace CloudStorageService.Local
{
    public class FileOpConsequence
    {
        /// <summary>
        /// Selects the reverse action in Undo; CopyMerge has an empty branch, so undoing it changes
        /// nothing on disk and reports nothing.
        /// </summary>
        public readonly FileOpType opType;
        public readonly ShellAPI.IShellItem srcItem;
        public readonly ShellAPI.IShellItem destItem;

        /// <summary>
        /// Display names are read once in the constructor, so Undo restores an item under the name
        /// its source had when the consequence was recorded; each stays null when the matching item
        /// was null.
        /// </summary>
        public readonly string srcName;
        public readonly string destName;

        /// <summary>
        /// Read by the batch result: any Copy consequence with this flag set makes it report
        /// duplicate files. Unlike the other fields it stays writable after construction.
        /// </summary>
        public bool isFileCovered;

        /// <summary>
        /// Null until SetProgressController is called; Undo passes it unchanged to the Move and
        /// Delete calls.
        /// </summary>
        private IProgressController controller;
        public FileOpConsequence(FileOpType opType, ShellAPI.IShellItem srcItem, ShellAPI.IShellItem destItem, bool isFileCovered = false)
        {
            this.opType = opType;
            this.srcItem = srcItem;
            this.destItem = destItem;
            this.isFileCovered = isFileCovered;

            this.srcName = null;
            this.destName = null;

            if (srcItem != null)
            {
                srcName = LocalAPI.GetShellItemDisplayName(srcItem);
            }
            if (destItem != null)
            {
                destName = LocalAPI.GetShellItemDisplayName(destItem);
            }
        }

        public void SetProgressController(IProgressController controller)
        {
            this.controller = controller;
        }

        /// <summary>
        /// Reverses the operation and returns replaceList untouched. For Move, Copy, MoveMerge and
        /// Delete the source item's parent is resolved first; if it is null the branch does
        /// nothing, so even Copy then deletes nothing. Notifications are sent only when both
        /// resultDict and triggerOnChange are supplied.
        /// </summary>
        public CloudEntryReplaceList Undo(CloudEntryReplaceList replaceList, Dictionary<ICloudEntry, ICloudEntry> resultDict, Action<ICloudEntry, ICloudEntry> triggerOnChange)
        {
            if (opType == FileOpType.Move)
            {
                ShellAPI.IShellItem parentItem = null;
                srcItem.GetParent(out parentItem);
                if (parentItem != null)
                {
                    // Moves the destination back into the source's old parent under the recorded
                    // source name, with flags that suppress confirmation, progress and error UI.
                    // Each result whose new entry wraps destItem is then reported as (new,
                    // original).
                    FileOperation.Move(destItem, parentItem, srcName, null, ShellAPI.FileOperationFlag.FOF_SILENT | ShellAPI.FileOperationFlag.FOF_NOCONFIRMATION | ShellAPI.FileOperationFlag.FOF_NOCONFIRMMKDIR
                        | ShellAPI.FileOperationFlag.FOF_NOERRORUI, controller);
                    if(resultDict != null && triggerOnChange != null)
                    {
                        foreach(var result in resultDict)
                        {
                            // Matching uses == on interface references, which is reference
                            // equality on the shell item objects.
                            if(result.Value != null && destItem == (result.Value as LocalEntry).ShellItem)
                            {
                                triggerOnChange(result.Value, result.Key);
                            }
                        }
                    }
                }
            }
            else if (opType == FileOpType.Copy)
            {
                ShellAPI.IShellItem parentItem = null;
                srcItem.GetParent(out parentItem);
                if (parentItem != null)
                {
                    // The copy is removed outright; each result entry that wrapped it is reported
                    // as (copy, null).
                    FileOperation.Delete(destItem, controller);
                    if (resultDict != null && triggerOnChange != null)
                    {
                        foreach (var result in resultDict)
                        {
                            if (result.Value != null && destItem == (result.Value as LocalEntry).ShellItem)
                            {
                                triggerOnChange(result.Value, null);
                            }
                        }
                    }
                }
            }
            else if (opType == FileOpType.MoveMerge)
            {
                ShellAPI.IShellItem parentItem = null;
                srcItem.GetParent(out parentItem);
                if (parentItem != null)
                {
                    // Only the source folder itself is recreated here, by name, in its old parent.
                    // Each original entry wrapping srcItem is then reported as (null, original).
                    FileOperation.NewFolder(parentItem, srcName, true, null);
                    if (resultDict != null && triggerOnChange != null)
                    {
                        foreach (var result in resultDict)
                        {
                            if (srcItem == (result.Key as LocalEntry).ShellItem)
                            {
                                triggerOnChange(null, result.Key);
                            }
                        }
                    }
                }
            }
            else if (opType == FileOpType.CopyMerge)
            {

            }
            else if (opType == FileOpType.NewItem)
            {
                // A new item is undone by deleting it. No parent lookup is done, so this branch
                // runs even when srcItem is null.
                FileOperation.Delete(destItem, controller);
                if (resultDict != null && triggerOnChange != null)
                {
                    foreach (var result in resultDict)
                    {
                        if (result.Value != null && destItem == (result.Value as LocalEntry).ShellItem)
                        {
                            triggerOnChange(result.Value, null);
                        }
                    }
                }
            }
            else if (opType == FileOpType.Delete)
            {
                ShellAPI.IShellItem parentItem = null;
                srcItem.GetParent(out parentItem);
                if (parentItem != null)
                {
                    // Moves destItem back into the source's old parent under its original name,
                    // then reports each original entry wrapping srcItem as (null, original).
                    FileOperation.Move(destItem, parentItem, srcName, null, ShellAPI.FileOperationFlag.FOF_SILENT | ShellAPI.FileOperationFlag.FOF_NOCONFIRMATION | ShellAPI.FileOperationFlag.FOF_NOCONFIRMMKDIR
                        | ShellAPI.FileOperationFlag.FOF_NOERRORUI, controller);
                    if (resultDict != null && triggerOnChange != null)
                    {
                        foreach (var result in resultDict)
                        {
                            if (srcItem == (result.Key as LocalEntry).ShellItem)
                            {
                                triggerOnChange(null, result.Key);
                            }
                        }
                    }
                }
            }

            return replaceList;
        }
    }
}
