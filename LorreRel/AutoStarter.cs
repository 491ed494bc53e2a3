using System;
using System.Reflection;
using Microsoft.Win32;

namespace LorreRel
{
    /// <summary>
    /// Starts the agent with Windows through the machine's Run key.
    /// </summary>
    public static class AutoStarter
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AutoStarter));

        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "LorreRel";

        private static string ExecutablePath
        {
            get { return Assembly.GetEntryAssembly().Location; }
        }

        public static bool IsAutoStartEnabled
        {
            get
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RunKey))
                    {
                        return key != null && ExecutablePath.Equals(key.GetValue(ValueName) as string, StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch (Exception e)
                {
                    log.ErrorFormat("IsAutoStartEnabled {0}", e);
                    return false;
                }
            }
        }

        public static void SetAutoStart()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RunKey))
                {
                    key.SetValue(ValueName, ExecutablePath);
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("SetAutoStart {0}", e);
            }
        }
    }
}
