using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace LorreRel
{
    /// <summary>
    /// Windows' app-container loopback exemptions, through FirewallAPI.dll: the containers with
    /// their current exemption, and saving the ones marked.
    /// </summary>
    public class LoopbackIsolation
    {
        public class AppContainer
        {
            public string appContainerName;
            public string displayName;
            public SecurityIdentifier appContainerSid;
            public bool LoopUtil;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public uint Attributes;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct INET_FIREWALL_APP_CONTAINER
        {
            public IntPtr appContainerSid;
            public IntPtr userSid;
            public string appContainerName;
            public string displayName;
            public string description;
            public uint capabilitiesCount;
            public IntPtr capabilities;
            public uint binariesCount;
            public IntPtr binaries;
            public string workingDirectory;
            public string packageFullName;
        }

        private const uint NETISO_FLAG_FORCE_COMPUTE_BINARIES = 0x1;

        [DllImport("FirewallAPI.dll")]
        private static extern uint NetworkIsolationEnumAppContainers(uint flags, out uint count, out IntPtr appContainers);

        [DllImport("FirewallAPI.dll")]
        private static extern uint NetworkIsolationFreeAppContainers(IntPtr appContainers);

        [DllImport("FirewallAPI.dll")]
        private static extern uint NetworkIsolationGetAppContainerConfig(out uint count, out IntPtr appContainerSids);

        [DllImport("FirewallAPI.dll")]
        private static extern uint NetworkIsolationSetAppContainerConfig(uint count, SID_AND_ATTRIBUTES[] appContainerSids);

        public List<AppContainer> Apps = new List<AppContainer>();

        public LoopbackIsolation()
        {
            HashSet<SecurityIdentifier> exempt = new HashSet<SecurityIdentifier>();
            uint count;
            IntPtr sids;
            if (NetworkIsolationGetAppContainerConfig(out count, out sids) == 0)
            {
                int size = Marshal.SizeOf(typeof(SID_AND_ATTRIBUTES));
                for (int i = 0; i < count; i++)
                {
                    SID_AND_ATTRIBUTES sid = (SID_AND_ATTRIBUTES)Marshal.PtrToStructure(sids + i * size, typeof(SID_AND_ATTRIBUTES));
                    exempt.Add(new SecurityIdentifier(sid.Sid));
                }
            }

            IntPtr containers;
            if (NetworkIsolationEnumAppContainers(NETISO_FLAG_FORCE_COMPUTE_BINARIES, out count, out containers) == 0)
            {
                int size = Marshal.SizeOf(typeof(INET_FIREWALL_APP_CONTAINER));
                for (int i = 0; i < count; i++)
                {
                    INET_FIREWALL_APP_CONTAINER container = (INET_FIREWALL_APP_CONTAINER)Marshal.PtrToStructure(containers + i * size, typeof(INET_FIREWALL_APP_CONTAINER));
                    SecurityIdentifier sid = new SecurityIdentifier(container.appContainerSid);
                    Apps.Add(new AppContainer { appContainerName = container.appContainerName, displayName = container.displayName,
                                                appContainerSid = sid, LoopUtil = exempt.Contains(sid) });
                }
                NetworkIsolationFreeAppContainers(containers);
            }
        }

        public bool SaveLoopbackState()
        {
            List<IntPtr> allocated = new List<IntPtr>();
            try
            {
                SID_AND_ATTRIBUTES[] sids = Apps.Where(x => x.LoopUtil).Select(x =>
                {
                    byte[] binary = new byte[x.appContainerSid.BinaryLength];
                    x.appContainerSid.GetBinaryForm(binary, 0);
                    IntPtr sid = Marshal.AllocHGlobal(binary.Length);
                    allocated.Add(sid);
                    Marshal.Copy(binary, 0, sid, binary.Length);
                    return new SID_AND_ATTRIBUTES { Sid = sid };
                }).ToArray();
                return NetworkIsolationSetAppContainerConfig((uint)sids.Length, sids) == 0;
            }
            finally
            {
                allocated.ForEach(Marshal.FreeHGlobal);
            }
        }
    }
}
