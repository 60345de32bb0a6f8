/*
 * Checks how ICA content is rewritten before launch and how values are read back from it. Each
 * test first has its settings put back to their defaults, then sets the static Config and
 * LaunchUtility values it needs. Most tests pass a LauncherContext through the file launcher's
 * PrepareICA and assert on the text written to disk. The last two tests read values through the
 * in-memory launcher and check which launcher the factory picks.
 */
using Lanrora;
using Lanrora.LaunchUtils;
using Lanrora.LaunchUtils.CCM;
using Lanrora.LaunchUtils.Launcher;
using Lanrora.LaunchUtils.Utils;
using Xunit;

namespace LaunchUtils.Tests;

public class IcaContentTests
{
    /// <summary>
    /// Config is static and shared by every test class, and parallel test runs are off for the
    /// assembly, so resetting here keeps one test's settings out of the next.
    /// </summary>
    public IcaContentTests()
    {
        TestSetup.ResetConfig();
    }

    /// <summary>
    /// Runs the file launcher's rewrite and returns what it wrote. A fresh GUID-named temp path is
    /// used unless the test set one, and OriginalIcaContent defaults to Content, so both are set
    /// before PrepareICA runs.
    /// </summary>
    private static string PrepareToFile(LauncherContext context)
    {
        context.FileLocation ??= Path.Combine(Path.GetTempPath(), "launchutils-tests", Guid.NewGuid() + ".ica");
        context.OriginalIcaContent ??= context.Content;
        LauncherFactory.GetICALauncher(ICALauncherType.File).PrepareICA(context);
        return File.ReadAllText(context.FileLocation);
    }

    [Fact]
    public void PrepareICA_WritesEveryRewriteTheSettingsAskFor()
    {
        Config.ICALaunchMethod = ICALaunchMethod.WfcPath;
        Config.ObrotroReceiverAnalytics = true;
        Config.DisableSessionSharing = true;
        Config.LiveInDesktopMode = true;
        Config.RewriteICAForLiveInDesktopMode = true;
        // This entry differs from the context's StoreURL in case and path, yet the SSOn keys are
        // still expected to be switched off, so the match is not an exact string compare.
        Config.SSONDisabledStores.Add("https://STORE.example.test");
        LaunchUtility.EUEMTimestamps = new Dictionary<string, string> { ["SLCD"] = "12345" };

        string ica = PrepareToFile(new LauncherContext
        {
            Content = TestSetup.Ica,
            CmdLine = "/open C:\\docs\\a.txt",
            StoreURL = "https://store.example.test/Store",
            StoreSR = "sr-1",
            Username = "alice",
            LaunchTime = "1700000000",
            IsBackgroundSilentLaunch = true,
            LaunchCancelUrl = "https://store.example.test/cancel",
        });

        Assert.StartsWith("[Encoding]\r\nInputEncoding=UTF8\r\n\r\n[WFClient]\r\n", ica);
        Assert.Contains("StoreURL=https://store.example.test/Store\r\nStoreServiceRecordId=sr-1\r\nStoreUsername=alice\r\n", ica);
        // Under WfcPath with desktop-mode rewriting on, C:\docs\a.txt is expected as
        // \\Client\C:\docs\a.txt, while /open stays as it is.
        Assert.Contains("LongCommandLine=/open \\\\Client\\C:\\docs\\a.txt\r\n", ica);
        Assert.Contains("HideDesktopWindow=1\r\nLauncher=SSP\r\nSessionInitTime=1700000000\r\nLaunchCancelUrl=https://store.example.test/cancel\r\nLaunchReference=REF1", ica);
        Assert.Contains("Hotkey1Char=(none)", ica);
        // Compared in lower case, so either casing of the hotkey key passes.
        Assert.Contains("HotKey13Shift=(none)".ToLowerInvariant(), ica.ToLowerInvariant());
        Assert.Contains("Disabled_SessionsharingKey=share-1", ica);
        // TestSetup.Ica has no telemetry section, so one is created from the EUEM timestamps and
        // placed right before [Compress].
        Assert.Contains("[Session Launch Telemetry]\r\nSLCD=12345\r\nLaunchType=Native_Application\r\n\r\n[Compress]", ica);
        Assert.Contains("UseLocalUserAndPassword = Off\r\nEnableSSOnThruICAFile = Off\r\nAddress=", ica);
    }

    [Fact]
    public void PrepareICA_LeavesTheContentAloneWhereNoSettingAsks()
    {
        string ica = PrepareToFile(new LauncherContext { Content = TestSetup.Ica, StoreURL = "https://store.example.test" });

        Assert.Equal("[Encoding]\r\nInputEncoding=UTF8\r\n\r\n", ica.Substring(0, ica.IndexOf("[WFClient]")));
        Assert.DoesNotContain("StoreURL=", ica);
        Assert.DoesNotContain("CommandLine=", ica);
        Assert.DoesNotContain("Hotkey", ica);
        // Session sharing stays on, so the key keeps its name without the Disabled_ prefix.
        Assert.Contains("\nSessionsharingKey=share-1", ica);
        Assert.Contains("Launcher=SSP\r\nLaunchReference=REF1", ica);
        Assert.DoesNotContain("HideDesktopWindow", ica);
        Assert.DoesNotContain("Telemetry", ica);
        Assert.DoesNotContain("UseLocalUserAndPassword", ica);
    }

