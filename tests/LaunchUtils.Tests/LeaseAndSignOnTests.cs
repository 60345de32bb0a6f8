/*
 * Checks lease-file launches, connection lease events and Azure AD sign-on. The lease tests call
 * LaunchViaCLFile with CL_ arguments and watch two handlers registered in the constructor. One
 * handler collects launch-type events for the test's resource; the other collects resolutions of
 * its progress box. Outcomes arrive asynchronously, so the tests poll with WaitFor. The sign-on
 * tests prepare and launch an ICA, register a per-session handler and read back the attributes set
 * on the session.
 */
using System.Runtime.InteropServices;
using Lanrora;
using Lanrora.BaseClassLibrary.AADSSO;
using Lanrora.BaseClassLibrary.ConnectionLease;
using Lanrora.LaunchUtils;
using Lanrora.LaunchUtils.CCM;
using Xunit;
using static Lanrora.BaseClassLibrary.ConnectionLease.CLResolutionEventArgs;
using static Lanrora.BaseClassLibrary.ConnectionLease.LaunchTypeEventArgs;

namespace LaunchUtils.Tests;

public class LeaseAndSignOnTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own lease folder, resource
    /// ID and box ID and sees no events meant for another test.
    /// </summary>
    private readonly string leaseFolder = Directory.CreateTempSubdirectory("launchutils-leases").FullName;
    private readonly string resourceId = "res-" + Guid.NewGuid();
    private readonly uint launchBoxId = (uint)Random.Shared.Next(1000, 1000000);
    private readonly List<LaunchTypeEventArgs> launchEvents = new();
    private readonly List<CLResolutionEventArgs> resolutions = new();

    public LeaseAndSignOnTests()
    {
        TestSetup.ResetConfig();
        // Ends sessions left by earlier tests, so the enumeration checks see only this test's
        // sessions.
        CCM.LogoffAllSessions(TestSetup.SdkPath);
        LaunchHandler.Register(resourceId, (sender, e) => launchEvents.Add(e));
        ProgressUIHandler.Register(launchBoxId, (sender, e) => resolutions.Add(e));
    }

    /// <summary>
    /// Builds the four arguments every lease launch carries; each extra name is added as a flag set
    /// to 1.
    /// </summary>
    private Dictionary<string, string> LeaseArgs(params string[] extra)
    {
        var args = new Dictionary<string, string>
        {
            ["CL_RESOURCEKEY"] = resourceId,
            ["CL_CLSYNCFOLDER"] = leaseFolder,
            ["CL_CORRELATIONID"] = "corr-1",
            ["CL_LAUNCHBOXID"] = launchBoxId.ToString(),
        };
        foreach (string key in extra)
        {
            args[key] = "1";
        }
        return args;
    }

    /// <summary>
    /// The new session comes back through the ref parameter, and it must be positive before the
    /// test goes on.
    /// </summary>
    private long LaunchViaCL(Dictionary<string, string> args)
    {
        long clSessionId = 0;
        LauncherFactory.GetCLLauncher().LaunchViaCLFile(args, ref clSessionId);
        Assert.True(clSessionId > 0);
        return clSessionId;
    }

    [Fact]
    public void LeaseLaunch_ResolvesTheProgressBoxAndStartsTheLeasedSession()
    {
        // A file named after the resource with a .lease extension in the sync folder is what makes
        // a lease available.
        File.WriteAllText(Path.Combine(leaseFolder, resourceId + ".lease"), "lease");

        long clSessionId = LaunchViaCL(LeaseArgs());

        TestSetup.WaitFor(() => resolutions.Count == 1);
        Assert.Equal(CLResolutionState.Success, resolutions[0].state);
        // The leased session starts directly, so no launch-type event is raised.
        Assert.Empty(launchEvents);
        Assert.Contains(CCMHelper.GetEnumeratedResources(), r => r.FriendlyName == resourceId);
        CCM.TerminateCLLaunch(clSessionId);
        Assert.DoesNotContain(CCMHelper.GetEnumeratedResources(), r => r.FriendlyName == resourceId);
    }

    [Fact]
    public void LeaseLaunch_WithoutALeaseFallsBackToAnIcaLaunch()
    {
        LaunchViaCL(LeaseArgs());

        TestSetup.WaitFor(() => launchEvents.Count == 1);
        // Without a lease file the launch falls back to ICA through a launchIca event, and the box
        // is still marked Success.
        Assert.Equal(LaunchTypeEvent.launchIca, launchEvents[0].launchType);
        Assert.Equal(CLResolutionState.Success, resolutions.Single().state);
    }

    [Fact]
    public void LeaseLaunch_ReportsTelemetryAndLeavesTheBoxUnresolved()
    {
        LaunchViaCL(LeaseArgs("CL_TELEMETRY_LAUNCH"));
        File.WriteAllText(Path.Combine(leaseFolder, resourceId + ".lease"), "lease");
        LaunchViaCL(LeaseArgs("CL_TELEMETRY_LAUNCH"));

        TestSetup.WaitFor(() => launchEvents.Count == 2);
        // With the telemetry flag, the launch without a lease reports failure with code 3000. The
        // later launch, with a lease, reports success with an empty code.
        Assert.Equal((LaunchTypeEvent.TelemetryLaunchFailed, "3000"), (launchEvents[0].launchType, launchEvents[0].errorCode));
        Assert.Equal((LaunchTypeEvent.TelemetryLaunchSucceeded, ""), (launchEvents[1].launchType, launchEvents[1].errorCode));
        Assert.All(resolutions, r => Assert.Equal(CLResolutionState.NotResolved, r.state));
    }

    [Fact]
    public void LeaseLaunch_MissingParameterOnlyLeavesTheBoxUnresolved()
    {
        var args = LeaseArgs();
        // Without the correlation ID the launch gives up and raises no launch event.
        args.Remove("CL_CORRELATIONID");

        LaunchViaCL(args);

        TestSetup.WaitFor(() => resolutions.Count == 1);
        Assert.Equal(CLResolutionState.NotResolved, resolutions[0].state);
        Assert.Empty(launchEvents);
    }

    [Fact]
    public void LeaseEvent_ExpiredLeaseAsksForAWorkspaceReconnectUnlessDenied()
    {
        LaunchViaCL(LeaseArgs("CL_TELEMETRY_LAUNCH"));
        TestSetup.WaitFor(() => launchEvents.Count == 1);
        // The events so far come from the setup launch, so they are cleared before lease events
        // are raised directly on the SDK callback.
        launchEvents.Clear();
        resolutions.Clear();

        CCM.ccmsdk.OnConnectionLeaseEvent(IntPtr.Zero, 1, 0, resourceId, "corr-1", (int)launchBoxId, 3006, CCMCLEventError.CCM_ConnectionLeaseEvent_LeaseLaunchFailed);
        CCM.ccmsdk.OnConnectionLeaseEvent(IntPtr.Zero, 1, 0, resourceId, "corr-1", (int)launchBoxId, 3006, CCMCLEventError.CCM_ConnectionLeaseEvent_VSR_DENY);
        CCM.ccmsdk.OnConnectionLeaseEvent(IntPtr.Zero, 1, 0, resourceId, "corr-1", (int)launchBoxId, 3008, CCMCLEventError.CCM_ConnectionLeaseEvent_VSR_DENY);

        // Outcomes traced per event: 3006 with LeaseLaunchFailed gives a workspace reconnect with
        // code 3006 and a Success box. 3006 with VSR_DENY gives no launch event and NotResolved.
        // 3008 with VSR_DENY gives an ICA launch with a null code and a Success box.
        Assert.Equal(new[] { (LaunchTypeEvent.launchWorkSpcaeReconnect, "3006"), (LaunchTypeEvent.launchIca, null) },
            launchEvents.Select(e => (e.launchType, e.errorCode)));
        Assert.Equal(new[] { CLResolutionState.Success, CLResolutionState.NotResolved, CLResolutionState.Success }, resolutions.Select(r => r.state));
    }

    private static Dictionary<string, string> SessionAttributes(int sessionId)
    {
        var attributes = new Dictionary<string, string>();
        // On a zero return, names and values are native arrays of count pointers to UTF-16
        // strings, read one pointer width apart. Any other return gives an empty dictionary.
        if (CCM.GetSessionAttribute(TestSetup.SdkPath, sessionId, out int count, out nint names, out nint values) == 0)
        {
            for (int i = 0; i < count; i++)
            {
                attributes[Marshal.PtrToStringUni(Marshal.ReadIntPtr(names, i * IntPtr.Size))] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(values, i * IntPtr.Size));
            }
        }
        return attributes;
    }

    [Fact]
    public void AzureADSignOn_SetsTheCallersTokensOnTheSessionTheHostAsksAbout()
    {
        // The ICA's AzureDeviceId is empty, so the expected DeviceId comes from this setting.
        Config.deviceId = "device-from-config";
        var launcher = LauncherFactory.GetICALauncher(ICALauncherType.File);
        string ica = HostTests.App("Desk", "SSOnLogonType=AzureAD\r\nAzureDeviceId=\r\n");
        launcher.PrepareICA(new LauncherContext { Content = ica, OriginalIcaContent = ica });
        int sessionId = launcher.Launch("https://store.example.test/launch", "tx-9");
        Assert.True(launcher.IsAzureADLogonType());

        // Registered after launch; the handler passes the transaction ID, token and nonce to
        // HandleAADSSOnEvent, which sets them on the session.
        CcmLaunchHandler.Register(sessionId, (sender, e) => CCM.HandleAADSSOnEvent(sender, e, "tx-9", "token-9", "nonce-9"));

        TestSetup.WaitFor(() => SessionAttributes(sessionId).GetValueOrDefault("AccessToken") == "token-9");
        Assert.Equal(new Dictionary<string, string>
        {
            ["DeviceId"] = "device-from-config",
            ["TransactionId"] = "tx-9",
            ["AccessToken"] = "token-9",
            ["Nonce"] = "nonce-9",
        }, SessionAttributes(sessionId));
        // The handler is removed once it has run, so nothing is left to pop.
        Assert.Null(CcmLaunchHandler.PopCcmLaunchHandler(sessionId));
    }

    [Fact]
    public void AzureADSignOn_HostWithoutSignOnDropsTheHandler()
    {
        int sessionId = HostTests.Launch(HostTests.App("Desk"));
        bool called = false;
        CcmLaunchHandler.Register(sessionId, (sender, e) => called = true);

        // The unsupported-host event drops the session's handler, so the later ready event finds
        // nothing to call.
        CCM.ccmsdk.OnAADSSOnEvent(IntPtr.Zero, 0, sessionId, CCMClientAADSSOEventID.CCMAzureADEvent_HostSSOnUnsupported, 0, "");
        CCM.ccmsdk.OnAADSSOnEvent(IntPtr.Zero, 0, sessionId, CCMClientAADSSOEventID.CCMAzureADEvent_ReadyForAADSSOnInfo, 0, "dev");

        Assert.False(called);
    }
}
