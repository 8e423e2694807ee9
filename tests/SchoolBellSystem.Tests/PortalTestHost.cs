/*
 * Gives portal tests a shared environment and a minimal client. PortalFixture runs once for the
 * "Portal" collection: it clears leftovers, writes a test certificate into the bin's Audio folder,
 * and removes the portal's output when the collection ends. Each PortalHost starts a
 * MobilePortalServer on free ports. Its Get, Send and Upload methods open a new TCP connection per
 * request, write a raw HTTP/1.1 request and parse the whole reply into an HttpReply.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace SchoolBellSystem.Tests
{
    /// <summary>
    /// Portal tests share the test bin's Audio folders, so they run one after another. The fixture
    /// puts a test certificate at Audio/portal_ssl.pfx (every Start() loads it) and removes what
    /// the portal wrote when the tests are done.
    /// </summary>
    [CollectionDefinition("Portal")]
    public class PortalCollection : ICollectionFixture<PortalFixture> { }

    public sealed class PortalFixture : IDisposable
    {
        /// <summary>
        /// Resolved from the test bin, the folder the portal under test writes into.
        /// </summary>
        public static readonly string AudioDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio");
        public static readonly string PfxPath = Path.Combine(AudioDir, "portal_ssl.pfx");

        public PortalFixture()
        {
            // Cleaning first removes anything an aborted earlier run left behind.
            CleanUp();
            Directory.CreateDirectory(AudioDir);
            // Mono's PKCS#8 writer pads a short RSA value with a zero byte that Mono's PKCS#12 reader
            // refuses (about one key in 80): that file loads without its key and the portal starts
            // without HTTPS, so such a key is drawn again.
            byte[] pfx;
            // The same password opens the generated file to check that the key came back; if it
            // did not, a new key is drawn.
            do { pfx = CreateTestPfx("SchoolBellSecurePortal"); } while (!new X509Certificate2(pfx, "SchoolBellSecurePortal").HasPrivateKey);
            File.WriteAllBytes(PfxPath, pfx);
        }

        public void Dispose()
        {
            CleanUp();
        }

        private static void CleanUp()
        {
            // Only the folders and files the portal writes are removed; other content of Audio
            // stays, and Audio itself goes only when empty.
            foreach (string d in new[] { "SharedMedia", "DisplayStandby", "Presentations" })
            {
                string dir = Path.Combine(AudioDir, d);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            if (File.Exists(PfxPath)) File.Delete(PfxPath);
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup.log");
            if (File.Exists(log)) File.Delete(log);
            if (Directory.Exists(AudioDir) && Directory.GetFileSystemEntries(AudioDir).Length == 0) Directory.Delete(AudioDir);
        }

        /// <summary>
        /// A self-signed certificate valid for 30 days, built with Mono.Security (Mono's own
        /// X.509 and PKCS#12 writers; CertificateRequest is not supported by Mono).
        /// </summary>
        private static byte[] CreateTestPfx(string password)
        {
            // The assembly is loaded by its full name and used through reflection, so no
            // compile-time reference to it is needed.
            Assembly ms = Assembly.Load("Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            RSA rsa = new RSACryptoServiceProvider(2048);
            object builder = Activator.CreateInstance(ms.GetType("Mono.Security.X509.X509CertificateBuilder"), (byte)3);
            Set(builder, "SerialNumber", new byte[] { 1, 2, 3, 4 });
            Set(builder, "IssuerName", "CN=SchoolBellPortalTest");
            Set(builder, "SubjectName", "CN=SchoolBellPortalTest");
            // Starting a day back makes the certificate valid as soon as the portal loads it.
            Set(builder, "NotBefore", DateTime.UtcNow.AddDays(-1));
            Set(builder, "NotAfter", DateTime.UtcNow.AddDays(30));
            // Issuer equals subject and Sign uses the same key pair, so the certificate is
            // self-signed.
            Set(builder, "SubjectPublicKey", rsa);
            Set(builder, "Hash", "SHA256");
            byte[] raw = (byte[])builder.GetType().GetMethod("Sign", new[] { typeof(AsymmetricAlgorithm) }).Invoke(builder, new object[] { rsa });

            object p12 = Activator.CreateInstance(ms.GetType("Mono.Security.X509.PKCS12"));
            Set(p12, "Password", password);
            object cert = Activator.CreateInstance(ms.GetType("Mono.Security.X509.X509Certificate"), raw);
            p12.GetType().GetMethod("AddCertificate", new[] { cert.GetType() }).Invoke(p12, new[] { cert });
            // The private key goes into a password-shrouded PKCS#8 bag next to the certificate;
            // GetBytes returns the finished PKCS#12 file.
            p12.GetType().GetMethod("AddPkcs8ShroudedKeyBag", new[] { typeof(AsymmetricAlgorithm) }).Invoke(p12, new object[] { rsa });
            return (byte[])p12.GetType().GetMethod("GetBytes", Type.EmptyTypes).Invoke(p12, null);
        }

        private static void Set(object target, string property, object value)
        {
            // A wrong property name makes GetProperty return null, and the call then fails with a
            // NullReferenceException.
            target.GetType().GetProperty(property).SetValue(target, value);
        }
    }

    /// <summary>A started portal on free loopback ports, with raw HTTP requests to it.</summary>
    internal sealed class PortalHost : IDisposable
    {
        public readonly MobilePortalServer Server;
        public readonly int Port;

        public PortalHost()
        {
            // The HTTPS port is port + 355, so both must be free.
            do { Port = FreePort(); } while (!IsFree(Port + 355));
            // The server is started in the constructor, so a PortalHost is ready to take requests
            // once created.
            Server = new MobilePortalServer(Port) { PreferredIpAddress = "192.168.77.5" };
            Server.Start();
        }

        public void Dispose()
        {
            Server.Stop();
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system pick a free loopback port, which is read back and
            // released at once.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool IsFree(int port)
        {
            try
            {
                // The port counts as free when binding on all interfaces succeeds; a
                // SocketException means it is taken.
                var listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException) { return false; }
        }

        public HttpReply Get(string path, string extraHeaders = "")
        {
            return Send("GET", path, null, null, extraHeaders);
        }

        public HttpReply Send(string method, string path, byte[] body, string contentType, string extraHeaders = "")
        {
            // Each request uses its own connection, and the 5 second timeouts keep a silent server
            // from hanging a test.
            using (var client = new TcpClient("127.0.0.1", Port))
            {
                client.ReceiveTimeout = 5000;
                client.SendTimeout = 5000;
                return Exchange(client.GetStream(), method, path, body, contentType, extraHeaders);
            }
        }

        /// <summary>Writes one request and reads the reply until the server closes the connection.</summary>
        public static HttpReply Exchange(Stream stream, string method, string path, byte[] body, string contentType, string extraHeaders)
        {
            body = body ?? new byte[0];
            // Content-Length is always sent, as 0 for a GET. extraHeaders is inserted verbatim
            // before the blank line, so each header in it must end with CRLF.
            string head = method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + body.Length + "\r\n"
                + (contentType != null ? "Content-Type: " + contentType + "\r\n" : "") + extraHeaders + "\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();

            // The reply is collected until end of stream or an IOException such as the receive
            // timeout, and whatever arrived by then is parsed.
            var all = new MemoryStream();
            byte[] buf = new byte[8192];
            int read;
            try { while ((read = stream.Read(buf, 0, buf.Length)) > 0) all.Write(buf, 0, read); }
            catch (IOException) { }
            return new HttpReply(all.ToArray());
        }

        public static byte[] Multipart(string boundary, string fileName, byte[] content)
        {
            var ms = new MemoryStream();
            // One form part named "file" with the given file name; the boundary must not occur
            // inside the content.
            byte[] head = Encoding.ASCII.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            // The leading CRLF ends the content, and the trailing "--" closes the form.
            byte[] tail = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            ms.Write(head, 0, head.Length);
            ms.Write(content, 0, content.Length);
            ms.Write(tail, 0, tail.Length);
            return ms.ToArray();
        }

        public HttpReply Upload(string path, string fileName, byte[] content)
        {
            return Send("POST", path, Multipart("XyZb0und4ry", fileName, content), "multipart/form-data; boundary=XyZb0und4ry");
        }
    }

    internal sealed class HttpReply
    {
        public readonly int Status;
        public readonly string Headers;
        public readonly byte[] Body;

        public HttpReply(byte[] raw)
        {
            string text = Encoding.ASCII.GetString(raw);
            // ASCII decoding maps each byte to one character, so this character index is also the
            // byte index in raw.
            int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            Headers = split >= 0 ? text.Substring(0, split) : text;
            int firstSpace = Headers.IndexOf(' ');
            // Reads the three characters after the first space: "HTTP/1.1 200 OK" gives 200, and a
            // reply with no space gives 0.
            Status = firstSpace > 0 ? int.Parse(Headers.Substring(firstSpace + 1, 3)) : 0;
            // Body is everything after the blank line, copied from the end of raw; with no blank
            // line it is empty.
            Body = new byte[split >= 0 ? raw.Length - split - 4 : 0];
            Array.Copy(raw, raw.Length - Body.Length, Body, 0, Body.Length);
        }

        public string Text { get { return Encoding.UTF8.GetString(Body); } }

        public string Header(string name)
        {
            foreach (string line in Headers.Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                // The first line that starts with the name and a colon wins, ignoring case. The
                // value is trimmed, and null means no such header.
                if (line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)) return line.Substring(name.Length + 1).Trim();
            }
            return null;
        }
    }
}
