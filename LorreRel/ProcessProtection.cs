using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DorroliaUtils
{
    /// <summary>
    /// Denies Everyone the right to terminate this process, through the process' DACL (Windows).
    /// </summary>
    public static class ProcessProtection
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ProcessProtection));

        private const int DACL_SECURITY_INFORMATION = 0x00000004;
        private const int PROCESS_TERMINATE = 0x0001;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetKernelObjectSecurity(IntPtr handle, int securityInformation, [Out] byte[] securityDescriptor, uint length, out uint lengthNeeded);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetKernelObjectSecurity(IntPtr handle, int securityInformation, [In] byte[] securityDescriptor);

        public static void ProtectCurrentProcess()
        {
            try
            {
                IntPtr process = GetCurrentProcess();

                uint needed;
                GetKernelObjectSecurity(process, DACL_SECURITY_INFORMATION, new byte[0], 0, out needed);
                byte[] buffer = new byte[needed];
                if (!GetKernelObjectSecurity(process, DACL_SECURITY_INFORMATION, buffer, needed, out needed))
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                RawSecurityDescriptor descriptor = new RawSecurityDescriptor(buffer, 0);
                descriptor.DiscretionaryAcl.InsertAce(0, new CommonAce(AceFlags.None, AceQualifier.AccessDenied, PROCESS_TERMINATE,
                                                                       new SecurityIdentifier(WellKnownSidType.WorldSid, null), false, null));

                byte[] protectedDescriptor = new byte[descriptor.BinaryLength];
                descriptor.GetBinaryForm(protectedDescriptor, 0);
                if (!SetKernelObjectSecurity(process, DACL_SECURITY_INFORMATION, protectedDescriptor))
                {
                    throw new System.ComponentModel.Win32Exception();
                }
                log.Info("process protected");
            }
            catch (Exception e)
            {
                log.ErrorFormat("ProtectCurrentProcess {0}", e);
            }
        }
    }
}
