/*
 * Holds the state and public surface of a server that takes commands from mobile clients: the
 * plain and HTTPS listeners and their threads, events raised toward the host, and delegates
 * through which the host supplies live status. A live microphone fed over HTTP is guarded by a
 * session counter and a watchdog timer, with every change made under _liveMicLock. Stopping the
 * mic, whether forced by the host or timed out, clears ownership, disposes the timer and raises
 * LiveMicStopped only if the mic was on. Repeat mode, captions and the YouTube duck scale are
 * stored as validated settings. Helpers list the saved media files and pull video and playlist IDs
 * out of YouTube links.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Authentication;

namespace SchoolBellSystem
{
    public partial class MobilePortalServer
    {
        // -------------------------------------------------------------------------
        // INSTANCE FIELDS
        // -------------------------------------------------------------------------
        private TcpListener _listener;
        /// <summary>
        /// Set up alongside _listener. HTTPS is only reported available when _sslCertificate is
        /// non-null.
        /// </summary>
        private TcpListener _httpsListener;
        private Thread _serverThread;
        private Thread _httpsServerThread;
        /// <summary>
        /// IsHttpsAvailable reads only this field, so HTTPS counts as on exactly when a certificate
        /// has been loaded.
        /// </summary>
        private System.Security.Cryptography.X509Certificates.X509Certificate2 _sslCertificate;
        public string PreferredIpAddress { get; set; }
        private string _uploadDir;
        private string _standbyDir;
        private string _standbyConfigPath;
        private string _presentationsDir;

        // -------------------------------------------------------------------------
        // PUBLIC EVENTS
        // -------------------------------------------------------------------------
        public event Action<string, bool> MediaReceived;
        public event Action<string, bool> MicAnnouncementReceived;
        public event Action<string, bool> YouTubeReceived;
        public event Action<string> ActionReceived;
        public event Action<double> VolumeChanged;
        public event Action<double> SeekRequested;
        public event Action<string> RepeatModeChanged;
        public event Action PlayAllSharedRequested;
        public event Action<DisplayStandbyConfig> StandbyConfigChanged;
        public event Action<PresentationState> PresentationStateChanged;
        public event Action<int, bool, bool, string, string> LiveMicStarted;
        public event Action<byte[]> LiveMicPcmReceived;
        public event Action<bool> LiveMicModeChanged;
        public event Action<string, string> LiveMicSettingsUpdated;
        public event Action LiveMicStopped;
        // -------------------------------------------------------------------------
        // CONTROLLER-OWNED DELEGATES
        // -------------------------------------------------------------------------
        public Func<double> GetMasterVolume;
        public Func<string> GetActiveMode;
        public Func<bool> GetHolidayActive;
        public Func<bool> GetEmergencyActive;
        public Func<string> GetAudioWarning;
        public Func<bool> GetAudioMuted;
        public Func<int> GetShutdownRemainingSeconds;
        public Func<PlaybackSyncState> GetActiveVideoSyncState;
        /// <summary>Returns true when the display's YouTube player is alive.</summary>
        public Func<bool> IsYouTubeProcessAlive;
        /// <summary>Returns true when the Wireless PA Microphone is currently active.</summary>
        public Func<bool> GetPcMicActive;
        /// <summary>Returns true when background audio has been ducked.</summary>
        public Func<bool> GetBgDucked;
        /// <summary>Returns a JSON snapshot of the live mic state.</summary>
        public Func<string> GetPcMicStatusJson;

        /// <summary>Called when the remote sends a live mic control packet.</summary>
        public Func<bool?, int?, int?, bool?, string, string, string> PcMicControlRequested;

        /// <summary>
        /// Raised only after a null check, as the watchdog does, so having no subscriber is
        /// allowed.
        /// </summary>
        public event Action<string> LogMessage;

        public void SetYouTubeDuckScale(double scale)
        {
            // Clamped to [0.05, 1.0]: 0.0 becomes 0.05, 1.5 becomes 1.0, 0.3 is kept.
            _ytDuckScale = Math.Max(0.05, Math.Min(1.0, scale));
        }

        public bool IsLiveMicActive
        {
            get { return _liveMicActive; }
        }

        public void ForceStopLiveMic()
        {
            bool wasActive = false;
            // Bumping _liveMicSessionId invalidates any pending watchdog callback, because
            // CheckHttpLiveMicWatchdog only acts when its captured id still equals this counter.
            lock (_liveMicLock)
            {
                System.Threading.Interlocked.Increment(ref _liveMicSessionId);
                _liveMicHttpSessionId = 0;
                _liveMicOwnerClientId = "";
                _liveMicLastHttpChunkUtcMs = 0;
                if (_liveMicWatchdogTimer != null)
                {
                    // A failing Dispose is ignored so that the rest of the teardown still runs.
                    try { _liveMicWatchdogTimer.Dispose(); } catch { }
                    _liveMicWatchdogTimer = null;
                }
                wasActive = _liveMicActive;
                _liveMicActive = false;
            }
            // The event is raised outside the lock and only if the mic was on, so a second call
            // raises nothing.
            if (wasActive && LiveMicStopped != null)
            {
                try { LiveMicStopped(); } catch { }
            }
        }

        /// <summary>
        /// The timer state carries the session id the timer was armed for. The mic is stopped only
        /// if it is still active and both the HTTP session id and the global counter match that id.
        /// Otherwise the timer belongs to an old session and just disposes itself.
        /// </summary>
        private void CheckHttpLiveMicWatchdog(object state)
        {
            try
            {
                // If state is not a boxed long, the cast throws and the outer catch ends the
                // callback silently.
                long expectedSession = (long)state;
                bool shouldStop = false;
                lock (_liveMicLock)
                {
                    if (_liveMicActive && _liveMicHttpSessionId == expectedSession && System.Threading.Interlocked.Read(ref _liveMicSessionId) == expectedSession)
                    {
                        long elapsed = NowUtcMs() - _liveMicLastHttpChunkUtcMs;
                        // Example: last chunk at 10,000 ms and now 15,000 ms gives 5,000 > 4,500,
                        // so the mic stops. At 14,000 ms it gives 4,000 and the mic stays on.
                        if (elapsed > 4500)
                        {
                            _liveMicActive = false;
                            _liveMicHttpSessionId = 0;
                            _liveMicOwnerClientId = "";
                            if (_liveMicWatchdogTimer != null)
                            {
                                try { _liveMicWatchdogTimer.Dispose(); } catch { }
                                _liveMicWatchdogTimer = null;
                            }
                            shouldStop = true;
                        }
                    }
                    else
                    {
                        if (_liveMicWatchdogTimer != null)
                        {
                            try { _liveMicWatchdogTimer.Dispose(); } catch { }
                            _liveMicWatchdogTimer = null;
                        }
                    }
                }
                // Logging and LiveMicStopped run after the lock is released, so handlers never run
                // while _liveMicLock is held.
                if (shouldStop)
                {
                    if (LogMessage != null) LogMessage("⏹ LIVE Wireless PA Mic OFF AIR (auto-timeout).");
                    if (LiveMicStopped != null)
                    {
                        try { LiveMicStopped(); } catch { }
                    }
                }
            }
            catch { }
        }

        // -------------------------------------------------------------------------
        // PUBLIC API
        // -------------------------------------------------------------------------
        public int Port { get { return _port; } }
        public int HttpsPort { get { return _httpsPort; } }
        public bool IsHttpsAvailable { get { return _sslCertificate != null; } }
        public string RepeatMode { get { return _repeatMode; } }
        public bool YouTubeCaptionsEnabled { get { return _ytCaptionsEnabled; } }

        public void SetYouTubeCaptions(bool enabled)
        {
            // The flag is always stored. A cc command is queued only while YouTube is active, as
            // "cc:1" or "cc:0".
            _ytCaptionsEnabled = enabled;
            // If YouTube is currently active, broadcast the caption command immediately
            if (IsYouTubeStateActive())
                _pendingYouTubeCommand = enabled ? "cc:1" : "cc:0";
        }

        public void SetRepeatMode(string mode)
        {
            if (string.IsNullOrEmpty(mode)) return;
            // Input is normalised first, so " Loop_All " becomes "loop_all". Any other value is
            // ignored and the previous mode stays.
            mode = mode.Trim().ToLowerInvariant();
            if (mode == "once" || mode == "loop_one" || mode == "loop_all")
                _repeatMode = mode;
        }

        private static bool IsSupportedMediaFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // GetExtension can return null, hence the fallback. Lower-casing lets ".MP4" match
            // ".mp4".
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            return ext == ".mp4" || ext == ".mkv" || ext == ".avi" || ext == ".mov"
                || ext == ".wmv" || ext == ".webm" || ext == ".m4v"
                || ext == ".mp3" || ext == ".wav" || ext == ".wma"
                || ext == ".aac" || ext == ".m4a" || ext == ".ogg";
        }

        public List<string> GetSavedMediaFilePaths()
        {
            // Any exception is swallowed, and the list gathered so far is returned, possibly
            // empty.
            List<string> result = new List<string>();
            try
            {
                // Also clean up old shared media while we're at it
                CleanupOldSharedMedia(24);

                if (Directory.Exists(_uploadDir))
                {
                    // Newest first by last write time.
                    var all = Directory.GetFiles(_uploadDir)
                        .OrderByDescending(f => File.GetLastWriteTime(f))
                        .ToList();
                    foreach (var f in all)
                    {
                        string name = Path.GetFileName(f);
                        // Exclude microphone announcement files — these are local PC recordings, not shared media
                        if (name.IndexOf("mic_announcement", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        // Files with other extensions are skipped, as are those whose name
                        // contains "mic_announcement" in any case.
                        if (!IsSupportedMediaFile(f)) continue;
                        result.Add(f);
                    }
                }
            }
            catch { }
            return result;
        }

        // =========================================================================
        // YOUTUBE HELPERS
        // =========================================================================

        /// <summary>
        /// Extracts a 11-character YouTube video ID from any YouTube URL format:
        ///   https://www.youtube.com/watch?v=ID
        ///   https://youtu.be/ID
        ///   https://www.youtube.com/shorts/ID
        ///   https://www.youtube.com/live/ID
        ///   https://www.youtube.com/embed/ID
        /// </summary>
        private static string ExtractYouTubeIdFromUrl(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url)) return null;
                url = url.Trim();

                // A bare 11-character ID
                if (url.Length == 11 && !url.Contains("/") && !url.Contains("?") && !url.Contains("."))
                    return url;

                // youtu.be/ID
                int idx = url.IndexOf("youtu.be/", StringComparison.OrdinalIgnoreCase);
                // The patterns are tried in a fixed order, and the first one found wins. A shorts,
                // live or embed link that also carries "v=" yields the v value.
                if (idx != -1)
                {
                    string rest = url.Substring(idx + 9);
                    int q = rest.IndexOfAny(new char[] { '?', '&', '/', '#' });
                    return q != -1 ? rest.Substring(0, q) : rest;
                }

                // ?v=ID or &v=ID or just v=ID
                idx = url.IndexOf("v=", StringComparison.OrdinalIgnoreCase);
                if (idx != -1)
                {
                    // 2 skips "v=". The ID runs up to the first '&', '?', '#' or '/', or to the
                    // end of the string.
                    string rest = url.Substring(idx + 2);
                    int q = rest.IndexOfAny(new char[] { '&', '?', '#', '/' });
                    return q != -1 ? rest.Substring(0, q) : rest;
                }

                // /shorts/ID
                idx = url.IndexOf("shorts/", StringComparison.OrdinalIgnoreCase);
                if (idx != -1)
                {
                    string rest = url.Substring(idx + 7);
                    int q = rest.IndexOfAny(new char[] { '?', '&', '/', '#' });
                    return q != -1 ? rest.Substring(0, q) : rest;
                }

                // /live/ID
                idx = url.IndexOf("live/", StringComparison.OrdinalIgnoreCase);
                if (idx != -1)
                {
                    string rest = url.Substring(idx + 5);
                    int q = rest.IndexOfAny(new char[] { '?', '&', '/', '#' });
                    return q != -1 ? rest.Substring(0, q) : rest;
                }

                // /embed/ID
                idx = url.IndexOf("embed/", StringComparison.OrdinalIgnoreCase);
                if (idx != -1)
                {
                    string rest = url.Substring(idx + 6);
                    int q = rest.IndexOfAny(new char[] { '?', '&', '/', '#' });
                    return q != -1 ? rest.Substring(0, q) : rest;
                }
            }
            catch { }
            // Reached when no pattern matches or an exception occurs. Callers get null, never an
            // empty marker.
            return null;
        }

        /// <summary>
        /// Extracts a playlist ID from YouTube URLs like:
        /// https://www.youtube.com/playlist?list=PLxxxx
        /// https://www.youtube.com/watch?v=ID&list=PLxxxx
        /// https://youtu.be/ID?list=PLxxxx
        /// Returns null if no valid playlist id is present.
        /// </summary>
        public static string ExtractYouTubePlaylistIdFromUrl(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url)) return null;
                url = url.Trim();

                // Use a strict "list=" that is preceded by '?' or '&' so we never
                // accidentally match the 4 letters inside a word like "playlist=".
                int idx = -1;
                int searchFrom = 0;
                // Example: "...?xplaylist=abcd&list=PLabcdefgh". The first "list=" follows 'y' and
                // is skipped by advancing 5. The second follows '&' and is accepted.
                while (searchFrom < url.Length)
                {
                    int candidate = url.IndexOf("list=", searchFrom, StringComparison.OrdinalIgnoreCase);
                    if (candidate == -1) break;
                    // Accept only if preceded by start-of-string, '?', or '&'
                    if (candidate == 0 || url[candidate - 1] == '?' || url[candidate - 1] == '&')
                    {
                        idx = candidate;
                        break;
                    }
                    searchFrom = candidate + 5;
                }
                // No qualifying "list=" anywhere means no playlist.
                if (idx == -1) return null;

                string rest = url.Substring(idx + 5);
                // A space also ends the ID, as do '&', '?', '#' and '/'.
                int q = rest.IndexOfAny(new char[] { '&', '?', '#', '/', ' ' });
                string id = (q != -1 ? rest.Substring(0, q) : rest).Trim();
                // IDs shorter than 8 or longer than 128 characters are rejected before the
                // character check.
                if (id.Length < 8 || id.Length > 128) return null;

                // Basic validation: playlist IDs are URL-safe token characters
                for (int i = 0; i < id.Length; i++)
                {
                    char c = id[i];
                    bool ok = (c >= 'a' && c <= 'z') ||
                              (c >= 'A' && c <= 'Z') ||
                              (c >= '0' && c <= '9') ||
                              c == '_' || c == '-';
                    // A single character outside letters, digits, '_' and '-' rejects the whole
                    // ID, never a truncated one.
                    if (!ok) return null;
                }
                return id;
            }
            catch { }
            return null;
        }

        private static string DecodeXmlEntities(string s)
        {
            // Null and empty both come back as "", never null. Only these named entities and &#39;
            // are decoded; any other entity stays as written, and the result is trimmed.
            if (string.IsNullOrEmpty(s)) return "";
            // Minimal entity decode
            // "&amp;" goes last, so "&amp;lt;" stays "&lt;" instead of being decoded twice.
            return s.Replace("&lt;", "<")
                    .Replace("&gt;", ">")
                    .Replace("&quot;", "\"")
                    .Replace("&#39;", "'")
                    .Replace("&apos;", "'")
                    .Replace("&amp;", "&")
                    .Trim();
        }
    }
}
