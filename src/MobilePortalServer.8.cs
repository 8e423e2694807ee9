using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SchoolBellSystem
{
    public class MobilePortalServer
    {
        private TcpListener _listener;
        private Thread _serverThread;
        private volatile bool _isRunning = false;
        private int _port = 8088;
        private string _uploadDir;
        private volatile string _pendingYouTubeCommand = null;

        // Events to notify MainWindow
        public event Action<string, bool> MediaReceived; // path, isVideo
        public event Action<string, bool> MicAnnouncementReceived; // path, chime
        public event Action<string, bool> YouTubeReceived; // url, isBrowser
        public event Action<string> ActionReceived; // action string
        public event Action<double> VolumeChanged; // volume 0.0 - 1.0
        public event Action<string> LogMessage;
        public Func<double> GetMasterVolume;

        public int Port => _port;

        // Preferred IP when multiple Wi-Fi / LAN adapters exist (set by MainWindow from adapter picker).
        public string PreferredIpAddress { get; set; }

        /// <summary>Queue a YouTube command to be picked up by youtube_poll.</summary>
        public void QueueYouTubeCommand(string cmd) { _pendingYouTubeCommand = cmd; }

        public MobilePortalServer(int port = 8088)
        {
            _port = port;
            // Save incoming media to Audio\SharedMedia folder
            _uploadDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "SharedMedia");
            if (!Directory.Exists(_uploadDir))
                Directory.CreateDirectory(_uploadDir);

            CleanupOldSharedMedia(24);
        }

        public void CleanupOldSharedMedia(int hours = 24)
        {
            try
            {
                if (!Directory.Exists(_uploadDir)) return;
                DateTime cutoff = DateTime.Now.AddHours(-hours);
                foreach (string f in Directory.GetFiles(_uploadDir))
                {
                    try
                    {
                        if (File.GetLastWriteTime(f) < cutoff)
                        {
                            File.Delete(f);
                            if (LogMessage != null) LogMessage("Auto-deleted expired shared media (>24h): " + Path.GetFileName(f));
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        public static string GetLocalIpAddress()
        {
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
            return $"http://{GetCurrentIpAddress()}:{_port}";
        }

        public void Start()
        {
            if (_isRunning) return;

            // SAFETY TRACE LOGGER: Capture MobilePortal initialization steps
            string tlog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup.log");
            try { File.AppendAllText(tlog, "[TRACE MobilePortal] Entered Start()\n"); } catch { }

            try
            {
                _listener = new TcpListener(IPAddress.Any, _port);
                _listener.Start();
                _isRunning = true;
                try { File.AppendAllText(tlog, "[TRACE MobilePortal] TcpListener started on port " + _port + "\n"); } catch { }

                _serverThread = new Thread(ServerWorkerLoop);
                _serverThread.IsBackground = true;
                _serverThread.Name = "MobilePortalServerThread";
                _serverThread.Start();

                ThreadPool.QueueUserWorkItem(delegate(object param0)
                {
                    try { File.AppendAllText(tlog, "[TRACE MobilePortal] Inside QueueUserWorkItem callback\n"); } catch { }
                    try
                    {
                        NetworkAdapterDetail activeAdapter = GetCurrentAdapterInfo();
                        string adapterInfo = activeAdapter != null ? activeAdapter.DisplaySummary : "Default Adapter";
                        try { File.AppendAllText(tlog, "[TRACE MobilePortal] Adapter info obtained: " + adapterInfo + "\n"); } catch { }
                        if (LogMessage != null) {
                            LogMessage(string.Format("Mobile Web Portal started on {0} ({1})", GetPortalUrl(), adapterInfo));
                            try { File.AppendAllText(tlog, "[TRACE MobilePortal] LogMessage called successfully\n"); } catch { }
                        }
                    }
                    catch {}
                });

            }
            catch (Exception ex)
            {
                try { File.AppendAllText(tlog, "[TRACE MobilePortal] EXCEPTION: " + ex.ToString() + "\n"); } catch { }
                if (LogMessage != null) LogMessage("Failed to start Mobile Web Portal: " + ex.Message);
            }

            try { File.AppendAllText(tlog, "[TRACE MobilePortal] Exiting Start()\n"); } catch { }
        }

        public void Stop()
        {
            _isRunning = false;
            try { if (_listener != null) _listener.Stop(); } catch { }
        }

        private void ServerWorkerLoop()
        {
            while (_isRunning)
            {
                try
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(HandleClientRequest, client);
                }
                catch
                {
                    if (!_isRunning) break;
                }
            }
        }

        private void HandleClientRequest(object state)
        {
            TcpClient client = (TcpClient)state;
            try
            {
                using (NetworkStream stream = client.GetStream())
                {
                    client.ReceiveTimeout = 60000;
                    client.SendTimeout = 30000;

                    // Read until the end of the HTTP headers
                    byte[] buffer = new byte[8192];
                    MemoryStream ms = new MemoryStream();
                    int bytesRead = stream.Read(buffer, 0, buffer.Length);
                    if (bytesRead <= 0) return;
                    ms.Write(buffer, 0, bytesRead);
                    string requestText = Encoding.UTF8.GetString(ms.ToArray());
                    int headerEnd = requestText.IndexOf("\r\n\r\n");
                    while (headerEnd == -1 && stream.DataAvailable)
                    {
                        bytesRead = stream.Read(buffer, 0, buffer.Length);
                        if (bytesRead <= 0) break;
                        ms.Write(buffer, 0, bytesRead);
                        requestText = Encoding.UTF8.GetString(ms.ToArray());
                        headerEnd = requestText.IndexOf("\r\n\r\n");
                    }
                    if (headerEnd == -1) return;

                    string[] headers = requestText.Substring(0, headerEnd).Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    if (headers.Length == 0) return;
                    string[] requestLine = headers[0].Split(' ');
                    if (requestLine.Length < 2) return;
                    string method = requestLine[0].ToUpper();
                    string path = requestLine[1];
                    int bodyStart = headerEnd + 4;

                    // ---------------- REMOTE ACTIONS ----------------
                    if (path.StartsWith("/action"))
                    {
                        string action = null;
                        int qIdx = path.IndexOf('?');
                        if (qIdx != -1) action = ParseParam(path.Substring(qIdx + 1), "action");
                        if (string.IsNullOrEmpty(action) && method == "POST")
                        {
                            string body = Encoding.UTF8.GetString(ReadRemainingBody(stream, ms, bodyStart, GetContentLength(headers)));
                            action = ParseParam(body, "action");
                            if (string.IsNullOrEmpty(action)) action = ParseJsonField(body, "action");
                        }
                        if (!string.IsNullOrEmpty(action))
                        {
                            _pendingYouTubeCommand = action;
                            if (LogMessage != null) LogMessage("Action received from phone: " + action);
                            if (ActionReceived != null) ActionReceived(action);
                        }
                        string actionJson = "{\"success\":true,\"action\":\"" + (action ?? "") + "\"}";
                        SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(actionJson));
                        return;
                    }

                    // ---------------- YOUTUBE ----------------
                    if (path.StartsWith("/youtube_player"))
                    {
                        string videoId = "";
                        int qIdx = path.IndexOf('?');
                        if (qIdx != -1) videoId = ParseParam(path.Substring(qIdx + 1), "v") ?? "";
                        int initialVol = Math.Max(0, Math.Min(100, ReadMasterVolumePercent()));
                        byte[] playerHtml = Encoding.UTF8.GetBytes(GetYouTubePlayerHtml(videoId, initialVol));
                        SendHttpResponse(stream, "200 OK", "text/html; charset=utf-8", playerHtml);
                        return;
                    }

                    if (path.StartsWith("/youtube_poll"))
                    {
                        string cmd = _pendingYouTubeCommand;
                        _pendingYouTubeCommand = null;
                        int vol = Math.Max(0, Math.Min(100, ReadMasterVolumePercent()));
                        string pollJson = "{\"cmd\":\"" + (cmd ?? "") + "\",\"vol\":" + vol + "}";
                        SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(pollJson));
                        return;
                    }

                    if (path.StartsWith("/youtube_ended"))
                    {
                        if (LogMessage != null) LogMessage("📺 YouTube broadcast ended.");
                        SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes("{\"success\":true}"));
                        return;
                    }

                    if (path.StartsWith("/youtube"))
                    {
                        string url = null;
                        int qIdx = path.IndexOf('?');
                        if (qIdx != -1) url = ParseParam(path.Substring(qIdx + 1), "url");
                        if (string.IsNullOrEmpty(url) && method == "POST")
                        {
                            string body = Encoding.UTF8.GetString(ReadRemainingBody(stream, ms, bodyStart, GetContentLength(headers)));
                            url = ParseParam(body, "url");
                            if (string.IsNullOrEmpty(url)) url = ParseJsonField(body, "url");
                        }
                        if (!string.IsNullOrEmpty(url))
                        {
                            try { url = Uri.UnescapeDataString(url); } catch { }
                            bool inBrowser = path.Contains("browser=1");
                            if (LogMessage != null) LogMessage("📺 YouTube link received from phone: " + url);
                            if (YouTubeReceived != null) YouTubeReceived(url, inBrowser);
                            string ytJson = "{\"success\":true,\"url\":\"" + url.Replace("\"", "\\\"") + "\"}";
                            SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(ytJson));
                            return;
                        }
                        SendHttpResponse(stream, "400 Bad Request", "application/json", Encoding.UTF8.GetBytes("{\"success\":false,\"error\":\"Missing YouTube URL\"}"));
                        return;
                    }

                    // ---------------- SAVED SHARED MEDIA ----------------
                    if (path.StartsWith("/shared_media_list"))
                    {
                        CleanupOldSharedMedia(24);
                        StringBuilder sb = new StringBuilder();
                        sb.Append("[");
                        if (Directory.Exists(_uploadDir))
                        {
                            List<string> files = Directory.GetFiles(_uploadDir).OrderByDescending(f => File.GetLastWriteTime(f)).ToList();
                            bool first = true;
                            foreach (string file in files)
                            {
                                string name = Path.GetFileName(file);
                                if (name.StartsWith("mic_announcement", StringComparison.OrdinalIgnoreCase)) continue;

                                long size = 0;
                                DateTime modified = DateTime.Now;
                                try
                                {
                                    FileInfo info = new FileInfo(file);
                                    size = info.Length;
                                    modified = info.LastWriteTime;
                                }
                                catch { }

                                if (!first) sb.Append(",");
                                first = false;
                                sb.Append("{");
                                sb.AppendFormat("\"name\":\"{0}\",\"size\":\"{1}\",\"time\":\"{2}\",\"isVideo\":{3}",
                                    EscapeJson(name), FormatFileSize(size), FormatRelativeTime(modified), IsVideoFile(file) ? "true" : "false");
                                sb.Append("}");
                            }
                        }
                        sb.Append("]");
                        SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(sb.ToString()));
                        return;
                    }

                    if (path.StartsWith("/play_shared_media"))
                    {
                        string fileName = GetFileParam(path, method, headers, stream, ms, bodyStart);
                        if (!string.IsNullOrEmpty(fileName))
                        {
                            string fullPath = Path.Combine(_uploadDir, fileName);
                            if (File.Exists(fullPath))
                            {
                                bool isVideo = IsVideoFile(fullPath);
                                if (LogMessage != null) LogMessage("▶ Replaying saved media from PC: " + fileName);
                                if (MediaReceived != null) MediaReceived(fullPath, isVideo);
                                SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes("{\"success\":true}"));
                                return;
                            }
                        }
                        SendHttpResponse(stream, "404 Not Found", "application/json", Encoding.UTF8.GetBytes("{\"success\":false,\"error\":\"File not found\"}"));
                        return;
                    }

                    if (path.StartsWith("/delete_shared_media"))
                    {
                        string fileName = GetFileParam(path, method, headers, stream, ms, bodyStart);
                        if (!string.IsNullOrEmpty(fileName))
                        {
                            string fullPath = Path.Combine(_uploadDir, fileName);
                            if (File.Exists(fullPath))
                            {
                                try { File.Delete(fullPath); } catch { }
                                if (LogMessage != null) LogMessage("🗑\uFE0F Deleted saved media from PC: " + fileName);
                            }
                        }
                        SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes("{\"success\":true}"));
                        return;
                    }

                    // ---------------- MASTER VOLUME ----------------
                    if (path.StartsWith("/volume") || path.StartsWith("/set_volume"))
                    {
                        string volParam = null;
                        int qIdx = path.IndexOf('?');
                        if (qIdx != -1)
                        {
                            string query = path.Substring(qIdx + 1);
                            volParam = ParseParam(query, "vol") ?? ParseParam(query, "level");
                        }
                        if (string.IsNullOrEmpty(volParam) && method == "POST")
                        {
                            int contentLen = GetContentLength(headers);
                            if (contentLen > 0)
                            {
                                string body = Encoding.UTF8.GetString(ReadRemainingBody(stream, ms, bodyStart, contentLen));
                                volParam = ParseParam(body, "vol") ?? ParseJsonField(body, "vol") ?? ParseParam(body, "level");
                            }
                        }

                        int volume = 90;
                        if (!string.IsNullOrEmpty(volParam))
                        {
                            int requested;
                            if (int.TryParse(volParam, out requested))
                            {
                                requested = Math.Max(0, Math.Min(100, requested));
                                volume = requested;
                                if (VolumeChanged != null) VolumeChanged(requested / 100.0);
                            }
                        }
                        else
                        {
                            volume = ReadMasterVolumePercent();
                        }
                        string volJson = "{\"success\":true,\"volume\":" + volume + "}";
                        SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(volJson));
                        return;
                    }

                    if (method == "GET")
                    {
                        if (path == "/logo.png" || path == "/logo.ico" || path == "/favicon.ico")
                        {
                            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                            string logoPath = Path.Combine(baseDir, "installer_assets", "logo.png");
                            if (!File.Exists(logoPath)) logoPath = Path.Combine(baseDir, "logo.png");
                            if (!File.Exists(logoPath)) logoPath = Path.Combine(baseDir, "logo.ico");
                            if (!File.Exists(logoPath)) logoPath = Path.Combine(baseDir, "app.ico");
                            if (File.Exists(logoPath))
                            {
                                byte[] logoBytes = File.ReadAllBytes(logoPath);
                                string logoType = logoPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/x-icon";
                                SendHttpResponse(stream, "200 OK", logoType, logoBytes);
                                return;
                            }
                        }

                        if (path == "/" || path == "/index.html")
                        {
                            byte[] html = Encoding.UTF8.GetBytes(GetMobileHtml());
                            SendHttpResponse(stream, "200 OK", "text/html; charset=utf-8", html);
                        }
                        else if (path.StartsWith("/status"))
                        {
                            int volume = ReadMasterVolumePercent();
                            string statusJson = "{\"status\":\"ok\",\"host\":\"" + Environment.MachineName + "\",\"volume\":" + volume + "}";
                            SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(statusJson));
                        }
                        else
                        {
                            SendHttpResponse(stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("Not Found"));
                        }
                    }
                    else if (method == "POST")
                    {
                        if (path.StartsWith("/upload") || path.StartsWith("/mic_broadcast"))
                        {
                            string contentType = GetHeaderValue(headers, "Content-Type");
                            int contentLen = GetContentLength(headers);
                            bool isMic = path.StartsWith("/mic_broadcast");
                            bool withChime = !path.Contains("chime=0");
                            string savedPath = null;

                            if (contentType != null && contentType.Contains("multipart/form-data"))
                            {
                                string boundary = GetBoundary(contentType);
                                if (!string.IsNullOrEmpty(boundary))
                                {
                                    savedPath = SaveMultipartFile(stream, ms, bodyStart, contentLen, boundary);
                                    if (savedPath != null && savedPath.IndexOf("mic_", StringComparison.OrdinalIgnoreCase) != -1)
                                        isMic = true;
                                }
                            }
                            else if (isMic || (contentType != null && (contentType.Contains("audio/") || contentType.Contains("video/"))))
                            {
                                // Raw audio / video body
                                string ext = ".wav";
                                if (contentType != null)
                                {
                                    if (contentType.Contains("wav")) ext = ".wav";
                                    else if (contentType.Contains("mp4") || contentType.Contains("m4a")) ext = ".m4a";
                                    else if (contentType.Contains("ogg")) ext = ".ogg";
                                    else if (contentType.Contains("webm")) ext = ".webm";
                                }
                                string rawName = (isMic ? "mic_announcement_" : "phone_media_") + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ext;
                                savedPath = Path.Combine(_uploadDir, rawName);
                                byte[] rawBody = ReadRemainingBody(stream, ms, bodyStart, contentLen);
                                File.WriteAllBytes(savedPath, rawBody);
                            }

                            if (savedPath != null)
                            {
                                string savedName = Path.GetFileName(savedPath);
                                if (isMic)
                                {
                                    if (LogMessage != null) LogMessage("🎙\uFE0F Live PA Announcement received from phone: " + savedName + (withChime ? " (with Chime)" : " (Instant)"));
                                    if (MicAnnouncementReceived != null) MicAnnouncementReceived(savedPath, withChime);
                                    string micJson = "{\"success\":true,\"isMic\":true,\"chime\":" + (withChime ? "true" : "false") + ",\"filename\":\"" + savedName + "\"}";
                                    SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(micJson));
                                    return;
                                }

                                bool isVideo = IsVideoFile(savedPath);
                                if (LogMessage != null) LogMessage("Received media from phone: " + savedName);
                                if (MediaReceived != null) MediaReceived(savedPath, isVideo);
                                string mediaJson = "{\"success\":true,\"isVideo\":" + (isVideo ? "true" : "false") + ",\"filename\":\"" + savedName + "\"}";
                                SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(mediaJson));
                                return;
                            }

                            SendHttpResponse(stream, "400 Bad Request", "application/json", Encoding.UTF8.GetBytes("{\"success\":false,\"error\":\"Invalid upload\"}"));
                        }
                        else
                        {
                            SendHttpResponse(stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("Not Found"));
                        }
                    }
                }
            }
            catch { }
            finally
            {
                try { client.Close(); } catch { }
            }
        }

        private int ReadMasterVolumePercent()
        {
            int volume = 90;
            if (GetMasterVolume != null)
            {
                try { volume = (int)Math.Round(GetMasterVolume() * 100.0); } catch { }
            }
            return volume;
        }

        private static string GetFileParam(string path, string method, string[] headers, NetworkStream stream, MemoryStream ms, int bodyStart)
        {
            string fileName = null;
            int qIdx = path.IndexOf('?');
            if (qIdx != -1) fileName = ParseParam(path.Substring(qIdx + 1), "file");
            if (string.IsNullOrEmpty(fileName)) fileName = ParseParam(path, "file");
            if (string.IsNullOrEmpty(fileName) && method == "POST")
            {
                int contentLen = GetContentLength(headers);
                if (contentLen > 0)
                {
                    string body = Encoding.UTF8.GetString(ReadRemainingBody(stream, ms, bodyStart, contentLen));
                    fileName = ParseParam(body, "file") ?? ParseJsonField(body, "file");
                }
            }
            if (!string.IsNullOrEmpty(fileName))
            {
                try { fileName = Uri.UnescapeDataString(fileName); } catch { }
                fileName = Path.GetFileName(fileName);
            }
            return fileName;
        }

        // ---------------- VIDEO / AUDIO / MEDIA HELPERS ----------------

        private static bool IsVideoFile(string path)
        {
            string ext = Path.GetExtension(path).ToLower();
            return ext == ".mp4" || ext == ".mkv" || ext == ".avi" || ext == ".mov" || ext == ".wmv" || ext == ".webm" || ext == ".m4v";
        }

        private string SaveMultipartFile(NetworkStream stream, MemoryStream initialMs, int bodyStart, int totalContentLen, string boundary)
        {
            // Create a temporary file stream to write streaming upload incremently
            try
            {
                string tempRawPath = Path.Combine(_uploadDir, "upload_" + DateTime.Now.Ticks + ".tmp");
                using (FileStream rawFs = new FileStream(tempRawPath, FileMode.Create, FileAccess.Write))
                {
                    // 1. Write any body bytes already read in initialMs
                    byte[] initialBytes = initialMs.ToArray();
                    int initialBodySize = initialBytes.Length - bodyStart;
                    if (initialBodySize > 0)
                    {
                        rawFs.Write(initialBytes, bodyStart, initialBodySize);
                    }

                    // 2. Read remainder of body directly from stream
                    long remaining = totalContentLen - initialBodySize;
                    byte[] chunk = new byte[65536]; // 64 KB streaming buffer
                    while (remaining > 0)
                    {
                        int toRead = (int)Math.Min(chunk.Length, remaining);
                        int read = stream.Read(chunk, 0, toRead);
                        if (read <= 0) break;
                        rawFs.Write(chunk, 0, read);
                        remaining -= read;
                    }
                }

                // Now parse this streaming file to extract the upload
                return ExtractFileFromMultipart(tempRawPath, boundary);
            }
            catch { return null; }
        }

        private string ExtractFileFromMultipart(string rawPath, string boundary)
        {
            try
            {
                byte[] fileBytes = File.ReadAllBytes(rawPath);
                File.Delete(rawPath); // cleanup raw staging file

                // Standard multipart format: \r\n--boundary\r\nContent-Disposition: form-data; name="file"; filename="movie.mp4"\r\nContent-Type: video/mp4\r\n\r\n<bytes>\r\n--boundary--

                // Find start of headers
                byte[] boundaryPattern = Encoding.ASCII.GetBytes("--" + boundary);
                int startIdx = IndexOfPattern(fileBytes, boundaryPattern, 0);
                if (startIdx == -1) return null;

                // Find end of file headers (\r\n\r\n)
                byte[] headersEndPattern = Encoding.ASCII.GetBytes("\r\n\r\n");
                int headersEnd = IndexOfPattern(fileBytes, headersEndPattern, startIdx);
                if (headersEnd == -1) return null;

                string headersStr = Encoding.UTF8.GetString(fileBytes, startIdx, headersEnd - startIdx);
                string filename = "phone_media_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mp4";
                int fnStart = headersStr.IndexOf("filename=\"");
                if (fnStart != -1)
                {
                    int fnEnd = headersStr.IndexOf("\"", fnStart + 10);
                    if (fnEnd != -1)
                    {
                        filename = headersStr.Substring(fnStart + 10, fnEnd - (fnStart + 10));
                        filename = Path.GetFileName(filename);
                    }
                }

                int contentStart = headersEnd + 4;
                int contentEnd = IndexOfPattern(fileBytes, boundaryPattern, contentStart);
                if (contentEnd == -1) contentEnd = fileBytes.Length;
                else contentEnd -= 2; // trim trailing \r\n before next boundary

                int contentLen = contentEnd - contentStart;
                if (contentLen <= 0) return null;

                string savedPath = Path.Combine(_uploadDir, DateTime.Now.ToString("HHmmss_") + filename);
                using (FileStream saved = new FileStream(savedPath, FileMode.Create, FileAccess.Write))
                {
                    saved.Write(fileBytes, contentStart, contentLen);
                }

                return savedPath;
            }
            catch { return null; }
        }

        private static int IndexOfPattern(byte[] source, byte[] pattern, int startIndex)
        {
            for (int i = startIndex; i <= source.Length - pattern.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < pattern.Length; j++)
                {
                    if (source[i + j] != pattern[j])
                    {
                        match = false;
                        break;
                    }
                }
                if (match) return i;
            }
            return -1;
        }

        private static byte[] ReadRemainingBody(NetworkStream stream, MemoryStream initialMs, int bodyStart, int totalLen)
        {
            byte[] initialBytes = initialMs.ToArray();
            int bytesAlreadyRead = Math.Max(0, initialBytes.Length - bodyStart);

            MemoryStream bodyMs = new MemoryStream();
            if (bytesAlreadyRead > 0)
            {
                bodyMs.Write(initialBytes, bodyStart, bytesAlreadyRead);
            }

            long remainingBytes = totalLen - bytesAlreadyRead;
            byte[] chunk = new byte[8192];
            while (remainingBytes > 0)
            {
                int toRead = (int)Math.Min(chunk.Length, remainingBytes);
                int read = stream.Read(chunk, 0, toRead);
                if (read <= 0) break;
                bodyMs.Write(chunk, 0, read);
                remainingBytes -= read;
            }
            return bodyMs.ToArray();
        }

        private static int GetContentLength(string[] headers)
        {
            foreach (string h in headers)
            {
                if (h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                {
                    int val;
                    if (int.TryParse(h.Substring(15).Trim(), out val)) return val;
                }
            }
            return 0;
        }

        private static string GetHeaderValue(string[] headers, string name)
        {
            string prefix = name + ":";
            foreach (string h in headers)
            {
                if (h.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return h.Substring(prefix.Length).Trim();
                }
            }
            return null;
        }

        private static string GetBoundary(string contentType)
        {
            int idx = contentType.IndexOf("boundary=");
            if (idx == -1) return null;
            string b = contentType.Substring(idx + 9).Trim();
            if (b.StartsWith("\"") && b.EndsWith("\""))
                b = b.Substring(1, b.Length - 2);
            return b;
        }

        private static string ParseParam(string body, string paramName)
        {
            if (string.IsNullOrEmpty(body)) return null;
            int qIdx = body.IndexOf('?');
            if (qIdx != -1) body = body.Substring(qIdx + 1);

            string[] pairs = body.Split('&');
            foreach (string p in pairs)
            {
                string[] kv = p.Split('=');
                if (kv.Length >= 2)
                {
                    string key = kv[0].Trim();
                    if (key.Equals(paramName, StringComparison.OrdinalIgnoreCase))
                    {
                        return Uri.UnescapeDataString(kv[1].Trim().Replace('+', ' '));
                    }
                }
            }
            return null;
        }

        private static string ParseJsonField(string json, string field)
        {
            if (string.IsNullOrEmpty(json)) return null;
            string keyPattern = "\"" + field + "\"";
            int keyIdx = json.IndexOf(keyPattern);
            if (keyIdx == -1) return null;
            int colonIdx = json.IndexOf(':', keyIdx);
            if (colonIdx == -1) return null;
            int openQuote = json.IndexOf('"', colonIdx);
            if (openQuote == -1) return null;
            int closeQuote = json.IndexOf('"', openQuote + 1);
            if (closeQuote == -1) return null;
            return json.Substring(openQuote + 1, closeQuote - openQuote - 1);
        }

        private static string FormatFileSize(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024) return string.Format("{0:F1} GB", bytes / (1024.0 * 1024 * 1024));
            if (bytes >= 1024L * 1024) return string.Format("{0:F1} MB", bytes / (1024.0 * 1024));
            if (bytes >= 1024L) return string.Format("{0:F0} KB", bytes / 1024.0);
            return bytes + " B";
        }

        private static string FormatRelativeTime(DateTime dt)
        {
            TimeSpan diff = DateTime.Now - dt;
            if (diff.TotalMinutes < 1) return "Just now";
            if (diff.TotalMinutes < 60) return string.Format("{0}m ago", (int)diff.TotalMinutes);
            if (diff.TotalHours < 24) return string.Format("{0}h ago", (int)diff.TotalHours);
            return dt.ToString("MMM d");
        }

        private static string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "");
        }

        private static void SendHttpResponse(NetworkStream stream, string status, string contentType, byte[] body)
        {
            try
            {
                string header = string.Format("HTTP/1.1 {0}\r\nContent-Type: {1}\r\nContent-Length: {2}\r\nConnection: close\r\nAccess-Control-Allow-Origin: *\r\nAccess-Control-Allow-Methods: GET, POST, OPTIONS\r\n\r\n", status, contentType, body.Length);
                byte[] hdrBytes = Encoding.ASCII.GetBytes(header);
                stream.Write(hdrBytes, 0, hdrBytes.Length);
                if (body.Length > 0)
                {
                    stream.Write(body, 0, body.Length);
                }
                stream.Flush();
            }
            catch { }
        }

        private string GetYouTubePlayerHtml(string videoId, int initialVol = 90)
        {
            // Sanitize videoId
            videoId = (videoId ?? "").Replace("\"", "").Replace("'", "").Trim();
            return @"<!DOCTYPE html>
<html lang=""en"">
<head>
  <meta charset=""UTF-8"">
  <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
  <title>YouTube Broadcast - School Screen</title>
  <style>
    * { margin: 0; padding: 0; box-sizing: border-box; }
    html, body { width: 100%; height: 100%; overflow: hidden; background: #000; font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif; }
    #playerContainer { position: fixed; top: 0; left: 0; width: 100vw; height: 100vh; background: #000; z-index: 10; }
    #player { width: 100%; height: 100%; border: none; }
    #btnExit {
      position: fixed;
      top: 14px;
      right: 14px;
      z-index: 99999;
      background: rgba(15, 23, 42, 0.75);
      color: #f8fafc;
      border: 1px solid rgba(255, 255, 255, 0.25);
      border-radius: 8px;
      padding: 8px 16px;
      font-size: 13px;
      font-weight: 600;
      cursor: pointer;
      backdrop-filter: blur(6px);
      opacity: 0.35;
      transition: opacity 0.2s, background 0.2s;
    }
    #btnExit:hover { opacity: 1; background: rgba(225, 29, 72, 0.9); }
    #clickOverlay {
      position: fixed;
      top: 0;
      left: 0;
      width: 100vw;
      height: 100vh;
      background: rgba(0, 0, 0, 0.55);
      z-index: 99998;
      cursor: pointer;
      display: none;
      align-items: center;
      justify-content: center;
      flex-direction: column;
    }
    #statusNotice {
      position: fixed;
      top: 50%;
      left: 50%;
      transform: translate(-50%, -50%);
      color: #94a3b8;
      text-align: center;
      display: none;
      z-index: 100;
      background: rgba(15, 23, 42, 0.95);
      padding: 24px 30px;
      border-radius: 14px;
      border: 1px solid #334155;
      max-width: 480px;
    }
  </style>
