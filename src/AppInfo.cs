/*
 * The program's own version, read once from the executing assembly. Version is the three-field
 * text shown to the user and sent to the server; VersionObj is the same value for comparisons.
 */
using System.Reflection;

namespace CapNhatBC2
{
    public static class AppInfo
    {
        public static readonly System.Version VersionObj = Assembly.GetExecutingAssembly().GetName().Version;
        public static readonly string Version = VersionObj.ToString(3);
    }
}
