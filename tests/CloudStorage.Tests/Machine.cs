/*
 * Gives each test a throwaway machine folder under the temp directory and points SHELLAPI_ROOT at
 * it. It also resets the show-hidden setting and installs a thread host. Tests shape the machine
 * with File and Dir, and Dispose deletes the whole tree. The environment variables are
 * process-wide, which is why the assembly disables parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using CloudStorageService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudStorage.Tests
{
    /// <summary>A machine folder of the test's making (SHELLAPI_ROOT), removed at the end.</summary>
    public class Machine : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps every test's machine folder separate.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "shellapi-test-" + Guid.NewGuid().ToString("N"));

        public Machine()
        {
            Environment.SetEnvironmentVariable("SHELLAPI_ROOT", Root);
            // Resets the show-hidden setting, so a value set by an earlier test does not carry
            // over.
            Environment.SetEnvironmentVariable("SHELLAPI_SHOW_HIDDEN", null);
            // Work meant for the STA scheduler goes through this host.
            ExternalManager.ExternalThread = new HostThread();
        }

        /// <summary>Writes a file (and its folders) under the machine folder, e.g. "Drives/C/a/b.txt".</summary>
        public string File(string path, string text = "x")
        {
            string full = Path.Combine(Root, path);
            // Creates any missing parent folders first, so deep paths can be written in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            System.IO.File.WriteAllText(full, text);
            return full;
        }

        public string Dir(string path)
        {
            return Directory.CreateDirectory(Path.Combine(Root, path)).FullName;
        }

        public void Dispose()
        {
            // Resets every directory's attributes to plain Directory, so a read-only attribute set
            // by a test cannot block the recursive delete.
            foreach (var f in Directory.GetFileSystemEntries(Root, "*", SearchOption.AllDirectories).Where(Directory.Exists))
                System.IO.File.SetAttributes(f, FileAttributes.Directory);
            Directory.Delete(Root, true);
        }

        class HostThread : IExternalThread
        {
            /// <summary>
            /// Returns the default scheduler, so work queued for an STA thread runs on the thread
            /// pool.
            /// </summary>
            public System.Threading.Tasks.TaskScheduler STATaskScheduler { get { return System.Threading.Tasks.TaskScheduler.Default; } }
        }
    }
}
