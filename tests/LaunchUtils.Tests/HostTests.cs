/*
 * Drives launches and session control through the public launcher and CCM calls, then checks the
 * result in the host's list of running sessions and applications. Each test begins from reset
 * settings with every session logged off. Launch prepares a launcher of the given type and
 * launches with a fresh transaction id, and App builds a minimal ICA text for one application.
 * Events that may arrive after a call returns are awaited with WaitFor rather than checked at
 * once.
 */
using Lanrora;
using Lanrora.BaseClassLibrary.CustomException;
using Lanrora.LaunchUtils;
using Lanrora.LaunchUtils.CCM;
using Lanrora.LaunchUtils.Launcher;
using Xunit;
using HybridReconnectionManager = LaunchUtils.Reconnection.ReconnectionManager;

namespace LaunchUtils.Tests;

/// <summary>
/// Launches and session control through the library's public calls and the host stand-ins.
/// </summary>
public class HostTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test; logging
    /// everything off keeps earlier tests' sessions out of the counts and lists asserted here.
    /// </summary>
    public HostTests()
    {
        TestSetup.ResetConfig();
        CCM.LogoffAllSessions(TestSetup.SdkPath);
    }

    /// <summary>
    /// With a null resource the launch has no store behind it, and with a null fileLocation the
    /// launcher picks the cache folder, as the cache folder test checks.
    /// </summary>
    public static int Launch(string ica, ICALauncherType type = ICALauncherType.File, Lanrora.Model.IResource resource = null, string fileLocation = null)
    {
        var launcher = LauncherFactory.GetICALauncher(type);
        launcher.PrepareICA(new LauncherContext { Content = ica, OriginalIcaContent = ica, FileLocation = fileLocation });
        return launcher.Launch("https://store.example.test/launch", "tx-" + Guid.NewGuid(), resource);
    }

    /// <summary>
    /// Example: App("Paint") gives a [WFClient] section, then a [Paint] section with
    /// Address=vda-Paint.example.test, Title=Paint and InitialProgram=#Paint, then extra, which
    /// must end its own lines with CRLF.
    /// </summary>
    public static string App(string title, string extra = "") =>
        $"[WFClient]\r\n[{title}]\r\nAddress=vda-{title}.example.test\r\nTitle={title}\r\nInitialProgram=#{title}\r\n{extra}";

    private static IList<Lanrora.LaunchUtils.CCM.EnumeratedResource> Running() =>
        Lanrora.LaunchUtils.CCM.CCMHelper.GetEnumeratedResources();

    [Theory]
    [InlineData(ICALaunchMethod.CCMWithUrl)]
    [InlineData(ICALaunchMethod.CCMWithoutUrl)]
    public void FileLaunchThroughCCM_WritesTheFileAndReturnsTheHostsSession(ICALaunchMethod method)
    {
        Config.ICALaunchMethod = method;
        string file = Path.Combine(Path.GetTempPath(), "launchutils-tests", Guid.NewGuid() + ".ica");
        SessionIDResourceEventArgs raised = null;
        EventHandler handler = (sender, e) => raised = (SessionIDResourceEventArgs)e;
        // The event is static, so the handler must be detached afterwards or it keeps running in
        // later tests.
        ICAFileLauncher.LaunchFromICAFileEvent += handler;
        var resource = TestStore.Serving(TestSetup.Ica);

        int sessionId = Launch(TestSetup.Ica, resource: resource, fileLocation: file);

        Assert.StartsWith("[Encoding]", File.ReadAllText(file));
        Assert.Contains(Running(), r => r.SessionId == sessionId && r.FriendlyName == "Notepad");
        // The reconnection manager must hold the session with the very resource object that was
        // passed in.
        Assert.Same(resource, HybridReconnectionManager.Instance.GetSessionContext(sessionId).Resource);
        // The launch event may arrive after Launch returns, so wait for it before detaching the
        // handler and asserting.
        TestSetup.WaitFor(() => raised != null);
        ICAFileLauncher.LaunchFromICAFileEvent -= handler;
        Assert.Equal(sessionId, raised.sessionId);
        Assert.Same(resource, raised.resource);
    }

    [Fact]
    public void FileLaunch_WritesIntoTheCacheFolderWhenNoLocationIsGiven()
    {
        var before = DateTime.UtcNow.AddSeconds(-1);

        Launch(App("Paint"));

        Assert.Contains(new DirectoryInfo(Config.GetIcaFileCacheDirectory()).GetFiles("*.ica"),
            f => f.LastWriteTimeUtc >= before && File.ReadAllText(f.FullName).Contains("Title=Paint"));
    }

    [Fact]
    public void FileLaunch_FailsWhenTheFileCannotBeWrittenAndTurnsAHostErrorIntoCCMErrorException()
    {
        // GetTempFileName creates a file, so the combined path has a file as its parent folder and
        // the write fails with an IOException.
        string notAFolder = Path.GetTempFileName();
        Assert.ThrowsAny<IOException>(() => Launch(TestSetup.Ica, fileLocation: Path.Combine(notAFolder, "launch.ica")));

        // With a library path that does not exist the host refuses the launch; the exception
        // carries the host's result code, and no session may be left running.
        Config.ObrotroICAPath = "/nonexistent/CCMSDK.dll";

        var error = Assert.Throws<CCMErrorException>(() => Launch(TestSetup.Ica));

        Assert.Equal(126, error.ErrorCode);
        Assert.Empty(Running());
    }

    [Theory]
    [InlineData(ICALaunchMethod.WfcPath, "{0}")]
    [InlineData(ICALaunchMethod.WfcrunPath, "{0} /param:-x")]
    public void FileLaunchThroughAClientProgram_StartsItWithTheFile(ICALaunchMethod method, string expected)
    {
        Config.ICALaunchMethod = method;
        Config.ObrotroICAPath = TestSetup.ArgumentRecorder(out string recorded);
        string file = Path.Combine(Path.GetDirectoryName(recorded), "launch.ica");

        var launcher = LauncherFactory.GetICALauncher(ICALauncherType.File);
        launcher.PrepareICA(new LauncherContext { Content = TestSetup.Ica, OriginalIcaContent = TestSetup.Ica, CmdLine = "-x", FileLocation = file });
        int sessionId = launcher.Launch("https://store.example.test/launch", "tx-1");

        // A launch through a client program creates no host session, so it reports -1 and the
        // running list stays empty.
        Assert.Equal(-1, sessionId);
        TestSetup.WaitFor(() => File.Exists(recorded));
        // Example: WfcrunPath gets the file path, then /param: joined to CmdLine -x; WfcPath gets
        // only the path.
        Assert.Equal(string.Format(expected, file), File.ReadAllText(recorded).TrimEnd());
        Assert.Empty(Running());
    }

    [Fact]
    public void InMemoryLaunch_StartsTheSessionFromTheContentsThroughCCM()
    {
        // The in-memory launcher accepts only the plain CCM method; the next test shows that
        // CCMWithUrl throws NotSupportedException before any session starts.
        Config.ICALaunchMethod = ICALaunchMethod.CCM;
        SessionIDResourceEventArgs raised = null;
        EventHandler handler = (sender, e) => raised = (SessionIDResourceEventArgs)e;
        InMemoryICALauncher.LaunchResourceEvent += handler;
        var resource = TestStore.Serving(TestSetup.Ica);

        int sessionId = Launch(App("Calc"), ICALauncherType.InMemory, resource);

        // There is no wait here, so this event must already have been raised when Launch returns.
        InMemoryICALauncher.LaunchResourceEvent -= handler;
        Assert.Contains(Running(), r => r.SessionId == sessionId && r.FriendlyName == "Calc");
        Assert.Equal(sessionId, raised.sessionId);
        Assert.Same(resource, HybridReconnectionManager.Instance.GetSessionContext(sessionId).Resource);
    }

    [Fact]
    public void InMemoryLaunch_RefusesEveryOtherMethod()
    {
        Config.ICALaunchMethod = ICALaunchMethod.CCMWithUrl;

        Assert.Throws<NotSupportedException>(() => Launch(App("Calc"), ICALauncherType.InMemory));
        Assert.Empty(Running());
    }

    [Fact]
    public void SessionControl_EndsTheNamedSessionOrApplicationAndRefusesUnknownOnes()
    {
        int first = Launch(App("One"));
        int second = Launch(App("Two"));
        int third = Launch(App("Three"));
        Assert.Equal(3ul, CCM.GetNumberOfActiveSessions(TestSetup.SdkPath));

        Assert.Equal(0, CCM.DisconnectSession(first));
        Assert.Equal(0, CCM.LogoffSession(second));
        int app = CCMHelper.GetCCMICAApplications().Single(a => a.SessionID == third).ApplicationID;
        Assert.Equal(0, CCM.TerminateApplication(app));

        // A disconnected session also leaves the running list, just as a logged-off one does.
        Assert.Equal(new[] { third }, Running().Select(r => r.SessionId));
        // Repeating each call on an id that has already ended must return a nonzero result rather
        // than throw.
        Assert.NotEqual(0, CCM.DisconnectSession(first));
        Assert.NotEqual(0, CCM.LogoffSession(second));
        Assert.NotEqual(0, CCM.TerminateApplication(app));
    }

    [Fact]
    public void SessionControl_EndsAllOrAUsersSessions()
    {
        // The Username and Domain lines in extra set the session's user, which
        // DisconnectUserSessions matches.
        Launch(App("Mine", "Username=alice\r\nDomain=CORP\r\n"));
        int other = Launch(App("Theirs", "Username=bob\r\nDomain=CORP\r\n"));

        Assert.Equal(0, CCM.DisconnectUserSessions(TestSetup.SdkPath, "alice", "CORP"));
        // Distinct is needed because the remaining session is listed once as a session and again
        // for its application.
        Assert.Equal(new[] { other }, Running().Select(r => r.SessionId).Distinct());
        Assert.Equal(0, CCM.DisconnectAllSessions(TestSetup.SdkPath));
        Assert.Equal(0ul, CCM.GetNumberOfActiveSessions(TestSetup.SdkPath));

        Launch(App("Again"));
        Assert.Equal(0, CCM.LogoffAllSessions(TestSetup.SdkPath));
        Assert.Empty(Running());

        Launch(App("Last"));
        CCM.Exit();
        Assert.Empty(Running());
    }

    [Fact]
    public void GetEnumeratedResources_ListsSessionsThenApplicationsInBothCopies()
    {
        int sessionId = Launch(TestSetup.Ica);

        // The session comes first with its server name, then its application with a null server
        // name; both enumerators must give the same order.
        var expected = new (int, string, string)[] { (sessionId, "Notepad", "vda01.example.test:1494"), (sessionId, "Notepad", null) };
        Assert.Equal(expected, Running().Select(r => (r.SessionId, r.FriendlyName, r.ServerName)));
        Assert.Equal(expected, global::LaunchUtils.CCMHelper.GetEnumeratedResources().Select(r => (r.SessionId, r.FriendlyName, r.ServerName)));
    }

    [Fact]
    public void HostEvents_ReachTheSdkStateAndSessionManager()
    {
        int terminated = 0;
        EventHandler<int> onTerminate = (sender, id) => terminated = id;
        SessionManager.Instance.RegisterOnFinalSessionTerminate(onTerminate);

        int sessionId = Launch(TestSetup.Ica);
        int app = CCMHelper.GetCCMICAApplications().Single().ApplicationID;
        // The trace text that SessionManager writes for application events is the signal to wait
        // on before asserting on the SDK state.
        TestSetup.WaitFor(() => TestSetup.Traced($"Application state changed. SessionId: {sessionId}, Event: CCMApplicationEvent_Launch"));
        Assert.True(TestSetup.Traced($"Session state changed. SessionId: {sessionId}, Event: CCMSessionStateEvent_LogOn"));
        Assert.True(TestSetup.Traced("Application Name: Notepad, Title: #Notepad"));
        Assert.Equal(sessionId, CCM.ccmsdk.sessionIDFromSessionEvent);
        Assert.Contains(app, CCM.ccmsdk.applicationIDFromApplicationEvent);

        // Clearing the flag first proves that the second launch raised the sharing event;
        // relaunching the same ICA must return the same session id.
        CCM.ccmsdk.SessionShareingEventReceived = false;
        Assert.Equal(sessionId, Launch(TestSetup.Ica));
        TestSetup.WaitFor(() => TestSetup.Traced($"SessionId1: {sessionId}, SessionId2: {sessionId}"));
        Assert.True(CCM.ccmsdk.SessionShareingEventReceived);

        CCM.LogoffSession(sessionId);
        // Logoff must end in the final terminate event reaching the handler registered at the
        // start, which is then detached.
        TestSetup.WaitFor(() => terminated == sessionId);
        SessionManager.Instance.UnRegisterOnSessionFinalTerminateEvent(onTerminate);
    }
}
