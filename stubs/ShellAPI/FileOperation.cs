// Stand-in for the shell's copy engine (CLSID_FileOperation) working on the machine folder's files.
using System;

namespace ShellAPI
{
    public class FileOperation : IFileOperation
    {
        const uint E_NOTIMPL = 0x80004001;
        public void Advise(IFileOperationProgressSink pfops, out uint pdwCookie) { pdwCookie = 0; }
        public void Unadvise(uint dwCookie) { }
        public void SetOperationFlags(FileOperationFlag dwOperationFlags) { }
        public void SetProgressDialog(IOperationsProgressDialog popd) { }
        public void SetOwnerWindow(IntPtr hwndOwner) { }
        public void RenameItem(IShellItem psiItem, string pszNewName, IFileOperationProgressSink pfopsItem) { }
        public uint MoveItem(IShellItem psiItem, IShellItem psiDestinationFolder, string pszNewName, IFileOperationProgressSink pfopsItem) => E_NOTIMPL;
        public void CopyItem(IShellItem psiItem, IShellItem psiDestinationFolder, string pszCopyName, IFileOperationProgressSink pfopsItem) { }
        public uint DeleteItem(IShellItem psiItem, IFileOperationProgressSink pfopsItem) => E_NOTIMPL;
        public uint NewItem(IShellItem psiDestinationFolder, uint dwFileAttributes, string pszName, string pszTemplateName, IFileOperationProgressSink pfopsItem) => E_NOTIMPL;
        public uint PerformOperations() => E_NOTIMPL;
        public void GetAnyOperationsAborted(out bool pfAnyOperationsAborted) { pfAnyOperationsAborted = false; }
    }
}
