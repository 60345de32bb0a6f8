/*
 * Pairs a name with a value, both marshaled as native UTF-16 string pointers.
 */
using System.Runtime.InteropServices;

namespace Lanrora.LaunchUtils.CCM
{
    /// <summary>
    /// Field order fixes the native layout, since C# structs default to sequential layout.
    /// </summary>
    public struct NameValuePair
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string Value;
    }
}
