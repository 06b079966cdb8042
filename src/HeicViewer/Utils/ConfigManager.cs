/*
 * Settings kept per user under HKCU\Software\HeicViewer.
 */
using Microsoft.Win32;

namespace HeicViewer.Utils
{
    public static class ConfigManager
    {
        private const string SettingsKey = @"Software\HeicViewer";

        /// <summary>
        /// Records whether the rate window has been shown.
        /// </summary>
        public static void SetRateShowed(bool showed)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                key.SetValue("RateShowed", showed ? 1 : 0, RegistryValueKind.DWord);
            }
        }
    }
}
