/*
 * Lists three launcher kinds, File, InMemory and Auto, valued 0 to 2.
 */
namespace Lanrora.LaunchUtils
{
    public enum ICALauncherType
    {
        File,
        InMemory,
        Auto
    }
}
