/*
 * Tests the Computer picker's quotas, parse roots, icons, thumbnails and date-taken values. The
 * machine folder has notes.txt, a 40x20 PNG and a JPEG whose EXIF data is written by hand, plus an
 * empty drive D:. WriteJpegTaken builds that EXIF block and puts it right after the JPEG start
 * marker.
 */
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
            // A 40x20 image, so the expected thumbnail keeps a 2:1 aspect ratio.
            using (var bitmap = new Bitmap(40, 20))
                bitmap.Save(System.IO.Path.Combine(_machine.Dir("Drives/C"), "pic.png"));
            // The date string must be exactly 19 characters, because WriteJpegTaken writes a fixed
            // count of 20 (19 plus the terminator).
            WriteJpegTaken(System.IO.Path.Combine(_machine.Root, "Drives/C/photo.jpg"), "2021:06:05 14:30:00");
        }

        /// <summary>A JPEG whose EXIF block (IFD0 -> Exif IFD) holds DateTimeOriginal (0x9003).</summary>
        static void WriteJpegTaken(string path, string taken)
        {
            byte[] jpeg;
            using (var bitmap = new Bitmap(8, 8))
            using (var ms = new System.IO.MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                jpeg = ms.ToArray();
            }
            // Builds a little-endian TIFF block; every offset written into it counts from the
            // start of this stream.
            var tiff = new System.IO.MemoryStream();
            var w = new System.IO.BinaryWriter(tiff);
            // The first IFD starts at offset 8, right after the 8-byte header.
            w.Write(new byte[] { 0x49, 0x49, 0x2A, 0x00 }); w.Write(8);
            // One IFD0 entry pointing to the Exif IFD at 26: 8 (header) + 2 (count) + 12 (entry) +
            // 4 (next-IFD offset).
            w.Write((ushort)1); w.Write((ushort)0x8769); w.Write((ushort)4); w.Write(1); w.Write(26); w.Write(0);
            // One Exif entry whose 20-byte ASCII value sits at 44: 26 + 2 + 12 + 4.
            w.Write((ushort)1); w.Write((ushort)0x9003); w.Write((ushort)2); w.Write(20); w.Write(44); w.Write(0);
            w.Write(System.Text.Encoding.ASCII.GetBytes(taken + "\0"));
            // The APP1 length field counts its own 2 bytes, the 6-byte "Exif\0\0" header and the
            // TIFF block, but not the marker.
            int length = 2 + 6 + (int)tiff.Length;
            var app1 = new byte[] { 0xFF, 0xE1, (byte)(length >> 8), (byte)length }.Concat(System.Text.Encoding.ASCII.GetBytes("Exif\0\0")).Concat(tiff.ToArray());
            // Puts the APP1 segment right after the first two bytes, the JPEG start-of-image
            // marker.
            System.IO.File.WriteAllBytes(path, jpeg.Take(2).Concat(app1).Concat(jpeg.Skip(2)).ToArray());
        }

        public void Dispose() => _machine.Dispose();

        [Fact]
        public void ComputerQuotaSumsFixedDrivesAndADriveReportsItsOwn()
        {
            var root = ComputerPickerTests.OpenRoot(PickerType.Computer);
            root.GetQuota().Wait();
            var disk = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(_machine.Root));
            Assert.True(root.QuotaAvaliable);
            // C: and D: both live on the disk that holds the machine folder, so the summed total
            // is twice that disk's size.
            Assert.Equal(2 * disk.TotalSize, root.QuotaTotal);
            // Used space is total minus free.
            Assert.Equal(root.QuotaTotal - root.QuotaFree, root.QuotaUsed);
            var drive = (BasePickerFolder)root.List(IntPtr.Zero).Result[0];
            Assert.True(drive.HasQuota);
            drive.GetQuota().Wait();
            // A single drive reports the size of its own disk.
            Assert.Equal(disk.TotalSize, drive.QuotaTotal);
        }

        [Fact]
        public void ParseRootsByDisplayNameOrName()
        {
            var root = ComputerPickerTests.OpenRoot(PickerType.Computer);
            // Parse names are the root name, then drives with a trailing backslash, then drives
            // without it.
            Assert.Equal(new[] { "Computer", @"C:\", @"D:\", "C:", "D:" }, root.ParserRootFoldersNames);
            // Parse-root lookup ignores case and accepts either drive form; an absent drive
            // returns null.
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
            // Every file icon loads at 16 pixels wide.
            Assert.All(files, f => Assert.Equal(16, f.Icon.Width));
            var picture = files.Single(f => f.Name == "pic.png");
            // The 40x20 picture becomes a 96x48 thumbnail, the same 2.4 scale on both axes.
            Assert.Equal(new Size(96, 48), picture.Thumbnail.Size);
            // A text file gets no thumbnail.
            Assert.Null(files.Single(f => f.Name == "notes.txt").Thumbnail);

            // A file with no EXIF date, such as the PNG or the text file, reports
            // DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, picture.LoadDateTaken().Result);
            Assert.Equal(new DateTime(2021, 6, 5, 14, 30, 0), files.Single(f => f.Name == "photo.jpg").LoadDateTaken().Result);
            Assert.Equal(DateTime.MinValue, files.Single(f => f.Name == "notes.txt").LoadDateTaken().Result);
            // With an already cancelled token, LoadDateTaken ends as a cancelled task.
            Assert.True(picture.LoadDateTaken(new CancellationToken(true)).ContinueWith(t => t.IsCanceled).Result);
        }
    }
}
