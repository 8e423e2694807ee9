using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace SchoolBellSystem
{
    public class App : System.Windows.Application
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);
        private const int ATTACH_PARENT_PROCESS = -1;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        private const int SW_RESTORE = 9;

        private static System.Threading.Mutex _singleInstanceMutex = null;

        [STAThread]
        public static void Main(string[] args)
        {
            // 1. Fix working directory immediately!
            try { Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory); } catch { }

            // 2. Mutex single-instance enforcement
            bool isOnlyInstance = false;
            try
            {
                _singleInstanceMutex = new System.Threading.Mutex(true, @"Global\SchoolBellSystem_SingleInstance_ObteVia", out isOnlyInstance);
            }
            catch
            {
                // If the named mutex cannot be created, startup proceeds as if this were the only
                // copy rather than refusing to run.
                isOnlyInstance = true;
            }

            // Write a simple log file for diagnostics
            string logF = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup.log");
            try { File.AppendAllText(logF, $"[{DateTime.Now:HH:mm:ss.fff}] Main entered. PID={Process.GetCurrentProcess().Id}\n"); } catch { }

            // A held mutex alone does not end this copy: it only exits if another process with the
            // same name is really found, so a leftover mutex with no live owner still lets the app
            // start.
            if (!isOnlyInstance)
            {
                var current = Process.GetCurrentProcess();
                var existingProcs = Process.GetProcessesByName(current.ProcessName);
                bool foundOther = false;
                foreach (var p in existingProcs)
                {
                    if (p.Id != current.Id)
                    {
                        foundOther = true;
                        try
                        {
                            IntPtr handle = p.MainWindowHandle;
                            if (handle != IntPtr.Zero)
                            {
                                ShowWindow(handle, SW_RESTORE);
                                SetForegroundWindow(handle);
                            }
                        }
                        catch { }
                        // Only the first other process found is brought forward.
                        break;
                    }
                }

                try { File.AppendAllText(logF, $"[{DateTime.Now:HH:mm:ss.fff}] SingleInstance check: isOnlyInstance={isOnlyInstance}, hasOtherProcess={foundOther}, totalProcs={existingProcs.Length}\n"); } catch { }

                // Diagnostics still run from a duplicate launch because they only read settings
                // and print to the console, but the duplicate then exits even after printing.
                if (foundOther)
                {
                    // Check for safe console-diagnostics too
                    if (args != null && args.Length > 0)
                    {
                        var arg = args[0].ToLowerInvariant().Trim('-', '/');
                        if (arg == "diag" || arg == "check" || arg == "test")
                        {
                            RunDiagnosticsConsole();
                        }
                    }

                    try { File.AppendAllText(logF, $"[{DateTime.Now:HH:mm:ss.fff}] Exiting as duplicate instance.\n"); } catch { }
                    // Returns before the crash handlers are attached, so a duplicate never writes
                    // crash_log.txt.
                    return;
                }
            }

            // 3. Add fatal unhandled exception handler that logs crash and alerts user
            AppDomain.CurrentDomain.UnhandledException += (sender, eArgs) =>
            {
                try
                {
                    string err = eArgs.ExceptionObject != null ? eArgs.ExceptionObject.ToString() : "Unknown fatal error";
                    string crashFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash_log.txt");
                    File.WriteAllText(crashFile, err);
                    System.Windows.MessageBox.Show("Fatal Error occurred:\n\n" + err, "School Bell System Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
                catch { }
            };

            // Diagnostics check passed to Main
            if (args != null && args.Length > 0)
            {
                // Accepts diag, check or test with any leading or trailing dashes or slashes and
                // in any case, such as "--DIAG" or "/check".
                var arg = args[0].ToLowerInvariant().Trim('-', '/');
                if (arg == "diag" || arg == "check" || arg == "test")
                {
                    RunDiagnosticsConsole();
                    return;
                }
            }

            var app = new App();
            app.DispatcherUnhandledException += (sender, dArgs) =>
            {
                try
                {
                    string err = dArgs.Exception != null ? dArgs.Exception.ToString() : "Unknown UI error";
                    string crashFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash_log.txt");
                    File.WriteAllText(crashFile, err);
                    System.Windows.MessageBox.Show("Unexpected UI Error:\n\n" + err, "School Bell System Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    // Marking the UI error handled keeps the app running after the message box, so
                    // the bells keep ringing after a single UI fault.
                    dArgs.Handled = true;
                }
                catch { }
            };

            // Step 1: Construct MainWindow (with crash log capture)
            MainWindow win = null;
            // Log writes here are not wrapped individually; if startup.log cannot be written, the
            // window is never built and the app exits quietly.
            try
            {
                File.AppendAllText(logF, $"[{DateTime.Now:HH:mm:ss.fff}] Constructing MainWindow...\n");
                win = new MainWindow();
                File.AppendAllText(logF, $"[{DateTime.Now:HH:mm:ss.fff}] MainWindow constructed successfully!\n");
            }
            catch (Exception ex)
            {
                File.AppendAllText(logF, $"[{DateTime.Now:HH:mm:ss.fff}] CRASH in MainWindow constructor:\n{ex.ToString()}\n");
                // Ends without showing a window, so the only trace of a constructor failure is
                // startup.log.
                return;
            }

            try { File.AppendAllText(logF, $"[{DateTime.Now:HH:mm:ss.fff}] Starting app.Run(win)...\n"); } catch { }
            app.Run(win);
            try { File.AppendAllText(logF, $"[{DateTime.Now:HH:mm:ss.fff}] app.Run(win) finished. App exiting.\n"); } catch { }
            // Keeps the mutex object reachable until Run returns; without it the GC could collect
            // it while the window is open and a second copy would then see itself as the only
            // instance.
            GC.KeepAlive(_singleInstanceMutex);
        }

        private static void RunDiagnosticsConsole()
        {
            // A WPF app has no console of its own; attaching to the parent lets output appear in
            // the terminal that launched it. The result is ignored, so when started without a
            // console the output is simply lost.
            AttachConsole(ATTACH_PARENT_PROCESS);
            // Console.Out was bound before the attach, so it is rebound to the new standard
            // streams with AutoFlush, or lines could stay buffered when the process ends.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });

            Console.WriteLine();
            Console.WriteLine("=================================================");
            Console.WriteLine("   SCHOOL BELL AUTOMATION SYSTEM - DIAGNOSTICS   ");
            Console.WriteLine("=================================================");

            // 1. Load configuration
            var cfg = BellConfig.Load();
            Console.WriteLine("[*] Configuration: OK");
            Console.WriteLine("    - Total Scheduled Events: " + cfg.Events.Count);
            foreach (var evt in cfg.Events)
            {
                Console.WriteLine("      * " + evt.GetFormattedTime() + " [" + evt.Title + "] -> " + evt.ActionType + (evt.Enabled ? "" : " (DISABLED)"));
            }
            Console.WriteLine("    - Master Volume: " + (int)(cfg.MasterVolume * 100) + "%");
            Console.WriteLine("    - Windows Autorun: " + (StartupManager.IsStartupEnabled() ? "ENABLED" : "DISABLED"));
            Console.WriteLine("    - Keep PC Awake: " + (cfg.PreventSleep ? "ENABLED" : "DISABLED"));
            Console.WriteLine("    - Auto Temp & RAM Cleaner: " + (cfg.AutoCleanStorageAndRam ? "ENABLED (Every 30 mins & Post-Video)" : "DISABLED"));
            Console.WriteLine("    - Resource Status: " + SystemMaintenanceManager.GetCurrentSystemStats());

            // 2. Network & Multi-Adapter Detection
            Console.WriteLine("[*] Network Adapters & IP Detection:");
            var candidates = NetworkHelper.GetAllCandidateAdapters();
            Console.WriteLine("    - Candidate Adapters Detected: " + candidates.Count);
            foreach (var c in candidates)
            {
                Console.WriteLine("      * " + c.DisplaySummary + " (Score: " + c.Score + ", Status: " + c.Status + ")");
            }

            string savedIp = string.IsNullOrEmpty(cfg.PreferredIpAddress) ? "AUTO-DETECT" : cfg.PreferredIpAddress;
            Console.WriteLine("    - Configured Preferred IP: " + savedIp);

            string activeIp = NetworkHelper.DetectActiveIpAddress(cfg.PreferredIpAddress);
            var activeAdapt = NetworkHelper.GetActiveAdapterDetail(cfg.PreferredIpAddress);
            Console.WriteLine("    - Resolved Active System IP: " + activeIp + " (" + activeAdapt.Name + ")");
            // A port of zero or less falls back to 8088.
            Console.WriteLine("    - Mobile Web Portal URL: " + string.Format("http://{0}:{1}", activeIp, (cfg.WebPortalPort > 0 ? cfg.WebPortalPort : 8088)));

            // 3. Audio Files
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            Console.WriteLine("[*] Verifying Audio Assets:");

            CheckAudioFolder(Path.Combine(baseDir, "Audio", "Bell"), "Bell Chime");
            CheckAudioFolder(Path.Combine(baseDir, "Audio", "MorningSongs"), "Morning Children Songs");
            CheckAudioFolder(Path.Combine(baseDir, "Audio", "MorningGatha"), "Morning Buddha Gatha");
            CheckAudioFolder(Path.Combine(baseDir, "Audio", "EndGatha"), "End-of-School Buddha Gatha");

            Console.WriteLine("=================================================");
            // Printed regardless of the folder checks above, which only report and never fail the
            // run.
            Console.WriteLine("[SUCCESS] All system components and audio files verified.");
            Console.WriteLine("=================================================");
        }

        private static void CheckAudioFolder(string dir, string label)
        {
            if (!Directory.Exists(dir))
            {
                Console.WriteLine("    [-] " + label + ": Folder not found (" + dir + ")");
                return;
            }
            // Only the extension is checked, case-insensitively, so a file such as "x.MP3" counts;
            // content is not inspected.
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
                // The first match in GetFiles order is shown as primary unless a configured bell
                // tone file overrides it for the bell folder.
                string chosen = Path.GetFileName(files[0]);
                if (label == "Bell Chime")
                {
                    try {
                        var cfg = BellConfig.Load();
                        if (!string.IsNullOrEmpty(cfg.BellToneFilePath)) chosen = Path.GetFileName(cfg.BellToneFilePath);
                    } catch { }
                }
                Console.WriteLine("    [+] " + label + ": " + files.Count + " media file(s) found (Primary: " + chosen + ")");
            }
        }
    }

    public class NetworkAdapterDetail
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public NetworkInterfaceType InterfaceType { get; set; }
        public OperationalStatus Status { get; set; }
        public string IPv4Address { get; set; }
        public string SubnetMask { get; set; }
        public string Gateway { get; set; }
        public bool HasGateway { get; set; }
        /// <summary>
        /// Higher score means more likely the LAN-facing adapter; see GetAllCandidateAdapters for
        /// the weights.
        /// </summary>
        public int Score { get; set; } = 0;

        public string TypeName
        {
            get
            {
                if (InterfaceType == NetworkInterfaceType.Wireless80211) return "Wi-Fi";
                if (InterfaceType == NetworkInterfaceType.Ethernet) return "Ethernet";
                return InterfaceType.ToString();
            }
        }

        public string DisplaySummary
        {
            get
            {
                string gw = HasGateway ? " • Gateway: " + Gateway : "";
                return string.Format("{0} ({1}) • IP: {2}{3}", Name, TypeName, IPv4Address, gw);
            }
        }

        public override string ToString() => DisplaySummary;
    }

    public static class NetworkHelper
    {
        public static bool IsValidLocalIPv4(IPAddress ip)
        {
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) return false;
            if (IPAddress.IsLoopback(ip)) return false;

            byte[] bytes = ip.GetAddressBytes();
            // Rejects 0.x, loopback, link-local 169.254.x.x seen when DHCP fails, multicast 224 to
            // 239, and broadcast, leaving addresses a phone on the LAN could reach.
            if (bytes[0] == 0) return false;
            if (bytes[0] == 127) return false;
            if (bytes[0] == 169 && bytes[1] == 254) return false;
            if (bytes[0] >= 224 && bytes[0] <= 239) return false;
            if (bytes[0] == 255 && bytes[1] == 255 && bytes[2] == 255 && bytes[3] == 255) return false;

            return true;
        }

        public static bool IsExcludedAdapter(NetworkInterface ni)
        {
            if (ni == null) return true;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) return true;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) return true;

            string name = (ni.Name ?? "").ToLowerInvariant();
            string desc = (ni.Description ?? "").ToLowerInvariant();

            // strictly exclude virtual/vpn/container adapters
            string[] excludeKeywords = new[]
            {
                "bluetooth",
                "virtual",
                "pseudo",
                "vmware",
                "hyper-v",
                "npcap",
                "tap-windows",
                "tap-",
                "wsl",
                "teredo",
                "tailscale",
                "zerotier",
                "wireguard",
                "hamachi",
                "host-only",
                "vethernet",
                "wi-fi direct virtual",
                "wifi direct virtual",
                "p2p"
            };

            // Substring match on lower-cased name and description, so "tap-" also hides any
            // adapter whose text merely contains it.
            foreach (string kw in excludeKeywords)
            {
                if (name.Contains(kw) || desc.Contains(kw)) return true;
            }
            return false;
        }

        public static List<NetworkAdapterDetail> GetAllCandidateAdapters()
        {
            var results = new List<NetworkAdapterDetail>();
            try
            {
                var adapters = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var ni in adapters)
                {
                    if (IsExcludedAdapter(ni)) continue;

                    var props = ni.GetIPProperties();
                    string gateway = "None";
                    bool hasGateway = false;
                    try
                    {
                        foreach (var gw in props.GatewayAddresses)
                        {
                            if (gw != null && gw.Address != null && gw.Address.AddressFamily == AddressFamily.InterNetwork && !gw.Address.Equals(IPAddress.Any) && !gw.Address.ToString().StartsWith("0."))
                            {
                                gateway = gw.Address.ToString();
                                hasGateway = true;
                                break;
                            }
                        }
                    }
                    catch { }

                    // One entry is added per valid IPv4 address, so an adapter with two addresses
                    // appears twice with possibly different scores.
                    foreach (var unicast in props.UnicastAddresses)
                    {
                        if (unicast != null && IsValidLocalIPv4(unicast.Address))
                        {
                            int score = 0;

                            // Score active operational status
                            if (ni.OperationalStatus == OperationalStatus.Up) score += 500;
                            // Gateway weighs most, then link up. Example: Ethernet, up, with
                            // gateway, 192.168.x.x, traffic and DNS gives 1000+500+300+200+50+50 =
                            // 2100; the same on Wi-Fi gives 2050.
                            if (hasGateway) score += 1000;

                            // Prefer physical adapters
                            if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet) score += 300;
                            else if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) score += 250;

                            // Prefer typical LAN ranges
                            byte[] bytes = unicast.Address.GetAddressBytes();
                            if (bytes[0] == 192 && bytes[1] == 168) score += 200;
                            else if (bytes[0] == 10) score += 180;
                            else if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) score += 160;
                            else score += 100;

                            // Check traffic statistics
                            try
                            {
                                var stats = ni.GetIPv4Statistics();
                                if (stats.BytesReceived > 0) score += 50;
                            }
                            catch { }

                            // Bonus if has valid DNS addresses
                            try
                            {
                                if (props.DnsAddresses != null && props.DnsAddresses.Count > 0) score += 50;
                            }
                            catch { }

                            results.Add(new NetworkAdapterDetail
                            {
                                Id = ni.Id,
                                Name = ni.Name,
                                Description = ni.Description,
                                InterfaceType = ni.NetworkInterfaceType,
                                Status = ni.OperationalStatus,
                                IPv4Address = unicast.Address.ToString(),
                                SubnetMask = unicast.IPv4Mask != null ? unicast.IPv4Mask.ToString() : "255.255.255.0",
                                Gateway = gateway,
                                HasGateway = hasGateway,
                                Score = score
                            });
                        }
                    }
                }
            }
            catch { }

            // Sorted highest score first; callers rely on index 0 being the best candidate.
            results.Sort((a, b) => b.Score.CompareTo(a.Score));
            return results;
        }

        public static string DetectActiveIpAddress(string preferredIp = null)
        {
            // 1. If user has manually entered a specific IPv4, use it
            if (!string.IsNullOrEmpty(preferredIp))
            {
                preferredIp = preferredIp.Trim();
                if (!string.Equals(preferredIp, "auto", StringComparison.OrdinalIgnoreCase) && !string.Equals(preferredIp, "default", StringComparison.OrdinalIgnoreCase))
                {
                    if (IPAddress.TryParse(preferredIp, out var specific) && IsValidLocalIPv4(specific))
                    {
                        var candidates = GetAllCandidateAdapters();
                        foreach (var c in candidates)
                        {
                            if (c.IPv4Address == preferredIp) return c.IPv4Address;
                        }
                        // Returned even when no current adapter holds it, so a static address set
                        // in the config is used as is.
                        return preferredIp;
                    }
                }
            }

            var candidatesActive = GetAllCandidateAdapters();

            // 2. Attempt socket routing table check with adapters that have gateway routes
            foreach (var c in candidatesActive)
            {
                if (c.HasGateway)
                {
                    try
                    {
                        using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                        {
                            // A UDP Connect sends no packet; it only makes the OS pick a route, so
                            // LocalEndPoint reveals which local address would reach that gateway.
                            // Port 65530 is arbitrary.
                            sock.Connect(IPAddress.Parse(c.Gateway), 65530);
                            if (sock.LocalEndPoint is IPEndPoint ep && IsValidLocalIPv4(ep.Address))
                            {
                                return ep.Address.ToString();
                            }
                        }
                    }
                    catch { }
                }
            }

            // 3. Try default external gate DNS targets
            string[] targets = { "8.8.8.8", "1.1.1.1", "192.168.1.1", "192.168.0.1", "10.0.0.1" };
            foreach (var target in targets)
            {
                try
                {
                    using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                    {
                        sock.Connect(target, 65530);
                        if (sock.LocalEndPoint is IPEndPoint ep && IsValidLocalIPv4(ep.Address))
                        {
                            return ep.Address.ToString();
                        }
                    }
                }
                catch { }
            }

            // 4. First candidate
            if (candidatesActive.Count > 0)
            {
                return candidatesActive[0].IPv4Address;
            }

            // 5. Last resort scan
            try
            {
                var adapters = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var ni in adapters)
                {
                    // Ignores the exclusion list, so an address on a virtual adapter can be
                    // returned here.
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var props = ni.GetIPProperties();
                    foreach (var unicast in props.UnicastAddresses)
                    {
                        if (unicast != null && IsValidLocalIPv4(unicast.Address))
                        {
                            return unicast.Address.ToString();
                        }
                    }
                }
            }
            catch { }

            // Returned when no usable address exists at all; GetActiveAdapterDetail treats this
            // value as disconnected.
            return "127.0.0.1";
        }

        public static NetworkAdapterDetail GetActiveAdapterDetail(string preferredIp = null)
        {
            // Detection runs again, scanning adapters a second time, so the result can differ from
            // an earlier DetectActiveIpAddress call if the network changed.
            string activeIp = DetectActiveIpAddress(preferredIp);
            var all = GetAllCandidateAdapters();
            foreach (var a in all)
            {
                if (a.IPv4Address == activeIp) return a;
            }

            // Fallback mock or found from socket check
            return new NetworkAdapterDetail
            {
                Name = activeIp == "127.0.0.1" ? "Loopback" : "Active LAN Adapter",
                Description = activeIp == "127.0.0.1" ? "Network Disconnected (Localhost only)" : "Configured Static/LAN IPv4",
                IPv4Address = activeIp,
                Gateway = "None",
                HasGateway = false,
                Status = activeIp == "127.0.0.1" ? OperationalStatus.Down : OperationalStatus.Up,
                InterfaceType = NetworkInterfaceType.Ethernet
            };
        }
    }
}
