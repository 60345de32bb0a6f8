namespace Lanrora.Model
{
    /// <summary>
    /// A store that hands out ICA files. GetICAFile throws RetryException when the store asks to
    /// be called again later, and CommsError when it cannot serve the file.
    /// </summary>
    public interface IICAProvider : IProvider
    {
        void SetLaunchParam(string launchParam);
        string GetICAFile(string launchUrl, string retryKey, bool allowRetry, ref string url, bool isRequestForPreLaunch, string transactionId);
    }
}
