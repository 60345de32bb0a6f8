/*
 * User-facing text for launch failures and for the launch progress box.
 */
namespace Lanrora.Resources
{
    public static class CommonResource
    {
        /// <summary>
        /// The four no-suitable-client texts differ in whether one app or some apps failed, and in
        /// whether a download is offered.
        /// </summary>
        public const string NoSuitableClient = "This app cannot be opened because no suitable client is installed on this device.";
        public const string NoSuitableClientForSome = "Some of these apps cannot be opened because no suitable client is installed on this device.";
        public const string NoSuitableClientGoGet = "This app cannot be opened because no suitable client is installed on this device. Do you want to download one now?";
        public const string NoSuitableClientForSomeGoGet = "Some of these apps cannot be opened because no suitable client is installed on this device. Do you want to download one now?";
        public const string CannotRunMobileApps = "Mobile apps cannot be opened on this device.";
        /// <summary>
        /// The {0} placeholder must be filled through string.Format with one argument before
        /// display; otherwise the braces show as they are.
        /// </summary>
        public const string RadePluginNeeded = "To open this app, install the {0} app streaming plug-in.";
        public const string LaunchProgressUI_SettingUp = "Setting up";
        public const string LaunchProgressUI_AwaitingRegistration = "Waiting for the desktop to register...";
        public const string LaunchProgressUI_PoweringOnDesktop = "Powering on the desktop...";
        public const string LaunchProgressUI_RetrievingICAFile = "Retrieving the launch file...";
    }
}
