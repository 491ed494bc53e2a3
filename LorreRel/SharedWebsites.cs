using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;

namespace LorreRel
{
    /// <summary>
    /// Process-wide lists of shared sites and active windows, refreshed together by retrieve. A
    /// failed fetch keeps the previous contents.
    /// </summary>
    public static class SharedWebsites
    {
        private static readonly ILog log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static object _lockme = new object();
        private static HashSet<string> m_sharedWebsites = null;
        private static Dictionary<string, string> m_activeWindowList = null;
        public const string BaseURL = "https://api.filterservice.example/";

        public static HashSet<string> SharedList
        {
            get { return m_sharedWebsites; }
            set { m_sharedWebsites = value; }
        }

        public static Dictionary<string, string> ActiveWindowList
        {
            get { return m_activeWindowList; }
            set { m_activeWindowList = value; }
        }

        /// <summary>
        /// The set is refilled in place rather than replaced, so references already taken from
        /// SharedList see the new entries.
        /// </summary>
        public static void retrieveShared(string accounttoken, string userid)

        {
            try
            {
                string url = String.Format("{0}?shared-sites={1}&uid={2}", BaseURL, Uri.EscapeDataString(accounttoken), Uri.EscapeDataString(userid));
                WebRequest req = WebRequest.Create(url);
                req.Timeout = 20000;
                using (WebResponse response = req.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string s = reader.ReadToEnd();
                            log.Debug(s);
                            HashSet<string> sites = JsonConvert.DeserializeObject<HashSet<string>>(s);
                            lock (_lockme)
                            {
                                if (m_sharedWebsites == null)
                                {
                                    m_sharedWebsites = new HashSet<string>();
                                }
                                m_sharedWebsites.Clear();
                                foreach (var site in sites)
                                {
                                    m_sharedWebsites.Add(site);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        public static void retrieveActiveWindow(string accounttoken, string userid)
        {
            try
            {
                string url = String.Format("{0}?shared-active-window={1}&uid={2}", BaseURL, Uri.EscapeDataString(accounttoken), Uri.EscapeDataString(userid));
                WebRequest req = WebRequest.Create(url);
                req.Timeout = 20000;
                using (WebResponse response = req.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string s = reader.ReadToEnd();
                            log.Debug(s);
                            Dictionary<string, string> activeWindows =
                                JsonConvert.DeserializeObject<Dictionary<string, string>>(s);

                            lock (_lockme)
                            {
                                if (m_activeWindowList == null)
                                {
                                    m_activeWindowList = new Dictionary<string, string>();
                                }
                                m_activeWindowList.Clear();

                                // Later duplicate keys overwrite earlier ones instead of throwing,
                                // unlike Dictionary.Add.
                                activeWindows.ToList().ForEach(x => m_activeWindowList[x.Key] = x.Value);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }






        /// <summary>
        /// The two fetches are independent: each catches its own errors, so a failure of the first
        /// does not skip the second.
        /// </summary>
        public static void retrieve(string accounttoken, string userid)
        {
            retrieveShared(accounttoken, userid);
            retrieveActiveWindow(accounttoken,userid);
            
        }

    }
}
