// Stand-ins for what Mono lacks: COM release and pointer calls for the shell stand-in's plain objects.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Real = System.Runtime.InteropServices.Marshal;

namespace ShellAPI
{
    /// <summary>Pointers handed out for the stand-in's objects (as COM hands out interface pointers).</summary>
    static class ObjectPointers
    {
        internal static IntPtr Get(object o) => GCHandle.ToIntPtr(GCHandle.Alloc(o));
        internal static object Find(IntPtr p) => GCHandle.FromIntPtr(p).Target;
        internal static void Free(IntPtr p) => GCHandle.FromIntPtr(p).Free();
    }
}

namespace CloudStorageService.Local
{
    /// <summary>
    /// Stand-in for System.Runtime.InteropServices.Marshal in the project's namespaces: Mono's Marshal refuses
    /// objects that are not COM objects, so the release and pointer calls serve the shell stand-in's objects;
    /// memory calls go to the real Marshal.
    /// </summary>
    internal static class Marshal
    {
        public static int ReleaseComObject(object o) => Real.IsComObject(o) ? Real.ReleaseComObject(o) : 0;
        public static int FinalReleaseComObject(object o) => Real.IsComObject(o) ? Real.FinalReleaseComObject(o) : 0;
        public static object GetObjectForIUnknown(IntPtr pUnk) => ShellAPI.ObjectPointers.Find(pUnk);
        public static object GetTypedObjectForIUnknown(IntPtr pUnk, Type t)
        {
            object o = ShellAPI.ObjectPointers.Find(pUnk);
            return t.IsInstanceOfType(o) ? o : null;
        }
        public static int Release(IntPtr pUnk)
        {
            ShellAPI.ObjectPointers.Free(pUnk);
            return 0;
        }
        public static void FreeCoTaskMem(IntPtr ptr) => Real.FreeCoTaskMem(ptr);
        public static IntPtr StringToHGlobalUni(string s) => Real.StringToHGlobalUni(s);
        public static void FreeHGlobal(IntPtr hglobal) => Real.FreeHGlobal(hglobal);
    }
}

namespace CloudStoragePicker
{
    /// <summary>
    /// Stand-in for System.IO.DriveInfo in the picker's namespaces: Mono's DriveInfo knows no drive letters.
    /// The drives are the stand-in shell's (SHELLAPI_ROOT/Drives/C is C:\), fixed and ready, with the free and
    /// total space of the disk that holds each drive's folder.
    /// </summary>
    internal sealed class DriveInfo
    {
        readonly string _folder;

        public DriveInfo(string driveName)
        {
            if (string.IsNullOrEmpty(driveName) || !char.IsLetter(driveName[0]))
                throw new System.ArgumentException("not a drive name", nameof(driveName));
            Name = char.ToUpperInvariant(driveName[0]) + @":\";
            _folder = System.IO.Path.Combine(ShellAPI.ShellItem.Root, "Drives", Name.Substring(0, 1));
        }

        public string Name { get; }
        public System.IO.DriveType DriveType { get { return IsReady ? System.IO.DriveType.Fixed : System.IO.DriveType.NoRootDirectory; } }
        public bool IsReady { get { return System.IO.Directory.Exists(_folder); } }
        public long TotalFreeSpace { get { return Disk.AvailableFreeSpace; } }
        public long TotalSize { get { return Disk.TotalSize; } }

        System.IO.DriveInfo Disk
        {
            get
            {
                string full = System.IO.Path.GetFullPath(_folder);
                return System.IO.DriveInfo.GetDrives().Where(d => d.IsReady && full.StartsWith(d.RootDirectory.FullName))
                    .OrderByDescending(d => d.RootDirectory.FullName.Length).First();
            }
        }

        public static DriveInfo[] GetDrives()
        {
            string drives = System.IO.Path.Combine(ShellAPI.ShellItem.Root, "Drives");
            if (!System.IO.Directory.Exists(drives)) return new DriveInfo[0];
            return System.IO.Directory.GetDirectories(drives).Select(d => new DriveInfo(System.IO.Path.GetFileName(d))).ToArray();
        }
    }

    /// <summary>Stand-in for System.IO.File in the picker's namespaces: Windows paths of the stand-in's drives
    /// and shares open the machine folder's files.</summary>
    internal static class File
    {
        public static System.IO.FileStream OpenRead(string path)
        {
            var item = ShellAPI.ShellItem.Parse(path);
            return System.IO.File.OpenRead(item?.RealPath ?? path);
        }
    }
}
