/*
 * Checks, against the real current-user registry, that the default-app settings are written, read
 * and reset per extension, and that an IsChecked change reaches checkedChange only when the value
 * really changes. The registry test keeps a list of the subkeys under Classes before it starts,
 * and its finally block deletes only the ones made during the test.
 */
using System.Collections.Generic;
using System.Linq;
using HeicViewer.Models;
using HeicViewer.Utils;
using Microsoft.Win32;
using Xunit;

namespace HeicViewer.Tests
{
    public class SettingsTests
    {
        private const string Classes = @"Software\Classes\";

        /// <summary>
        /// Gives the default value of a key under Classes, or null when that key is absent.
        /// </summary>
        private static object DefaultOf(string key)
        {
            using (RegistryKey opened = Registry.CurrentUser.OpenSubKey(Classes + key))
            {
                return opened?.GetValue("");
            }
        }

        [Fact]
        public void DefaultAppIsSetAndResetPerExtension()
        {
            // Taken before anything is written, so that cleanup removes keys made by the test and
            // keeps the ones that were already there.
            string[] before = Registry.CurrentUser.CreateSubKey(Classes).GetSubKeyNames();
            try
            {
                // Stands for an extension that another app holds, which a reset must leave as it
                // is.
                using (RegistryKey other = Registry.CurrentUser.CreateSubKey(Classes + ".hvtestother"))
                {
                    other.SetValue("", "Other.App");
                }

                DefaultAppManager.SetDefaultAppForExts(new[] { ".hvtesta", ".hvtestb" });
                Assert.True(DefaultAppManager.IsDefaultAppForExt(".hvtesta"));
                Assert.True(DefaultAppManager.IsDefaultAppForExt(".hvtestb"));
                Assert.False(DefaultAppManager.IsDefaultAppForExt(".hvtestother"));
                // Follows the extension's default value, the ProgId, to that ProgId's open
                // command.
                string command = (string)DefaultOf(DefaultOf(".hvtesta") + @"\shell\open\command");
                Assert.Equal("\"" + typeof(DefaultAppManager).Assembly.Location + "\" \"%1\"", command);

                // .hvtestmissing has no key, so OpenSubKey returns null and the reset skips it.
                DefaultAppManager.ResetDefaultAppForExts(new[] { ".hvtesta", ".hvtestother", ".hvtestmissing" });
                Assert.False(DefaultAppManager.IsDefaultAppForExt(".hvtesta"));
                Assert.True(DefaultAppManager.IsDefaultAppForExt(".hvtestb"));
                Assert.Equal("Other.App", DefaultOf(".hvtestother"));
            }
            finally
            {
                foreach (string made in Registry.CurrentUser.CreateSubKey(Classes).GetSubKeyNames().Except(before))
                {
                    Registry.CurrentUser.DeleteSubKeyTree(Classes + made);
                }
            }
        }

        [Fact]
        public void OnlyAChangeOfIsCheckedIsHandedOn()
        {
            var handed = new List<bool>();
            var notified = new List<string>();
            var ext = new DefaultAppExtention { ExtName = ".heic" };
            ext.checkedChange = sender => handed.Add(sender.IsChecked);
            ext.PropertyChanged += (sender, e) => notified.Add(e.PropertyName);

            ext.IsChecked = true;
            // Setting true again is no change, so handed gets nothing here; the three assignments
            // hand on only true and then false.
            ext.IsChecked = true;
            ext.IsChecked = false;
            Assert.Equal(new[] { true, false }, handed);

            notified.Clear();
            // Stores the value and raises a single IsChecked notification, but adds nothing to
            // handed.
            ext.SetCheckedInBatch(true);
            Assert.True(ext.IsChecked);
            Assert.Equal(new[] { true, false }, handed);
            Assert.Equal(new[] { "IsChecked" }, notified);
        }
    }
}