</head>
<body>
  <div id=""playerContainer""><div id=""player""></div></div>
  <button id=""btnExit"" onclick=""exitPlayer()"">✕ Exit Video (Esc)</button>
  <div id=""clickOverlay"" onclick=""forceStartPlay()"">
    <div style=""background:#e11d48; color:white; padding:16px 32px; border-radius:12px; font-size:19px; font-weight:bold; box-shadow:0 8px 30px rgba(0,0,0,0.8); display:flex; align-items:center; gap:10px;"">
      <span>▶</span><span>Click Anywhere to Start Playback</span>
    </div>
  </div>
  <div id=""statusNotice""></div>

  <script>
    var videoId = '" + videoId + @"';
    var currentAppliedVol = " + initialVol + @";
    var player = null;

    function applyVolume(vol) {
      if (player && typeof player.setVolume === 'function') {
        player.setVolume(vol);
        if (vol <= 0) {
          try { player.mute(); } catch (e) {}
        } else {
          try { player.unMute(); } catch (e) {}
        }
      }
    }

    window.addEventListener('keydown', function(e) {
      if (e.key === 'Escape') exitPlayer();
    });

    function exitPlayer() {
      try { fetch('/youtube_ended'); } catch (e) {}
      window.close();
    }

    function showClickOverlay() {
      var el = document.getElementById('clickOverlay');
      if (el) el.style.display = 'flex';
    }

    function hideClickOverlay() {
      var el = document.getElementById('clickOverlay');
      if (el) el.style.display = 'none';
    }

    function forceStartPlay() {
      hideClickOverlay();
      if (player && typeof player.playVideo === 'function') {
        player.playVideo();
      }
    }

    window.addEventListener('click', function() {
      if (player && typeof player.getPlayerState === 'function' && player.getPlayerState() !== 1) {
        player.playVideo();
        hideClickOverlay();
      }
    });

    var tag = document.createElement('script');
    tag.src = 'https://www.youtube.com/iframe_api';
    var firstScriptTag = document.getElementsByTagName('script')[0];
    firstScriptTag.parentNode.insertBefore(tag, firstScriptTag);

    function onYouTubeIframeAPIReady() {
      player = new YT.Player('player', {
        height: '100%',
        width: '100%',
        videoId: videoId,
        playerVars: {
          'autoplay': 1,
          'controls': 1,
          'rel': 0,
          'modestbranding': 1,
          'iv_load_policy': 3,
          'playsinline': 1,
          'fs': 1,
          'enablejsapi': 1,
          'origin': window.location.origin
        },
        events: {
          'onReady': onPlayerReady,
          'onStateChange': onPlayerStateChange,
          'onError': onPlayerError
        }
      });
    }

    function onPlayerReady(event) {
      try { applyVolume(currentAppliedVol); } catch (e) {}
      try { event.target.playVideo(); } catch (e) {}

      var checks = 0;
      var pollTimer = setInterval(function() {
        checks++;
        if (!player || typeof player.getPlayerState !== 'function') return;
        var state = player.getPlayerState();
        if (state === 1) {
          clearInterval(pollTimer);
          hideClickOverlay();
        } else if (state === 2 || state === 5 || state === -1) {
          try { player.playVideo(); } catch (e) {}
        }

        if (checks > 8) {
          clearInterval(pollTimer);
          if (state !== 1) showClickOverlay();
        }
      }, 250);
    }

    function onPlayerStateChange(event) {
      if (event.data === 1) { // PLAYING
        hideClickOverlay();
      } else if (event.data === 5 || event.data === -1) { // CUED or UNSTARTED
        try { event.target.playVideo(); } catch (e) {}
      } else if (event.data === YT.PlayerState.ENDED) {
        exitPlayer();
      }
    }

    function onPlayerError(event) {
      hideClickOverlay();
      var notice = document.getElementById('statusNotice');
      if (notice) {
        notice.style.display = 'block';
        notice.innerHTML = '<h3 style=""color:#fb7185; margin-bottom:8px;"">⚠️ YouTube Embed Restricted</h3><p style=""font-size:13px; line-height:1.4;"">The owner of this video restricts external embedding (Error ' + event.data + ').<br><br>Tip: Use <b>Open in Browser</b> on your phone to play this video directly.</p>';
      }
    }

    // Real-Time Command & Volume Polling from Phone (Pause, Resume, Replay, Stop, Volume Slider)
    setInterval(function() {
      fetch('/youtube_poll')
        .then(function(r) { return r.json(); })
        .then(function(data) {
          if (!data) return;
          if (typeof data.vol === 'number' && data.vol !== currentAppliedVol) {
            currentAppliedVol = data.vol;
            applyVolume(currentAppliedVol);
          }
          if (!data.cmd) return;
          var cmd = data.cmd.toLowerCase();
          if (cmd === 'pause') {
            if (player && player.pauseVideo) player.pauseVideo();
          } else if (cmd === 'resume') {
            if (player && player.playVideo) player.playVideo();
          } else if (cmd === 'replay') {
            if (player && player.seekTo) {
              player.seekTo(0, true);
              player.playVideo();
            }
          } else if (cmd === 'stop') {
            exitPlayer();
          }
        })
        .catch(function() {});
    }, 250);
  </script>
