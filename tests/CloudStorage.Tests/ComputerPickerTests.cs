/*
 * Checks that the Computer picker lists drives first, and that each drive then lists its folders
 * and files. It builds a fake machine folder with two drives and opens the picker root over it.
 * The static OpenRoot helper is also used by the favorites, library, network and picker test
 * classes to open a root folder of any picker type.
 */
using System;
using System.Linq;
using CloudStoragePicker;
using CloudStoragePicker.Local;
using CloudStoragePicker.PickerEntry;
using Xunit;

namespace CloudStorage.Tests
{
    public class ComputerPickerTests : IDisposable
    {
        readonly Machine _machine = new Machine();

        public ComputerPickerTests()
        {
            _machine.File("Drives/C/Docs/report.txt");
            _machine.File("Drives/C/notes.txt");
            _machine.Dir("Drives/D");
        }

        public void Dispose() => _machine.Dispose();

        /// <summary>
        /// Blocks on the async open, so each caller gets a ready root folder of the requested
        /// picker type.
        /// </summary>
        internal static BaseRootPickerFolder OpenRoot(PickerType type, bool forcedExpanded = false)
        {
            Picker picker = new LocalPickerCreator(null, 7, type.ToString(), type, 260, 0).CreatePicker();
            return picker.OpenRootFolder(null, new IconImages(), "1", forcedExpanded).Result;
        }

        [Fact]
        public void ComputerPickerListsDrivesThenFoldersAndFiles()
        {
            BaseRootPickerFolder root = OpenRoot(PickerType.Computer);
            Assert.IsType<ComputerRootPickerFolder>(root);

            IPickerEntry[] drives = root.List(IntPtr.Zero).Result;
            Assert.All(drives, d => Assert.IsType<LocalPickerDriveFolder>(d));
            Assert.Equal(new[] { "C:", "D:" }, drives.Select(d => d.Name));

            // On drive C: the Docs folder comes first and notes.txt second, matching the type
            // checks below.
            IPickerEntry[] entries = ((IPickerFolder)drives[0]).List(IntPtr.Zero).Result;
            Assert.IsType<LocalPickerFolder>(entries[0]);
            Assert.IsType<LocalPickerFile>(entries[1]);
            // The file's full path is given in drive form (C:\...), not as its location under the
            // machine folder.
            Assert.Equal(@"C:\Docs\report.txt", ((IPickerFolder)entries[0]).List(IntPtr.Zero).Result.Single().FullPath);
        }
    }
}
