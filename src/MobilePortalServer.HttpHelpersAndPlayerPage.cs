/*
 * Provides the low-level HTTP helpers for the mobile portal and builds the full-screen YouTube
 * player page. A request arrives as header lines plus a MemoryStream holding everything read so
 * far, with bodyStart marking where the body begins inside it. ReadRemainingBody finishes small
 * bodies in memory. SaveMultipartFile streams large uploads to a staging file that
 * ExtractFileFromMultipart cuts the first part out of. ParseParam and ParseJsonField pull values
 * from query strings, form bodies or JSON, and SendHttpResponse writes a complete response and
 * closes the exchange. The player page reports back through /youtube_state, /youtube_poll and
 * /youtube_ended.
 */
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
    public partial class MobilePortalServer
    {
        /// <summary>
        /// Scales the GetMasterVolume result by 100 and rounds it, so 0.456 gives 46. It returns 90
        /// when the delegate is unset or throws, so callers always get a number.
        /// </summary>
        private int ReadMasterVolumePercent()
        {
            int volume = 90;
            if (GetMasterVolume != null)
            {
                try { volume = (int)Math.Round(GetMasterVolume() * 100.0); } catch { }
            }
            return volume;
        }

        /// <summary>
        /// Looks for the name in the query after '?', then in the whole path, then (for POST only)
        /// in the body as form pairs and finally as a JSON field. Reading the body consumes it from
        /// the stream, so the caller cannot read it again afterwards. Returns null when nothing is
        /// found.
        /// </summary>
        private static string GetFileParam(string path, string method, string[] headers, NetworkStream stream, MemoryStream ms, int bodyStart)
        {
            string fileName = null;
            int qIdx = path.IndexOf('?');
            if (qIdx != -1) fileName = ParseParam(path.Substring(qIdx + 1), "file");
            // This second pass matters for paths that carry pairs without a '?': "/x&file=a.mp4"
            // splits on '&' and still yields "a.mp4".
            if (string.IsNullOrEmpty(fileName)) fileName = ParseParam(path, "file");
            if (string.IsNullOrEmpty(fileName) && method == "POST")
            {
                int contentLen = GetContentLength(headers);
                if (contentLen > 0)
                {
                    // The body is decoded as UTF-8. The form-encoded reading is tried before the
                    // JSON one, so a body that parses both ways uses the form value.
                    string body = Encoding.UTF8.GetString(ReadRemainingBody(stream, ms, bodyStart, contentLen));
                    fileName = ParseParam(body, "file") ?? ParseJsonField(body, "file");
                }
            }
            if (!string.IsNullOrEmpty(fileName))
            {
                // ParseParam has already unescaped the value once, so this is a second decode; a
                // malformed escape leaves the name unchanged. GetFileName then keeps only the last
                // path segment, so "sub/a.mp4" becomes "a.mp4".
                try { fileName = Uri.UnescapeDataString(fileName); } catch { }
                fileName = Path.GetFileName(fileName);
            }
            return fileName;
        }

        // ---------------- VIDEO / AUDIO / MEDIA HELPERS ----------------

        private static bool IsVideoFile(string path)
        {
            // The extension is compared in lower case, so ".MP4" matches. A path without an
            // extension yields "" and therefore false.
            string ext = Path.GetExtension(path).ToLower();
            return ext == ".mp4" || ext == ".mkv" || ext == ".avi" || ext == ".mov" || ext == ".wmv" || ext == ".webm" || ext == ".m4v";
        }

        /// <summary>
        /// Writes the whole request body to a staging file in _uploadDir in 64 KB pieces, so memory
        /// stays bounded while receiving. The file is then handed to ExtractFileFromMultipart.
        /// Returns the saved path, or null on any failure.
        /// </summary>
        private string SaveMultipartFile(Stream stream, MemoryStream initialMs, int bodyStart, int totalContentLen, string boundary, string targetDir)
        {
            // Create a temporary file stream to write streaming upload incremently
            string tempRawPath = Path.Combine(_uploadDir, "upload_" + DateTime.Now.Ticks + ".tmp");
            try
            {
                using (FileStream rawFs = new FileStream(tempRawPath, FileMode.Create, FileAccess.Write))
                {
                    // 1. Write any body bytes already read in initialMs
                    byte[] initialBytes = initialMs.ToArray();
                    // initialMs holds the header bytes and whatever body bytes arrived with them.
                    // For example, 1000 buffered bytes with bodyStart 400 means 600 body bytes are
                    // copied first.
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
                        // A closed connection ends the loop early. The shorter file is still
                        // parsed, and extraction then takes the content up to the end of the data.
                        if (read <= 0) break;
                        rawFs.Write(chunk, 0, read);
                        remaining -= read;
                    }
                }

                // Now parse this streaming file to extract the upload
                return ExtractFileFromMultipart(tempRawPath, boundary, targetDir);
            }
            catch
            {
                // A failed read leaves no staging file behind in the shared media folder.
                try { File.Delete(tempRawPath); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Loads the entire staged body into memory and deletes the staging file before parsing.
        /// Only the first part is used: its headers run from the first boundary to the first blank
        /// line, and its content runs up to the next boundary.
        /// </summary>
        private string ExtractFileFromMultipart(string rawPath, string boundary, string targetDir)
        {
            try
            {
                byte[] fileBytes = File.ReadAllBytes(rawPath);
                File.Delete(rawPath); // cleanup raw staging file

                // Standard multipart format: \r\n--boundary\r\nContent-Disposition: form-data; name="file"; filename="movie.mp4"\r\nContent-Type: video/mp4\r\n\r\n<bytes>\r\n--boundary--

                // Find start of headers
                byte[] boundaryPattern = Encoding.ASCII.GetBytes("--" + boundary);
                // The boundary line in the body is the Content-Type boundary prefixed with "--",
                // searched from the start of the data.
                int startIdx = IndexOfPattern(fileBytes, boundaryPattern, 0);
                if (startIdx == -1) return null;

                // Find end of file headers (\r\n\r\n)
                byte[] headersEndPattern = Encoding.ASCII.GetBytes("\r\n\r\n");
                int headersEnd = IndexOfPattern(fileBytes, headersEndPattern, startIdx);
                if (headersEnd == -1) return null;

                // This header text starts at the boundary line itself, which does no harm because
                // only the filename attribute is looked for in it.
                string headersStr = Encoding.UTF8.GetString(fileBytes, startIdx, headersEnd - startIdx);
                // Used when the part has no filename attribute. It is always given an .mp4
                // extension whatever the content.
                string filename = "phone_media_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mp4";
                int fnStart = headersStr.IndexOf("filename=\"");
                if (fnStart != -1)
                {
                    // The value 10 is the length of the text filename=" so the search for the
                    // closing quote starts inside the value.
                    int fnEnd = headersStr.IndexOf("\"", fnStart + 10);
                    if (fnEnd != -1)
                    {
                        filename = headersStr.Substring(fnStart + 10, fnEnd - (fnStart + 10));
                        // Drops any directory components the client sent, so only a bare name is
                        // combined with the target folder.
                        filename = Path.GetFileName(filename);
                    }
                }

                // Adding 4 skips the CRLFCRLF that ends the part headers.
                int contentStart = headersEnd + 4;
                int contentEnd = IndexOfPattern(fileBytes, boundaryPattern, contentStart);
                // Without a following boundary, the content runs to the end of the data. Otherwise
                // it stops 2 bytes earlier to drop the CRLF before "--boundary". For example, a
                // boundary found at 5000 with content starting at 100 gives 4898 bytes.
                if (contentEnd == -1) contentEnd = fileBytes.Length;
                else contentEnd -= 2; // trim trailing \r\n before next boundary

                int contentLen = contentEnd - contentStart;
                if (contentLen <= 0) return null;

                // Names are prefixed with HHmmss_, so the same file sent in different seconds gets
                // distinct names. Within the same second, FileMode.Create overwrites the earlier
                // file. An empty targetDir falls back to _uploadDir.
                string savedPath = Path.Combine(string.IsNullOrEmpty(targetDir) ? _uploadDir : targetDir, DateTime.Now.ToString("HHmmss_") + filename);
                using (FileStream saved = new FileStream(savedPath, FileMode.Create, FileAccess.Write))
                {
                    saved.Write(fileBytes, contentStart, contentLen);
                }

                return savedPath;
            }
            catch { return null; }
        }

        /// <summary>
        /// Plain forward scan that returns the first index at or after startIndex where every
        /// pattern byte matches. It returns -1 when the pattern does not fit in the remaining
        /// bytes.
        /// </summary>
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

        /// <summary>
        /// Works like SaveMultipartFile but collects into memory with 8 KB reads. Math.Max keeps
        /// the count at zero when bodyStart lies past the buffered data. If the peer closes early,
        /// fewer than totalLen bytes are returned.
        /// </summary>
        private static byte[] ReadRemainingBody(Stream stream, MemoryStream initialMs, int bodyStart, int totalLen)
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

        /// <summary>
        /// Substring(15) skips the 15 characters of "Content-Length:". The first header that parses
        /// wins. A missing or unparsable value gives 0, which GetFileParam treats as having no
        /// body.
        /// </summary>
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

        /// <summary>
        /// The header name must be followed directly by a colon, and matching ignores case. The
        /// first match wins and its value is trimmed. Returns null when the header is absent.
        /// </summary>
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

        /// <summary>
        /// The search for "boundary=" is case-sensitive and keeps everything after it. Quotes are
        /// removed only when both ends are quoted, so boundary="abc" gives abc.
        /// </summary>
        private static string GetBoundary(string contentType)
        {
            int idx = contentType.IndexOf("boundary=");
            if (idx == -1) return null;
            string b = contentType.Substring(idx + 9).Trim();
            if (b.StartsWith("\"") && b.EndsWith("\""))
                b = b.Substring(1, b.Length - 2);
            return b;
        }

        /// <summary>
        /// Drops anything up to the first '?', then splits on '&amp;' and '='. Pairs without '='
        /// are skipped, keys match ignoring case, and the first match wins. '+' becomes a space
        /// before unescaping, so "File=x+y%21" read for "file" gives "x y!".
        /// </summary>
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

        /// <summary>
        /// Takes a string search approach rather than full JSON parsing. It finds the first
        /// occurrence of the quoted key, then the next colon, then the next quoted string after
        /// that. For {"file":"a.mp4"} this yields a.mp4, and a non-string value yields whatever
        /// quoted text follows it.
        /// </summary>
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

        /// <summary>
        /// Uses 1024-based steps. GB and MB show one decimal and KB shows none, so 1,048,576 gives
        /// "1.0 MB" and 2048 gives "2 KB". Anything under 1024 is shown in plain bytes.
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024) return string.Format("{0:F1} GB", bytes / (1024.0 * 1024 * 1024));
            if (bytes >= 1024L * 1024) return string.Format("{0:F1} MB", bytes / (1024.0 * 1024));
            if (bytes >= 1024L) return string.Format("{0:F0} KB", bytes / 1024.0);
            return bytes + " B";
        }

        /// <summary>
        /// Minutes and hours are truncated, so 90 minutes gives "1h ago". A time in the future has
        /// a negative difference and so reads "Just now". From 24 hours on, only month and day are
        /// shown.
        /// </summary>
        private static string FormatRelativeTime(DateTime dt)
        {
            TimeSpan diff = DateTime.Now - dt;
            if (diff.TotalMinutes < 1) return "Just now";
            if (diff.TotalMinutes < 60) return string.Format("{0}m ago", (int)diff.TotalMinutes);
            if (diff.TotalHours < 24) return string.Format("{0}h ago", (int)diff.TotalHours);
            return dt.ToString("MMM d");
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again. CR and LF are dropped rather than escaped, and null becomes "".
        /// </summary>
        private static string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// Every response sets Content-Length and Connection: close, so each connection carries one
        /// exchange. The CORS headers allow any origin. Write errors, such as a phone that has
        /// already disconnected, are swallowed.
        /// </summary>
        private static void SendHttpResponse(Stream stream, string status, string contentType, byte[] body)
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

        /// <summary>
        /// Builds the page by pasting videoId, listId and initialVol straight into the script. Both
        /// quote characters are stripped first because the ids sit inside single-quoted JavaScript
        /// strings. A null id becomes an empty string.
        /// </summary>
        private string GetYouTubePlayerHtml(string videoId, int initialVol, string listId)
        {
            // Sanitize videoId
            videoId = (videoId ?? "").Replace("\"", "").Replace("'", "").Trim();
            // An empty listId means a single video. With a list, the embedded player moves through
            // the playlist on its own, and the server is asked for the next video only after the
            // last entry ends.
            listId = (listId ?? "").Replace("\"", "").Replace("'", "").Trim();
            // The page loads the iframe API and starts playback, then checks every 250 ms. After
            // nine checks without playing, it shows a click overlay so a user gesture can start
            // the video. Every second it reports id, playing flag, position, duration and title to
            // /youtube_state. Every 250 ms it polls /youtube_poll for volume, captions and one
            // command such as pause, seek:N, load:id or loadlist:list|video. When a video ends or
            // cannot be embedded, it asks /youtube_ended for nextVideoId and closes the window if
            // none comes back.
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
    var listId = '" + listId + @"';
    var captionsOn = false;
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
      try { fetch('/youtube_ended?manual=1'); } catch (e) {}
      window.close();
    }

    // Ask the PC what follows (queue / repeat mode); nothing left closes the player.
    function continueWith(url) {
      fetch(url)
        .then(function(r) { return r.json(); })
        .then(function(data) {
          if (data && data.nextVideoId && player && player.loadVideoById) {
            player.loadVideoById(data.nextVideoId);
          } else {
            window.close();
          }
        })
        .catch(function() { window.close(); });
    }

    function onVideoEnded() {
      // A native playlist moves on by itself until its last video.
      if (listId && player && player.getPlaylist && player.getPlaylist() && player.getPlaylistIndex() < player.getPlaylist().length - 1) return;
      continueWith('/youtube_ended');
    }

    function applyCaptions(on) {
      captionsOn = on;
      if (!player) return;
      try {
        if (on) { player.loadModule('captions'); player.setOption('captions', 'track', { 'languageCode': 'en' }); }
        else { player.unloadModule('captions'); }
      } catch (e) {}
    }

    // Heartbeat: tells the PC which video plays and where (keeps the remote and display in sync).
    setInterval(function() {
      if (!player || typeof player.getVideoData !== 'function') return;
      try {
        var vd = player.getVideoData() || {};
        if (!vd.video_id) return;
        fetch('/youtube_state?id=' + encodeURIComponent(vd.video_id) +
          '&playing=' + (player.getPlayerState() === 1 ? '1' : '0') +
          '&pos=' + (player.getCurrentTime() || 0) +
          '&dur=' + (player.getDuration() || 0) +
          '&title=' + encodeURIComponent(vd.title || '')).catch(function() {});
      } catch (e) {}
    }, 1000);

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
          ...(listId ? { 'list': listId, 'listType': 'playlist' } : {}),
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
        var notice = document.getElementById('statusNotice');
        if (notice) notice.style.display = 'none'; // a skipped video's notice must not cover the next one
      } else if (event.data === 5 || event.data === -1) { // CUED or UNSTARTED
        try { event.target.playVideo(); } catch (e) {}
      } else if (event.data === YT.PlayerState.ENDED) {
        onVideoEnded();
      }
    }

    function onPlayerError(event) {
      hideClickOverlay();
      if (event.data === 100 || event.data === 101 || event.data === 150) {
        var vd = (player && player.getVideoData) ? (player.getVideoData() || {}) : {};
        continueWith('/youtube_ended?restricted=1&vid=' + encodeURIComponent(vd.video_id || videoId));
      }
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
          if (typeof data.captions === 'boolean' && data.captions !== captionsOn) applyCaptions(data.captions);
          if (!data.cmd) return;
          var rawCmd = data.cmd;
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
          } else if (cmd.indexOf('seek:') === 0) {
            if (player && player.seekTo) player.seekTo(parseFloat(cmd.substring(5)) || 0, true);
          } else if (cmd === 'cc:1' || cmd === 'cc:0') {
            applyCaptions(cmd === 'cc:1');
          } else if (cmd.indexOf('loadlist:') === 0) {
            var parts = rawCmd.substring(9).split('|');
            listId = parts[0];
            // A start video (playlistId|videoId) is reopened as a fresh page would open it.
            if (parts[1]) location.replace('/youtube_player?v=' + encodeURIComponent(parts[1]) + '&list=' + encodeURIComponent(parts[0]));
            else if (player && player.loadPlaylist) player.loadPlaylist({ list: parts[0], listType: 'playlist' });
          } else if (cmd.indexOf('load:') === 0) {
            videoId = rawCmd.substring(5);
            listId = '';
            if (player && player.loadVideoById) player.loadVideoById(videoId);
          } else if (cmd === 'next_playlist') {
            if (player && player.nextVideo) player.nextVideo();
          } else if (cmd === 'prev_playlist') {
            if (player && player.previousVideo) player.previousVideo();
          }
        })
        .catch(function() {});
    }, 250);
  </script>
</body>
</html>";
        }
    }
}
