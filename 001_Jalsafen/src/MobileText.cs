/*
 * Tracks one open text-entry id in static state: Open records only the id and clears submitted,
 * Close clears it, and IsOpen and Poll compare ids against it.
 */
using UnityEngine;

namespace Jalsafen
{
    public static class MobileText
    {
        public enum Kind { Text, Email, Password, Code, Chat }

        static string openId;
        static bool submitted;

        public static bool IsOpen(string id)
        {
            return openId == id;
        }

        public static void Open(string id, string label, string value, Kind kind, int max)
        {
            openId = id;
            submitted = false;
        }

        public static void Close()
        {
            openId = null;
        }

        /// <summary>
        /// Poll returns true only while id is the open one; it always reports done as false and
        /// never changes value.
        /// </summary>
        public static bool Poll(string id, ref string value, out bool done)
        {
            done = false;
            if (openId != id)
                return false;

            return true;
        }
    }
}
