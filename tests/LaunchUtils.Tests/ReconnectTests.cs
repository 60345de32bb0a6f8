/*
 * Checks session reconnection in two managers, aliased to tell them apart. One manager is driven
 * by the host's begin-reconnect event; the other is called directly with an IPC message. A
 * reconnect fetches the ICA again from the session's stored resource, launches a new session and
 * moves the stored context to the new session ID. Failures are reported to the host with a reason,
 * which the tests read from trace output. The constructor ends leftover sessions so that counts of
 * running resources cover only what a test launched.
 */
using Lanrora.LaunchUtils.CCM;
using Lanrora.Model;
using Lanrora.Model.WebToNativeMigration;
using LaunchUtils.Reconnection;
using Shared;
using Xunit;
using SessionReconnectionManager = Lanrora.LaunchUtils.Reconnection.ReconnectionManager;
using HybridReconnectionManager = LaunchUtils.Reconnection.ReconnectionManager;

namespace LaunchUtils.Tests;

public class ReconnectTests
{
    /// <summary>
    /// Event ID passed to the SDK call that plays a host-side session state event.
    /// </summary>
    private const int BeginSessionReconnect = (int)CCMSessionStateEventID.CCMSessionStateEvent_BeginSessionReconnect;

    public ReconnectTests()
    {
        TestSetup.ResetConfig();
        CCM.LogoffAllSessions(TestSetup.SdkPath);
    }

    /// <summary>
    /// Lists the resources of the sessions currently running.
    /// </summary>
    private static IList<Lanrora.LaunchUtils.CCM.EnumeratedResource> Running() =>
        Lanrora.LaunchUtils.CCM.CCMHelper.GetEnumeratedResources();


    [Fact]
    public void SessionReconnect_FetchesTheIcaAgainRelaunchesAndMovesTheContext()
    {
        var store = TestStore.Serving(HostTests.App("Word"));
        int sessionId = HostTests.Launch(HostTests.App("Word"), resource: store);
        var manager = SessionReconnectionManager.Instance;

        // The raise returns zero and the reconnect then runs asynchronously, so the test polls for
        // the context to move.
        Assert.Equal(0, TestSetup.CCMRaiseSessionStateEvent(sessionId, BeginSessionReconnect));

        // Done once the old ID has no context and some context points at the same store.
        TestSetup.WaitFor(() => !manager.HasSessionContext(sessionId) && manager.GetAllSessionContexts().Any(c => c.Resource == store));
        var moved = manager.GetAllSessionContexts().Single(c => c.Resource == store);
        Assert.Equal(1, store.Calls);
        Assert.Contains(Running(), r => r.SessionId == moved.SessionId && r.FriendlyName == "Word" && r.ServerName != null);
        // The relaunch is a new session, so the moved context carries a new ID.
        Assert.NotEqual(sessionId, moved.SessionId);
    }

    [Fact]
    public void SessionReconnect_DropsASecondRequestWhileTheFirstRuns()
    {
        var fetching = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        // The store signals when it is called and then blocks until released, which holds the
        // first reconnect inside its fetch.
        var store = new TestStore(() => { fetching.Set(); release.Wait(); return HostTests.App("Word"); });
        int sessionId = HostTests.Launch(HostTests.App("Word"), resource: store);
        var manager = SessionReconnectionManager.Instance;

        TestSetup.CCMRaiseSessionStateEvent(sessionId, BeginSessionReconnect);
        Assert.True(fetching.Wait(TimeSpan.FromSeconds(10)));
        // Raised while the first reconnect is blocked in the store, so the manager is expected to
        // refuse it.
        TestSetup.CCMRaiseSessionStateEvent(sessionId, BeginSessionReconnect);
        TestSetup.WaitFor(() => TestSetup.Traced($"Reconnection already in progress for session: {sessionId}"));
        // Leaves time in which a second reconnect, had it started, would have made a store call
        // that the final count catches.
        Thread.Sleep(100);

        Assert.True(manager.IsReconnectionInProgress(sessionId));
        release.Set();
        TestSetup.WaitFor(() => !manager.IsReconnectionInProgress(sessionId));
        // A single call shows the dropped request never fetched.
        Assert.Equal(1, store.Calls);
    }

