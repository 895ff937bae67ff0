/*
 * Represents a file entry that adds a size to LocalEntry, read from the shell item or copied from
 * an older LocalFile. Operation results are wrapped as files through the service's CreateFile, and
 * stream reading and writing throw NotSupportedException.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace CloudStorageService.Local
{
    internal class LocalFile : LocalEntry, ICloudFile, ICloudEntry, ICloudFileReadWrite
    {
        private Int64 _fileSize;

        public Int64 FileSize
        {
            get
            {
                return this._fileSize;
            }
        }

        public LocalFile(ShellAPI.IShellItem item, ICloudFolder parent, LocalService service)
            : base(item, parent, service)
        {
        }

        public LocalFile(ShellAPI.IShellItem item, ICloudFolder parent, LocalService service, LocalEntry oldEntry)
            : base(item, parent, service, oldEntry)
        {
        }

        /// <summary>
        /// Runs from the base constructor, before this class's constructor body, so it must not
        /// depend on anything that body sets.
        /// </summary>
        protected override void LoadProperty(ShellAPI.IShellItem2 item2)
        {
            if (_oldEntry != null)
            {
                if (_oldEntry is LocalFile)
                {
                    // A file made from an older file keeps that file's size; an old entry of
                    // another type gets the size read from the new item.
                    this._fileSize = (_oldEntry as LocalFile).FileSize;
                }
                else
                {
                    // GetFileSize gives 0 on failure, and its unsigned result is cast to the
                    // signed size field.
                    this._fileSize = (long)LocalAPI.GetFileSize(item2);
                }

                this._createdDate = _oldEntry.CreateDate;
                this._updatedDate = _oldEntry.ModifiedDate;
            }
            else
            {
                base.LoadProperty(item2);

                // The LoadProperty will be called from base class but virtual member function will be access the overrided member function,
                // so the FileSize initialization need to put after base.LoadProperty at least.
                this._fileSize = (long)LocalAPI.GetFileSize(item2);
            }
        }
        public Task ReadStream(Func<long, Stream, Task> readAction, long rangeOffset, long rangeSize, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Hands the shell item returned by a rename, move or copy to the service, which wraps it
        /// as a file under the given parent.
        /// </summary>
        protected override ICloudEntry CreateFileOperationItem(ShellAPI.IShellItem movedItem, ICloudFolder parent)
        {
            return this.Service.CreateFile(movedItem, parent);
        }

    }
}
