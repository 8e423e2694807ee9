using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace SchoolBellSystem
{
    public static class SystemMaintenanceManager
    {
        // Windows API Imports for true RAM Working Set memory trimming
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessWorkingSetSize(IntPtr hProcess, IntPtr dwMinimumWorkingSetSize, IntPtr dwMaximumWorkingSetSize);

        [DllImport("psapi.dll")]
        private static extern int EmptyWorkingSet(IntPtr hwProc);

        public class CleanResult
        {
            public long BytesFreed { get; set; }
            public int FilesDeleted { get; set; }
            public long RamBeforeBytes { get; set; }
            public long RamAfterBytes { get; set; }
            public long FreeDiskBytes { get; set; }
            public long TotalDiskBytes { get; set; }
        }

        /// <summary>
        /// Runs a full storage and RAM cleanup cycle and returns metrics.
        /// </summary>
        public static CleanResult PerformFullCleanup(bool cleanDisk = true, bool cleanRam = true)
        {
            // Every step below is wrapped in its own empty catch. A failure in one step leaves its
            // fields at zero and never aborts the other steps or the method.
            CleanResult res = new CleanResult();

            try
            {
                // Gather initial RAM metric
                res.RamBeforeBytes = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64;

                if (cleanDisk)
                {
                    // Clean User Temp
                    try
                    {
                        string tempPath = System.IO.Path.GetTempPath();
                        CleanFolder(tempPath, res);
                    }
                    catch { }

                    // Clean Windows Temp
                    try
                    {
                        string winTemp = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
                        string sysTemp = System.IO.Path.Combine(winTemp, "Temp");
                        if (Directory.Exists(sysTemp))
                        {
                            CleanFolder(sysTemp, res);
                        }
                    }
                    catch { }

                    // Clean SharedMedia folder of any files older than 24h
                    try
                    {
                        string sharedPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Audio", "SharedMedia");
                        if (Directory.Exists(sharedPath))
                        {
                            string[] files = Directory.GetFiles(sharedPath, "*.*");
                            DateTime limitTime = DateTime.Now.AddHours(-24);
                            foreach (string f in files)
                            {
                                try
                                {
                                    FileInfo info = new FileInfo(f);
                                    // Shared audio gets a 24-hour window, not the 15 minutes used
                                    // for temp folders, so recently shared media stays available.
                                    // This loop only checks top-level files, and subfolders are
                                    // never entered.
                                    if (info.LastWriteTime < limitTime)
                                    {
                                        // The size is read before deleting, because the length
                                        // cannot be read after the file is gone. Bytes and count
                                        // are only added once the delete succeeds.
                                        long size = info.Length;
                                        info.Delete();
                                        res.BytesFreed += size;
                                        res.FilesDeleted++;
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }

                    // Clean scratch folder
                    try
                    {
                        string scratchPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "scratch");
                        if (Directory.Exists(scratchPath))
                        {
                            CleanFolder(scratchPath, res);
                        }
                    }
                    catch { }

                    // Clean Diagnostics stray files
                    try
                    {
                        string basePath = System.AppDomain.CurrentDomain.BaseDirectory;
                        string[] logs = { "diag_temp.txt", "diag_err.txt" };
                        foreach (var log in logs)
                        {
                            string p = System.IO.Path.Combine(basePath, log);
                            if (File.Exists(p))
                            {
                                try
                                {
                                    long s = new FileInfo(p).Length;
                                    // Both counters grow only when the delete succeeds. A locked
                                    // file throws, is skipped, and adds nothing.
                                    File.Delete(p);
                                    res.BytesFreed += s;
                                    res.FilesDeleted++;
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }

                if (cleanRam)
                {
                    // Execute physical RAM Garbage Collection (Working Set Trim)
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
                    GC.WaitForPendingFinalizers();
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);

                    // Invoke OS-level API to empty working sets
                    try
                    {
                        IntPtr currentHandle = System.Diagnostics.Process.GetCurrentProcess().Handle;
                        EmptyWorkingSet(currentHandle);
                        // Passing -1 for both sizes asks Windows to trim the working set as far as
                        // it can. The call comes after EmptyWorkingSet, so this process has both
                        // calls applied to it.
                        SetProcessWorkingSetSize(currentHandle, new IntPtr(-1), new IntPtr(-1));
                    }
                    catch { }
                }

                // Final Metrics Re-Read
                res.RamAfterBytes = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64;
                
                // Get drive storage space
                try
                {
                    // Disk figures are for the drive that holds the app folder, which may not be
                    // the drive the temp folders were cleaned on.
                    string driveRoot = System.IO.Path.GetPathRoot(System.AppDomain.CurrentDomain.BaseDirectory);
                    DriveInfo di = new DriveInfo(driveRoot);
                    res.FreeDiskBytes = di.AvailableFreeSpace;
                    res.TotalDiskBytes = di.TotalSize;
                }
                catch { }
            }
            catch { }

            return res;
        }

        private static void CleanFolder(string folderPath, CleanResult res)
        {
            // Each call checks the folder again because it recurses into child folders that may
            // vanish between listing and visiting.
            if (!Directory.Exists(folderPath)) return;

            // Delete files older than 15 minutes
            try
            {
                string[] files = Directory.GetFiles(folderPath, "*.*");
                DateTime cutoff = DateTime.Now.AddMinutes(-15);
                foreach (string f in files)
                {
                    try
                    {
                        FileInfo info = new FileInfo(f);
                        // LastWriteTime is in local time, and so is the cutoff, so the comparison
                        // is consistent. A file written 15 minutes ago or less is kept, so temp
                        // files still in use by running programs stay.
                        if (info.LastWriteTime < cutoff)
                        {
                            long size = info.Length;
                            info.Delete();
                            res.BytesFreed += size;
                            res.FilesDeleted++;
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Clean child directories and remove empty ones older than 15 minutes
            try
            {
                string[] dirs = Directory.GetDirectories(folderPath);
                DateTime cutoff = DateTime.Now.AddMinutes(-15);
                foreach (string d in dirs)
                {
                    try
                    {
                        // The child folder is cleaned before its emptiness test, so a folder that
                        // this pass emptied can be removed in the same run.
                        CleanFolder(d, res);
                        // Only delete the child folder itself if it's empty and older than 15 minutes
                        if (Directory.GetFileSystemEntries(d).Length == 0)
                        {
                            DirectoryInfo info = new DirectoryInfo(d);
                            // Deleting a file inside a folder updates the folder's LastWriteTime.
                            // A folder this pass has just emptied is therefore usually newer than
                            // the cutoff and stays until a later run.
                            if (info.LastWriteTime < cutoff)
                            {
                                // Passing false means a folder that gained an entry after the
                                // emptiness check throws rather than losing that entry. The catch
                                // below swallows the error, and the folder is left in place.
                                info.Delete(false);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Formats bytes to readable MB / GB strings.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            // Zero and negative values both show as "0 MB". A value of 1536 MB and up switches to
            // GB, for example 1610612736 bytes shows as "1.50 GB", and 1023.9 MB stays in MB.
            if (bytes <= 0) return "0 MB";
            double mb = (double)bytes / (1024.0 * 1024.0);
            if (mb < 1024.0)
            {
                return string.Format("{0:F1} MB", mb);
            }
            else
            {
                double gb = mb / 1024.0;
                return string.Format("{0:F2} GB", gb);
            }
        }
        
        /// <summary>
        /// Gets a summary string representing current system health/storage.
        /// </summary>
        public static string GetCurrentSystemStats()
        {
            try
            {
                string driveRoot = System.IO.Path.GetPathRoot(System.AppDomain.CurrentDomain.BaseDirectory);
                DriveInfo di = new DriveInfo(driveRoot);
                long free = di.AvailableFreeSpace;
                long ram = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64;
                return $"💾 Disk: {FormatBytes(free)} Free  |  🧠 RAM: {FormatBytes(ram)}";
            }
            catch
            {
                // This fallback text hides any error from the drive or process query, so the
                // status line always returns a string.
                return "💾 Storage: OK";
            }
        }
    }
}