    [Fact]
    public void PrepareICA_ReplacesTheServersEncodingSectionAndSwitchesExistingSSOnValuesOff()
    {
        Config.SSONDisabledStores.Add("https://store.example.test");
        string ica = PrepareToFile(new LauncherContext
        {
            Content = "[Encoding]\nInputEncoding=ISO8859_1\n\n[WFClient]\nUseLocalUserAndPassword=On\nEnableSSOnThruICAFile=On\n[App]\nAddress=vda\n",
            StoreURL = "https://store.example.test/Store",
        });

        // LF line endings are kept. The server's ISO8859_1 encoding section is replaced rather
        // than duplicated. The SSOn keys already present are set to Off in place, and none are
        // added.
        Assert.Equal("[Encoding]\nInputEncoding=UTF8\n\n[WFClient]\nUseLocalUserAndPassword=Off\nEnableSSOnThruICAFile=Off\n[App]\nAddress=vda\n", ica);
    }

    [Fact]
    public void PrepareICA_PutsTheCommandLineAfterAnExistingKeyAndHotkeysIntoAnExistingValue()
    {
        Config.ICALaunchMethod = ICALaunchMethod.WfcPath;
        Config.LiveInDesktopMode = true;
        Config.RewriteICAForLiveInDesktopMode = true;
        string ica = PrepareToFile(new LauncherContext
        {
            Content = "[WFClient]\nHotkey1Char=F1\n[App]\nLongCommandLine=\nAddress=vda\n",
            CmdLine = "-x",
        });

        // The command line fills the existing empty LongCommandLine key instead of adding a second
        // one.
        Assert.Contains("\nLongCommandLine=-x\nAddress=vda", ica);
        Assert.Contains("\nHotkey1Char=(none)\n", ica);
        Assert.DoesNotContain("F1", ica);
    }

    [Fact]
    public void FetchAndPrepare_StampTheDownloadEndIntoAnExistingTelemetrySection()
    {
        LaunchUtility.EUEMTimestamps = new Dictionary<string, string> { ["SLCD"] = "1" };
        var store = TestStore.Serving("[WFClient]\n[Session Launch Telemetry]\nRECD=5\n[App]\nAddress=vda\n");
        string content = LauncherFactory.GetICALauncher(ICALauncherType.File)
            .GetICAFileRetryLoop(store, new IcaFetchContext { IsLaunchCancelled = () => false }, out _, out _);

        string ica = PrepareToFile(new LauncherContext { Content = content });

        // The fetch stamps IFDCD with a number. PrepareICA then adds SLCD and LaunchType at the
        // top of the same section, ahead of IFDCD and the existing RECD, without creating a second
        // section.
        Assert.Matches("\\[Session Launch Telemetry\\]\nSLCD=1\nLaunchType=Native_Application\nIFDCD=\\d+\nRECD=5\n", ica);
    }

    [Fact]
    public void ReadingValues_GivesTheTextToTheLineEndOrEmpty()
    {
        var launcher = LauncherFactory.GetICALauncher(ICALauncherType.InMemory);
        launcher.PrepareICA(new LauncherContext
        {
            Content = "[WFClient]\nAzureDeviceId=dev-42\nSSOnLogonType=AzureAD\n[App]\nAddress=vda\nLast=tail",
            OriginalIcaContent = "",
        });

        Assert.Equal("vda", launcher.GetValueFromICA("Address"));
        Assert.Equal("dev-42", launcher.GetAzureDeviceId());
        Assert.True(launcher.IsAzureADLogonType());
        Assert.Equal(string.Empty, launcher.GetValueFromICA("Missing"));
        // A value on the last line, with no line break after it, is read to the end of the text.
        Assert.Equal("tail", launcher.GetValueFromICA("Last"));
        // The IsCloudStore value is matched after trimming the leading space and without regard to
        // case; a missing key counts as false.
        Assert.True(CCM.IsCloudAccount("[App]\r\nIsCloudStore= TRUE\r\n"));
        Assert.False(CCM.IsCloudAccount("[App]\r\nIsCloudStore=false\r\n"));
        Assert.False(CCM.IsCloudAccount("[App]\r\n"));

        // A second PrepareICA replaces the content the launcher reads from, so the device ID now
        // comes from the new content's last line.
        launcher.PrepareICA(new LauncherContext { Content = "[WFClient]\nSSOnLogonType=AzureAD\nAzureDeviceId=dev-last", OriginalIcaContent = "" });
        Assert.Equal("dev-last", launcher.GetAzureDeviceId());
        Assert.Equal("dev-last", launcher.GetValueFromICA("AzureDeviceId"));
    }

    [Fact]
    public void GetICALauncher_ChoosesByTypeAndAutoBySetting()
    {
        Assert.IsType<ICAFileLauncher>(LauncherFactory.GetICALauncher(ICALauncherType.File));
        Assert.IsType<InMemoryICALauncher>(LauncherFactory.GetICALauncher(ICALauncherType.InMemory));
        // With no type given, the choice follows ICAInMemoryEnabled: the file launcher while it is
        // false, the in-memory launcher once it is true.
        Assert.IsType<ICAFileLauncher>(LauncherFactory.GetICALauncher());
        Config.ICAInMemoryEnabled = true;
        Assert.IsType<InMemoryICALauncher>(LauncherFactory.GetICALauncher());
        // An undefined enum value yields null rather than an exception.
        Assert.Null(LauncherFactory.GetICALauncher((ICALauncherType)7));
        Assert.IsType<global::LaunchUtils.Launcher.CLLauncher>(LauncherFactory.GetCLLauncher());
    }
}
