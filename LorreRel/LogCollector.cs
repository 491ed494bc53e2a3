using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using DorroliaUtils;
using Newtonsoft.Json;

namespace LorreRel
{
    /// <summary>
    /// Queues the request and foreground-activity logs and posts them each minute; the static
    /// timers post the bandwidth per host and the tracked remote IPs. Nothing is posted when there
    /// is nothing new.
    /// </summary>
    public class LogCollector
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(LogCollector));

        public const string BaseURL = "https://api.filterservice.example/";
        private const int PostInterval = 60 * 1000;

        public class LogEntry
        {
            [JsonIgnore] public string Token;
            [JsonIgnore] public string UserId;
            public string Url;
            public bool Filtered;
            public int HitCount;
            public DateTime Time;
        }

        private List<LogEntry> m_logs = new List<LogEntry>();
        private List<LogEntry> m_foregroundLogs = new List<LogEntry>();
        private readonly Timer m_timer;

        private static Timer m_bandwidthTimer;
        private static Timer m_remoteIPTimer;

        public LogCollector()
        {
            m_timer = new Timer(Flush, null, PostInterval, PostInterval);
        }

        public void Collect(string token, string uid, string url, bool filtered)
        {
            lock (this)
            {
                m_logs.Add(new LogEntry { Token = token, UserId = uid, Url = url, Filtered = filtered, HitCount = 1, Time = DateTime.UtcNow });
            }
        }

        public void CollectForegroundActivity(string token, string uid, string url, int hitcount, bool filtered)
        {
            lock (this)
            {
                m_foregroundLogs.Add(new LogEntry { Token = token, UserId = uid, Url = url, Filtered = filtered, HitCount = hitcount, Time = DateTime.UtcNow });
            }
        }

        private void Flush(object state)
        {
            List<LogEntry> logs;
            List<LogEntry> foregroundLogs;
            lock (this)
            {
                logs = m_logs;
                m_logs = new List<LogEntry>();
                foregroundLogs = m_foregroundLogs;
                m_foregroundLogs = new List<LogEntry>();
            }
            PostLogs("logs", logs);
            PostLogs("foreground-logs", foregroundLogs);
        }

        private static void PostLogs(string key, List<LogEntry> entries)
        {
            foreach (var group in entries.GroupBy(x => new { x.Token, x.UserId }))
            {
                Post(ReportURL(key, group.Key.Token, group.Key.UserId), group.ToList());
            }
        }

        /// <summary>
        /// Posts the data as JSON; errors are logged, never thrown.
        /// </summary>
        public static void Post(string url, object data)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                    string response = webClient.UploadString(new Uri(url), "POST", JsonConvert.SerializeObject(data));
                    log.DebugFormat("posted {0}: {1}", url, response);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("post {0} {1}", url, ex);
            }
        }

        public static string ReportURL(string key, string token, string uid)
        {
            return String.Format("{0}?{1}={2}&uid={3}", BaseURL, key, Uri.EscapeDataString(token), Uri.EscapeDataString(uid));
        }

        public static void InitBandwidth()
        {
            m_bandwidthTimer = new Timer(o =>
            {
                Dictionary<string, ulong> bytes = HttpProxy.TakeBytes();
                if (bytes.Count > 0)
                {
                    Post(ReportURL("bandwidth", LocalInfo.DorroliaAccountToken(), LocalInfo.UserIdentifier()), bytes);
                }
            }, null, PostInterval, PostInterval);
        }

        public static void InitRemoteIP()
        {
            m_remoteIPTimer = new Timer(o =>
            {
                HashSet<string> remoteIPs = IPtracking.TakeRemoteIPs();
                if (remoteIPs.Count > 0)
                {
                    Post(ReportURL("remote-ips", LocalInfo.DorroliaAccountToken(), LocalInfo.UserIdentifier()), remoteIPs);
                }
            }, null, PostInterval, PostInterval);
        }
    }
}
