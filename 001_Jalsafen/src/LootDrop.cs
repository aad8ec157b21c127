/*
 * Spawns, animates and collects ground loot: items and gold that arc out from a point, bob in
 * place and are taken when the local player comes close. Locally rolled drops enter through
 * SpawnItem or SpawnGold; SpawnItem may turn a filtered item into gold. SpawnRaw then builds the
 * voxel model, ground glow, sigil rings, light column and arrival showcase for an item.
 * Server-shared drops arrive as SharedLootDrop snapshots through SyncShared, which keeps static
 * dictionaries of live and pending ids, and TickSharedSpawn creates at most two queued entries per
 * call; those drops are claimed through CoreSharedLoot instead of being picked up locally. Each
 * enabled drop sits in the static All list, and Update runs the flight, the held-frame aura and
 * the pickup check every frame, while beam meshes and banded light materials are cached in static
 * dictionaries so drops with the same look reuse them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>A dropped item (or gold) lying on the ground, gently bobbing until picked up.</summary>
    public class LootDrop : MonoBehaviour
    {
        /// <summary>
        /// Static time gate shared by every drop, so the re-entry and bag-full hints float at most
        /// once every 2 or 3 seconds of unscaled time, not once per drop per frame.
        /// </summary>
        static float sharedFullHintAt;
        /// <summary>
        /// The server entry this drop mirrors. A non-null value makes TickShared take over pickup,
        /// keeps Make from scattering the landing point, and lets ReleaseShared unregister the drop
        /// on disable.
        /// </summary>
        SharedLootDrop sharedProjection;
        public Item item;
        public int gold;
        /// <summary>
        /// Part of the gold that counts as recovered, clamped to 0..gold in SpawnGold; at pickup it
        /// is reported as "gold_recovered" and only the rest as "gold_source".
        /// </summary>
        int recoveredGold;
        /// <summary>
        /// Set when an item is spawned while restoring and is not shared; such an item skips
        /// AutoSell at pickup and is logged as "loot_recovered" with cause "death_recovery".
        /// </summary>
        bool recoveredItem;
        /// <summary>
        /// Arc start (0.8 above the spawn point) and resting point, whose y Make forces to 0 so the
        /// flight ends on the ground plane.
        /// </summary>
        Vector3 from, to;
        /// <summary>
        /// t runs the 0.5 s flight; life counts seconds since spawn and drives the bob, the aura
        /// phase and the 0.75 s delay before pickup.
        /// </summary>
        float t, life;
        const float FlyTime = 0.5f;
        /// <summary>
        /// The item or coin model: tumbled during flight, bobbed and stepped round afterwards, and
        /// handed to PickupFly when the item is taken.
        /// </summary>
        Transform model;
        /// <summary>
        /// Keeps the landing fanfare for items to a single play.
        /// </summary>
        bool announced;
        public bool CanonicalShared { get { return sharedProjection != null; } }
        public string CanonicalDropId { get { return sharedProjection?.dropId ?? ""; } }
        /// <summary>
        /// dropId to live shared drop. Entries whose GameObject was destroyed are cleared by the
        /// next SyncShared.
        /// </summary>
        static readonly Dictionary<string, LootDrop> sharedDrops = new Dictionary<string, LootDrop>();
        /// <summary>
        /// Latest snapshot entry for each shared id that is not spawned yet.
        /// </summary>
        static readonly Dictionary<string, SharedLootDrop> sharedPending = new Dictionary<string, SharedLootDrop>();
        /// <summary>
        /// Arrival order of pending ids, so TickSharedSpawn spawns oldest first; each id appears at
        /// most once.
        /// </summary>
        static readonly List<string> sharedQueue = new List<string>();
        /// <summary>
        /// Scratch set of ids present in the current snapshot; it and sharedRemove are static and
        /// cleared per call to avoid allocating on each sync.
        /// </summary>
        static readonly HashSet<string> sharedSeen = new HashSet<string>();
        static readonly List<string> sharedRemove = new List<string>();
        /// <summary>
        /// Makes the known shared set match the given snapshot. Each accepted entry either
        /// refreshes the live drop in place or overwrites the pending copy, and a new id is queued
        /// once. Then live drops missing from the snapshot are destroyed, missing pending ids are
        /// dropped and the queue is pruned. Example: live {A}, pending {B}, snapshot {B, C}: A is
        /// destroyed, B's pending entry is replaced but not queued twice, C is queued behind B.
        /// </summary>
        public static void SyncShared(System.Collections.Generic.IEnumerable<SharedLootDrop> entries)
        {
            sharedSeen.Clear();
            foreach (var entry in entries)
            {
                // A skipped entry never reaches sharedSeen, so an entry that turns ineligible or
                // invalid also has its existing live or pending copy removed below.
                if (entry == null || !entry.eligible || entry.item == null || !SharedLootClientState.ValidItem(entry.item)) continue;
                // Player-transfer drops exist only while PvP drops are live; when they are off,
                // such entries count as absent and any shown copy disappears.
                if (entry.playerTransfer && !Net.PvpDropLive) continue;
                sharedSeen.Add(entry.dropId);
                LootDrop live;
                // The "&& live" test uses Unity's destroyed-object check, so an id whose object
                // was destroyed falls to the pending path and is spawned again; its stale
                // dictionary entry is cleared by the removal pass below.
                if (sharedDrops.TryGetValue(entry.dropId, out live) && live) live.sharedProjection = entry;
                else
                {
                    // Only a newly pending id is queued, so repeated syncs never duplicate it in
                    // sharedQueue; the stored entry is still replaced with the newest data.
                    if (!sharedPending.ContainsKey(entry.dropId)) sharedQueue.Add(entry.dropId);
                    sharedPending[entry.dropId] = entry;
                }
            }
            sharedRemove.Clear();
            // Ids are collected first and removed afterwards because changing a Dictionary while
            // enumerating it throws.
            foreach (var pair in sharedDrops) if (!sharedSeen.Contains(pair.Key) || !pair.Value) sharedRemove.Add(pair.Key);
            // The bool cast is Unity's alive check: destroyed drops are only unregistered, live
            // ones are destroyed as well.
            foreach (var id in sharedRemove) { var live = sharedDrops[id]; sharedDrops.Remove(id); if ((bool)live) Object.Destroy(live.gameObject); }
            sharedRemove.Clear();
            // Same collect-then-remove pattern for pending ids that the snapshot no longer lists.
            foreach (var id in sharedPending.Keys) if (!sharedSeen.Contains(id)) sharedRemove.Add(id);
            foreach (var id in sharedRemove) sharedPending.Remove(id);
            // Keeps the queue limited to ids that are still pending.
            sharedQueue.RemoveAll(delegate(string id) { return !sharedPending.ContainsKey(id); });
        }
        /// <summary>
        /// Spawns at most two queued shared drops per call, oldest first, spreading the cost of
        /// building models over calls. An id is dequeued and dropped from pending even when it is
        /// then skipped because the world is not ready or the entry has expired by server time; if
        /// a later SyncShared still lists it, it is pending and queued again.
        /// </summary>
        public static void TickSharedSpawn()
        {
            for (int n = 0; n < 2 && sharedQueue.Count > 0; n++)
            {
                var id = sharedQueue[0]; sharedQueue.RemoveAt(0);
                SharedLootDrop entry;
                if (!sharedPending.TryGetValue(id, out entry)) continue;
                sharedPending.Remove(id);
                // Expiry is compared with CoreSharedLoot.ServerNow rather than local time,
                // matching the check TickShared uses before claiming.
                if (!CoreSharedLoot.WorldReady || entry.expiresAt <= CoreSharedLoot.ServerNow) continue;
                // Spawns at the entry's x and z on the ground; passing the entry keeps Make from
                // scattering the landing point. The cause is "player_drop" for player transfers,
                // otherwise "shared_monster".
                sharedDrops[id] = SpawnRaw(new Vector3(entry.x, 0, entry.z), CharSave.UnpackLook(entry.item), entry.playerTransfer ? "player_drop" : "shared_monster", entry);
            }
        }
        /// <summary>
        /// Unregisters only when the dictionary still maps this id to this very instance, so
        /// disabling an older copy never removes a newer drop registered under the same id.
        /// </summary>
        void ReleaseShared() { LootDrop live; if (sharedProjection != null && sharedDrops.TryGetValue(sharedProjection.dropId, out live) && live == this) sharedDrops.Remove(sharedProjection.dropId); }
        /// <summary>
        /// Returns false only for drops that are not shared, letting Update run the local pickup;
        /// for a shared drop it always returns true, whether or not it claims. Checks run in order:
        /// hints, the player-transfer gate, request, expiry and range, the reserved recipient, then
        /// the filter and AutoSell decision (0 keep, 1 filtered, 2 autosell). A keep with a full
        /// bag only shows a hint; otherwise the claim is sent.
        /// </summary>
        bool TickShared(Player player, Vector3 distance)
        {
            if (sharedProjection == null) return false;
            // Squared distance is compared with the squared radius to avoid a square root; a
            // radius of 2 accepts sqrMagnitude up to 4.
            var range = distance.sqrMagnitude <= sharedProjection.pickupRadius * sharedProjection.pickupRadius;
            // In range and past the gate, the re-entry hint wins and repeats every 3 s; otherwise
            // a "bag_full" error from this drop's last claim repeats every 2 s.
            if (range && Time.unscaledTime >= sharedFullHintAt)
            {
                if (CoreSharedLoot.NeedsReentry)
                {
                    sharedFullHintAt = Time.unscaledTime + 3f;
                    Hud.Float(player.Pos + Vector3.up * 2.2f, "Re-enter your hero to synchronize rewards.", Color.red, 0.8f);
                }
                else if (CoreSharedLoot.PendingDropId == sharedProjection.dropId && CoreSharedLoot.LastErrorCode == "bag_full")
                {
                    sharedFullHintAt = Time.unscaledTime + 2f;
                    Hud.Float(player.Pos + Vector3.up * 2.2f, "Inventory full! (I to manage)", Color.red, 0.8f);
                }
            }
            // A player transfer is never claimed while PvP drops are off, or while CoreSharedLoot
            // asks to skip the automatic pickup of the player's own drop.
            if (sharedProjection.playerTransfer && (!Net.PvpDropLive || CoreSharedLoot.SkipAutoPickupOfOwnDrop(sharedProjection.dropId, range))) return true;
            // No claim while requests are blocked, once the entry has expired by server time, or
            // while the player is outside the pickup radius.
            if (!CoreSharedLoot.CanRequest || sharedProjection.expiresAt <= CoreSharedLoot.ServerNow || distance.sqrMagnitude > sharedProjection.pickupRadius * sharedProjection.pickupRadius) return true;
            // A recipient id above zero reserves the drop for one account and character; anyone
            // else, or a player with no account, never claims it.
            if (sharedProjection.recipientAccountId > 0 && (Online.Account == null || sharedProjection.recipientAccountId != Online.Account.id || sharedProjection.recipientCharId != Online.CharId)) return true;
            int decision = 0;
            // Filter is read from PlayerPrefs once, lazily, with the same key SpawnItem uses; a
            // failing read leaves the current value.
            if (!filterLoaded) { filterLoaded = true; try { Filter = PlayerPrefs.GetInt("jalsafen_lootfilter", 0); } catch { } }
            // The loot filter and AutoSell apply only to drops that are not player transfers, so a
            // transfer is always claimed with decision 0.
            if (!sharedProjection.playerTransfer)
            {
                // Same rule as SpawnItem: a powerless Common is filtered at Filter 1 or higher, a
                // powerless Magic only at Filter 2. With Filter 1, a Magic item stays 0 unless
                // AutoSell is active and KeptBecause returns null.
                if (item.power == Power.None && ((Filter >= 1 && item.rarity == Rarity.Common) || (Filter >= 2 && item.rarity == Rarity.Magic))) decision = 1;
                else if (AutoSell.Active && AutoSell.KeptBecause(player, item) == null) decision = 2;
            }
            // Only a keep needs a free bag slot; filtered or autosold claims go ahead with a full
            // bag.
            if (decision == 0 && player.inv.bag.Count >= Inventory.BagSize)
            {
                if (Time.unscaledTime >= sharedFullHintAt) { sharedFullHintAt = Time.unscaledTime + 2f; Hud.Float(player.Pos + Vector3.up * 2.2f, "Inventory full! (I to manage)", Color.red, 0.8f); }
                return true;
            }
            // Nothing here destroys the drop; SyncShared removes it once a snapshot no longer
            // lists its id.
            CoreSharedLoot.TryClaim(sharedProjection.dropId, decision);
            return true;
        }
        // Every drop currently lying on the ground.
        public static readonly List<LootDrop> All = new List<LootDrop>();
        /// <summary>
        /// All is kept in step with enable and disable, so Lies and other scans see only active
        /// drops.
        /// </summary>
        void OnEnable() { All.Add(this); }
        /// <summary>
        /// Disabling also drops the shared registration, so a later sync with the same id spawns a
        /// fresh drop instead of updating this one.
        /// </summary>
        void OnDisable() { All.Remove(this); ReleaseShared(); }
        // Where the drop comes to rest (the point you walk to when using it).
        public Vector3 Rest { get { return to; } }
        // Is this item still lying on the ground (dragged out of your bag but not yet
        // picked up)?
        public static bool Lies(Item it)
        {
            // Linear scan; the "l &&" test skips destroyed drops that are still listed.
            foreach (var l in All) if (l && l.item == it) return true;
            return false;
        }
        /// <summary>
        /// Tries up to eight random points around pos: insideUnitCircle gives a length of 0..1,
        /// scaled by 1.2..3.2, so offsets reach at most 3.2 units. The first point not blocked at
        /// radius 0.3 is resolved and returned.
        /// </summary>
        static Vector3 Scatter(Vector3 pos)
        {
            for (int t = 0; t < 8; t++)
            {
                var o = UnityEngine.Random.insideUnitCircle * UnityEngine.Random.Range(1.2f, 3.2f);
                var p = pos + new Vector3(o.x, 0, o.y);
                if (!World.Blocked(p, 0.3f)) return World.Resolve(p, 0.3f);
            }
            // With all eight tries blocked, the drop lands on the resolved original position.
            return World.Resolve(pos, 0.3f);
        }
        /// <summary>
        /// Creates the drop object and its arc endpoints. Canonical drops land exactly on pos,
        /// keeping the server's coordinates; others scatter.
        /// </summary>
        static LootDrop Make(Vector3 pos, bool canonical = false)
        {
            var g = new GameObject("Loot"); var d = g.AddComponent<LootDrop>();
            // Burst UP and out first — the physics: arc over the ground, bounce, land.
            d.from = pos + Vector3.up * 0.8f;
            d.to = canonical ? pos : Scatter(pos); d.to.y = 0;
            g.transform.position = d.from;
            return d;
        }
        /// <summary>
        /// Does nothing while Net.SharedLootScopeRequired is set. The amount is raised to at least
        /// 1 and the recovered part clamped to 0..gold.
        /// </summary>
        public static void SpawnGold(Vector3 pos, int amount, string cause = "loot", int recovered = 0)
        {
            if (Net.SharedLootScopeRequired) return;
            var d = Make(pos); d.gold = Mathf.Max(1, amount); d.metricCause = cause; d.recoveredGold = Mathf.Clamp(recovered, 0, d.gold);
            // Coin pile size comes from the raw amount: 10 gold gives 10/6 + 2 = 3 coins, 30 or
            // more gives the cap of 7, and 0 still gives 2. The coins are stacked in three layers
            // through i % 3.
            var mb = new MeshBuilder(); int n = Mathf.Clamp(amount / 6 + 2, 2, 7);
            for (int i = 0; i < n; i++)
                mb.Box(new Vector3(UnityEngine.Random.Range(-0.18f, 0.18f), 0.06f + (i % 3) * 0.06f, UnityEngine.Random.Range(-0.18f, 0.18f)),
                       new Vector3(0.14f, 0.05f, 0.14f), Quaternion.Euler(0, UnityEngine.Random.value * 90, 0));
            var o = Art.Owns(Art.MeshObject("gold", mb.Build("gold"), Art.Mat("white", Art.Hex("ffd34a"), new Color(1.2f, 0.8f, 0.1f), 0.05f), d.transform));
            d.model = o.transform;
        }
        /// <summary>
        /// Loot filter mode: 0 shows all, 1 hides powerless Common, 2 also hides powerless Magic,
        /// matching the names CycleFilter shows.
        /// </summary>
        public static int Filter;
        /// <summary>
        /// Set on first read so PlayerPrefs is read only once.
        /// </summary>
        static bool filterLoaded;
        /// <summary>
        /// While true, drops are rebuilt rather than newly rolled: SpawnItem skips the scope check,
        /// tracking and telemetry, and SpawnRaw marks items recovered and skips sharing and the
        /// arrival showcases.
        /// </summary>
        public static bool restoring;
        /// <summary>
        /// Steps 0 to 1 to 2 and back to 0, since (2 + 1) % 3 = 0, saves the mode and shows its
        /// name in a banner.
        /// </summary>
        public static void CycleFilter()
        {
            Filter = (Filter + 1) % 3;
            try { PlayerPrefs.SetInt("jalsafen_lootfilter", Filter); } catch { }
            string[] names = { "SHOW ALL LOOT", "HIDE COMMON (salvaged into gold)", "HIDE COMMON + MAGIC (salvaged into gold)" };
            Hud.Banner("LOOT FILTER", names[Filter], Art.Hex("c8c0b0")); Sfx.Play("ui", 0.6f, 0.08f);
        }
        public static void SpawnItem(Vector3 pos, Item it, bool unfiltered = false, string cause = "loot")
        {
            // A restoring spawn goes ahead even when the shared scope would otherwise block local
            // drops.
            if (!restoring && Net.SharedLootScopeRequired) return;
            if (!restoring && it != null) Net.TrackActivityDrop(it);
            if (!restoring && it != null) Telemetry.Record("drop_generated", 1, cause, it);
            // Unfiltered drops are still tracked and recorded above but skip the filter.
            if (unfiltered) { SpawnRaw(pos, it, cause); return; }
            if (!filterLoaded) { filterLoaded = true; try { Filter = PlayerPrefs.GetInt("jalsafen_lootfilter", 0); } catch { } }
            // Only items with no power are ever filtered, whatever their rarity.
            if (it != null && it.power == Power.None)
            {
                if ((Filter >= 1 && it.rarity == Rarity.Common) || (Filter >= 2 && it.rarity == Rarity.Magic))
                {
                    Telemetry.Record("drop_filtered", 1, "loot_filter", it);
                    // The filtered item turns into gold worth Loot.GoldAmount for its item level,
                    // with larger factors for Magic than Common, and at least 1; the gold is
                    // spawned with cause "loot_filter".
                    int value = Mathf.Max(1, Loot.GoldAmount(it.ilvl, it.rarity == Rarity.Magic ? 2f : 1f, it.rarity == Rarity.Magic ? 3.5f : 2f));
                    Net.RecordActivityDrop(it, 1, value);
                    SpawnGold(pos, value, "loot_filter");
                    return;
                }
            }
            SpawnRaw(pos, it, cause);
        }
        /// <summary>
        /// Built once and shared by every drop; the "!" tests rebuild them if Unity has destroyed
        /// them.
        /// </summary>
        static Mesh lootDisc, sigilOuter, sigilInner;
        /// <summary>
        /// Builds an item drop by rarity tiers: Magic and up get a ground glow disc, Legendary and
        /// up an outer sigil ring, Mythic an inner ring, Rare and up a light column and point
        /// light. Then it shares fresh Legendary and higher drops and starts the arrival showcase.
        /// Shared drops keep their exact position, are never marked recovered and are not shared
        /// again.
        /// </summary>
        static LootDrop SpawnRaw(Vector3 pos, Item it, string cause, SharedLootDrop shared = null)
        {
            var d = Make(pos, shared != null); d.item = it; d.metricCause = cause;
            // Only a local spawn during restoring counts as recovered.
            d.recoveredItem = restoring && shared == null;
            d.sharedProjection = shared;
            Color c = it.Color;
            var model = BuildModel(it, d.transform);
            // Banded lights when the effect art is ready; otherwise the unlit look.
            bool banded = BandedLight;
            // Soft additive glow disc on the ground, Magic and above.
            if (it.rarity >= Rarity.Magic)
            {
                if (!lootDisc)
                {
                    var m = new MeshBuilder(); m.DiscUV(0.75f, 16, 0.02f); lootDisc = m.Build("lootGlow");
                }
                // The unlit fallback lightens the colour 30% toward white at alpha 0.2; red
                // (1,0,0) gives (1, 0.3, 0.3, 0.2).
                Material gm = banded ? LootLight(LightKind.Pool, it.rarity, c)
                    : Art.UnlitMat("softdisc", new Color(Mathf.Lerp(c.r, 1, 0.3f), Mathf.Lerp(c.g, 1, 0.3f), Mathf.Lerp(c.b, 1, 0.3f), 0.2f), true, true, false);
                d.disc = Art.MeshObject("groundGlow", lootDisc, gm, d.transform).transform;
                if (it.rarity >= Rarity.Legendary)
                {
                    if (!sigilOuter) { sigilOuter = AuraFx.RingMesh(12, 0.95f, 0.05f); sigilInner = AuraFx.RingMesh(8, 0.6f, 0.04f); }
                    Material ma = banded ? LootLight(LightKind.Sigil, it.rarity, c) : Art.NewFadeMat("white", new Color(c.r, c.g, c.b, 0.3f), true);
                    d.sigil = Art.MeshObject("lootSigil", sigilOuter, ma, d.transform, Vector3.up * 0.03f).transform;
                    if (it.rarity == Rarity.Mythic)
                        d.sigil2 = Art.MeshObject("lootSigil2", sigilInner, banded ? LootLight(LightKind.Sigil2, it.rarity, c)
                            : Art.NewFadeMat("white", new Color(1.5f, 1.5f, 1.5f, 0.45f), true), d.transform, Vector3.up * 0.04f).transform;
                }
            }
            d.model = model.transform;
            if (it.rarity >= Rarity.Rare)
            {
                // The column of light — thin additive shafts with a soft halo, height
                // stepping up with rarity, plus a soft point light for a ground pool.
                float h = it.rarity == Rarity.Mythic ? 24f : it.rarity == Rarity.Legendary ? 18f : 6f;
                // Column heights are 6 for Rare, 18 for Legendary and 24 for Mythic, and the halo
                // is 85% as tall, so 15.3 for Legendary.
                var beamRoot = new GameObject("beam").transform; beamRoot.SetParent(d.transform, false);
                var shaftCol = Color.Lerp(c, Color.white, 0.62f);
                var softCol = Color.Lerp(c, Color.white, 0.15f);
                // The fade applies only to the unlit fallback: a Rare core gets alpha 0.32 × 0.7 =
                // 0.224.
                float fade = it.rarity == Rarity.Rare ? 0.7f : 1f;
                bool legendPlus = it.rarity >= Rarity.Legendary;
                // Banded art uses single 45° planes from FacingShaft with cached materials; the
                // fallback uses the three-plane, two-sided ShaftMesh.
                if (banded)
                {
                    Art.MeshObject("core", FacingShaft(it.rarity == Rarity.Mythic ? 0.42f : legendPlus ? 0.36f : 0.2f, h),
                        LootLight(LightKind.Core, it.rarity, c), beamRoot);
                    Art.MeshObject("halo", FacingShaft(it.rarity == Rarity.Mythic ? 0.95f : legendPlus ? 0.78f : 0.55f, h * 0.85f),
                        LootLight(LightKind.Halo, it.rarity, c), beamRoot);
                }
                else
                {
                    Art.MeshObject("core", ShaftMesh(legendPlus ? 0.18f : 0.14f, h),
                        Art.UnlitMat("lightshaft", new Color(shaftCol.r, shaftCol.g, shaftCol.b, (legendPlus ? 0.42f : 0.32f) * fade), true, true, false), beamRoot);
                    Art.MeshObject("halo", ShaftMesh(legendPlus ? 0.7f : 0.55f, h * 0.85f),
                        Art.UnlitMat("lightshaft", new Color(softCol.r, softCol.g, softCol.b, (legendPlus ? 0.12f : 0.09f) * fade), true, true, false), beamRoot);
                }
                // Stored so AnimateAura can pulse the column's width.
                d.beam = beamRoot;
                // A point light 1.2 above the drop, its colour 40% toward white, lights the ground
                // around it.
                var lg = new GameObject("light"); lg.transform.SetParent(d.transform, false); lg.transform.localPosition = Vector3.up * 1.2f;
                var l = lg.AddComponent<Light>(); l.type = LightType.Point;
                l.color = Color.Lerp(c, Color.white, 0.4f); l.range = 4.5f; l.intensity = 1.3f;
            }
            // A freshly rolled Legendary+ is shared with other players.
            if (it.rarity >= Rarity.Legendary && !restoring && shared == null)
                Net.ShareDrop(pos, it);
            // Arrival showcase for Mythic, Legendary and Primal drops.
            if (it.rarity == Rarity.Mythic && !restoring)
                d.StartCoroutine(d.MythicArrival(c));
            else if (it.rarity == Rarity.Legendary && !restoring && !Loot.IsPrimal(it))
                d.StartCoroutine(d.LegendaryArrival(c));
            else if (Loot.IsPrimal(it) && !restoring)
            {
                // The awakening — orange, hot, brief.
                Hud.Banner("PRIMAL DROP", it.name, Art.Hex("ff5a2a"));
                // Mythic is tested first, so a primal Mythic gets MythicArrival and a primal
                // Legendary ends up here instead of in LegendaryArrival.
                Hud.Log("A PRIMAL item awakened: " + it.name + "!", Art.Hex("ff8a4a"));
                ImpactFlash.Spawn(pos + Vector3.up * 1f, Art.Hex("ff5a2a"), 3.0f, 0.25f, true);
                Fx.Ring(pos, Art.Hex("ff8a4a"), 0.5f, 30, 9f, true, 0.16f);
                Juice.SlowMo(0.3f, 0.35f); PixelCamera.Shake(0.4f); Sfx.Play("legendary", 1f);
            }
            return d;
        }
        // Loot lights: the ground pool, the sigil rings and the beam shafts.
        // One shared material per distinct look.
        enum LightKind { Pool, Sigil, Sigil2, Core, Halo }
        /// <summary>
        /// Cached materials keyed by light kind, rarity and RGB hex; alpha is not in the key, so
        /// colours that differ only in alpha share one material.
        /// </summary>
        static readonly Dictionary<string, Material> lootLights = new Dictionary<string, Material>();
        /// <summary>
        /// Read when a drop is built, so a drop made before the effect art was ready keeps its
        /// unlit look.
        /// </summary>
        public static bool BandedLight { get { return FxArt.Ready; } }
        /// <summary>
        /// Returns the cached material for this look or builds it; e.g. a red Core gives the key
        /// "3|&lt;rarity number&gt;|FF0000". The material is shared by every drop with that look,
        /// which is why per-instance fades use ColumnMat instead.
        /// </summary>
        static Material LootLight(LightKind k, Rarity r, Color c)
        {
            string key = (int)k + "|" + (int)r + "|" + ColorUtility.ToHtmlStringRGB(c);
            Material mat;
            // The "&& mat" test rebuilds a material Unity has destroyed.
            if (lootLights.TryGetValue(key, out mat) && mat) return mat;
            bool mythic = r == Rarity.Mythic, legendPlus = r >= Rarity.Legendary;
            Color white = Color.white;
            switch (k)
            {
                case LightKind.Pool:
                    mat = FxArt.Mat(FxArt.Orb, true, 4f, 0.45f, 1.3f, 1f, 0, 0, false);
                    // Pool alpha rises with rarity: 0.35 for lower tiers, 0.5 Rare, 0.85
                    // Legendary, 0.95 Mythic.
                    Tint(mat, Color.Lerp(c, white, 0.25f), mythic ? 0.95f : r == Rarity.Legendary ? 0.85f : r == Rarity.Rare ? 0.5f : 0.35f);
                    break;
                case LightKind.Sigil:
                    mat = Art.NewGlowMat("white", new Color(c.r, c.g, c.b, mythic ? 1f : 0.9f));
                    break;
                case LightKind.Sigil2:
                    var inner = Color.Lerp(c, white, 0.7f);
                    mat = Art.NewGlowMat("white", new Color(inner.r, inner.g, inner.b, 0.65f));
                    break;
                case LightKind.Core:
                    mat = FxArt.Mat(FxArt.Beam, true, 4f, 0.85f, mythic ? 1.95f : 1.7f, 1.1f, 0, 0, false);
                    // Core alpha is 1.45 from Legendary up and 0.85 below.
                    Tint(mat, Color.Lerp(c, white, 0.3f), legendPlus ? 1.45f : 0.85f);
                    break;
                default:
                    // The default branch serves Halo.
                    mat = FxArt.Mat(FxArt.Beam, true, 3f, 0.15f, 1f, 1f, 0, 0, false);
                    Tint(mat, c, mythic ? 0.75f : legendPlus ? 0.62f : 0.38f);
                    break;
            }
            lootLights[key] = mat;
            return mat;
        }
        /// <summary>
        /// Sets the shader's _BaseColor to the given colour with alpha a.
        /// </summary>
        static void Tint(Material m, Color c, float a) { m.SetColor("_BaseColor", new Color(c.r, c.g, c.b, a)); }
        // A banded item beacon for any site that builds its own column — vendor
        // affixes, dungeon gateways.
        public static bool BeaconShaft(Transform parent, Color c, float height, float coreHalfWidth = 0.36f, float haloHalfWidth = 0.78f)
        {
            // Returns false without building anything when banded art is not ready, leaving the
            // caller to draw its own column; otherwise it adds a core and halo with the cached
            // Legendary-tier materials.
            if (!BandedLight) return false;
            Art.MeshObject("core", FacingShaft(coreHalfWidth, height), LootLight(LightKind.Core, Rarity.Legendary, c), parent);
            Art.MeshObject("halo", FacingShaft(haloHalfWidth, height * 0.85f), LootLight(LightKind.Halo, Rarity.Legendary, c), parent);
            return true;
        }
        // A per-instance column material for the arrival streak and column bursts.
        // Caller-owned.
        static Material ColumnMat(Color c, bool core)
        {
            // A new material on each call, started at alpha 0, which the caller raises, animates
            // and destroys itself.
            var m = core ? FxArt.Mat(FxArt.Beam, true, 4f, 0.9f, 2f, 1.15f, 0, 0.8f, false)
                         : FxArt.Mat(FxArt.Beam, true, 3f, 0.2f, 1.05f, 0.95f, 0, 0.8f, false);
            Tint(m, core ? Color.Lerp(c, Color.white, 0.35f) : c, 0f);
            return m;
        }
        // Legendary arrival: a vertical streak down, the shake, and a name callout.
        System.Collections.IEnumerator LegendaryArrival(Color c)
        {
            // Drops a 40-tall streak from 30 units above to the ground over 0.25 s, fires the
            // impact effects, then narrows it to 10% width over 0.6 s while _Age climbs to 0.85.
            // Unscaled time keeps both phases independent of Time.timeScale.
            var p = transform.position;
            Hud.Callout(p + Vector3.up * 3.2f, "LEGENDARY!", c, 1.6f);
            Hud.Log("A legendary dropped: " + item.name, c);
            var streak = new GameObject("legendStreak");
            // No material when banded art is off; the fallback is an unlit shaft lightened 60%
            // toward white at alpha 0.7.
            var sm = BandedLight ? ColumnMat(c, true) : null;
            if (sm) Tint(sm, Color.Lerp(c, Color.white, 0.45f), 1f);
            var sr = Art.MeshObject("s", sm ? FacingShaft(0.42f, 40) : ShaftMesh(0.25f, 40),
                sm ? sm : Art.UnlitMat("lightshaft", new Color(Mathf.Lerp(c.r, 1, 0.6f), Mathf.Lerp(c.g, 1, 0.6f), Mathf.Lerp(c.b, 1, 0.6f), 0.7f), true, true, false), streak.transform).transform;
            // Timed Destroy calls act as a backstop: the streak is not parented to the drop, and a
            // coroutine stops when its object is destroyed, for example on pickup.
            Destroy(streak, 1.2f); if (sm) Destroy(sm, 1.2f);
            streak.transform.position = p + Vector3.up * 30;
            float t = 0;
            // At t = 0.125 the streak stands halfway down, 15 units above the drop.
            while (t < 0.25f) { streak.transform.position = p + Vector3.up * Mathf.Lerp(30, 0, t / 0.25f); yield return null; t += Time.unscaledDeltaTime; }
            streak.transform.position = p; Juice.SlowMo(0.25f, 0.4f);
            ImpactFlash.Spawn(p + Vector3.up * 1f, c, 2.4f, 0.2f);
            Fx.Ring(p, Color.Lerp(c, Color.white, 0.4f), 0.4f, 22, 6f, false, 0.12f);
            Sfx.Play("legendary", 0.9f); PixelCamera.Shake(0.18f);
            t = 0;
            while (t < 0.6f)
            {
                // Width shrinks linearly, e.g. 0.55 at t = 0.3.
                sr.localScale = new Vector3(Mathf.Lerp(1f, 0.1f, t / 0.6f), 1, Mathf.Lerp(1f, 0.1f, t / 0.6f));
                if (sm) sm.SetFloat("_Age", (t / 0.6f) * 0.85f);
                yield return null; t += Time.unscaledDeltaTime;
            }
            Destroy(streak); if (sm) Destroy(sm);
        }

        // Mythic — the extraordinary one. Slow time, a heavy shake, a column of
        // light, rings, and a banner naming it.
        System.Collections.IEnumerator MythicArrival(Color c)
        {
            // Shows the banner and log (a relic names its skill bound to V), grows a 60-tall
            // column over 0.35 s, fires the burst effects, then shrinks it over 1.6 s while fading
            // its light from 9 to 0. The column object is separate from the drop and has timed
            // destroys as a backstop.
            var p = transform.position;
            bool relic = Loot.IsRelic(item);
            Hud.Banner(relic ? "RELIC UNEARTHED" : "MYTHIC DROP", item.name + (relic ? "  ·  skill: " + Loot.Def(item.power).skill + " [V]" : ""), c);
            Hud.Log(relic ? "A RELIC has been unearthed: " + item.name + "! Its skill is bound to V." : "A MYTHIC has fallen: " + item.name + "!", c);
            DiscordLink.Feed("mythic", item.name, Loot.Def(item.power).desc);
            Sfx.Play("teleport", 0.9f);
            var col = new GameObject("MythicColumn"); col.transform.position = p;
            bool banded = BandedLight;
            var cb = new MeshBuilder();
            // Adds 60-tall, unit-wide quads turned 45°: banded art needs one single-sided quad,
            // the fallback two crossed planes with back faces, four quads in all.
            void Slab(float u0, float u1)
            {
                for (int k = 0; k < (banded ? 1 : 2); k++)
                {
                    var r = Quaternion.Euler(0, 45 + k * 90, 0);
                    Vector3 a0 = r * new Vector3(-0.5f, 0, 0), b0 = r * new Vector3(0.5f, 0, 0);
                    cb.QuadUV(a0, a0 + Vector3.up * 60, b0 + Vector3.up * 60, b0, new Vector2(u0, 0), new Vector2(u0, 1), new Vector2(u1, 1), new Vector2(u1, 0));
                    if (!banded) cb.QuadUV(b0, b0 + Vector3.up * 60, a0 + Vector3.up * 60, a0, new Vector2(u1, 0), new Vector2(u1, 1), new Vector2(u0, 1), new Vector2(u0, 0));
                }
            }
            // The 2.4 s destroy outlasts the roughly 1.95 s the coroutine runs.
            Slab(0, 1); Destroy(col, 2.4f);
            // The fallback copies the unlit material so the per-frame colour changes and the final
            // Destroy act on this instance only.
            var mat = banded ? ColumnMat(c, true)
                : new Material(Art.UnlitMat("beam", new Color(3f, 3f, 3f, 1f), true, true, false));
            if (banded) Tint(mat, Color.Lerp(c, Color.white, 0.4f), 1.2f);
            Destroy(mat, 2.4f);
            var mesh = cb.Build("mythicCol"); Destroy(mesh, 2.4f);
            var beam = Art.MeshObject("col", mesh, mat, col.transform).transform;
            var lt = new GameObject("flash").AddComponent<Light>(); lt.transform.SetParent(col.transform, false); lt.transform.localPosition = Vector3.up * 2f;
            lt.type = LightType.Point; lt.color = c; lt.range = 26f; lt.intensity = 0;
            float t = 0;
            // The column widens from 0.08 to about 0.22 while the light climbs to about 4.2.
            while (t < 0.35f) { beam.localScale = new Vector3(0.08f + t * 0.4f, 1, 0.08f + t * 0.4f); lt.intensity = t * 12f; yield return null; t += Time.unscaledDeltaTime; }
            Juice.SlowMo(0.5f, 0.25f); PixelCamera.Shake(0.7f); PixelCamera.Punch(0.18f, 0.5f);
            Sfx.Play("rare", 1f); Sfx.Play("legendary", 1f); Sfx.Play("heavy", 0.8f);
            ImpactFlash.Spawn(p + Vector3.up * 1f, c, 5f, 0.4f, true);
            Fx.Ring(p, c, 0.6f, 40, 12f, true, 0.2f); Fx.Ring(p, Color.white, 0.4f, 24, 7f, true, 0.14f);
            Fx.Burst(p + Vector3.up * 0.5f, c, 50, 11f, 0.18f, 1f, 1.4f); Fx.Dust(p, 24, 6f, Game.CurrentMapDust);
            GrassField.Impulse(p, 7f, 1.6f);
            t = 0;
            float radius = 1.4f;
            while (t < 1.6f)
            {
                // Quadratic ease from 1.4 down to 0.05: at u = 0.5, r = 1.4 − 1.35 × 0.25 ≈ 1.06.
                float u = t / 1.6f, r = Mathf.Lerp(radius, 0.05f, u * u);
                beam.localScale = new Vector3(r, 1, r);
                // Banded alpha steps in quarters: at u = 0.3, ceil(2.8) / 4 = 0.75, times 1.2 is
                // 0.9. The fallback boosts the colour as c × 3 + 1 and fades alpha linearly as 1 −
                // u.
                if (banded)
                {
                    var core = Color.Lerp(c, Color.white, 0.4f);
                    mat.SetColor("_BaseColor", new Color(core.r, core.g, core.b, 1.2f * Mathf.Ceil((1 - u) * 4f) / 4f));
                    mat.SetFloat("_Age", u * 0.8f);
                }
                else mat.SetColor("_BaseColor", new Color(c.r * 3 + 1, c.g * 3 + 1, c.b * 3 + 1, 1 - u));
                lt.intensity = Mathf.Lerp(9f, 0f, u);
                if (UnityEngine.Random.value < 0.4f) Fx.Glow(p + UnityEngine.Random.insideUnitSphere * 3 + Vector3.up * 2f, c, 1, 0.1f, 2f, 0.12f, 1.2f);
                yield return null; t += Time.unscaledDeltaTime;
            }
            // Normal end of the effect, ahead of the timed destroys.
            Destroy(col); Destroy(mat);
        }

        // Another player's notable drop: a brief effect where it fell, shown only
        // when it is near enough to see. Relics take the relic colour.
        public static void OthersFind(Vector3 at, Rarity r, Power pw)
        {
            // Skipped when a local player exists and is over 90 units away (squared: 8100); with
            // no player the effect always plays.
            if (Player.I && (Player.I.Pos - at).sqrMagnitude > 90f * 90f) return;
            Color c = Loot.RarityColor(r);
            // A throwaway Item carrying only the power is enough for Loot.IsRelic; relics take the
            // relic colour.
            if (pw != Power.None && Loot.IsRelic(new Item { power = pw })) c = Loot.RelicColor;
            var g = new GameObject("OthersDrop");
            g.transform.position = at;
            var f = g.AddComponent<OthersDropFx>(); f.Init(c, r == Rarity.Mythic);
        }
        // Shared shaft mesh cache for beam columns (loot tiers and gateway props draw
        // the same geometry from here instead of rebuilding it).
        static readonly Dictionary<string, Mesh> shafts = new Dictionary<string, Mesh>();
        /// <summary>
        /// Public access to the cached three-plane shaft used for loot columns.
        /// </summary>
        public static Mesh Shaft(float halfWidth, float height)
        {
            return ShaftMesh(halfWidth, height);
        }
        // A single plane turned 45°, cached by size.
        public static Mesh FacingShaft(float halfWidth, float height)
        {
            // The "f" prefix keeps facing meshes apart from ShaftMesh entries in the same
            // dictionary. Sizes are rounded to 2 and 1 decimals, so halfWidth 0.42 and height 40
            // give "f0.42x40.0".
            string key = "f" + halfWidth.ToString("0.00") + "x" + height.ToString("0.0");
            Mesh m;
            // The "&& m" test rebuilds a mesh Unity has destroyed.
            if (shafts.TryGetValue(key, out m) && m) return m;
            var r = Quaternion.Euler(0, 45, 0);
            // One one-sided quad from −halfWidth to +halfWidth, turned 45° about Y.
            Vector3 a = r * new Vector3(-halfWidth, 0, 0), b = r * new Vector3(halfWidth, 0, 0);
            var mb = new MeshBuilder();
            mb.QuadUV(a, a + Vector3.up * height, b + Vector3.up * height, b, new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
            m = mb.Build("beam" + key); shafts[key] = m;
            return m;
        }
        /// <summary>
        /// Three planes at 0°, 60° and 120°, each with a reversed copy, so the six quads show from
        /// any angle; the key has no prefix, e.g. "0.14x6.0".
        /// </summary>
        static Mesh ShaftMesh(float halfWidth, float height)
        {
            string key = halfWidth.ToString("0.00") + "x" + height.ToString("0.0");
            Mesh m;
            if (shafts.TryGetValue(key, out m) && m) return m;
            var mb = new MeshBuilder();
            for (int k = 0; k < 3; k++)
            {
                var r = Quaternion.Euler(0, k * 60, 0);
                Vector3 a = r * new Vector3(-halfWidth, 0, 0), b = r * new Vector3(halfWidth, 0, 0);
                mb.QuadUV(a, a + Vector3.up * height, b + Vector3.up * height, b, new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                mb.QuadUV(b, b + Vector3.up * height, a + Vector3.up * height, a, new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1), new Vector2(0, 0));
            }
            m = mb.Build("shaft" + key); shafts[key] = m;
            return m;
        }

        // An item rendered as a crude voxel model, with a per-class silhouette and a faint
        // rarity glow.
        public static GameObject BuildModel(Item it, Transform parent)
        {
            // Picks a shape by slot and, for weapons and offhands, by class. Each mb.Sub(n) starts
            // submesh n, and the material array handed to Finish is listed in Sub order, so adding
            // a part means adding its material at the same index.
            Color band = it.dye, trim = it.Glow;
            // Emission strength for metal when the item has no trim glow: 0 for Common, 0.25
            // Magic, 0.5 above; a red band on a Rare gives emission (0.15, 0, 0).
            float glowPow = it.rarity == Rarity.Common ? 0 : it.rarity == Rarity.Magic ? 0.25f : 0.5f;
            var metal = Art.Mat("metal", Color.Lerp(Art.Hex("d8dde6"), band, 0.4f), trim != Color.black ? trim * 0.5f : new Color(band.r * glowPow * 0.3f, band.g * glowPow * 0.3f, band.b * glowPow * 0.3f));
            var leather = Art.Mat("leather", band);
            // The gem is 50% toward white with emission at twice the rarity colour.
            var gemM = Art.Mat("white", Color.Lerp(Color.white, it.Color, 0.5f), new Color(it.Color.r * 2f, it.Color.g * 2f, it.Color.b * 2f));
            var handleM = Art.Mat("wood", Color.Lerp(Art.Hex("c49060"), band, 0.35f));
            var mb = new MeshBuilder().Tex();
            // Items for any class borrow the current player's class when a player exists,
            // otherwise forClass.
            PlayerClass wearer = it.anyClass && Player.I ? Player.I.cls : it.forClass; // a placeholder borrows the wearer's look
            switch (it.slot)
            {
                case Slot.Weapon:
                    switch (wearer)
                    {
                        case PlayerClass.Ranger:   // a recurve bow, bowstring taut
                            mb.Sub(0);
                            for (int i = 0; i < 6; i++)
                            {
                                // Six segments along −70°..70°, with x = sin × 0.55 and z = cos ×
                                // 0.2; each box spans two points plus 0.02 of overlap to hide
                                // seams.
                                float x1 = Mathf.Lerp(-70, 70, i / 6f) * Mathf.Deg2Rad, x2 = Mathf.Lerp(-70, 70, (i + 1) / 6f) * Mathf.Deg2Rad;
                                Vector3 p1 = new Vector3(Mathf.Sin(x1) * 0.55f, 0.08f, Mathf.Cos(x1) * 0.2f), p2 = new Vector3(Mathf.Sin(x2) * 0.55f, 0.08f, Mathf.Cos(x2) * 0.2f);
                                mb.Box((p1 + p2) / 2, new Vector3((p2 - p1).magnitude + 0.02f, 0.07f, 0.07f), Quaternion.FromToRotation(Vector3.right, p2 - p1));
                            }
                            mb.Sub(1); // bowstring
                            // The string sits at the tips' depth (cos 70° × 0.2 ≈ 0.068), and its
                            // width 1.04 just covers the tip span 2 × sin 70° × 0.55 ≈ 1.034.
                            mb.Box(new Vector3(0, 0.08f, Mathf.Cos(70f * Mathf.Deg2Rad) * 0.2f), new Vector3(1.04f, 0.02f, 0.02f));
                            return Finish(mb, new[] { handleM, gemM }, parent, it);
                        case PlayerClass.Warrior:  // a great two-handed sword
                            mb.Sub(0);
                            mb.Box(new Vector3(0, 0.06f, 0.15f), new Vector3(0.11f, 0.04f, 0.8f));
                            mb.Box(new Vector3(0, 0.06f, -0.28f), new Vector3(0.32f, 0.07f, 0.07f));
                            mb.Sub(1);
                            mb.Box(new Vector3(0, 0.06f, -0.42f), new Vector3(0.06f, 0.06f, 0.2f));
                            mb.Sub(2);
                            mb.Box(new Vector3(0, 0.08f, -0.28f), new Vector3(0.08f, 0.08f, 0.08f));
                            return Finish(mb, new[] { metal, leather, gemM }, parent, it);
                        case PlayerClass.Duelist:  // twin daggers
                            mb.Sub(0);
                            mb.Box(new Vector3(-0.12f, 0.06f, 0.1f), new Vector3(0.07f, 0.03f, 0.45f), Quaternion.Euler(0, 12f, 0));
                            mb.Box(new Vector3(0.12f, 0.06f, 0.1f), new Vector3(0.07f, 0.03f, 0.45f), Quaternion.Euler(0, -12f, 0));
                            mb.Sub(1);
                            mb.Box(new Vector3(-0.17f, 0.06f, -0.2f), new Vector3(0.05f, 0.05f, 0.15f));
                            mb.Box(new Vector3(0.17f, 0.06f, -0.2f), new Vector3(0.05f, 0.05f, 0.15f));
                            return Finish(mb, new[] { metal, leather }, parent, it);
                        case PlayerClass.Soulreaper:  // a long great-scythe with a crescent orb
                            mb.Sub(0);
                            mb.Box(new Vector3(0, 0.05f, -0.05f), new Vector3(0.06f, 0.06f, 1.3f));
                            mb.Sub(1);
                            for (int i = 0; i < 6; i++)
                            {
                                float x1 = Mathf.Lerp(0, 120, i / 6f) * Mathf.Deg2Rad, x2 = Mathf.Lerp(0, 120, (i + 1) / 6f) * Mathf.Deg2Rad;
                                Vector3 p1 = new Vector3(-Mathf.Sin(x1) * 0.5f, 0.07f, 0.6f - (1 - Mathf.Cos(x1)) * 0.22f), p2 = new Vector3(-Mathf.Sin(x2) * 0.5f, 0.07f, 0.6f - (1 - Mathf.Cos(x2)) * 0.22f);
                                // Blade arc over 0°..120°, thinning from 0.09 to 0.04 along its
                                // segments.
                                mb.Box((p1 + p2) / 2, new Vector3((p2 - p1).magnitude + 0.02f, 0.03f, 0.09f - i * 0.01f), Quaternion.FromToRotation(Vector3.right, p2 - p1));
                            }
                            mb.Sub(2);
                            mb.Box(new Vector3(0, 0.09f, 0.6f), new Vector3(0.09f, 0.09f, 0.09f));
                            return Finish(mb, new[] { handleM, metal, gemM }, parent, it);
                        case PlayerClass.Awakened:  // a crystal-shard greatsword: layered sheets of shard
                            mb.Sub(0);
                            for (int i = 0; i < 5; i++)
                            {
                                // Five shard slices 0.16 apart, narrowing and twisted 2.5° more
                                // each.
                                float z = -0.05f + i * 0.16f;
                                mb.Box(new Vector3(0, 0.05f, z + 0.08f), new Vector3(0.03f + 0.04f * (1 - i / 5f), 0.03f, 0.17f), Quaternion.Euler(0, i * 2.5f, 0));
                            }
                            mb.Box(new Vector3(0, 0.06f, -0.13f), new Vector3(0.18f, 0.05f, 0.04f));
                            mb.Sub(1);
                            mb.Box(new Vector3(0, 0.06f, -0.32f), new Vector3(0.06f, 0.06f, 0.34f));
                            mb.Sub(2);
                            mb.Box(new Vector3(0, 0.075f, 0.25f), new Vector3(0.03f, 0.02f, 0.5f));
                            return Finish(mb, new[] { metal, leather, gemM }, parent, it);
                        // Every class not listed above, Taoist included, gets this wand.
                        default: // Mage — a wand (parts: shaft, gem)
                            mb.Sub(0);
                            mb.Box(new Vector3(0, 0.05f, 0), new Vector3(0.06f, 0.06f, 1.3f));
                            mb.Sub(1);
                            mb.Blob(new Vector3(0, 0.1f, 0.7f), Vector3.one * 0.13f, 3, 0.1f);
                            return Finish(mb, new[] { handleM, gemM }, parent, it);
                    }
                // Classes are tested in order; any class without a match falls through to the gem
                // orb.
                case Slot.Offhand:
                    if (wearer == PlayerClass.Warrior) // a heater shield
                    {
                        mb.Sub(0);
                        mb.Prism(Vector3.zero, 0.38f, 0.36f, 0.08f, 8, 0, true);
                        mb.Sub(1); mb.Prism(new Vector3(0, 0.08f, 0), 0.12f, 0.08f, 0.05f, 6, 0, true);
                        return Finish(mb, new[] { metal, gemM }, parent, it);
                    }
                    if (wearer == PlayerClass.Taoist) // a spell tome
                    {
                        mb.Sub(0);
                        mb.Box(new Vector3(0, 0.08f, 0), new Vector3(0.18f, 0.14f, 0.55f));
                        mb.Sub(1);
                        for (int i = -1; i <= 1; i++) mb.Box(new Vector3(i * 0.05f, 0.1f, 0.33f), new Vector3(0.03f, 0.06f, 0.12f));
                        return Finish(mb, new[] { leather, gemM }, parent, it);
                    }
                    if (wearer == PlayerClass.Duelist) // a parrying dagger
                    {
                        mb.Sub(0);
                        mb.Box(new Vector3(0, 0.06f, 0.08f), new Vector3(0.07f, 0.03f, 0.42f));
                        mb.Sub(1);
                        mb.Box(new Vector3(0, 0.06f, -0.2f), new Vector3(0.05f, 0.05f, 0.14f));
                        return Finish(mb, new[] { metal, leather }, parent, it);
                    }
                    if (wearer == PlayerClass.Soulreaper) // a censer of gathered souls
                    {
                        mb.Sub(0);
                        mb.Box(new Vector3(0, 0.04f, 0), new Vector3(0.3f, 0.06f, 0.3f));
                        mb.Box(new Vector3(0, 0.44f, 0), new Vector3(0.26f, 0.05f, 0.26f));
                        mb.Box(new Vector3(0, 0.52f, 0), new Vector3(0.12f, 0.06f, 0.12f));
                        foreach (var cv in new[] { new Vector3(-0.11f, 0, -0.11f), new Vector3(0.11f, 0, -0.11f), new Vector3(-0.11f, 0, 0.11f), new Vector3(0.11f, 0, 0.11f) })
                            mb.Box(cv + new Vector3(0, 0.24f, 0), new Vector3(0.035f, 0.36f, 0.035f));
                        mb.Sub(1);
                        mb.Box(new Vector3(0, 0.24f, 0), new Vector3(0.14f, 0.24f, 0.14f));
                        return Finish(mb, new[] { metal, gemM }, parent, it);
                    }
                    if (wearer == PlayerClass.Awakened) // a crystal shard
                    {
                        mb.Sub(0);
                        mb.Box(new Vector3(0, 0.1f, 0), new Vector3(0.2f, 0.18f, 0.36f));
                        mb.Sub(1);
                        for (int i = -1; i <= 1; i++) mb.Box(new Vector3(0, 0.1f, i * 0.11f), new Vector3(0.22f, 0.2f, 0.03f));
                        mb.Sub(2);
                        mb.Prism(new Vector3(0, 0.18f, 0.24f), 0.06f, 0, 0.1f, 4, Mathf.PI / 4, true);
                        return Finish(mb, new[] { metal, leather, gemM }, parent, it);
                    }
                    mb.Sub(0);
                    mb.Blob(new Vector3(0, 0.2f, 0), Vector3.one * 0.2f, 13, 0.1f, true);
                    return Finish(mb, new[] { gemM }, parent, it);
                case Slot.Helm:
                    mb.Sub(0);
                    mb.Blob(new Vector3(0, 0.15f, 0), new Vector3(0.24f, 0.2f, 0.24f), 21, 0.05f, true);
                    mb.Box(new Vector3(0, 0.04f, 0), new Vector3(0.52f, 0.06f, 0.5f));
                    // Tier 3 and up adds two upright prongs; tier 2 and up uses metal, lower tiers
                    // leather.
                    if (it.tier >= 3) { mb.Sub(1); mb.Box(new Vector3(-0.2f, 0.3f, 0), new Vector3(0.05f, 0.2f, 0.05f)); mb.Box(new Vector3(0.2f, 0.3f, 0), new Vector3(0.05f, 0.2f, 0.05f)); }
                    return Finish(mb, new[] { it.tier >= 2 ? metal : leather, gemM }, parent, it);
                case Slot.Chest:
                    mb.Sub(0);
                    mb.Box(new Vector3(0, 0.1f, 0), new Vector3(0.44f, 0.18f, 0.5f));
                    mb.Sub(1);
                    mb.Box(new Vector3(-0.28f, 0.14f, 0.15f), new Vector3(0.16f, 0.12f, 0.2f));
                    mb.Box(new Vector3(0.28f, 0.14f, 0.15f), new Vector3(0.16f, 0.12f, 0.2f));
                    return Finish(mb, new[] { it.tier >= 2 ? metal : leather, metal }, parent, it);
                case Slot.Gloves:
                    mb.Sub(0);
                    mb.Box(new Vector3(-0.14f, 0.07f, 0), new Vector3(0.14f, 0.12f, 0.24f));
                    mb.Box(new Vector3(0.14f, 0.07f, 0.04f), new Vector3(0.14f, 0.12f, 0.24f));
                    return Finish(mb, new[] { it.tier >= 2 ? metal : leather }, parent, it);
                case Slot.Boots:
                    mb.Sub(0);
                    mb.Box(new Vector3(-0.12f, 0.1f, 0), new Vector3(0.14f, 0.2f, 0.3f));
                    mb.Box(new Vector3(0.12f, 0.1f, 0.03f), new Vector3(0.14f, 0.2f, 0.3f));
                    return Finish(mb, new[] { it.tier >= 2 ? metal : leather }, parent, it);
                case Slot.Ring:
                    mb.Sub(0);
                    // Eight boxes at 45° steps on a 0.14 radius make the band.
                    for (int i = 0; i < 8; i++) { float a = i * Mathf.PI / 4; mb.Box(new Vector3(Mathf.Cos(a) * 0.14f, 0.04f, Mathf.Sin(a) * 0.14f), new Vector3(0.07f, 0.05f, 0.07f)); }
                    mb.Sub(1);
                    mb.Blob(new Vector3(0.14f, 0.1f, 0), Vector3.one * 0.06f, 5, 0.05f);
                    return Finish(mb, new[] { Art.Mat("metal", Art.Hex("ffd34a")), gemM }, parent, it);
                // Every remaining slot uses this gold-metal shape of two crossed bars and a gem.
                default:
                    mb.Sub(0);
                    mb.Box(new Vector3(-0.08f, 0.02f, 0.12f), new Vector3(0.02f, 0.02f, 0.3f), Quaternion.Euler(0, 25, 0));
                    mb.Box(new Vector3(0.08f, 0.02f, 0.12f), new Vector3(0.02f, 0.02f, 0.3f), Quaternion.Euler(0, -25, 0));
                    mb.Sub(1);
                    mb.Blob(new Vector3(0, 0.06f, -0.04f), Vector3.one * 0.09f, 6, 0.05f);
                    return Finish(mb, new[] { Art.Mat("metal", Art.Hex("ffd34a")), gemM }, parent, it);
            }
        }

        /// <summary>
        /// Builds one mesh with one submesh per material, parents it and adds an outline.
        /// </summary>
        static GameObject Finish(MeshBuilder mb, Material[] mats, Transform parent, Item it)
        {
            var g = Art.Owns(Art.MeshObject("item", mb.Build("lootModel"), mats, parent)); Art.AddOutline(g, 0.035f);
            // Weapon effects are added only when the item has a glow colour; the tier passed is
            // capped at 1.
            if (it.Glow != Color.black) g.AddComponent<WeaponFx>().Setup(it.ElementOf, it.Glow, Mathf.Min(1, it.tier), 0);
            return g;
        }

        // The drop's presence — its aura, its faint rarity chime, and its occasional
        // sparkle.
        Transform disc, beam, sigil, sigil2, flare; float auraStep; int auraTick;
        /// <summary>
        /// Called every frame for items. Scales and rotations change only on 1/15 s ticks for a
        /// held-frame look; sparkles, the chime and glimmers roll every frame; the ring pulse runs
        /// only on tick frames.
        /// </summary>
        void AnimateAura()
        {
            Color c = item.Color;
            auraStep += Time.deltaTime;
            if (auraStep >= 1f / 15f)
            {
                // Resetting to 0 instead of subtracting drops the leftover time, so ticks come
                // less often than 15 per second at low frame rates.
                auraStep = 0; auraTick++; // held 66ms frames, never interpolated mid-frame
                // A throb in quarter steps: 0.75 ± 0.25, times 4, floored, divided by 4 gives 0.5,
                // 0.75 or 1. With sin = 0.3, floor(3.3) / 4 = 0.75, giving disc scale 0.9 + 0.1125
                // ≈ 1.01.
                float th = Mathf.Floor((0.75f + Mathf.Sin(life * 4f) * 0.25f) * 4f) / 4f;
                if (disc) disc.localScale = Vector3.one * (0.9f + 0.15f * th);
                if (beam) beam.localScale = new Vector3(0.85f + 0.3f * th, 1, 0.85f + 0.3f * th);
                // Legendary+ sigil rings turn in held steps, in opposite directions
                // at different paces.
                if (sigil) sigil.localRotation = Quaternion.Euler(0, auraTick * 6f, 0);
                // At 15 ticks a second the outer ring turns about 90° per second and the inner
                // ring about 135° the other way.
                if (sigil2) sigil2.localRotation = Quaternion.Euler(0, -auraTick * 9f, 0);
                // Flare: faces the camera, spins in held steps, and beats once every
                // seven ticks.
                if (flare)
                {
                    var cam = PixelCamera.I ? PixelCamera.I.cam : null;
                    // Points the flare along the view line from the camera, then rolls it 15° per
                    // tick.
                    if (cam) flare.rotation = Quaternion.LookRotation(flare.position - cam.transform.position, Vector3.up)
                        * Quaternion.Euler(0, 0, auraTick * 15f);
                    // Scale 1.5 on every seventh tick, otherwise 0.75..1.05.
                    float pulse = (auraTick % 7 == 0) ? 1.5f : 0.9f + 0.15f * Mathf.Sin(auraTick * 0.8f);
                    flare.localScale = Vector3.one * pulse;
                }
            }
            // Sparkles for Rare and above.
            if (item.rarity >= Rarity.Rare && UnityEngine.Random.value < (item.rarity == Rarity.Rare ? 0.08f : 0.3f))
            {
                // A per-frame chance (8% for Rare, 30% above), so sparkle rate follows the frame
                // rate.
                var o = UnityEngine.Random.insideUnitCircle * 0.25f;
                Fx.Glow(transform.position + new Vector3(o.x, 0.2f, o.y), Color.Lerp(c, Color.white, 0.45f), 1, 0.02f, item.rarity == Rarity.Mythic ? 6f : item.rarity == Rarity.Legendary ? 4.5f : 2.5f, 0.07f, 2f);
            }
            // A faint chime while the hero is near a Legendary+.
            if (item.rarity >= Rarity.Legendary && Player.I)
            {
                // Only Legendary and higher count down. The timer goes negative out of range, so
                // the chime plays as soon as the player comes within 22 units.
                chimeT -= Time.deltaTime;
                float cd = (Player.I.Pos - transform.position).magnitude;
                // Volume falls linearly with distance: at 11 units it is 0.22 × 0.5 = 0.11. It
                // repeats every 2 s for Mythic and 3 s for Legendary.
                if (chimeT <= 0 && cd < 22f) { chimeT = item.rarity == Rarity.Mythic ? 2f : 3f; Sfx.Play("gold", 0.22f * (1 - cd / 22f), 0.05f); }
            }
            // A glimmer drifting around the beacon, and a ring pulse now and then.
            if (item.rarity >= Rarity.Legendary && UnityEngine.Random.value < 0.2f)
            {
                // A time-based phase with random jitter places the glimmer on a 0.95-radius circle
                // around the drop.
                float ph = life * 3f + UnityEngine.Random.value;
                Fx.Magic(transform.position + new Vector3(Mathf.Cos(ph), 0.1f, Mathf.Sin(ph)) * 0.95f, c, 1, 0.02f, 0.8f, 0.07f);
            }
            // auraStep is exactly 0 only on a frame where a tick just fired, so this runs once per
            // tick.
            if (item.rarity >= Rarity.Legendary && auraStep == 0f)
            {
                // A pulse every 20 ticks for Mythic (about 1.3 s) and every 34 for Legendary
                // (about 2.3 s).
                if (auraTick % (item.rarity == Rarity.Mythic ? 20 : 34) == 0)
                {
                    if (BandedLight)
                    {
                        RingWave.Spawn(transform.position, Color.Lerp(c, Color.white, 0.2f),
                            item.rarity == Rarity.Mythic ? 1.9f : 1.5f, 0.75f, 0.13f, 0.35f);
                    }
                    else
                    {
                        Fx.Ring(transform.position, c, 0.3f, 14, 3f, false, 0.1f);
                    }
                    if (item.rarity == Rarity.Mythic) ImpactFlash.Spawn(transform.position + Vector3.up * 0.6f, c, 0.6f, 0.08f);
                }
            }
        }
        /// <summary>
        /// Telemetry cause from the spawn call, reported at pickup.
        /// </summary>
        string metricCause = "loot";
        /// <summary>
        /// Starting at 1 delays the first chime by a second.
        /// </summary>
        float chimeT = 1f;
        /// <summary>
        /// Three phases: the 0.5 s flight, which ends the frame early; then bobbing and aura; then,
        /// after 0.75 s of life, the shared claim or local pickup.
        /// </summary>
        void Update()
        {
            life += Time.deltaTime;
            // The landing step runs on the frame t first reaches 0.5, where u clamps to 1.
            if (t < 0.5f)
            {
                t += Time.deltaTime;
                float u = Mathf.Clamp01(t / 0.5f);
                // Straight across from from to to, with height easing to 0 plus a sine hop of 1.6.
                // For a drop spawned at ground level, u = 0.5 gives 0.4 + 1.6 = 2.0.
                var p = Vector3.Lerp(from, to, u); p.y = Mathf.Lerp(from.y, 0f, u) + Mathf.Sin(u * Mathf.PI) * 1.6f;
                transform.position = p;
                // Two pitch turns and one yaw turn over the flight, then a random resting yaw on
                // landing.
                if (model) model.localRotation = Quaternion.Euler(u * 720f, u * 360f, 0);
                if (u >= 1f)
                {
                    if (model) model.localRotation = Quaternion.Euler(0, UnityEngine.Random.value * 360, 0);
                    Fx.Dust(to, 4, 1.2f);
                    // A faint little sparkle as gold settles.
                    if (gold > 0) { Fx.Burst(to + Vector3.up * 0.15f, Art.Hex("ffd34a"), 3, 2.5f, 0.06f, 0.3f, 1f); Sfx.Play("gold", 0.12f, 0.25f); }
                    // Rarer drops announce when they land.
                    if (item != null && !announced)
                    {
                        // Legendary and higher get sound, shake, glow, reward effect, ring and an
                        // eight-way spray; Rare gets a softer ring and sound.
                        announced = true;
                        if (item.rarity >= Rarity.Legendary)
                        {
                            Sfx.Play(item.rarity == Rarity.Mythic ? "rare" : "legendary", 0.9f); PixelCamera.Shake(0.25f);
                            Fx.Glow(to, item.Color, 24, 0.6f, 3f, 0.14f, 1.5f);
                            VisualFx.Reward(to + Vector3.up, item.Color, item.rarity == Rarity.Mythic ? 3f : 2f, 0.25f, true);
                        }
                        else if (item.rarity == Rarity.Rare) { Sfx.Play("pickup", 0.5f, 0.08f); Fx.Ring(to, item.Color, 0.3f, 10, 3f, false, 0.1f); }
                        if (item.rarity >= Rarity.Legendary)
                        {
                            Fx.Ring(to, item.Color, 0.4f, 24, 7f, false, 0.14f);
                            for (int k = 0; k < 8; k++) { float a = k * Mathf.PI / 4; Fx.Spray(to + Vector3.up * 0.3f, new Vector3(Mathf.Cos(a), 0.6f, Mathf.Sin(a)), item.Color, 2, 7f, 0.1f, 0.09f, 0.4f); }
                        }
                    }
                }
                // No pickup while the drop is still in the air.
                return;
            }
            // Held model — a hop snapped to sixteenths, and for Rare+ a spin in held
            // 11.25° steps.
            if (model && item != null)
            {
                // Bob snapped to sixteenths between 0.02 and 0.14: with sin = 0.5, 0.11 × 16 =
                // 1.76 rounds to 2, giving 0.125.
                model.localPosition = new Vector3(0, Mathf.Round((0.08f + Mathf.Sin(life * 3f) * 0.06f) * 16) / 16, 0);
                // Eight steps a second of 11.25° is 90° per second.
                if (item.rarity >= Rarity.Rare) model.localRotation = Quaternion.Euler(0, Mathf.Floor(life * 8f) * (360f / 32), 0);
            }
            // Items run the aura. Gold glints with chance 2% + min(6%, gold × 0.08%) per frame: 50
            // gold gives 6%, and 75 or more hits the 8% cap.
            if (item != null) AnimateAura();
            // Gold keeps a faint life (a glint now and then) so it never looks dead.
            else if (gold > 0 && UnityEngine.Random.value < 0.02f + Mathf.Min(0.06f, gold * 0.0008f))
                ImpactFlash.Spawn(transform.position + new Vector3(UnityEngine.Random.Range(-0.15f, 0.15f), 0.2f, UnityEngine.Random.Range(-0.15f, 0.15f)), Art.Hex("fff0a0"), 0.25f, 0.07f);
            var pl = Player.I;
            // Pickup waits 0.75 s of life, 0.25 s past landing, and never happens for a dead
            // player.
            if (!pl || pl.dead || life < 0.75f) return;
            // Shared drops are claimed through the server; the rest are picked up here.
            var delta = (pl.Pos - transform.position); delta.y = 0;
            // Distance is flattened to the ground plane; shared drops stop here whether or not
            // TickShared claimed them.
            if (TickShared(pl, delta)) return;
            // Gold range is 3.5 × (1 + PickupBonus), item range 1.4, both × 1.6 for VIP:
            // PickupBonus 0.2 with VIP gives 3.5 × 1.2 × 1.6 = 6.72.
            float range = (gold > 0 ? 3.5f * (1f + pl.PickupBonus) : 1.4f) * (Entitlements.Vip ? 1.6f : 1f);
            if (gold > 0 && delta.magnitude < range) // gold drifts to you
            {
                // Gold drifts 14 units a second toward the player; delta was measured before the
                // move, so it is collected once that distance is under 0.6.
                transform.position = Vector3.MoveTowards(transform.position, pl.Pos, Time.deltaTime * 14f);
                if (delta.magnitude < 0.6f)
                {
                    // Recovered and fresh gold are reported apart: 40 gold with 15 recovered
                    // records 15 as "gold_recovered" and 25 as "gold_source".
                    pl.inv.gold += gold;
                    if (recoveredGold > 0) Telemetry.Record("gold_recovered", recoveredGold, "death_echo", null);
                    if (gold > recoveredGold) Telemetry.Record("gold_source", gold - recoveredGold, metricCause, null);
                    pl.OnGoldPickup(); Sfx.Play("gold", 0.5f, 0.15f);
                    Hud.Float(pl.Pos + Vector3.up * 2f, "+" + gold + " gold", Art.Hex("ffd34a"), 0.8f);
                    Destroy(gameObject);
                }
            }
            else if (item != null && delta.magnitude < range)
            {
                // AutoSell gets the first try for non-recovered items; a sold item disappears
                // without entering the bag.
                if (!recoveredItem && AutoSell.TrySell(pl, item, metricCause)) { Destroy(gameObject); return; }
                // When the bag is full, Add fails and the drop stays on the ground, with a
                // full-bag hint every 120th frame while in range.
                if (pl.inv.Add(item)) { Wardrobe.Learn(pl, item); Telemetry.Record(recoveredItem ? "loot_recovered" : "drop_collected", 1, recoveredItem ? "death_recovery" : metricCause, item); if (!recoveredItem) Net.RecordActivityDrop(item, 0, 0);
                    Sfx.Play("pickup", 0.6f, 0.08f); Session.Picked(item, true);
                    Hud.Log("You picked up: [" + item.name + "]", item.Color);
                    Hud.Float(pl.Pos + Vector3.up * 2.2f, item.name, item.Color, 0.9f);
                    // The item flies up into the bag instead of vanishing.
                    if (model) PickupFly.Launch(model, pl, item.Color, item.rarity);
                    pl.PickupDip();
                    Destroy(gameObject);
                }
                else if (Time.frameCount % 120 == 0) Hud.Float(pl.Pos + Vector3.up * 2.2f, "Inventory full! (I to manage)", Color.red, 0.8f);
            }
        }


    }
}
