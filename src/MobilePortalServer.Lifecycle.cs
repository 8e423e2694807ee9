/*
 * Runs the mobile portal's web server and holds the shared state its request handlers use. The
 * constructor picks the HTTP and HTTPS ports, makes sure the media folders exist, loads the
 * standby config and removes stale shared uploads. Start opens a TCP listener on every interface
 * and runs a background accept loop, then starts the HTTPS side. Each accepted connection is
 * handed to the thread pool, where it gets timeouts, is wrapped in TLS for HTTPS, and is passed to
 * ProcessHttpStream. Stop clears _isRunning before stopping the listeners, so the blocked accept
 * calls fail and both loops exit. Presentation, standby, YouTube and live-mic state each have
 * their own lock object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows;

namespace SchoolBellSystem
{
    public partial class MobilePortalServer
    {
        // Lightweight JSON snapshot for the phone-side presentation remote.
        private string BuildPresentationStatusJson()
        {
            // The rest of the method reads only this returned state and the deck list, so the JSON
            // is built from a single read of each.
            PresentationState state = GetPresentationStateSnapshot();
            List<PresentationDeckInfo> decks = ListPresentationDecks();
            string currentUrl = "";
            string nextUrl = "";

            // When no deck is active, both URLs stay empty strings but are still written into the
            // JSON.
            if (state.Active && !string.IsNullOrEmpty(state.DeckId))
            {
                if (state.Kind == "pdf" && !string.IsNullOrEmpty(state.PdfFile))
                {
                    // A PDF deck is one file that the display page turns pages within, so the next
                    // URL is the same as the current one.
                    currentUrl = "/presentation_file?deck=" + Uri.EscapeDataString(state.DeckId) + "&file=" + Uri.EscapeDataString(state.PdfFile);
                    nextUrl = currentUrl;
                }
                else if (state.Slides != null && state.Slides.Count > 0)
                {
                    // CurrentSlide is 1-based and is clamped into the list. With 5 slides, a
                    // CurrentSlide of 0 gives index 0 and a CurrentSlide of 9 gives index 4.
                    int currentIdx = Math.Max(0, Math.Min(state.Slides.Count - 1, state.CurrentSlide - 1));
                    currentUrl = "/presentation_file?deck=" + Uri.EscapeDataString(state.DeckId) + "&file=" + Uri.EscapeDataString(state.Slides[currentIdx]);

                    int nextIdx = currentIdx + 1;
                    // On the last slide, the next slide wraps to the first when Loop is set and
                    // otherwise repeats the current one. With 5 slides at index 4, Loop gives 0
                    // and no loop gives 4.
                    if (nextIdx >= state.Slides.Count)
                        nextIdx = state.Loop ? 0 : currentIdx;
                    nextUrl = "/presentation_file?deck=" + Uri.EscapeDataString(state.DeckId) + "&file=" + Uri.EscapeDataString(state.Slides[nextIdx]);
                }
            }

            // The JSON is written by hand. Strings go through EscapeJson, while numbers and
            // booleans are written bare; booleans are spelled out because bool.ToString gives
            // "True".
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"active\":").Append(state.Active ? "true" : "false").Append(",");
            sb.Append("\"deckId\":\"").Append(EscapeJson(state.DeckId)).Append("\",");
            sb.Append("\"deckName\":\"").Append(EscapeJson(state.DeckName)).Append("\",");
            sb.Append("\"kind\":\"").Append(EscapeJson(state.Kind)).Append("\",");
            sb.Append("\"currentSlide\":").Append(state.CurrentSlide).Append(",");
            sb.Append("\"slideCount\":").Append(state.SlideCount).Append(",");
            sb.Append("\"blackout\":").Append(state.Blackout ? "true" : "false").Append(",");
            sb.Append("\"autoPlay\":").Append(state.AutoPlay ? "true" : "false").Append(",");
            sb.Append("\"autoPlaySeconds\":").Append(state.AutoPlaySeconds).Append(",");
            sb.Append("\"loop\":").Append(state.Loop ? "true" : "false").Append(",");
            sb.Append("\"showOnMainPc\":").Append(state.ShowOnMainPc ? "true" : "false").Append(",");
            sb.Append("\"version\":").Append(state.Version).Append(",");
            sb.Append("\"currentUrl\":\"").Append(EscapeJson(currentUrl)).Append("\",");
            sb.Append("\"nextUrl\":\"").Append(EscapeJson(nextUrl)).Append("\",");
            // Slide file names in order, or an empty array when Slides is null.
            sb.Append("\"slides\":[");
            if (state.Slides != null)
            {
                for (int i = 0; i < state.Slides.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append("\"").Append(EscapeJson(state.Slides[i])).Append("\"");
                }
            }
            // Every deck available to the remote, each with its id, name, kind and slide count.
            sb.Append("],\"decks\":[");
            for (int i = 0; i < decks.Count; i++)
            {
                if (i > 0) sb.Append(",");
                PresentationDeckInfo d = decks[i];
                sb.Append("{\"id\":\"").Append(EscapeJson(d.Id)).Append("\",");
                sb.Append("\"name\":\"").Append(EscapeJson(d.Name)).Append("\",");
                sb.Append("\"kind\":\"").Append(EscapeJson(d.Kind)).Append("\",");
                sb.Append("\"slideCount\":").Append(d.SlideCount).Append("}");
            }
            sb.Append("]}");
            return sb.ToString();
        }
        /// <summary>
        /// Marked volatile because the accept-loop threads read it while Start and Stop write it
        /// from other threads.
        /// </summary>
        private volatile bool _isRunning = false;
        private int _port = 8088;
        private int _httpsPort = 8443;

        // --- Live Presentation state ---
        private readonly object _presLock = new object();
        /// <summary>
        /// Stop stops this timer while holding _presLock.
        /// </summary>
        private System.Threading.Timer _presAutoTimer = null;
        /// <summary>
        /// The starting state is inactive with one slide, looping on, and Version 1.
        /// </summary>
        private PresentationState _presState = new PresentationState
        {
            Active = false,
            DeckId = "",
            DeckName = "",
            Kind = "slides",
            CurrentSlide = 1,
            SlideCount = 1,
            Slides = new List<string>(),
            PdfFile = "",
            Blackout = false,
            AutoPlay = false,
            AutoPlaySeconds = 8,
            Loop = true,
            ShowOnMainPc = true,
            Version = 1
        };
        // --- Display Standby config ---
        private readonly object _standbyLock = new object();
        /// <summary>
        /// Defaults used until LoadStandbyConfig in the constructor reads the saved file.
        /// </summary>
        private DisplayStandbyConfig _standbyConfig = new DisplayStandbyConfig
        {
            Mode = "default",
            ActiveFile = "",
            Fit = "cover",
            SlideSeconds = 8,
            OverlayTitle = "",
            OverlaySubtitle = "",
            ShowOnMainPc = false,
            Version = 1
        };
        private volatile string _pendingYouTubeCommand = null;
        private readonly object _ytSyncLock = new object();
        private PlaybackSyncState _ytSyncState = new PlaybackSyncState
        {
            MediaType = "none"
        };
        private long _ytSeekHoldUntilMs = 0;
        private long _ytLastHeartbeatMs = 0;
        private long _ytStartedAtMs = 0;

        private volatile string _repeatMode = "once";
        private volatile bool _ytCaptionsEnabled = false;
        private double _ytDuckScale = 1.0;

        // --- Phone Live Microphone ---
        private readonly object _liveMicLock = new object();
        private volatile bool _liveMicActive = false;
        private long _liveMicSessionId = 0;
        private long _liveMicHttpSessionId = 0;
        private string _liveMicOwnerClientId = "";
        private long _liveMicLastHttpChunkUtcMs = 0;
        private System.Threading.Timer _liveMicWatchdogTimer = null;

        // --- Multi-track YouTube Playlist ---
        private readonly object _ytQueueLock = new object();
        private readonly List<YouTubeQueueItem> _ytQueue = new List<YouTubeQueueItem>();
        /// <summary>
        /// Starts at -1, before any position in _ytQueue.
        /// </summary>
        private int _ytQueueIndex = -1;
        public MobilePortalServer(int port = 8088)
        {
            _port = port;
            // The default port 8088 maps to 8443, and any other port adds 355, so 9000 gives 9355.
            // Both branches give 8443 for 8088.
            _httpsPort = port == 8088 ? 8443 : port + 355;
            // All folders sit under the application base directory and are created if missing,
            // before anything reads from them.
            _uploadDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "SharedMedia");
            if (!Directory.Exists(_uploadDir))
            {
                Directory.CreateDirectory(_uploadDir);
            }
            _standbyDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "DisplayStandby");
            if (!Directory.Exists(_standbyDir)) Directory.CreateDirectory(_standbyDir);
            _presentationsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "Presentations");
            if (!Directory.Exists(_presentationsDir)) Directory.CreateDirectory(_presentationsDir);
            // The config path must be set before LoadStandbyConfig runs, because that call reads
            // the file at this path.
            _standbyConfigPath = Path.Combine(_standbyDir, "standby_config.json");
            LoadStandbyConfig();
            // Every construction removes shared uploads last written more than 24 hours ago.
            CleanupOldSharedMedia(24);
        }

        /// <summary>
        /// Deletes files in the Audio/SharedMedia folder older than the specified number of hours.
        /// </summary>
        public void CleanupOldSharedMedia(int hours = 24)
        {
            try
            {
                if (!Directory.Exists(_uploadDir)) return;
                // The cutoff compares local times against each file's last write time. For
                // example, hours = 24 removes anything not written since this time yesterday.
                DateTime cutoff = DateTime.Now.AddHours(-hours);
                var files = Directory.GetFiles(_uploadDir);
                foreach (var file in files)
                {
                    // Each file has its own try, so one locked or vanished file does not stop the
                    // rest from being checked.
                    try
                    {
                        if (File.GetLastWriteTime(file) < cutoff)
                        {
                            File.Delete(file);
                            LogMessage?.Invoke($"Auto-deleted expired shared media (>24h): {Path.GetFileName(file)}");
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        public static string GetLocalIpAddress()
        {
            // Passing null gives the detected address with no preferred address.
            return NetworkHelper.DetectActiveIpAddress(null);
        }

        public string GetCurrentIpAddress()
        {
            return NetworkHelper.DetectActiveIpAddress(PreferredIpAddress);
        }

        public NetworkAdapterDetail GetCurrentAdapterInfo()
        {
            return NetworkHelper.GetActiveAdapterDetail(PreferredIpAddress);
        }

        public string GetPortalUrl()
        {
            // The IP is detected again on every call, so the URL follows adapter changes.
            return $"http://{GetCurrentIpAddress()}:{_port}";
        }

        public string GetHttpsPortalUrl()
        {
            return $"https://{GetCurrentIpAddress()}:{_httpsPort}";
        }

        public void Start()
        {
            // A second Start while running does nothing.
            if (_isRunning) return;
            // Trace lines go to startup.log in the base directory, and write failures are ignored.
            var tlog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup.log");
            try
            {
                File.AppendAllText(tlog, "[TRACE MobilePortal] Entered Start()\n");
            }
            catch { }

            try
            {
                try
                {
                    int workerThreads, ioThreads;
                    ThreadPool.GetMinThreads(out workerThreads, out ioThreads);
                    // Raising the pool minimum to at least 32 lets many queued connections get
                    // threads at once instead of waiting for gradual thread injection.
                    ThreadPool.SetMinThreads(Math.Max(workerThreads, 32), Math.Max(ioThreads, 32));
                }
                catch { }
                // _isRunning is set only after the listener has started and before the accept
                // thread starts, so the loop sees true on its first check.
                _listener = new TcpListener(System.Net.IPAddress.Any, _port);
                _listener.Start();
                _isRunning = true;
                try { File.AppendAllText(tlog, $"[TRACE MobilePortal] TcpListener started on port {_port}\n"); } catch { }

                _serverThread = new Thread(ServerWorkerLoop);
                _serverThread.IsBackground = true;
                _serverThread.Name = "MobilePortalServerThread";
                _serverThread.Start();
                ThreadPool.QueueUserWorkItem(_ => { });
                // Runs only if the HTTP listener came up, because an earlier throw jumps to the
                // catch.
                StartHttpsListener();
            }
            catch (Exception ex)
            {
                try { File.AppendAllText(tlog, $"[TRACE MobilePortal] EXCEPTION: {ex}\n"); } catch { }
                // If the listener failed to start, _isRunning stays false and a later Start can
                // try again.
                LogMessage?.Invoke($"Failed to start Mobile Web Portal: {ex.Message}");
            }
            try
            {
                File.AppendAllText(tlog, "[TRACE MobilePortal] Exiting Start()\n");
            }
            catch { }
        }

        public void Stop()
        {
            // The flag is cleared first so that the exceptions raised by stopping the listeners
            // make the accept loops break instead of retrying.
            _isRunning = false;
            lock (_presLock) { StopPresAutoTimerLocked(); }
            try { if (_listener != null) _listener.Stop(); } catch { }
            try { if (_httpsListener != null) _httpsListener.Stop(); } catch { }
        }

        private void ServerWorkerLoop()
        {
            while (_isRunning)
            {
                try
                {
                    // This blocks until a client connects. Each connection runs on the thread
                    // pool, so a slow client never holds up accepting the next one.
                    var client = _listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(HandleClientRequest, client);
                }
                catch
                {
                    // While running, an accept failure is swallowed and the loop tries again.
                    if (!_isRunning) break;
                }
            }
        }

        private void HttpsServerWorkerLoop()
        {
            while (_isRunning)
            {
                try
                {
                    var client = _httpsListener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(HandleHttpsClientRequest, client);
                }
                catch
                {
                    if (!_isRunning) break;
                }
            }
        }

        private void HandleClientRequest(object state)
        {
            using (var client = (TcpClient)state)
            {
                try
                {
                    // An 8 s receive timeout and a 20 s send timeout bound how long a silent or
                    // slow client can hold a pool thread.
                    client.ReceiveTimeout = 8000;
                    client.SendTimeout = 20000;
                    using (var stream = client.GetStream())
                    {
                        // The same ProcessHttpStream serves both plain and TLS connections.
                        ProcessHttpStream(stream, () => false);
                    }
                }
                catch { }
                finally
                {
                    // Shutting down the send side before closing tells the client the response is
                    // complete.
                    try { client.Client.Shutdown(SocketShutdown.Send); } catch { }
                    try { client.Close(); } catch { }
                }
            }
        }

        private void HandleHttpsClientRequest(object state)
        {
            using (var client = (TcpClient)state)
            {
                try
                {
                    client.ReceiveTimeout = 8000;
                    client.SendTimeout = 20000;
                    using (var netStream = client.GetStream())
                    using (var sslStream = new System.Net.Security.SslStream(netStream, false))
                    {
                        // SslStream gets its own read and write timeouts, matching the socket's.
                        sslStream.ReadTimeout = 8000;
                        sslStream.WriteTimeout = 20000;
                        // No client certificate is required, TLS 1.0 to 1.2 are accepted, and
                        // revocation is not checked. A failed handshake throws, is swallowed, and
                        // the connection is closed.
                        sslStream.AuthenticateAsServer(_sslCertificate, false, System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12, false);
                        ProcessHttpStream(sslStream, () => false);
                    }
                }
                catch { }
                finally
                {
                    try { client.Client.Shutdown(SocketShutdown.Send); } catch { }
                    try { client.Close(); } catch { }
                }
            }
        }
    }
}
