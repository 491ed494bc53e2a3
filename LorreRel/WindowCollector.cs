using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace LorreRel
{
    /// <summary>
    /// Charges the foreground window's time every few seconds: to the shared site its title names,
    /// else to its process.
    /// </summary>
    public static class WindowCollector
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(WindowCollector));

        private const int IntervalSeconds = 5;
        private static readonly ManualResetEvent m_stop = new ManualResetEvent(false);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr window, StringBuilder text, int count);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        public static void CollectTimer()
        {
            bool available = true;
            while (!m_stop.WaitOne(IntervalSeconds * 1000))
            {
                if (!available)
                {
                    continue;
                }
                try
                {
                    CollectForegroundWindow();
                }
                catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
                {
                    log.InfoFormat("no foreground window on this system: {0}", e.Message);
                    available = false;
                }
                catch (Exception e)
                {
                    log.ErrorFormat("WindowCollector {0}", e);
                }
            }
            log.Info("window collector stopped");
        }

        private static void CollectForegroundWindow()
        {
            IntPtr window = GetForegroundWindow();
            if (window == IntPtr.Zero)
            {
                return;
            }

            StringBuilder text = new StringBuilder(512);
            GetWindowText(window, text, text.Capacity);
            string title = text.ToString();

            string site = null;
            Dictionary<string, string> activeWindows = SharedWebsites.ActiveWindowList;
            if (activeWindows != null)
            {
                site = activeWindows.Where(x => title.Contains(x.Key)).Select(x => x.Value).FirstOrDefault();
            }

            if (site != null)
            {
                PolicyExec.ApplyForegroundActivity(false, site, IntervalSeconds);
            }
            else
            {
                uint processId;
                GetWindowThreadProcessId(window, out processId);
                PolicyExec.ApplyForegroundActivity(true, Process.GetProcessById((int)processId).ProcessName, IntervalSeconds);
            }
        }

        public static void RequestStop()
        {
            m_stop.Set();
        }
    }
}
