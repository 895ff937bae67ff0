// The host's part: create a picker through LocalPickerCreator, open its root and list it; or search a folder.
using System;
using System.Linq;
using System.Threading.Tasks;
using CloudStoragePicker;
using CloudStoragePicker.Local;
using CloudStorageService;
using CloudStorageService.Local;

/// <summary>
/// Hands the library the default thread-pool scheduler under the property name STATaskScheduler.
/// </summary>
class HostThread : IExternalThread
{
    public TaskScheduler STATaskScheduler { get { return TaskScheduler.Default; } }
}

static class Program
{
    static void Print(IPickerEntry entry, string indent)
    {
        Console.WriteLine(indent + (entry is IPickerFolder ? "[folder] " : "[file]   ") + entry.DisplayName + "  (" + entry.GetType().Name + ")");
    }

    static int Main(string[] args)
    {
        // Registered before any service or picker is created.
        ExternalManager.ExternalThread = new HostThread();
        // Taken only for "search" followed by a text. A lone "search" falls through to Enum.Parse
        // below, which throws.
        if (args.Length > 1 && args[0] == "search")
        {
            // search TEXT [FOLDER]: the folder's subtree searched by name, hits printed as they come
            var folder = (ICloudFolderSearchFiles)ServiceFactory.Create(KnownFolderKey.Computer).GetFolderById(args.Length > 2 ? args[2] : @"C:", null);
            // The cast throws if the folder cannot search by name. Without a folder argument the
            // search starts at "C:", and .Result blocks until the search ends.
            ICloudEntry[] hits = folder.SearchFiles(args[1], null, batch => Console.WriteLine(string.Join(Environment.NewLine, batch.Select(e => "  " + e.Id)))).Result;
            Console.WriteLine(hits.Length + " found");
            return 0;
        }
        // Enum.Parse matches case-sensitively, so "Library" gives PickerType.Library; with no
        // argument the type is Computer.
        var type = args.Length > 0 ? (PickerType)Enum.Parse(typeof(PickerType), args[0]) : PickerType.Computer;
        Picker picker = new LocalPickerCreator(null, 1, type.ToString(), type, 260, 0).CreatePicker();
        // Builds the service, signs in with no auth handler, and wraps the AllFolder known folder
        // as the root, with "0" as its sort index.
        BaseRootPickerFolder root = picker.OpenRootFolder(null, new IconImages(), "0").Result;
        Console.WriteLine(root.DisplayName + "  (" + root.GetType().Name + ")");
        // Loads the root first when it is not yet loaded; IntPtr.Zero passes no owner window.
        IPickerEntry[] children = root.List(IntPtr.Zero).Result;
        foreach (IPickerEntry child in children)
            Print(child, "  ");
        // Only the first child folder is listed one level deeper; when there is none, nothing more
        // is printed.
        var first = children.OfType<IPickerFolder>().FirstOrDefault();
        if (first != null)
        {
            Console.WriteLine(first.DisplayName);
            foreach (IPickerEntry child in first.List(IntPtr.Zero).Result)
                Print(child, "  ");
        }
        return 0;
    }
}
