using System;
using System.Linq;

namespace Lanrora.BaseClassLibrary.Utils
{
    public static class ConfigUtils
    {
        /// <summary>
        /// True when storeUrl starts with one of Config.SSONDisabledStores, in any case.
        /// </summary>
        public static bool CheckToDisableSSON(string storeUrl)
        {
            return Config.SSONDisabledStores.Any(store => storeUrl.StartsWith(store, StringComparison.OrdinalIgnoreCase));
        }
    }
}
