/*
 * Represents a shell link file whose target details are read lazily. Each target property first
 * calls CheckLinkParsed. On first use it runs LocalAPI.ParseLink on an STA task and blocks until
 * every target field is filled, then sets a flag so later reads return the cached values.
 */
using ShellAPI;
using System.Threading.Tasks;

namespace CloudStorageService.Local
{
    internal class LocalLinkFile : LocalFile, ILinkFile
    {
        /// <summary>
        /// All target fields keep their defaults (false or null) until the link is parsed.
        /// </summary>
        private bool _linkParsed, _targetIsFileSystemFolder, _targetIsFileSystemFile;
        private string _targetParseName;
        private string _targetSystemPath;
        private IShellItem _targetShellItem;

        public LocalLinkFile(IShellItem item, ICloudFolder parent, LocalService service)
            : base(item, parent, service)
        {
            _linkParsed = false;
            _targetIsFileSystemFolder = false;
        }


        public LocalLinkFile(IShellItem item, ICloudFolder parent, LocalService service, LocalEntry oldFile)
            : base(item, parent, service, oldFile)
        {
            _linkParsed = false;
            _targetIsFileSystemFolder = false;
        }


        public bool TargetIsFileSystemFolder
        {
            get
            {
                CheckLinkParsed();
                return _targetIsFileSystemFolder;
            }
        }


        public bool TargetIsFileSystemFile
        {
            get
            {
                CheckLinkParsed();
                return _targetIsFileSystemFile;
            }
        }


        public string TargetParseName
        {
            get
            {
                CheckLinkParsed();
                return _targetParseName;
            }
        }


        public string TargetSystemPath
        {
            get
            {
                CheckLinkParsed();
                return _targetSystemPath;
            }
        }


        /// <summary>
        /// Exposed as object; the value is the shell item that ParseLink produced for the target.
        /// </summary>
        public object TargetShellItem
        {
            get
            {
                CheckLinkParsed();
                return _targetShellItem;
            }
        }


        private void CheckLinkParsed()
        {
            if (!_linkParsed)
            {
                // Wait blocks the calling thread. If ParseLink throws, Wait throws
                // AggregateException and the flag stays false, so the next property read tries
                // again.
                Task.Factory.StartNewTaskInSTA(() => LocalAPI.ParseLink(_item, out _targetParseName, out _targetSystemPath, out _targetIsFileSystemFile, out _targetIsFileSystemFolder, out _targetShellItem)).Wait();
                _linkParsed = true;
            }
        }
    }
}