    [Fact]
    public void SessionReconnect_WaitsOutAStoreThatAsksToRetry()
    {
        var store = new TestStore(
            () => throw new RetryException { retrySpan = TimeSpan.FromMilliseconds(10), retryReason = "powering-on" },
            () => HostTests.App("Word"));
        int sessionId = HostTests.Launch(HostTests.App("Word"), resource: store);
        var manager = SessionReconnectionManager.Instance;

        TestSetup.CCMRaiseSessionStateEvent(sessionId, BeginSessionReconnect);

        TestSetup.WaitFor(() => !manager.HasSessionContext(sessionId) && manager.GetAllSessionContexts().Any(c => c.Resource == store));
        // The RetryException asks for a 10 ms wait, after which the second response succeeds.
        Assert.Equal(2, store.Calls);
    }

    [Fact]
    public void SessionReconnect_NotifiesTheHostWhyItFailed()
    {
        int noContext = HostTests.Launch(HostTests.App("A"), resource: TestStore.Serving(HostTests.App("A")));
        // Removing the context makes this session fail with no context found.
        SessionReconnectionManager.Instance.RemoveSessionContext(noContext);
        // The provider of WebOnlyResource is reported as not supporting ICA.
        int noIcaProvider = HostTests.Launch(HostTests.App("B"), resource: new WebOnlyResource());
        int storeError = HostTests.Launch(HostTests.App("C"), resource: new TestStore(() => throw new CommsError(null, "store down")));

        foreach (int sessionId in new[] { noContext, noIcaProvider, storeError })
        {
            TestSetup.CCMRaiseSessionStateEvent(sessionId, BeginSessionReconnect);
        }

        TestSetup.WaitFor(() => TestSetup.Traced($"Successfully notified reconnect failure for session: {noContext}, Reason: No session context found"));
        TestSetup.WaitFor(() => TestSetup.Traced($"Successfully notified reconnect failure for session: {noIcaProvider}, Reason: Provider does not support ICA"));
        TestSetup.WaitFor(() => TestSetup.Traced($"Successfully notified reconnect failure for session: {storeError}, Reason: Communication error during ICA file retrieval for reconnection: store down"));
        // All three original sessions keep running after their reconnects fail.
        Assert.Equal(3, Running().Count(r => r.ServerName != null));
    }

    [Fact]
    public async Task FailedReconnect_TellsTheHostOnceWithTheReasonOfThePathThatFailed()
    {
        // Launched with no resource, so the event-driven path reports No resource available.
        int noResource = HostTests.Launch(HostTests.App("D"));
        TestSetup.CCMRaiseSessionStateEvent(noResource, BeginSessionReconnect);
        TestSetup.WaitFor(() => TestSetup.Traced($"Reconnection failed for session: {noResource} using method")
            && !SessionReconnectionManager.Instance.IsReconnectionInProgress(noResource));

        int resourceNotFound = HostTests.Launch(HostTests.App("E"));
        HybridReconnectionManager.Instance.RemoveSessionContext(resourceNotFound);
        // The context is removed and no global state is passed, so looking up {app9} traces a
        // NullReferenceException and the direct path reports No resource available.
        await HybridReconnectionManager.Instance.Reconnect(new AcrSrReconnectIpcMessage { SessionId = resourceNotFound, ResourceId = "{app9}" }, null, null, null, null, null);

        Assert.True(TestSetup.Traced("Error in GetResourceAsync for resourceId '{app9}', storeUrl '': Object reference not set to an instance of an object.: System.NullReferenceException"));
        // Each session gets the reason of the path that failed, not the generic Reconnection
        // failed.
        foreach (int sessionId in new[] { noResource, resourceNotFound })
        {
            Assert.True(TestSetup.Traced($"notified reconnect failure for session: {sessionId}, Reason: No resource available"));
            Assert.False(TestSetup.Traced($"notified reconnect failure for session: {sessionId}, Reason: Reconnection failed"));
        }
    }

