/*
 * Keeps the set of purchased item IDs reported for the current login. From it, it derives VIP
 * status, hero-slot and bag limits, and which premium classes may be played. Set replaces the
 * whole set and records the session token it came from. Every ownership check also requires the
 * same signed-in token, so data from an earlier login stops counting once the token changes. VIP
 * expiry is a local unscaled-time deadline computed in Set, and in debug builds URL flags and
 * QaForce can override VIP and class ownership.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Jalsafen
{
    public static class Entitlements
    {
        public const string SoulreaperItem = "class_soulreaper";
        public const string AwakenedItem = "class_awakened";
        public const string VipItem = "vip";
        public const int BaseSlots = 4, VipSlots = 8;
        public const int BaseBag = 30, VipBag = 120;
        /// <summary>
        /// Token in effect at the last Set, compared with Online.Token by every check.
        /// </summary>
        static string ownedToken;
        static bool ownedKnown;
        public const string StoreUrl = "https://play-voxel.example/store/";
        /// <summary>
        /// True only after a non-null list was set for the current signed-in token.
        /// </summary>
        public static bool Known { get { return Online.SignedIn && ownedKnown && ownedToken == Online.Token; } }
        static readonly HashSet<string> owned = new HashSet<string>();
        /// <summary>
        /// Unscaled time at which VIP ends, or -1 when there is no VIP item.
        /// </summary>
        static float vipEndsAt = -1f;
        public static void Set(string[] items, long vipLeftMs = 0)
        {
            ownedToken = Online.Token;
            ownedKnown = items != null;
            owned.Clear();
            if (items != null)
                foreach (string id in items)
                    if (!string.IsNullOrEmpty(id)) owned.Add(id);
            // Turns the remaining milliseconds into an absolute deadline: 5,000 ms left at
            // unscaledTime 20 lasts until 25. Zero or negative time left makes the deadline now,
            // so Vip is already false.
            vipEndsAt = owned.Contains(VipItem) ? Time.unscaledTime + Mathf.Max(0f, vipLeftMs / 1000f) : -1f;
        }
        public static bool Vip { get {
            // In debug builds QaForce 0 or 1 forces VIP off or on, while -1 defers to the other
            // checks.
            if (QaForce >= 0 && QaBuild) return QaForce == 1;
            if (QaVip) return true;
            return Online.SignedIn && ownedToken == Online.Token && owned.Contains(VipItem) && Time.unscaledTime < vipEndsAt; } }
        /// <summary>
        /// Seconds of VIP left, or 0 when not VIP.
        /// </summary>
        public static float VipLeft { get { return Vip && vipEndsAt > 0f ? Mathf.Max(0f, vipEndsAt - Time.unscaledTime) : 0f; } }
        public static bool SoulreaperForever {
            get { return Online.SignedIn && ownedToken == Online.Token && owned.Contains(SoulreaperItem); } }
        public static bool AwakenedForever {
            get { return Online.SignedIn && ownedToken == Online.Token && owned.Contains(AwakenedItem); } }
        public static int HeroSlots { get { return Vip ? VipSlots : BaseSlots; } }
        public static int BagSize { get { return Vip ? VipBag : BaseBag; } }
        public static bool Owns(PlayerClass c)
        {
            // Classes other than Soulreaper and Awakened are always owned.
            if (c != PlayerClass.Soulreaper && c != PlayerClass.Awakened) return true;
            if (QaOwns) return true;
            if (c == PlayerClass.Awakened) return AwakenedForever;
            // Soulreaper is available through its own item or an active VIP, whereas Awakened
            // needs its permanent item.
            return Online.SignedIn && ownedToken == Online.Token && (owned.Contains(SoulreaperItem) || Vip);
        }
        static string Url { get { try { return Application.absoluteURL ?? ""; } catch { return ""; } } }
        // Development and disposable-QA hooks: never available in release.
        static bool QaBuild { get { return Debug.isDebugBuild; } }
        /// <summary>
        /// The URL check runs once; -1 means not yet evaluated.
        /// </summary>
        static bool QaOwns { get { if (qaOwns < 0) qaOwns = QaBuild && Url.Contains("qasoul=1") ? 1 : 0; return qaOwns == 1; } }
        static bool QaVip { get { if (qaVip < 0) qaVip = QaBuild && Url.Contains("qavip=1") ? 1 : 0; return qaVip == 1; } }
        static int qaOwns = -1, qaVip = -1;
        public static int QaForce = -1;
        static int qaPick = -2;
        /// <summary>
        /// Returns the digit after qaclass= at most once per run. The first call parses it, and
        /// every call resets the stored value to -1, so later calls return -1.
        /// </summary>
        public static int TakeQaPick() { if (qaPick == -2) { qaPick = -1; string u = Url; int i = u.IndexOf("qaclass="), c;
            if (QaBuild && i >= 0 && int.TryParse(u.Substring(i + 8, 1), out c)) qaPick = c; } int r = qaPick; qaPick = -1; return r; }
        /// <summary>
        /// False on iPhone builds, where no store link is offered.
        /// </summary>
        public static bool CanLinkToStore { get { return Application.platform != RuntimePlatform.IPhonePlayer; } }
    }
}
