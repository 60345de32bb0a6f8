using System;
using System.Collections.Generic;
using System.IO;

namespace Lanrora
{
    /// <summary>
    /// How a prepared ICA file is handed to the client.
    /// </summary>
    public enum ICALaunchMethod
    {
        WfcPath,
        WfcrunPath,
        CCMWithUrl,
        CCMWithoutUrl,
        CCM
    }

    /// <summary>
    /// Settings the launch code reads; the library's caller sets them before launching.
    /// </summary>
    public static class Config
    {
        public static ICALaunchMethod ICALaunchMethod { get; set; }

        /// <summary>
        /// The CCM SDK library for the CCM methods, or the client program for WfcPath and
        /// WfcrunPath.
        /// </summary>
        public static string ObrotroICAPath { get; set; }
        public static TimeSpan DelayBetweenICALaunchs { get; set; }
        public static bool ICAInMemoryEnabled { get; set; }
        public static bool IsNewLaunchExpEnabled { get; set; }
        public static bool AADSSOEnabled { get; set; }
        public static bool STALeaseFallbackEnabled { get; set; }
        public static bool DisableSessionSharing { get; set; }
        public static bool LiveInDesktopMode { get; set; }
        public static bool RewriteICAForLiveInDesktopMode { get; set; }
        public static bool ObrotroReceiverAnalytics { get; set; }
        public static string ExtensionDownloadWebSitePrefix { get; set; }
        public static string WebBrowser { get; set; }
        public static string deviceId { get; set; }
        public static string SupportabilityPrefix { get; set; }
        public static string SupportabilityLaunch { get; set; }

        /// <summary>
        /// Store URL prefixes whose launches must not use single sign-on.
        /// </summary>
        public static IList<string> SSONDisabledStores { get; set; } = new List<string>();

        public static string GetIcaFileCacheDirectory()
        {
            return Path.Combine(Path.GetTempPath(), "Lanrora", "IcaFiles");
        }
    }
}
