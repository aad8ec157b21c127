/*
 * Keeps a local copy of a per-character seasonal pass held on a server, and shortens and wraps
 * display text for chat. BattlePassClient is driven by Tick. Tick notices changes of hero,
 * character or token, bumps a generation counter that retires in-flight coroutines, and schedules
 * Refresh. Every read and write goes through Request and the Send coroutine, so at most one
 * request runs at a time. Send stamps charId and revision, applies awards, state and wardrobe,
 * then clears Busy. ChatText09 splits strings at cached cluster boundaries and cuts, fits or wraps
 * them against a width-measuring function.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Jalsafen
{
    // ---------------- Battle Pass edge client ----------------
    internal sealed class BattlePassClient
    {
        /// <summary>
        /// Send appends each endpoint to this prefix, so "/state" becomes "/api/battle-pass/state".
        /// </summary>
        private const string Path = "/api/battle-pass";

        /// <summary>
        /// Set to the instance that most recently stored a state; the static CombatXpBonus reads
        /// only this one.
        /// </summary>
        private static BattlePassClient activeClient;
        private string token;
        private int charId;
        /// <summary>
        /// Incremented by Tick on every identity change. Send captures it at start and ignores
        /// results once it differs, and only a coroutine with the matching value clears Busy.
        /// </summary>
        private int generation;
        private Player hero;
        /// <summary>
        /// Unscaled time before which Tick will not call Refresh; Refresh, OpenCheckout and Choose
        /// move it forward.
        /// </summary>
        private float nextState;
        /// <summary>
        /// Set 900 seconds ahead by OpenCheckout and zeroed by Send when ownership changes; while
        /// it is in the future, Refresh polls every 5 seconds.
        /// </summary>
        private float watchUntil;
        /// <summary>
        /// Unscaled time at which Current arrived, so Now can advance the server clock locally.
        /// </summary>
        private float receivedAt;
        /// <summary>
        /// True once a state read was attempted for the current identity; reset on identity change
        /// and after a failed read while no season is known.
        /// </summary>
        private bool probed;
        /// <summary>
        /// Last pass.poll value; Refresh uses it as the resting interval with a 60 second floor,
        /// and 0 stops resting polls.
        /// </summary>
        private float poll;

        /// <summary>
        /// Unity's JsonUtility only handles public fields of [Serializable] classes, which is why
        /// every record here is shaped this way.
        /// </summary>
        [Serializable] internal class BonusReward { public string id, name; }
        [Serializable] internal class Reward
        { public string id, kind, name, slot; public int amount, rarity; public BonusReward bonus; }
        [Serializable] internal class Milestone
        { public int level; public Reward free, premium; }
        [Serializable] internal class Mission
        { public string id, title, titleEn, scope; public int target, count, points; public bool claimed; }
        /// <summary>
        /// SelectChapter accepts only a chapter whose number matches and whose unlocked flag is
        /// set.
        /// </summary>
        [Serializable] internal class Chapter
        { public int number, points; public long unlocksAt; public bool unlocked, selected; }
        /// <summary>
        /// PendingFor returns the first row whose level matches.
        /// </summary>
        [Serializable] internal class PendingFree { public int level, charId; }

        [Serializable] internal class Cosmetic
        { public string id, set, slot, name; public int level; }
        [Serializable] internal class Equipped { public string slot, itemId; }

        [Serializable]
        internal class State
        {
            public string seasonId, title;
            /// <summary>
            /// Times are milliseconds on the server clock, the same scale as Now; serverNow is the
            /// server's time when the state was produced.
            /// </summary>
            public long startsAt, endsAt, claimsEndAt, serverNow, boostUntil, nextChapterAt;
            public int charId, points, earnedLevel;
            public int premiumLevel, dailyCompleted, dailyLimit, pendingPoints, xpCharges;
            public int chapter;
            public bool active, claimsOpen;
            /// <summary>
            /// Premium is true when this has any entry. HasSet looks up one key, and Send compares
            /// its length to detect a finished purchase.
            /// </summary>
            public string[] ownedSets;
            /// <summary>
            /// Exposed through PendingCheckout only when its id is non-empty; it then wins over
            /// CurrentQuote and skips the expiry check.
            /// </summary>
            public Quote pendingCheckout;
            public Mission[] missions;
            public Chapter[] chapters;
            public Milestone[] rewards;
            public int[] claimedFree;
            public PendingFree[] pendingFree;
            public Cosmetic[] collection;
            public Equipped[] equipped;
        }

        // The client identifies the package only; it never supplies an amount
        // or country.
        [Serializable] internal class Price { public string id, displayPrice; public int amount; }
        /// <summary>
        /// PrepareCheckout refuses a local quote whose expiresAt is not after Now.
        /// </summary>
        [Serializable] internal class Quote
        {
            public string id, currency, displayPrice, offer;
            public int amount;
            public long expiresAt;
            public string[] sets;
        }

        /// <summary>
        /// A negative selected lets Choose accept any index; otherwise only the already selected
        /// index is accepted.
        /// </summary>
        [Serializable] internal class Choice
        { public int level, selected; public CharSave.SItem[] items; }

        [Serializable] internal class Response
        {
            public bool ok;
            public string error, url, currency;
            public State state;
            public Price[] prices;
            public Quote quote;
            public Choice choice;
            public Activities.Award[] awards;
        }

        /// <summary>
        /// Send overwrites charId and revision before posting, so callers leave them at their
        /// defaults.
        /// </summary>
        [Serializable] internal class Write { public int charId, revision; }
        [Serializable] internal class ChapterWrite : Write { public int chapter; }
        [Serializable] internal class ClaimWrite : Write { public int level; }
        [Serializable] internal class ChoiceWrite : ClaimWrite { public int choice; }
        [Serializable] internal class EquipWrite : Write { public string slot, itemId; }
        [Serializable] internal class OfferWrite : Write { public string[] sets; public string offer; }
        [Serializable] internal class CheckoutWrite : Write { public string quoteId; }
        /// <summary>
        /// Example: serverNow 1,000,000 received at unscaled 10.0 s and read at 12.5 s gives
        /// 1,002,500. Returns 0 when there is no state.
        /// </summary>
        internal long Now
        {
            get
            {
                return Current != null
                    ? Current.serverNow + (long) ((Time.unscaledTime - receivedAt) * 1000.0)
                    : 0;
            }
        }

        internal State Current { get; private set; }
        internal Price[] Prices { get; private set; }
        internal Quote CurrentQuote { get; private set; }
        /// <summary>
        /// A pending checkout with a null or empty id reads as none.
        /// </summary>
        internal Quote PendingCheckout
        {
            get { return Current != null && Current.pendingCheckout != null
                && !string.IsNullOrEmpty(Current.pendingCheckout.id)
                ? Current.pendingCheckout : null; }
        }
        internal Choice PendingChoice { get; private set; }
        internal string CheckoutUrl { get; private set; }
        internal string Error { get; private set; }
        internal bool Busy { get; private set; }
        internal bool WaitingForPayment { get { return Time.unscaledTime < watchUntil; } }
        internal bool Available
        {
            get { return Current != null && !string.IsNullOrEmpty(Current.seasonId); }
        }
        /// <summary>
        /// Needs the server's active flag and Now inside the half-open window from startsAt to
        /// endsAt.
        /// </summary>
        internal bool SeasonActive
        {
            get { return Current != null && Current.active && Now >= Current.startsAt && Now < Current.endsAt; }
        }
        /// <summary>
        /// Same as SeasonActive but bounded by claimsEndAt, so claims can stay open on their own
        /// schedule.
        /// </summary>
        internal bool ClaimsOpen
        {
            get { return Current != null && Current.claimsOpen && Now >= Current.startsAt && Now < Current.claimsEndAt; }
        }
        internal bool BoostActive
        {
            get { return Current != null && Current.boostUntil > Now; }
        }
        /// <summary>
        /// Current is non-null here because ClaimsOpen has already checked it.
        /// </summary>
        internal bool CanActivateBoost
        {
            get { return ClaimsOpen && !BoostActive && Current.xpCharges > 0; }
        }

        // A tenth of the base combat XP, rounded up, while the current hero's boost runs.
        internal static long CombatXpBonus(long baseXp)
        {
            // The static is read once, so the checks and the result refer to the same instance.
            BattlePassClient client = activeClient;
            // Same(client.generation) always matches on the counter, so it only checks that hero,
            // sign-in, token, character and seat are unchanged.
            if (baseXp <= 0 || client == null || !client.Same(client.generation) || !client.BoostActive) return 0;
            // Ceiling of a tenth: 25 gives 2 + 1 = 3, and 30 gives exactly 3.
            return baseXp / 10 + (baseXp % 10 != 0 ? 1 : 0);
        }

        internal static int CombatXpBonus(int baseXp)
        {
            // The bonus for any int is at most 214,748,365, so the cast back to int cannot
            // overflow.
            return (int) CombatXpBonus((long) baseXp);
        }

        internal bool HasSet(string key)
        {
            return Current != null && Current.ownedSets != null
                && Array.IndexOf(Current.ownedSets, key) >= 0;
        }

        /// <summary>
        /// Checks only the free-track list claimedFree.
        /// </summary>
        internal bool HasClaimed(int level)
        {
            return Current != null && Current.claimedFree != null
                && Array.IndexOf(Current.claimedFree, level) >= 0;
        }

        internal PendingFree PendingFor(int level)
        {
            return Current != null && Current.pendingFree != null
                ? Array.Find(Current.pendingFree, delegate (PendingFree row) { return row != null && row.level == level; })
                : null;
        }

        internal bool Premium { get { return Current != null && Current.ownedSets != null && Current.ownedSets.Length > 0; } }

        internal Price FindPrice(string id)
        {
            return Prices == null ? null : Array.Find(Prices, delegate (Price row) { return row != null && row.id == id; });
        }

        // Returns an item id so a saved server-owned cosmetic can be drawn on the
        // predicted local body.
        internal string EquippedItem(string slot)
        {
            Equipped row = Current != null && Current.equipped != null ? Array.Find(Current.equipped,
                delegate (Equipped item) { return item != null && item.slot == slot; }) : null;
            return row != null ? row.itemId : null;
        }

        // The "pass.poll" config interval reconciles server state.
        internal void Tick(bool visible, bool discover)
        {
            // If any condition fails, the wanted identity becomes null and 0, which counts as a
            // change and wipes all state.
            bool usable = Online.I != null && Online.SignedIn && Online.CharId > 0
                && Player.I != null && !Game.Trial && !Online.LocalArtReview
                && !Online.SeatLost;
            Player local = usable ? Player.I : null;
            int id = usable ? Online.CharId : 0;
            string account = usable ? Online.Token : null;
            // Comparing all three captures catches a hero respawn, a character switch or a token
            // refresh.
            if (hero != local || charId != id || token != account)
            {
                // Hands the outgoing hero a null wardrobe before the reference is replaced.
                if (hero != null) SeasonWardrobe.Apply(hero, null);
                hero = local; charId = id; token = account;
                // Sign-out, account change, and a new hero all retire responses
                // and pending coroutines from the previous state.
                generation++; Current = null; Prices = null; ResetQuote();
                PendingChoice = null; Error = null; watchUntil = nextState = 0f; probed = Busy = false;
            }
            // Fast when the panel is visible or when any boost time has been recorded, even an
            // expired one, since only boostUntil > 0 is tested.
            bool fast = visible || (Current != null && Current.boostUntil > 0);
            // Read every tick, so config changes apply without restarting.
            poll = LiveConfig.F("pass.poll", 120f, 0f, 900f);
            // Only a cosmetic-free account with polling disabled rests while the
            // panel is closed.
            bool due = !probed || fast || WaitingForPayment
                || (Current != null && Current.equipped != null && Current.equipped.Length > 0)
                || (discover && !Available) || poll > 0f;
            // Busy keeps requests single-file, and nextState throttles how often state is read.
            if (hero != null && !Busy && Time.unscaledTime >= nextState && due)
                Refresh(fast);
        }

        private void Refresh(bool fast)
        {
            if (hero == null || Busy) return;
            probed = true;
            // The next read is scheduled before sending, so failures also wait. The delay is 5 s
            // while awaiting payment, 16 s when fast with a season, and 300 s with no season.
            // Otherwise it is poll with a 60 s floor, so poll 30 gives 60.
            nextState = Time.unscaledTime + (WaitingForPayment ? 5f
                : (fast && Available ? 16f : (!Available ? 300f : Mathf.Max(60f, poll))));
            Request("/state", null, delegate (Response response)
            {
                // A definite no-season answer drops the state and wardrobe instead of keeping
                // stale data.
                if (response != null && response.state == null && (response.error == "battle_pass_unavailable"
                    || response.error == "not_found"))
                {
                    Current = null;
                    SeasonWardrobe.Apply(hero, null);
                    return;
                }
                // A failed read while no season is known marks the account as unprobed, so due
                // stays true on later ticks.
                if ((response == null || !response.ok) && !Available)
                {
                    probed = false;
                }
            });
        }

        internal void LoadPrices()
        {
            // With a null body this becomes a GET; on failure Prices keep their old value.
            Request("/prices", null, delegate (Response response)
            {
                if (response != null && response.ok) Prices = response.prices;
            });
        }

        internal void ResetQuote()
        {
            CurrentQuote = null; CheckoutUrl = null;
        }

        internal void GetQuote(string[] sets, string offer)
        {
            // Clearing first means a failed request leaves no quote behind.
            ResetQuote();
            Request("/quote", new OfferWrite { sets = sets, offer = offer },
                delegate (Response response)
                {
                    // Only a quote with an id is kept.
                    if (response != null && response.ok && response.quote != null
                        && !string.IsNullOrEmpty(response.quote.id))
                        CurrentQuote = response.quote;
                });
        }

        internal void PrepareCheckout()
        {
            // A server-side pending checkout takes precedence over a locally requested quote.
            Quote quote = PendingCheckout ?? CurrentQuote;
            // A local quote already expired on the server clock is not sent.
            if (string.IsNullOrEmpty(quote != null ? quote.id : null)
                || (PendingCheckout == null && quote.expiresAt <= Now)) return;
            Request("/checkout", new CheckoutWrite { quoteId = quote.id },
                delegate (Response response)
                {
                    Uri uri;
                    // The URL is kept only if it parses as absolute https, with the one expected
                    // checkout host and no user info; otherwise CheckoutUrl stays null.
                    if (response != null && response.ok
                        && Uri.TryCreate(response.url, UriKind.Absolute, out uri)
                        && uri.Scheme == Uri.UriSchemeHttps
                        && uri.Host == "checkout.stripe.com"
                        && string.IsNullOrEmpty(uri.UserInfo)) CheckoutUrl = uri.AbsoluteUri;
                });
        }

        internal void OpenCheckout()
        {
            if (string.IsNullOrEmpty(CheckoutUrl)) return;
            Store.OpenLink(CheckoutUrl);
            // The URL is used once: quote and URL are cleared, the payment watch runs 15 minutes,
            // and the next state read comes in 2 seconds.
            ResetQuote();
            watchUntil = Time.unscaledTime + 900f;
            nextState = Time.unscaledTime + 2f;
        }

        internal void SelectChapter(int chapter)
        {
            // Rejects calls outside the season, reselecting the current chapter, and any chapter
            // not listed as unlocked.
            if (!SeasonActive || Current.chapter == chapter || Current.chapters == null
                || !Array.Exists(Current.chapters, delegate (Chapter row)
            { return row != null && row.number == chapter && row.unlocked; })) return;
            // No callback is needed; Send applies the new chapter from the returned state.
            Request("/chapter", new ChapterWrite { chapter = chapter }, null);
        }

        internal void Claim(int level)
        {
            // saveHero true makes Send save the character first and stop if the save fails.
            // PendingChoice takes whatever choice the server returns, including null.
            Request("/claim", new ClaimWrite { level = level }, delegate (Response response)
            {
                if (response != null && response.ok) PendingChoice = response.choice;
            }, true);
        }

        internal void Choose(int choice)
        {
            Choice offer = PendingChoice;
            // Rejects an absent offer, an out-of-range index, and a different index once one is
            // already selected.
            if (offer == null || offer.items == null || choice < 0 || choice >= offer.items.Length
                || (offer.selected >= 0 && offer.selected != choice)) return;
            Request("/claim", new ChoiceWrite { level = offer.level, choice = choice },
                delegate (Response response)
                {
                    if (response != null && response.ok) PendingChoice = response.choice;
                    else if (response != null && (response.error == "bag_full"
                        || response.error == "choice_already_confirmed"))
                    {
                        // These errors end the offer, so it is closed and a state read is
                        // scheduled 3 seconds later.
                        PendingChoice = null;
                        nextState = Time.unscaledTime + 3f;
                    }
                }, true);
        }

        internal void CloseChoice() { PendingChoice = null; }

        internal void ActivateBoost()
        {
            // An empty Write still sends a POST, and Send fills in its charId and revision.
            if (CanActivateBoost) Request("/boost", new Write());
        }

        internal void Equip(string slot, string itemId)
        {
            // No local checks; the server's reply state updates the wardrobe.
            Request("/equip", new EquipWrite { slot = slot, itemId = itemId });
        }

        private void Request(string endpoint, Write body, Action<Response> result = null, bool saveHero = false)
        {
            // Calls made while another request runs are dropped silently; Send's finally clears
            // Busy.
            if (Busy || hero == null || Online.I == null) return;
            Busy = true; Error = null;
            // The coroutine runs on Online.I with the current generation captured.
            Online.I.StartCoroutine(Send(endpoint, body, result, saveHero, generation));
        }

        // identity + token + seat + the exact captured hero object.
        private bool Same(int version)
        {
            // Requires the captured generation and that the very hero object, token, character and
            // seat are still current.
            return version == generation && hero != null && hero == Player.I && Online.SignedIn
                && token == Online.Token && charId == Online.CharId && !Online.SeatLost;
        }

        // One source of truth for revision and recipient; no caller can submit a
        // different body revision.
        private IEnumerator Send(string endpoint, Write body, Action<Response> done,
            bool saveHero, int version)
        {
            // The finally also runs after each yield break, so Busy is cleared on every exit path
            // of a current coroutine.
            try
            {
                if (saveHero)
                {
                    bool saved = false;
                    yield return Online.SaveBeforeActivity(delegate (bool ok) { saved = ok; });
                    // Identity may change during the save, and a stale coroutine exits without
                    // touching any state.
                    if (!Same(version)) yield break;
                    if (!saved) { Error = "save_failed"; yield break; }
                }
                int revision = Activities.RevisionFor(hero);
                if (body != null) { body.charId = charId; body.revision = revision; }
                // GET example: charId 7, revision 3 and /state give
                // /api/battle-pass/state?charId=7&revision=3. POSTs carry both values in the JSON
                // body.
                string url = Path + endpoint + (body == null
                    ? "?charId=" + charId + "&revision=" + revision : "");
                Response response = null;
                yield return Online.BattlePassCall(body == null ? "GET" : "POST", url,
                    body == null ? null : JsonUtility.ToJson(body), delegate (Response row) { response = row; });
                // Results that arrive after an identity change are discarded and done is not
                // called.
                if (!Same(version)) yield break;
                if (response != null && response.ok)
                {
                    // State for another character is rejected before anything is applied, awards
                    // included, and done is skipped.
                    if (response.state != null && response.state.charId != charId)
                    {
                        Error = "wrong_recipient";
                        yield break;
                    }
                    // Awards are passed on even when there is no state; a refusal sets an error
                    // but the state is still applied.
                    if (!Activities.AcceptBattlePassAwards(response.awards))
                        Error = "reward_sync_required";
                    if (response.state != null)
                    {
                        // A different season cannot reuse the previous quote,
                        // prices or reward choice.
                        if ((Current == null ? null : Current.seasonId) != response.state.seasonId)
                        { ResetQuote(); PendingChoice = null; Prices = null; }
                        // While watching for payment, a change in premiumLevel or in the number of
                        // owned sets ends the watch early.
                        if (WaitingForPayment && Current != null)
                        {
                            bool ownershipChanged = Current.premiumLevel != response.state.premiumLevel
                                || (Current.ownedSets == null ? 0 : Current.ownedSets.Length)
                                != (response.state.ownedSets == null ? 0 : response.state.ownedSets.Length);
                            if (ownershipChanged) watchUntil = 0f;
                        }
                        Current = response.state;
                        // Makes this instance the one CombatXpBonus reads.
                        activeClient = this;
                        // Resets the base for Now to the moment this state arrived.
                        receivedAt = Time.unscaledTime;
                        // An empty `equipped` clears the wardrobe.
                        Dictionary<string, string> worn = new Dictionary<string, string>(StringComparer.Ordinal);
                        // A repeated slot keeps its last item, and rows with an empty slot or item
                        // are skipped.
                        if (Current.equipped != null) foreach (Equipped item in Current.equipped)
                            if (item != null && !string.IsNullOrEmpty(item.slot) && !string.IsNullOrEmpty(item.itemId))
                                worn[item.slot] = item.itemId;
                        SeasonWardrobe.Apply(hero, worn);
                    }
                }
                else Error = response != null && !string.IsNullOrEmpty(response.error) ? response.error : "connection";
                // done also runs on failures, with null or the failed response.
                if (done != null) done(response);
            }
            finally { if (version == generation) Busy = false; }
        }
    }

    // ---- Shared display text primitives ----
    public static class ChatText09
    {
        public const int MapLimit = 120;
        public const int GroupLimit = 240;
        public const int PipLimit = 90;
        /// <summary>
        /// Boundary arrays keyed by the exact string; the whole cache is cleared once it reaches
        /// 256 entries.
        /// </summary>
        private static readonly Dictionary<string, int[]> boundaries = new Dictionary<string, int[]>();

        /// <summary>
        /// Result of Wrap: the rows, the rows joined with \n, and whether anything was shortened or
        /// dropped.
        /// </summary>
        public sealed class Layout
        {
            public readonly string[] lines;
            public readonly string text;
            public readonly bool clipped;
            internal Layout(List<string> rows, bool cut)
            {
                lines = rows.ToArray();
                text = string.Join("\n", lines);
                clipped = cut;
            }
            /// <summary>
            /// Example: 3 lines at 18 gives 54.
            /// </summary>
            public float Height(float lineHeight) { return lines.Length * lineHeight; }
        }

        // Whitespace becomes a single space; other controls, bidi marks and
        // unpaired surrogates are dropped.
        public static string Clean(string value, int maxUtf16)
        {
            if (string.IsNullOrEmpty(value) || maxUtf16 <= 0) return "";
            // The builder is created only at the first character that must change, so untouched
            // input is passed to Limit as it is.
            System.Text.StringBuilder sb = null; int i = 0;
            while (i < value.Length)
            {
                char c = value[i];
                bool pair = char.IsHighSurrogate(c) && i + 1 < value.Length
                    && char.IsLowSurrogate(value[i + 1]);
                bool unpaired = char.IsSurrogate(c) && !pair;
                bool bidi = (c >= '\u202A' && c <= '\u202E')
                    || (c >= '\u2066' && c <= '\u2069') || c == '\u061C'
                    || c == '\u200E' || c == '\u200F' || c == '\uFEFF';
                bool ws = c == '\n' || c == '\r' || c == '\t' || c == '\x85'
                    || c == '\u2028' || c == '\u2029' || c == '\u200B';
                // Every listed case is removed; only the whitespace markers are replaced with a
                // space.
                if (unpaired || bidi || (char.IsControl(c) && !ws) || ws)
                {
                    if (sb == null)
                    {
                        sb = new System.Text.StringBuilder(value.Length);
                        sb.Append(value, 0, i);
                    }
                    // CRLF is one marker; a lone CR is one marker.
                    if (ws && !(c == '\n' && i > 0 && value[i - 1] == '\r')) sb.Append(' ');
                }
                else if (sb != null)
                {
                    sb.Append(c);
                    if (pair) sb.Append(value[i + 1]);
                }
                // Skips the low half of a valid pair, which was already appended.
                if (pair) i++;
                i++;
            }
            // The limit applies to the cleaned length.
            return Limit(sb == null ? value : sb.ToString(), maxUtf16);
        }

        // Drops unpaired surrogates and keeps every valid codepoint.
        private static string Valid(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            System.Text.StringBuilder sb = null;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool pair = char.IsHighSurrogate(c) && i + 1 < value.Length
                    && char.IsLowSurrogate(value[i + 1]);
                if (char.IsSurrogate(c) && !pair)
                {
                    if (sb == null) { sb = new System.Text.StringBuilder(value.Length); sb.Append(value, 0, i); }
                }
                else
                {
                    // Once copying has started, valid characters and both halves of a pair are
                    // appended.
                    if (sb != null) { sb.Append(c); if (pair) sb.Append(value[i + 1]); }
                    if (pair) i++;
                }
            }
            return sb == null ? value : sb.ToString();
        }

        /// <summary>
        /// Returns the code point at i and its length in UTF-16 units; an unpaired surrogate counts
        /// as its own 1-unit value.
        /// </summary>
        private static int Scalar(string value, int i, out int units)
        {
            units = char.IsHighSurrogate(value[i]) && i + 1 < value.Length
                && char.IsLowSurrogate(value[i + 1]) ? 2 : 1;
            return units == 2 ? char.ConvertToUtf32(value[i], value[i + 1]) : value[i];
        }

        /// <summary>
        /// Combining marks, skin tone modifiers, tag characters and the zero-width non-joiner stay
        /// attached to the preceding cluster.
        /// </summary>
        private static bool Extend(string value, int i, int scalar)
        {
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(value, i);
            return category == UnicodeCategory.NonSpacingMark
                || category == UnicodeCategory.SpacingCombiningMark
                || category == UnicodeCategory.EnclosingMark
                || (scalar >= 0x1F3FB && scalar <= 0x1F3FF)
                || (scalar >= 0xE0020 && scalar <= 0xE007F) || scalar == 0x200C;
        }

        private static bool Regional(int scalar) { return scalar >= 0x1F1E6 && scalar <= 0x1F1FF; }

        // Handles standard joiners, variation marks, skin tones, and regional
        // indicator pairs. LF after CR is one line break. An uncommon emoji
        // construction may be overcounted, but it is never split.
        private static int[] Ends(string value)
        {
            int[] cached;
            // A string already split is answered from the cache without rescanning.
            if (boundaries.TryGetValue(value, out cached)) return cached;
            List<int> ends = new List<int>(); int i = 0;
            while (i < value.Length)
            {
                int units, scalar = Scalar(value, i, out units);
                i += units;
                // CR followed by LF is one cluster.
                if (scalar == 13 && i < value.Length && value[i] == '\n') i++;
                // Two regional indicators form one flag; a third starts a new cluster.
                if (Regional(scalar) && i < value.Length && Regional(Scalar(value, i, out units)))
                {
                    i += units;
                }
                // Absorbs trailing extenders. A zero-width joiner also pulls in the next code
                // point, so joined emoji stay in one cluster.
                while (i < value.Length)
                {
                    int mark, next = Scalar(value, i, out mark);
                    if (Extend(value, i, next)) i += mark;
                    else if (next == 0x200D && i + mark < value.Length)
                    {
                        i += mark; Scalar(value, i, out units); i += units;
                    }
                    else break;
                }
                ends.Add(i);
            }
            cached = ends.ToArray();
            if (boundaries.Count >= 256) boundaries.Clear();
            boundaries[value] = cached;
            return cached;
        }

        public static string Limit(string value, int maxUtf16)
        {
            // Null or empty input becomes "" through Valid.
            value = Valid(value); if (maxUtf16 <= 0) return "";
            if (value.Length <= maxUtf16) return value;
            int keep = 0;
            foreach (int end in Ends(value))
            {
                if (end > maxUtf16) break;
                keep = end;
            }
            // If even the first cluster exceeds the limit, the result is empty.
            return keep > 0 ? value.Substring(0, keep) : "";
        }

        // Prefix mode for retained history.
        public static string Prefix(string value, int maxUtf16) { return Limit(value, maxUtf16); }

        /// <summary>
        /// One shared GUIContent is reused for every measurement.
        /// </summary>
        private static readonly GUIContent content = new GUIContent();
        private static float Measure(GUIStyle style, string value)
        {
            content.text = value; return style.CalcSize(content).x;
        }

        public static string FitLine(string value, GUIStyle style, float width)
        {
            return FitLine(value, s => Measure(style, s), width);
        }

        public static string FitLine(string value, Func<string, float> measure, float width)
        {
            value = Valid(value); if (width <= 0f || string.IsNullOrEmpty(value)) return "";
            // The 0.01 tolerance absorbs rounding in measured widths.
            if (measure(value) <= width + 0.01f) return value;
            // If not even the ellipsis fits, nothing is shown.
            if (measure("...") > width + 0.01f) return "";
            int keep = 0;
            foreach (int end in Ends(value))
            {
                // The prefix grows one cluster at a time until prefix plus ellipsis overflows, so
                // the cost grows with the number of clusters.
                if (measure(value.Substring(0, end) + "...") > width + 0.01f) break;
                keep = end;
            }
            // Trailing whitespace before the ellipsis is trimmed; if no cluster fits, the result
            // is just "...".
            return (keep > 0 ? value.Substring(0, keep).TrimEnd() : "") + "...";
        }

        public static Layout Wrap(string value, GUIStyle style, float width, int maxLines = 0)
        {
            return Wrap(value, s => Measure(style, s), width, maxLines);
        }

        public static Layout Wrap(string value, Func<string, float> measure, float width, int maxLines = 0)
        {
            // All line breaks become \n before boundaries are computed, so the cached ends match
            // this string.
            value = Valid(value).Replace("\r\n", "\n").Replace('\r', '\n');
            List<string> rows = new List<string>(); bool cut = false;
            if (value.Length == 0) return new Layout(rows, false);
            width = Mathf.Max(0f, width);
            // at tracks the first cluster end beyond start, so each row scan begins there.
            int[] ends = Ends(value); int start = 0, at = 0;
            while (start < value.Length)
            {
                // A \n at the start of a row yields an empty row.
                if (value[start] == '\n') { rows.Add(""); start++; while (at < ends.Length && ends[at] <= start) at++; continue; }
                // Hard lines are a render boundary.
                int measured = start, candidateSpace = -1;
                // Adds clusters while the row has no line break and still fits the width.
                for (int candidate = at; candidate < ends.Length; candidate++)
                {
                    int end = ends[candidate];
                    if (value.IndexOf('\n', measured, end - measured) >= 0
                        || measure(value.Substring(start, end - start)) > width + 0.01f) break;
                    measured = end;
                    // Records the last fitting position just after whitespace as a word-break
                    // point.
                    if (char.IsWhiteSpace(value[measured - 1])) candidateSpace = measured;
                }
                // Not even one cluster fits: that cluster is shortened with an ellipsis and the
                // layout is marked clipped.
                if (measured == start)
                {
                    int end = at < ends.Length ? ends[at] : value.Length;
                    rows.Add(FitLine(value.Substring(start, end - start), measure, width));
                    cut = true; start = end;
                }
                else
                {
                    // Breaks at the last space only when the row stopped mid-text and a space was
                    // seen; otherwise it breaks mid-word at the last fitting cluster.
                    if (measured < value.Length && value[measured] != '\n'
                        && candidateSpace > start) measured = candidateSpace;
                    rows.Add(value.Substring(start, measured - start).TrimEnd(' ', '\t', '\r'));
                    start = measured;
                }
                while (start < value.Length && (value[start] == ' ' || value[start] == '\t' || value[start] == '\r')) start++;
                if (start < value.Length && value[start] == '\n') start++;
                while (at < ends.Length && ends[at] <= start) at++;
            }
            // A trailing newline adds a final empty row, so "a\n" gives ["a", ""].
            if (value[value.Length - 1] == '\n') rows.Add("");
            // Extra rows are dropped and the last kept row is refitted with " ..." appended. For
            // maxLines 2, rows a, b, c give a and "b ..." when that fits.
            if (maxLines > 0 && rows.Count > maxLines)
            {
                rows.RemoveRange(maxLines, rows.Count - maxLines);
                string last = rows[maxLines - 1];
                rows[maxLines - 1] = FitLine(last + " ...", measure, width);
                cut = true;
            }
            return new Layout(rows, cut);
        }
    }
}
