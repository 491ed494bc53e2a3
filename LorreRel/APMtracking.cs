using System;
using System.Collections.Generic;
using System.Linq;
using DorroliaUtils;
using Titanium.Web.Proxy.EventArguments;
using Titanium.Web.Proxy.StreamExtended.Network;

namespace LorreRel
{
    /// <summary>
    /// Per host, the time from data sent on a tunnel to the next data received on it, when the
    /// machine value "apm" is on.
    /// </summary>
    public static class APMtracking
    {
        private static readonly Dictionary<TunnelConnectSessionEventArgs, DateTime> m_sent = new Dictionary<TunnelConnectSessionEventArgs, DateTime>();
        private static Dictionary<string, List<double>> m_times = new Dictionary<string, List<double>>();

        public static bool TrackAPM()
        {
            object val = LocalInfo.RegReadMachine("apm");
            return val != null && Convert.ToInt32(val) > 0;
        }

        public static void TrackDataSent(string host, TunnelConnectSessionEventArgs args, DataEventArgs e)
        {
            lock (m_sent)
            {
                if (!m_sent.ContainsKey(args))
                {
                    m_sent[args] = DateTime.UtcNow;
                }
            }
        }

        public static void TrackDataReceived(string host, TunnelConnectSessionEventArgs args, DataEventArgs e)
        {
            lock (m_sent)
            {
                DateTime sent;
                if (!m_sent.TryGetValue(args, out sent))
                {
                    return;
                }
                m_sent.Remove(args);

                if (!m_times.ContainsKey(host))
                {
                    m_times[host] = new List<double>();
                }
                m_times[host].Add((DateTime.UtcNow - sent).TotalMilliseconds);
            }
        }

        public static void SubmitAPMData(string token, string uid)
        {
            Dictionary<string, List<double>> times;
            lock (m_sent)
            {
                if (m_times.Count == 0)
                {
                    return;
                }
                times = m_times;
                m_times = new Dictionary<string, List<double>>();
            }
            var report = times.ToDictionary(x => x.Key, x => new { Count = x.Value.Count, Mean = x.Value.Average() });
            LogCollector.Post(LogCollector.ReportURL("apm", token, uid), report);
        }
    }
}
