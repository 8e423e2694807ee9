/*
 * Tests the YouTube side of the portal: forwarding a link to YouTubeReceived, a server-side queue
 * filled from a playlist feed and oEmbed lookups, and the player page that reports its state and
 * polls for commands. The queue test points the static MobilePortalServer.YouTubeBaseUrl at a
 * local HttpListener and restores it in finally; because that setting is static, the shared
 * "Portal" collection keeps other portal tests from running while it is changed. ActiveId extracts
 * the active item from the queue JSON so each step can check which video is current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SchoolBellSystem.Tests
{
    [Collection("Portal")]
    public class PortalYouTubeTests
    {
        /// <summary>
        /// Three entries, the first with an escaped ampersand that the queue must decode to "First
        /// &amp; One".
        /// </summary>
        private const string Feed = "<?xml version=\"1.0\"?><feed xmlns:yt=\"http://www.youtube.com/xml/schemas/2015\"><title>Assembly songs</title>"
            + "<entry><yt:videoId>vidAAAAAAA1</yt:videoId><title>First &amp; One</title></entry>"
            + "<entry><yt:videoId>vidBBBBBBB2</yt:videoId><title>Second</title></entry>"
            + "<entry><yt:videoId>vidCCCCCCC3</yt:videoId><title>Third</title></entry></feed>";

        /// <summary>
        /// Loopback stand-in for the video site: the playlist feed, and oEmbed answering 401 (embedding
        /// disabled) for vidBBBBBBB2.
        /// </summary>
        private static HttpListener StartFakeYouTube(out int port)
        {
            // Serves requests one at a time on a background thread until Stop makes GetContext
            // throw, which ends the loop.
            port = PortalHost.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    // The URL is unescaped before matching, so the playlist id and video ids are
                    // found whether or not the server encoded them.
                    string url = Uri.UnescapeDataString(ctx.Request.RawUrl);
                    string body = "";
                    if (url.StartsWith("/feeds/videos.xml?playlist_id=PLunitTest01")) body = Feed;
                    else if (url.StartsWith("/oembed") && url.Contains("vidBBBBBBB2")) ctx.Response.StatusCode = 401;
                    else if (url.StartsWith("/oembed")) body = "{\"title\":\"Single \\\"Quoted\\\"\",\"author_name\":\"x\"}";
                    else ctx.Response.StatusCode = 404;
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static string ActiveId(string queueJson)
        {
            // The pattern expects the keys in the order id, label, restricted, active:true; it
            // returns null when no item is active.
            Match m = Regex.Match(queueJson, "\\{\"id\":\"(\\w+)\",\"label\":\"[^\"]*\",\"restricted\":\\w+,\"active\":true\\}");
            return m.Success ? m.Groups[1].Value : null;
        }

        [Fact]
        public void YouTubeLink_ReachesYouTubeReceivedWithTheBrowserFlag_AndWithoutUrlIs400()
        {
            using (var host = new PortalHost())
            {
                var received = new List<Tuple<string, bool>>();
                host.Server.YouTubeReceived += (url, browser) => received.Add(Tuple.Create(url, browser));
                string link = "https://www.youtube.com/watch?v=vidAAAAAAA1";

                Assert.Equal(200, host.Get("/youtube?browser=0&url=" + Uri.EscapeDataString(link)).Status);
                Assert.Equal(200, host.Get("/youtube?browser=1&url=" + Uri.EscapeDataString(link)).Status);
                // The browser query flag arrives as a bool: 0 gives false, 1 gives true, in
                // request order.
                Assert.Equal(new[] { Tuple.Create(link, false), Tuple.Create(link, true) }, received);
                Assert.Equal(400, host.Get("/youtube").Status);
            }
        }

        [Fact]
        public void Queue_AddRemovePlayIndexAndEnded_AgainstALoopbackFeed()
        {
            int feedPort;
            HttpListener fake = StartFakeYouTube(out feedPort);
            string oldBase = MobilePortalServer.YouTubeBaseUrl;
            // The old base URL is kept so the finally block can restore it for later tests.
            MobilePortalServer.YouTubeBaseUrl = "http://127.0.0.1:" + feedPort;
            try
            {
                using (var host = new PortalHost())
                {
                    var s = host.Server;
                    string played = null;
                    s.YouTubeReceived += (url, browser) => played = url + (browser ? " browser" : "");

                    string added = host.Get("/youtube_queue?op=add&url=" + Uri.EscapeDataString("https://www.youtube.com/playlist?list=PLunitTest01")).Text;
                    // All three feed entries are added; the oEmbed 401 for the second one marks it
                    // restricted.
                    Assert.Contains("\"addedCount\":3", added);
                    Assert.Contains("\"restrictedCount\":1", added);
                    Assert.Contains("{\"id\":\"vidAAAAAAA1\",\"label\":\"First & One\",\"restricted\":false", added);
                    Assert.Contains("{\"id\":\"vidBBBBBBB2\",\"label\":\"Second\",\"restricted\":true", added);

                    string single = host.Get("/youtube_queue?op=add&url=" + Uri.EscapeDataString("https://youtu.be/vidDDDDDDD4")).Text;
                    // The oEmbed title's quotes stay escaped in the queue JSON.
                    Assert.Contains("{\"id\":\"vidDDDDDDD4\",\"label\":\"Single \\\"Quoted\\\"\",\"restricted\":false", single);

                    // Playing index 0 raises YouTubeReceived with the short-link form of the URL
                    // and switches the routing mode to YouTube.
                    Assert.Equal("vidAAAAAAA1", ActiveId(host.Get("/youtube_queue?op=play_index&index=0").Text));
                    Assert.Equal("https://youtu.be/vidAAAAAAA1", played);
                    Assert.Equal(MobilePortalServer.RoutePlayYouTube, s.RoutingMode);
                    s.SetYouTubePlaybackStarted("vidAAAAAAA1"); // what MainWindow does when the player opens

                    // "once": the next playable video, skipping the restricted one
                    Assert.Contains("\"nextVideoId\":\"vidCCCCCCC3\"", host.Get("/youtube_ended").Text);

                    // Removing an earlier item keeps the playing one active
                    Assert.Equal("vidCCCCCCC3", ActiveId(host.Get("/youtube_queue?op=remove&index=0").Text));

                    // A restricted report marks it and moves on
                    Assert.Contains("\"nextVideoId\":\"vidDDDDDDD4\"", host.Get("/youtube_ended?restricted=1&vid=vidCCCCCCC3").Text);
                    // The restricted report leaves the third video in the queue, now flagged
                    // restricted.
                    Assert.Contains("{\"id\":\"vidCCCCCCC3\",\"label\":\"Third\",\"restricted\":true", host.Get("/youtube_queue?op=list").Text);
                    // The queue is now Second, Third, Fourth with Fourth active; stepping back
                    // passes two restricted items and stepping forward runs past the end, so both
                    // return "".
                    Assert.Equal("", s.AdvanceYouTubeQueue(-1));
                    Assert.Equal("", s.AdvanceYouTubeQueue(1));

                    // The last video in "once" ends the broadcast
                    Assert.Contains("\"nextVideoId\":\"\"", host.Get("/youtube_ended").Text);
                    // After the last video ends in once mode, the YouTube state is no longer
                    // active.
                    Assert.False(s.IsYouTubeStateActive());
                }
            }
            finally
            {
                MobilePortalServer.YouTubeBaseUrl = oldBase;
                fake.Stop();
            }
        }

        [Fact]
        public void PlayerPage_AndPollHandTheQueuedCommandsToThePlayer()
        {
            using (var host = new PortalHost())
            {
                var s = host.Server;
                // The query values are written into the page's script as string literals.
                string page = host.Get("/youtube_player?v=abcDEF12345&list=PLxyz12345").Text;
                Assert.Contains("var videoId = 'abcDEF12345';", page);
                Assert.Contains("var listId = 'PLxyz12345';", page);
                Assert.Contains("/youtube_state?id=", page);
                Assert.Contains("loadlist:", page);
                Assert.Contains("/youtube_ended?manual=1", page);

                // A state report refreshes the heartbeat and makes /playback_state describe the
                // video by the reported title.
                host.Get("/youtube_state?id=abcDEF12345&playing=1&pos=12&dur=100&title=Morning%20Song");
                Assert.True(s.IsYouTubeHeartbeatFresh());
                string state = host.Get("/playback_state").Text;
                Assert.Contains("\"mediaType\":\"youtube\"", state);
                Assert.Contains("\"title\":\"Morning Song\"", state);

                // A queued command is handed out once: the second poll returns an empty cmd.
                s.QueueYouTubeCommand("load:XyZ12345678");
                string poll = host.Get("/youtube_poll").Text;
                Assert.Contains("\"cmd\":\"load:XyZ12345678\"", poll);
                Assert.Contains("\"vol\":90", poll);
                Assert.Contains("\"cmd\":\"\"", host.Get("/youtube_poll").Text);

                // While the player is reporting, a pause from /action is queued for the player.
                host.Get("/action?action=pause");
                Assert.Contains("\"cmd\":\"pause\"", host.Get("/youtube_poll").Text);

                // A seek of 15 from the last reported position 12 gives about 27; the upper bound
                // allows for time passed since that report.
                s.RequestExternalBrowserCommand("seek", 15);
                double seekTo = double.Parse(Regex.Match(host.Get("/youtube_poll").Text, "\"cmd\":\"seek:([0-9.]+)\"").Groups[1].Value, CultureInfo.InvariantCulture);
                Assert.InRange(seekTo, 27, 29);
            }
        }
    }
}
