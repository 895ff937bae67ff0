using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using CloudStoragePicker;
using CloudStoragePicker.PickerEntry;
using Xunit;

namespace CloudStorage.Tests
{
    public class PickerTests : IDisposable
    {
        readonly Machine _machine = new Machine();

        public PickerTests()
        {
            _machine.File("Drives/C/notes.txt");
            _machine.Dir("Drives/D");
            using (var bitmap = new Bitmap(40, 20))
                bitmap.Save(System.IO.Path.Combine(_machine.Dir("Drives/C"), "pic.png"));
        }

        public void Dispose() => _machine.Dispose();

        [Fact]
        public void ComputerQuotaSumsFixedDrivesAndADriveReportsItsOwn()
        {
            var root = ComputerPickerTests.OpenRoot(PickerType.Computer);
            root.GetQuota().Wait();
            var disk = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(_machine.Root));
            Assert.True(root.QuotaAvaliable);
            Assert.Equal(2 * disk.TotalSize, root.QuotaTotal);
            Assert.Equal(root.QuotaTotal - root.QuotaFree, root.QuotaUsed);
            var drive = (BasePickerFolder)root.List(IntPtr.Zero).Result[0];
            Assert.True(drive.HasQuota);
            drive.GetQuota().Wait();
            Assert.Equal(disk.TotalSize, drive.QuotaTotal);
        }

        [Fact]
        public void ParseRootsByDisplayNameOrName()
        {
            var root = ComputerPickerTests.OpenRoot(PickerType.Computer);
            Assert.Equal(new[] { "Computer", @"C:\", @"D:\", "C:", "D:" }, root.ParserRootFoldersNames);
            Assert.Same(root, root.GetParseRootFolder("computer"));
            Assert.Equal(@"C:\", ((BasePickerFolder)root.GetParseRootFolder(@"c:\")).Entry.Id);
            Assert.Equal(@"D:\", ((BasePickerFolder)root.GetParseRootFolder("d:")).Entry.Id);
            Assert.Null(root.GetParseRootFolder("E:"));
            Assert.Equal(DefaultExpandStatus.Collapsed, ComputerPickerTests.OpenRoot(PickerType.Library, false).DefaultExpandStatus);
        }

        [Fact]
        public void IconsThumbnailsAndDateTaken()
        {
            var root = ComputerPickerTests.OpenRoot(PickerType.Computer);
            root.LoadIcon().Wait();
            Assert.NotNull(root.Icon);
            var c = (BasePickerFolder)root.List(IntPtr.Zero).Result[0];
            var files = c.List(IntPtr.Zero).Result.Cast<BasePickerFile>().ToArray();
            foreach (var f in files) f.LoadIcon().Wait();
            Assert.All(files, f => Assert.Equal(16, f.Icon.Width));
            var picture = files.Single(f => f.Name == "pic.png");
            Assert.Equal(new Size(96, 48), picture.Thumbnail.Size);
            Assert.Null(files.Single(f => f.Name == "notes.txt").Thumbnail);

            Assert.Equal(DateTime.MinValue, picture.LoadDateTaken().Result);
            Assert.True(picture.LoadDateTaken(new CancellationToken(true)).ContinueWith(t => t.IsCanceled).Result);
        }
    }
}
