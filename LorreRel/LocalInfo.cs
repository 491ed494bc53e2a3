using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace DorroliaUtils
{
    /// <summary>
    /// The agent's machine values (HKLM\SOFTWARE\dorrolia\user-agent), the user and the
    /// per-user proxy values.
    /// </summary>
    public static class LocalInfo
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(LocalInfo));

        private const string MachineRegPath = @"SOFTWARE\dorrolia\user-agent";
        public const string InternetSettingsPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        public static object RegReadMachine(string name)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MachineRegPath))
                {
                    return key == null ? null : key.GetValue(name);
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("RegReadMachine {0} {1}", name, e);
                return null;
            }
        }

        public static void RegWriteMachine(string name, object value)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(MachineRegPath))
                {
                    key.SetValue(name, value);
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("RegWriteMachine {0} {1}", name, e);
            }
        }

        public static string DorroliaAccountToken()
        {
            return (RegReadMachine("accttoken") as string) ?? "";
        }

        public static string UserIdentifier()
        {
            return Environment.UserName;
        }

        /// <summary>
        /// From port upward, the first port whose next port is free too, both on loopback.
        /// </summary>
        public static bool GetPortNumber(ref int port)
        {
            for (int candidate = port; candidate < IPEndPoint.MaxPort; candidate++)
            {
                if (IsPortFree(candidate) && IsPortFree(candidate + 1))
                {
                    port = candidate;
                    return true;
                }
            }
            return false;
        }

        private static bool IsPortFree(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            finally
            {
                listener.Stop();
            }
        }

        public static void LocalProxyOverride(bool enable, int port, string bypass)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettingsPath))
                {
                    if (enable)
                    {
                        key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                        key.SetValue("ProxyServer", String.Format("127.0.0.1:{0}", port));
                        key.SetValue("ProxyOverride", bypass ?? "");
                    }
                    else
                    {
                        key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                        key.DeleteValue("ProxyServer", false);
                        key.DeleteValue("ProxyOverride", false);
                    }
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("LocalProxyOverride {0} {1}", enable, e);
            }
        }
    }
}
