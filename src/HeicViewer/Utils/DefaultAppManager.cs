/*
 * Makes this program the default app for file extensions, for the current user only, under
 * HKCU\Software\Classes: one ProgID whose open command runs this program's exe with the file, and
 * each chosen extension's default value pointing at that ProgID.
 */
using Microsoft.Win32;

namespace HeicViewer.Utils
{
    public static class DefaultAppManager
    {
        private const string ClassesKey = @"Software\Classes\";
        private const string ProgId = "HeicViewer.Image";

        public static void SetDefaultAppForExts(string[] exts)
        {
            string exe = typeof(DefaultAppManager).Assembly.Location;
            using (RegistryKey command = Registry.CurrentUser.CreateSubKey(ClassesKey + ProgId + @"\shell\open\command"))
            {
                command.SetValue("", "\"" + exe + "\" \"%1\"");
            }

            foreach (string ext in exts)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ClassesKey + ext))
                {
                    key.SetValue("", ProgId);
                }
            }
        }

        /// <summary>
        /// Only an extension that points at this program is reset; one that another app holds is
        /// left alone.
        /// </summary>
        public static void ResetDefaultAppForExts(string[] exts)
        {
            foreach (string ext in exts)
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ClassesKey + ext, true))
                {
                    if (key != null && ProgId.Equals(key.GetValue("")))
                    {
                        key.DeleteValue("");
                    }
                }
            }
        }

        public static bool IsDefaultAppForExt(string ext)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ClassesKey + ext))
            {
                return key != null && ProgId.Equals(key.GetValue(""));
            }
        }
    }
}
