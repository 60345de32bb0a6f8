/*
 * Holds the ICA content and the store, user and launch details for one launch, filled through its
 * properties. The constructor sets both flags to false.
 */
namespace Lanrora.LaunchUtils
{
    public class LauncherContext
    {
        public LauncherContext()
        {
            IsBackgroundSilentLaunch = false;
            IsCallFromStorebrowse = false;
        }

        public string Content { get; set; }
        public string CmdLine { get; set; }
        public string StoreURL { get; set; }
        public string StoreSR { get; set; }
        public string Username { get; set; }
        public string LaunchTime { get; set; }
        public string FileLocation { get; set; }
        public string IsCloudStore { get; set; }
        public bool IsBackgroundSilentLaunch { get; set; }
        public bool IsCallFromStorebrowse { get; set; }
        public string LaunchCancelUrl { get; set; }

        /// <summary>
        /// ReconnectionManager fills this with the original contents returned together with the ICA
        /// content by the fetch.
        /// </summary>
        public string OriginalIcaContent { get; set; }
    }
}
