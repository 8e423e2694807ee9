/*
 * Handles one HTTP request from a phone or browser on a connection stream and writes one reply.
 * ProcessHttpStream reads until the blank line that ends the headers, takes the method and URL
 * from the request line, then tests URL prefixes in a fixed order, so a longer prefix such as
 * /youtube_queue must stay ahead of /youtube. Each route reads its parameters from the query
 * string, a form or JSON body, or both, changes shared server state under that state's lock (live
 * mic, YouTube sync and queue, standby display), raises the server's events for the host
 * application, and sends the reply. An exception anywhere ends the request without a further
 * reply.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;

namespace SchoolBellSystem
{
    public partial class MobilePortalServer
    {
        /// <summary>
        /// Serves a single request and does not close the stream. The header bytes, plus any body
        /// bytes already read, stay in headerMs. Every body reader below receives headerMs together
        /// with the offset headerEnd + 4, which is where the body starts, just past the blank line.
        /// </summary>
        private void ProcessHttpStream(Stream stream, Func<bool> hasDataAvailable)
        {
            // The whole method sits inside one try, and the matching catch swallows everything, so
            // a failure at any step leaves only whatever had already been written to the stream.
            try
            {
                // One 8 KB buffer is reused for every header read.
                byte[] tempBuffer = new byte[8192];
                byte[] headerSep = Encoding.ASCII.GetBytes("\r\n\r\n");

                MemoryStream headerMs = new MemoryStream();
                // A read of zero or fewer bytes means the peer sent nothing before closing, so the
                // method returns without writing a reply.
                int read = stream.Read(tempBuffer, 0, tempBuffer.Length);
                if (read <= 0) return;
                headerMs.Write(tempBuffer, 0, read);

                // headerEnd is the index where the first CRLF CRLF starts. For example, a blank
                // line starting at byte 250 gives headerEnd 250, header text from bytes 0 to 249,
                // and a body starting at 254. The buffered bytes are searched again from the start
                // after every read.
                int headerEnd = IndexOfPattern(headerMs.ToArray(), headerSep, 0);
                while (headerEnd == -1)
                {
                    read = stream.Read(tempBuffer, 0, tempBuffer.Length);
                    if (read <= 0) break;
                    headerMs.Write(tempBuffer, 0, read);
                    headerEnd = IndexOfPattern(headerMs.ToArray(), headerSep, 0);

                    // Header buffering stops once more than 65536 bytes are held with no
                    // terminator, or when the stream ends. In both cases the next check returns
                    // without a reply.
                    if (headerMs.Length > 65536) break;
                }

                if (headerEnd == -1) return;

                // Only the bytes before the terminator are decoded, so lines[0] is the request
                // line and the rest are header lines. Body bytes already read are not part of this
                // text.
                string headerStr = Encoding.UTF8.GetString(headerMs.ToArray(), 0, headerEnd);
                string[] lines = headerStr.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                if (lines.Length == 0) return;
                // The request line is split on single spaces, so "GET /status?x=1 HTTP/1.1" gives
                // method GET and URL "/status?x=1". The method is upper-cased so lower-case
                // methods match too. The URL keeps its query string, which is why every route
                // below matches with StartsWith.
                string[] reqParts = lines[0].Split(' ');
                if (reqParts.Length < 2) return;
                string reqMethod = reqParts[0].ToUpper();
                string reqUrl = reqParts[1];

                // 1. CORS preflight support for OPTIONS requests
                if (reqMethod == "OPTIONS")
                {
                    // Every OPTIONS request gets an empty 204 reply here, whatever its URL, before
                    // any routing happens.
                    SendHttpResponse(stream, "204 No Content", "text/plain", new byte[0]);
                    return;
                }

                // 2. 100-continue support to prevent phone hanging waiting for data
                string expectHeader = GetHeaderValue(lines, "Expect");
                // The Expect header is matched case-insensitively anywhere in its value. The
                // interim 100 reply goes out before any body is read. A failed write is ignored,
                // and the final reply is still sent later.
                if (!string.IsNullOrEmpty(expectHeader) && expectHeader.IndexOf("100-continue", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        byte[] contResp = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                        stream.Write(contResp, 0, contResp.Length);
                        stream.Flush();
                    }
                    catch { }
                }

                // Extend read timeout to 60s for active uploads and microphone streams
                if (reqMethod == "POST" && (reqUrl.StartsWith("/upload") || reqUrl.StartsWith("/mic_broadcast") || reqUrl.StartsWith("/standby_upload") || reqUrl.StartsWith("/presentation_upload")))
                {
                    // Only these upload and broadcast POSTs get the 60-second read timeout. The
                    // try covers streams on which setting ReadTimeout throws because they do not
                    // support timeouts.
                    try { stream.ReadTimeout = 60000; } catch { }
                }

                // 3. Prevent desync: Drain any remaining POST body bytes not read in MemoryStream buffer for regular JSON requests
                if (reqMethod == "POST" && !reqUrl.StartsWith("/upload") && !reqUrl.StartsWith("/mic_broadcast") && !reqUrl.StartsWith("/standby_upload") && !reqUrl.StartsWith("/presentation_upload") && !reqUrl.StartsWith("/live_mic_http_chunk"))
                {
                    int clen = GetContentLength(lines);
                    if (clen > 0 && clen <= 16384)
                    {
                        // The bytes of the body that arrived with the header are counted first.
                        // For example, 600 bytes buffered with headerEnd 396 gives a body start of
                        // 400 and 200 bytes already held, so a Content-Length of 500 leaves 300
                        // bytes to read.
                        long toSkip = Math.Max(0, (headerMs.Length - (headerEnd + 4)));
                        long remaining = clen - toSkip;
                        byte[] skipBuf = new byte[4096];
                        // Each read is capped at the smaller of the 4096-byte buffer and the bytes
                        // still owed. The loop stops early if the stream ends.
                        while (remaining > 0)
                        {
                            int r = stream.Read(skipBuf, 0, (int)Math.Min(skipBuf.Length, remaining));
                            if (r <= 0) break;
                            headerMs.Write(skipBuf, 0, r);
                            remaining -= r;
                        }
                    }
                }

                // --- LIVE MICROPHONE STREAMING ENDPOINTS (SMOOTH HTTP STREAMING + CLASSIC WEBSOCKET FALLBACK) ---

                // A. Real-Time WebSocket Streaming Fallback
                if (reqUrl.StartsWith("/live_mic_ws"))
                {
                    // The WebSocket handler takes over the stream along with the parsed header
                    // lines, so nothing else is written for this request here.
                    HandleLiveMicWebSocket(stream, lines, reqUrl);
                    return;
                }

                // B. Pure HTTP Streaming Mode
                if (reqUrl.StartsWith("/live_mic_http_start"))
                {
                    // The query is everything after the first '?', or the empty string when the
                    // URL has none.
                    string queryStr = "";
                    int qIndex = reqUrl.IndexOf('?');
                    if (qIndex != -1) queryStr = reqUrl.Substring(qIndex + 1);

                    int rate = 22050;
                    // A missing, non-numeric or out-of-range rate falls back to 22050. For
                    // example, rate=16000 is used as given, while rate=96000 or rate=abc gives
                    // 22050.
                    if (int.TryParse(ParseParam(queryStr, "rate") ?? "22050", out int p) && p >= 8000 && p <= 48000) rate = p;

                    bool isSmooth = string.Equals(ParseParam(queryStr, "mode"), "smooth", StringComparison.OrdinalIgnoreCase);
                    bool hasChime = ParseParam(queryStr, "chime") == "1";
                    bool takeover = ParseParam(queryStr, "takeover") == "1";
                    string bg = (ParseParam(queryStr, "bg") ?? "voice_duck").Trim().ToLowerInvariant();
                    // Unknown background modes become voice_duck and unknown sensitivities become
                    // medium, so LiveMicStarted only ever receives one of the listed values.
                    if (bg != "voice_duck" && bg != "duck" && bg != "pause" && bg != "keep") bg = "voice_duck";
                    string sens = (ParseParam(queryStr, "sens") ?? "medium").Trim().ToLowerInvariant();
                    if (sens != "low" && sens != "medium" && sens != "high") sens = "medium";
                    // The client id lets the same phone start again while its own session is still
                    // marked active.
                    string clientId = (ParseParam(queryStr, "cid") ?? "").Trim();
                    long assignedSid = 0;

                    // The busy check and the claiming of the session happen under one lock, so two
                    // simultaneous starts cannot both pass the check.
                    lock (_liveMicLock)
                    {
                        bool isSameDevice = !string.IsNullOrEmpty(clientId) && string.Equals(_liveMicOwnerClientId, clientId, StringComparison.OrdinalIgnoreCase);
                        // An HTTP session counts as stale when its last chunk is more than 3000 ms
                        // old. For example, a chunk 3500 ms ago lets another phone start without
                        // asking for takeover. When _liveMicHttpSessionId is 0, as it is when no
                        // HTTP session holds the mic, this test is never true.
                        bool activeIsStale = _liveMicHttpSessionId > 0 && (NowUtcMs() - _liveMicLastHttpChunkUtcMs > 3000);

                        // CONCURRENCY PROTECTION: Block if active from another device & no takeover requested
                        if (_liveMicActive && !takeover && !isSameDevice && !activeIsStale)
                        {
                            // A refused start changes no state and gets 200 with busy:true, not an
                            // error status.
                            string busyResp = "{\"ok\":false,\"busy\":true,\"message\":\"Live PA Mic is currently ON AIR from another device.\"}";
                            SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(busyResp));
                            return;
                        }

                        // The session id comes from the shared counter. The chunk route also
                        // compares against this counter, so any later increment, whether from a
                        // new start or a stop, ends this session for chunk purposes.
                        assignedSid = Interlocked.Increment(ref _liveMicSessionId);
                        _liveMicHttpSessionId = assignedSid;
                        _liveMicOwnerClientId = clientId;
                        _liveMicActive = true;
                        _liveMicLastHttpChunkUtcMs = NowUtcMs();
                        // Any previous watchdog is disposed before the new one is created, so only
                        // one runs. The new one gets this session's id as its state and fires
                        // first after 1500 ms, then every 1500 ms.
                        if (_liveMicWatchdogTimer != null) { try { _liveMicWatchdogTimer.Dispose(); } catch { } }
                        _liveMicWatchdogTimer = new Timer(CheckHttpLiveMicWatchdog, assignedSid, 1500, 1500);
                    }

                    // Logging and the start event run after the lock is released, and they receive
                    // the already validated rate, mode, background mode and sensitivity.
                    if (LogMessage != null) LogMessage(string.Format("🔴 LIVE Wireless PA Mic ON AIR (HTTPS Stream, {0} Hz, {1}, BG={2}, Sens={3}{4})", rate, isSmooth ? "Smooth Wi-Fi" : "Fast Stage", bg, sens, hasChime ? ", with Chime" : ""));
                    if (LiveMicStarted != null) LiveMicStarted(rate, isSmooth, hasChime, bg, sens);

                    // The returned sid is what the phone must send with every chunk and with the
                    // stop request.
                    string resp = "{\"ok\":true,\"sid\":" + assignedSid + ",\"rate\":" + rate + "}";
                    SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(resp));
                    return;
                }

                if (reqUrl.StartsWith("/live_mic_http_chunk"))
                {
                    string queryStr = "";
                    int qIndex = reqUrl.IndexOf('?');
                    if (qIndex != -1) queryStr = reqUrl.Substring(qIndex + 1);

                    long sid = 0;
                    long.TryParse(ParseParam(queryStr, "sid") ?? "0", out sid);
                    // Only a body of 1 to 65536 bytes is read. Outside that range chunkBody stays
                    // empty, so a valid session is still refreshed and answered but no audio is
                    // forwarded.
                    int clen = GetContentLength(lines);
                    byte[] chunkBody = new byte[0];
                    if (clen > 0 && clen <= 65536)
                    {
                        chunkBody = ReadRemainingBody(stream, headerMs, headerEnd + 4, clen);
                    }

                    bool sessionOk = false;
                    lock (_liveMicLock)
                    {
                        // A chunk is accepted only while the mic is active, the sid is positive,
                        // and the sid equals both the HTTP session id and the current counter
                        // value. Refreshing the last-chunk time keeps the 3000 ms staleness test,
                        // and presumably the watchdog, from treating the session as idle.
                        if (_liveMicActive && sid > 0 && _liveMicHttpSessionId == sid && Interlocked.Read(ref _liveMicSessionId) == sid)
                        {
                            _liveMicLastHttpChunkUtcMs = NowUtcMs();
                            sessionOk = true;
                        }
                    }

                    if (!sessionOk)
                    {
                        // closed:true tells the phone that its session id is no longer current.
                        SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes("{\"ok\":false,\"closed\":true}"));
                        return;
                    }

                    // Bodies shorter than two bytes are not forwarded. The PCM handler runs
                    // outside the lock, after the session check.
                    if (chunkBody.Length >= 2 && LiveMicPcmReceived != null)
                    {
                        LiveMicPcmReceived(chunkBody);
                    }

                    bool ducked = false;
                    // The reply tells the phone whether background audio is currently ducked. A
                    // missing or failing getter reports false.
                    if (GetBgDucked != null) { try { ducked = GetBgDucked(); } catch { } }
                    SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes("{\"ok\":true,\"ducked\":" + (ducked ? "true" : "false") + "}"));
                    return;
                }

                if (reqUrl.StartsWith("/live_mic_http_mode"))
                {
                    string queryStr = "";
                    int qIndex = reqUrl.IndexOf('?');
                    if (qIndex != -1) queryStr = reqUrl.Substring(qIndex + 1);

                    // This route checks no session id. The mode event fires only when mode is
                    // given, with anything other than "smooth" meaning false.
                    string mode = ParseParam(queryStr, "mode");
                    if (!string.IsNullOrEmpty(mode))
                    {
                        bool smooth = string.Equals(mode, "smooth", StringComparison.OrdinalIgnoreCase);
                        if (LiveMicModeChanged != null) LiveMicModeChanged(smooth);
                    }

                    string bg = ParseParam(queryStr, "bg");
                    string sens = ParseParam(queryStr, "sens");
                    // The settings event fires when either bg or sens is present, and the absent
                    // one is passed as null. Values are passed as received, without the whitelist
                    // used at start.
                    if ((!string.IsNullOrEmpty(bg) || !string.IsNullOrEmpty(sens)) && LiveMicSettingsUpdated != null)
                    {
                        LiveMicSettingsUpdated(bg, sens);
                    }

                    SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes("{\"ok\":true}"));
                    return;
                }

                if (reqUrl.StartsWith("/live_mic_http_stop"))
                {
                    string queryStr = "";
                    int qIndex = reqUrl.IndexOf('?');
                    if (qIndex != -1) queryStr = reqUrl.Substring(qIndex + 1);

                    long sid = 0;
                    long.TryParse(ParseParam(queryStr, "sid") ?? "0", out sid);

                    bool closed = false;
                    lock (_liveMicLock)
                    {
                        // A sid of 0, either missing or unparsable, stops whatever session is
                        // active. Otherwise the sid must match the HTTP session. Clearing the
                        // owner, disposing the watchdog and bumping the counter together make any
                        // late chunk from this session get closed:true.
                        if (_liveMicActive && (sid == 0 || _liveMicHttpSessionId == sid))
                        {
                            _liveMicActive = false;
                            _liveMicHttpSessionId = 0;
                            _liveMicOwnerClientId = "";
                            if (_liveMicWatchdogTimer != null) { try { _liveMicWatchdogTimer.Dispose(); } catch { } _liveMicWatchdogTimer = null; }
                            Interlocked.Increment(ref _liveMicSessionId); // also ends a WebSocket session
                            closed = true;
                        }
                    }

                    // The log entry and LiveMicStopped fire only when a session was actually
                    // closed, while the reply is ok in every case. The stopped handler's
                    // exceptions are swallowed.
                    if (closed)
                    {
                        if (LogMessage != null) LogMessage("⏹ LIVE Wireless PA Mic OFF AIR.");
                        if (LiveMicStopped != null) { try { LiveMicStopped(); } catch { } }
                    }

                    SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes("{\"ok\":true}"));
                    return;
                }

                // --- PC MICROPHONE ENDPOINTS ---
                if (reqUrl.StartsWith("/pc_mic_status"))
                {
                    // This fixed JSON is returned when there is no status provider, or when the
                    // provider throws or returns null.
                    string statusJson = "{\"active\":false,\"deviceIndex\":-1,\"gain\":120,\"noiseGate\":true,\"bgMode\":\"duck\",\"level\":0,\"error\":\"\",\"devices\":[]}";
                    if (GetPcMicStatusJson != null)
                    {
                        try { statusJson = GetPcMicStatusJson() ?? statusJson; } catch { }
                    }
                    SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(statusJson));
                    return;
                }

                if (reqUrl.StartsWith("/pc_mic_control"))
                {
                    string queryStr = "";
                    int qIndex = reqUrl.IndexOf('?');
                    if (qIndex != -1) queryStr = reqUrl.Substring(qIndex + 1);

                    if (reqMethod == "POST")
                    {
                        int clen = GetContentLength(lines);
                        if (clen > 0)
                        {
                            byte[] bodyBytes = ReadRemainingBody(stream, headerMs, headerEnd + 4, clen);
                            string bodyString = Encoding.UTF8.GetString(bodyBytes);
                            // A POST body is joined to the query string with '&', so parameters
                            // may come from either source.
                            if (!string.IsNullOrEmpty(bodyString)) queryStr = string.IsNullOrEmpty(queryStr) ? bodyString : (queryStr + "&" + bodyString);
                        }
                    }

                    bool? reqActive = null;
                    string actStr = ParseParam(queryStr, "active");
                    // An absent parameter stays null. "1", "true" and "on" (case-insensitive) give
                    // true, and any other non-empty text gives false; for example, active=yes
                    // gives false.
                    if (!string.IsNullOrEmpty(actStr)) reqActive = actStr == "1" || actStr.Equals("true", StringComparison.OrdinalIgnoreCase) || actStr.Equals("on", StringComparison.OrdinalIgnoreCase);

                    int? reqDevice = null;
                    // Device and gain stay null when missing or not integers. The gate flag
                    // follows the same truth rules as active.
                    if (int.TryParse(ParseParam(queryStr, "device") ?? "", out int dv)) reqDevice = dv;

                    int? reqGain = null;
                    if (int.TryParse(ParseParam(queryStr, "gain") ?? "", out int gv)) reqGain = gv;

                    bool? reqGate = null;
                    string gtStr = ParseParam(queryStr, "gate");
                    if (!string.IsNullOrEmpty(gtStr)) reqGate = gtStr == "1" || gtStr.Equals("true", StringComparison.OrdinalIgnoreCase) || gtStr.Equals("on", StringComparison.OrdinalIgnoreCase);

                    string reqBg = ParseParam(queryStr, "bg");
                    string reqSens = ParseParam(queryStr, "sens");

                    // This fallback reply is used when no control handler is attached, or when it
                    // throws or returns null.
                    string resultJson = "{\"active\":false,\"error\":\"PC Mic controller unavailable\"}";
                    if (PcMicControlRequested != null)
                    {
                        try { resultJson = PcMicControlRequested(reqActive, reqDevice, reqGain, reqGate, reqBg, reqSens) ?? resultJson; } catch { }
                    }
                    SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(resultJson));
                    return;
                }

                // ---------- ACTION (remote control) ----------
                if (reqUrl.StartsWith("/action"))
                {
                    string action = null;
                    int q = reqUrl.IndexOf('?');
                    if (q != -1)
                    {
                        // The action comes from the query string first. For a POST it comes next
                        // from a form-style body, then from a JSON field named action.
                        action = ParseParam(reqUrl.Substring(q + 1), "action");
                    }
                    if (string.IsNullOrEmpty(action) && reqMethod == "POST")
                    {
                        int clen = GetContentLength(lines);
                        byte[] body = ReadRemainingBody(stream, headerMs, headerEnd + 4, clen);
                        string bodyStr = Encoding.UTF8.GetString(body);
                        action = ParseParam(bodyStr, "action");
                        if (string.IsNullOrEmpty(action)) action = ParseJsonField(bodyStr, "action");
                    }
                    if (!string.IsNullOrEmpty(action))
                    {
                        string normalized = action.Trim().ToLowerInvariant();
                        // Matching uses the trimmed, lower-cased text. While YouTube playback is
                        // active, the four transport commands are also kept as the pending command
                        // that the next /youtube_poll hands to the player. ActionReceived still
                        // gets the original text.
                        if (IsYouTubeStateActive() &&
                            (normalized == "pause" || normalized == "resume" || normalized == "replay" || normalized == "stop"))
                        {
                            _pendingYouTubeCommand = normalized;
                        }
                        if (LogMessage != null) LogMessage("Action received from phone: " + action);
                        if (ActionReceived != null) ActionReceived(action);
                    }
                    // A missing action still gets success:true, with an empty action field.
                    string actResp = "{\"success\":true,\"action\":\"" + (action ?? "") + "\"}";
                    SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(actResp));
                    return;
                }

                // ---------- YOUTUBE SYNC ENDPOINTS (AUTO-SKIP) ----------
                if (reqUrl.StartsWith("/youtube_player"))
                {
                    string playerVideoId = "";
                    string playerListId = "";
                    int qIndex = reqUrl.IndexOf('?');
                    if (qIndex != -1)
                    {
                        string qStr = reqUrl.Substring(qIndex + 1);
                        playerVideoId = ParseParam(qStr, "v") ?? "";
                        playerListId = ParseParam(qStr, "list") ?? "";
                    }
                    int initVol = 90;
                    if (GetMasterVolume != null)
                    {
                        // The master volume is treated as a fraction and turned into a clamped
                        // percentage. For example, 0.756 gives 76, and 1.2 is clamped to 100.
                        // Without a getter the player starts at 90.
                        try { initVol = (int)Math.Round(GetMasterVolume() * 100.0); } catch { }
                        if (initVol < 0) initVol = 0; if (initVol > 100) initVol = 100;
                    }
                    byte[] youtubeWrapper = Encoding.UTF8.GetBytes(GetYouTubePlayerHtml(playerVideoId, initVol, playerListId));
                    SendHttpResponse(stream, "200 OK", "text/html; charset=utf-8", youtubeWrapper);
                    return;
                }

                if (reqUrl.StartsWith("/youtube_poll"))
                {
                    // Exchange reads the pending command and clears it in one step, so each
                    // command reaches exactly one poll. A poll with nothing pending gets an empty
                    // cmd.
                    string cmd = Interlocked.Exchange(ref _pendingYouTubeCommand, null);
                    int baseVol = 90;
                    if (GetMasterVolume != null)
                    {
                        try { baseVol = (int)Math.Round(GetMasterVolume() * 100.0); } catch { }
                        if (baseVol < 0) baseVol = 0; if (baseVol > 100) baseVol = 100;
                    }
                    // The duck scale is applied after clamping the base volume. For example, a
                    // base of 80 with a scale of 0.3 gives 24. The result is clamped to the range
                    // 0 to 100 again.
                    int ytActualVol = (int)Math.Round(baseVol * _ytDuckScale);
                    if (ytActualVol < 0) ytActualVol = 0; if (ytActualVol > 100) ytActualVol = 100;
                    // A null repeat mode is reported as "once".
                    string pollResp = "{\"cmd\":\"" + (cmd ?? "") + "\",\"vol\":" + ytActualVol + ",\"repeatMode\":\"" + EscapeJson(_repeatMode ?? "once") + "\",\"captions\":" + (_ytCaptionsEnabled ? "true" : "false") + "}";
                    SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(pollResp));
                    return;
                }

                if (reqUrl.StartsWith("/youtube_captions"))
                {
                    string enabledVal = null;
                    int q = reqUrl.IndexOf('?');
                    // The enabled value comes from the query string, then from a form body, then
                    // from a JSON body, and the last two are tried only for POST.
                    if (q != -1) enabledVal = ParseParam(reqUrl.Substring(q + 1), "enabled");
                    if (string.IsNullOrEmpty(enabledVal) && reqMethod == "POST")
                    {
                        int clen = GetContentLength(lines);
                        if (clen > 0)
                        {
                            byte[] body = ReadRemainingBody(stream, headerMs, headerEnd + 4, clen);
                            string bodyStr = Encoding.UTF8.GetString(body);
                            enabledVal = ParseParam(bodyStr, "enabled") ?? ParseJsonField(bodyStr, "enabled");
                        }
                    }
                    if (!string.IsNullOrEmpty(enabledVal))
                    {
                        // "1", "true" and "on" turn captions on, and any other non-empty value
                        // turns them off. The reply reports _ytCaptionsEnabled as it stands after
                        // the change.
                        bool shouldEnable = (enabledVal.Equals("1") || enabledVal.Equals("true", StringComparison.OrdinalIgnoreCase) || enabledVal.Equals("on", StringComparison.OrdinalIgnoreCase));
                        SetYouTubeCaptions(shouldEnable);
                        if (LogMessage != null) LogMessage("💬 YouTube Subtitles (CC) turned " + (shouldEnable ? "ON" : "OFF") + " from Web Console.");
                    }
                    string capResp = "{\"success\":true,\"captions\":" + (_ytCaptionsEnabled ? "true" : "false") + "}";
                    SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(capResp));
                    return;
                }

                if (reqUrl.StartsWith("/youtube_state"))
                {
                    string q = "";
                    int qIndex = reqUrl.IndexOf('?');
                    if (qIndex != -1) q = reqUrl.Substring(qIndex + 1);

                    if (reqMethod == "POST")
                    {
                        int clen = GetContentLength(lines);
                        if (clen > 0)
                        {
                            byte[] body = ReadRemainingBody(stream, headerMs, headerEnd + 4, clen);
                            string bodyStr = Encoding.UTF8.GetString(body);
                            // Unlike most routes here, a non-empty POST body replaces the query
                            // string instead of being joined to it.
                            if (!string.IsNullOrEmpty(bodyStr)) q = bodyStr;
                        }
                    }

                    // Only the id is also looked for as a JSON field. The other values are read
                    // form-style, and missing ones default to "0" or the empty string.
                    string vid = ParseParam(q, "id") ?? ParseJsonField(q, "id") ?? "";
                    string playing = ParseParam(q, "playing") ?? "0";
                    string posStr = ParseParam(q, "pos") ?? "0";
                    string durStr = ParseParam(q, "dur") ?? "0";
                    string titleStr = ParseParam(q, "title") ?? "";

                    double posVal = 0, durVal = 0;
                    // Invariant culture makes "12.5" parse the same way on any PC locale. A failed
                    // parse leaves the value at 0.
                    double.TryParse(posStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out posVal);
                    double.TryParse(durStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out durVal);

                    bool isPlaying = (playing == "1" || playing.Equals("true", StringComparison.OrdinalIgnoreCase));

                    // A heartbeat without an id only gets the ok reply and changes nothing.
                    if (!string.IsNullOrEmpty(vid))
                    {
                        lock (_ytSyncLock)
                        {
                            long now = NowUtcMs();
                            _ytLastHeartbeatMs = now;
                            double incomingPosition = Math.Max(0d, posVal);

                            // Shortly after a seek, keep the expected position unless the reported one agrees with it.
                            if (now < _ytSeekHoldUntilMs && _ytSyncState != null && _ytSyncState.MediaType == "youtube")
                            {
                                double expected = _ytSyncState.PositionSeconds + Math.Max(0d, (now - _ytSyncState.UpdatedAtMs) / 1000.0);
                                if (Math.Abs(incomingPosition - expected) > 4.0)
                                {
                                    incomingPosition = expected;
                                }
                                else
                                {
                                    _ytSeekHoldUntilMs = 0L;
                                }
                            }

                            // A new state object replaces the old one instead of being changed in
                            // place. Negative durations are stored as 0, and a missing title
                            // becomes a label built from the video id.
                            _ytSyncState = new PlaybackSyncState
                            {
                                MediaType = "youtube",
                                MediaId = vid.Trim(),
                                Title = !string.IsNullOrEmpty(titleStr) ? titleStr : ("YouTube Broadcast (" + vid.Trim() + ")"),
                                StreamSource = "youtube",
                                IsPlaying = isPlaying,
                                PositionSeconds = incomingPosition,
                                DurationSeconds = Math.Max(0d, durVal),
                                UpdatedAtMs = now
                            };
                        }

                        // Update title in queue table if client reports actual title
                        if (!string.IsNullOrEmpty(titleStr))
                        {
                            // The reported title is applied to every queue entry with the same
                            // video id, compared case-insensitively.
                            string tgtId = vid.Trim();
                            lock (_ytQueueLock)
                            {
                                for (int i = 0; i < _ytQueue.Count; i++)
                                {
                                    if (string.Equals(_ytQueue[i].VideoId, tgtId, StringComparison.OrdinalIgnoreCase))
                                    {
                                        _ytQueue[i].Label = titleStr;
                                    }
                                }
                            }
                        }
                    }

                    SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes("{\"ok\":true}"));
                    return;
                }

                if (reqUrl.StartsWith("/youtube_ended"))
                {
                    // Both flags are found as substrings anywhere in the URL, query included.
                    bool isManual = reqUrl.IndexOf("manual=1", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isRestricted = reqUrl.IndexOf("restricted=1", StringComparison.OrdinalIgnoreCase) >= 0;

                    // Mark the reported video (or else the current one) as embed-restricted.
                    if (isRestricted)
                    {
                        string vidOnly = null;
                        int q0 = reqUrl.IndexOf('?');
                        // The restricted video is taken from the vid parameter, or else from the
                        // current YouTube sync state, which is read under its lock.
                        if (q0 != -1) vidOnly = ParseParam(reqUrl.Substring(q0 + 1), "vid");
                        if (string.IsNullOrEmpty(vidOnly))
                        {
                            lock (_ytSyncLock)
                            {
                                if (_ytSyncState != null && _ytSyncState.MediaType == "youtube") vidOnly = _ytSyncState.MediaId;
                            }
                        }
                        if (!string.IsNullOrEmpty(vidOnly)) MarkYouTubeVideoRestricted(vidOnly);
                    }

                    // A manual end does not advance the queue; otherwise the next video follows the repeat mode.
                    string nextVid = isManual ? "" : GetNextYouTubeVideoOnEnded(isRestricted);
                    if (!string.IsNullOrEmpty(nextVid))
                    {
                        // The reply's nextVideoId is what the player loads next, after the sync
                        // state has been marked as started for it.
                        SetYouTubePlaybackStarted(nextVid);
                        if (LogMessage != null) LogMessage((isRestricted ? "⏭ Auto-skipped restricted video -> playing: " : "🔁 Auto-continuing YouTube playback -> ") + nextVid);
                        string skipResp = "{\"success\":true,\"nextVideoId\":\"" + EscapeJson(nextVid) + "\"}";
                        SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(skipResp));
                    }
                    else
                    {
                        // With no next video the sync state is cleared and the reply carries an
                        // empty nextVideoId.
                        ClearYouTubePlaybackState();
                        if (LogMessage != null) LogMessage(isRestricted ? "⚠️ All queued YouTube videos are embed-restricted. Use Browser mode to play." : "📺 YouTube broadcast ended.");
                        SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes("{\"success\":true,\"nextVideoId\":\"\"}"));
                    }
                    return;
                }

                if (reqUrl.StartsWith("/repeat_mode"))
                {
                    string modeVal = null;
                    int q = reqUrl.IndexOf('?');
                    if (q != -1) modeVal = ParseParam(reqUrl.Substring(q + 1), "mode");
                    if (string.IsNullOrEmpty(modeVal) && reqMethod == "POST")
                    {
                        int clen = GetContentLength(lines);
                        if (clen > 0)
                        {
                            byte[] body = ReadRemainingBody(stream, headerMs, headerEnd + 4, clen);
                            string bodyStr = Encoding.UTF8.GetString(body);
                            // The mode comes from the query string first. For a POST it then comes
                            // from a form body, then from a JSON field.
                            modeVal = ParseParam(bodyStr, "mode") ?? ParseJsonField(bodyStr, "mode");
                        }
                    }
                    if (!string.IsNullOrEmpty(modeVal))
                    {
                        SetRepeatMode(modeVal);
                        // The event receives _repeatMode as SetRepeatMode left it, not the raw
                        // requested text.
                        if (RepeatModeChanged != null) RepeatModeChanged(_repeatMode);
                    }
                    string rmResp = "{\"success\":true,\"repeatMode\":\"" + EscapeJson(_repeatMode) + "\"}";
                    SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(rmResp));
                    return;
                }

                if (reqUrl.StartsWith("/play_all_shared"))
                {
                    var savedPaths = GetSavedMediaFilePaths();
                    // Only when saved files exist does this set loop_all and desktop routing and
                    // raise the play-all event. Otherwise it replies success:false and changes
                    // nothing.
                    if (savedPaths.Count > 0)
                    {
                        SetRepeatMode("loop_all");
                        _routingMode = RouteDefaultDesktop;
                        if (PlayAllSharedRequested != null) PlayAllSharedRequested();
                        string playAllResp = "{\"success\":true,\"count\":" + savedPaths.Count + ",\"repeatMode\":\"loop_all\"}";
                        SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(playAllResp));
                    }
                    else
                    {
                        SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes("{\"success\":false,\"count\":0,\"error\":\"No saved media files found\"}"));
                    }
                    return;
                }

                // --- YOUTUBE QUEUE MANAGEMENT ENDPOINT ---
                if (reqUrl.StartsWith("/youtube_queue"))
                {
                    string q = "";
                    int qIndex = reqUrl.IndexOf('?');
                    if (qIndex != -1) q = reqUrl.Substring(qIndex + 1);

                    if (reqMethod == "POST")
                    {
                        int clen = GetContentLength(lines);
                        if (clen > 0)
                        {
                            byte[] body = ReadRemainingBody(stream, headerMs, headerEnd + 4, clen);
                            string bodyStr = Encoding.UTF8.GetString(body);
                            // The POST body is joined to the query string with '&', as in the PC
                            // mic route.
                            if (!string.IsNullOrEmpty(bodyStr)) q = string.IsNullOrEmpty(q) ? bodyStr : (q + "&" + bodyStr);
                        }
                    }

                    // Op defaults to "list". "list", and any unknown op, changes nothing but still
                    // returns the queue JSON. addedCount stays -1 unless an add was attempted; 0
                    // means nothing was added, and importMessage then says why.
                    string op = (ParseParam(q, "op") ?? "list").ToLowerInvariant();
                    int addedCount = -1;
                    int restrictedCount = 0;
                    bool isPlaylistImport = false;
                    string importMessage = "";

                    if (op == "add")
                    {
                        string addUrl = ParseParam(q, "url") ?? "";
                        // The pasted link is unescaped once. If unescaping throws, the raw text is
                        // kept.
                        try { addUrl = Uri.UnescapeDataString(addUrl); } catch { }

                        string parsedListId = ExtractYouTubePlaylistIdFromUrl(addUrl);
                        string parsedVideoId = ExtractYouTubeIdFromUrl(addUrl);

                        // A playlist id takes precedence over a video id in the same link. Up to
                        // 100 fetched items are appended to the existing queue; unlike the
                        // /youtube route, the queue is not cleared first.
                        if (!string.IsNullOrEmpty(parsedListId))
                        {
                            isPlaylistImport = true;
                            var playlistItems = FetchYouTubePlaylistItems(parsedListId, 100);
                            if (playlistItems.Count > 0)
                            {
                                // Pre-check embeddability so restricted videos are skipped in the queue.
                                CheckQueueEmbeddability(playlistItems, 30);
                                restrictedCount = playlistItems.Count(x => x.EmbedRestricted);

                                lock (_ytQueueLock)
                                {
                                    foreach (var item in playlistItems) _ytQueue.Add(item);
                                }
                                addedCount = playlistItems.Count;
                                if (LogMessage != null) LogMessage(string.Format("📋 Imported {0} videos from YouTube Playlist ({1}) into Queue{2}.", playlistItems.Count, parsedListId, restrictedCount > 0 ? (" [" + restrictedCount + " embed-restricted will auto-skip]") : ""));
                            }
                            else if (!string.IsNullOrEmpty(parsedVideoId))
                            {
                                string vTitle = FetchYouTubeTitle(parsedVideoId);
                                string finalLabel = !string.IsNullOrEmpty(vTitle) ? vTitle : ("YouTube (" + parsedVideoId + ")");
                                // Each single video is checked for embedding with this server's
                                // port and flagged, not dropped, when restricted.
                                bool vRestricted = !CheckYouTubeVideoEmbeddable(parsedVideoId, _port);
                                if (vRestricted) restrictedCount = 1;
                                lock (_ytQueueLock)
                                {
                                    _ytQueue.Add(new YouTubeQueueItem { VideoId = parsedVideoId, Url = "https://youtu.be/" + parsedVideoId, Label = finalLabel, EmbedRestricted = vRestricted });
                                }
                                addedCount = 1;
                                if (LogMessage != null) LogMessage("📋 Added YouTube video to Queue: " + finalLabel + (vRestricted ? " [Embed Restricted]" : ""));
                            } else {
                                addedCount = 0;
                                importMessage = "Could not import playlist items (it may be private or a dynamic Mix). Tap Play Fullscreen instead.";
                            }
                        }
                        else if (!string.IsNullOrEmpty(parsedVideoId))
                        {
                            string vTitle = FetchYouTubeTitle(parsedVideoId);
                            string finalLabel = !string.IsNullOrEmpty(vTitle) ? vTitle : ("YouTube (" + parsedVideoId + ")");
                            bool vRestricted = !CheckYouTubeVideoEmbeddable(parsedVideoId, _port);
                            if (vRestricted) restrictedCount = 1;
                            lock (_ytQueueLock)
                            {
                                _ytQueue.Add(new YouTubeQueueItem { VideoId = parsedVideoId, Url = "https://youtu.be/" + parsedVideoId, Label = finalLabel, EmbedRestricted = vRestricted });
                            }
                            addedCount = 1;
                            if (LogMessage != null) LogMessage("📋 Added YouTube video to Queue: " + finalLabel + (vRestricted ? " [Embed Restricted]" : ""));
                        } else {
                            addedCount = 0;
                            importMessage = "Please paste a valid YouTube video or playlist link.";
                        }
                    }
                    else if (op == "remove")
                    {
                        if (int.TryParse(ParseParam(q, "index") ?? "-1", out int delIdx))
                        {
                            lock (_ytQueueLock)
                            {
                                // An out-of-range or non-numeric index removes nothing.
                                if (delIdx >= 0 && delIdx < _ytQueue.Count)
                                {
                                    _ytQueue.RemoveAt(delIdx);
                                    // The current index follows the item it pointed to. For
                                    // example, with 5 items and index 3, removing item 1 moves the
                                    // index to 2. Removing the last item while it is current
                                    // clamps the index to the new last item, and emptying the
                                    // queue gives -1.
                                    if (delIdx < _ytQueueIndex) _ytQueueIndex--;
                                    if (_ytQueueIndex >= _ytQueue.Count) _ytQueueIndex = _ytQueue.Count - 1;
                                }
                            }
                        }
                    }
                    else if (op == "clear")
                    {
                        lock (_ytQueueLock)
                        {
                            _ytQueue.Clear();
                            // An empty queue has index -1.
                            _ytQueueIndex = -1;
                        }
                    }
                    else if (op == "play_index")
                    {
                        string urlToPlay = null;
                        if (int.TryParse(ParseParam(q, "index") ?? "-1", out int playIdx))
                        {
                            lock (_ytQueueLock)
                            {
                                // play_index plays the queue's stored link in the app's own
                                // fullscreen player, and play_browser plays a watch link built
                                // from the video id in the PC browser. Both make the chosen item
                                // current.
                                if (playIdx >= 0 && playIdx < _ytQueue.Count)
                                {
                                    _ytQueueIndex = playIdx;
                                    urlToPlay = _ytQueue[playIdx].Url;
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(urlToPlay) && YouTubeReceived != null)
                        {
                            YouTubeReceived(urlToPlay, false); // Play in Native Fullscreen
                        }
                    }
                    else if (op == "play_browser")
                    {
                        string urlToPlay = null;
                        if (int.TryParse(ParseParam(q, "index") ?? "-1", out int playIdx))
                        {
                            lock (_ytQueueLock)
                            {
                                if (playIdx >= 0 && playIdx < _ytQueue.Count)
                                {
                                    _ytQueueIndex = playIdx;
                                    urlToPlay = "https://www.youtube.com/watch?v=" + _ytQueue[playIdx].VideoId;
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(urlToPlay) && YouTubeReceived != null)
                        {
                            YouTubeReceived(urlToPlay, true); // Play in PC Browser
                        }
                    }
                    else if (op == "play_all")
                    {
                        string urlToPlay = null;
                        lock (_ytQueueLock)
                        {
                            if (_ytQueue.Count > 0)
                            {
                                // Playback starts at the first item not flagged as restricted. If
                                // every item is restricted, only a message is returned, and an
                                // empty queue does nothing.
                                int firstEmbeddable = _ytQueue.FindIndex(x => !x.EmbedRestricted);
                                if (firstEmbeddable >= 0)
                                {
                                    _ytQueueIndex = firstEmbeddable;
                                    urlToPlay = _ytQueue[firstEmbeddable].Url;
                                }
                                else
                                {
                                    importMessage = "All videos in the YouTube Queue are embed-restricted. Use the 🌐 Browser button next to a video to play it on PC Browser.";
                                }
                            } 
                        }
                        if (!string.IsNullOrEmpty(urlToPlay))
                        {
                            // Loop-all is set and announced only when a video is actually about to
                            // play.
                            SetRepeatMode("loop_all");
                            if (RepeatModeChanged != null) RepeatModeChanged("loop_all");
                            if (YouTubeReceived != null) YouTubeReceived(urlToPlay, false); // Native Fullscreen
                        }
                    }

                    // Routing switches to YouTube for every play_ op, even when an invalid index
                    // meant nothing was played.
                    if (op.StartsWith("play_")) _routingMode = RoutePlayYouTube;
                    string qResponse = BuildYouTubeQueueJson(addedCount, isPlaylistImport, importMessage, restrictedCount);
                    SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(qResponse));
                    return;
                }

                if (reqUrl.StartsWith("/playback_state"))
                {
                    // Returns the current playback state as JSON with no side effects.
                    var state = GetCurrentPlaybackSyncState();
                    string stateJson = BuildPlaybackStateJson(state);
                    SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(stateJson));
                    return;
                }

                if (reqUrl.StartsWith("/seek"))
                {
                    string posStr = null;
                    int q = reqUrl.IndexOf('?');
                    // The position comes from the query string first. For a POST it then comes
                    // from a form body, then from a JSON field.
                    if (q != -1) posStr = ParseParam(reqUrl.Substring(q + 1), "pos");
                    if (string.IsNullOrEmpty(posStr) && reqMethod == "POST")
                    {
                        int clen = GetContentLength(lines);
                        if (clen > 0)
                        {
                            byte[] body = ReadRemainingBody(stream, headerMs, headerEnd + 4, clen);
                            string bodyStr = Encoding.UTF8.GetString(body);
                            posStr = ParseParam(bodyStr, "pos") ?? ParseJsonField(bodyStr, "pos");
                        }
                    }

                    double seekPos = 0d;
                    if (!string.IsNullOrEmpty(posStr) && double.TryParse(posStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out seekPos))
                    {
                        // Negative positions become 0.
                        seekPos = Math.Max(0d, seekPos);

                        lock (_ytSyncLock)
                        {
                            // The stored YouTube position changes only while the sync state is for
                            // YouTube. The 2200 ms hold makes /youtube_state heartbeats within
                            // that window agree with the new position before they are accepted.
                            if (_ytSyncState != null && _ytSyncState.MediaType == "youtube")
                            {
                                long now = NowUtcMs();
                                _ytSyncState.PositionSeconds = seekPos;
                                _ytSyncState.UpdatedAtMs = now;
                                _ytSeekHoldUntilMs = now + 2200L;

                                // Pass the seek to the player as a queued command
                                QueueYouTubeCommand("seek:" + seekPos.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                            }
                        }

                        // SeekRequested is raised for every valid position, whether or not a
                        // YouTube state exists.
                        if (SeekRequested != null) SeekRequested(seekPos);

                        string seekResp = "{\"success\":true,\"pos\":" + seekPos.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "}";
                        SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(seekResp));
                    }
                    else
                    {
                        // A missing or non-numeric position gets 400 and changes nothing.
                        SendHttpResponse(stream, "400 Bad Request", "application/json", Encoding.UTF8.GetBytes("{\"success\":false,\"error\":\"Invalid seek position\"}"));
                    }
                    return;
                }

                // PRESENTATION DECK ENDPOINTS

                if ((reqMethod == "GET" || reqMethod == "HEAD") && reqUrl.StartsWith("/presentation_file"))
                {
                    string deckId = null;
                    string fileName = null;
                    int q = reqUrl.IndexOf('?');
                    if (q != -1)
                    {
                        string queryStr = reqUrl.Substring(q + 1);
                        deckId = ParseParam(queryStr, "deck");
                        fileName = ParseParam(queryStr, "file");
                    }
                    // The deck id goes through SanitizeDeckId. After unescaping, the file name is
                    // cut to its last path component, so "a/b/c.png" becomes "c.png". Only
                    // existing images and PDFs are served from that deck's folder.
                    string safeDeck = SanitizeDeckId(deckId);
                    if (!string.IsNullOrEmpty(safeDeck) && !string.IsNullOrEmpty(fileName))
                    {
                        try { fileName = Uri.UnescapeDataString(fileName); } catch { }
                        fileName = Path.GetFileName(fileName);
                        string targetPath = Path.Combine(Path.Combine(_presentationsDir, safeDeck), fileName);
                        string ext = (Path.GetExtension(targetPath) ?? "").ToLowerInvariant();
                        if (File.Exists(targetPath) && (IsImageFile(targetPath) || ext == ".pdf"))
                        {
                            // The Range header and the HEAD flag are passed on, so partial
                            // requests and header-only requests go through the same file sender.
                            string rangeHead = GetHeaderValue(lines, "Range");
                            SendStreamFileResponse(stream, targetPath, rangeHead, reqMethod == "HEAD");
                            return;
                        }
                    }
                    SendHttpResponse(stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("Presentation file not found"));
                    return;
                }

                if (reqUrl.StartsWith("/presentation_status"))
                {
                    string statusJson = BuildPresentationStatusJson();
                    SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(statusJson));
                    return;
                }

                if (reqUrl.StartsWith("/presentation_control"))
                {
                    string query = "";
                    int q = reqUrl.IndexOf('?');
                    if (q != -1) query = reqUrl.Substring(q + 1);

                    if (reqMethod == "POST")
                    {
                        int clen = GetContentLength(lines);
                        if (clen > 0)
                        {
                            byte[] body = ReadRemainingBody(stream, headerMs, headerEnd + 4, clen);
                            string bodyStr = Encoding.UTF8.GetString(body);
                            if (!string.IsNullOrEmpty(bodyStr)) query = string.IsNullOrEmpty(query) ? bodyStr : (query + "&" + bodyStr);
                        }
                    }

                    string op = ParseParam(query, "op") ?? "";
                    string deckId = ParseParam(query, "deck") ?? "";
                    int slide = -1;
                    // The slide number comes from "slide", or else from "count". Missing both
                    // gives -1, but a value that does not parse gives 0, because TryParse writes 0
                    // when it fails. The same applies to sec.
                    int.TryParse(ParseParam(query, "slide") ?? ParseParam(query, "count") ?? "-1", out slide);
                    int sec = -1;
                    int.TryParse(ParseParam(query, "sec") ?? "-1", out sec);
                    string valStr = ParseParam(query, "val");
                    bool? valBool = null;
                    // An absent val stays null. "1" or "true" gives true, and any other text gives
                    // false.
                    if (!string.IsNullOrEmpty(valStr)) valBool = (valStr == "1" || valStr.Equals("true", StringComparison.OrdinalIgnoreCase));
                    string loopStr = ParseParam(query, "loop");
                    bool? loopVal = null;
                    if (!string.IsNullOrEmpty(loopStr)) loopVal = (loopStr == "1" || loopStr.Equals("true", StringComparison.OrdinalIgnoreCase));

                    // Val is forwarded only in the slot belonging to the named op. In the last
                    // argument, || binds tighter than ?:, so either mainpc or start receives
                    // valBool and every other op receives null.
                    ApplyPresentationControl(op, deckId, slide, op.Equals("blackout", StringComparison.OrdinalIgnoreCase) ? valBool : null, op.Equals("autoplay", StringComparison.OrdinalIgnoreCase) ? valBool : null, sec, loopVal, op.Equals("mainpc", StringComparison.OrdinalIgnoreCase) || op.Equals("start", StringComparison.OrdinalIgnoreCase) ? valBool : null);

                    // The reply is the presentation status as it stands after the control was
                    // applied.
                    SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(BuildPresentationStatusJson()));
                    return;
                }

                // --- PROJECTOR & MAIN PC STAGE STANDBY MEDIA ENDPOINTS ---

                if ((reqMethod == "GET" || reqMethod == "HEAD") && reqUrl.StartsWith("/standby_media"))
                {
                    string fileName = null;
                    int q = reqUrl.IndexOf('?');
                    if (q != -1) fileName = ParseParam(reqUrl.Substring(q + 1), "file");

                    if (!string.IsNullOrEmpty(fileName))
                    {
                        try { fileName = Uri.UnescapeDataString(fileName); } catch { }
                        // The file name is unescaped and reduced to its last path component. Only
                        // existing files that pass IsStandbyMediaFile are streamed, with Range and
                        // HEAD handled as for presentation files.
                        fileName = Path.GetFileName(fileName);
                        string targetPath = Path.Combine(_standbyDir, fileName);
                        if (File.Exists(targetPath) && IsStandbyMediaFile(targetPath))
                        {
                            string rangeHead = GetHeaderValue(lines, "Range");
                            SendStreamFileResponse(stream, targetPath, rangeHead, reqMethod == "HEAD");
                            return;
                        }
                    }
                    SendHttpResponse(stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("Standby media not found"));
                    return;
                }

                if (reqUrl.StartsWith("/standby_config"))
                {
                    // Returns the standby configuration JSON without changing it.
                    string configResp = BuildStandbyConfigJson();
                    SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(configResp));
                    return;
                }

                if (reqUrl.StartsWith("/standby_set"))
                {
                    string query = "";
                    int q = reqUrl.IndexOf('?');
                    if (q != -1) query = reqUrl.Substring(q + 1);

                    if (reqMethod == "POST")
                    {
                        int clen = GetContentLength(lines);
                        if (clen > 0)
                        {
                            byte[] body = ReadRemainingBody(stream, headerMs, headerEnd + 4, clen);
                            string bodyStr = Encoding.UTF8.GetString(body);
                            if (!string.IsNullOrEmpty(bodyStr)) query = string.IsNullOrEmpty(query) ? bodyStr : (query + "&" + bodyStr);
                        }
                    }

                    DisplayStandbyConfig replyConfig;
                    lock (_standbyLock)
                    {
                        // Every change below happens under _standbyLock, so a concurrent upload or
                        // delete cannot interleave with it.
                        string modeStr = ParseParam(query, "mode");
                        string activeFile = ParseParam(query, "activeFile");
                        string fitStr = ParseParam(query, "fit");
                        string secsStr = ParseParam(query, "slideSeconds");
                        string ovTitle = ParseParam(query, "overlayTitle");
                        string ovSubtitle = ParseParam(query, "overlaySubtitle");
                        string showPcStr = ParseParam(query, "showOnMainPc");

                        // An active file that is missing or not standby media is ignored. When one
                        // is accepted without a mode, the mode follows the file: image for an
                        // image, video otherwise.
                        if (!string.IsNullOrEmpty(activeFile))
                        {
                            activeFile = Path.GetFileName(activeFile);
                            string path = Path.Combine(_standbyDir, activeFile);
                            if (File.Exists(path) && IsStandbyMediaFile(path))
                            {
                                _standbyConfig.ActiveFile = activeFile;
                                // If media file selected but mode is not provided, set mode to matching media type
                                if (string.IsNullOrEmpty(modeStr))
                                {
                                    _standbyConfig.Mode = IsImageFile(path) ? "image" : "video";
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(modeStr))
                        {
                            modeStr = modeStr.Trim().ToLowerInvariant();
                            // Unknown modes leave the current mode unchanged.
                            if (modeStr == "default" || modeStr == "black" || modeStr == "image" || modeStr == "video" || modeStr == "slideshow")
                            {
                                _standbyConfig.Mode = modeStr;
                                // If the active file does not match the chosen media type, grab the newest matching file
                                if ((modeStr == "image" || modeStr == "video") && Directory.Exists(_standbyDir))
                                {
                                    string currentPath = !string.IsNullOrEmpty(_standbyConfig.ActiveFile) ? Path.Combine(_standbyDir, _standbyConfig.ActiveFile) : "";
                                    bool matchesCurrent = !string.IsNullOrEmpty(currentPath) && File.Exists(currentPath) && (modeStr == "image" ? IsImageFile(currentPath) : IsVideoFile(currentPath));
                                    // When the active file does not fit the chosen image or video
                                    // mode, the newest matching file by last write time becomes
                                    // active. If there is none, the old file stays.
                                    if (!matchesCurrent)
                                    {
                                        var files = Directory.GetFiles(_standbyDir).OrderByDescending(f => File.GetLastWriteTime(f));
                                        string firstMatching = files.FirstOrDefault(f => modeStr == "image" ? IsImageFile(f) : IsVideoFile(f));
                                        if (!string.IsNullOrEmpty(firstMatching))
                                        {
                                            _standbyConfig.ActiveFile = Path.GetFileName(firstMatching);
                                        }
                                    }
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(fitStr))
                        {
                            fitStr = fitStr.Trim().ToLowerInvariant();
                            if (fitStr == "cover" || fitStr == "contain") _standbyConfig.Fit = fitStr;
                        }

                        if (!string.IsNullOrEmpty(secsStr) && int.TryParse(secsStr, out int secVal))
                        {
                            // Slide seconds are clamped to the range 3 to 60. For example, 90
                            // becomes 60 and 1 becomes 3.
                            _standbyConfig.SlideSeconds = Math.Max(3, Math.Min(60, secVal));
                        }

                        // A null overlay means the parameter was absent, while an empty value
                        // clears the text.
                        if (ovTitle != null) _standbyConfig.OverlayTitle = ovTitle.Trim();
                        if (ovSubtitle != null) _standbyConfig.OverlaySubtitle = ovSubtitle.Trim();
                        if (!string.IsNullOrEmpty(showPcStr))
                        {
                            _standbyConfig.ShowOnMainPc = showPcStr.Equals("true", StringComparison.OrdinalIgnoreCase) || showPcStr == "1";
                        }

                        // Every update is stamped with the current time in milliseconds and saved
                        // while the lock is held. The clone gives the event handler a snapshot it
                        // can use after the lock is released.
                        _standbyConfig.Version = NowUtcMs();
                        SaveStandbyConfigLocked();
                        replyConfig = _standbyConfig.Clone();
                    }

                    if (LogMessage != null) LogMessage("🎭 Stage / Projector Standby updated -> Mode: " + replyConfig.Mode + (string.IsNullOrEmpty(replyConfig.ActiveFile) ? "" : " (" + replyConfig.ActiveFile + ")"));
                    if (StandbyConfigChanged != null) StandbyConfigChanged(replyConfig);

                    SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(BuildStandbyConfigJson()));
                    return;
                }

                if (reqUrl.StartsWith("/standby_delete"))
                {
                    string fileName = null;
                    int q = reqUrl.IndexOf('?');
                    if (q != -1) fileName = ParseParam(reqUrl.Substring(q + 1), "file");
                    if (string.IsNullOrEmpty(fileName) && reqMethod == "POST")
                    {
                        int clen = GetContentLength(lines);
                        if (clen > 0)
                        {
                            byte[] body = ReadRemainingBody(stream, headerMs, headerEnd + 4, clen);
                            string bodyStr = Encoding.UTF8.GetString(body);
                            fileName = ParseParam(bodyStr, "file") ?? ParseJsonField(bodyStr, "file");
                        }
                    }

                    DisplayStandbyConfig replyConfig = null;
                    // Nothing changes without a file name. With one, the config is restamped and
                    // saved even when the file did not exist.
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        try { fileName = Uri.UnescapeDataString(fileName); } catch { }
                        fileName = Path.GetFileName(fileName);
                        string path = Path.Combine(_standbyDir, fileName);
                        bool deleteFailed = false;
                        if (File.Exists(path) && IsStandbyMediaFile(path))
                        {
                            try { File.Delete(path); } catch { deleteFailed = true; }
                            if (!deleteFailed && LogMessage != null) LogMessage("🗑️ Deleted standby backdrop media: " + fileName);
                        }

                        lock (_standbyLock)
                        {
                            // The active file is cleared only if the delete did not fail and the
                            // names match case-insensitively. An image or video mode then falls
                            // back to default, since it would have no file to show.
                            if (!deleteFailed && string.Equals(_standbyConfig.ActiveFile, fileName, StringComparison.OrdinalIgnoreCase))
                            {
                                _standbyConfig.ActiveFile = "";
                                if (_standbyConfig.Mode == "image" || _standbyConfig.Mode == "video") _standbyConfig.Mode = "default";
                            }
                            _standbyConfig.Version = NowUtcMs();
                            SaveStandbyConfigLocked();
                            replyConfig = _standbyConfig.Clone();
                        }
                        if (StandbyConfigChanged != null) StandbyConfigChanged(replyConfig);
                    }

                    SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(BuildStandbyConfigJson()));
                    return;
                }

                // SHARED MEDIA ARCHIVE REPLAY ENDPOINT
                if ((reqMethod == "GET" || reqMethod == "HEAD") && reqUrl.StartsWith("/media_stream"))
                {
                    string fileName = null;
                    // The source defaults to the shared upload folder. Only src=morning switches
                    // to the MorningSongs folder under the application directory.
                    string sourceType = "shared"; // default source = shared archive directory
                    int q = reqUrl.IndexOf('?');
                    if (q != -1)
                    {
                        string qStr = reqUrl.Substring(q + 1);
                        fileName = ParseParam(qStr, "file");
                        string src = ParseParam(qStr, "src");
                        if (!string.IsNullOrEmpty(src)) sourceType = src.ToLowerInvariant();
                    }

                    if (!string.IsNullOrEmpty(fileName))
                    {
                        try { fileName = Uri.UnescapeDataString(fileName); } catch { }
                        // Unescaping and cutting the name to its last component happen before the
                        // name is joined to the chosen folder.
                        fileName = Path.GetFileName(fileName);
                        string baseDir = sourceType == "morning" ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "MorningSongs") : _uploadDir;
                        string targetPath = Path.Combine(baseDir, fileName);
                        if (File.Exists(targetPath))
                        {
                            string rangeHead = GetHeaderValue(lines, "Range");
                            SendStreamFileResponse(stream, targetPath, rangeHead, reqMethod == "HEAD");
                            return;
                        }
                    }
                    SendHttpResponse(stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("Media not found"));
                    return;
                }

                // ---------------- YOUTUBE ----------------
                if (reqUrl.StartsWith("/youtube"))
                {
                    string ytUrl = null;
                    int q = reqUrl.IndexOf('?');
                    if (q != -1)
                    {
                        ytUrl = ParseParam(reqUrl.Substring(q + 1), "url");
                    }
                    if (string.IsNullOrEmpty(ytUrl) && reqMethod == "POST")
                    {
                        int clen = GetContentLength(lines);
                        byte[] body = ReadRemainingBody(stream, headerMs, headerEnd + 4, clen);
                        string bodyStr = Encoding.UTF8.GetString(body);
                        ytUrl = ParseParam(bodyStr, "url");
                        if (string.IsNullOrEmpty(ytUrl)) ytUrl = ParseJsonField(bodyStr, "url");
                    }
                    if (!string.IsNullOrEmpty(ytUrl))
                    {
                        try { ytUrl = Uri.UnescapeDataString(ytUrl); } catch { }
                        // browser=1 is found anywhere in the request URL. Routing switches to
                        // YouTube before either playback path runs.
                        bool openBrowser = reqUrl.Contains("browser=1");
                        _routingMode = RoutePlayYouTube;

                        string listId = ExtractYouTubePlaylistIdFromUrl(ytUrl);
                        string reqVidId = ExtractYouTubeIdFromUrl(ytUrl);

                        // A playlist is expanded into the queue only for in-app playback. Browser
                        // requests pass the link through unchanged.
                        if (!openBrowser && !string.IsNullOrEmpty(listId))
                        {
                            var playlistItems = FetchYouTubePlaylistItems(listId, 100);
                            if (playlistItems.Count > 0)
                            {
                                // Pre-check embeddability across the whole playlist so restricted entries are skipped in the queue.
                                CheckQueueEmbeddability(playlistItems, 30);
                                int restrictedCount = playlistItems.Count(x => x.EmbedRestricted);

                                // The start index is the requested video's position in the
                                // playlist, or 0 when it is not found.
                                int startIdx = 0;
                                if (!string.IsNullOrEmpty(reqVidId))
                                {
                                    int match = playlistItems.FindIndex(x => string.Equals(x.VideoId, reqVidId, StringComparison.OrdinalIgnoreCase));
                                    if (match >= 0) startIdx = match;
                                }
                                // Prefer starting on a playable (embeddable) video.
                                if (playlistItems[startIdx].EmbedRestricted)
                                {
                                    int forward = -1;
                                    for (int fi = startIdx; fi < playlistItems.Count; fi++) { if (!playlistItems[fi].EmbedRestricted) { forward = fi; break; } }
                                    if (forward < 0) forward = playlistItems.FindIndex(x => !x.EmbedRestricted);
                                    if (forward >= 0) startIdx = forward;
                                }
                                // If the chosen item is still restricted, no item in the playlist
                                // is playable.
                                bool allRestricted = playlistItems[startIdx].EmbedRestricted;

                                string firstUrl = playlistItems[startIdx].Url;
                                string firstLabel = playlistItems[startIdx].Label;

                                lock (_ytQueueLock)
                                {
                                    // Unlike the queue add operation, loading a playlist here
                                    // replaces the whole queue. The index is -1 when every item is
                                    // restricted.
                                    _ytQueue.Clear();
                                    foreach (var item in playlistItems) _ytQueue.Add(item);
                                    _ytQueueIndex = allRestricted ? -1 : startIdx;
                                }

                                if (LogMessage != null) LogMessage(string.Format("📺 YouTube Playlist loaded ({0} videos, {1} embed-restricted) -> {2}", playlistItems.Count, restrictedCount, allRestricted ? "All restricted (use 🌐 Browser button)" : ("Starting #" + (startIdx + 1) + ": " + firstLabel)));
                                // Playback starts only when something is playable, but the reply
                                // still reports the counts and the start index.
                                if (!allRestricted && YouTubeReceived != null) YouTubeReceived(firstUrl, false /* native playlist playback */);

                                string plResp = "{\"success\":true,\"isPlaylist\":true,\"importedCount\":" + playlistItems.Count + ",\"restrictedCount\":" + restrictedCount + ",\"allRestricted\":" + (allRestricted ? "true" : "false") + ",\"startIndex\":" + startIdx + ",\"url\":\"" + EscapeJson(firstUrl) + "\"}";
                                SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(plResp));
                            }
                            else
                            {
                                if (LogMessage != null) LogMessage("📺 YouTube Playlist (Native IFrame mode) received from phone: " + ytUrl);
                                // When no items can be fetched, the original playlist link is
                                // handed to the player as is, and the reply marks it with
                                // nativePlaylist.
                                if (YouTubeReceived != null) YouTubeReceived(ytUrl, false);
                                
                                string fallResp = "{\"success\":true,\"isPlaylist\":true,\"importedCount\":0,\"nativePlaylist\":true,\"url\":\"" + EscapeJson(ytUrl) + "\"}";
                                SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(fallResp));
                            }
                            return;
                        }

                        if (LogMessage != null) LogMessage("📺 YouTube link received from phone: " + ytUrl);
                        // A single video link, or any browser request, is passed on with the
                        // browser flag as requested.
                        if (YouTubeReceived != null) YouTubeReceived(ytUrl, openBrowser);
                        string ytResp = "{\"success\":true,\"url\":\"" + EscapeJson(ytUrl) + "\"}";
                        SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(ytResp));
                        return;
                    }
                    // A request with no URL in the query string or the body gets 400.
                    SendHttpResponse(stream, "400 Bad Request", "application/json", Encoding.UTF8.GetBytes("{\"success\":false,\"error\":\"Missing YouTube URL\"}"));
                    return;
                }

                // ---------------- SHARED ARCHIVE LIST & REPLAY ENDPOINTS ----------------
                if (reqUrl.StartsWith("/shared_media_list"))
                {
                    // Old shared media is cleaned up with the argument 24 before the list is
                    // built.
                    CleanupOldSharedMedia(24);

                    StringBuilder json = new StringBuilder();
                    json.Append("[");
                    if (Directory.Exists(_uploadDir))
                    {
                        // Files are listed newest first. Microphone announcement recordings and
                        // unsupported types are skipped.
                        var files = Directory.GetFiles(_uploadDir).OrderByDescending(f => File.GetLastWriteTime(f)).ToList();
                        bool first = true;
                        foreach (string f in files)
                        {
                            string fname = Path.GetFileName(f);
                            if (fname.IndexOf("mic_announcement", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                            if (!IsSupportedMediaFile(f)) continue;

                            long fsize = 0;
                            DateTime ft = DateTime.Now;
                            // If the file details cannot be read, the entry shows size 0 and the
                            // current time.
                            try { FileInfo fi = new FileInfo(f); fsize = fi.Length; ft = fi.LastWriteTime; } catch { }

                            string sizeStr = FormatFileSize(fsize);
                            string timeStr = FormatRelativeTime(ft);
                            bool isVideo = IsVideoFile(f);

                            if (!first) json.Append(",");
                            first = false;
                            // Only the name is escaped. The size and time texts go in exactly as
                            // their formatters return them.
                            json.AppendFormat("{{\"name\":\"{0}\",\"size\":\"{1}\",\"time\":\"{2}\",\"isVideo\":{3}}}",
                                EscapeJson(fname), sizeStr, timeStr, isVideo ? "true" : "false");
                        }
                    }
                    json.Append("]");
                    SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.ToString()));
                    return;
                }

                if (reqUrl.StartsWith("/play_shared_media"))
                {
                    string fileName = null;
                    int q = reqUrl.IndexOf('?');
                    if (q != -1)
                    {
                        fileName = ParseParam(reqUrl.Substring(q + 1), "file");
                    }
                    // If the query string gives no file, the whole URL is searched for the
                    // parameter, and for a POST the body is tried last.
                    if (string.IsNullOrEmpty(fileName)) fileName = ParseParam(reqUrl, "file");
                    if (string.IsNullOrEmpty(fileName) && reqMethod == "POST")
                    {
                        int clen = GetContentLength(lines);
                        if (clen > 0)
                        {
                            byte[] body = ReadRemainingBody(stream, headerMs, headerEnd + 4, clen);
                            string bodyStr = Encoding.UTF8.GetString(body);
                            fileName = ParseParam(bodyStr, "file") ?? ParseJsonField(bodyStr, "file");
                        }
                    }
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        try { fileName = Uri.UnescapeDataString(fileName); } catch { }
                        fileName = Path.GetFileName(fileName);
                        string targetPath = Path.Combine(_uploadDir, fileName);
                        if (File.Exists(targetPath))
                        {
                            bool isVid = IsVideoFile(targetPath);
                            if (LogMessage != null) LogMessage("▶ Replaying saved media from PC: " + fileName);
                            // The current media path and desktop routing are set before
                            // MediaReceived fires. The video flag comes from IsVideoFile.
                            _currentMediaPath = targetPath; _routingMode = RouteDefaultDesktop;
                            if (MediaReceived != null) MediaReceived(targetPath, isVid);
                            SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes("{\"success\":true}"));
                            return;
                        }
                    }
                    SendHttpResponse(stream, "404 Not Found", "application/json", Encoding.UTF8.GetBytes("{\"success\":false,\"error\":\"File not found\"}"));
                    return;
                }

                if (reqUrl.StartsWith("/delete_shared_media"))
                {
                    string fileName = null;
                    bool deleteFailed = false;
                    int q = reqUrl.IndexOf('?');
                    if (q != -1)
                    {
                        fileName = ParseParam(reqUrl.Substring(q + 1), "file");
                    }
                    if (string.IsNullOrEmpty(fileName)) fileName = ParseParam(reqUrl, "file");
                    if (string.IsNullOrEmpty(fileName) && reqMethod == "POST")
                    {
                        int clen = GetContentLength(lines);
                        if (clen > 0)
                        {
                            byte[] body = ReadRemainingBody(stream, headerMs, headerEnd + 4, clen);
                            string bodyStr = Encoding.UTF8.GetString(body);
                            fileName = ParseParam(bodyStr, "file") ?? ParseJsonField(bodyStr, "file");
                        }
                    }
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        try { fileName = Uri.UnescapeDataString(fileName); } catch { }
                        fileName = Path.GetFileName(fileName);
                        string targetPath = Path.Combine(_uploadDir, fileName);
                        if (File.Exists(targetPath))
                        {
                            // If the delete throws, the reply says the file is in use. A
                            // successful delete also forgets the file when it was the current
                            // media.
                            try { File.Delete(targetPath); } catch { deleteFailed = true; }
                            if (!deleteFailed && string.Equals(_currentMediaPath, targetPath, StringComparison.OrdinalIgnoreCase)) _currentMediaPath = null;
                            if (!deleteFailed && LogMessage != null) LogMessage("🗑️ Deleted saved media from PC: " + fileName);
                        }
                    }
                    // A missing file still gets success:true.
                    SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(deleteFailed ? "{\"success\":false,\"error\":\"File in use\"}" : "{\"success\":true}"));
                    return;
                }

                // ---------------- VOLUME ----------------
                if (reqUrl.StartsWith("/volume") || reqUrl.StartsWith("/set_volume"))
                {
                    string volumeStr = null;
                    int q = reqUrl.IndexOf('?');
                    if (q != -1)
                    {
                        // The volume is taken from vol, or else from level, in the query string.
                        // For a POST a form body and then a JSON vol field are tried.
                        volumeStr = ParseParam(reqUrl.Substring(q + 1), "vol") ?? ParseParam(reqUrl.Substring(q + 1), "level");
                    }
                    if (string.IsNullOrEmpty(volumeStr) && reqMethod == "POST")
                    {
                        int clen = GetContentLength(lines);
                        if (clen > 0)
                        {
                            byte[] body = ReadRemainingBody(stream, headerMs, headerEnd + 4, clen);
                            string bodyStr = Encoding.UTF8.GetString(body);
                            volumeStr = ParseParam(bodyStr, "vol") ?? ParseJsonField(bodyStr, "vol") ?? ParseParam(bodyStr, "level");
                        }
                    }

                    int reportedVol = 90;
                    if (!string.IsNullOrEmpty(volumeStr))
                    {
                        if (int.TryParse(volumeStr, out int valInt))
                        {
                            // Values are clamped to the range 0 to 100 before scaling to a
                            // fraction. For example, 150 becomes 100 and VolumeChanged receives
                            // 1.0. A non-numeric value changes nothing and reports 90.
                            valInt = Math.Max(0, Math.Min(100, valInt));
                            reportedVol = valInt;
                            double fVol = valInt / 100.0;
                            if (VolumeChanged != null) VolumeChanged(fVol);
                        }
                    }
                    else if (GetMasterVolume != null)
                    {
                        // With no value given, the reply reports the current master volume as a
                        // percentage, and 90 when no getter exists.
                        try { reportedVol = (int)Math.Round(GetMasterVolume() * 100.0); } catch { }
                    }

                    string volRes = "{\"success\":true,\"volume\":" + reportedVol + "}";
                    SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(volRes));
                    return;
                }

                if (reqMethod == "GET")
                {
                    // Serve application icons (logo.png / logo.ico)
                    if (reqUrl == "/logo.png" || reqUrl == "/logo.ico" || reqUrl == "/favicon.ico")
                    {
                        // The icon is looked up in order: the installer assets PNG, then logo.png,
                        // logo.ico and app.ico in the application folder. If none exists, the
                        // request falls through to the routes below and ends with 404.
                        string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer_assets", "logo.png");
                        if (!File.Exists(iconPath)) iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.png");
                        if (!File.Exists(iconPath)) iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.ico");
                        if (!File.Exists(iconPath)) iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
                        if (File.Exists(iconPath))
                        {
                            byte[] iconBytes = File.ReadAllBytes(iconPath);
                            // The content type follows the chosen file: PNG for .png, and the icon
                            // type for anything else.
                            string contentType = iconPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/x-icon";
                            SendHttpResponse(stream, "200 OK", contentType, iconBytes);
                            return;
                        }
                    }

                    if (reqUrl == "/" || reqUrl == "/index.html")
                    {
                        byte[] htmlContent = Encoding.UTF8.GetBytes(GetMobileHtml());
                        SendHttpResponse(stream, "200 OK", "text/html; charset=utf-8", htmlContent);
                    }
                    else if (reqUrl.StartsWith("/live_display"))
                    {
                        byte[] liveHtml = Encoding.UTF8.GetBytes(GetLiveDisplayHtml());
                        SendHttpResponse(stream, "200 OK", "text/html; charset=utf-8", liveHtml);
                    }
                    else if (reqUrl.StartsWith("/download_display_launcher"))
                    {
                        int qIdx = reqUrl.IndexOf('?');
                        string qS = qIdx != -1 ? reqUrl.Substring(qIdx + 1) : "";
                        int tx = 0, ty = 0, tw = 1920, th = 1080;
                        // A value that does not parse becomes 0, because TryParse writes 0 when it
                        // fails. A width under 640 becomes 1280 and a height under 480 becomes
                        // 720; for example, w=abc gives 0 and then 1280.
                        int.TryParse(ParseParam(qS, "x") ?? "0", out tx);
                        int.TryParse(ParseParam(qS, "y") ?? "0", out ty);
                        int.TryParse(ParseParam(qS, "w") ?? "1920", out tw);
                        int.TryParse(ParseParam(qS, "h") ?? "1080", out th);
                        if (tw < 640) tw = 1280; if (th < 480) th = 720;

                        // The launcher points at this server's live display over plain HTTP, at
                        // the currently advertised address and port.
                        string lanUrl = string.Format("http://{0}:{1}/live_display", GetCurrentIpAddress(), _port);
                        // The batch script tries two browser executables, each in two install
                        // folders, and starts the first one found full-screen in kiosk mode. It
                        // uses its own profile under TEMP and the requested window position and
                        // size. If neither browser is found, it opens the URL with the default
                        // handler.
                        string bat = "@echo off\r\n" +
                                     "title School Bell Synced Fullscreen Display\r\n" +
                                     "set \"URL=" + lanUrl + "\"\r\n" +
                                     "set \"PROF=%TEMP%\\SchoolBellTeacherDisplay\"\r\n" +
                                     "set \"EDGE=C:\\Program Files (x86)\\Microsoft\\Edge\\Application\\msedge.exe\"\r\n" +
                                     "if not exist \"%EDGE%\" set \"EDGE=C:\\Program Files\\Microsoft\\Edge\\Application\\msedge.exe\"\r\n" +
                                     "set \"CHROME=C:\\Program Files\\Google\\Chrome\\Application\\chrome.exe\"\r\n" +
                                     "if not exist \"%CHROME%\" set \"CHROME=C:\\Program Files (x86)\\Google\\Chrome\\Application\\chrome.exe\"\r\n" +
                                     "if exist \"%EDGE%\" (\r\n" +
                                     "  start \"\" \"%EDGE%\" --user-data-dir=\"%PROF%\" --window-position=" + tx + "," + ty + " --window-size=" + tw + "," + th + " --kiosk \"%URL%\" --edge-kiosk-type=fullscreen --start-fullscreen --autoplay-policy=no-user-gesture-required --no-first-run --no-default-browser-check\r\n" +
                                     "  exit /b 0\r\n" +
                                     ")\r\n" +
                                     "if exist \"%CHROME%\" (\r\n" +
                                     "  start \"\" \"%CHROME%\" --user-data-dir=\"%PROF%\" --window-position=" + tx + "," + ty + " --window-size=" + tw + "," + th + " --kiosk \"%URL%\" --start-fullscreen --autoplay-policy=no-user-gesture-required --no-first-run --no-default-browser-check\r\n" +
                                     "  exit /b 0\r\n" +
                                     ")\r\n" +
                                     "start \"\" \"%URL%\"\r\n";

                        byte[] batBytes = Encoding.ASCII.GetBytes(bat);
                        // The reply headers are written here directly instead of through
                        // SendHttpResponse, so the download gets an attachment file name.
                        string dlHdr = string.Format("HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=\"SchoolBell_Display2_Fullscreen.bat\"\r\nContent-Length: {0}\r\nConnection: close\r\nAccess-Control-Allow-Origin: *\r\n\r\n", batBytes.Length);
                        byte[] dlHdrBytes = Encoding.ASCII.GetBytes(dlHdr);
                        stream.Write(dlHdrBytes, 0, dlHdrBytes.Length);
                        stream.Write(batBytes, 0, batBytes.Length);
                        stream.Flush();
                    }
                    else if (reqUrl.StartsWith("/status"))
                    {
                        // Each value starts at a default and is replaced only when its getter
                        // exists and does not throw.
                        int curVol = 90;
                        if (GetMasterVolume != null)
                        {
                            try { curVol = (int)Math.Round(GetMasterVolume() * 100.0); } catch { }
                        }
                        string curMode = "StandardSchool";
                        if (GetActiveMode != null)
                        {
                            try { curMode = GetActiveMode() ?? "StandardSchool"; } catch { }
                        }
                        bool hActive = false;
                        if (GetHolidayActive != null)
                        {
                            try { hActive = GetHolidayActive(); } catch { }
                        }
                        bool eActive = false;
                        if (GetEmergencyActive != null)
                        {
                            try { eActive = GetEmergencyActive(); } catch { }
                        }
                        string auWarn = "";
                        if (GetAudioWarning != null)
                        {
                            try { auWarn = GetAudioWarning() ?? ""; } catch { }
                        }
                        bool auMute = false;
                        if (GetAudioMuted != null)
                        {
                            try { auMute = GetAudioMuted(); } catch { }
                        }
                        int shutdownRem = -1;
                        if (GetShutdownRemainingSeconds != null)
                        {
                            try { shutdownRem = GetShutdownRemainingSeconds(); } catch { }
                        }
                        // Audio counts as healthy exactly when there is no warning text.
                        bool audioIsHealthy = string.IsNullOrEmpty(auWarn);

                        bool localPcMicActive = false;
                        if (GetPcMicActive != null) { try { localPcMicActive = GetPcMicActive(); } catch { } }

                        bool bgIsDucked = false;
                        if (GetBgDucked != null) { try { bgIsDucked = GetBgDucked(); } catch { } }

                        string playbackJson = BuildPlaybackStateJson(GetCurrentPlaybackSyncState());

                        // The status JSON is built by string concatenation. Only the free-text
                        // values (host, mode, warning and repeat mode) are escaped.
                        string statusJson = "{\"status\":\"ok\",\"host\":\"" + EscapeJson(Environment.MachineName) + "\",\"volume\":" + curVol + ",\"mode\":\"" + EscapeJson(curMode) + "\"" +
                            ",\"httpsPort\":" + _httpsPort + ",\"httpsAvailable\":" + (IsHttpsAvailable ? "true" : "false") +
                            ",\"holiday\":" + (hActive ? "true" : "false") + ",\"emergency\":" + (eActive ? "true" : "false") +
                            ",\"audioHealthy\":" + (audioIsHealthy ? "true" : "false") + ",\"audioMuted\":" + (auMute ? "true" : "false") +
                            ",\"audioWarning\":\"" + EscapeJson(auWarn) + "\",\"shutdownSeconds\":" + shutdownRem +
                            ",\"repeatMode\":\"" + EscapeJson(_repeatMode ?? "once") + "\"" +
                            ",\"captions\":" + (_ytCaptionsEnabled ? "true" : "false") +
                            ",\"liveMicActive\":" + (_liveMicActive ? "true" : "false") +
                            ",\"pcMicActive\":" + (localPcMicActive ? "true" : "false") +
                            ",\"bgDucked\":" + (bgIsDucked ? "true" : "false") +
                            ",\"playback\":" + playbackJson + "}";
                        SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(statusJson));
                    }
                    else
                    {
                        SendHttpResponse(stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("Not Found"));
                    }
                }
                else if (reqMethod == "POST")
                {
                    if (reqUrl.StartsWith("/presentation_upload"))
                    {
                        string q = "";
                        int qIndex = reqUrl.IndexOf('?');
                        if (qIndex != -1) q = reqUrl.Substring(qIndex + 1);
                        // A missing or unusable deck id is replaced by "deck_", a local timestamp
                        // to the second, and four hex digits of a new GUID.
                        string reqDeckId = SanitizeDeckId(ParseParam(q, "deck"));
                        string reqName = ParseParam(q, "name") ?? "";
                        try { reqName = Uri.UnescapeDataString(reqName).Trim(); } catch { }
                        // Auto-start is on unless autostart=0 is given.
                        bool autoStart = (ParseParam(q, "autostart") ?? "1") != "0";

                        if (string.IsNullOrEmpty(reqDeckId))
                        {
                            reqDeckId = "deck_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 4);
                        }
                        string deckDir = Path.Combine(_presentationsDir, reqDeckId);
                        if (!Directory.Exists(deckDir)) Directory.CreateDirectory(deckDir);

                        string ct = GetHeaderValue(lines, "Content-Type");
                        int clen = GetContentLength(lines);
                        string uploadedFile = null;

                        // Only multipart uploads are read. Anything else leaves uploadedFile null
                        // and ends in the 400 reply below.
                        if (ct != null && ct.Contains("multipart/form-data"))
                        {
                            string boundary = GetBoundary(ct);
                            if (!string.IsNullOrEmpty(boundary))
                            {
                                uploadedFile = SaveMultipartFile(stream, headerMs, headerEnd + 4, clen, boundary, deckDir);
                            }
                        }

                        if (uploadedFile != null && File.Exists(uploadedFile))
                        {
                            string ext = (Path.GetExtension(uploadedFile) ?? "").ToLowerInvariant();
                            string baseNameNoExt = Path.GetFileNameWithoutExtension(uploadedFile);
                            string finalName = !string.IsNullOrEmpty(reqName) ? reqName : baseNameNoExt;

                            if (ext == ".pdf")
                            {
                                // A PDF deck keeps the PDF itself and reports its page count as
                                // the number of slides.
                                int slideCount = CountPdfPages(uploadedFile);
                                PresentationDeckInfo info = new PresentationDeckInfo
                                {
                                    Id = reqDeckId,
                                    Name = finalName,
                                    Kind = "pdf",
                                    SlideCount = slideCount,
                                    Slides = new List<string>(),
                                    PdfFile = Path.GetFileName(uploadedFile),
                                    CreatedUtcMs = NowUtcMs()
                                };
                                SaveDeckMetadata(info);
                                if (LogMessage != null) LogMessage(string.Format("📊 Uploaded PDF Presentation: \"{0}\" ({1} slides)", info.Name, info.SlideCount));
                                if (autoStart) ApplyPresentationControl("start", reqDeckId, 1, null, null, -1, null, null);

                                string okResp = "{\"ok\":true,\"deckId\":\"" + EscapeJson(reqDeckId) + "\",\"name\":\"" + EscapeJson(info.Name) + "\",\"kind\":\"pdf\",\"slideCount\":" + info.SlideCount + "}";
                                SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(okResp));
                                return;
                            }
                            else if (ext == ".pptx" || ext == ".ppt")
                            {
                                string pptKind, pdfFileName, errMsg;
                                List<string> slideFiles;
                                // The uploaded package is deleted whether or not conversion
                                // succeeds. A converted deck is either a PDF, whose pages are
                                // counted, or a list of slide files, and it always reports at
                                // least one slide.
                                bool ok = TryConvertPowerPointToDeck(uploadedFile, deckDir, out pptKind, out slideFiles, out pdfFileName, out errMsg);
                                try { File.Delete(uploadedFile); } catch { } // cleanup package

                                if (ok)
                                {
                                    int finalSlideCount = pptKind == "pdf" ? CountPdfPages(Path.Combine(deckDir, pdfFileName)) : slideFiles.Count;
                                    PresentationDeckInfo info = new PresentationDeckInfo
                                    {
                                        Id = reqDeckId,
                                        Name = finalName,
                                        Kind = pptKind,
                                        SlideCount = finalSlideCount > 0 ? finalSlideCount : 1,
                                        Slides = slideFiles,
                                        PdfFile = pdfFileName,
                                        CreatedUtcMs = NowUtcMs()
                                    };
                                    SaveDeckMetadata(info);
                                    if (LogMessage != null) LogMessage(string.Format("📊 Converted PowerPoint Presentation: \"{0}\" ({1} slides)", info.Name, info.SlideCount));
                                    if (autoStart) ApplyPresentationControl("start", reqDeckId, 1, null, null, -1, null, null);

                                    string okResp = "{\"ok\":true,\"deckId\":\"" + EscapeJson(reqDeckId) + "\",\"name\":\"" + EscapeJson(info.Name) + "\",\"kind\":\"" + EscapeJson(pptKind) + "\",\"slideCount\":" + info.SlideCount + "}";
                                    SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(okResp));
                                    return;
                                }
                                else
                                {
                                    // A failed conversion removes the whole deck folder and
                                    // replies with the converter's error message.
                                    try { Directory.Delete(deckDir, true); } catch { }
                                    string errResp = "{\"ok\":false,\"error\":\"" + EscapeJson(errMsg) + "\"}";
                                    SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(errResp));
                                    return;
                                }
                            }
                            else if (IsImageFile(uploadedFile))
                            {
                                // Plain local images or batch image upload
                                List<string> imgSlides = new List<string>(Directory.GetFiles(deckDir).Where(f => IsImageFile(f)).Select(f => Path.GetFileName(f)));
                                imgSlides.Sort(NaturalStringCompare);

                                var existing = LoadDeckInfo(reqDeckId);
                                PresentationDeckInfo info = new PresentationDeckInfo
                                {
                                    Id = reqDeckId,
                                    Name = !string.IsNullOrEmpty(reqName) ? reqName : (existing != null && !string.IsNullOrEmpty(existing.Name) && existing.Name != reqDeckId ? existing.Name : "Slides (" + DateTime.Now.ToString("MMM dd HH:mm") + ")"),
                                    Kind = "slides",
                                    SlideCount = imgSlides.Count,
                                    Slides = imgSlides,
                                    PdfFile = "",
                                    CreatedUtcMs = (existing != null && existing.CreatedUtcMs > 0) ? existing.CreatedUtcMs : NowUtcMs()
                                };
                                SaveDeckMetadata(info);
                                if (autoStart) ApplyPresentationControl("start", reqDeckId, 1, null, null, -1, null, null);

                                string okResp = "{\"ok\":true,\"deckId\":\"" + EscapeJson(reqDeckId) + "\",\"name\":\"" + EscapeJson(info.Name) + "\",\"kind\":\"slides\",\"slideCount\":" + info.SlideCount + "}";
                                SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(okResp));
                                return;
                            }
                            else
                            {
                                // Any other file type is deleted before the 400 reply.
                                try { File.Delete(uploadedFile); } catch { }
                            }
                        }

                        SendHttpResponse(stream, "400 Bad Request", "application/json; charset=utf-8", Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"Please upload a PDF (.pdf), PowerPoint (.pptx/.ppt), or Slide Images (JPG/PNG/WEBP).\"}"));
                        return;
                    }

                    if (reqUrl.StartsWith("/standby_upload"))
                    {
                        string ct = GetHeaderValue(lines, "Content-Type");
                        int clen = GetContentLength(lines);
                        string uploadFilename = null;

                        if (ct != null && ct.Contains("multipart/form-data"))
                        {
                            string boundary = GetBoundary(ct);
                            if (!string.IsNullOrEmpty(boundary))
                            {
                                // The file is saved straight into the standby folder, and only
                                // files that pass IsStandbyMediaFile are kept.
                                uploadFilename = SaveMultipartFile(stream, headerMs, headerEnd + 4, clen, boundary, _standbyDir);
                            }
                        }

                        if (uploadFilename != null && IsStandbyMediaFile(uploadFilename))
                        {
                            string fname = Path.GetFileName(uploadFilename);
                            bool isImg = IsImageFile(uploadFilename);

                            DisplayStandbyConfig replyConfig;
                            lock (_standbyLock)
                            {
                                _standbyConfig.ActiveFile = fname;
                                // A video always switches the mode to video. An image switches the
                                // mode to image unless a slideshow is running, in which case the
                                // slideshow carries on.
                                if (!isImg)
                                {
                                    _standbyConfig.Mode = "video";
                                }
                                else if (_standbyConfig.Mode != "slideshow")
                                {
                                    _standbyConfig.Mode = "image";
                                }
                                _standbyConfig.Version = NowUtcMs();
                                SaveStandbyConfigLocked();
                                replyConfig = _standbyConfig.Clone();
                            }

                            if (LogMessage != null) LogMessage("🎭 Uploaded Stage/Projector standby " + (isImg ? "image" : "loop video") + ": " + fname);
                            if (StandbyConfigChanged != null) StandbyConfigChanged(replyConfig);

                            SendHttpResponse(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(BuildStandbyConfigJson()));
                            return;
                        }
                        else
                        {
                            if (uploadFilename != null && File.Exists(uploadFilename))
                            {
                                // A rejected upload is deleted before the 400 reply.
                                try { File.Delete(uploadFilename); } catch { }
                            }
                            SendHttpResponse(stream, "400 Bad Request", "application/json", Encoding.UTF8.GetBytes("{\"success\":false,\"error\":\"Please upload an Image (JPG/PNG/WEBP) or Short Video (MP4/WEBM).\"}"));
                            return;
                        }
                    }

                    if (reqUrl.StartsWith("/upload") || reqUrl.StartsWith("/mic_broadcast"))
                    {
                        string ct = GetHeaderValue(lines, "Content-Type");
                        int clen = GetContentLength(lines);
                        bool isMicBroadcast = reqUrl.StartsWith("/mic_broadcast");
                        // A chime plays unless chime=0 appears anywhere in the URL.
                        bool hasChime = !reqUrl.Contains("chime=0");

                        string uploadFilename = null;

                        if (ct != null && ct.Contains("multipart/form-data"))
                        {
                            string boundary = GetBoundary(ct);
                            if (!string.IsNullOrEmpty(boundary))
                            {
                                // A multipart file whose saved name contains mic_announcement is
                                // treated as a microphone broadcast, even when it was posted to
                                // /upload.
                                uploadFilename = SaveMultipartFile(stream, headerMs, headerEnd + 4, clen, boundary, null);
                                // Auto-detect if uploaded file is a microphone recording
                                if (uploadFilename != null && Path.GetFileName(uploadFilename).IndexOf("mic_announcement", StringComparison.OrdinalIgnoreCase) != -1)
                                {
                                    isMicBroadcast = true;
                                }
                            }
                        }
                        else if (isMicBroadcast || (ct != null && (ct.Contains("audio/") || ct.Contains("video/"))))
                        {
                            // Raw binary POST content
                            string ext = ".wav";
                            if (ct != null) {
                                // The extension follows the content type, with wav tested first
                                // and .wav as the default. For example, "audio/mp4" gives .m4a and
                                // "audio/webm;codecs=opus" gives .webm.
                                if (ct.Contains("wav")) ext = ".wav";
                                else if (ct.Contains("mp4") || ct.Contains("m4a")) ext = ".m4a";
                                else if (ct.Contains("ogg")) ext = ".ogg";
                                else if (ct.Contains("webm")) ext = ".webm";
                            }
                            // Names carry a timestamp to the second, so two raw uploads in the
                            // same second get the same name.
                            string savedName = (isMicBroadcast ? "mic_announcement_" : "phone_media_") + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ext;
                            uploadFilename = Path.Combine(_uploadDir, savedName);
                            byte[] body = ReadRemainingBody(stream, headerMs, headerEnd + 4, clen);
                            File.WriteAllBytes(uploadFilename, body);
                        }

                        if (uploadFilename != null)
                        {
                            // Announcements go to their own event with the chime flag and never
                            // become the current media.
                            if (isMicBroadcast)
                            {
                                if (LogMessage != null) LogMessage("🎙️ Live PA Announcement received from phone: " + Path.GetFileName(uploadFilename) + (hasChime ? " (with Chime)" : " (Instant)"));
                                if (MicAnnouncementReceived != null) MicAnnouncementReceived(uploadFilename, hasChime);
                                string micResp = "{\"success\":true,\"isMic\":true,\"chime\":" + (hasChime ? "true" : "false") + ",\"filename\":\"" + Path.GetFileName(uploadFilename) + "\"}";
                                SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(micResp));
                                return;
                            }

                            bool isVid = IsVideoFile(uploadFilename);
                            if (LogMessage != null) LogMessage("Received media from phone: " + Path.GetFileName(uploadFilename));
                            // Any other upload becomes the current media, with desktop routing,
                            // before MediaReceived fires.
                            _currentMediaPath = uploadFilename; _routingMode = RouteDefaultDesktop;
                            if (MediaReceived != null) MediaReceived(uploadFilename, isVid);

                            string resp = "{\"success\":true,\"isVideo\":" + (isVid ? "true" : "false") + ",\"filename\":\"" + Path.GetFileName(uploadFilename) + "\"}";
                            SendHttpResponse(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(resp));
                        }
                        else
                        {
                            // No saved file, for example from a non-multipart and non-media
                            // content type, gets 400.
                            SendHttpResponse(stream, "400 Bad Request", "application/json", Encoding.UTF8.GetBytes("{\"success\":false,\"error\":\"Invalid upload\"}"));
                        }
                    }
                    else
                    {
                        // Any other POST path gets 404.
                        SendHttpResponse(stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("Not Found"));
                    }
                }
            }
            catch { }
        }
    }
}
