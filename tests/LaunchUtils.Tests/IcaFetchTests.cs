/*
 * Checks the loop that fetches ICA content from a store. The loop waits out retry requests,
 * reporting progress as it goes, and adds a hidden status indicator for pre-launch. It retries
 * ResourceUnavailable up to five attempts and stops at once on other errors or on cancellation.
 * Each test builds a TestStore from a list of responses and then counts how often it was called.
 */
using Lanrora.LaunchUtils;
using Lanrora.Model;
using Lanrora.Resources;
using Xunit;

namespace LaunchUtils.Tests;

public class IcaFetchTests
{
    /// <summary>
    /// Filled by the UpdateLaunchBox callback with each step and text the loop reports.
    /// </summary>
    private readonly List<(uint progress, string text)> progress = new();

    public IcaFetchTests()
    {
        TestSetup.ResetConfig();
    }

    private string Fetch(TestStore store, bool preLaunch = false, Func<bool> cancelled = null)
    {
        var context = new IcaFetchContext
        {
            StrJasonLaunchParam = "{\"p\":1}",
            LaunchUrl = "https://store.example.test/launch/app1",
            IsRequestForPreLaunch = preLaunch,
            TransactionId = "tx-1",
            LaunchId = 7,
            UpdateLaunchBox = (id, title, step, text, show) => progress.Add((step, text)),
            IsLaunchCancelled = cancelled ?? (() => false),
        };
        return LauncherFactory.GetICALauncher().GetICAFileRetryLoop(store, context, out string url, out _);
    }

    /// <summary>
    /// Builds a response that throws a RetryException asking for a 10 ms wait, which keeps the
    /// retry tests quick.
    /// </summary>
    private static Func<string> Retry(string reason) =>
        () => throw new RetryException { retryKey = "k", retrySpan = TimeSpan.FromMilliseconds(10), retryReason = reason };

    [Fact]
    public void GetICAFileRetryLoop_WaitsOutTheStoresRetriesAndShowsWhy()
    {
        var store = new TestStore(Retry("awaiting-registration"), Retry("powering-on"), Retry(null), () => "[App]\nAddress=vda\n");

        string ica = Fetch(store);

        Assert.Equal("[App]\nAddress=vda\n", ica);
        Assert.Equal(4, store.Calls);
        Assert.Equal("{\"p\":1}", store.LaunchParam);
        // Three retries give three updates, and the final success adds none. A null reason shows
        // the RetrievingICAFile text under the PoweredOnDesktop step.
        Assert.Equal(new[]
        {
            ((uint)Progress.AwaitingRegistration, CommonResource.LaunchProgressUI_AwaitingRegistration),
            ((uint)Progress.PoweredOnDesktop, CommonResource.LaunchProgressUI_PoweringOnDesktop),
            ((uint)Progress.PoweredOnDesktop, CommonResource.LaunchProgressUI_RetrievingICAFile),
        }, progress);
    }

    [Fact]
    public void GetICAFileRetryLoop_HidesTheStatusIndicatorForPreLaunch()
    {
        string ica = Fetch(TestStore.Serving("[App]\r\nAddress=vda\r\nInitialProgram=#App\r\n"), preLaunch: true);

        // HideStatusIndicator=1 is inserted before InitialProgram, and the CRLF endings are kept.
        Assert.Equal("[App]\r\nAddress=vda\r\nHideStatusIndicator=1\r\nInitialProgram=#App\r\n", ica);
    }

    [Fact]
    public void GetICAFileRetryLoop_GivesUpOnResourceUnavailableAfterFiveAttempts()
    {
        var store = new TestStore(() => throw new CommsError(null, "unavailable") { ErrorId = "ResourceUnavailable" });

        var error = Assert.Throws<CommsError>(() => Fetch(store));

        Assert.Equal("ResourceUnavailable", error.ErrorId);
        // A single failing response leads to five calls, so ResourceUnavailable is retried up to
        // five attempts before it is rethrown.
        Assert.Equal(5, store.Calls);
    }

    [Fact]
    public void GetICAFileRetryLoop_StopsOnOtherFailuresCancelAndOtherStoreErrors()
    {
        var failing = new TestStore(() => throw new InvalidOperationException("glitch"), () => "[App]\n");
        Assert.Equal("glitch", Assert.Throws<InvalidOperationException>(() => Fetch(failing)).Message);
        Assert.Equal(1, failing.Calls);

        var refusing = new TestStore(() => throw new CommsError(null, "denied") { ErrorId = "AccessDenied" });
        Assert.Equal("denied", Assert.Throws<CommsError>(() => Fetch(refusing)).Message);
        Assert.Equal(1, refusing.Calls);

        var untouched = TestStore.Serving("[App]\n");
        // Cancellation is checked before the first request, so the store is never called and a
        // CommsError reading Launch cancelled is thrown.
        Assert.Equal("Launch cancelled", Assert.Throws<CommsError>(() => Fetch(untouched, cancelled: () => true)).Message);
        Assert.Equal(0, untouched.Calls);
    }
}
