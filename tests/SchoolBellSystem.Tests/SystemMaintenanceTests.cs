using System;
using System.IO;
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
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-2));
            return path;
        }

        private static string Fresh(string path)
        {
            File.WriteAllText(path, "x");
            return path;
        }

        [Fact]
        public void OfflineMediaCache_DeletesOnlyStaleUploadStagingFiles()
        {
            string basePath = Scratch.NewFolder();
            string shared = Directory.CreateDirectory(Path.Combine(basePath, "SharedMedia")).FullName;
            string staleUpload = Stale(Path.Combine(shared, "upload_638000000000000000.tmp"));
            string freshUpload = Fresh(Path.Combine(shared, "upload_638000000000000001.tmp"));
            string staleSong = Stale(Path.Combine(shared, "assembly song.mp3"));

            int deleted = SystemMaintenanceManager.CleanOfflineMediaCache(basePath, 30);

            Assert.Equal(1, deleted);
            Assert.False(File.Exists(staleUpload));
            Assert.True(File.Exists(freshUpload));
            Assert.True(File.Exists(staleSong));
            Assert.Equal(0, SystemMaintenanceManager.CleanOfflineMediaCache(Path.Combine(basePath, "missing"), 30));
        }

        [Fact]
        public void UserDownloads_DeletesOnlyStalePartialDownloads()
        {
            // The user profile is HOME, which the run settings point at the scratch folder.
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Assert.StartsWith(Path.GetFullPath(Path.GetTempPath()).TrimEnd('/'), Path.GetFullPath(downloads));
            Directory.CreateDirectory(downloads);
            string id = Guid.NewGuid().ToString("N");
            string stalePartial = Stale(Path.Combine(downloads, id + ".CRDOWNLOAD"));
            string freshPartial = Fresh(Path.Combine(downloads, id + ".part"));
            string staleDocument = Stale(Path.Combine(downloads, id + ".pdf"));
            try
            {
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
        public void StorageAndRamCleanup_DeletesStaleTempFiles_AndKeepsBrowserProfilesOnAutoRuns()
        {
            // Under Mono the Windows folders (Temp, Logs\CBS, Minidump...) resolve against the
            // working directory, so it is pointed at a scratch folder.
            string oldCwd = Directory.GetCurrentDirectory();
            string folder = Scratch.NewFolder();
            string edgeProfile = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SchoolBellEdge_0")).FullName;
            string staleTemp = Stale(Path.Combine(folder, "old.tmp"));
            string freshTemp = Fresh(Path.Combine(folder, "new.tmp"));
            string staleEdge = Stale(Path.Combine(edgeProfile, "Cookies"));
            try
            {
                Directory.SetCurrentDirectory(folder);

                SystemMaintenanceManager.ExecuteStorageAndRamCleanup(true);

                Assert.False(File.Exists(staleTemp));
                Assert.True(File.Exists(freshTemp));
                Assert.True(File.Exists(staleEdge));
            }
            finally
            {
                Directory.SetCurrentDirectory(oldCwd);
                Directory.Delete(edgeProfile, true);
            }
        }
    }
}
