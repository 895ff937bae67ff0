/*
 * A library file that is also a link, with its target resolved lazily. Every target property first
 * calls CheckLinkParsed, which on first use runs LocalAPI.ParseLink on an STA thread, waits for it
 * and keeps all five results in fields. Later reads return the stored values without parsing
 * again.
 */
using ShellAPI;
using System.Threading.Tasks;

namespace CloudStorageService.Local
{
    abstract class LibraryTypeLinkFile : LibraryTypeFile, ILinkFile
    {
        private bool _linkParsed;
        private bool _targetIsFileSystemFolder;
        private bool _targetIsFileSystemFile;
        private string _targetParseName;
        private string _targetSystemPath;
        private IShellItem _targetShellItem;

        public LibraryTypeLinkFile(IShellItem item, LibraryTypeFolderBase parent, LocalService service) : base(item, parent, service)
        {
            _linkParsed = false;
            _targetIsFileSystemFolder = false;
        }

        public LibraryTypeLinkFile(IShellItem item, LocalService service, string path) : base(item, service, path)
        {
            _linkParsed = false;
        }

        public bool TargetIsFileSystemFolder { get { CheckLinkParsed(); return _targetIsFileSystemFolder; } }
        public bool TargetIsFileSystemFile { get { CheckLinkParsed(); return _targetIsFileSystemFile; } }

        public string TargetParseName { get { CheckLinkParsed(); return _targetParseName; } }

        public string TargetSystemPath { get { CheckLinkParsed(); return _targetSystemPath; } }

        public object TargetShellItem { get { CheckLinkParsed(); return _targetShellItem; } }

        private void CheckLinkParsed()
        {
            // The flag is set only after Wait returns, so if the wait throws it stays false and
            // the next property read parses again.
            if (!_linkParsed)
            {
                //执行在single-threaded apartment（STA）线程
                Task.Factory.StartNewTaskInSTA(() =>
                {
                    // The out arguments write straight into this object's fields from inside the
                    // lambda, so every value is in place once Wait returns.
                    LocalAPI.ParseLink(_item,
                        out _targetParseName, out _targetSystemPath, out _targetIsFileSystemFile, out _targetIsFileSystemFolder, out _targetShellItem);
                }).Wait();

                _linkParsed = true;
            }
        }
    }
}
