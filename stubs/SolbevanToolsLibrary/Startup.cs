// Stand-in for the maker's SolbevanToolsLibrary (not served): autostart through the user's Run key in the registry.
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace SolbevanToolsLibrary
{
    public static class Startup
    {
        private const string RUN_KEY_PATH = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>True when the Run value <paramref name="name"/> starts <paramref name="exePath"/>; null when the key can't be read.</summary>
        public static bool? GetAutostartEnabled(string name, string exePath)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RUN_KEY_PATH))
                {
                    if (key == null)
                    {
                        return null;
                    }

                    var value = key.GetValue(name) as string;
                    return value != null && value.IndexOf(exePath, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Reading autostart failed: " + ex);
                return null;
            }
        }

        public static void SetAutostartEnabled(bool enabled, string name, string exePath)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RUN_KEY_PATH))
            {
                if (enabled)
                {
                    key.SetValue(name, "\"" + exePath + "\"");
                }
                else
                {
                    key.DeleteValue(name, false);
                }
            }
        }
    }
}
