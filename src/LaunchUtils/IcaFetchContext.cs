/*
 * Groups the inputs for an ICA content fetch: the launch URL, transaction and launch ids, and
 * callbacks for the progress box and for cancellation checks.
 */
using System;

namespace LaunchUtils
{
    public class IcaFetchContext
    {
        public string StrJasonLaunchParam { get; set; }
        public string LaunchUrl { get; set; }
        public bool IsRequestForPreLaunch { get; set; }
        public string TransactionId { get; set; }
        public uint LaunchId { get; set; }
        public Action<uint, string, uint, string, bool> UpdateLaunchBox { get; set; }
        public Func<bool> IsLaunchCancelled { get; set; }
    }
}
