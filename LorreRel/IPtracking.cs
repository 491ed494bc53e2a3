using System;
using System.Collections.Generic;
using DorroliaUtils;

namespace LorreRel
{
    /// <summary>
    /// Records the remote endpoints of the proxy's server connections when the machine value
    /// "trackips" is on.
    /// </summary>
    public static class IPtracking
    {
        private static HashSet<string> m_remoteIPs = new HashSet<string>();

        public static bool IsTrackIPs()
        {
            object val = LocalInfo.RegReadMachine("trackips");
            return val != null && Convert.ToInt32(val) > 0;
        }

        public static void TrackRemoteIP(string endpoint)
        {
            lock (m_remoteIPs)
            {
                m_remoteIPs.Add(endpoint);
            }
        }

        /// <summary>
        /// The endpoints recorded since the last call.
        /// </summary>
        public static HashSet<string> TakeRemoteIPs()
        {
            lock (m_remoteIPs)
            {
                HashSet<string> taken = m_remoteIPs;
                m_remoteIPs = new HashSet<string>();
                return taken;
            }
        }
    }
}
