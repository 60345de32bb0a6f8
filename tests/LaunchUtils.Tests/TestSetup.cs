using Lanrora;
using Lanrora.LaunchUtils.Utils;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LaunchUtils.Tests;

public static class TestSetup
{
    public const string Ica =
        "[WFClient]\r\nVersion=2\r\n\r\n[ApplicationServers]\r\nNotepad=\r\n\r\n[Notepad]\r\n" +
        "Address=vda01.example.test:1494\r\nTitle=Notepad\r\nInitialProgram=#Notepad\r\n" +
        "LaunchReference=REF1\r\nSessionsharingKey=share-1\r\n\r\n[Compress]\r\nDriver=Compress\r\n";

    /// <summary>
    /// Puts every setting the tests touch back to its plain value.
    /// </summary>
    public static void ResetConfig()
    {
        Config.ICALaunchMethod = ICALaunchMethod.CCMWithUrl;
        Config.ICAInMemoryEnabled = false;
        Config.ObrotroReceiverAnalytics = false;
        Config.DisableSessionSharing = false;
        Config.LiveInDesktopMode = false;
        Config.RewriteICAForLiveInDesktopMode = false;
        Config.SSONDisabledStores.Clear();
        Config.STALeaseFallbackEnabled = false;
        LaunchUtility.EUEMTimestamps = null;
    }
}
