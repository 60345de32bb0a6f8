using Lanrora.Model;

namespace LaunchUtils.Tests;

/// <summary>
/// The caller's store, account and resource in one: each GetICAFile call takes the next scripted
/// answer, and the last answer repeats.
/// </summary>
public class TestStore : IICAProvider, IResource
{
    private readonly Func<string>[] answers;
    public int Calls;
    public string LaunchParam;

    public TestStore(params Func<string>[] answers)
    {
        this.answers = answers;
    }

    public static TestStore Serving(string ica) => new TestStore(() => ica);

    public string ConfigURL { get; set; } = "https://store.example.test/Store";
    public string ServiceRecordId => "sr-1";
    public string UserName => "alice";
    public bool IsCloudAccount() => false;
    public IProvider Provider => this;
    public Uri IcaLaunchUrl => new Uri(ConfigURL + "/resources/app1/launch");

    public void SetLaunchParam(string launchParam) => LaunchParam = launchParam;

    public string GetICAFile(string launchUrl, string retryKey, bool allowRetry, ref string url, bool isRequestForPreLaunch, string transactionId)
    {
        url = launchUrl;
        return answers[Math.Min(Calls++, answers.Length - 1)]();
    }
}
