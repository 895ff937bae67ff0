/*
 * A local file entry whose icon and thumbnail are read from its shell item on an STA task.
 */
using System.Threading.Tasks;
using ShellAPI;
using CloudStorageService;
using System.Threading;
using CloudStoragePicker.V205;

namespace CloudStoragePicker.V205.PickerEntry
{
    class LocalPickerFile : BasePickerFile
    {
        public LocalPickerFile(string serviceName, Picker picker, ICloudFile entry, IPickerFolder parent, IconImages iconImages)
           : base(serviceName, picker, entry, parent, iconImages)
        { }

        public override Task LoadIcon(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTaskInSTA(() =>
            {
                // Cancellation is checked once, when the task starts. A default token always
                // loads, and a token already cancelled skips the shell calls. A cancel after this
                // point does not stop the load.
                if (!cancellationToken.CanBeCanceled || !cancellationToken.IsCancellationRequested)
                {
                    IShellItem shellItem = (_entry as ILocalItem).ShellItem;
                    LoadShellItemIcon(shellItem);
                    LoadShellItemThumbnail(shellItem);
                }
            });
        }
        protected override IPickerEntry CreateNewEntry(ICloudFile cloudEntry)
        {
            return new LocalPickerFile(_serviceName, _picker, cloudEntry, _parent, _iconImages);
        }
    }
}