    [Fact]
    public async Task HybridReconnect_RelaunchesFromTheStoredContext()
    {
        var store = TestStore.Serving(HostTests.App("Word"));
        int sessionId = HostTests.Launch(HostTests.App("Word"), resource: store);

        // Only a session ID is given, so the relaunch uses the stored context.
        await HybridReconnectionManager.Instance.Reconnect(new AcrSrReconnectIpcMessage { SessionId = sessionId }, null, null, null, null, null);

        var moved = HybridReconnectionManager.Instance.GetAllSessionContexts().Single(c => c.Resource == store);
        Assert.NotEqual(sessionId, moved.SessionId);
        Assert.False(HybridReconnectionManager.Instance.HasSessionContext(sessionId));
        Assert.Contains(Running(), r => r.SessionId == moved.SessionId && r.FriendlyName == "Word");
    }

    [Fact]
    public async Task HybridReconnect_MigratesTheAccountAndRefreshesTheStoreToFindTheResource()
    {
        var workspace = new Workspace(TestStore.Serving(HostTests.App("Word")));
        // Session 4242 has no stored context, so the resource must be found through the store
        // named in the message.
        var message = new AcrSrReconnectIpcMessage { SessionId = 4242, ResourceId = "app1", StoreUrl = "https://store.example.test", GatewayUrl = "https://gw.example.test" };

        // The workspace serves as both global state and migration controller. It also supplies
        // Refresh and the actions that subscribe and unsubscribe the Refreshed handler.
        await HybridReconnectionManager.Instance.Reconnect(message, workspace, workspace, workspace.Refresh,
            handler => workspace.Refreshed += handler, handler => workspace.Refreshed -= handler);

        Assert.Equal(new[] { "migrate", "refresh" }, workspace.Steps);
        var context = HybridReconnectionManager.Instance.GetAllSessionContexts().Single(c => c.Resource == workspace.Store);
        Assert.Contains(Running(), r => r.SessionId == context.SessionId && r.FriendlyName == "Word");
        // The handler subscribed during the reconnect is unsubscribed before Reconnect finishes.
        Assert.Null(workspace.Refreshed);
    }

    /// <summary>
    /// Implements only IResource and IProvider and is its own provider, so reconnection reports it
    /// as not supporting ICA.
    /// </summary>
    private sealed class WebOnlyResource : IResource, IProvider
    {
        public IProvider Provider => this;
        public Uri IcaLaunchUrl => new Uri("https://web.example.test/launch");
        public string ConfigURL => "https://web.example.test";
        public string ServiceRecordId => null;
        public string UserName => null;
        public bool IsCloudAccount() => true;
    }

    /// <summary>
    /// The caller's global state and account migration: the store is found only after migration,
    /// and the resource only after a refresh.
    /// </summary>
    private sealed class Workspace : IGlobalState, IWebToNativeAccountMigrationController
    {
        public readonly TestStore Store;
        public readonly List<string> Steps = new();
        /// <summary>
        /// Set by the reconnect's subscribe action. Migration and Refresh both invoke it directly,
        /// so each must run while a handler is subscribed.
        /// </summary>
        public ResourceRefreshCompletionHandler Refreshed;
        private IProvider provider;
        private IResource resource;

        public Workspace(TestStore store)
        {
            Store = store;
            // The store's ConfigURL is set under the same host as the message's StoreUrl.
            store.ConfigURL = "https://store.example.test/Store";
        }

        /// <summary>
        /// Returns the resource only for app1, and only once Refresh has set it; before then the
        /// lookup yields null.
        /// </summary>
        public IResource GetResourceByPublisherResourceId(string resourceId) => resourceId == "app1" ? resource : null;

        /// <summary>
        /// Null until migration, so the store is only found after MigrateAccountFromWebToNative.
        /// </summary>
        public IProvider GetProvider(IGlobalState globalState, string storeUrl, string gatewayUrl) => provider;

        public bool MigrateAccountFromWebToNative(IGlobalState globalState, string storeUrl, string gatewayUrl)
        {
            Steps.Add("migrate");
            provider = Store;
            Refreshed(new List<IProvider> { Store }, default, default);
            return true;
        }

        public void Refresh(IProvider refreshed)
        {
            // Records whether the refresh was for this store, which the test checks through Steps.
            Steps.Add(refreshed == Store ? "refresh" : "refresh without the store");
            resource = Store;
            Refreshed(new List<IProvider> { Store }, default, default);
        }
    }
}
