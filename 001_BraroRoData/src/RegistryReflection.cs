using Microsoft.Win32;

namespace RegistryReflectionDataAccess
{
    /// <summary>
    /// Opens registry keys in an explicit registry view, whatever the bitness of the process.
    /// </summary>
    public static class RegistryReflection
    {
        public enum RegWow64Options
        {
            KEY_WOW64_64KEY = 0x0100,
            KEY_WOW64_32KEY = 0x0200
        }

        /// <summary>
        /// Returns the sub key of hive in the view that options names, or null when it is absent.
        /// </summary>
        public static RegistryKey OpenSubKey(RegistryKey hive, string subKey, bool writable, RegWow64Options options)
        {
            RegistryView view = options == RegWow64Options.KEY_WOW64_64KEY ? RegistryView.Registry64 : RegistryView.Registry32;
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey((RegistryHive)System.Enum.Parse(typeof(RegistryHive), hive.Name.Replace("HKEY_", "").Replace("_", ""), true), view))
                return baseKey.OpenSubKey(subKey, writable);
        }
    }
}
