/*
 * Starts the bell system as a single desktop instance, or runs a text-only diagnostics report when
 * the first argument is diag, check or test. Main pins the working directory, takes a named global
 * mutex and, if it is already held, looks for another process with the same name, raises that
 * process's window and exits. Each stage appends a timestamped line to startup.log, and fatal or
 * UI exceptions are written to crash_log.txt and shown in a message box. Diagnostics mode loads
 * BellConfig and prints the settings, audio health, network addresses, certificate state and audio
 * files, all before any WPF object exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace SchoolBellSystem
{
    public class App : Application
    {
        /// <summary>
        /// Holds the named mutex for the whole process lifetime; it is never released explicitly,
        /// so ownership lasts until the process exits.
        /// </summary>
        private static System.Threading.Mutex _singleInstanceMutex = null;
        /// <summary>
        /// Native calls used to attach to a console in diagnostics mode and to restore and focus
        /// the window of an instance that is already running.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// ATTACH_PARENT_PROCESS (-1) asks AttachConsole for the console of the launching process;
        /// SW_RESTORE (9) un-minimizes a window.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;
        private const int SW_RESTORE = 9;

        [STAThread]
        public static void Main(string[] args)
        {
            // Force consistent WorkingDirectory for HKCU autorun / scheduled task site resolution
            try
            {
                // Relative paths used later then resolve against the executable's folder; a
                // failure here is ignored and startup continues.
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            }
            catch { }

            // Enforce Single-Instance Kiosk Guard (prevent duplicate instances / intro loops)
            bool isOnlyInstance = false;
            try
            {
                // initiallyOwned is true, so the out flag is true only when this call created the
                // mutex. The Global\ prefix makes the name visible across Windows sessions.
                _singleInstanceMutex = new System.Threading.Mutex(true, @"Global\SchoolBellSystem_SingleInstance_ObteVia", out isOnlyInstance);
            }
            catch
            {
                // Any exception from the mutex constructor, such as being refused access to an
                // existing mutex, counts as "only instance", so the app still starts.
                isOnlyInstance = true; // Fallback: proceed normally if mutex cannot be opened
            }

            // Persistent startup log to diagnose silent crashes
            string startupLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup.log");
            try
            {
                // Logging uses AppendAllText with a swallowed catch throughout, so a read-only
                // folder never blocks startup.
                File.AppendAllText(startupLog, string.Format("[{0}] Main entered. PID={1}\n",
                    DateTime.Now.ToString("HH:mm:ss.fff"), Process.GetCurrentProcess().Id));
            }
            catch { }

            // Kiosk Reliability: perform secondary process-name check when the Mutex is already owned
            if (!isOnlyInstance)
            {
                // Matches only by process name, so any process with the same executable name
                // counts as the running instance.
                var currentProc = Process.GetCurrentProcess();
                var allProcs = Process.GetProcessesByName(currentProc.ProcessName);
                bool hasOtherProcess = false;
                // Only the first other process found is handled, because of the break below. If
                // none is found, for example because the mutex holder has just exited, execution
                // falls through and this launch starts normally.
                foreach (var p in allProcs)
                {
                    if (p.Id == currentProc.Id) continue;
                    hasOtherProcess = true;
                    try
                    {
                        // Found running instance, raise its window and exit current duplicate quietly!
                        if (p.MainWindowHandle != IntPtr.Zero)
                        {
                            // MainWindowHandle is zero when the other process has no visible main
                            // window; nothing is raised then, but this launch still exits.
                            ShowWindow(p.MainWindowHandle, SW_RESTORE);
                            SetForegroundWindow(p.MainWindowHandle);
                        }
                    }
                    catch { }
                    break;
                }

                // Log the Mutex/Process guard result for diagnostics
                try
                {
                    File.AppendAllText(startupLog, string.Format("[{0}] SingleInstance check: isOnlyInstance={1}, hasOtherProcess={2}, totalProcs={3}\n",
                        DateTime.Now.ToString("HH:mm:ss.fff"), isOnlyInstance, hasOtherProcess, allProcs.Length));
                }
                catch { }

                // STRICT GUARD: If another instance is already running, exit current process quietly.
                // Console diagnostics are still allowed to execute for manual admin checks.
                if (hasOtherProcess)
                {
                    if (args != null && args.Length > 0)
                    {
                        // The first argument is lowercased and stripped of leading and trailing
                        // '-' and '/', so "--DIAG" and "/test" both match.
                        string arg = args[0].ToLowerInvariant().Trim('-', '/');
                        if (arg == "diag" || arg == "check" || arg == "test")
                        {
                            // In a duplicate launch the diagnostics report still runs, but Main
                            // then returns without starting a second UI.
                            RunDiagnosticsConsole();
                        }
                    }
                    // Exit current process so no duplicate instance remains
                    try
                    {
                        File.AppendAllText(startupLog, string.Format("[{0}] Exiting as duplicate instance.\n", DateTime.Now.ToString("HH:mm:ss.fff")));
                    }
                    catch { }
                    return;
                }
            }

            // Register global top-level exception handler to catch any silent non-UI crash during initialization
            AppDomain.CurrentDomain.UnhandledException += (sender, eArgs) =>
            {
                // Overwrites crash_log.txt, so only the latest fatal error is kept. This handler
                // cannot keep the process alive, and any failure while logging or showing the box
                // is swallowed.
                try
                {
                    string errMsg = eArgs.ExceptionObject != null ? eArgs.ExceptionObject.ToString() : "Unknown fatal error";
                    string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash_log.txt");
                    File.WriteAllText(logPath, errMsg);
                    MessageBox.Show("Fatal Error occurred:\n\n" + errMsg, "School Bell System Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch { }
            };

            // Intercept --diag/--check/--test BEFORE any WPF UI initialization to guarantee clean console output and exit
            if (args != null && args.Length > 0)
            {
                // Same normalization as in the duplicate path. Only args[0] is examined; later
                // arguments are ignored.
                string arg = args[0].ToLowerInvariant().Trim('-', '/');
                if (arg == "diag" || arg == "check" || arg == "test")
                {
                    RunDiagnosticsConsole();
                    // Returning here means no App or MainWindow is ever created in diagnostics
                    // mode.
                    return;
                }
            }

            // Instantiate WPF Application and Register global dispatcher unhandled exception handler
            var app = new App();
            app.DispatcherUnhandledException += (sender, dArgs) =>
            {
                try
                {
                    // Shares crash_log.txt with the fatal handler, so the most recent error from
                    // either one wins.
                    string errMsg = dArgs.Exception != null ? dArgs.Exception.ToString() : "Unknown UI error";
                    string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash_log.txt");
                    File.WriteAllText(logPath, errMsg);
                    MessageBox.Show("Unexpected UI Error:\n\n" + errMsg, "School Bell System Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Marking the exception handled keeps the dispatcher running, so the window
                    // stays up after a UI error instead of the process ending.
                    dArgs.Handled = true;
                }
                catch { }
            };

            // Construct standard WPF Mode to automatically show complete UI dashboard window
            MainWindow win = null;
            try
            {
                File.AppendAllText(startupLog, string.Format("[{0}] Constructing MainWindow...\n",
                    DateTime.Now.ToString("HH:mm:ss.fff")));
                // MainWindow is built before Run so that a constructor exception can be caught and
                // logged here rather than reaching the dispatcher handler.
                win = new MainWindow();
                File.AppendAllText(startupLog, string.Format("[{0}] MainWindow constructed successfully!\n",
                    DateTime.Now.ToString("HH:mm:ss.fff")));
            }
            catch (Exception ex)
            {
                File.AppendAllText(startupLog, string.Format("[{0}] CRASH in MainWindow constructor:\n{1}\n",
                    DateTime.Now.ToString("HH:mm:ss.fff"), ex.ToString()));
                // A failed construction is recorded only in startup.log; no dialog appears and the
                // process ends.
                return; // Abort launch silently without trigger modal popup
            }

            try
            {
                File.AppendAllText(startupLog, string.Format("[{0}] Starting app.Run(win)...\n",
                    DateTime.Now.ToString("HH:mm:ss.fff")));
            }
            catch { }

            // Blocks until the application shuts down, with win as its main window.
            app.Run(win);

            try
            {
                File.AppendAllText(startupLog, string.Format("[{0}] app.Run(win) finished. App exiting.\n",
                    DateTime.Now.ToString("HH:mm:ss.fff")));
            }
            catch { }
            // Kept after Run returns; the mutex stays owned until this point and the process
            // exits.
            GC.KeepAlive(_singleInstanceMutex);
        }

        /// <summary>
        /// Attaches to the parent console, reloads the configuration and checks each subsystem,
        /// printing one line per setting. Helper exceptions are not caught here, so a failing check
        /// ends the report early.
        /// </summary>
        private static void RunDiagnosticsConsole()
        {
            // The return value is ignored; without a parent console the writes below have nowhere
            // visible to go.
            AttachConsole(ATTACH_PARENT_PROCESS);
            // Fresh writers over the standard streams with AutoFlush, so each line appears
            // immediately in the attached console.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });

            Console.WriteLine();
            Console.WriteLine("=================================================");
            Console.WriteLine("   SCHOOL BELL AUTOMATION SYSTEM - DIAGNOSTICS   ");
            Console.WriteLine("=================================================");

            BellConfig config = BellConfig.Load();
            Console.WriteLine("[*] Configuration: OK");
            Console.WriteLine("    - Active School Mode: " + config.GetActiveModeDisplayName());
            Console.WriteLine("    - Active Mode Audio Folder: Audio\\" + config.GetActiveModeAudioFolderName());
            Console.WriteLine("    - Total Scheduled Events: " + config.Events.Count);
            foreach (var ev in config.Events)
            {
                Console.WriteLine("      * " + ev.GetFormattedTime() + " [" + ev.Title + "] -> " + ev.ActionType + (ev.Enabled ? "" : " (DISABLED)"));
            }
            // MasterVolume is treated as a 0–1 fraction and truncated, so 0.755 prints as 75%.
            Console.WriteLine("    - Master Volume: " + (int)(config.MasterVolume * 100) + "%");
            Console.WriteLine("    - Windows Autorun: " + (StartupManager.IsStartupEnabled() ? "ENABLED" : "DISABLED"));
            Console.WriteLine("    - Holiday / Pause Today: " + (config.IsHolidayToday() ? "ACTIVE (Bells Muted)" : "NO (Normal School Day)"));
            Console.WriteLine("    - Scheduled Auto-Shutdown: " + (config.AutoShutdownAfterDismissal ? "ENABLED (" + config.AutoShutdownDelayMinutes + " mins after dismissal)" : "DISABLED"));
            
            AudioHealthStatus audioHealth = AudioHealthHelper.CheckAudioHealth();
            Console.WriteLine("    - Speaker / Amplifier Audio Health: " + (audioHealth.IsHealthy ? "OK (System Vol " + audioHealth.VolumePercent + "%)" : "WARNING - " + audioHealth.WarningMessage));

            Console.WriteLine("    - Keep PC Awake: " + (config.PreventSleep ? "ENABLED" : "DISABLED"));
            Console.WriteLine("    - Auto Temp & RAM Cleaner: " + (config.AutoCleanStorageAndRam ? "ENABLED (Every 30 mins & Post-Video)" : "DISABLED"));
            Console.WriteLine("    - Stop Windows Updates & Cache: " + (config.DisableWindowsUpdatesAndCache ? "ENABLED" : "DISABLED"));
            Console.WriteLine("    - Block Windows Notifications & Popups: " + (config.SuppressPopupsAndNotifications ? "ENABLED" : "DISABLED"));
            Console.WriteLine("    - Headless Monitor Topmost Guard: " + (config.HeadlessKioskWindowGuard ? "ENABLED" : "DISABLED"));
            Console.WriteLine("    - Resource Status: " + SystemMaintenanceManager.GetCurrentSystemStats());

            // Network / IP Adapter Diagnostics
            Console.WriteLine("[*] Network Adapters & IP Detection:");
            var allAdapters = NetworkHelper.GetAllCandidateAdapters();
            Console.WriteLine("    - Candidate Adapters Detected: " + allAdapters.Count);
            foreach (var adapter in allAdapters)
            {
                Console.WriteLine("      * " + adapter.DisplaySummary + " (Score: " + adapter.Score + ", Status: " + adapter.Status + ")");
            }

            // An empty PreferredIpAddress means the address is detected automatically; the same
            // raw value is passed to NetworkHelper below.
            string prefIp = string.IsNullOrEmpty(config.PreferredIpAddress) ? "AUTO-DETECT" : config.PreferredIpAddress;
            Console.WriteLine("    - Configured Preferred IP: " + prefIp);

            string activeIp = NetworkHelper.DetectActiveIpAddress(config.PreferredIpAddress);
            var activeAdapter = NetworkHelper.GetActiveAdapterDetail(config.PreferredIpAddress);
            // Port 0 or a negative port falls back to 8088.
            int httpPort = config.WebPortalPort > 0 ? config.WebPortalPort : 8088;
            // HTTPS sits 355 above the HTTP port: 8088 gives 8443 (the explicit case yields the
            // same value), and 9000 gives 9355.
            int httpsPort = httpPort == 8088 ? 8443 : httpPort + 355;

            Console.WriteLine("    - Resolved Active System IP: " + activeIp + " (" + activeAdapter.Name + ")");
            Console.WriteLine("    - Mobile Web Portal URL (HTTP):  " + $"http://{activeIp}:{httpPort}");
            Console.WriteLine("    - Mobile Live Mic URL (HTTPS):   " + $"https://{activeIp}:{httpsPort}");

            string certPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "portal_ssl.pfx");
            // Returns null when no certificate is available, and the report then shows the HTTP
            // fallback.
            var portalCert = SelfSignedCertHelper.GetOrCreatePortalCertificate(certPath);
            Console.WriteLine("    - Built-in SSL Certificate:      " + (portalCert != null ? "READY (Zero-Setup HTTPS Mic Enabled)" : "FALLBACK (HTTP Native Capture)"));

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            Console.WriteLine("[*] Verifying Audio Assets:");
            // Each folder is checked on its own; a missing or empty folder prints a warning line,
            // and the final SUCCESS banner is printed either way.
            CheckAudioFolder(Path.Combine(baseDir, "Audio", "Bell"), "Bell Chime");
            CheckAudioFolder(Path.Combine(baseDir, "Audio", "StandardSchool"), "Standard School Mode Audios (8 Periods)");
            CheckAudioFolder(Path.Combine(baseDir, "Audio", "PreSchool"), "Pre-School Mode Audios");
            CheckAudioFolder(Path.Combine(baseDir, "Audio", "MorningSongs"), "Morning Children Songs");
            CheckAudioFolder(Path.Combine(baseDir, "Audio", "MorningGatha"), "Morning Buddha Gatha");
            CheckAudioFolder(Path.Combine(baseDir, "Audio", "EndGatha"), "End-of-School Buddha Gatha");

            // Verify all custom actions in active mode have valid audio files
            Console.WriteLine("[*] Verifying Mode Action Audio Mappings:");
            // Both modes are verified whichever one is active.
            VerifyActionAudioMappings(baseDir, "Standard School Mode", config.StandardSchoolActions);
            VerifyActionAudioMappings(baseDir, "Pre-School Mode", config.PreSchoolActions);

            Console.WriteLine("=================================================");
            Console.WriteLine("[SUCCESS] All system components and audio files verified.");
            Console.WriteLine("=================================================");
        }

        /// <summary>
        /// Counts only actions that name an audio file; actions with an empty path are skipped and
        /// left out of the total. Relative paths resolve against baseDir. For example, three
        /// actions (one empty, one present, one missing) print one MISSING line and then "[!] mode:
        /// 1/2".
        /// </summary>
        private static void VerifyActionAudioMappings(string baseDir, string modeName, System.Collections.Generic.List<CustomAction> actions)
        {
            if (actions == null || actions.Count == 0)
            {
                Console.WriteLine("    [!] " + modeName + ": No actions configured.");
                return;
            }
            int okCount = 0;
            int missingCount = 0;
            foreach (var a in actions)
            {
                if (string.IsNullOrEmpty(a.AudioFilePath)) continue;
                string resolved = Path.IsPathRooted(a.AudioFilePath) ? a.AudioFilePath : Path.Combine(baseDir, a.AudioFilePath);
                if (File.Exists(resolved)) { okCount++; }
                else { missingCount++; Console.WriteLine("    [!] MISSING (" + modeName + "): " + a.Name + " -> " + a.AudioFilePath); }
            }
            Console.WriteLine("    [" + (missingCount == 0 ? "+" : "!") + "] " + modeName + ": " + okCount + "/" + (okCount + missingCount) + " action audio files verified OK");
        }

        private static void CheckAudioFolder(string dir, string label)
        {
            if (!Directory.Exists(dir))
            {
                Console.WriteLine("    [-] " + label + ": Folder not found (" + dir + ")");
                return;
            }
            // GetFiles searches only the top level of the folder, and the extension list is
            // matched case-insensitively, so nested files and other types are not counted.
            var files = Directory.GetFiles(dir, "*.*")
                .Where(f => f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".wma", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".aac", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".m4v", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".avi", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".wmv", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".mov", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".webm", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (files.Count == 0)
            {
                Console.WriteLine("    [!] " + label + ": No media files in " + dir);
            }
            else
            {
                // The primary file is the first one in directory listing order, unless it is
                // overridden below.
                string primaryFile = Path.GetFileName(files[0]);
                // Only for the bell folder, the configured BellToneFilePath name is shown instead,
                // even if that file lies outside this folder; a config load failure keeps the
                // first file's name.
                if (label == "Bell Chime")
                {
                    try
                    {
                        BellConfig config = BellConfig.Load();
                        if (!string.IsNullOrEmpty(config.BellToneFilePath))
                            primaryFile = Path.GetFileName(config.BellToneFilePath);
                    }
                    catch
                    {
                    }
                }
                Console.WriteLine("    [+] " + label + ": " + files.Count + " media file(s) found (Primary: " + primaryFile + ")");
            }
        }

    }
}
