// The host's part: create a picker through LocalPickerCreator, open its root and list it.
using System;
using System.Linq;
using System.Threading.Tasks;
using CloudStoragePicker;
using CloudStoragePicker.Local;
using CloudStorageService;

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
        ExternalManager.ExternalThread = new HostThread();
        var type = args.Length > 0 ? (PickerType)Enum.Parse(typeof(PickerType), args[0]) : PickerType.Computer;
        Picker picker = new LocalPickerCreator(null, 1, type.ToString(), type, 260, 0).CreatePicker();
        BaseRootPickerFolder root = picker.OpenRootFolder(null, new IconImages(), "0").Result;
        Console.WriteLine(root.DisplayName + "  (" + root.GetType().Name + ")");
        IPickerEntry[] children = root.List(IntPtr.Zero).Result;
        foreach (IPickerEntry child in children)
            Print(child, "  ");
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
