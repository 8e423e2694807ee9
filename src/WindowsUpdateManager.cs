using System;
using System.IO;

namespace SchoolBellSystem
{
    public static class WindowsUpdateManager
    {
        /// <summary>
        /// Deletes the downloaded Windows Update and Delivery Optimization files and returns the
        /// megabytes freed. Files in use are skipped; needs admin rights; 0 on failure.
        /// </summary>
        public static double PurgeWindowsUpdateCache()
        {
            try
            {
                string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string[] cacheDirs = {
                    Path.Combine(windowsDir, @"SoftwareDistribution\Download"),
                    Path.Combine(windowsDir, @"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache"),
                    Path.Combine(windowsDir, @"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Logs")
                };

                var result = new SystemMaintenanceManager.CleanResult();
                foreach (string dir in cacheDirs)
                {
                    // Age zero deletes every file, as the deep clean of SystemMaintenanceManager.
                    SystemMaintenanceManager.CleanFolder(dir, result, 0, false);
                }
                return result.BytesFreed / 1024.0 / 1024.0;
            }
            catch
            {
                return 0;
            }
        }
    }
}
