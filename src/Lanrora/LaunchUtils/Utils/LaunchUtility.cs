using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Lanrora.Logger;

namespace Lanrora.LaunchUtils.Utils
{
    public static class LaunchUtility
    {
        private const string TELEMETRY_SECTION = "[Session Launch Telemetry]";
        private const string ICA_FILE_DOWNLOAD_END = "IFDCD";

        /// <summary>
        /// Launch metric timestamps that UpdateICAContents writes into the telemetry section. Null
        /// unless the caller turns launch metrics on.
        /// </summary>
        public static Dictionary<string, string> EUEMTimestamps { get; set; }

        /// <summary>
        /// A path with characters outside ASCII is given in its short form on Windows, which
        /// every client can read from a command line. Elsewhere, or when there is no short form,
        /// the path is returned as it is.
        /// </summary>
        public static string ToShortPathNameIfNotANSIcompatible(string path)
        {
            if (!OperatingSystem.IsWindows() || path.All(c => c < 128))
            {
                return path;
            }
            var shortPath = new StringBuilder(path.Length + 1);
            uint length = GetShortPathName(path, shortPath, (uint)shortPath.Capacity);
            return length == 0 || length >= shortPath.Capacity ? path : shortPath.ToString();
        }

        public static void logIcaError(string message)
        {
            Log.Write(EventLogEntryType.Error, "{0}", message);
        }

        /// <summary>
        /// With launch metrics on, stamps the end of the ICA file download (IFDCD): into the file's
        /// telemetry section when it has one, otherwise into EUEMTimestamps, so UpdateICAContents
        /// writes it into the section it adds.
        /// </summary>
        public static string GetChangedIcaFileWithEndIFDCD(string icaContents)
        {
            if (EUEMTimestamps == null || string.IsNullOrEmpty(icaContents))
            {
                return icaContents;
            }
            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            int posSection = Lanrora.Utils.IndexOfEnd(icaContents, TELEMETRY_SECTION);
            if (posSection == -1 || icaContents.Contains(ICA_FILE_DOWNLOAD_END + "="))
            {
                EUEMTimestamps[ICA_FILE_DOWNLOAD_END] = timestamp;
                return icaContents;
            }
            string separator = icaContents.Contains("\r\n") ? "\r\n" : "\n";
            return icaContents.Substring(0, posSection) + separator + ICA_FILE_DOWNLOAD_END + "=" + timestamp + icaContents.Substring(posSection);
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetShortPathNameW")]
        private static extern uint GetShortPathName(string longPath, StringBuilder shortPath, uint bufferLength);
    }
}