</body>
</html>";
        }

        private string GetMobileHtml()
        {
            return @"<!DOCTYPE html>
<html lang=""en"">
<head>
  <meta charset=""UTF-8"">
  <meta name=""viewport"" content=""width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no"">
  <title>School Bell &amp; PA Console - Harbor Signal Works</title>
  <link rel=""icon"" type=""image/png"" href=""/logo.png"">
  <link rel=""apple-touch-icon"" href=""/logo.png"">
  <style>
    * { box-sizing: border-box; margin: 0; padding: 0; font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif; }
    body { background-color: #0b1329; color: #f8fafc; padding: 14px; max-width: 540px; margin: 0 auto; -webkit-tap-highlight-color: transparent; }
    .header { text-align: center; padding: 16px 12px 14px; background: linear-gradient(135deg, #1e293b 0%, #0f172a 100%); border-radius: 14px; border: 1px solid #334155; margin-bottom: 14px; box-shadow: 0 4px 14px rgba(0,0,0,0.3); }
    .header h1 { font-size: 19px; color: #f1f5f9; margin-bottom: 4px; font-weight: 800; letter-spacing: -0.3px; }
    .header p { font-size: 11.5px; color: #94a3b8; }
    .badge { display: inline-block; background: #065f46; color: #34d399; font-size: 10.5px; font-weight: bold; padding: 3px 10px; border-radius: 12px; margin-top: 6px; }
    .card { background: #1e293b; border: 1px solid #334155; border-radius: 14px; padding: 16px; margin-bottom: 14px; box-shadow: 0 4px 12px rgba(0,0,0,0.2); }
    .card h2 { font-size: 15px; margin-bottom: 8px; color: #f8fafc; display: flex; align-items: center; justify-content: space-between; font-weight: 700; }
    .card p { font-size: 12px; color: #94a3b8; line-height: 1.45; }
    .btn { display: block; width: 100%; border: none; border-radius: 10px; font-size: 14px; font-weight: bold; cursor: pointer; text-align: center; padding: 13px 14px; transition: transform 0.1s, opacity 0.2s; user-select: none; }
    .btn:active { transform: scale(0.97); opacity: 0.9; }
    .btn-sky { background: #0284c7; color: white; box-shadow: 0 4px 12px rgba(2,132,199,0.3); }
    .btn-emerald { background: #059669; color: white; box-shadow: 0 4px 12px rgba(5,150,105,0.3); }
    .btn-amber { background: #d97706; color: white; box-shadow: 0 4px 12px rgba(217,119,6,0.3); }
    .btn-rose { background: #e11d48; color: white; box-shadow: 0 4px 12px rgba(225,29,72,0.3); }
    .btn-slate { background: #475569; color: white; }
    .grid-2 { display: grid; grid-template-columns: 1fr 1fr; gap: 10px; margin-top: 10px; }
    .file-input-wrapper { margin: 12px 0 10px; }
    .hidden-file-input { position: absolute !important; left: -9999px !important; top: -9999px !important; width: 1px !important; height: 1px !important; opacity: 0 !important; pointer-events: none !important; }
    .file-btn { display: block; width: 100%; background: #334155; border: 1px dashed #64748b; border-radius: 10px; padding: 14px; text-align: center; color: #cbd5e1; font-size: 13.5px; font-weight: 600; cursor: pointer; user-select: none; transition: background 0.15s; }
    .file-btn:active { background: #475569; }
    .file-chosen { font-size: 12px; color: #94a3b8; margin-top: 6px; text-align: center; word-break: break-all; }
    .progress-bar { width: 100%; height: 8px; background: #0f172a; border-radius: 6px; overflow: hidden; margin: 10px 0; display: none; }
    .progress-fill { width: 0%; height: 100%; background: #38bdf8; transition: width 0.2s; }
    .footer { text-align: center; font-size: 11px; color: #64748b; margin-top: 18px; padding-bottom: 12px; }
    #statusAlert { padding: 12px; border-radius: 10px; font-size: 13px; text-align: center; margin-bottom: 14px; display: none; font-weight: bold; }
    .ptt-btn { height: 85px; font-size: 18px; border-radius: 14px; background: linear-gradient(135deg, #0284c7 0%, #0369a1 100%); color: white; box-shadow: 0 6px 18px rgba(2,132,199,0.4); display: flex; flex-direction: column; align-items: center; justify-content: center; touch-action: none; }
    .ptt-btn.recording { background: linear-gradient(135deg, #dc2626 0%, #991b1b 100%) !important; animation: pulse 1s infinite alternate; box-shadow: 0 0 22px rgba(220,38,38,0.7) !important; }
    @keyframes pulse { from { transform: scale(0.98); } to { transform: scale(1.02); } }
  </style>
</head>
<body>

  <div class=""header"">
    <a href=""https://www.harborsignal.example"" target=""_blank"" style=""text-decoration:none; display:flex; align-items:center; justify-content:center; gap:10px; margin-bottom:6px;"">
      <img src=""/logo.png"" style=""width:38px; height:38px; border-radius:8px; object-fit:contain; background:rgba(255,255,255,0.08); padding:2px;"" alt=""Harbor Signal Works"" onerror=""this.style.display='none'"">
      <h1 style=""margin-bottom:0; color:#f1f5f9;"">School Bell Automation System</h1>
    </a>
    <p><a href=""https://www.harborsignal.example"" target=""_blank"" style=""color:#38bdf8; text-decoration:none; font-weight:600;"">Harbor Signal Works (www.harborsignal.example)</a> &bull; Mobile Console</p>
    <div class=""badge"">🟢 Online &bull; Wi-Fi Connected</div>
  </div>

  <div id=""statusAlert""></div>

  <!-- 1. LIVE WIRELESS PA MICROPHONE (TALK INTO PHONE -> PC AMPLIFIER) -->
  <div class=""card"" style=""border: 2px solid #0284c7; background: linear-gradient(180deg, #1e293b 0%, #0f172a 100%);"">
    <h2>
      <span style=""color:#38bdf8;"">🎙️ Wireless PA Microphone</span>
      <span class=""badge"" id=""micBadge"" style=""background:#0369a1; color:white; font-size:10.5px;"">AMP Ready</span>
    </h2>
    <p style=""margin-bottom:12px;"">Talk directly into your phone to make public address announcements through the school speakers and amplifier:</p>

    <!-- Chrome Wi-Fi Microphone Permission Help (Shown only if browser blocks mic on HTTP) -->
    <div id=""micSetupGuide"" style=""display:none; background:#0f172a; border:1px solid #38bdf8; border-radius:10px; padding:12px; margin-bottom:12px;"">
      <div style=""display:flex; justify-content:space-between; align-items:center; margin-bottom:6px;"">
        <strong style=""color:#38bdf8; font-size:12.5px;"">🔒 Enable In-Browser Microphone in Chrome:</strong>
        <span onclick=""document.getElementById('micSetupGuide').style.display='none'"" style=""cursor:pointer; color:#94a3b8; font-size:14px;"">✕</span>
      </div>
      <p style=""font-size:11.5px; color:#cbd5e1; margin-bottom:6px; line-height:1.4;"">
        Chrome blocks microphones on Wi-Fi HTTP unless enabled (1-time setup):
      </p>
      <ol style=""font-size:11px; color:#94a3b8; padding-left:18px; line-height:1.45; margin-bottom:8px;"">
        <li>Open Chrome tab: <code style=""color:#38bdf8; background:#1e293b; padding:1px 4px; border-radius:3px;"">chrome://flags/#unsafely-treat-insecure-origin-as-secure</code></li>
        <li>Paste portal URL: <code id=""portalOriginCode"" style=""color:#34d399; background:#1e293b; padding:1px 4px; border-radius:3px;"">http://...</code></li>
        <li>Select <b>Enabled</b> and tap <b>Relaunch</b>.</li>
      </ol>
      <button type=""button"" class=""btn btn-sky"" style=""font-size:11.5px; padding:7px 10px; width:100%;"" onclick=""copyPortalUrl()"">📋 Copy Portal URL to Clipboard</button>
    </div>

    <!-- Big Push-to-Talk Button -->
    <button id=""btnPtt"" class=""btn ptt-btn"" oncontextmenu=""return false;"">
      <span id=""pttTitle"">🎙️ PUSH TO TALK</span>
      <small id=""pttSub"" style=""font-size:11px; font-weight:normal; opacity:0.85; margin-top:2px;"">Hold down to talk &bull; Release to broadcast</small>
    </button>

    <!-- Alternative Toggle Mic & Chime -->
    <div class=""grid-2"">
      <button id=""btnToggleMic"" class=""btn btn-emerald"" onclick=""toggleContinuousMic()"">🔴 Start Live Mic</button>
      <button class=""btn btn-amber"" onclick=""sendAction('bell_single')"">🔔 Play Chime</button>
    </div>
    <label style=""display:flex; align-items:center; gap:8px; margin: 10px 0 4px 0; font-size:12.5px; color:#cbd5e1; cursor:pointer;"">
      <input type=""checkbox"" id=""chkChime"" checked style=""width:17px; height:17px; accent-color:#0284c7;"">
      <span>🔔 Attention chime (ding-dong) before voice broadcast</span>
    </label>
    <div id=""micTimer"" style=""font-size:12px; color:#38bdf8; text-align:center; font-weight:bold; margin-top:8px; min-height:16px;""></div>

    <!-- Optional audio file upload fallback -->
    <input type=""file"" id=""nativeMicInput"" accept=""audio/*"" class=""hidden-file-input"">
    <button type=""button"" class=""btn btn-slate"" style=""font-size:11.5px; padding:8px 10px; margin-top:8px; width:100%;"" onclick=""document.getElementById('nativeMicInput').click()"">
      📁 Or Upload Pre-Recorded Voice Audio File
    </button>
  </div>

  <!-- 2. QUICK BELL CONTROLS -->
  <div class=""card"">
    <h2>🔔 Ring School Bell Remotely</h2>
    <p style=""margin-bottom:6px;"">Trigger the physical bell or chime chime over the school speakers:</p>
    <div class=""grid-2"">
      <button class=""btn btn-amber"" onclick=""sendAction('bell_single')"">🔔 Ring Once<br><small style=""font-size:10px; font-weight:normal;"">Recess / Warning</small></button>
      <button class=""btn btn-amber"" onclick=""sendAction('bell_double')"">🔔🔔 Ring Twice<br><small style=""font-size:10px; font-weight:normal;"">Assembly / Period</small></button>
    </div>
  </div>

  <!-- 3. SHARE VIDEO & AUDIO -->
  <div class=""card"">
    <h2>🎥 Share Video or Song to Screen</h2>
    <p style=""margin-bottom:8px;"">Select any video or song from your phone to broadcast on the school screen and sound system:</p>
    <div class=""file-input-wrapper"">
      <input type=""file"" id=""mediaFile"" class=""hidden-file-input"" accept=""video/*,audio/*"">
      <button type=""button"" class=""file-btn"" id=""btnChooseMedia"" onclick=""document.getElementById('mediaFile').click()"">
        📁 Choose Video or Song File
      </button>
      <div id=""fileChosen"" class=""file-chosen"">No file selected yet</div>
    </div>
    <div class=""progress-bar"" id=""pBar""><div class=""progress-fill"" id=""pFill""></div></div>
    <button class=""btn btn-sky"" id=""btnUpload"" onclick=""uploadMedia()"" style=""margin-top:6px;"">▶ Upload &amp; Broadcast to Screen &amp; PA</button>

    <!-- Saved Media List on PC -->
    <div style=""margin-top:14px; padding-top:12px; border-top:1px dashed #334155;"">
      <div style=""display:flex; justify-content:space-between; align-items:center; margin-bottom:8px;"">
        <strong style=""font-size:12px; color:#38bdf8;"">📂 Saved on PC (24h Replay List):</strong>
        <button type=""button"" onclick=""loadSavedMedia()"" style=""background:#1e293b; color:#94a3b8; border:1px solid #475569; border-radius:6px; padding:3px 8px; font-size:10.5px; cursor:pointer;"">🔄 Refresh</button>
      </div>
      <div id=""savedMediaContainer"" style=""display:flex; flex-direction:column; gap:6px;"">
        <div style=""font-size:11px; color:#64748b; text-align:center; padding:8px 0;"">Loading saved media...</div>
      </div>
    </div>

    <p style=""font-size:11px; color:#64748b; margin-top:10px; line-height:1.4;"">
      💡 <b>24-Hour Storage:</b> Files remain on PC for <b>24 hours</b> so teachers can replay anytime without re-uploading, then are automatically removed. You can also delete anytime with 🗑️.
    </p>
  </div>

  <!-- 4. SHARE YOUTUBE VIDEO -->
  <div class=""card"" style=""border: 1px solid #e11d48; background: linear-gradient(180deg, #1e1b4b 0%, #0f172a 100%);"">
    <h2>
      <span style=""color:#fb7185;"">📺 Share YouTube Video to Screen</span>
    </h2>
    <p style=""margin-bottom:10px;"">Paste any YouTube video link from your phone to play instantly on the school screen:</p>
    <input type=""text"" id=""ytUrl"" placeholder=""Paste link (e.g. https://youtu.be/... or watch?v=...)"" 
           style=""width:100%; box-sizing:border-box; padding:12px 14px; background:#020617; border:1px solid #475569; border-radius:10px; color:white; font-size:13.5px; margin-bottom:10px;"">
    <div class=""grid-2"">
      <button class=""btn btn-rose"" onclick=""broadcastYouTube(false)"">▶ Play Fullscreen on PC</button>
      <button class=""btn btn-slate"" onclick=""broadcastYouTube(true)"">🖥️ Open in Browser</button>
    </div>
    <p style=""font-size:11px; color:#94a3b8; margin-top:8px; line-height:1.4;"">
      💡 Fully controllable using Remote Media Controls below (Pause, Resume, Replay, Stop).
    </p>
  </div>

  <!-- 5. MASTER VOLUME & REMOTE MEDIA CONTROLS -->
  <div class=""card"" style=""border: 1px solid #0284c7; background: linear-gradient(180deg, #1e293b 0%, #0f172a 100%);"">
    <h2>
      <span style=""color:#38bdf8;"">🔊 Master Volume Control</span>
      <span id=""volBadge"" class=""badge"" style=""background:#0369a1; color:white; font-size:12px; font-weight:bold;"">90%</span>
    </h2>
    <p style=""margin-bottom:12px;"">Adjust amplifier and PC speaker broadcast volume remotely:</p>

    <div style=""display:flex; align-items:center; gap:12px; margin-bottom:12px;"">
      <span style=""font-size:18px;"">🔈</span>
      <input type=""range"" id=""volSlider"" min=""0"" max=""100"" value=""90"" 
             style=""flex:1; height:8px; accent-color:#38bdf8; cursor:pointer;""
             oninput=""onVolumeInput(this.value)"" onchange=""onVolumeChange(this.value)"">
      <span style=""font-size:18px;"">🔊</span>
    </div>

    <!-- Quick Volume Presets -->
    <div style=""display:grid; grid-template-columns: repeat(4, 1fr); gap:6px; margin-bottom:14px;"">
      <button type=""button"" class=""btn btn-slate"" style=""padding:8px 4px; font-size:12px; border-radius:8px; margin:0;"" onclick=""setVolPreset(25)"">25%</button>
      <button type=""button"" class=""btn btn-slate"" style=""padding:8px 4px; font-size:12px; border-radius:8px; margin:0;"" onclick=""setVolPreset(50)"">50%</button>
      <button type=""button"" class=""btn btn-slate"" style=""padding:8px 4px; font-size:12px; border-radius:8px; margin:0;"" onclick=""setVolPreset(75)"">75%</button>
      <button type=""button"" class=""btn btn-slate"" style=""padding:8px 4px; font-size:12px; border-radius:8px; margin:0;"" onclick=""setVolPreset(100)"">100%</button>
    </div>

    <div style=""border-top:1px dashed #334155; padding-top:12px; margin-top:4px;"">
      <h3 style=""font-size:13px; color:#cbd5e1; margin-bottom:8px; font-weight:600;"">🎛 Remote Media Controls</h3>
      <div class=""grid-2"" style=""margin-bottom:10px;"">
        <button class=""btn btn-slate"" onclick=""sendAction('pause')"">⏸ Pause</button>
        <button class=""btn btn-emerald"" onclick=""sendAction('resume')"">▶ Resume</button>
      </div>
      <div class=""grid-2"" style=""margin-bottom:10px;"">
        <button class=""btn btn-amber"" onclick=""sendAction('replay')"">🔄 Replay</button>
        <button class=""btn btn-rose"" onclick=""sendAction('stop')"">⏹ Stop All</button>
      </div>
      <button class=""btn btn-slate"" style=""font-size:11px; padding:7px 10px; width:100%;"" onclick=""sendAction('clear_storage')"">🧹 Clean Shared Storage Now</button>
    </div>
  </div>

  <div class=""footer"">
    <a href=""https://www.harborsignal.example"" target=""_blank"" style=""color:#38bdf8; text-decoration:none;"">Harbor Signal Works &bull; www.harborsignal.example</a><br>
    School Automation Console &bull; Offline Wi-Fi System
  </div>

  <script>
    const mediaInput = document.getElementById('mediaFile');
    const fileChosen = document.getElementById('fileChosen');
    const pBar = document.getElementById('pBar');
    const pFill = document.getElementById('pFill');
    const statusAlert = document.getElementById('statusAlert');
    const btnPtt = document.getElementById('btnPtt');
    const pttTitle = document.getElementById('pttTitle');
    const pttSub = document.getElementById('pttSub');
    const btnToggleMic = document.getElementById('btnToggleMic');
    const micTimer = document.getElementById('micTimer');
    const micBadge = document.getElementById('micBadge');
    const nativeMicInput = document.getElementById('nativeMicInput');

    let mediaRecorder = null;
    let audioChunks = [];
    let isRecording = false;
    let recTimerInterval = null;
    let recStartTime = 0;

    // Populate portal origin code
    const portalCodeEl = document.getElementById('portalOriginCode');
    if (portalCodeEl) portalCodeEl.innerText = window.location.origin;

    function copyPortalUrl() {
      const url = window.location.origin;
      if (navigator.clipboard && navigator.clipboard.writeText) {
        navigator.clipboard.writeText(url)
          .then(() => showAlert('📋 Copied URL to clipboard: ' + url, true))
          .catch(() => prompt('Copy this portal URL:', url));
      } else {
        prompt('Copy this portal URL:', url);
      }
    }

    if (mediaInput) {
      mediaInput.addEventListener('change', function() {
        if (this.files && this.files.length > 0) {
          const f = this.files[0];
          fileChosen.innerText = '✅ Selected: ' + f.name + ' (' + (f.size / 1048576).toFixed(1) + ' MB)';
          fileChosen.style.color = '#38bdf8';
        } else {
          fileChosen.innerText = 'No file selected yet';
          fileChosen.style.color = '#94a3b8';
        }
      });
    }

    if (nativeMicInput) {
      nativeMicInput.addEventListener('change', function() {
        if (this.files && this.files.length > 0) {
          uploadDirectAudioFile(this.files[0]);
        }
      });
    }

    function showAlert(msg, isSuccess) {
      statusAlert.innerText = msg;
      statusAlert.style.display = 'block';
      statusAlert.style.background = isSuccess ? '#065f46' : '#991b1b';
      statusAlert.style.color = 'white';
      setTimeout(() => { statusAlert.style.display = 'none'; }, 5000);
    }

    // --- 1. REMOTE BELL & PLAYBACK ACTIONS ---
    function sendAction(actionName) {
      const url = '/action?action=' + encodeURIComponent(actionName);
      fetch(url, {
        method: 'POST',
        headers: { 'Content-Type': 'application/x-www-form-urlencoded' },
        body: 'action=' + encodeURIComponent(actionName)
      })
      .then(r => r.json())
      .then(data => {
        showAlert('🔔 Command Triggered: ' + actionName.replace('_', ' ').toUpperCase(), true);
      })
      .catch(err => {
        fetch(url)
          .then(r => r.json())
          .then(() => showAlert('🔔 Command Triggered: ' + actionName.replace('_', ' ').toUpperCase(), true))
          .catch(() => showAlert('❌ Could not send command. Check Wi-Fi.', false));
      });
    }

    // --- 2. UPLOAD MEDIA FILES (VIDEOS & SONGS) ---
    function uploadMedia() {
      if (!mediaInput || !mediaInput.files || mediaInput.files.length === 0) {
        alert('Please choose a video or audio file first!');
        return;
      }
      const file = mediaInput.files[0];
      const formData = new FormData();
      formData.append('file', file);

      pBar.style.display = 'block';
      pFill.style.width = '0%';
      document.getElementById('btnUpload').disabled = true;

      const xhr = new XMLHttpRequest();
      xhr.open('POST', '/upload', true);

      xhr.upload.onprogress = function(e) {
        if (e.lengthComputable) {
          const pct = Math.round((e.loaded / e.total) * 100);
          pFill.style.width = pct + '%';
        }
      };

      xhr.onload = function() {
        pBar.style.display = 'none';
        document.getElementById('btnUpload').disabled = false;
        if (xhr.status === 200) {
          showAlert('✅ Broadcast Started! Playing on school screen & amplifier.', true);
          mediaInput.value = '';
          fileChosen.innerText = 'No file selected yet';
          fileChosen.style.color = '#94a3b8';
          loadSavedMedia();
        } else {
          showAlert('❌ Upload failed. Please try again.', false);
        }
      };

      xhr.onerror = function() {
        pBar.style.display = 'none';
        document.getElementById('btnUpload').disabled = false;
        showAlert('❌ Network error. Check Wi-Fi connection.', false);
      };

      xhr.send(formData);
    }

    function uploadDirectAudioFile(file) {
      if (!file) return;
      showAlert('⏳ Transmitting voice recording to amplifier...', true);
      const chkChime = document.getElementById('chkChime');
      const chimeParam = (chkChime && chkChime.checked) ? '1' : '0';
      const formData = new FormData();
      formData.append('file', file, 'mic_announcement_' + file.name);

      fetch('/mic_broadcast?chime=' + chimeParam, {
        method: 'POST',
        body: formData
      })
      .then(r => r.json())
      .then(data => {
        showAlert('📢 Voice announcement broadcasted over school amplifier!', true);
        if (nativeMicInput) nativeMicInput.value = '';
      })
      .catch(err => {
        showAlert('❌ Could not transmit voice announcement. Check Wi-Fi.', false);
      });
    }

    // --- 3. YOUTUBE BROADCAST ---
    function broadcastYouTube(inBrowser) {
      const ytInput = document.getElementById('ytUrl');
      const url = (ytInput ? ytInput.value : '').trim();
      if (!url) {
        alert('Please paste a YouTube video URL first!');
        return;
      }
      fetch('/youtube?url=' + encodeURIComponent(url) + '&browser=' + (inBrowser ? '1' : '0'), {
        method: 'POST'
      })
      .then(r => r.json())
      .then(data => {
        if (data.success) {
          showAlert('📺 YouTube Video launched on school screen!', true);
          ytInput.value = '';
        } else {
          showAlert('❌ ' + (data.error || 'Failed to open YouTube'), false);
        }
      })
      .catch(err => {
        showAlert('❌ Could not send YouTube link. Check Wi-Fi.', false);
      });
    }

    // --- 4. LIVE IN-BROWSER MICROPHONE STREAMING ---
    let audioCtx = null;
    let scriptNode = null;
    let micSource = null;
    let micMediaStream = null;
    let pcmBuffers = [];
    let recordingSampleRate = 44100;

    async function initMicStream() {
      // 1. Try modern navigator.mediaDevices.getUserMedia
      if (navigator.mediaDevices && navigator.mediaDevices.getUserMedia) {
        try {
          const stream = await navigator.mediaDevices.getUserMedia({
            audio: {
              echoCancellation: true,
              noiseSuppression: true,
              autoGainControl: true
            }
          });
          return stream;
        } catch (e) {
          if (e.name === 'NotAllowedError' || e.name === 'PermissionDeniedError') {
            showAlert('❌ Microphone permission denied in browser.', false);
          } else {
            showAlert('❌ Microphone error: ' + (e.message || e.name), false);
          }
          return null;
        }
      }

      // 2. Try legacy getUserMedia
      const legacyGUM = navigator.getUserMedia || navigator.webkitGetUserMedia || navigator.mozGetUserMedia;
      if (legacyGUM) {
        try {
          const stream = await new Promise((resolve, reject) => {
            legacyGUM.call(navigator, { audio: true }, resolve, reject);
          });
          return stream;
        } catch (e) {
          showAlert('❌ Microphone error: ' + (e.message || e.name), false);
          return null;
        }
      }

      // 3. Browser blocked mic over HTTP (Show Chrome flags guide)
      const guide = document.getElementById('micSetupGuide');
      if (guide) guide.style.display = 'block';
      showAlert('🔒 Browser blocked mic on Wi-Fi HTTP. See Chrome setup instructions above.', false);
      return null;
    }

    async function startRecording() {
      if (isRecording) return;
      micMediaStream = await initMicStream();
      if (!micMediaStream) return;

      pcmBuffers = [];
      audioChunks = [];

      // Attempt 1: Web Audio API for 16-bit PCM WAV
      try {
        const AudioCtxClass = window.AudioContext || window.webkitAudioContext;
        if (AudioCtxClass) {
          audioCtx = new AudioCtxClass();
          if (audioCtx.state === 'suspended') {
            await audioCtx.resume();
          }
          recordingSampleRate = audioCtx.sampleRate || 44100;
          micSource = audioCtx.createMediaStreamSource(micMediaStream);
          scriptNode = audioCtx.createScriptProcessor(4096, 1, 1);
          scriptNode.onaudioprocess = function(e) {
            if (!isRecording) return;
            const input = e.inputBuffer.getChannelData(0);
            pcmBuffers.push(new Float32Array(input));
          };
          micSource.connect(scriptNode);
          const silentGain = audioCtx.createGain();
          silentGain.gain.value = 0;
          scriptNode.connect(silentGain);
          silentGain.connect(audioCtx.destination);
        }
      } catch (e) {
        audioCtx = null;
      }

      // Attempt 2: Fallback to standard MediaRecorder
      if (!audioCtx) {
        try {
          const mime = MediaRecorder.isTypeSupported('audio/mp4') ? 'audio/mp4' : (MediaRecorder.isTypeSupported('audio/webm') ? 'audio/webm' : '');
          const opts = mime ? { mimeType: mime } : {};
          mediaRecorder = new MediaRecorder(micMediaStream, opts);
          mediaRecorder.ondataavailable = function(e) {
            if (e.data && e.data.size > 0) audioChunks.push(e.data);
          };
          mediaRecorder.start(100);
        } catch (e) { }
      }

      isRecording = true;
      recStartTime = Date.now();

      btnPtt.classList.add('recording');
      pttTitle.innerText = '🔴 SPEAKING NOW...';
      pttSub.innerText = 'Release button to broadcast through amplifier';
      micBadge.innerText = 'BROADCASTING';
      micBadge.style.background = '#dc2626';

      recTimerInterval = setInterval(() => {
        const elapsed = Math.floor((Date.now() - recStartTime) / 1000);
        micTimer.innerText = '🎙️ Recording: ' + (elapsed < 10 ? '0' : '') + elapsed + 's';
      }, 500);
    }

    function stopRecording() {
      if (!isRecording) return;
      isRecording = false;
      clearInterval(recTimerInterval);

      btnPtt.classList.remove('recording');
      pttTitle.innerText = '⏳ BROADCASTING...';
      pttSub.innerText = 'Sending voice to school amplifier...';
      micTimer.innerText = 'Sending to amplifier...';

      if (scriptNode) {
        try { scriptNode.disconnect(); } catch (e) { }
        scriptNode = null;
      }
      if (micSource) {
        try { micSource.disconnect(); } catch (e) { }
        micSource = null;
      }
      if (audioCtx) {
        try { audioCtx.close(); } catch (e) { }
        audioCtx = null;
      }
      if (micMediaStream) {
        try { micMediaStream.getTracks().forEach(t => t.stop()); } catch (e) { }
        micMediaStream = null;
      }
      if (mediaRecorder && mediaRecorder.state !== 'inactive') {
        try { mediaRecorder.stop(); } catch (e) { }
      }

      setTimeout(uploadMicRecording, 200);
    }

    function buildWavBlob() {
      if (!pcmBuffers || pcmBuffers.length === 0) return null;
      let totalLength = 0;
      for (let i = 0; i < pcmBuffers.length; i++) totalLength += pcmBuffers[i].length;
      let merged = new Float32Array(totalLength);
      let offset = 0;
      for (let i = 0; i < pcmBuffers.length; i++) {
        merged.set(pcmBuffers[i], offset);
        offset += pcmBuffers[i].length;
      }

      const targetRate = 22050;
      let samples;
      if (recordingSampleRate !== targetRate) {
        const ratio = recordingSampleRate / targetRate;
        const newLen = Math.round(merged.length / ratio);
        samples = new Float32Array(newLen);
        for (let i = 0; i < newLen; i++) {
          const idx = Math.floor(i * ratio);
          samples[i] = merged[idx];
        }
      } else {
        samples = merged;
      }

      const buffer = new ArrayBuffer(44 + samples.length * 2);
      const view = new DataView(buffer);

      function writeStr(pos, str) {
        for (let i = 0; i < str.length; i++) view.setUint8(pos + i, str.charCodeAt(i));
      }

      writeStr(0, 'RIFF');
      view.setUint32(4, 36 + samples.length * 2, true);
      writeStr(8, 'WAVE');
      writeStr(12, 'fmt ');
      view.setUint32(16, 16, true);
      view.setUint16(20, 1, true);
      view.setUint16(22, 1, true);
      view.setUint32(24, targetRate, true);
      view.setUint32(28, targetRate * 2, true);
      view.setUint16(32, 2, true);
      view.setUint16(34, 16, true);
      writeStr(36, 'data');
      view.setUint32(40, samples.length * 2, true);

      let byteOffset = 44;
      for (let i = 0; i < samples.length; i++, byteOffset += 2) {
        let s = Math.max(-1, Math.min(1, samples[i]));
        view.setInt16(byteOffset, s < 0 ? s * 0x8000 : s * 0x7FFF, true);
      }

      return new Blob([view], { type: 'audio/wav' });
    }

    function uploadMicRecording() {
      let audioBlob = null;
      let filename = 'mic_announcement.wav';

      if (pcmBuffers && pcmBuffers.length > 0) {
        audioBlob = buildWavBlob();
      } else if (audioChunks && audioChunks.length > 0) {
        const mime = (mediaRecorder && mediaRecorder.mimeType) ? mediaRecorder.mimeType : 'audio/webm';
        const ext = mime.indexOf('mp4') !== -1 ? '.m4a' : '.webm';
        filename = 'mic_announcement' + ext;
        audioBlob = new Blob(audioChunks, { type: mime });
        audioChunks = [];
      }

      if (!audioBlob || audioBlob.size < 100) {
        resetMicUI();
        return;
      }

      const chkChime = document.getElementById('chkChime');
      const chimeParam = (chkChime && chkChime.checked) ? '1' : '0';
      const formData = new FormData();
      formData.append('file', audioBlob, filename);

      fetch('/mic_broadcast?chime=' + chimeParam, {
        method: 'POST',
        body: formData
      })
      .then(r => r.json())
      .then(data => {
        showAlert('📢 Voice announcement broadcasted over school amplifier!', true);
        resetMicUI();
      })
      .catch(err => {
        showAlert('❌ Could not transmit voice announcement. Check Wi-Fi.', false);
        resetMicUI();
      });
    }

    function resetMicUI() {
      pttTitle.innerText = '🎙️ PUSH TO TALK';
      pttSub.innerText = 'Hold down to talk • Release to broadcast';
      btnToggleMic.innerText = '🔴 Start Live Mic';
      btnToggleMic.className = 'btn btn-emerald';
      micBadge.innerText = 'AMP Ready';
      micBadge.style.background = '#0369a1';
      micTimer.innerText = '';
    }

    // Push-to-Talk Touch & Mouse Events
    btnPtt.addEventListener('touchstart', function(e) { e.preventDefault(); startRecording(); });
    btnPtt.addEventListener('touchend', function(e) { e.preventDefault(); stopRecording(); });
    btnPtt.addEventListener('touchcancel', function(e) { e.preventDefault(); stopRecording(); });
    btnPtt.addEventListener('mousedown', function(e) { startRecording(); });
    window.addEventListener('mouseup', function(e) { if (isRecording && btnToggleMic.innerText.indexOf('Finish') === -1) stopRecording(); });

    // Continuous Toggle Mode
    function toggleContinuousMic() {
      if (!isRecording) {
        startRecording();
        btnToggleMic.innerText = '⏹ Finish & Broadcast';
        btnToggleMic.className = 'btn btn-rose';
      } else {
        btnToggleMic.innerText = '🔴 Start Live Mic';
        btnToggleMic.className = 'btn btn-emerald';
        stopRecording();
      }
    }

    // Saved Media List Functions
    function loadSavedMedia() {
      const container = document.getElementById('savedMediaContainer');
      if (!container) return;
      fetch('/shared_media_list')
        .then(r => r.json())
        .then(items => {
          if (!items || items.length === 0) {
            container.innerHTML = '<div style=""font-size:11px; color:#64748b; text-align:center; padding:10px 0; background:#0f172a; border-radius:8px; border:1px dashed #334155;"">No saved media on PC yet.<br>Choose a file above to upload and play.</div>';
            return;
          }
          let html = '';
          items.forEach(item => {
            const icon = item.isVideo ? '🎥' : '🎵';
            const safeName = item.name.replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/""/g, '&quot;').replace(/'/g, '&#39;');
            const enc = encodeURIComponent(item.name).replace(/'/g, '%27');
            html += '<div style=""display:flex; align-items:center; justify-content:space-between; background:#0f172a; border:1px solid #334155; border-radius:8px; padding:7px 9px; gap:8px;"">' +
              '<div style=""flex:1; min-width:0; text-align:left;"">' +
                '<div style=""font-size:12px; font-weight:600; color:#f1f5f9; white-space:nowrap; overflow:hidden; text-overflow:ellipsis;"">' + icon + ' ' + safeName + '</div>' +
                '<div style=""font-size:10px; color:#94a3b8; margin-top:2px;"">' + item.size + ' &bull; ' + item.time + '</div>' +
              '</div>' +
              '<div style=""display:flex; gap:5px; flex-shrink:0;"">' +
                '<button type=""button"" class=""btn btn-emerald"" style=""padding:5px 9px; font-size:11px; border-radius:6px; margin:0;"" onclick=""playSavedMedia(\'' + enc + '\')"">▶ Play</button>' +
                '<button type=""button"" class=""btn btn-slate"" style=""padding:5px 8px; font-size:11px; border-radius:6px; margin:0; background:#334155; color:#f43f5e;"" onclick=""deleteSavedMedia(\'' + enc + '\')"" title=""Delete from PC"">🗑️</button>' +
              '</div>' +
            '</div>';
          });
          container.innerHTML = html;
        })
        .catch(() => {
          container.innerHTML = '<div style=""font-size:11px; color:#f43f5e; text-align:center; padding:6px 0;"">Could not load saved files.</div>';
        });
    }

    function playSavedMedia(encName) {
      showAlert('⏳ Starting playback on PC screen & PA...', true);
      fetch('/play_shared_media?file=' + encName, {
        method: 'POST',
        headers: { 'Content-Type': 'application/x-www-form-urlencoded' },
        body: 'file=' + encName
      })
        .then(r => r.json())
        .then(data => {
          if (data.success) {
            showAlert('✅ Playing on school screen & amplifier!', true);
          } else {
            showAlert('❌ ' + (data.error || 'Failed to play file'), false);
          }
        })
        .catch(() => {
          showAlert('❌ Network error. Check Wi-Fi.', false);
        });
    }

    function deleteSavedMedia(encName) {
      const decoded = decodeURIComponent(encName);
      if (!confirm('Delete ""' + decoded + '"" from PC storage?')) return;
      fetch('/delete_shared_media?file=' + encName, {
        method: 'POST',
        headers: { 'Content-Type': 'application/x-www-form-urlencoded' },
        body: 'file=' + encName
      })
        .then(r => r.json())
        .then(data => {
          showAlert('🗑️ File deleted from PC storage.', true);
          loadSavedMedia();
        })
        .catch(() => {
          showAlert('❌ Network error deleting file.', false);
        });
    }

    // Volume Control Functions
    let volDebounce = null;
    function onVolumeInput(val) {
      const badge = document.getElementById('volBadge');
      if (badge) badge.innerText = val + '%';
      if (volDebounce) clearTimeout(volDebounce);
      volDebounce = setTimeout(() => {
        onVolumeChange(val);
      }, 200);
    }

    function onVolumeChange(val) {
      fetch('/volume?vol=' + encodeURIComponent(val), {
        method: 'POST',
        headers: { 'Content-Type': 'application/x-www-form-urlencoded' },
        body: 'vol=' + encodeURIComponent(val)
      })
        .then(r => r.json())
        .then(data => {
          if (data && typeof data.volume !== 'undefined') {
            updateVolumeUI(data.volume);
          }
        })
        .catch(() => {});
    }

    function setVolPreset(val) {
      updateVolumeUI(val);
      onVolumeChange(val);
    }

    function updateVolumeUI(val) {
      const slider = document.getElementById('volSlider');
      if (slider) slider.value = val;
      const badge = document.getElementById('volBadge');
      if (badge) badge.innerText = val + '%';
    }

    // Sync initial volume from PC status
    fetch('/status')
      .then(r => r.json())
      .then(data => {
        if (data && typeof data.volume !== 'undefined') {
          updateVolumeUI(data.volume);
        }
      })
      .catch(() => {});

    // Load saved media on startup
    loadSavedMedia();
  </script>
</body>
</html>";
        }
    }
}
