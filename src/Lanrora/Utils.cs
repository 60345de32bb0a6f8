using System;

namespace Lanrora
{
    public static class Utils
    {
        /// <summary>
        /// The index just past the first occurrence of key in text, or -1 when key is absent.
        /// </summary>
        public static int IndexOfEnd(string text, string key)
        {
            int index = text.IndexOf(key, StringComparison.Ordinal);
            return index == -1 ? -1 : index + key.Length;
        }
    }
}
