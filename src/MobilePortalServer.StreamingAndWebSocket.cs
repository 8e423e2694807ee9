/*
 * Helpers for the phone portal: routing state for remote buttons, startup of an optional HTTPS
 * listener beside the HTTP one, file streaming with byte-range support, a live-microphone
 * WebSocket session, and standby-backdrop lookups for the main window. The streaming and WebSocket
 * code writes raw HTTP/1.1 responses and frames straight onto the client Stream, with no framework
 * in between. The live mic shares _liveMicLock, _liveMicSessionId, _liveMicActive and
 * _liveMicOwnerClientId with the HTTP mic path. A session runs only while the global session id
 * still equals the one it claimed, so any later claim or forced stop ends the older read loop.
 * Standby lookups read state under _standbyLock and touch only files inside _standbyDir.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SchoolBellSystem
{
    public partial class MobilePortalServer
    {
        // -------------------------------------------------------------------------
        // REMOTE ROUTING (which source the phone's prev / next / seek buttons drive)
        // -------------------------------------------------------------------------
        public const string RouteDefaultDesktop = "default_desktop";
        public const string RoutePlayYouTube = "play_youtube";
        /// <summary>
        /// Volatile because request threads write these and other threads read them with no lock
        /// around the access.
        /// </summary>
        private volatile string _routingMode = RouteDefaultDesktop;
        private volatile string _currentMediaPath = null;

        /// <summary>When false, phone uploads are only saved; MainWindow does not play them.</summary>
        public bool AutoPlayOnUpload { get; set; } = true;

        /// <summary>Full path of the media file last handed to MediaReceived; empty when nothing is loaded.</summary>
        public string CurrentMediaPath { get { return _currentMediaPath; } }

        public string RoutingMode { get { return _routingMode; } }

        public void SetRoutingMode(string mode)
        {
            // Anything other than RoutePlayYouTube, including null or an unknown string, falls
            // back to RouteDefaultDesktop, so the field only ever holds one of the two constants.
            _routingMode = mode == RoutePlayYouTube ? RoutePlayYouTube : RouteDefaultDesktop;
        }

        /// <summary>
        /// Loads (or creates) Audio\portal_ssl.pfx and opens the HTTPS listener beside the HTTP one.
        /// Without a certificate the portal stays HTTP only.
        /// </summary>
        private void StartHttpsListener()
        {
            _sslCertificate = SelfSignedCertHelper.GetOrCreatePortalCertificate(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "portal_ssl.pfx"));
            // A null certificate leaves the portal HTTP only, and no listener or thread is
            // created.
            if (_sslCertificate == null) return;
            try
            {
                _httpsListener = new TcpListener(IPAddress.Any, _httpsPort);
                _httpsListener.Start();
                // A background thread, so it does not keep the process alive at shutdown.
                _httpsServerThread = new Thread(HttpsServerWorkerLoop);
                _httpsServerThread.IsBackground = true;
                _httpsServerThread.Name = "MobilePortalHttpsServerThread";
                _httpsServerThread.Start();
            }
            catch (Exception ex)
            {
                // Clearing the certificate makes a failed bind look the same as having no
                // certificate at all.
                _sslCertificate = null;
                LogMessage?.Invoke($"Secure (HTTPS) portal could not start on port {_httpsPort}: {ex.Message}");
            }
        }

        // -------------------------------------------------------------------------
        // SMALL HELPERS
        // -------------------------------------------------------------------------

        /// <summary>Milliseconds since 1970-01-01 UTC, the clock of every version and timestamp the portal hands out.</summary>
        private static long NowUtcMs()
        {
            // For example, 1970-01-01 00:00:01 UTC gives 1000; the result is truncated toward zero
            // by the cast.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// Slide and backdrop pictures; the extension check ignores case (PowerPoint writes "Slide1.PNG").
        /// </summary>
        private static bool IsImageFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            return ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".webp";
        }

        /// <summary>
        /// Files the stage standby screen can show: images or short loop videos.
        /// </summary>
        private static bool IsStandbyMediaFile(string path)
        {
            // IsImageFile runs first and already returns false for null or empty input, so the
            // second empty check only guards the video test below.
            if (IsImageFile(path)) return true;
            if (string.IsNullOrEmpty(path)) return false;
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            return ext == ".mp4" || ext == ".webm" || ext == ".mov";
        }

        /// <summary>
        /// Reads a JSON string value written by EscapeJson, skipping escaped quotes and undoing the
        /// escapes. Null when the key is missing.
        /// </summary>
        private static string ExtractJsonStringFieldEscaped(string json, string field)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // Finds the first occurrence of the quoted key anywhere in the text, including inside
            // nested objects or string values, and then takes the first quote after the next colon
            // as the start of the value.
            int keyIdx = json.IndexOf("\"" + field + "\"", StringComparison.Ordinal);
            if (keyIdx == -1) return null;
            int colonIdx = json.IndexOf(':', keyIdx);
            if (colonIdx == -1) return null;
            int i = json.IndexOf('"', colonIdx);
            if (i == -1) return null;

            StringBuilder sb = new StringBuilder();
            for (i = i + 1; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '"') return sb.ToString();
                // A backslash in the last position has nothing to escape, so it is kept literally.
                if (c != '\\' || i + 1 >= json.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char e = json[++i];
                int code;
                if (e == 'n') sb.Append('\n');
                else if (e == 'r') sb.Append('\r');
                else if (e == 't') sb.Append('\t');
                else if (e == 'b') sb.Append('\b');
                else if (e == 'f') sb.Append('\f');
                else if (e == 'u' && i + 4 < json.Length && int.TryParse(json.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                {
                    sb.Append((char)code);
                    i += 4;
                }
                else sb.Append(e); // \" \\ \/
            }
            // Reaching the end of the text without a closing quote counts as a missing value.
            return null;
        }

        private static string GetStreamContentType(string path)
        {
            switch ((Path.GetExtension(path) ?? "").ToLowerInvariant())
            {
                case ".mp4": return "video/mp4";
                case ".webm": return "video/webm";
                case ".mov": return "video/quicktime";
                case ".m4v": return "video/x-m4v";
                case ".mkv": return "video/x-matroska";
                case ".avi": return "video/x-msvideo";
                case ".wmv": return "video/x-ms-wmv";
                case ".mp3": return "audio/mpeg";
                case ".wav": return "audio/wav";
                case ".m4a": return "audio/mp4";
                case ".aac": return "audio/aac";
                case ".ogg": return "audio/ogg";
                case ".wma": return "audio/x-ms-wma";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                case ".webp": return "image/webp";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".pdf": return "application/pdf";
                // Unknown or missing extensions are sent as generic binary.
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// Streams a file in 64 KB pieces. A "Range: bytes=a-b | a- | -n" header gets 206 with
        /// Content-Range (video seeking needs it), an unsatisfiable one 416. headOnly sends the
        /// headers alone.
        /// </summary>
        private static void SendStreamFileResponse(Stream stream, string filePath, string rangeHeader, bool headOnly)
        {
            try
            {
                // Sharing ReadWrite and Delete lets other code keep writing, replacing or deleting
                // the file while a phone streams it.
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long len = fs.Length;
                    // For an empty file end is -1, so count below becomes 0 and only headers are
                    // sent.
                    long start = 0, end = len - 1;
                    string status = "200 OK";
                    string rangeLine = "";

                    if (!string.IsNullOrEmpty(rangeHeader) && rangeHeader.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the first range of a comma-separated list is honoured.
                        string spec = rangeHeader.Substring(6).Split(',')[0].Trim();
                        int dash = spec.IndexOf('-');
                        long a, b = 0;
                        bool ok = false;
                        if (dash == 0)
                        {
                            // bytes=-n: the last n bytes
                            ok = long.TryParse(spec.Substring(1), out b) && b > 0 && len > 0;
                            // With len 1000, "bytes=-300" gives start 700 and end 999; a suffix
                            // larger than the file starts at 0.
                            if (ok) start = Math.Max(0, len - b);
                        }
                        else if (dash > 0 && long.TryParse(spec.Substring(0, dash), out a) && a < len)
                        {
                            start = a;
                            string endStr = spec.Substring(dash + 1).Trim();
                            ok = endStr.Length == 0 || (long.TryParse(endStr, out b) && b >= a);
                            // An end past the file is clamped, so "bytes=500-99999" on 1000 bytes
                            // serves 500 to 999.
                            if (ok && endStr.Length > 0) end = Math.Min(b, len - 1);
                        }

                        if (!ok)
                        {
                            // The 416 reply reports the full length in Content-Range so the client
                            // can retry with a valid range.
                            string bad = "HTTP/1.1 416 Range Not Satisfiable\r\nContent-Range: bytes */" + len + "\r\nAccept-Ranges: bytes\r\nContent-Length: 0\r\nConnection: close\r\nAccess-Control-Allow-Origin: *\r\n\r\n";
                            byte[] badBytes = Encoding.ASCII.GetBytes(bad);
                            stream.Write(badBytes, 0, badBytes.Length);
                            stream.Flush();
                            return;
                        }
                        status = "206 Partial Content";
                        // For len 1000 and "bytes=200-" this yields "bytes 200-999/1000" with
                        // Content-Length 800.
                        rangeLine = "Content-Range: bytes " + start + "-" + end + "/" + len + "\r\n";
                    }

                    long count = Math.Max(0, end - start + 1);
                    string header = "HTTP/1.1 " + status + "\r\nContent-Type: " + GetStreamContentType(filePath) + "\r\nContent-Length: " + count + "\r\n" + rangeLine +
                                    "Accept-Ranges: bytes\r\nConnection: close\r\nAccess-Control-Allow-Origin: *\r\nAccess-Control-Allow-Methods: GET, POST, OPTIONS\r\n\r\n";
                    byte[] hdrBytes = Encoding.ASCII.GetBytes(header);
                    stream.Write(hdrBytes, 0, hdrBytes.Length);

                    // For a HEAD request the headers carry the length the body would have, but no
                    // body is written.
                    if (!headOnly)
                    {
                        fs.Seek(start, SeekOrigin.Begin);
                        byte[] chunk = new byte[65536];
                        while (count > 0)
                        {
                            // Each read is capped by the bytes still owed, so the response never
                            // runs past the range end.
                            int read = fs.Read(chunk, 0, (int)Math.Min(chunk.Length, count));
                            // A file that shrank while streaming stops the body early.
                            if (read <= 0) break;
                            stream.Write(chunk, 0, read);
                            count -= read;
                        }
                    }
                    stream.Flush();
                }
            }
            catch (IOException) { }
        }

        // -------------------------------------------------------------------------
        // LIVE MIC OVER WEBSOCKET (plain HTTP transport of the phone page)
        // -------------------------------------------------------------------------

        private void HandleLiveMicWebSocket(Stream stream, string[] lines, string reqUrl)
        {
            // The handshake needs both an Upgrade header naming websocket and a client key;
            // otherwise the request gets a plain 400 and no upgrade.
            string upgrade = GetHeaderValue(lines, "Upgrade");
            string wsKey = GetHeaderValue(lines, "Sec-WebSocket-Key");
            if (upgrade == null || upgrade.IndexOf("websocket", StringComparison.OrdinalIgnoreCase) < 0 || string.IsNullOrEmpty(wsKey))
            {
                SendHttpResponse(stream, "400 Bad Request", "text/plain", Encoding.UTF8.GetBytes("WebSocket upgrade required"));
                return;
            }

            string accept;
            using (SHA1 sha = SHA1.Create())
            {
                // The accept value is the Base64 SHA-1 of the client key followed by the fixed
                // GUID the WebSocket protocol defines, which the browser checks before opening the
                // socket.
                accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(wsKey + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            }
            byte[] handshake = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(handshake, 0, handshake.Length);
            stream.Flush();

            // Same query and busy rule as /live_mic_http_start
            string queryStr = "";
            int qIndex = reqUrl.IndexOf('?');
            if (qIndex != -1) queryStr = reqUrl.Substring(qIndex + 1);

            int rate = 22050;
            // A missing, unparsable or out-of-range rate, such as 4000 or 96000, keeps the 22050
            // Hz default.
            if (int.TryParse(ParseParam(queryStr, "rate") ?? "22050", out int p) && p >= 8000 && p <= 48000) rate = p;
            bool isSmooth = string.Equals(ParseParam(queryStr, "mode"), "smooth", StringComparison.OrdinalIgnoreCase);
            bool hasChime = ParseParam(queryStr, "chime") == "1";
            bool takeover = ParseParam(queryStr, "takeover") == "1";
            string bg = (ParseParam(queryStr, "bg") ?? "voice_duck").Trim().ToLowerInvariant();
            // Unknown background and sensitivity values fall back to voice_duck and medium rather
            // than being rejected.
            if (bg != "voice_duck" && bg != "duck" && bg != "pause" && bg != "keep") bg = "voice_duck";
            string sens = (ParseParam(queryStr, "sens") ?? "medium").Trim().ToLowerInvariant();
            if (sens != "low" && sens != "medium" && sens != "high") sens = "medium";
            string clientId = (ParseParam(queryStr, "cid") ?? "").Trim();

            long mySid = 0;
            lock (_liveMicLock)
            {
                bool isSameDevice = !string.IsNullOrEmpty(clientId) && string.Equals(_liveMicOwnerClientId, clientId, StringComparison.OrdinalIgnoreCase);
                // Only a session started over HTTP can go stale: with _liveMicHttpSessionId above
                // 0 and no chunk for over 3000 ms, a new device may take the mic.
                bool activeIsStale = _liveMicHttpSessionId > 0 && (NowUtcMs() - _liveMicLastHttpChunkUtcMs > 3000);
                // A new session is refused only when a mic is active, the caller did not ask for
                // takeover, it is a different device, and the current session is not stale; the
                // same cid (case-insensitive) always reclaims its own session.
                if (!(_liveMicActive && !takeover && !isSameDevice && !activeIsStale))
                {
                    // Bumping the shared id ends whatever loop held the previous id, whether
                    // WebSocket or HTTP.
                    mySid = Interlocked.Increment(ref _liveMicSessionId);
                    _liveMicHttpSessionId = 0;
                    _liveMicOwnerClientId = clientId;
                    _liveMicActive = true;
                    if (_liveMicWatchdogTimer != null) { try { _liveMicWatchdogTimer.Dispose(); } catch { } _liveMicWatchdogTimer = null; }
                }
            }

            if (mySid == 0)
            {
                // The handshake has already completed, so refusal is sent as a text frame followed
                // by a close frame instead of an HTTP status.
                SendWebSocketFrame(stream, 1, Encoding.UTF8.GetBytes("{\"type\":\"busy\",\"message\":\"Live PA Mic is currently ON AIR from another device.\"}"));
                SendWebSocketFrame(stream, 8, new byte[0]);
                return;
            }

            if (LogMessage != null) LogMessage(string.Format("🔴 LIVE Wireless PA Mic ON AIR (WebSocket, {0} Hz, {1}, BG={2}, Sens={3}{4})", rate, isSmooth ? "Smooth Wi-Fi" : "Fast Stage", bg, sens, hasChime ? ", with Chime" : ""));
            if (LiveMicStarted != null) LiveMicStarted(rate, isSmooth, hasChime, bg, sens);

            try
            {
                MemoryStream message = new MemoryStream();
                int messageOpcode = 0;
                // A takeover or ForceStopLiveMic bumps the session id, which ends this loop.
                while (Interlocked.Read(ref _liveMicSessionId) == mySid)
                {
                    // Every frame starts with two bytes: FIN and opcode in the first, mask flag
                    // and 7-bit length in the second.
                    byte[] head = ReadExactBytes(stream, 2);
                    if (head == null) break;
                    bool fin = (head[0] & 0x80) != 0;
                    int opcode = head[0] & 0x0F;
                    long len = head[1] & 0x7F;
                    if (len >= 126)
                    {
                        // Length 126 means a 16-bit length follows and 127 a 64-bit one, read
                        // big-endian by the shift loop.
                        byte[] ext = ReadExactBytes(stream, len == 126 ? 2 : 8);
                        if (ext == null) break;
                        len = 0;
                        foreach (byte x in ext) len = (len << 8) | x;
                    }
                    // An unmasked frame uses an all-zero mask, so the XOR below leaves the payload
                    // unchanged.
                    byte[] mask = (head[1] & 0x80) != 0 ? ReadExactBytes(stream, 4) : new byte[4];
                    byte[] payload = ReadExactBytes(stream, (int)len);
                    if (mask == null || payload == null) break;
                    for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
                    // The id is checked again after the blocking reads, so a takeover that
                    // happened while waiting discards this frame instead of playing it.
                    if (Interlocked.Read(ref _liveMicSessionId) != mySid) break;

                    if (opcode == 8) { SendWebSocketFrame(stream, 8, new byte[0]); break; }
                    // Ping is answered with a pong echoing its payload; control frames may arrive
                    // between fragments and do not disturb the partial message.
                    if (opcode == 9) { SendWebSocketFrame(stream, 10, payload); continue; }
                    if (opcode == 10) continue;
                    // A nonzero opcode starts a new message and drops any unfinished fragments;
                    // opcode 0 continuation frames append to the current one.
                    if (opcode != 0) { messageOpcode = opcode; message.SetLength(0); }
                    message.Write(payload, 0, payload.Length);
                    if (!fin) continue;

                    byte[] data = message.ToArray();
                    message.SetLength(0);
                    if (messageOpcode == 2)
                    {
                        // Binary messages are PCM audio; anything shorter than two bytes cannot
                        // hold a full 16-bit sample and is dropped.
                        if (data.Length >= 2 && LiveMicPcmReceived != null) LiveMicPcmReceived(data);
                    }
                    else if (messageOpcode == 1)
                    {
                        string text = Encoding.UTF8.GetString(data);
                        string cmd = ParseJsonField(text, "cmd");
                        // A text command {"cmd":"stop"} ends the session the same way a close
                        // frame does.
                        if (cmd == "stop") break;
                        if (cmd == "mode" && LiveMicModeChanged != null) LiveMicModeChanged(string.Equals(ParseJsonField(text, "mode"), "smooth", StringComparison.OrdinalIgnoreCase));
                    }
                }
            }
            catch { }

            bool stopped = false;
            lock (_liveMicLock)
            {
                // State is cleared only if this session still owns the id, so an old loop ending
                // after a takeover never switches off the newer device's mic.
                if (Interlocked.Read(ref _liveMicSessionId) == mySid && _liveMicActive)
                {
                    _liveMicActive = false;
                    _liveMicOwnerClientId = "";
                    stopped = true;
                }
            }
            if (stopped)
            {
                if (LogMessage != null) LogMessage("⏹ LIVE Wireless PA Mic OFF AIR.");
                // LiveMicStopped fires outside the lock, and a failing handler cannot break the
                // request thread.
                if (LiveMicStopped != null) { try { LiveMicStopped(); } catch { } }
            }
        }

        /// <summary>Null when the stream ends (or times out) before count bytes arrive.</summary>
        private static byte[] ReadExactBytes(Stream stream, int count)
        {
            byte[] buf = new byte[count];
            int got = 0;
            while (got < count)
            {
                int read = stream.Read(buf, got, count - got);
                // Returns null on end of stream, letting callers tell a dropped connection from a
                // short read; a count of 0 returns an empty array without reading.
                if (read <= 0) return null;
                got += read;
            }
            return buf;
        }

        /// <summary>Unmasked server frame (FIN set): opcode 1 text, 8 close, 10 pong.</summary>
        private static void SendWebSocketFrame(Stream stream, int opcode, byte[] payload)
        {
            try
            {
                MemoryStream frame = new MemoryStream();
                // The high bit sets FIN, so every outgoing message is a single unfragmented frame.
                frame.WriteByte((byte)(0x80 | opcode));
                if (payload.Length < 126) frame.WriteByte((byte)payload.Length);
                else
                {
                    // Payloads from 126 bytes use the marker 126 followed by a 16-bit big-endian
                    // length.
                    frame.WriteByte(126);
                    frame.WriteByte((byte)(payload.Length >> 8));
                    frame.WriteByte((byte)payload.Length);
                }
                frame.Write(payload, 0, payload.Length);
                byte[] bytes = frame.ToArray();
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
            catch { }
        }

        // -------------------------------------------------------------------------
        // STANDBY SNAPSHOTS FOR THE MAIN WINDOW
        // -------------------------------------------------------------------------

        public DisplayStandbyConfig GetStandbyConfigSnapshot()
        {
            // Reads the config under _standbyLock and hands back the result of Clone() instead of
            // the shared instance.
            lock (_standbyLock) return _standbyConfig.Clone();
        }

        /// <summary>Full path of a standby backdrop file, or "" when it is missing or not standby media.</summary>
        public string GetStandbyFileFullPath(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return "";
            // Path.GetFileName keeps only the last path segment, so a name like "..\x.png"
            // resolves inside _standbyDir.
            string path = Path.Combine(_standbyDir, Path.GetFileName(fileName));
            // Existing files that are not images or standby videos also return "", the same as
            // missing files.
            return File.Exists(path) && IsStandbyMediaFile(path) ? path : "";
        }
    }
}
