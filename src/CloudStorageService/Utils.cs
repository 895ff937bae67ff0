/*
 * Holds three shell class-ID parsing strings, an operating-system build test, a debug trace
 * helper, and the host-set threads on whose STA schedulers work can continue.
 */
using System;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public static class Utils
    {
        public const string CLSID_MY_COMPUTER = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
        public const string CLSID_HOMEGROUP = "::{B4FB3F98-C1EA-428d-A78A-D1F5659CBA93}";
        public const string CLSID_QUICKACCESS = "::{679f85cb-0220-4080-b29b-5540cc05aab6}";
    }

    public static class UIFeature
    {
        /// <summary>Windows 11 22H2 (build 22621) or later.</summary>
        public static bool Windows11_22H2OrGreater
        {
            get
            {
                // Both tests must pass: the platform must be NT, and Version compares component by
                // component. So 10.0.22621 and any later build or version pass, while 10.0.22000
                // fails.
                return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(10, 0, 22621);
            }
        }
    }

    public static class LogExtension
    {
        public static void TraceLoggingDebugInfo(string message)
        {
            System.Diagnostics.Trace.WriteLine(message);
        }
    }

    /// <summary>An STA thread of the host, on whose scheduler work can be continued.</summary>
    public interface IExternalThread
    {
        TaskScheduler STATaskScheduler { get; }
    }

    public interface IExternalThread2
    {
        TaskScheduler STATaskScheduler2 { get; }
    }

    /// <summary>What the host hands in at start-up.</summary>
    public static class ExternalManager
    {
        /// <summary>
        /// Static and unset by default, so both read as null until the host assigns them at
        /// start-up.
        /// </summary>
        public static IExternalThread ExternalThread { get; set; }
        public static IExternalThread2 ExternalThread2 { get; set; }
    }
}
