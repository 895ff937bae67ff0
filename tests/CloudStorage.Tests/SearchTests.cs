/*
 * Checks recursive name search from a folder of the local computer service, against a file tree
 * that Machine builds afresh for each test and that Dispose releases. Searches start at C:\Docs,
 * so the file directly under C: and the Backup folder lie outside the searched tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using CloudStorageService.Local;
using Xunit;

namespace CloudStorage.Tests
{
    public class SearchTests : IDisposable
    {
        readonly Machine _machine = new Machine();
        readonly ICloudFolderSearchFiles _docs;
        readonly ICloudService _service;

        public SearchTests()
        {
            _machine.File("Drives/C/Docs/Report.txt");
            _machine.File("Drives/C/Docs/notes.txt");
            _machine.File("Drives/C/Docs/2025/q1 report.pdf");
            _machine.File("Drives/C/Docs/2025/Reports/summary.txt");
            _machine.File("Drives/C/Docs/.report-draft.txt");
            _machine.File("Drives/C/outside report.txt");
            _machine.Dir("Drives/C/Backup");
            _service = ServiceFactory.Create(KnownFolderKey.Computer);
            // The cast requires the folder returned for C:\Docs to support searching; if it does
            // not, every test fails here in the constructor.
            _docs = (ICloudFolderSearchFiles)_service.GetFolderById(@"C:\Docs", null);
        }

        public void Dispose() => _machine.Dispose();

        [Fact]
        public void MatchesAtEveryDepthGoToTheCallbackAndTheResult()
        {
            var handed = new List<ICloudEntry>();
            ICloudEntry[] result = _docs.SearchFiles("report", null, entries => handed.AddRange(entries)).Result;

            // Matching ignores case and includes folders, while the dot-prefixed draft and
            // notes.txt are left out; both lists are sorted so the order the search yields does
            // not matter.
            var expected = new[] { @"C:\Docs\2025\q1 report.pdf", @"C:\Docs\2025\Reports", @"C:\Docs\Report.txt" };
            Assert.Equal(expected, result.Select(e => e.Id).OrderBy(id => id));
            Assert.Equal(expected, handed.Select(e => e.Id).OrderBy(id => id));
            Assert.IsAssignableFrom<ICloudFolder>(result.Single(e => e.Name == "Reports"));

            ICloudEntry hit = result.Single(e => e.Name == "Report.txt");
            // Parent is read only after Load has completed.
            hit.Load().Wait();
            Assert.Equal(@"C:\Docs", hit.Parent.Id);
            ICloudEntry copy = hit.Copy(_service.GetFolderById(@"C:\Backup", null)).Result;
            Assert.Equal(@"C:\Backup\Report.txt", copy.Id);
            Assert.True(File.Exists(Path.Combine(_machine.Root, "Drives/C/Backup/Report.txt")));
        }

        [Fact]
        public void WithoutACallbackTheResultIsNullAndACancelledTokenCancelsAndAFailureFails()
        {
            // With no callback the task still completes, but its result is null.
            Assert.Null(_docs.SearchFiles("report", null, null).Result);

            // An exception thrown by the callback faults the task, and Wait wraps it as the inner
            // exception.
            var failed = Assert.Throws<AggregateException>(() => _docs.SearchFiles("report", null, entries => throw new InvalidOperationException()).Wait());
            Assert.IsType<InvalidOperationException>(failed.InnerException);

            // The token is cancelled before the call, so the task ends Canceled; the timeout keeps
            // a hang from stalling the run.
            Task<ICloudEntry[]> cancelled = _docs.SearchFiles("report", null, entries => { }, new CancellationToken(true));
            Assert.Throws<AggregateException>(() => cancelled.Wait(TimeSpan.FromSeconds(10)));
            Assert.True(cancelled.IsCanceled);
        }
    }
}
