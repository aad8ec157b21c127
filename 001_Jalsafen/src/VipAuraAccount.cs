/*
 * Keeps a server-verified copy of the VIP aura cosmetic's state for the current player, character
 * and session, and merges live kill progress into it. Tick runs each frame. It discards state and
 * bumps Generation whenever the player, character, token, availability or VIP entitlement changes,
 * then calls Refresh on schedule. Refresh and Equip run Call, which accepts a reply only if the
 * binding still matches, it passes Valid, and its revision is not older than the held one.
 * Accepted state gets a lease of at most 5 s and a next poll time from VipAuraLeasePolicy05.
 * ApplyProgress and MergeProgress keep the newest revision and kill count across both update
 * paths.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Jalsafen
{
    public static class VipAuraAccount05
    {
        [Serializable] internal sealed class Response { public bool ok; public string error; public State state; }
        [Serializable] public sealed class Progress { public string campaignId; public int accountKills, revision; }
        [Serializable] public sealed class State
        {
            public int v, revision, accountKills, maximumKills;
            public string campaignId, itemId, slot;
            public bool owned, canEquip, equipped, frozen, canAcquire;
            public string acquisitionReason;
            public float goldMix;
            public long acquiredAtMs, locksAtMs, serverNowMs, validUntilMs;
        }
        [Serializable] sealed class EquipRequest { public int charId; public bool equipped; }

        public static State Current { get; private set; }
        public static string Error { get; private set; } = "";
        public static bool Busy { get; private set; }
        /// <summary>
        /// Bumped on any binding or VIP change. Calls and progress tagged with an older value are
        /// ignored.
        /// </summary>
        public static int Generation { get; private set; }
        static string token; static int character; static Player player;
        /// <summary>
        /// acceptedAt starts far in the past, so Fresh is false until a reply is accepted.
        /// </summary>
        static float acceptedAt = -99f, nextPoll, leaseUntil = -99f;
        static bool vipKnown; static bool lastVip;
        static string progressCampaign;
        /// <summary>
        /// The newest progress accepted in this Generation; a revision or generation of -1 means
        /// none is held.
        /// </summary>
        static int progressKills, progressRevision = -1, progressGeneration = -1;

        public static bool Available { get { return Online.SignedIn && Online.CharId > 0 && Player.I && !Game.ChoosingClass && !Game.Trial && !Online.LocalArtReview && !ArtAssets.ValidationMode && !Online.SeatLost; } }
        /// <summary>
        /// The accepted state is at most 30 s old and was fetched for this same player, character
        /// and token.
        /// </summary>
        public static bool Fresh { get { return Available && Current != null && player == Player.I && character == Online.CharId && token == Online.Token && Time.unscaledTime - acceptedAt <= 30f; } }
        /// <summary>
        /// Also needs the lease, which ends at most 5 s after acceptance, and no error, so the aura
        /// disappears soon after polls stop succeeding.
        /// </summary>
        public static bool Show { get { return Fresh && string.IsNullOrEmpty(Error) && Time.unscaledTime < leaseUntil && Current.owned && Current.canEquip && Current.equipped; } }
        public static float Gold { get { return Fresh ? GoldFor(Current.accountKills) : 0f; } }

        /// <summary>
        /// Passes the server's reason through only when it agrees with the owned and canAcquire
        /// flags. E.g. "eligible" with owned true gives "unverified", as do a null state or an
        /// unknown reason.
        /// </summary>
        public static string AcquisitionReason(State state)
        {
            if (state == null) return "unverified";
            switch (state.acquisitionReason)
            {
                case "owned": return state.owned && !state.canAcquire ? "owned" : "unverified";
                case "eligible": return !state.owned && state.canAcquire ? "eligible" : "unverified";
                case "free_trial":
                case "vip_required":
                case "not_started":
                case "closed": return !state.owned && !state.canAcquire ? state.acquisitionReason : "unverified";
                default: return "unverified";
            }
        }

        // Quadratic ramp from light to full gold over 20,000 kills.
        public static float GoldFor(int kills) { float t = Mathf.Clamp01(kills / 20000f); return t * t; }

        // The account total is monotonic for the current campaign revision.
        internal static bool ApplyProgress(Progress p, int characterId)
        {
            State s = Current;
            if (!Fresh || s == null || !s.owned || s.frozen || !string.IsNullOrEmpty(Error) || characterId != character) return false;
            if (p == null || p.campaignId != s.campaignId || p.accountKills < 0 || p.accountKills > s.maximumKills || p.revision < s.revision
                || p.accountKills < s.accountKills || (p.revision == s.revision && p.accountKills != s.accountKills)) return false;
            // Progress ticks are not guaranteed to arrive in order: an old HTTP
            // response can finish after a newer live batch. Keep the newest
            // (revision, accountKills) across idle time and reconnects; a same
            // revision replay must be exact, never merely non-decreasing.
            if (progressGeneration == Generation && progressCampaign == p.campaignId)
            {
                if (p.revision < progressRevision || (p.revision == progressRevision && p.accountKills != progressKills)) return false;
            }
            // Writes straight into Current, so every holder of that State object sees the new
            // count.
            progressCampaign = p.campaignId; progressKills = p.accountKills; progressRevision = p.revision; progressGeneration = Generation;
            s.accountKills = progressKills;
            s.goldMix = GoldFor(progressKills);
            return true;
        }

        static void ResetProgress() { progressCampaign = null; progressKills = 0; progressRevision = progressGeneration = -1; }

        // Equip responses can be slower than online kill progress. Preserve the
        // highest signed account total while landing only the newly accepted
        // owned/equipped envelope; stale kill deltas remain no-ops by number.
        static State MergeProgress(State state)
        {
            if (progressGeneration != Generation || progressCampaign != state.campaignId || !state.owned || state.frozen || state.revision >= progressRevision)
            {
                // A strictly newer revision resets account progress server-side;
                // never let a stale higher kill total mask that new signed state.
                ResetProgress();
                return state;
            }
            if (state.accountKills < progressKills)
            {
                state.accountKills = progressKills;
                state.goldMix = GoldFor(progressKills);
            }
            return state;
        }

        /// <summary>
        /// State is cleared only when something is held or the binding changed. Otherwise an
        /// unavailable tick changes nothing.
        /// </summary>
        public static void Tick()
        {
            if (player != Player.I || character != Online.CharId || token != Online.Token || !Available)
            {
                if (Current != null || Busy || player != Player.I || character != Online.CharId || token != Online.Token)
                {
                    // Every generation/character/session mismatch discards the
                    // memory and invalidates old leases. Action or poll completion
                    // is authoritative; no local timer authors an item state.
                    ++Generation; Current = null; Busy = false; Error = ""; nextPoll = 0f; ResetProgress();
                }
                // Rebinding here makes each mismatch trigger the reset once.
                player = Player.I; character = Online.CharId; token = Online.Token;
            }
            if (!Available) return;
            bool vip = Entitlements.Vip;
            // The first tick and every VIP change bump Generation, drop the lease and poll at
            // once.
            if (!vipKnown || vip != lastVip)
            {
                vipKnown = true; lastVip = vip; ++Generation; ResetProgress();
                Busy = false; leaseUntil = -99f; nextPoll = 0f;
            }
            if (Busy || Time.unscaledTime < nextPoll) return;
            Refresh();
        }

        /// <summary>
        /// Opening the view forces an immediate poll.
        /// </summary>
        public static void ViewOpened() { if (Available) { nextPoll = 0f; if (!Busy) Refresh(); } }
        public static void Refresh()
        {
            if (!Available || Busy || !Online.I) return;
            // The 3-second nextPoll is a fallback; a completed call replaces it through its own
            // timing or Failed.
            Busy = true; nextPoll = Time.unscaledTime + 3f; Online.I.StartCoroutine(Call(false, false));
        }
        public static void Equip(bool equipped)
        {
            if (!Fresh || Busy || !Current.owned || !Current.canEquip || !Online.I) return;
            Busy = true; Online.I.StartCoroutine(Call(true, equipped));
        }

        /// <summary>
        /// Checks that the request's token, character, generation and player are all still current.
        /// </summary>
        static bool Same(string value, int id, Player hero, int generation)
        {
            return Available && hero == Player.I && VipAuraLeasePolicy05.SameBinding(value, id, generation, Online.Token, Online.CharId, Generation);
        }

        static IEnumerator Call(bool equip, bool equipped)
        {
            // Captures the binding at the start, so Same can compare it after the await.
            string value = Online.Token; int id = Online.CharId, generation = Generation; Player hero = Player.I;
            Response response = null;
            float started = Time.unscaledTime;
            try
            {
                string path = equip ? "/api/vip-aura/equip" : "/api/vip-aura?charId=" + id;
                string body = equip ? JsonUtility.ToJson(new EquipRequest { charId = id, equipped = equipped }) : null;
                // response stays null unless the callback runs with a reply.
                yield return Online.VipAuraCall05(equip ? "POST" : "GET", path, body, r => response = r);
                if (!Same(value, id, hero, generation)) yield break;
                if (response == null || !response.ok || !Valid(response.state)) { Failed(); yield break; }
                // Poll and equip can complete out of order; never let the older
                // completion remove the newer server item state.
                if (Current != null && response.state.revision < Current.revision) { Failed(); yield break; }
                Current = MergeProgress(response.state);
                acceptedAt = Time.unscaledTime;
                float roundTrip = acceptedAt - started;
                // E.g. a server window of 5000 ms and a 0.4 s round trip give a 4.6 s lease.
                float remaining = VipAuraLeasePolicy05.Remaining(Current.serverNowMs, Current.validUntilMs, roundTrip);
                leaseUntil = acceptedAt + remaining;
                // For an owned, equipped aura that gives max(0.05, min(5, 4.6 − 0.4 − 0.35)) =
                // 3.85 s; otherwise the next poll is in 30 s.
                nextPoll = acceptedAt + VipAuraLeasePolicy05.PollDelay(Current.owned, Current.equipped, remaining, roundTrip);
                Error = "";
            }
            finally { if (generation == Generation) Busy = false; }
        }

        /// <summary>
        /// Current is kept but the lease is dropped, so Show turns false at once.
        /// </summary>
        static void Failed()
        {
            // No local unlock or progress timer. Retry sooner only to restore a
            // cosmetic equipped aura; idle locked state backs off to 30s.
            leaseUntil = -99f;
            Error = "Could not verify your aura. Retry.";
            nextPoll = Time.unscaledTime + (Current != null && Current.owned && Current.equipped ? 5f : 30f);
        }

        /// <summary>
        /// Checks schema version 1, the expected item and slot, a kill cap of 20,000, and a server
        /// validity window of 0 to 5 s. goldMix must match GoldFor within 0.0002. Equipping
        /// requires ownership and canEquip, and an owned item needs an acquisition time.
        /// </summary>
        public static bool Valid(State s)
        {
            if (s == null || s.v != 1 || s.itemId != "aura_vip_2026" || s.slot != "aura" || string.IsNullOrEmpty(s.campaignId)
                || s.maximumKills != 20000 || s.accountKills < 0 || s.accountKills > 20000 || s.serverNowMs <= 0 || s.locksAtMs <= 0 || s.revision < 0 || s.validUntilMs < s.serverNowMs
                || s.validUntilMs - s.serverNowMs > 5000L || float.IsNaN(s.goldMix) || float.IsInfinity(s.goldMix) || Mathf.Abs(s.goldMix - GoldFor(s.accountKills)) > 0.0002f) return false;
            if ((!s.owned && (s.canEquip || s.equipped)) || (s.equipped && !s.canEquip)) return false;
            return !s.owned || s.acquiredAtMs > 0;
        }
    }

    public static class VipAuraTuning18
    {
        /// <summary>
        /// Reads four clamped config values. The active flame is never below its base, and the
        /// active halo is at least 55% of the halo base. The defaults give 2.6, 2.8, 4.5 and
        /// max(2.475, 2.6) = 2.6.
        /// </summary>
        public static Vector4 Signature { get { float fb = LiveConfig.F("vipAura.flameBase", 2.6f, .5f, 2.6f), fs = Mathf.Max(fb, LiveConfig.F("vipAura.flameS", 2.8f, .5f, 3)), hb = LiveConfig.F("vipAura.haloBase", 4.5f, .5f, 5), hs = Mathf.Max(.55f * hb, LiveConfig.F("vipAura.haloS", 2.6f, .5f, 3)); return new Vector4(fb, fs, hb, hs); } }
        public static float RadiusScale => LiveConfig.F("vipAura.radius", 1.1f, .75f, 1.35f);
        /// <summary>
        /// combo is clamped to 0–1 and blends from the base value to the active one.
        /// </summary>
        public static float Flame(float combo) => Mathf.Lerp(Signature.x, Signature.y, Mathf.Clamp01(combo));
        public static float Halo(float combo) => Mathf.Lerp(Signature.z, Signature.w, Mathf.Clamp01(combo));
        /// <summary>
        /// E.g. a 100-pixel body at combo 0 gives max(1.25, 3.6) × 0.65 × 1.1 ≈ 2.57; results are
        /// clamped to 1.5–24.
        /// </summary>
        public static float Radius(float projectedBodyPixels, float combo) => Mathf.Clamp(Mathf.Max(1.25f, projectedBodyPixels * .036f) * Mathf.Lerp(.65f, 1.2f, Mathf.Clamp01(combo)) * RadiusScale, 1.5f, 24f);
    }

    public static class VipAuraStyle13
    {
        /// <summary>
        /// Rank is clamped to 0–5, so power runs from 0 to 1.
        /// </summary>
        public static float PowerForRank(int styleRank) => ClampRank(styleRank) / 5f;
        // Price grows with the square of the rank.
        public static int WireForRank(int styleRank) { int r = ClampRank(styleRank); return 6 * r * r; }
        static int ClampRank(int rank) => rank < 0 ? 0 : (rank > 5 ? 5 : rank);
    }

    public static class VipAuraLeasePolicy05
    {
        /// <summary>
        /// Server validity in seconds minus the round trip, clamped to 0–5.
        /// </summary>
        public static float Remaining(long serverNow, long validUntil, float roundTrip)
        { return (float)Math.Max(0, Math.Min(5, (validUntil - serverNow) * .001 - Math.Max(0, roundTrip))); }
        /// <summary>
        /// Unowned or unequipped auras poll every 30 s. Otherwise polling runs just before the
        /// lease ends, between 0.05 and 5 s.
        /// </summary>
        public static float PollDelay(bool owned, bool effectiveEquipped, float remaining, float roundTrip)
        { return !owned || !effectiveEquipped ? 30f : (float)Math.Max(.05, Math.Min(5, remaining - Math.Max(0, roundTrip) - .35)); }
        /// <summary>
        /// All three of token, character and generation must match exactly.
        /// </summary>
        public static bool SameBinding(string requestToken, int requestCharacter, int requestGeneration, string currentToken, int currentCharacter, int currentGeneration)
        { return requestToken == currentToken && requestCharacter == currentCharacter && requestGeneration == currentGeneration; }
    }
}
