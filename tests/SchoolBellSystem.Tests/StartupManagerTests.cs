/*
 * Checks StartupManager against the current user's Run key. The test seeds three values: a stale
 * path under the app's own value name, another bell entry quoting a copy of the exe, and an
 * unrelated entry. Enabling and sanitising must rewrite the app's value to the running exe in
 * quotes, drop the other bell entry and keep the unrelated one. Disabling must turn startup off
 * again.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Xunit;

namespace SchoolBellSystem.Tests
{
    public class StartupManagerTests
    {
        // Mono keeps the current user's registry under HOME, which the run settings point at the
        // scratch folder.
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void Autorun_NamesThisExe_RemovesOtherBellEntries_AndTurnsOff()
        {
            string exe = Process.GetCurrentProcess().MainModule.FileName;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // A value pointing at some other location does not count as enabled, so
                // IsStartupEnabled compares against the running exe.
                key.SetValue("SchoolBellSystem", @"C:\Moved\SchoolBellSystem.exe");
                key.SetValue("OldBellCopy", @"""C:\Old\SchoolBellSystem.exe"" --minimized");
                key.SetValue("Other", @"C:\Tools\other.exe");
            }
            try
            {
                Assert.False(StartupManager.IsStartupEnabled());

                StartupManager.SetStartup(true);
                StartupManager.SanitizeDuplicateAutorunKeys();

                Assert.True(StartupManager.IsStartupEnabled());
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    Assert.Equal("\"" + exe + "\"", key.GetValue("SchoolBellSystem"));
                    Assert.Null(key.GetValue("OldBellCopy"));
                    Assert.Equal(@"C:\Tools\other.exe", key.GetValue("Other"));
                }

                StartupManager.SetStartup(false);
                Assert.False(StartupManager.IsStartupEnabled());
            }
            finally
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The finally removes the extra seed values even when an assert failed;
                    // DeleteValue with false does not throw if a value is already gone.
                    key.DeleteValue("Other", false);
                    key.DeleteValue("OldBellCopy", false);
                }
            }
        }
    }
}
