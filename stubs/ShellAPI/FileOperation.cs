// Stand-in for the shell's copy engine (CLSID_FileOperation): the queued operations run in
// PerformOperations on the machine folder's files, with the engine's callbacks and progress.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ShellAPI
{
    public class FileOperation : IFileOperation
    {
        const uint S_OK = 0, E_INVALIDARG = 0x80070057, E_ALREADY_EXISTS = 0x800700B7;
        const uint S_DONT_PROCESS_CHILDREN = (uint)COPY_ENGINE_ERROR.COPYENGINE_S_DONT_PROCESS_CHILDREN;
        const uint S_MERGE = (uint)COPY_ENGINE_ERROR.COPYENGINE_S_MERGE, S_PENDING = (uint)COPY_ENGINE_ERROR.COPYENGINE_S_PENDING;
        const uint E_USER_CANCELLED = (uint)COPY_ENGINE_ERROR.COPYENGINE_E_USER_CANCELLED;

        enum OpKind { Rename, Move, Copy, Delete, New }

        sealed class Op
        {
            public OpKind Kind;
            public ShellItem Item, Dest;
            public string Name;
            public uint Attributes;
            public IFileOperationProgressSink Sink;
        }

        /// <summary>Thrown inside PerformOperations when a callback or the dialog stops the work.</summary>
        sealed class Cancelled : Exception { }

        readonly Dictionary<uint, IFileOperationProgressSink> _sinks = new Dictionary<uint, IFileOperationProgressSink>();
        readonly List<Op> _queue = new List<Op>();
        FileOperationFlag _flags = FileOperationFlag.FOF_ALLOWUNDO;
        IOperationsProgressDialog _dialog;
        uint _nextCookie = 1;
        bool _aborted;
        ulong _sizeDone, _sizeTotal, _itemsDone, _itemsTotal;

        public void Advise(IFileOperationProgressSink pfops, out uint pdwCookie) { pdwCookie = _nextCookie++; _sinks[pdwCookie] = pfops; }
        public void Unadvise(uint dwCookie) { _sinks.Remove(dwCookie); }
        public void SetOperationFlags(FileOperationFlag dwOperationFlags) { _flags = dwOperationFlags; }
        public void SetProgressDialog(IOperationsProgressDialog popd) { _dialog = popd; }
        /// <summary>
        /// The owner window is ignored here; the real IFileOperation uses it as the parent of its
        /// progress and confirmation windows.
        /// </summary>
        public void SetOwnerWindow(IntPtr hwndOwner) { }
        public void GetAnyOperationsAborted(out bool pfAnyOperationsAborted) { pfAnyOperationsAborted = _aborted; }

        uint Queue(OpKind kind, IShellItem item, IShellItem dest, string name, uint attributes, IFileOperationProgressSink sink)
        {
            if (!(item is ShellItem) || (dest != null && !(dest is ShellItem))) return E_INVALIDARG;
            _queue.Add(new Op { Kind = kind, Item = item as ShellItem, Dest = dest as ShellItem, Name = name, Attributes = attributes, Sink = sink });
            return S_OK;
        }

        public void RenameItem(IShellItem psiItem, string pszNewName, IFileOperationProgressSink pfopsItem) => Queue(OpKind.Rename, psiItem, null, pszNewName, 0, pfopsItem);
        public uint MoveItem(IShellItem psiItem, IShellItem psiDestinationFolder, string pszNewName, IFileOperationProgressSink pfopsItem) => Queue(OpKind.Move, psiItem, psiDestinationFolder, pszNewName, 0, pfopsItem);
        public void CopyItem(IShellItem psiItem, IShellItem psiDestinationFolder, string pszCopyName, IFileOperationProgressSink pfopsItem) => Queue(OpKind.Copy, psiItem, psiDestinationFolder, pszCopyName, 0, pfopsItem);
        public uint DeleteItem(IShellItem psiItem, IFileOperationProgressSink pfopsItem) => Queue(OpKind.Delete, psiItem, null, null, 0, pfopsItem);
        /// <summary>
        /// pszTemplateName is ignored here. A new file is always empty, or a folder when the
        /// directory attribute is set, and PostNewItem reports a null template; the real engine
        /// bases the new item on the named template file.
        /// </summary>
        public uint NewItem(IShellItem psiDestinationFolder, uint dwFileAttributes, string pszName, string pszTemplateName, IFileOperationProgressSink pfopsItem)
        {
            _queue.Add(new Op { Kind = OpKind.New, Dest = psiDestinationFolder as ShellItem, Name = pszName, Attributes = dwFileAttributes, Sink = pfopsItem });
            return psiDestinationFolder is ShellItem ? S_OK : E_INVALIDARG;
        }

        IEnumerable<IFileOperationProgressSink> Sinks(Op op) => op.Sink == null ? _sinks.Values.ToList() : _sinks.Values.Concat(new[] { op.Sink }).ToList();

        /// <summary>Calls every sink; a failing HRESULT from any of them cancels what is left.</summary>
        void Call(Op op, Func<IFileOperationProgressSink, uint> callback)
        {
            foreach (var sink in Sinks(op))
                if ((callback(sink) & 0x80000000) != 0) throw new Cancelled();
        }

        public uint PerformOperations()
        {
            var ops = _queue.ToList();
            _queue.Clear();
            _sizeDone = _itemsDone = 0;
            _itemsTotal = (ulong)ops.Count;
            _sizeTotal = (ulong)ops.Where(o => o.Item != null).Sum(o => (long)Size(o.Item.RealPath));
            foreach (var sink in _sinks.Values.ToList()) sink.StartOperations();
            // Only a dialog handed in through SetProgressDialog is driven. Without one no progress
            // appears, whereas the real engine shows its own progress window unless FOF_SILENT is
            // set.
            _dialog?.StartProgressDialog(IntPtr.Zero, PROGDLG.PROGDLG_NORMAL);
            _dialog?.SetMode(PDMODE.PDM_RUN);
            uint result = S_OK;
            try
            {
                foreach (var op in ops)
                {
                    uint hr = Run(op);
                    if ((hr & 0x80000000) != 0 && result == S_OK) result = hr;
                    _itemsDone++;
                    Progress(op);
                }
            }
            catch (Cancelled)
            {
                _aborted = true;
                result = E_USER_CANCELLED;
            }
            _dialog?.StopProgressDialog();
            foreach (var sink in _sinks.Values.ToList()) sink.FinishOperations(result);
            return result;
        }

        void Progress(Op op)
        {
            Call(op, s => s.UpdateProgress((uint)_itemsTotal, (uint)_itemsDone));
            if (_dialog == null) return;
            _dialog.UpdateProgress(_itemsDone, _itemsTotal, _sizeDone, _sizeTotal, _itemsDone, _itemsTotal);
            _dialog.GetOperationStatus(out PDOPSTATUS status);
            if (status == PDOPSTATUS.PDOPS_STOPPED) throw new Cancelled();
        }

        static ulong Size(string path)
        {
            if (File.Exists(path)) return (ulong)new FileInfo(path).Length;
            if (Directory.Exists(path)) return (ulong)Directory.GetFiles(path, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
            return 0;
        }

        static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

        uint Run(Op op)
        {
            _dialog?.UpdateLocations(op.Item?.ParentItem, op.Dest, op.Item ?? op.Dest);
            switch (op.Kind)
            {
                case OpKind.Rename:
                    Call(op, s => s.PreRenameItem((uint)_flags, op.Item, op.Name));
                    return Post(op, Rename(op.Item, op.Name, out ShellItem renamed), renamed, (s, hr, n) => s.PostRenameItem((uint)_flags, op.Item, op.Name, hr, n));
                case OpKind.Move:
                case OpKind.Copy:
                    return Transfer(op, op.Item, op.Dest, op.Name);
                case OpKind.Delete:
                    Call(op, s => s.PreDeleteItem((uint)_flags, op.Item));
                    return Post(op, Delete(op.Item, out ShellItem recycled), recycled, (s, hr, n) => s.PostDeleteItem((uint)_flags, op.Item, hr, n));
                default:
                    Call(op, s => s.PreNewItem((uint)_flags, op.Dest, op.Name));
                    uint hrNew = New(op.Dest, op.Name, op.Attributes, out ShellItem created);
                    string name = created?.RelName ?? op.Name;
                    return Post(op, hrNew, created, (s, hr, n) => s.PostNewItem((uint)_flags, op.Dest, name, null, op.Attributes, hr, n));
            }
        }

        uint Post(Op op, uint hr, ShellItem created, Func<IFileOperationProgressSink, uint, IShellItem, uint> callback)
        {
            Call(op, s => callback(s, hr, created));
            return hr;
        }

        static uint Rename(ShellItem item, string name, out ShellItem renamed)
        {
            renamed = null;
            if (!Exists(item.RealPath)) return ShellItem.E_PATH_NOT_FOUND;
            string target = Path.Combine(Path.GetDirectoryName(item.RealPath), name);
            if (Exists(target) && !string.Equals(target, item.RealPath, StringComparison.OrdinalIgnoreCase)) return E_ALREADY_EXISTS;
            MovePath(item.RealPath, target);
            renamed = item.ParentItem.ChildItem(target);
            return S_OK;
        }

        static void MovePath(string from, string to)
        {
            if (Directory.Exists(from)) Directory.Move(from, to);
            else File.Move(from, to);
        }

        static void CopyPath(string from, string to)
        {
            if (File.Exists(from)) { File.Copy(from, to, true); return; }
            Directory.CreateDirectory(to);
            foreach (string entry in Directory.GetFileSystemEntries(from)) CopyPath(entry, Path.Combine(to, Path.GetFileName(entry)));
        }

        /// <summary>"name - Copy", then "name - Copy (2)" … for a copy into the item's own folder.</summary>
        static string CopyName(string folder, string name)
        {
            string stem = Directory.Exists(Path.Combine(folder, name)) ? name : Path.GetFileNameWithoutExtension(name);
            string ext = name.Substring(stem.Length);
            string candidate = stem + " - Copy" + ext;
            for (int i = 2; Exists(Path.Combine(folder, candidate)); i++) candidate = stem + " - Copy (" + i + ")" + ext;
            return candidate;
        }

        /// <summary>Moves or copies one item with its own callbacks; a folder onto an existing folder of the same
        /// name is merged, and its children get their own callbacks.</summary>
        uint Transfer(Op op, ShellItem item, ShellItem dest, string name)
        {
            bool copy = op.Kind == OpKind.Copy;
            string flagsName = name;
            if (copy) Call(op, s => s.PreCopyItem((uint)_flags, item, dest, flagsName));
            else Call(op, s => s.PreMoveItem((uint)_flags, item, dest, flagsName));
            Func<IFileOperationProgressSink, uint, IShellItem, uint> post = copy
                ? (Func<IFileOperationProgressSink, uint, IShellItem, uint>)((s, h, n) => s.PostCopyItem((uint)_flags, item, dest, flagsName, h, n))
                : (s, h, n) => s.PostMoveItem((uint)_flags, item, dest, flagsName, h, n);

            if (!Exists(item.RealPath) || dest.RealPath == null || !Directory.Exists(dest.RealPath))
                return Post(op, ShellItem.E_PATH_NOT_FOUND, null, post);
            string sourceFolder = Path.GetDirectoryName(item.RealPath);
            bool sameFolder = string.Equals(Path.GetFullPath(sourceFolder), Path.GetFullPath(dest.RealPath), StringComparison.OrdinalIgnoreCase);
            if (name == null) name = copy && sameFolder ? CopyName(dest.RealPath, item.RelName) : item.RelName;
            string target = Path.Combine(dest.RealPath, name);
            if (!copy && sameFolder && string.Equals(target, item.RealPath, StringComparison.OrdinalIgnoreCase))
                return Post(op, S_OK, item, post);

            if (Directory.Exists(item.RealPath) && Directory.Exists(target))
            {
                ShellItem merged = dest.ChildItem(target);
                Post(op, S_MERGE, merged, post);
                foreach (ShellItem child in item.Children().ToList())
                    Transfer(op, child, merged, null);
                if (!copy && !Directory.EnumerateFileSystemEntries(item.RealPath).Any()) Directory.Delete(item.RealPath);
                return S_MERGE;
            }
            // Where the real engine would ask the user in its conflict dialog, this one decides
            // from the flags alone.
            if (File.Exists(target))
            {
                // nobody can answer the conflict without FOF_NOCONFIRMATION: the item stays where it is
                if ((_flags & FileOperationFlag.FOF_NOCONFIRMATION) == 0 || Directory.Exists(item.RealPath))
                    return Post(op, S_PENDING, null, post);
                File.Delete(target);
            }
            _sizeDone += Size(item.RealPath);
            if (copy) CopyPath(item.RealPath, target);
            else MovePath(item.RealPath, target);
            return Post(op, copy ? S_OK : S_DONT_PROCESS_CHILDREN, dest.ChildItem(target), post);
        }

        /// <summary>With FOF_ALLOWUNDO a drive's item goes into the drive's hidden $Recycle.Bin folder and that
        /// item is reported as the new one; otherwise it is gone.</summary>
        uint Delete(ShellItem item, out ShellItem recycled)
        {
            recycled = null;
            if (!Exists(item.RealPath)) return ShellItem.E_PATH_NOT_FOUND;
            _sizeDone += Size(item.RealPath);
            string drive = item.WinPath != null && item.WinPath.Length > 2 && item.WinPath[1] == ':' ? item.WinPath.Substring(0, 3) : null;
            if ((_flags & FileOperationFlag.FOF_ALLOWUNDO) != 0 && drive != null)
            {
                Directory.CreateDirectory(Path.Combine(ShellItem.Parse(drive).RealPath, "$Recycle.Bin"));
                ShellItem bin = ShellItem.Parse(drive + "$Recycle.Bin");
                string target = Path.Combine(bin.RealPath, "$R" + Guid.NewGuid().ToString("N").Substring(0, 8) + "-" + item.RelName);
                MovePath(item.RealPath, target);
                recycled = bin.ChildItem(target);
                return S_OK;
            }
            if (Directory.Exists(item.RealPath)) Directory.Delete(item.RealPath, true);
            else File.Delete(item.RealPath);
            return S_OK;
        }

        /// <summary>A taken name gives "name (2)", as the real engine picks a free name.</summary>
        static uint New(ShellItem folder, string name, uint attributes, out ShellItem created)
        {
            created = null;
            if (folder?.RealPath == null || !Directory.Exists(folder.RealPath)) return ShellItem.E_PATH_NOT_FOUND;
            string target = Path.Combine(folder.RealPath, name);
            for (int i = 2; Exists(target); i++)
                target = Path.Combine(folder.RealPath, Path.GetFileNameWithoutExtension(name) + " (" + i + ")" + Path.GetExtension(name));
            if ((attributes & (uint)FILE_ATTRIBUTE_FLAGS.FILE_ATTRIBUTE_DIRECTORY) != 0) Directory.CreateDirectory(target);
            else File.WriteAllBytes(target, new byte[0]);
            created = folder.ChildItem(target);
            return S_OK;
        }
    }
}
