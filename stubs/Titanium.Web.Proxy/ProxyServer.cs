// Stand-in for Titanium.Web.Proxy, written from the agent's calls (LorreRelMain.cs).
// A small explicit HTTP proxy: plain requests are forwarded (one per connection),
// CONNECT is tunnelled as raw bytes. No TLS decryption.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Titanium.Web.Proxy.EventArguments;
using Titanium.Web.Proxy.Http;
using Titanium.Web.Proxy.Models;

namespace Titanium.Web.Proxy
{
    public delegate Task AsyncEventHandler<in T>(object sender, T e);

    public class CertificateManager
    {
        internal CertificateManager() { }

        public string PfxFilePath { get; set; }
    }

    public class ProxyServer
    {
        private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private static readonly HashSet<string> HopHeaders = new HashSet<string>(
            new[] { "Connection", "Proxy-Connection", "Keep-Alive", "Proxy-Authorization", "TE", "Upgrade" },
            StringComparer.OrdinalIgnoreCase);

        private readonly List<ExplicitProxyEndPoint> endPoints = new List<ExplicitProxyEndPoint>();
        private readonly List<TcpListener> listeners = new List<TcpListener>();

        // The meaning of the three flags is not visible from the caller; they are ignored.
        public ProxyServer(bool flag1, bool flag2, bool flag3) { }

        public CertificateManager CertificateManager { get; } = new CertificateManager();
        public SslProtocols SupportedSslProtocols { get; set; } = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;

        public event AsyncEventHandler<SessionEventArgs> BeforeRequest;
        public event AsyncEventHandler<SessionEventArgs> AfterResponse;
        public event AsyncEventHandler<Socket> OnServerConnectionCreate;
#pragma warning disable CS0067 // never raised: nothing is decrypted
        public event AsyncEventHandler<CertificateSelectionEventArgs> ClientCertificateSelectionCallback;
        public event AsyncEventHandler<CertificateValidationEventArgs> ServerCertificateValidationCallback;
#pragma warning restore CS0067

        public void AddEndPoint(ExplicitProxyEndPoint endPoint) { endPoints.Add(endPoint); }

        public void Start()
        {
            lock (listeners)
            {
                foreach (var ep in endPoints)
                {
                    var listener = new TcpListener(ep.IpAddress, ep.Port);
                    listener.Start();
                    listeners.Add(listener);
                    Task.Run(() => AcceptLoopAsync(listener, ep));
                }
            }
        }

        public void Stop()
        {
            lock (listeners)
            {
                foreach (var listener in listeners)
                    listener.Stop();
                listeners.Clear();
            }
        }

        // ---- system proxy (per-user WinINet values) ----

        public void SetAsSystemHttpProxy(ExplicitProxyEndPoint endPoint) { SetSystemProxy("http", endPoint); }

        public void SetAsSystemHttpsProxy(ExplicitProxyEndPoint endPoint) { SetSystemProxy("https", endPoint); }

