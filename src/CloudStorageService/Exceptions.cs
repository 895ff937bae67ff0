/*
 * Defines exception types for storage failures, so callers can tell a missing entry, denied
 * access, a cancelled or ignored operation and other cases apart by type.
 */
using System;

namespace CloudStorageService
{
    public class CloudFileNotFoundException : Exception
    {
        /// <summary>
        /// Name keeps the missing item; Picker.OpenRootFolder passes the picker's name when its
        /// service has no root.
        /// </summary>
        public CloudFileNotFoundException(string name) : base("Not found: " + name) { Name = name; }
        public string Name { get; }
    }

    public class CloudFolderNotFoundException : Exception { }

    public class CloudAccessDeniedException : Exception
    {
        public CloudAccessDeniedException(string message) : base(message) { }
    }

    public class CloudCreateFileNotSupportException : Exception { }

    public class CloudLibraryNotIncludeFolderException : Exception { }

    public class CloudNameTooLongException : Exception { }

    public class CloudNoNetworkConnnectionException : Exception
    {
        public CloudNoNetworkConnnectionException(string message) : base(message) { }
    }

    public class CloudOperationCancelledByUserException : Exception
    {
        public CloudOperationCancelledByUserException(string message) : base(message) { }
    }

    public class CloudOperationIgnoredByUserException : Exception
    {
        public CloudOperationIgnoredByUserException(string message) : base(message) { }
    }

    public class CloudShellUnknownException : Exception
    {
        /// <summary>
        /// The code becomes HResult and appears in the message as eight hex digits. For example,
        /// -2147024891 gives "Shell error 0x80070005".
        /// </summary>
        public CloudShellUnknownException(int errorCode) : base("Shell error 0x" + errorCode.ToString("X8")) { HResult = errorCode; }
    }

    public class CloudUnspecifiedException : Exception
    {
        public CloudUnspecifiedException(string message) : base(message) { }
    }
}
