using System;
using System.Threading;
using System.Windows.Forms;
using DorroliaUtils;
using Titanium.Web.Proxy;

namespace LorreRel
{
    /// <summary>
    /// The running agent's housekeeping, on a Windows Forms timer of the main thread: resets the
    /// time quotas on a new day, verifies the lookups and fetches errata hourly, and ends the
    /// message loop when the machine value "shutdown" is set.
    /// </summary>
    public class AgentMain
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AgentMain));

        public static string ADComputerDomain = "";
        public static bool JoinedToDomain = false;
        // Lookups resolve before the answer, so the first request to a host is already judged by
        // its categories.
        public static bool AllowAsyncLookups = false;

        private readonly ProxyServer m_proxyServer;
        private readonly System.Windows.Forms.Timer m_timer = new System.Windows.Forms.Timer();
        private DateTime m_lastVerify = DateTime.Now;

        public AgentMain(ProxyServer proxyServer)
        {
            m_proxyServer = proxyServer;
            m_timer.Interval = 2000;
            m_timer.Tick += Timer_Tick;
            m_timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                PolicyExec.m_policyContainer.ResetTimeQuotasOnNewDay();

                if ((DateTime.Now - m_lastVerify).TotalHours >= 1)
                {
                    m_lastVerify = DateTime.Now;
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        PolicyExec.m_lookups.verify();
                        PolicyExec.m_policyContainer.getErrata();
                    });
                }

                object shutdown = LocalInfo.RegReadMachine("shutdown");
                if (shutdown != null && Convert.ToInt32(shutdown) > 0)
                {
                    log.Info("shutdown requested");
                    m_timer.Stop();
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("AgentMain timer {0}", ex);
            }
        }
    }
}
