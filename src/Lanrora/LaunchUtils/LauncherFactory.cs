/*
 * Builds launchers. GetICALauncher maps a launcher type to a file-based or in-memory ICA launcher,
 * and GetCLLauncher returns a new CLLauncher on each call.
 */
using Lanrora.LaunchUtils.Launcher;
using Lanrora.Logger;

namespace Lanrora.LaunchUtils
{
    /// <summary>
    /// Factory class to create launcher objects.
    /// </summary>
    public class LauncherFactory
    {
        /// <summary>
        /// Creates an ICA launcher based on the specified type or configuration.
        /// </summary>
        public static IICALauncher GetICALauncher(ICALauncherType launcherType = ICALauncherType.Auto)
        {
            // Stays null for an enum value no case handles, so callers get null after an error
            // trace rather than an exception.
            IICALauncher icaLauncher = null;

            switch (launcherType)
            {
                case ICALauncherType.File:
                    icaLauncher = new ICAFileLauncher();
                    break;
                case ICALauncherType.InMemory:
                    icaLauncher = new InMemoryICALauncher();
                    break;
                // The setting is read on every call, so a change affects only launchers created
                // after it.
                case ICALauncherType.Auto:
                    if (Config.ICAInMemoryEnabled)
                        icaLauncher = new InMemoryICALauncher();
                    else
                        icaLauncher = new ICAFileLauncher();
                    break;
                default:
                    Tracer.Launch.Error($"Invalid launcher type - {launcherType}");
                    break;
            }
            return icaLauncher;
        }
        
        public static global::LaunchUtils.Launcher.CLLauncher GetCLLauncher()
        {
            return new global::LaunchUtils.Launcher.CLLauncher();
        }
    }
}
