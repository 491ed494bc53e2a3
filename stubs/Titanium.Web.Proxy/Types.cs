// Stand-in for Titanium.Web.Proxy, written from the agent's calls (LorreRelMain.cs).
// Event argument, request, endpoint and data types used by the proxy in ProxyServer.cs.
using System;
using System.Net;
using System.Threading.Tasks;
using Titanium.Web.Proxy.Http;
using Titanium.Web.Proxy.StreamExtended.Network;

namespace Titanium.Web.Proxy.Http
{
    public class Request
    {
        internal Request(Uri uri) { RequestUri = uri; }

        public Uri RequestUri { get; }
    }

    public class ConnectRequest : Request
    {
        internal ConnectRequest(Uri uri) : base(uri) { }
    }

    // What a handler sees of the client's side of the exchange.
    public class ProxyHttpClient
    {
        internal ProxyHttpClient(Request request, ConnectRequest connectRequest)
        {
            Request = request;
            ConnectRequest = connectRequest;
        }

        public Request Request { get; }
        public ConnectRequest ConnectRequest { get; }   // null for plain requests
    }
}

namespace Titanium.Web.Proxy.StreamExtended.Network
{
    public class DataEventArgs : EventArgs
    {
        internal DataEventArgs(int count) { Count = count; }

        public int Count { get; }
    }
}

namespace Titanium.Web.Proxy.EventArguments
{
    public class SessionEventArgs : EventArgs
    {
        internal SessionEventArgs(ProxyHttpClient client) { HttpClient = client; }

        public ProxyHttpClient HttpClient { get; }
        internal bool Terminated { get; private set; }
        internal string RedirectUrl { get; private set; }

        // Close the client connection without answering.
        public void TerminateSession() { Terminated = true; }

        // Answer 302 with this Location instead of forwarding.
        public void Redirect(string url) { RedirectUrl = url; }
    }

    public class TunnelConnectSessionEventArgs : EventArgs
    {
        internal TunnelConnectSessionEventArgs(ProxyHttpClient client) { HttpClient = client; }

        public ProxyHttpClient HttpClient { get; }
        public bool DenyConnect { get; set; }

        // Raised with this object as sender for each block copied through the tunnel.
        public event EventHandler<DataEventArgs> DataSent;      // client -> server
        public event EventHandler<DataEventArgs> DataReceived;  // server -> client

        internal void OnDataSent(int count) { DataSent?.Invoke(this, new DataEventArgs(count)); }
        internal void OnDataReceived(int count) { DataReceived?.Invoke(this, new DataEventArgs(count)); }
    }

    // TLS is never decrypted here, so these two are never raised.
    public class CertificateSelectionEventArgs : EventArgs { }
    public class CertificateValidationEventArgs : EventArgs { }
}

namespace Titanium.Web.Proxy.Models
{
    public class ExplicitProxyEndPoint
    {
        // decryptSsl is ignored: tunnels are passed through as bytes.
        public ExplicitProxyEndPoint(IPAddress ipAddress, int port, bool decryptSsl)
        {
            IpAddress = ipAddress;
            Port = port;
        }

        internal IPAddress IpAddress { get; }
        internal int Port { get; }

        public event AsyncEventHandler<EventArguments.TunnelConnectSessionEventArgs> BeforeTunnelConnectRequest;
        public event AsyncEventHandler<EventArguments.TunnelConnectSessionEventArgs> BeforeTunnelConnectResponse;

        internal Task OnBeforeTunnelConnectRequest(object sender, EventArguments.TunnelConnectSessionEventArgs e)
            => ProxyServer.RaiseAsync(BeforeTunnelConnectRequest, sender, e);

        internal Task OnBeforeTunnelConnectResponse(object sender, EventArguments.TunnelConnectSessionEventArgs e)
            => ProxyServer.RaiseAsync(BeforeTunnelConnectResponse, sender, e);
    }
}
