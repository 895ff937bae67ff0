/*
 * Holds the record of one batch of file operations and reverses it. Undo stores the result map and
 * change callback in fields, then hands the batch to FileOperation.BatchUndo. PerformUndo walks
 * each recorded operation and queues its reverse on the given IFileOperation. When that call
 * succeeds, it picks a callback describing how the picker's entries change. The replace list
 * passed to Undo is returned unchanged.
 */
using ShellAPI;
using System;
using System.Collections.Generic;
using CloudStorageService;

namespace CloudStorageService.Local
{
    public class FileBatchOpConsequence
    {
        const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;

        /// <summary>
        /// Operations keep the order they were added in, and PerformUndo walks them in that same
        /// order.
        /// </summary>
        public List<FileOpConsequence> batchOpList = new List<FileOpConsequence>();

        public IProgressController Controller { get; set; }

        public bool IsEmpty
        {
            get
            {
                return batchOpList.Count == 0;
            }
        }

        public void Add(FileOpConsequence fileOp)
        {
            batchOpList.Add(fileOp);
        }

        public void PerformUndo(IFileOperation fo, out Action onChange)
        {
            // Starts as a no-op so the caller can always invoke onChange. Each later match
            // replaces it, so only the last matching entry across the whole batch is reported.
            onChange = () => { };
            foreach (var batch in batchOpList)
            {
                var op = batch.opType;
                switch (op)
                {
                    case FileOpType.Move:
                        {
                            IShellItem parent = null;
                            // Every case needs the source's parent; when GetParent yields null,
                            // that operation is skipped.
                            batch.srcItem.GetParent(out parent);
                            if (parent != null)
                            {
                                // A move is reversed by moving the destination item back into the
                                // source's parent under its old name. Zero is the result treated
                                // as success.
                                if (fo.MoveItem(batch.destItem, parent, batch.srcName, null) == 0)
                                {
                                    if (triggerOnChange != null && resultDict != null)
                                    {
                                        foreach (var ent in resultDict)
                                        {
                                            // Finds the result whose value's shell item is
                                            // destItem and reports that value first and its key
                                            // second.
                                            if (ent.Value != null && (ent.Value as LocalEntry).ShellItem == batch.destItem)
                                            {
                                                var tup = ent;
                                                onChange = () => { triggerOnChange(tup.Value, tup.Key); };
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    case FileOpType.Copy:
                        {
                            IShellItem parent = null;
                            batch.srcItem.GetParent(out parent);
                            if (parent != null)
                            {
                                // A copy is reversed by deleting the copied destination item. The
                                // callback passes the matching value, with null as the second
                                // argument.
                                if (fo.DeleteItem(batch.destItem, null) == 0)
                                {
                                    if (triggerOnChange != null && resultDict != null)
                                    {
                                        foreach (var ent in resultDict)
                                        {
                                            if (ent.Value != null && (ent.Value as LocalEntry).ShellItem == batch.destItem)
                                            {
                                                var tup = ent;
                                                onChange = () => { triggerOnChange(tup.Value, null); };
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    case FileOpType.MoveMerge:
                        {
                            IShellItem parent = null;
                            batch.srcItem.GetParent(out parent);
                            string srcPath;
                            batch.srcItem.GetDisplayName(SIGDN.FILESYSPATH, out srcPath);
                            // The source path is read as a file-system path and tested as a
                            // directory. The new folder is requested only when a parent exists and
                            // that test is false.
                            bool isDirectory = NativeMethods.PathIsDirectory(srcPath);
                            if (parent != null && !isDirectory)
                            {
                                // Creates a folder named srcName under the source's parent using
                                // the directory attribute. The callback then passes null and the
                                // key of the result that matched destItem.
                                if (fo.NewItem(parent, FILE_ATTRIBUTE_DIRECTORY, batch.srcName, null, null) == 0)
                                {
                                    if (triggerOnChange != null && resultDict != null)
                                    {
                                        foreach (var ent in resultDict)
                                        {
                                            if (ent.Value != null && (ent.Value as LocalEntry).ShellItem == batch.destItem)
                                            {
                                                var tup = ent;
                                                onChange = () => { triggerOnChange(null, tup.Key); };
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    case FileOpType.Delete:
                        {
                            IShellItem parent = null;
                            batch.srcItem.GetParent(out parent);
                            if (parent != null)
                            {
                                // A delete is reversed by moving the recorded destination item
                                // back to the source's parent under srcName.
                                if (fo.MoveItem(batch.destItem, parent, batch.srcName, null) == 0)
                                {
                                    if (triggerOnChange != null && resultDict != null)
                                    {
                                        foreach (var ent in resultDict)
                                        {
                                            // Unlike the other cases, this matches the key's shell
                                            // item against srcItem, and the callback passes null
                                            // with that key.
                                            if ((ent.Key as LocalEntry).ShellItem == batch.srcItem)
                                            {
                                                var tup = ent;
                                                onChange = () => { triggerOnChange(null, tup.Key); };
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Set only by Undo; PerformUndo reports no change while either this or triggerOnChange is
        /// null.
        /// </summary>
        private Dictionary<ICloudEntry, ICloudEntry> resultDict;

        private Action<ICloudEntry, ICloudEntry> triggerOnChange;

        public CloudEntryReplaceList Undo(CloudEntryReplaceList replaceList,
            Dictionary<ICloudEntry, ICloudEntry> resultDict,
            Action<ICloudEntry, ICloudEntry> triggerOnChange)
        {
            // These are stored before BatchUndo runs because PerformUndo reads them from the
            // fields rather than from parameters.
            this.resultDict = resultDict;
            this.triggerOnChange = triggerOnChange;
            FileOperation.BatchUndo(this);
            return replaceList;
        }
    }
}
