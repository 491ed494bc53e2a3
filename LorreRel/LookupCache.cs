using log4net;
using Newtonsoft.Json;
using DorroliaUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace LorreRel
{
    /// <summary>
    /// Caches host-to-category-ID sets resolved through the category service; every access to
    /// m_Lookups goes through a lock on the dictionary itself.
    /// </summary>
    public class LookupCache
    {
        protected static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        protected const string BaseURL = "https://api.filterservice.example/";
        protected const string CATDBBaseURL = "https://catdb.filterservice.example/";

        
        /// <summary>
        /// A key whose value is null counts as cached, and Lookup returns an empty set for it.
        /// </summary>
        private Dictionary<string, HashSet<int>> m_Lookups = new Dictionary<string, HashSet<int>>();
        private string m_account_token = "";
        private string m_machine_token = "";

        public LookupCache(string accounttoken, string machine_token)
        {
            m_account_token = accounttoken;
            MachineToken = machine_token;
        }

        public string MachineToken { get { return m_machine_token; } set { m_machine_token = value; } }
        /// <summary>
        /// Returns the category IDs for a DNS host name, or an empty set. On a cache hit the stored
        /// set itself is returned, not a copy. With resolveAsync an uncached host yields an empty
        /// set now, and the result is cached later by the worker thread.
        /// </summary>
        public HashSet<int> Lookup(string host, bool resolveAsync = false)
        {
            HashSet<int> ret = new HashSet<int>();

            UriHostNameType chn = Uri.CheckHostName(host);
            if (chn != UriHostNameType.Dns) return ret;
            // A host name without a dot, such as "localhost", is never sent for resolution.
            if (!(host.Contains(".")))
                return ret;// ipaddress checking,nobody checks raw ipaddress in this way (don't want to use regex)

            lock (m_Lookups)
            {
                if (m_Lookups.ContainsKey(host))
                {
                    if (m_Lookups[host] != null) return m_Lookups[host]; else return ret;
                }
            }

            if (resolveAsync)
            {
                log.DebugFormat("[Lookup] QueueUserWorkItem by proxy {0}", host);
                ThreadPool.QueueUserWorkItem(new WaitCallback(this.ResolveByProxy), host);
            }
            else
            {
                log.DebugFormat("[Lookup] resolve sync {0}", host);
                // The result is read back from the cache rather than returned by ResolveByProxy,
                // so an answer that was not cached comes back as an empty set.
                this.ResolveByProxy(host);
                lock(m_Lookups)
                {
                    if (m_Lookups.ContainsKey(host))
                    {
                        ret = m_Lookups[host];
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Takes an object so it can serve as a WaitCallback. Failures are only logged, so the host
        /// stays uncached and is asked for again on the next lookup.
        /// </summary>
        public void ResolveByProxy(object hostobject)
        {
            string host = (string)hostobject;
            try
            {
                WebRequest req = WebRequest.Create(String.Format("{0}?acc={1}&uid={2}&lk={3}", LookupCache.CATDBBaseURL, Uri.EscapeDataString(this.m_account_token), Uri.EscapeDataString(this.MachineToken), host));

                req.Timeout = 20000;
                using (WebResponse response = req.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string s = reader.ReadToEnd();
                            log.DebugFormat("[ResolveByProxy] {0}: {1}", host, s);
                            HashSet<int> items = JsonConvert.DeserializeObject<HashSet<int>>(s);
                            // An empty answer, or one whose first enumerated ID is 0, is not
                            // cached, so the host is resolved again next time. Load applies the
                            // same rule to the saved file.
                            if ((items.Count > 0) && (items.FirstOrDefault() != 0))
                            {
                                lock (m_Lookups)
                                {
                                    m_Lookups[host] = items;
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

        /// <summary>
        /// Merges entries into the cache: keys in updates are added or overwritten, and all other
        /// keys are kept.
        /// </summary>
        public void update(Dictionary<string,HashSet<int>> updates)
        {
            lock (m_Lookups)
            {
                updates.ToList().ForEach(x => m_Lookups[x.Key] = x.Value);
            }
        }

        /// <summary>
        /// Posts every cached host to the service as one comma-separated string with a trailing
        /// comma, such as "a.com,b.org,". The returned map is merged in through update.
        /// </summary>
        public void verify()
        {
            try
            {
                StringBuilder buf = new StringBuilder();
                lock (m_Lookups)
                {
                    foreach (var item in m_Lookups)
                    {
                        buf.AppendFormat("{0},", item.Key);
                    }
                }
                log.DebugFormat("verifying {0} enties", m_Lookups.Count);
                String url = String.Format("{0}?acc={1}&uid={2}&lut-vrfy", LookupCache.BaseURL, Uri.EscapeDataString(this.m_account_token), Uri.EscapeDataString(this.MachineToken));

                WebClient webClient = new WebClient();
                webClient.Encoding = Encoding.UTF8;
                var response = webClient.UploadString(new Uri(url), "POST", buf.ToString());
                log.DebugFormat("vrfy rcvd: {0}", response.Length);
                var updates = JsonConvert.DeserializeObject<Dictionary<string, HashSet<int>>>(response);
                this.update(updates);
                log.Debug("verified");

            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

        }

        public void clear()
        {
            try
            {
                lock (m_Lookups)
                {
                    log.DebugFormat("clearing: {0}", m_Lookups.Count);
                    m_Lookups.Clear();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

        }

        /// <summary>
        /// Overwrites %APPDATA%\Dorrolia\Agent\lut.bin with the whole cache as JSON. The file is
        /// only written after serialization has finished under the lock.
        /// </summary>
        public void Save()
        {
            try
            {
                log.InfoFormat("Saving {0} keys", m_Lookups.Count);
                String buffer;
                lock (m_Lookups)
                {                  
                    buffer = JsonConvert.SerializeObject(m_Lookups);
                  
                }
                DirectoryInfo dirinfo = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("APPDATA"), "Dorrolia\\Agent"));
                using (TextWriter tw=new StreamWriter(Path.Combine(dirinfo.FullName, "lut.bin")))
                {
                    tw.Write(buffer);
                }

            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

        }


        /// <summary>
        /// If the file is missing, the current cache is left untouched. Otherwise the cache is
        /// replaced by the file's entries that have a category.
        /// </summary>
        public void Load()
        {
            String buffer = "";
            try
            {
                DirectoryInfo dirinfo = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("APPDATA"), "Dorrolia\\Agent"));
                String filename = Path.Combine(dirinfo.FullName, "lut.bin");
                if (!File.Exists(filename))
                {
                    return;
                }


                using (TextReader reader = new StreamReader(filename))
                {
                    buffer = reader.ReadToEnd();
                }

                // drop entries without a category
                Dictionary<string, HashSet<int>> loaded = JsonConvert.DeserializeObject<Dictionary<string, HashSet<int>>>(buffer);
                // Removals go to a copy, because removing from the dictionary being enumerated
                // would throw. An empty set also has a FirstOrDefault of 0, so it is dropped as
                // well.
                Dictionary<string, HashSet<int>> withCategories = loaded == null ? null : new Dictionary<string, HashSet<int>>(loaded);
                if (loaded != null)
                {
                    foreach (var item in loaded)
                    {
                        if (item.Value == null || item.Value.FirstOrDefault() == 0)
                            withCategories.Remove(item.Key);             
                    }

                    // update takes the same lock again, which is allowed because Monitor locks are
                    // reentrant. Clearing and refilling under one lock means readers never see a
                    // half-loaded cache.
                    lock (m_Lookups)
                    {
                        m_Lookups.Clear();
                        update(withCategories);
                    }

                    log.InfoFormat("Loaded {0} keys", m_Lookups.Count);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

        }
    }
}
