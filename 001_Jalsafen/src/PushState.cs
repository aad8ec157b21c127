/*
 * Serializable data for push settings. PushPreferences keeps the rule that returns and news
 * reminders depend on marketing consent, through Normalized, Any and the withdrawal test.
 * PushConfiguration decides per platform whether push is offered (Supports) and, on top of that,
 * whether delivery is on (Sends).
 */
using System;

namespace Jalsafen {
    [Serializable] public sealed class PushPreferences {
        public bool rewards;
        public bool returns;
        public bool news;
        public bool marketing;
        /// <summary>
        /// Member-wise copy; Normalized builds on it, so the original is never changed.
        /// </summary>
        public PushPreferences Copy() => new PushPreferences { rewards = rewards, returns = returns, news = news, marketing = marketing };
        // Returns and news reminders need the marketing consent
        public PushPreferences Normalized() {
            var copy = Copy();
            // Example: {returns, news, marketing off} becomes all three off; rewards is kept as
            // is.
            if (!copy.marketing) copy.returns = copy.news = false;
            return copy;
        }
        /// <summary>
        /// Follows the same rule without normalizing: news alone without marketing counts as
        /// nothing on.
        /// </summary>
        public bool Any => rewards || (marketing && (returns || news));
        // True when no choice is switched on that was off before
        public bool IsWithdrawalOf(PushPreferences old) =>
            old != null && (!rewards || old.rewards) && (!returns || old.returns) && (!news || old.news) && (!marketing || old.marketing);
    }

    [Serializable] public sealed class PushPlatformFlags {
        public bool ios;
        public bool android;
    }

    [Serializable] public sealed class PushConfiguration {
        public int v;
        public int heartbeatSeconds;
        public bool available;
        public bool enabled;
        public string consentVersion;
        public PushPlatformFlags availability;
        public PushPlatformFlags deliveryEnabled;
        /// <summary>
        /// Only "ios" and "android" can pass; any other platform string or null availability gives
        /// false.
        /// </summary>
        public bool Supports(string platform) =>
            v == 1 && available && consentVersion == "push-v1" && availability != null &&
            (platform == "ios" ? availability.ios : platform == "android" && availability.android);
        /// <summary>
        /// Needs everything Supports needs, plus the global enabled flag and the platform's
        /// delivery flag.
        /// </summary>
        public bool Sends(string platform) =>
            Supports(platform) && enabled && deliveryEnabled != null &&
            (platform == "ios" ? deliveryEnabled.ios : deliveryEnabled.android);
    }
}
