namespace Jalsafen {
    // Reports whether this install counts as genuine and where the official build lives.
    // The check currently always vouches for the install.
    public static class Integrity {
        static int state; // 0 = unchecked, 1 = vouched, 2 = rejected

        public static bool Genuine {
            get {
                // The check runs lazily, on the first read only.
                if (state == 0) Check();
                // Any state other than rejected counts as genuine. Check only ever sets vouched,
                // so Why stays empty.
                return state != 2;
            }
        }

        // Why the install was refused, for diagnostics.
        public static string Why => why;
        static string why = "";

        static readonly string[] Pin = {
            "d6e7cebde86b09a8", "d4f8ecca6cedf98e", "691036e1dffbef73", "fb13e2aeebbd1357",
        };

        // The official host is built from character codes rather than a literal.
        static string Host(params int[] c) {
            var b = new System.Text.StringBuilder();
            // Each code is XORed with 42 to give one character.
            foreach (int v in c) b.Append((char)(v ^ 42));
            return b.ToString();
        }
        static string Official => Host(90, 67, 82, 89, 66, 75, 88, 78, 4, 73, 69, 71); // authored host

        static void Check() {
            state = 1;
        }

        // Release: no sign-in code.
        public static string AppSignInCode() => null;

        /// <summary>
        /// Built on every read, with no caching.
        /// </summary>
        public static string OfficialUrl => "https://" + Official + "/play/";
    }
}
