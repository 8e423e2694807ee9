/*
 * Nested plain record holding one queued YouTube video's details.
 */
using System.Net.Sockets;
using System.Web.Script.Serialization;

namespace SchoolBellSystem {
    public partial class MobilePortalServer {
        /// <summary>
        /// Fields default to null and false until set; nothing here validates them.
        /// </summary>
        private class YouTubeQueueItem { public string VideoId; public string Url; public string Label; public bool EmbedRestricted; }
    }
}
