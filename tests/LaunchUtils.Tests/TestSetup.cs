using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Lanrora;
using Lanrora.LaunchUtils.Utils;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LaunchUtils.Tests;

public static class TestSetup
{
    public const string Ica =
        "[WFClient]\r\nVersion=2\r\n\r\n[ApplicationServers]\r\nNotepad=\r\n\r\n[Notepad]\r\n" +
        "Address=vda01.example.test:1494\r\nTitle=Notepad\r\nInitialProgram=#Notepad\r\n" +
        "LaunchReference=REF1\r\nSessionsharingKey=share-1\r\n\r\n[Compress]\r\nDriver=Compress\r\n";

    private static readonly ConcurrentQueue<string> traceLines = new();

    static TestSetup()
    {
        Trace.Listeners.Add(new TraceLines());
    }

    /// <summary>
    /// The CCM SDK stand-in that the test project's build puts beside the tests.
    /// </summary>
    public static string SdkPath => Path.Combine(AppContext.BaseDirectory, "CCMSDK.dll");

    /// <summary>
    /// Puts every setting the tests touch back to its plain value, launching through the
    /// stand-ins with every event subscribed.
    /// </summary>
    public static void ResetConfig()
    {
        Config.ICALaunchMethod = ICALaunchMethod.CCMWithUrl;
        Config.ObrotroICAPath = SdkPath;
        Config.IsNewLaunchExpEnabled = true;
        Config.AADSSOEnabled = true;
        Config.ICAInMemoryEnabled = false;
        Config.ObrotroReceiverAnalytics = false;
        Config.DisableSessionSharing = false;
        Config.LiveInDesktopMode = false;
        Config.RewriteICAForLiveInDesktopMode = false;
        Config.SSONDisabledStores.Clear();
        Config.STALeaseFallbackEnabled = false;
        LaunchUtility.EUEMTimestamps = null;
    }

    /// <summary>
    /// A program that writes the arguments it is started with to the recorded file.
    /// </summary>
    public static string ArgumentRecorder(out string recorded)
    {
        string folder = Directory.CreateTempSubdirectory("launchutils-program").FullName;
        string program = Path.Combine(folder, "record.sh");
        recorded = Path.Combine(folder, "args");
        File.WriteAllText(program, $"#!/bin/sh\necho \"$@\" > {recorded}.tmp\nmv {recorded}.tmp {recorded}\n");
        File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return program;
    }

    public static bool Traced(string text) => traceLines.Any(line => line.Contains(text));

    public static void WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(20);
        }
        Assert.True(condition());
    }

    /// <summary>
    /// Plays the host telling of a session state (stand-in export).
    /// </summary>
    [DllImport("CCMSDK.dll")]
    public static extern int CCMRaiseSessionStateEvent(int sessionId, int eventId);

    private sealed class TraceLines : TraceListener
    {
        public override void Write(string message) => traceLines.Enqueue(message);
        public override void WriteLine(string message) => traceLines.Enqueue(message);
    }
}
