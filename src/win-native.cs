/*
 * Declares the Win32 SetDllDirectory entry point and holds the process-wide login session state in
 * static fields. The Session fields are read by the UI and the logging code, for example the name
 * shown in the greeting and the user written in the log.
 */
using System;
using System.Runtime.InteropServices;

namespace CapNhatBC2
{
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetDllDirectory(string lpPathName);
    }
}

namespace CapNhatBC2
{
    /// <summary>Phiên đăng nhập hiện tại.</summary>
    public static class Session
    {
        public static string User;              // ten dang nhap
        public static string FullName;          // ho va ten
        public static bool Offline = false;     // làm việc offline tạm thời
        public static DateTime OfflineUntilUtc = DateTime.MinValue;
        public static string Bot;
        public static Api.UpdateDto PendingUpdate;
    }
}
