/*
 * Looks up YouTube titles, embeddability and playlist contents over HTTP with short timeouts, and
 * keeps the shared video queue and the YouTube playback state that the phone and display pages
 * read. A playlist import runs FetchYouTubePlaylistItems and then CheckQueueEmbeddability, which
 * marks videos that refuse embedding. When a video ends, or next/prev is pressed, the code picks
 * the next playable queue index. SetYouTubePlaybackStarted records the new state, and
 * GetCurrentPlaybackSyncState and BuildPlaybackStateJson serve it back. The queue and its index
 * are guarded by _ytQueueLock and the sync state by _ytSyncLock. These methods take the two locks
 * one after the other rather than nested.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SchoolBellSystem.Tests")]

namespace SchoolBellSystem
{
    public partial class MobilePortalServer
    {
        /// <summary>Where the title, embed and playlist look-ups go (tests point it at a loopback server).</summary>
        internal static string YouTubeBaseUrl = "https://www.youtube.com";

        /// <summary>
        /// Written together by SetYouTubeTransient without a lock; volatile keeps each field's
        /// reads current across threads.
        /// </summary>
        private volatile bool _ytTransientActive = false;
        private volatile string _ytTransientVideoId = "";

        // =========================================================================
        // YOUTUBE LOOK-UPS (short timeouts, fail soft)
        // =========================================================================

        /// <summary>GET with a short timeout; the body, or null with the HTTP status (0 = no answer).</summary>
        private static string DownloadYouTubeText(string url, string referer, out int statusCode)
        {
            // Stays 0 when no response arrives at all, such as a timeout, a name lookup failure or
            // a non-web exception.
            statusCode = 0;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                // Timeout covers getting the response and ReadWriteTimeout covers reading the
                // body, so a stalled look-up gives up after about 4 seconds.
                req.Timeout = 4000;
                req.ReadWriteTimeout = 4000;
                req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64)";
                if (!string.IsNullOrEmpty(referer)) req.Referer = referer;
                // GetResponse throws a WebException for 4xx and 5xx answers, so a 401 is handled
                // in the catch below, not here.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    statusCode = (int)resp.StatusCode;
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // For HTTP error answers the exception carries the response: its status is kept
                // and it is closed to free the connection. Other failures have no response and
                // leave the status at 0.
                HttpWebResponse errResp = ex.Response as HttpWebResponse;
                if (errResp != null)
                {
                    statusCode = (int)errResp.StatusCode;
                    errResp.Close();
                }
            }
            catch { }
            return null;
        }

        private static string GetYouTubeOEmbedUrl(string videoId)
        {
            // Only the host asked varies with YouTubeBaseUrl; the watch URL inside stays on
            // youtube.com and is escaped as a query value, e.g. id "abc" gives
            // /oembed?url=https%3A%2F%2Fwww.youtube.com%2Fwatch%3Fv%3Dabc&format=json.
            return YouTubeBaseUrl + "/oembed?url=" + Uri.EscapeDataString("https://www.youtube.com/watch?v=" + videoId) + "&format=json";
        }

        /// <summary>Video title from the oEmbed endpoint, or null.</summary>
        private static string FetchYouTubeTitle(string videoId)
        {
            if (string.IsNullOrEmpty(videoId)) return null;
            int status;
            string json = DownloadYouTubeText(GetYouTubeOEmbedUrl(videoId), null, out status);
            // A failed download passes null here.
            string title = ExtractJsonStringFieldEscaped(json, "title");
            // An empty title is folded into null so callers test one case.
            return string.IsNullOrEmpty(title) ? null : title;
        }

        /// <summary>
        /// False only when YouTube answers 401 (embedding disabled); errors count as embeddable, a
        /// real refusal comes back later through /youtube_ended?restricted=1.
        /// </summary>
        private static bool CheckYouTubeVideoEmbeddable(string videoId, int port)
        {
            int status;
            // The referer names this server's player page on the given port; the body is discarded
            // and only the status is used.
            DownloadYouTubeText(GetYouTubeOEmbedUrl(videoId), "http://127.0.0.1:" + port + "/youtube_player", out status);
            // Every other status counts as embeddable, including 0 for no answer.
            return status != 401;
        }

        /// <summary>
        /// Videos of a playlist from its feed (the first &lt;title&gt; is the playlist's own). Never
        /// null: empty on any failure.
        /// </summary>
        private static List<YouTubeQueueItem> FetchYouTubePlaylistItems(string listId, int maxItems)
        {
            List<YouTubeQueueItem> items = new List<YouTubeQueueItem>();
            try
            {
                if (string.IsNullOrEmpty(listId)) return items;
                int status;
                string xml = DownloadYouTubeText(YouTubeBaseUrl + "/feeds/videos.xml?playlist_id=" + Uri.EscapeDataString(listId), null, out status);
                // A failed or empty download returns the empty list.
                if (string.IsNullOrEmpty(xml)) return items;

                int pos = 0;
                // A maxItems of zero or less returns an empty list.
                while (items.Count < maxItems)
                {
                    // Searching from each "<entry" skips the feed header, so the playlist's own
                    // title never becomes a video label.
                    int entryStart = xml.IndexOf("<entry", pos, StringComparison.Ordinal);
                    if (entryStart < 0) break;
                    int entryEnd = xml.IndexOf("</entry>", entryStart, StringComparison.Ordinal);
                    // An entry with no closing tag runs to the end of the text.
                    if (entryEnd < 0) entryEnd = xml.Length;
                    string entry = xml.Substring(entryStart, entryEnd - entryStart);
                    // The next search starts at this entry's end.
                    pos = entryEnd;

                    string id = DecodeXmlEntities(GetXmlTagText(entry, "yt:videoId"));
                    // Entries with no id, and ids already taken, are skipped and don't count
                    // toward maxItems.
                    if (string.IsNullOrEmpty(id) || items.Exists(x => x.VideoId == id)) continue;
                    string title = DecodeXmlEntities(GetXmlTagText(entry, "title"));
                    // EmbedRestricted starts false until CheckQueueEmbeddability looks at the
                    // item; a missing title becomes "YouTube (id)".
                    items.Add(new YouTubeQueueItem { VideoId = id, Url = "https://youtu.be/" + id, Label = !string.IsNullOrEmpty(title) ? title : ("YouTube (" + id + ")"), EmbedRestricted = false });
                }
            }
            catch { }
            return items;
        }

        private static string GetXmlTagText(string xml, string tag)
        {
            // Only the bare tag matches, so a tag written with attributes is not found. A missing
            // opening or closing tag gives null.
            int start = xml.IndexOf("<" + tag + ">", StringComparison.Ordinal);
            if (start < 0) return null;
            // Skips "<", the name and ">"; for "title" (5 characters) the start moves on by 7.
            start += tag.Length + 2;
            int end = xml.IndexOf("</" + tag + ">", start, StringComparison.Ordinal);
            return end < 0 ? null : xml.Substring(start, end - start);
        }

        /// <summary>
        /// Checks the first maxSync items before returning; the rest are checked on a background
        /// thread and updated under _ytQueueLock (the phone re-reads the queue a little later).
        /// </summary>
        private void CheckQueueEmbeddability(List<YouTubeQueueItem> items, int maxSync)
        {
            // Captured once, so the background checks use the same port as the synchronous ones.
            int port = _port;
            // Clamped to the range 0 to count. With maxSync 5 and 3 items, all 3 are checked here
            // and the method returns below.
            int syncCount = Math.Min(Math.Max(0, maxSync), items.Count);
            for (int i = 0; i < syncCount; i++)
            {
                items[i].EmbedRestricted = !CheckYouTubeVideoEmbeddable(items[i].VideoId, port);
            }
            if (items.Count <= syncCount) return;

            // GetRange copies only the list. The background thread updates the same item objects
            // the caller holds, so the flags show up in the queue later.
            List<YouTubeQueueItem> rest = items.GetRange(syncCount, items.Count - syncCount);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                foreach (YouTubeQueueItem item in rest)
                {
                    bool restricted = !CheckYouTubeVideoEmbeddable(item.VideoId, port);
                    // Only the write is locked. The network check, up to about 4 s per item, runs
                    // outside the lock so the queue is not blocked.
                    lock (_ytQueueLock) { item.EmbedRestricted = restricted; }
                }
            });
        }

        // =========================================================================
        // QUEUE AND PLAYBACK STATE
        // =========================================================================

        private string BuildYouTubeQueueJson(int addedCount, bool isPlaylistImport, string message, int restrictedCount)
        {
            StringBuilder sb = new StringBuilder();
            // Items, the active index and the repeat mode are read under one lock, so the JSON is
            // a consistent snapshot.
            lock (_ytQueueLock)
            {
                sb.Append("{\"items\":[");
                for (int i = 0; i < _ytQueue.Count; i++)
                {
                    YouTubeQueueItem item = _ytQueue[i];
                    if (i > 0) sb.Append(",");
                    sb.Append("{\"id\":\"").Append(EscapeJson(item.VideoId)).Append("\",");
                    sb.Append("\"label\":\"").Append(EscapeJson(item.Label)).Append("\",");
                    sb.Append("\"restricted\":").Append(item.EmbedRestricted ? "true" : "false").Append(",");
                    // An index of -1 or past the end marks no item active.
                    sb.Append("\"active\":").Append(i == _ytQueueIndex ? "true" : "false").Append("}");
                }
                sb.Append("],\"repeatMode\":\"").Append(EscapeJson(_repeatMode ?? "once")).Append("\",");
                sb.Append("\"isPlaylist\":").Append(isPlaylistImport ? "true" : "false").Append(",");
                sb.Append("\"addedCount\":").Append(addedCount).Append(",");
                sb.Append("\"restrictedCount\":").Append(restrictedCount);
                // The error key appears only when a message is given.
                if (!string.IsNullOrEmpty(message)) sb.Append(",\"error\":\"").Append(EscapeJson(message)).Append("\"");
                sb.Append("}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// The "playback" object of /playback_state and /status; the versions are numbers so the
        /// display page can tell when to reload standby or slides.
        /// </summary>
        private string BuildPlaybackStateJson(PlaybackSyncState st)
        {
            CultureInfo ic = CultureInfo.InvariantCulture;
            // A null state or an empty MediaType reports "none".
            string mediaType = st != null && !string.IsNullOrEmpty(st.MediaType) ? st.MediaType : "none";
            string streamUrl = "";
            // st is non-null here, because mediaType is "video" only when it came from st.
            if (mediaType == "video" && !string.IsNullOrEmpty(st.MediaId))
            {
                // Only the file name is sent, with folders stripped and the name escaped; e.g. a
                // file "a b.mp4" gives /media_stream?file=a%20b.mp4.
                streamUrl = "/media_stream?file=" + Uri.EscapeDataString(Path.GetFileName(st.MediaId));
                if (string.Equals(st.StreamSource, "morning", StringComparison.OrdinalIgnoreCase)) streamUrl += "&src=morning";
            }
            long standbyVersion, presentationVersion;
            // Each version is read under its own lock, one after the other.
            lock (_standbyLock) { standbyVersion = _standbyConfig.Version; }
            lock (_presLock) { presentationVersion = _presState.Version; }

            StringBuilder sb = new StringBuilder();
            sb.Append("{\"mediaType\":\"").Append(EscapeJson(mediaType)).Append("\",");
            sb.Append("\"mediaId\":\"").Append(EscapeJson(st != null ? st.MediaId : "")).Append("\",");
            sb.Append("\"title\":\"").Append(EscapeJson(st != null ? st.Title : "")).Append("\",");
            sb.Append("\"isPlaying\":").Append(st != null && st.IsPlaying ? "true" : "false").Append(",");
            // Invariant culture with up to three decimals, e.g. 12.34567 gives "12.346" and 5.0
            // gives "5".
            sb.Append("\"position\":").Append((st != null ? st.PositionSeconds : 0d).ToString("0.###", ic)).Append(",");
            sb.Append("\"duration\":").Append((st != null ? st.DurationSeconds : 0d).ToString("0.###", ic)).Append(",");
            sb.Append("\"updatedAt\":").Append(st != null ? st.UpdatedAtMs : 0L).Append(",");
            // serverNow lets the client measure the time since updatedAt against the server's
            // clock rather than its own.
            sb.Append("\"serverNow\":").Append(NowUtcMs()).Append(",");
            sb.Append("\"streamUrl\":\"").Append(EscapeJson(streamUrl)).Append("\",");
            sb.Append("\"captions\":").Append(_ytCaptionsEnabled ? "true" : "false").Append(",");
            sb.Append("\"standbyVersion\":").Append(standbyVersion).Append(",");
            sb.Append("\"presentationVersion\":").Append(presentationVersion).Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// The local video player's state when it plays something, else the YouTube state while
        /// YouTube is active, else "none".
        /// </summary>
        public PlaybackSyncState GetCurrentPlaybackSyncState()
        {
            // The local player wins. Exceptions from its delegate are swallowed and fall through
            // to the YouTube check.
            if (GetActiveVideoSyncState != null)
            {
                try
                {
                    PlaybackSyncState video = GetActiveVideoSyncState();
                    // The local state counts only with a type other than empty or "none" and a
                    // non-empty id.
                    if (video != null && !string.IsNullOrEmpty(video.MediaType) && video.MediaType != "none" && !string.IsNullOrEmpty(video.MediaId)) return video;
                }
                catch { }
            }
            // IsYouTubeStateActive takes and releases _ytSyncLock itself before it is taken again
            // here.
            if (IsYouTubeStateActive())
            {
                lock (_ytSyncLock)
                {
                    // A copy, since /seek edits the live state in place.
                    return new PlaybackSyncState
                    {
                        MediaType = _ytSyncState.MediaType,
                        MediaId = _ytSyncState.MediaId,
                        Title = _ytSyncState.Title,
                        StreamSource = _ytSyncState.StreamSource,
                        IsPlaying = _ytSyncState.IsPlaying,
                        PositionSeconds = _ytSyncState.PositionSeconds,
                        DurationSeconds = _ytSyncState.DurationSeconds,
                        UpdatedAtMs = _ytSyncState.UpdatedAtMs
                    };
                }
            }
            return new PlaybackSyncState { MediaType = "none" };
        }

        private string GetCurrentYouTubeVideoId()
        {
            lock (_ytSyncLock)
            {
                // Null unless the state is YouTube, which makes the queue-stepping methods return
                // "".
                return _ytSyncState != null && _ytSyncState.MediaType == "youtube" ? _ytSyncState.MediaId : null;
            }
        }

        /// <summary>
        /// Caller must hold _ytQueueLock. The current index when it holds the id, else the first
        /// item with it; -1 when the id is not queued.
        /// </summary>
        private int FindYouTubeQueuePositionLocked(string videoId)
        {
            if (string.IsNullOrEmpty(videoId)) return -1;
            // The id is compared ignoring case. If an id is queued more than once, the playing
            // copy is kept rather than jumping to the first one.
            if (_ytQueueIndex >= 0 && _ytQueueIndex < _ytQueue.Count && string.Equals(_ytQueue[_ytQueueIndex].VideoId, videoId, StringComparison.OrdinalIgnoreCase))
                return _ytQueueIndex;
            return _ytQueue.FindIndex(x => string.Equals(x.VideoId, videoId, StringComparison.OrdinalIgnoreCase));
        }

        private void MarkYouTubeVideoRestricted(string videoId)
        {
            lock (_ytQueueLock)
            {
                foreach (YouTubeQueueItem item in _ytQueue)
                {
                    if (string.Equals(item.VideoId, videoId, StringComparison.OrdinalIgnoreCase)) item.EmbedRestricted = true;
                }
            }
        }

        /// <summary>
        /// The video to play after the current one ends, or "" to stop. loop_one repeats it; a
        /// restricted video or loop_all takes the next playable item with wrap-around; once takes
        /// the next playable item without it.
        /// </summary>
        private string GetNextYouTubeVideoOnEnded(bool isRestricted)
        {
            string currentId = GetCurrentYouTubeVideoId();
            if (string.IsNullOrEmpty(currentId)) return "";
            string mode = _repeatMode ?? "once";
            // A restricted video ends loop_one, since repeating it would fail again.
            if (!isRestricted && mode == "loop_one") return currentId;

            lock (_ytQueueLock)
            {
                int pos = FindYouTubeQueuePositionLocked(currentId);
                if (pos < 0) return "";
                int count = _ytQueue.Count;
                // Example with 4 items, playing at 2: once gives lastStep 1 and checks index 3
                // only. Wrapping gives lastStep 4 and checks 3, 0, 1 and then 2 itself, so a lone
                // playable item under loop_all repeats.
                bool wrap = isRestricted || mode == "loop_all";
                int lastStep = wrap ? count : count - 1 - pos;
                for (int step = 1; step <= lastStep; step++)
                {
                    int idx = (pos + step) % count;
                    if (_ytQueue[idx].EmbedRestricted) continue;
                    // Moving the index here is a side effect the caller relies on, so the queue
                    // shows the new active item.
                    _ytQueueIndex = idx;
                    return _ytQueue[idx].VideoId;
                }
            }
            return "";
        }

        /// <summary>
        /// Steps the queue from the playing video, skipping restricted ones and never wrapping.
        /// Returns the video id, or "" when the playing video is not queued or nothing is left.
        /// </summary>
        public string AdvanceYouTubeQueue(int delta)
        {
            string currentId = GetCurrentYouTubeVideoId();
            // Only the sign of delta matters, and 0 counts as forward.
            int step = delta < 0 ? -1 : 1;
            lock (_ytQueueLock)
            {
                int pos = FindYouTubeQueuePositionLocked(currentId);
                // A null current id, or one not queued, ends here with "".
                if (pos < 0) return "";
                // The loop stops at either end of the queue without wrapping.
                for (int i = pos + step; i >= 0 && i < _ytQueue.Count; i += step)
                {
                    if (_ytQueue[i].EmbedRestricted) continue;
                    _ytQueueIndex = i;
                    return _ytQueue[i].VideoId;
                }
            }
            return "";
        }

        /// <summary>
        /// Fresh heartbeat, a start within the last 15 s (the browser needs a few seconds to come
        /// up) or a live player process.
        /// </summary>
        public bool IsYouTubeStateActive()
        {
            lock (_ytSyncLock)
            {
                if (_ytSyncState == null || _ytSyncState.MediaType != "youtube") return false;
                long now = NowUtcMs();
                // A heartbeat within the last 5 s keeps the state active.
                if (_ytLastHeartbeatMs > 0 && now - _ytLastHeartbeatMs <= 5000) return true;
                // Within 15 s of a start, the state counts as active even before any heartbeat.
                if (_ytStartedAtMs > 0 && now - _ytStartedAtMs <= 15000) return true;
            }
            // The process check runs outside the lock, and any exception from it counts as
            // inactive.
            try { return IsYouTubeProcessAlive != null && IsYouTubeProcessAlive(); } catch { return false; }
        }

        /// <summary>True when the player page reported within the last 5 seconds.</summary>
        public bool IsYouTubeHeartbeatFresh()
        {
            lock (_ytSyncLock)
            {
                return _ytLastHeartbeatMs > 0 && NowUtcMs() - _ytLastHeartbeatMs <= 5000;
            }
        }

        public void SetYouTubePlaybackStarted(string videoId)
        {
            string label = null;
            lock (_ytQueueLock)
            {
                // If the id is not queued, the index stays put and the title falls back to the id.
                int idx = FindYouTubeQueuePositionLocked(videoId);
                if (idx >= 0)
                {
                    _ytQueueIndex = idx;
                    label = _ytQueue[idx].Label;
                }
            }
            lock (_ytSyncLock)
            {
                long now = NowUtcMs();
                // A new object replaces the state rather than editing it, so copies already handed
                // out stay unchanged. The 15 s start window covers the time before the first
                // heartbeat.
                _ytSyncState = new PlaybackSyncState
                {
                    MediaType = "youtube",
                    MediaId = videoId,
                    Title = !string.IsNullOrEmpty(label) ? label : ("YouTube Broadcast (" + videoId + ")"),
                    StreamSource = "youtube",
                    IsPlaying = true,
                    PositionSeconds = 0,
                    DurationSeconds = 0,
                    UpdatedAtMs = now
                };
                _ytStartedAtMs = now;
                // A fresh start drops any hold left by an earlier seek.
                _ytSeekHoldUntilMs = 0;
            }
            // Routing is switched only after both locks are released.
            _routingMode = RoutePlayYouTube;
        }

        /// <summary>YouTube stopped: the sync state goes to "none"; the queue stays.</summary>
        public void ClearYouTubePlaybackState()
        {
            lock (_ytSyncLock)
            {
                // MediaType "none" makes IsYouTubeStateActive return false at once, whatever the
                // process check would say.
                _ytSyncState = new PlaybackSyncState { MediaType = "none" };
                _ytLastHeartbeatMs = 0;
                _ytStartedAtMs = 0;
                _ytSeekHoldUntilMs = 0;
            }
            // A command not yet picked up is dropped along with the state.
            _pendingYouTubeCommand = null;
        }

        /// <summary>Marks a one-off (non-queue) YouTube session; (false, "") clears it.</summary>
        public void SetYouTubeTransient(bool active, string videoId)
        {
            _ytTransientActive = active;
            // A null id is stored as "", and deactivating always clears the id.
            _ytTransientVideoId = active ? (videoId ?? "") : "";
        }

        /// <summary>
        /// Remote buttons for the PC's YouTube player: next/prev step the queue (or the player's own
        /// playlist), seek moves by arg seconds from the current position, anything else is passed on.
        /// </summary>
        public void RequestExternalBrowserCommand(string cmd, double arg = 0)
        {
            // The trimmed, lower-cased copy is used only for matching; the final branch passes the
            // command as given.
            string c = (cmd ?? "").Trim().ToLowerInvariant();
            if (c == "next" || c == "prev")
            {
                string id = AdvanceYouTubeQueue(c == "next" ? 1 : -1);
                // When the queue has no step in that direction, the player is told to use its own
                // playlist navigation.
                QueueYouTubeCommand(!string.IsNullOrEmpty(id) ? "load:" + id : (c == "next" ? "next_playlist" : "prev_playlist"));
            }
            else if (c == "seek")
            {
                lock (_ytSyncLock)
                {
                    long now = NowUtcMs();
                    // While playing, the position is projected forward by the time since the last
                    // update. Example: 30 s, updated 4 s ago, arg 10 gives 44; with a 40 s
                    // duration it is clamped to 39.5.
                    double pos = _ytSyncState.PositionSeconds + (_ytSyncState.IsPlaying ? Math.Max(0d, (now - _ytSyncState.UpdatedAtMs) / 1000.0) : 0d) + arg;
                    if (_ytSyncState.DurationSeconds > 0) pos = Math.Min(pos, _ytSyncState.DurationSeconds - 0.5);
                    pos = Math.Max(0d, pos);
                    // Only a YouTube state records the new position, but the seek command is sent
                    // either way.
                    if (_ytSyncState.MediaType == "youtube")
                    {
                        _ytSyncState.PositionSeconds = pos;
                        _ytSyncState.UpdatedAtMs = now;
                        // The hold runs 2200 ms past the seek; a playback start or clear resets it
                        // to 0.
                        _ytSeekHoldUntilMs = now + 2200L;
                    }
                    // Invariant culture with up to two decimals, e.g. 39.5 gives "seek:39.5".
                    QueueYouTubeCommand("seek:" + pos.ToString("0.##", CultureInfo.InvariantCulture));
                }
            }
            else
            {
                // Any other command goes on unchanged, not lower-cased or trimmed.
                QueueYouTubeCommand(cmd);
            }
        }
    }
}
