using System;
using System.Collections.Generic;
using LorreRel;

namespace Dorrolia
{
    /// <summary>
    /// The agent's events and device information, posted to the service; never throws.
    /// </summary>
    public static class SkyHook
    {
        public const string BaseURL = "https://api.dorrolia.example/";

        public static void LogAction(string name, Dictionary<string, string> dimensions)
        {
            LogCollector.Post(String.Format("{0}?skyhook={1}", BaseURL, name), dimensions);
        }

        public static void LogDeviceInformation(string token, string uid, DateTime time)
        {
            Dictionary<string, object> device = new Dictionary<string, object>();
            device["MachineName"] = Environment.MachineName;
            device["OS"] = Environment.OSVersion.VersionString;
            device["Is64Bit"] = Environment.Is64BitOperatingSystem;
            device["Time"] = time;
            LogCollector.Post(String.Format("{0}?device-info={1}&uid={2}", BaseURL, Uri.EscapeDataString(token), Uri.EscapeDataString(uid)), device);
        }
    }
}
