/*
 * Runs the maintenance cleanups against scratch folders and checks that each removes only stale
 * files of its own kind. Stale and Fresh each create a small file, the first backdated two days,
 * so each test can put files on both sides of the age check. A libc symlink builds a link out of
 * the temp folder for the full cleanup test. Two further tests read the Windows version summary
 * from a seeded registry key and check the audio health result when the device query fails.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Xunit;

namespace SchoolBellSystem.Tests
{
    // The full cleanup sweeps the whole temp folder and the working directory is process-wide, so
    // these tests run alone.
    [CollectionDefinition("SystemMaintenance", DisableParallelization = true)]
    public class SystemMaintenanceCollection { }

    [Collection("SystemMaintenance")]
    public class SystemMaintenanceTests
    {
        private static string Stale(string path)
        {
            File.WriteAllText(path, "x");
            // Backdating by two days is what these tests treat as stale, while Fresh keeps the
            // current write time.
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-2));
            return path;
        }

        private static string Fresh(string path)
        {
            File.WriteAllText(path, "x");
            return path;
        }

        /// <summary>
        /// Declared from libc because the test needs a real directory symbolic link; it returns 0
        /// on success, which the test asserts.
        /// </summary>
        [DllImport("libc")]
        private static extern int symlink(string target, string linkPath);

        [Fact]
        public void OfflineMediaCache_DeletesOnlyStaleUploadStagingFiles()
        {
            string basePath = Scratch.NewFolder();
            string shared = Directory.CreateDirectory(Path.Combine(basePath, "SharedMedia")).FullName;
            // Staging files carry the upload_ prefix and a .tmp extension; the fresh one and the
            // stale mp3 must both survive.
            string staleUpload = Stale(Path.Combine(shared, "upload_638000000000000000.tmp"));
            string freshUpload = Fresh(Path.Combine(shared, "upload_638000000000000001.tmp"));
            string staleSong = Stale(Path.Combine(shared, "assembly song.mp3"));

            int deleted = SystemMaintenanceManager.CleanOfflineMediaCache(basePath, 30);

            // Only the stale staging file is removed, so the count is exactly one.
            Assert.Equal(1, deleted);
            Assert.False(File.Exists(staleUpload));
            Assert.True(File.Exists(freshUpload));
            Assert.True(File.Exists(staleSong));
            // A base path without a SharedMedia folder returns 0 without throwing.
            Assert.Equal(0, SystemMaintenanceManager.CleanOfflineMediaCache(Path.Combine(basePath, "missing"), 30));
        }

        [Fact]
        public void UserDownloads_DeletesOnlyStalePartialDownloads()
        {
            // The user profile is HOME, which the run settings point at the scratch folder.
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // Guards that the profile really resolves under the temp folder, so the test fails
            // before creating or sweeping anything in a real Downloads folder.
            Assert.StartsWith(Path.GetFullPath(Path.GetTempPath()).TrimEnd('/'), Path.GetFullPath(downloads));
            Directory.CreateDirectory(downloads);
            string id = Guid.NewGuid().ToString("N");
            // The GUID name keeps these files apart from anything else there; an upper-case
            // .CRDOWNLOAD still counts as a partial download, and the .pdf shows ordinary files
            // are left alone.
            string stalePartial = Stale(Path.Combine(downloads, id + ".CRDOWNLOAD"));
            string freshPartial = Fresh(Path.Combine(downloads, id + ".part"));
            string staleDocument = Stale(Path.Combine(downloads, id + ".pdf"));
            try
            {
                // The returned count covers only files actually deleted, one here.
                int deleted = SystemMaintenanceManager.CleanUserDownloadsTempFiles();

                Assert.Equal(1, deleted);
                Assert.False(File.Exists(stalePartial));
                Assert.True(File.Exists(freshPartial));
                Assert.True(File.Exists(staleDocument));
            }
            finally
            {
                File.Delete(stalePartial);
                File.Delete(freshPartial);
                File.Delete(staleDocument);
            }
        }

        [Fact]
        public void StorageAndRamCleanup_DeletesStaleTempFiles_AndKeepsBrowserProfilesAndLinkedFoldersOnAutoRuns()
        {
            // Under Mono the Windows folders (Temp, Logs\CBS, Minidump...) resolve against the
            // working directory, so it is pointed at a scratch folder.
            string oldCwd = Directory.GetCurrentDirectory();
            string folder = Scratch.NewFolder();
            // A browser profile folder in the real temp path; its stale Cookies file must survive
            // the automatic run.
            string edgeProfile = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SchoolBellEdge_0")).FullName;
            string staleTemp = Stale(Path.Combine(folder, "old.tmp"));
            string freshTemp = Fresh(Path.Combine(folder, "new.tmp"));
            string staleEdge = Stale(Path.Combine(edgeProfile, "Cookies"));
            // A link in the temp folder to a folder outside it.
            string outside = Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LinkTarget_" + Guid.NewGuid().ToString("N"))).FullName;
            string staleOutside = Stale(Path.Combine(outside, "report.docx"));
            string link = Path.Combine(folder, "linked");
            // The link inside the scratch folder points out of it, and the stale file behind it
            // must survive, so the sweep must not follow the link.
            Assert.Equal(0, symlink(outside, link));
            try
            {
                // Set only after the files exist so that the Windows folders resolve to this
                // scratch folder; it is restored in finally because the directory is process-wide.
                Directory.SetCurrentDirectory(folder);

                // The true argument selects an automatic run, which the test name ties to keeping
                // browser profiles and linked folders.
                SystemMaintenanceManager.ExecuteStorageAndRamCleanup(true);

                Assert.False(File.Exists(staleTemp));
                Assert.True(File.Exists(freshTemp));
                Assert.True(File.Exists(staleEdge));
                Assert.True(File.Exists(staleOutside));
            }
            finally
            {
                Directory.SetCurrentDirectory(oldCwd);
                Directory.Delete(edgeProfile, true);
                // The link is removed before its target folder is deleted recursively.
                File.Delete(link);
                Directory.Delete(outside, true);
            }
        }

        [Fact]
        public void PcSummary_NamesWindows11ByItsBuild()
        {
            // LocalMachine is Mono's registry under the scratch folder (MONO_REGISTRY_PATH in the
            // run settings).
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                key.SetValue("ProductName", "Windows 10 Pro");
                key.SetValue("DisplayVersion", "23H2");
                key.SetValue("CurrentBuildNumber", "22631");
                // ProductName says Windows 10, but with build 22631 the summary reports Windows 11
                // while keeping the edition and DisplayVersion.
                Assert.Contains("Windows 11 Pro 23H2", HardwareInfoHelper.GetInstalledPcSummary());

                // With build 19045 the stored ProductName is used as it is.
                key.SetValue("CurrentBuildNumber", "19045");
                Assert.Contains("Windows 10 Pro 23H2", HardwareInfoHelper.GetInstalledPcSummary());
            }
        }

        [Fact]
        public void AudioHealth_WhenTheDeviceQueryFails_WarnsInsteadOfReportingHealthy()
        {
            // Core Audio is absent under Mono, so the query fails.
            AudioHealthStatus health = AudioHealthHelper.CheckAudioHealth();

            // A failed query must give an unhealthy status with a warning, not a healthy default.
            Assert.False(health.IsHealthy);
            Assert.StartsWith("Audio output status could not be read", health.WarningMessage);
        }
    }
}