        public void DisableAllSystemProxies()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(InternetSettings))
            {
                key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                key.DeleteValue("ProxyServer", false);
            }
        }

        private static void SetSystemProxy(string protocol, ExplicitProxyEndPoint ep)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(InternetSettings))
            {
                // Keep the other protocols' "proto=host:port" entries, replace this one.
                var entries = new List<string>();
                foreach (var part in ((key.GetValue("ProxyServer") as string) ?? "").Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq > 0 && !part.Substring(0, eq).Trim().Equals(protocol, StringComparison.OrdinalIgnoreCase))
                        entries.Add(part.Trim());
                }
                bool any = ep.IpAddress.Equals(IPAddress.Any) || ep.IpAddress.Equals(IPAddress.IPv6Any);
                entries.Add(protocol + "=" + (any ? "127.0.0.1" : ep.IpAddress.ToString()) + ":" + ep.Port);
                entries.Sort(StringComparer.OrdinalIgnoreCase);
                key.SetValue("ProxyServer", string.Join(";", entries), RegistryValueKind.String);
                key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            }
        }

        // ---- serving ----

        internal static async Task RaiseAsync<T>(AsyncEventHandler<T> handler, object sender, T e)
        {
            if (handler == null)
                return;
            foreach (AsyncEventHandler<T> h in handler.GetInvocationList())
                await h(sender, e);
        }

        private async Task AcceptLoopAsync(TcpListener listener, ExplicitProxyEndPoint ep)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    lock (listeners)
                        if (!listeners.Contains(listener))
                            return;   // stopped
                    continue;
                }
                var _ = Task.Run(() => ServeClientAsync(client, ep));
            }
        }

        private async Task ServeClientAsync(TcpClient client, ExplicitProxyEndPoint ep)
        {
            try
            {
                var stream = client.GetStream();
                var head = await ReadHeadAsync(stream);
                if (head == null)
                    return;
                if (head.Method.Equals("CONNECT", StringComparison.OrdinalIgnoreCase))
                    await TunnelAsync(stream, head, ep);
                else
                    await ForwardAsync(stream, head);
            }
            catch (Exception)
            {
                // A failing handler or socket only ends this connection.
            }
            finally
            {
                client.Close();
            }
        }

        private async Task ForwardAsync(NetworkStream clientStream, Head head)
        {
            Uri uri;
            if (!Uri.TryCreate(head.Target, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttp)
            {
                await AnswerAsync(clientStream, "400 Bad Request");
                return;
            }

            var args = new SessionEventArgs(new ProxyHttpClient(new Request(uri), null));
            await RaiseAsync(BeforeRequest, this, args);
            if (args.Terminated)
                return;
            if (args.RedirectUrl != null)
            {
                await AnswerAsync(clientStream, "302 Found\r\nLocation: " + args.RedirectUrl);
                return;
            }

            using (var server = await ConnectAsync(uri.DnsSafeHost, uri.Port))
            {
                var serverStream = server.GetStream();
                var sb = new StringBuilder(head.Method + " " + uri.PathAndQuery + " HTTP/1.1\r\n");
                bool hasHost = false;
                long length = 0;
                foreach (var h in head.Headers)
                {
                    if (HopHeaders.Contains(h.Key))
                        continue;
                    if (h.Key.Equals("Host", StringComparison.OrdinalIgnoreCase))
                        hasHost = true;
                    if (h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        long.TryParse(h.Value, out length);
                    sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
                }
                if (!hasHost)
                    sb.Append("Host: ").Append(uri.Authority).Append("\r\n");
                sb.Append("Connection: close\r\n\r\n");
                await WriteAsync(serverStream, sb.ToString());

                // Body: what came with the head, then the rest of Content-Length.
                int already = length > 0 ? (int)Math.Min(length, head.Rest.Length) : head.Rest.Length;
                await serverStream.WriteAsync(head.Rest, 0, already);
                if (length > already)
                    await CopyAsync(clientStream, serverStream, length - already, null);

                // The origin closes after its answer (Connection: close).
                await CopyAsync(serverStream, clientStream, -1, null);
            }
            await RaiseAsync(AfterResponse, this, args);
        }

        private async Task TunnelAsync(NetworkStream clientStream, Head head, ExplicitProxyEndPoint ep)
        {
            Uri uri;
            if (!Uri.TryCreate("https://" + head.Target + "/", UriKind.Absolute, out uri))
            {
                await AnswerAsync(clientStream, "400 Bad Request");
                return;
            }

            var connect = new ConnectRequest(uri);
            var args = new TunnelConnectSessionEventArgs(new ProxyHttpClient(connect, connect));
            await ep.OnBeforeTunnelConnectRequest(this, args);
            if (args.DenyConnect)
            {
                await AnswerAsync(clientStream, "403 Forbidden");
                return;
            }

            TcpClient server;
            try
            {
                server = await ConnectAsync(uri.DnsSafeHost, uri.Port);
            }
            catch (Exception)
            {
                await AnswerAsync(clientStream, "502 Bad Gateway");
                return;
            }

            using (server)
            {
                await WriteAsync(clientStream, "HTTP/1.1 200 Connection established\r\n\r\n");
                await ep.OnBeforeTunnelConnectResponse(this, args);

                var serverStream = server.GetStream();
                if (head.Rest.Length > 0)
                {
                    await serverStream.WriteAsync(head.Rest, 0, head.Rest.Length);
                    args.OnDataSent(head.Rest.Length);
                }
                var up = CopyAsync(clientStream, serverStream, -1, args.OnDataSent);
                var down = CopyAsync(serverStream, clientStream, -1, args.OnDataReceived);
                await Task.WhenAny(up, down);   // either side closed: close both
                Observe(up);
                Observe(down);
            }
        }

        private async Task<TcpClient> ConnectAsync(string host, int port)
        {
            Exception last = null;
            foreach (var address in await Dns.GetHostAddressesAsync(host))
            {
                var client = new TcpClient(address.AddressFamily);
                try
                {
                    await client.ConnectAsync(address, port);
                }
                catch (Exception e)
                {
                    client.Close();
                    last = e;
                    continue;
                }
                try
                {
                    await RaiseAsync(OnServerConnectionCreate, this, client.Client);
                }
                catch (Exception)
                {
                    client.Close();
                    throw;
                }
                return client;
            }
            throw last ?? new SocketException((int)SocketError.HostNotFound);
        }

        // Copies count bytes (or until end of stream when count < 0), reporting each block.
        private static async Task CopyAsync(Stream from, Stream to, long count, Action<int> onData)
        {
            var buffer = new byte[16384];
            while (count != 0)
            {
                int n = await from.ReadAsync(buffer, 0, count < 0 ? buffer.Length : (int)Math.Min(count, buffer.Length));
                if (n <= 0)
                    return;
                await to.WriteAsync(buffer, 0, n);
                onData?.Invoke(n);
                if (count > 0)
                    count -= n;
            }
        }

        private static void Observe(Task task)
        {
            task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }

        // An empty answer that ends the connection; status may carry extra header lines.
        private static Task AnswerAsync(Stream stream, string status)
        {
            return WriteAsync(stream, "HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
        }

        private static Task WriteAsync(Stream stream, string text)
        {
            var bytes = Latin1.GetBytes(text);
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }

        private class Head
        {
            public string Method, Target;
            public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
            public byte[] Rest;   // bytes read past the blank line
        }

        // Reads the request line and headers; null if the client closed or sent garbage.
        private static async Task<Head> ReadHeadAsync(Stream stream)
        {
            var buffer = new byte[8192];
            var data = new MemoryStream();
            int scanned = 0;
            while (data.Length < 65536)
            {
                int n = await stream.ReadAsync(buffer, 0, buffer.Length);
                if (n <= 0)
                    return null;
                data.Write(buffer, 0, n);
                byte[] all = data.GetBuffer();
                int len = (int)data.Length;
                for (int i = Math.Max(0, scanned - 3); i + 3 < len; i++)
                {
                    if (all[i] != '\r' || all[i + 1] != '\n' || all[i + 2] != '\r' || all[i + 3] != '\n')
                        continue;
                    var lines = Latin1.GetString(all, 0, i).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var first = lines[0].Split(' ');
                    if (first.Length != 3)
                        return null;
                    var head = new Head { Method = first[0], Target = first[1], Rest = new byte[len - i - 4] };
                    Array.Copy(all, i + 4, head.Rest, 0, head.Rest.Length);
                    for (int k = 1; k < lines.Length; k++)
                    {
                        int colon = lines[k].IndexOf(':');
                        if (colon > 0)
                            head.Headers.Add(new KeyValuePair<string, string>(
                                lines[k].Substring(0, colon).Trim(), lines[k].Substring(colon + 1).Trim()));
                    }
                    return head;
                }
                scanned = len;
            }
            return null;
        }
    }
}
