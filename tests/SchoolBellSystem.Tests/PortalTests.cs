/*
 * Exercises the portal server end to end over real sockets: each test opens a PortalHost, wires
 * events or delegate properties on its Server, sends HTTP, WebSocket or TLS traffic, and checks
 * both the reply and the side effects on disk or in raised events. Files land in subfolders of
 * PortalFixture.AudioDir (SharedMedia, DisplayStandby, Presentations), so tests that create files
 * remove them in finally blocks to keep later tests from seeing them. The "Portal" collection
 * makes xUnit run these tests one at a time, since they share that directory. The private helpers
 * at the end read raw response heads, write masked WebSocket frames and poll for conditions
 * reached on another thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace SchoolBellSystem.Tests
{
    [Collection("Portal")]
    public class PortalTests
    {
        /// <summary>
        /// Folder where uploaded shared media is stored; the upload test checks the saved file's
        /// directory against it, and the range test writes its sample file here directly.
        /// </summary>
        private static readonly string SharedDir = Path.Combine(PortalFixture.AudioDir, "SharedMedia");

        [Fact]
        public void Upload_RaisesMediaReceived_AndTheFileIsListedPlayedAndDeleted()
        {
            using (var host = new PortalHost())
            {
                // Records each MediaReceived call as (path, isVideo); the count goes from 1 after
                // the upload to 2 after play_shared_media, which shows that replaying raises the
                // same event with the same path.
                var received = new List<Tuple<string, bool>>();
                host.Server.MediaReceived += (path, isVideo) => received.Add(Tuple.Create(path, isVideo));

                HttpReply up = host.Upload("/upload", "clip.mp4", new byte[] { 1, 2, 3, 4, 5 });
                Assert.Equal(200, up.Status);
                Assert.Single(received);
                string saved = received[0].Item1;
                string name = Path.GetFileName(saved);
                // The .mp4 upload is reported with the video flag set.
                Assert.True(received[0].Item2);
                // Only the suffix is checked because the stored name carries a prefix in front of
                // the original file name.
                Assert.EndsWith("_clip.mp4", name);
                Assert.Equal(SharedDir, Path.GetDirectoryName(saved));
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(saved));
                // The upload also makes the file current, which the delete step later clears.
                Assert.Equal(saved, host.Server.CurrentMediaPath);

                Assert.Contains("\"name\":\"" + name + "\"", host.Get("/shared_media_list").Text);

                Assert.Equal(200, host.Get("/play_shared_media?file=" + Uri.EscapeDataString(name)).Status);
                Assert.Equal(2, received.Count);
                Assert.Equal(saved, received[1].Item1);

                // Deleting the current file empties CurrentMediaPath, drops it from the list and
                // makes a replay answer 404.
                host.Get("/delete_shared_media?file=" + Uri.EscapeDataString(name));
                Assert.False(File.Exists(saved));
                Assert.True(string.IsNullOrEmpty(host.Server.CurrentMediaPath));
                Assert.DoesNotContain(name, host.Get("/shared_media_list").Text);
                Assert.Equal(404, host.Get("/play_shared_media?file=" + Uri.EscapeDataString(name)).Status);
            }
        }

        [Fact]
        public void MicRecording_RaisesMicAnnouncement_AndIsNotListedAsSharedMedia()
        {
            using (var host = new PortalHost())
            {
                string micPath = null;
                bool chime = false, media = false;
                host.Server.MicAnnouncementReceived += (path, withChime) => { micPath = path; chime = withChime; };
                host.Server.MediaReceived += (path, isVideo) => media = true;

                // A file named in the mic_announcement form is raised through
                // MicAnnouncementReceived with the chime flag set, and MediaReceived stays silent.
                host.Upload("/upload", "mic_announcement_1.webm", new byte[] { 9, 9, 9 });

                Assert.NotNull(micPath);
                Assert.True(chime);
                Assert.False(media);
                // The recording is removed in finally so a failed assertion does not leave it in
                // the audio folder for later tests.
                try
                {
                    string name = Path.GetFileName(micPath);
                    Assert.DoesNotContain(name, host.Get("/shared_media_list").Text);
                    Assert.DoesNotContain(micPath, host.Server.GetSavedMediaFilePaths());
                }
                finally { File.Delete(micPath); }
            }
        }

        [Fact]
        public void RemoteControls_ReachTheirEvents_AndStatusReportsTheDelegates()
        {
            using (var host = new PortalHost())
            {
                var s = host.Server;
                // -1 and null mark an event that has not fired yet.
                double volume = -1, seek = -1;
                string action = null, repeat = null;
                s.VolumeChanged += v => volume = v;
                s.ActionReceived += a => action = a;
                s.RepeatModeChanged += m => repeat = m;
                s.SeekRequested += p => seek = p;
                // These getters feed the /status JSON, so they are set before that request is
                // made.
                s.GetMasterVolume = () => 0.55;
                s.GetActiveMode = () => "ExamDay";
                s.GetHolidayActive = () => true;
                s.GetEmergencyActive = () => false;
                s.GetAudioWarning = () => "No speaker";
                s.GetShutdownRemainingSeconds = () => 120;

                // The query and reply use a 0–100 scale while the event gets a fraction: vol=40
                // gives 0.4. /status goes the other way, turning GetMasterVolume's 0.55 into 55.
                Assert.Contains("\"volume\":40", host.Get("/volume?vol=40").Text);
                Assert.Equal(0.4, volume, 3);
                host.Send("POST", "/action", Encoding.UTF8.GetBytes("{\"action\":\"next_track\"}"), "application/json");
                Assert.Equal("next_track", action);
                host.Get("/repeat_mode?mode=loop_all");
                Assert.Equal("loop_all", repeat);
                // The repeat mode is also kept on the server, not only passed to the event.
                Assert.Equal("loop_all", s.RepeatMode);
                Assert.Contains("\"pos\":12.5", host.Get("/seek?pos=12.5").Text);
                Assert.Equal(12.5, seek, 3);
                // A pos that does not parse as a number is rejected with 400 before any event is
                // raised.
                Assert.Equal(400, host.Get("/seek?pos=abc").Status);

                string status = host.Get("/status").Text;
                Assert.Contains("\"volume\":55", status);
                Assert.Contains("\"mode\":\"ExamDay\"", status);
                Assert.Contains("\"holiday\":true", status);
                Assert.Contains("\"emergency\":false", status);
                // A non-empty warning from GetAudioWarning makes audioHealthy false.
                Assert.Contains("\"audioHealthy\":false", status);
                Assert.Contains("\"audioWarning\":\"No speaker\"", status);
                Assert.Contains("\"shutdownSeconds\":120", status);
                Assert.Contains("\"repeatMode\":\"loop_all\"", status);
                // Nothing has been played on this host, so playback reports mediaType none.
                Assert.Contains("\"playback\":{\"mediaType\":\"none\"", status);
            }
        }

        [Fact]
        public void PcMicRoutes_HandTheRequestToTheController_AndAnswerWithItsJson()
        {
            using (var host = new PortalHost())
            {
                // With no controller delegate set, control answers with an unavailable message and
                // status with an empty device list.
                Assert.Contains("PC Mic controller unavailable", host.Send("POST", "/pc_mic_control?active=1", null, null).Text);
                Assert.Contains("\"devices\":[]", host.Get("/pc_mic_status").Text);

                object[] got = null;
                host.Server.PcMicControlRequested = (active, device, gain, gate, bg, sens) =>
                {
                    got = new object[] { active, device, gain, gate, bg, sens };
                    return "{\"active\":true}";
                };
                host.Server.GetPcMicStatusJson = () => "{\"active\":true,\"level\":42}";

                // Parameters come from both the query (active, device) and the form body (gain,
                // gate, bg, sens): "on" becomes true, "2" becomes the int 2, "0" becomes false,
                // and the strings pass through unchanged.
                HttpReply reply = host.Send("POST", "/pc_mic_control?active=on&device=2", Encoding.UTF8.GetBytes("gain=150&gate=0&bg=voice_duck&sens=high"), "application/x-www-form-urlencoded");
                Assert.Equal("{\"active\":true}", reply.Text);
                Assert.Equal(new object[] { true, 2, 150, false, "voice_duck", "high" }, got);
                Assert.Equal("{\"active\":true,\"level\":42}", host.Get("/pc_mic_status").Text);
            }
        }

        [Fact]
        public void Standby_UploadSetMediaAndDelete_AndTheTitleSurvivesAReload()
        {
            using (var host = new PortalHost())
            {
                var configs = new List<DisplayStandbyConfig>();
                host.Server.StandbyConfigChanged += c => configs.Add(c);
                byte[] png = { 137, 80, 78, 71, 1, 2, 3 };

                Assert.Equal(200, host.Upload("/standby_upload", "backdrop.png", png).Status);
                // The upload switches the standby display to image mode and makes the stored file
                // active.
                Assert.Equal("image", configs.Last().Mode);
                string file = configs.Last().ActiveFile;
                Assert.EndsWith("_backdrop.png", file);

                HttpReply media = host.Get("/standby_media?file=" + Uri.EscapeDataString(file));
                Assert.Equal(200, media.Status);
                // The media route sets Content-Type from the file extension and returns the bytes
                // unchanged.
                Assert.Equal("image/png", media.Header("Content-Type"));
                Assert.Equal(png, media.Body);

                // The title holds quotes and a backslash, so the reload below only matches if the
                // stored config escapes and unescapes them correctly.
                string title = "Say \"Hi\" C:\\x";
                host.Get("/standby_set?mode=black&overlayTitle=" + Uri.EscapeDataString(title) + "&overlaySubtitle=" + Uri.EscapeDataString("a/b"));
                Assert.Equal("black", configs.Last().Mode);
                // A second server on a free port is built only to read the saved standby settings
                // back, showing they persist beyond the server that wrote them.
                DisplayStandbyConfig reloaded = new MobilePortalServer(PortalHost.FreePort()).GetStandbyConfigSnapshot();
                Assert.Equal(title, reloaded.OverlayTitle);
                Assert.Equal("a/b", reloaded.OverlaySubtitle);
                Assert.Equal("black", reloaded.Mode);
                Assert.Equal(file, reloaded.ActiveFile);

                // Deleting the active file clears ActiveFile, removes it from DisplayStandby,
                // makes GetStandbyFileFullPath return "" and the media route answer 404.
                host.Get("/standby_delete?file=" + Uri.EscapeDataString(file));
                Assert.Equal("", configs.Last().ActiveFile);
                Assert.False(File.Exists(Path.Combine(PortalFixture.AudioDir, "DisplayStandby", file)));
                Assert.Equal("", host.Server.GetStandbyFileFullPath(file));
                Assert.Equal(404, host.Get("/standby_media?file=" + Uri.EscapeDataString(file)).Status);
            }
        }

        [Fact]
        public void Presentation_OfSlideImages_UploadStartNextGotoStopAndFiles()
        {
            using (var host = new PortalHost())
            {
                var states = new List<PresentationState>();
                host.Server.PresentationStateChanged += st => states.Add(st);
                try
                {
                    // Each upload to the same deck id appends one slide; autostart=0 keeps the
                    // deck from starting, and the name given with the first upload is still the
                    // deckName after the second upload omits it.
                    Assert.Contains("\"slideCount\":1", host.Upload("/presentation_upload?deck=unitdeck&name=Demo&autostart=0", "Slide1.PNG", new byte[] { 1 }).Text);
                    Assert.Contains("\"slideCount\":2", host.Upload("/presentation_upload?deck=unitdeck&autostart=0", "Slide2.PNG", new byte[] { 2 }).Text);

                    string started = host.Get("/presentation_control?op=start&deck=unitdeck").Text;
                    Assert.Contains("\"active\":true", started);
                    Assert.Contains("\"deckName\":\"Demo\"", started);
                    PresentationState st = states.Last();
                    // CurrentSlide counts from 1 while Slides is a zero-based list, so Slides[1]
                    // is the second slide with body byte 2.
                    Assert.Equal(1, st.CurrentSlide);
                    Assert.Equal(2, st.SlideCount);

                    host.Get("/presentation_control?op=next");
                    Assert.Equal(2, states.Last().CurrentSlide);
                    host.Get("/presentation_control?op=goto&slide=1");
                    Assert.Equal(1, states.Last().CurrentSlide);

                    HttpReply slide = host.Get("/presentation_file?deck=unitdeck&file=" + Uri.EscapeDataString(st.Slides[1]));
                    Assert.Equal(200, slide.Status);
                    Assert.Equal(new byte[] { 2 }, slide.Body);
                    // The deck's own deck.json is not served by the file route.
                    Assert.Equal(404, host.Get("/presentation_file?deck=unitdeck&file=deck.json").Status);

                    Assert.Contains("\"active\":false", host.Get("/presentation_control?op=stop").Text);
                    Assert.False(states.Last().Active);
                }
                finally
                {
                    // Delete runs in finally so the deck folder is removed even if an assertion
                    // fails; the check after the block confirms the whole folder is gone.
                    host.Get("/presentation_control?op=delete&deck=unitdeck");
                }
                Assert.False(Directory.Exists(Path.Combine(PortalFixture.AudioDir, "Presentations", "unitdeck")));
            }
        }

        [Fact]
        public void PdfDeck_WithoutAStoredSlideCount_CountsItsPages()
        {
            using (var host = new PortalHost())
            {
                string dir = Path.Combine(PortalFixture.AudioDir, "Presentations", "pdfdeck");
                Directory.CreateDirectory(dir);
                try
                {
                    // The text has three "/Type /Page" entries and one "/Type /Pages"; a count of
                    // 3 shows the plural entry is not counted.
                    File.WriteAllText(Path.Combine(dir, "talk.pdf"), "%PDF-1.4 /Type /Page x /Type /Page y /Type /Page z /Type /Pages");
                    // deck.json gives no slideCount, so the server has to count the PDF's pages
                    // when the deck starts.
                    File.WriteAllText(Path.Combine(dir, "deck.json"), "{\"id\":\"pdfdeck\",\"name\":\"Talk\",\"kind\":\"pdf\",\"pdfFile\":\"talk.pdf\"}");
                    Assert.Contains("\"slideCount\":3", host.Get("/presentation_control?op=start&deck=pdfdeck").Text);
                }
                finally
                {
                    host.Get("/presentation_control?op=delete&deck=pdfdeck");
                }
            }
        }

        [Fact]
        public void MediaStream_AnswersARangeWith206()
        {
            using (var host = new PortalHost())
            {
                // Byte i holds i truncated to a byte, so every slice compared below has content
                // tied to its offset.
                byte[] data = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
                string path = Path.Combine(SharedDir, "range_test.mp4");
                File.WriteAllBytes(path, data);
                try
                {
                    // The range is inclusive: 100-199 is 100 bytes, answered with 206 and a
                    // Content-Range naming the total length.
                    HttpReply part = host.Get("/media_stream?file=range_test.mp4", "Range: bytes=100-199\r\n");
                    Assert.Equal(206, part.Status);
                    Assert.Equal("bytes 100-199/1000", part.Header("Content-Range"));
                    Assert.Equal("video/mp4", part.Header("Content-Type"));
                    Assert.Equal(data.Skip(100).Take(100).ToArray(), part.Body);

                    // A suffix range asks for the last 10 bytes: with 1000 bytes that is 990-999.
                    HttpReply tail = host.Get("/media_stream?file=range_test.mp4", "Range: bytes=-10\r\n");
                    Assert.Equal("bytes 990-999/1000", tail.Header("Content-Range"));
                    Assert.Equal(10, tail.Body.Length);

                    HttpReply full = host.Get("/media_stream?file=range_test.mp4");
                    Assert.Equal(200, full.Status);
                    Assert.Equal("bytes", full.Header("Accept-Ranges"));
                    Assert.Equal(data, full.Body);

                    // HEAD reports the full length but sends no body.
                    HttpReply head = host.Send("HEAD", "/media_stream?file=range_test.mp4", null, null);
                    Assert.Equal("1000", head.Header("Content-Length"));
                    Assert.Empty(head.Body);

                    HttpReply bad = host.Get("/media_stream?file=range_test.mp4", "Range: bytes=5000-\r\n");
                    Assert.Equal(416, bad.Status);
                    Assert.Equal("bytes */1000", bad.Header("Content-Range"));
                }
                finally { File.Delete(path); }
            }
        }

        [Fact]
        public void LiveMicOverHttp_StartChunkStop_AndASecondDeviceIsBusy()
        {
            using (var host = new PortalHost())
            {
                var s = host.Server;
                int startedRate = 0, stops = 0;
                byte[] pcm = null;
                s.LiveMicStarted += (rate, smooth, chime, bg, sens) => startedRate = rate;
                s.LiveMicPcmReceived += b => pcm = b;
                s.LiveMicStopped += () => stops++;

                string start = host.Get("/live_mic_http_start?rate=16000&cid=phoneA").Text;
                Assert.Contains("\"ok\":true", start);
                Assert.Equal(16000, startedRate);
                // The sid is cut out of the JSON as the raw text between "sid": and the next
                // comma, then reused as-is in later queries.
                string sid = start.Split(new[] { "\"sid\":" }, StringSplitOptions.None)[1].Split(',')[0];
                Assert.True(s.IsLiveMicActive);

                // While phoneA holds the mic, a start from another client id is refused as busy.
                Assert.Contains("\"busy\":true", host.Get("/live_mic_http_start?cid=phoneB").Text);

                host.Send("POST", "/live_mic_http_chunk?sid=" + sid, new byte[] { 1, 0, 2, 0 }, "application/octet-stream");
                Assert.Equal(new byte[] { 1, 0, 2, 0 }, pcm);

                host.Get("/live_mic_http_stop?sid=" + sid);
                Assert.Equal(1, stops);
                Assert.False(s.IsLiveMicActive);
                // A chunk sent with a stopped session's sid is answered closed instead of raising
                // the PCM event.
                Assert.Contains("\"closed\":true", host.Send("POST", "/live_mic_http_chunk?sid=" + sid, new byte[] { 1, 0 }, "application/octet-stream").Text);
            }
        }

        [Fact]
        public void LiveMicOverWebSocket_HandshakeAndABinaryFrameReachesThePcmEvent()
        {
            using (var host = new PortalHost())
            {
                var s = host.Server;
                var pcm = new List<byte[]>();
                int stops = 0;
                s.LiveMicPcmReceived += b => { lock (pcm) pcm.Add(b); };
                s.LiveMicStopped += () => Interlocked.Increment(ref stops);

                using (var client = new TcpClient("127.0.0.1", host.Port))
                {
                    client.ReceiveTimeout = 5000;
                    NetworkStream ns = client.GetStream();
                    // The handshake key is base64 of 16 bytes, the nonce length the WebSocket
                    // handshake expects.
                    string key = Convert.ToBase64String(Encoding.ASCII.GetBytes("0123456789abcdef"));
                    byte[] req = Encoding.ASCII.GetBytes("GET /live_mic_ws?rate=16000&cid=ws1 HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\n\r\n");
                    ns.Write(req, 0, req.Length);
                    string head = ReadHead(ns);
                    Assert.StartsWith("HTTP/1.1 101", head);
                    string expected;
                    // The expected accept value is the base64 SHA-1 of the key joined with the
                    // fixed WebSocket handshake GUID.
                    using (SHA1 sha = SHA1.Create()) expected = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    Assert.Contains("Sec-WebSocket-Accept: " + expected, head);

                    // Opcode 2 is a binary frame; its payload should reach LiveMicPcmReceived
                    // unchanged once unmasked.
                    WriteFrame(ns, 2, new byte[] { 5, 0, 6, 0 });
                    // WebSocket frames are handled on a server thread, so the test polls instead
                    // of checking at once.
                    Assert.True(WaitFor(() => { lock (pcm) return pcm.Count == 1; }));
                    Assert.Equal(new byte[] { 5, 0, 6, 0 }, pcm[0]);
                    Assert.True(s.IsLiveMicActive);

                    // A stop over HTTP also ends the WebSocket session: later frames are dropped.
                    host.Get("/live_mic_http_stop");
                    Assert.Equal(1, stops);
                    WriteFrame(ns, 2, new byte[] { 7, 0 });
                    // A read returning 0 shows the server closed the socket after the HTTP stop.
                    Assert.Equal(0, ns.Read(new byte[16], 0, 16));
                    lock (pcm) Assert.Single(pcm);
                    Assert.Equal(1, stops);
                }
            }
        }

        [Fact]
        public void Https_WithTheTestCertificate_ServesStatus()
        {
            using (var host = new PortalHost())
            {
                Assert.True(host.Server.IsHttpsAvailable);
                Assert.Contains("\"httpsAvailable\":true", host.Get("/status").Text);
                using (var client = new TcpClient("127.0.0.1", host.Server.HttpsPort))
                using (var ssl = new SslStream(client.GetStream(), false, (a, b, c, d) => true))
                {
                    client.ReceiveTimeout = 5000;
                    ssl.AuthenticateAsClient("127.0.0.1");
                    // The same request helper as plain HTTP is reused over the TLS stream, with no
                    // extra headers.
                    HttpReply reply = PortalHost.Exchange(ssl, "GET", "/status", null, null, "");
                    Assert.Equal(200, reply.Status);
                    Assert.Contains("\"status\":\"ok\"", reply.Text);
                }
            }
        }

        [Fact]
        public void UnknownRoute_Answers404()
        {
            using (var host = new PortalHost())
            {
                // Both GET and POST to an unknown path get 404.
                Assert.Equal(404, host.Get("/no_such_route").Status);
                Assert.Equal(404, host.Send("POST", "/no_such_route", new byte[] { 1 }, "text/plain").Status);
            }
        }

        /// <summary>
        /// Reads one byte at a time until the blank line ending the head, so none of the following
        /// body or frame bytes are consumed; an early end of stream returns whatever was read.
        /// </summary>
        private static string ReadHead(Stream s)
        {
            var sb = new StringBuilder();
            while (!sb.ToString().EndsWith("\r\n\r\n"))
            {
                int b = s.ReadByte();
                if (b < 0) break;
                sb.Append((char)b);
            }
            return sb.ToString();
        }

        /// <summary>A masked client frame, as a browser sends it.</summary>
        private static void WriteFrame(Stream s, int opcode, byte[] payload)
        {
            byte[] mask = { 0x11, 0x22, 0x33, 0x44 };
            // The first byte sets the final-frame bit with the opcode; the second sets the mask
            // bit with a 7-bit length, so payloads must stay under 126 bytes.
            var frame = new List<byte> { (byte)(0x80 | opcode), (byte)(0x80 | payload.Length) };
            frame.AddRange(mask);
            // Each payload byte is XORed with the mask byte at its index modulo 4, as clients must
            // mask frames sent to a server.
            for (int i = 0; i < payload.Length; i++) frame.Add((byte)(payload[i] ^ mask[i % 4]));
            s.Write(frame.ToArray(), 0, frame.Count);
            s.Flush();
        }

        internal static bool WaitFor(Func<bool> condition)
        {
            // Checks up to 100 times, 30 ms apart (about 3 seconds), then returns one last check
            // so a condition met on the final sleep still counts.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(30);
            return condition();
        }
    }
}
