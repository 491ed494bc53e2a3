using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace LorreRel
{
    /// <summary>
    /// What the proxy handlers share: the request counter, the policy check and the bytes moved
    /// per host.
    /// </summary>
    public static class HttpProxy
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(HttpProxy));

        public static long m_counter_requests = 0;

        private static Dictionary<string, ulong> m_bytes = new Dictionary<string, ulong>();

        public static PolicyResult ProxyPolicy(string host)
        {
            return PolicyExec.Apply(host);
        }

        public static void UpdateBytes(string host, ulong bytes)
        {
            lock (m_bytes)
            {
                ulong count;
                m_bytes.TryGetValue(host, out count);
                m_bytes[host] = count + bytes;
            }
        }

        /// <summary>
        /// The bytes counted since the last call, per host.
        /// </summary>
        public static Dictionary<string, ulong> TakeBytes()
        {
            lock (m_bytes)
            {
                Dictionary<string, ulong> taken = m_bytes;
                m_bytes = new Dictionary<string, ulong>();
                return taken;
            }
        }

        public static void useProxy(bool enable)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DorroliaUtils.LocalInfo.InternetSettingsPath))
                {
                    key.SetValue("ProxyEnable", enable ? 1 : 0, RegistryValueKind.DWord);
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("useProxy {0} {1}", enable, e);
            }
        }
    }
}
