using System.Diagnostics;
using Lanrora;
using Lanrora.LaunchUtils;
using Lanrora.LaunchUtils.CCM;

// Launches one ICA file through LaunchUtils against the host stand-ins from stubs/, lists the
// running sessions and applications, and logs the session off.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project examples/Launch -- <file.ica>");
    return 2;
}

Trace.Listeners.Add(new ConsoleTraceListener());
Config.ICALaunchMethod = ICALaunchMethod.CCMWithUrl;
Config.ObrotroICAPath = Path.Combine(AppContext.BaseDirectory, "CCMSDK.dll");
Config.IsNewLaunchExpEnabled = true;

string ica = File.ReadAllText(args[0]);
var launcher = LauncherFactory.GetICALauncher();
launcher.PrepareICA(new LauncherContext { Content = ica, OriginalIcaContent = ica });
int sessionId = launcher.Launch(null, Guid.NewGuid().ToString());
Console.WriteLine($"Session id: {sessionId}");

foreach (var resource in CCMHelper.GetEnumeratedResources())
{
    Console.WriteLine(resource);
}

int result = CCM.LogoffSession(sessionId);
Console.WriteLine($"Logoff result: {result}");
return result;
