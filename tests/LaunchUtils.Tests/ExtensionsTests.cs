/*
 * Checks that DownloadClient strips spaces, splits the client list on commas, bars and semicolons,
 * joins the entries with hyphens after the configured prefix, and opens the result in the
 * configured browser.
 */
using Lanrora;
using Lanrora.LaunchUtils;
using Xunit;

namespace LaunchUtils.Tests;

public class ExtensionsTests
{
    [Fact]
    public void DownloadClient_OpensTheBrowserAtTheDownloadPageForTheCleanedClientList()
    {
        Config.WebBrowser = TestSetup.ArgumentRecorder(out string recorded);
        Config.ExtensionDownloadWebSitePrefix = "https://downloads.example.test/get?clients=";

        Extensions.DownloadClient(" android, ios|rade ;");

        TestSetup.WaitFor(() => File.Exists(recorded));
        Assert.Equal("https://downloads.example.test/get?clients=android-ios-rade", File.ReadAllText(recorded).TrimEnd());
    }
}
