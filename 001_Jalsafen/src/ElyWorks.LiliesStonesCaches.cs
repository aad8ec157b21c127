/*
 * Builds and drives four kinds of interactive props: sunlily clusters, offering stones with night
 * chests, hidden loot caches, and epitaph stelae with a memorial wall. Each Build method makes its
 * meshes once through M, places objects and stores renderers or transforms in static arrays. The
 * Tick methods then flip visibility only when a cached shown flag changes. Strike and read
 * handlers react to hits and to reading. Per-index progress lives in integer bitmasks
 * (lilyHarvested, lilyUsed, stonesOpened, cacheOpened, cacheRevealed), so index k is bit 1 << k.
 * TickCaches calls SelectCaches itself before reading cacheSel.
 */
using UnityEngine;

namespace Jalsafen
{
    public static partial class ElyWorks
    {
        static void BuildLilies()
        {
            // One stems mesh holds all five lilies of a cluster, each a thin stalk plus a leaf box
            // turned k*50 degrees, so a cluster costs a single object.
            Mesh stems = M("sunlily_stems", 1, () =>
            {
                MeshBuilder b = new MeshBuilder().Tex(16);
                for (int k = 0; k < 5; k++)
                {
                    Vector3 at = LilyAt(k);
                    b.Box(at + new Vector3(0f, 0.25f, 0f), new Vector3(0.05f, 0.5f, 0.05f));
                    b.Box(at + new Vector3(0.1f, 0.15f, 0f), new Vector3(0.2f, 0.03f, 0.1f), Quaternion.Euler(0f, k * 50f, 20f));
                }
                return b;
            });
            // Submesh 0 holds the five petals per flower, spaced 72 degrees apart and tilted 35
            // degrees outward; submesh 1 holds the small centre cube, so petal and centre can take
            // different material rows.
            Mesh open = M("sunlily_open", 2, () =>
            {
                MeshBuilder b = new MeshBuilder().Tex(16);
                for (int k = 0; k < 5; k++)
                {
                    Vector3 at = LilyAt(k) + new Vector3(0f, 0.52f, 0f);
                    b.Sub(0);
                    for (int p = 0; p < 5; p++)
                        b.Box(at + Quaternion.Euler(0f, p * 72f, 0f) * new Vector3(0f, 0.03f, 0.1f), new Vector3(0.08f, 0.03f, 0.15f), Quaternion.Euler(-35f, p * 72f, 0f));
                    b.Sub(1);
                    b.Box(at + new Vector3(0f, 0.05f, 0f), new Vector3(0.06f, 0.06f, 0.06f));
                }
                return b;
            });
            Mesh bulb = M("ember_bulb", 1, () =>
            {
                MeshBuilder b = new MeshBuilder().Tex(16);
                // The five-sided bulb sits at 0.46, just under the open flower's 0.52, so the two
                // can share one spot and be shown in turn.
                for (int k = 0; k < 5; k++) b.Prism(LilyAt(k) + new Vector3(0f, 0.46f, 0f), 0.07f, 0.02f, 0.2f, 5);
                return b;
            });
            Material[] mOpen = Mats(open, 0, new[] { Row("asphodel", 0), Row("bud", 0) });
            Material[] mBulb = Mats(bulb, 1, new[] { Row("bud", 1) });
            for (int k = 0; k < Floats; k++)
            {
                // Yaw steps 47 degrees per cluster so neighbouring clusters don't look identical.
                Vector3 at = MapLayout.ElySunlilies[k];
                float yaw = k * 47f;
                Obj("elySunlilyStems", stems, new[] { "stem" }, statics, at, yaw, true, false);
                // Prop index 128 + k is the same index StrikeBulb and BulbBurst read back from
                // relay[128 + i].
                ElyMachine m = Prop(128 + k, "Sunlily", at, 1f, 0.8f);
                // Both views are parented to the machine but then given world position and yaw
                // directly, because the zero offset passed to MeshObject would otherwise leave
                // them unrotated.
                GameObject view = Art.MeshObject("elySunlilyOpen", open, mOpen, m.transform, Vector3.zero, false);
                view.transform.position = at;
                view.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                GameObject bulbView = Art.MeshObject("elyEmberBulb", bulb, mBulb, m.transform, Vector3.zero, false);
                bulbView.transform.position = at;
                bulbView.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                lilyDay[k] = view.GetComponent<MeshRenderer>();
                lilyBud[k] = bulbView.GetComponent<MeshRenderer>();
                // Renderers start hidden with matching shown flags false, so TickLilies' change
                // test enables them on the first frame they qualify.
                lilyDay[k].enabled = false; lilyBud[k].enabled = false;
                lilyDayShown[k] = lilyBudShown[k] = false;
                Visual(m, bulbView.transform);
            }
        }

        /// <summary>
        /// Places lily k of a cluster: k = 0 at the centre, the others on a ring 72 degrees (1.2566
        /// rad) apart, offset by 0.4 rad. Odd k sit at radius 0.9 and even k at 0.75. For example k
        /// = 1 gives yaw 1.6566 rad and r 0.9.
        /// </summary>
        static Vector3 LilyAt(int k)
        {
            float yaw = k * 1.2566f + 0.4f;
            float r = k == 0 ? 0f : 0.75f + 0.15f * (k % 2);
            return new Vector3(Mathf.Cos(yaw) * r, 0f, Mathf.Sin(yaw) * r);
        }

        static void TickLilies(float dt, double now, Player p)
        {
            Vector3[] at = MapLayout.ElySunlilies;
            for (int k = 0; k < Floats; k++)
            {
                bool night = NightAt(at[k], now);
                bool harvested = (lilyHarvested & (1 << k)) != 0;
                bool struck = (lilyUsed & (1 << k)) != 0;
                // A harvested lily stays shut until lilyClosed[k] passes, so the day flower
                // reopens after the close delay even though its harvested bit stays set.
                bool dayOpen = !night && Time.time >= lilyClosed[k];
                // The bulb glows only at night and only while the cluster is neither harvested nor
                // struck, so it can be struck at most once per reset of those bits.
                bool budLit = night && !harvested && !struck;
                if (lilyDayShown[k] != dayOpen)
                {
                    lilyDayShown[k] = dayOpen;
                    lilyDay[k].enabled = dayOpen;
                }
                if (lilyBudShown[k] != budLit)
                {
                    lilyBudShown[k] = budLit;
                    lilyBud[k].enabled = budLit;
                }
                if (p)
                {
                    // Touch harvest needs the player within 1.5 units, compared squared to avoid a
                    // square root.
                    if (dayOpen && On && D2(p.Pos, at[k]) <= 1.5f * 1.5f)
                    {
                        // Harvest clears burn, bleed and slow, then starts a heal window. With
                        // defaults, 0.02 of max hp per second over 3 seconds restores about 6
                        // percent.
                        p.burnT = 0f; p.bleedT = 0f; p.slowT = 0f;
                        lilyHealUntil = Time.time + Cfg("ely.lily.secs", 3f, 1f, 5f);
                        lilyClosed[k] = Time.time + Cfg("ely.lily.close", 60f, 30f, 120f);
                        // Setting the harvested bit also stops this cluster's bulb from lighting
                        // tonight.
                        lilyHarvested |= 1 << k;
                        Fx.Burst(at[k] + Vector3.up * 0.6f, Gold, 10, 2f, 0.08f, 0.7f, 1f);
                        Sfx.PlayAt("pickup", at[k], 0.4f, 0.08f);
                        if (!ElyRule.Quiet) Hud.Float(p.Pos + Vector3.up * 2.8f, "SUNLILY", Gold, 0.8f);
                    }
                }
            }
            // Healing runs here once per frame, not per lily, so overlapping harvests only extend
            // lilyHealUntil rather than stacking.
            if (p && Time.time < lilyHealUntil && p.hp < p.maxHp)
                p.Heal(p.maxHp * Cfg("ely.lily.heal", 0.02f, 0f, 0.03f) * dt, false);
        }

        /// <summary>
        /// Arms a delayed fire burst at cluster i. It is refused by day, after harvest, after an
        /// earlier strike, or before markersReady.
        /// </summary>
        static void StrikeBulb(int i, double now, Player p)
        {
            Vector3 at = MapLayout.ElySunlilies[i];
            if (!NightAt(at, now) || (lilyHarvested & (1 << i)) != 0 || (lilyUsed & (1 << i)) != 0 || !markersReady) return;
            // The used bit is set before scheduling, so repeated hits in the same night do
            // nothing.
            lilyUsed |= 1 << i;
            float dmg = Cfg("ely.bulb.dmg", 0.06f, 0f, 0.08f);
            // Damage is passed as three parts, dmg, half of it and a sixth of it; with the 0.06
            // default that is 0.06, 0.03 and 0.01.
            Pend(2, at, Vector3.forward, 0f, Cfg("ely.bulb.r", 3f, 2f, 4f), Cfg("ely.bulb.delay", 0.4f, 0.3f, 0.8f), dmg, dmg * 0.5f, dmg / 6f, relay[128 + i], true, i);
            Sfx.PlayAt("fire", at, 0.35f, 0.08f);
        }

        /// <summary>
        /// Applies the bulb explosion to every active enemy in range, plays effects, and mirrors
        /// the pulse to the network only when this client owns it.
        /// </summary>
        static void BulbBurst(int i, Vector3 at, bool mine)
        {
            float r = Cfg("ely.bulb.r", 3f, 2f, 4f), dmg = Cfg("ely.bulb.dmg", 0.06f, 0f, 0.08f);
            var list = Enemy.Active;
            // The index is clamped to 0..11 before adding 128, so an out-of-range i still reads a
            // relay entry in that block.
            ElyMachine from = relay[128 + Mathf.Clamp(i, 0, 11)];
            // Walking the list backwards keeps the loop valid if a hit removes an enemy from
            // Enemy.Active.
            for (int k = list.Count - 1; k >= 0; k--)
            {
                Enemy e = list[k];
                // The range grows by the enemy's radius, so with r = 3 an enemy of radius 0.5 is
                // hit when its centre is within 3.5.
                if (!e || D2(e.Pos, at) > (r + e.radius) * (r + e.radius)) continue;
                HarmOwned(e, dmg, dmg * 0.5f, dmg / 6f, from, mine, Element.Fire);
            }
            // Particle count scales with MobilePerf.FxScale but never drops below 8; a scale of
            // 0.25 gives 5, raised to 8.
            Fx.Burst(at + Vector3.up * 0.4f, Ember, Mathf.Max(8, Mathf.RoundToInt(20f * MobilePerf.FxScale)), 5f, 0.12f, 0.5f, 0.8f);
            Fx.Ring(at + Vector3.up * 0.2f, Ember, r, 16, 6f, true, 0.12f);
            Sfx.PlayAt("boom", at, 0.35f, 0.08f);
            // Only the local owner sends, so a received pulse replayed with mine false does not
            // echo back.
            if (mine && Net.ElyShared) Net.SendElyPulse(i, at);
        }

        static void BuildStones()
        {
            Mesh stone = M("offering_stone", 2, () =>
            {
                MeshBuilder b = new MeshBuilder().Tex(MirrorRow);
                b.Sub(0);
                b.Box(new Vector3(0f, 0.2f, 0f), new Vector3(1.7f, 0.4f, 1.1f));
                b.Box(new Vector3(0f, 0.03f, 0f), new Vector3(2f, 0.06f, 1.35f));
                b.Sub(1);
                // Nine loose trinkets along the top: k 0..4 along the front edge at z 0.42, k 5..8
                // along the back at z -0.42, spaced 0.35 apart by k % 5.
                for (int k = 0; k < 9; k++)
                    b.Box(new Vector3(-0.7f + k % 5 * 0.35f, 0.44f, k < 5 ? 0.42f : -0.42f), Vector3.one * 0.1f, Quaternion.Euler(0f, k * 40f, 0f));
                return b;
            });
            Mesh coffer = M("offering_chest", 2, () =>
            {
                MeshBuilder b = new MeshBuilder().Tex(MirrorRow);
                b.Sub(0);
                b.Box(new Vector3(0f, 0.22f, 0f), new Vector3(0.9f, 0.44f, 0.6f));
                b.Sub(1);
                for (int s = -1; s <= 1; s += 2)
                    b.Box(new Vector3(s * 0.34f, 0.22f, 0f), new Vector3(0.07f, 0.46f, 0.62f));
                return b;
            });
            Mesh lid = M("offering_lid", 2, () =>
            {
                MeshBuilder b = new MeshBuilder().Tex(MirrorRow);
                b.Sub(0);
                b.Box(new Vector3(0f, 0.08f, 0.3f), new Vector3(0.92f, 0.16f, 0.62f));
                b.Sub(1);
                b.Box(new Vector3(0f, 0.12f, 0.6f), new Vector3(0.14f, 0.12f, 0.04f));
                return b;
            });
            string[] gilt = { "wood", "bronze" };
            for (int k = 0; k < 14; k++)
            {
                Vector3 at = MapLayout.ElyOfferingStones[k];
                float yaw = Yaw(at, NearestHeart(at));
                Obj("elyOfferingStone", stone, new[] { "terrace", "asphodel" }, statics, at, yaw, true, true);
                // Stone props use indices 160 + k, separate from the sunlily block at 128.
                ElyMachine m = Prop(160 + k, "Offering Stone", at, 0.9f, 1f);
                GameObject box = Obj("elyOfferingChest", coffer, gilt, m.transform, at + Vector3.up * 0.4f, yaw, true, true);
                // The empty lid transform is the hinge, placed at the chest's back top edge, so
                // TickStones can scale and tilt it without moving the chest.
                Transform trans = new GameObject("lid").transform;
                trans.SetParent(box.transform, false);
                trans.localPosition = new Vector3(0f, 0.44f, -0.3f);
                GameObject lidView = Art.MeshObject("lidMesh", lid, Mats(lid, 0, gilt, false), trans, Vector3.zero, true);
                // The lid renderer gets two material sets from submeshes 0 and 1, which
                // ElyWorld.Face switches between for this position.
                ElyWorld.Face(lidView.GetComponent<MeshRenderer>(), Mats(lid, 0, gilt, false), Mats(lid, 1, gilt, false), at);
                stoneChest[k] = box.transform;
                stoneLid[k] = trans;
                stoneShown[k] = true;
                // Chests begin inactive with stoneShown false, so TickStones activates one only
                // when its stone is in night and not yet opened.
                box.SetActive(false); stoneShown[k] = false;
                Visual(m, box.transform);
            }
        }

        /// <summary>
        /// A stone is hungry for a cycle when the config switch is at least 0.5 and the hash of
        /// cycle and 4000 + s has its low bit set, so the choice is stable within a cycle and
        /// changes between cycles.
        /// </summary>
        static bool Hungry(int s, int cyc) { return Cfg("ely.coffer.hungry", 1f, 0f, 1f) >= 0.5f && (HashU(cyc, 4000 + s) & 1u) == 1u; }

        static void TickStones(double now, int cyc, Player p)
        {
            Vector3[] at = MapLayout.ElyOfferingStones;
            for (int k = 0; k < 14; k++)
            {
                // Once opened, a stone stays hidden for the rest of the current mask, even if
                // night continues.
                bool night = NightAt(at[k], now) && (stonesOpened & (1 << k)) == 0;
                if (night != stoneShown[k])
                {
                    stoneShown[k] = night;
                    if (stoneChest[k]) stoneChest[k].gameObject.SetActive(night);
                }
                if (night && stoneLid[k])
                {
                    // The lid bobs only while a hungry stone could still swallow, that is while
                    // swallowsTonight is under the rounded swallow cap.
                    bool hungry = Hungry(k, cyc) && swallowsTonight < Mathf.RoundToInt(Cfg("ely.coffer.swallows", 1f, 0f, 2f));
                    // Lid scale swings 1 ± 0.06 with a 3 second period (angular speed 2π/3).
                    float up = hungry ? 1f + Mathf.Sin(Time.time * 2f * Mathf.PI / 3f) * 0.06f : 1f;
                    stoneLid[k].localScale = new Vector3(1f, up, 1f);
                    // Tilt applies only on the upswing: at the peak of 1.06 the lid opens by
                    // -0.06*120 = -7.2 degrees, and on the downswing it stays flat.
                    stoneLid[k].localRotation = Quaternion.Euler(up > 1f ? -(up - 1f) * 120f : 0f, 0f, 0f);
                }
            }
            // The summoned coffer resolves once: if it died, SummonDied learns whether it was hit
            // within the last 20 seconds. If the object vanished without dying, the flags just
            // reset with no payout.
            if (cofferE && cofferE.dead && !cofferDone)
                SummonDied(cofferE, Time.time - cofferE.localHitT < 20f);
            else if (!cofferE && !cofferDone && cofferLvl > 0) { cofferDone = true; cofferLvl = 0; }
        }

        /// <summary>
        /// Opens stone s at night. It either summons a SleepingCoffer enemy or drops a loot chest,
        /// never both.
        /// </summary>
        static void StrikeStone(int s, double now, Player p)
        {
            Vector3 at = MapLayout.ElyOfferingStones[s];
            if (!NightAt(at, now) || (stonesOpened & (1 << s)) != 0) return;
            // The opened bit is set first, so a failed spawn still counts as opened and falls
            // through to the normal chest.
            stonesOpened |= 1 << s;
            int cyc = ElyClock.Cycle, lv = LevelAt(at, 240);
            WantTip(8);
            // Summoning also needs the live enemy count here to stay 4 under the cap (161 with the
            // default 165), and no coffer already alive.
            if (Hungry(s, cyc) && swallowsTonight < Mathf.RoundToInt(Cfg("ely.coffer.swallows", 1f, 0f, 2f)) &&
                Enemy.ElyLiveAt(at) < Mathf.RoundToInt(Cfg("ely.liveCap", 165f, 150f, 180f)) - 4 && !cofferE)
            {
                swallowsTonight++;
                // The coffer spawns 0.8 units from the stone toward the player, snapped to the
                // nearest walkable point.
                Vector3 g = World.NearestWalkable(at + (p.Pos - at).normalized * 0.8f, 60);
                Enemy e = Enemy.Spawn(EnemyKind.SleepingCoffer, g, lv, false, false, RareId.None);
                if (e)
                {
                    cofferE = e; cofferSwallow = true; cofferDone = false; cofferAt = g; cofferLvl = lv;
                    Sfx.PlayAt("roar", at, 0.45f, 0.08f);
                    if (!ElyRule.Quiet) Hud.Callout(at + Vector3.up * 2.2f, "HUNGRY!", Telegraph.EnemyColor, 1.4f);
                    // Returning here skips the chest; the reward then goes through SummonDied when
                    // the coffer dies.
                    return;
                }
            }
            Fx.Glow(at + Vector3.up * 0.9f, Gold, 14, 0.5f, 1.6f, 0.1f, 0.8f);
            Sfx.PlayAt("pickup", at, 0.6f, 0.08f);
            Sfx.PlayAt("gold", at, 0.4f, 0.08f);
            // The chest lands 0.8 units toward the player so it does not drop inside the stone.
            ElyLoot.Chest(at + Vector3.up * 0.6f + (p.Pos - at).normalized * 0.8f, lv, false);
            if (!ElyRule.Quiet) Hud.Float(at + Vector3.up * 1.8f, "OFFERING", Gold, 0.9f);
        }

        // ---------- caches ----------
        static void BuildCaches()
        {
            // Every zone gets Floats candidate spots stored at z * Floats + k. SelectCaches later
            // picks six of them per cycle.
            Vector3[] zones = MapLayout.ElyZones;
            Vector3[] slots = MapLayout.ElyPackSlots;
            for (int z = 0; z < 7; z++)
            {
                for (int k = 0; k < Floats; k++)
                {
                    // Candidate 11 in zones 2, 4, 5 and 1 is replaced by ledge caches 0 to 3 in
                    // that order; these bypass CacheSnap.
                    int ledge = z == 2 && k == 11 ? 0 : z == 4 && k == 11 ? 1 : z == 5 && k == 11 ? 2 : z == 1 && k == 11 ? 3 : -1;
                    if (ledge >= 0) cacheSpot[z * Floats + k] = MapLayout.ElyLedgeCaches[ledge];
                    else
                    {
                        // Other spots sit on rings around the zone centre at radius 10, 17 or 24
                        // by k % 3, at k*30 + z*15 degrees. For example z = 1, k = 4 gives 135
                        // degrees at radius 17.
                        float yaw = (k * 30f + z * 15f) * Mathf.Deg2Rad;
                        float r = 10f + 7f * (k % 3);
                        cacheSpot[z * Floats + k] = CacheSnap(zones[z] + P(Mathf.Cos(yaw) * r, Mathf.Sin(yaw) * r), slots);
                    }
                }
            }
            Mesh day = M("bloom_cache", 3, () =>
            {
                MeshBuilder b = new MeshBuilder().Tex(MirrorRow);
                b.Sub(0);
                b.Box(new Vector3(0f, 0.2f, 0f), new Vector3(0.8f, 0.4f, 0.55f));
                b.Box(new Vector3(0f, 0.46f, 0f), new Vector3(0.84f, 0.12f, 0.58f));
                b.Sub(1);
                b.Box(new Vector3(0f, 0.3f, 0.29f), new Vector3(0.14f, 0.16f, 0.03f));
                b.Sub(2);
                // Eight petal pebbles on an ellipse of 0.7 by 0.6 around the base.
                for (int k = 0; k < 8; k++)
                {
                    float yaw = k * Mathf.PI / 4f;
                    b.Box(new Vector3(Mathf.Cos(yaw) * 0.7f, 0.08f, Mathf.Sin(yaw) * 0.6f), Vector3.one * 0.11f, Quaternion.Euler(0f, k * 30f, 0f));
                }
                return b;
            });
            Mesh night = M("night_cache", 2, () =>
            {
                MeshBuilder b = new MeshBuilder().Tex(16);
                b.Sub(0);
                b.Blob(new Vector3(0f, 0.1f, 0f), new Vector3(0.75f, 0.28f, 0.6f), 2501, 0.2f, false);
                b.Sub(1);
                b.Box(new Vector3(0f, 0.3f, 0f), new Vector3(0.62f, 0.2f, 0.42f));
                return b;
            });
            Material[] mDay = Mats(day, 0, new[] { "porcelain", "gold", "asphodel" }, false);
            Material[] mNight = Mats(night, 1, new[] { "obsidian", "ember" }, false);
            // 42 pooled objects, six per zone for seven zones. Within each six, slots 0 to 2 are
            // bloom (day) caches and 3 to 5 night caches, the same k % 6 < 3 split that TickCaches
            // uses.
            for (int k = 0; k < 42; k++)
            {
                bool isDay = k % 6 < 3;
                GameObject m = Art.MeshObject(isDay ? "elyBloomCache" : "elyNightCache", isDay ? day : night, isDay ? mDay : mNight, root, Vector3.zero, false);
                m.SetActive(false);
                cacheT[k] = m.transform;
                cacheShown[k] = false;
            }
            GameObject latch = Art.MeshObject("elyLatchCache", day, Mats(day, 0, Set(0, new[] { "porcelain", "gold", "wk_bloom" }), "latch"), root, Vector3.zero, false);
            latchT = latch.transform;
            latch.SetActive(false);
        }

        /// <summary>
        /// Searches outward from c in rings of radius 0 to 12, at angles 30 degrees apart, for the
        /// first point that is walkable and outside any safe zone. The point also needs all eight
        /// neighbours at 1.5 units walkable and must be at least 6 units (36 squared) from every
        /// pack slot.
        /// </summary>
        static Vector3 CacheSnap(Vector3 c, Vector3[] slots)
        {
            for (float r = 0f; r <= 12f; r += 1f)
            {
                // Radius 0 has only one distinct point, so it is tested once.
                for (int k = 0; k < (r == 0f ? 1 : Floats); k++)
                {
                    float yaw = k * Mathf.PI / 6f;
                    Vector3 at = c + P(Mathf.Cos(yaw) * r, Mathf.Sin(yaw) * r);
                    if (!World.Walkable(at) || World.InSafeZone(at)) continue;
                    bool ok = true;
                    for (int j = 0; j < 8 && ok; j++)
                    {
                        float yaw2 = j * Mathf.PI * 0.25f;
                        ok = World.Walkable(at + P(Mathf.Cos(yaw2) * 1.5f, Mathf.Sin(yaw2) * 1.5f));
                    }
                    for (int j = 0; j < slots.Length && ok; j++)
                        ok = D2(at, slots[j]) >= 36f;
                    if (ok) return at;
                }
            }
            // If no ring point qualifies, the nearest walkable point is used, flattened to y = 0
            // to match the ring points.
            Vector3 fallback = World.NearestWalkable(c, 60);
            fallback.y = 0f;
            return fallback;
        }

        /// <summary>
        /// Runs once per cycle; cacheSelCycle makes repeat calls in the same cycle return
        /// immediately.
        /// </summary>
        static void SelectCaches(int cyc)
        {
            if (cacheSelCycle == cyc) return;
            cacheSelCycle = cyc;
            for (int z = 0; z < 7; z++)
            {
                int taken = 0;
                for (int j = 0; j < 6; j++)
                {
                    // The hash picks a candidate 0..11. Taken candidates are skipped by stepping
                    // forward with wrap, so the six slots in a zone get distinct spots; guard
                    // stops the probe after Floats steps.
                    int k = (int)(HashU(cyc * 7 + z, 300 + j) % 12u);
                    int guard = 0;
                    while ((taken & (1 << k)) != 0 && guard++ < Floats) k = (k + 1) % Floats;
                    taken |= 1 << k;
                    int slot = z * 6 + j;
                    cacheSel[slot] = z * Floats + k;
                    if (cacheT[slot])
                    {
                        cacheT[slot].position = cacheSpot[z * Floats + k];
                        // Each slot's rotation also comes from the hash, so every client with the
                        // same cycle gets the same layout.
                        cacheT[slot].rotation = Quaternion.Euler(0f, HashU(cyc, slot) % 360u, 0f);
                    }
                }
            }
        }

        static void TickCaches(double now, float t, int cyc, Player p)
        {
            SelectCaches(cyc);
            // rank is the darkness threshold for bloom caches; reveal is the lantern reveal
            // radius.
            float rank = Cfg("ely.cache.sun", 0.1f, 0f, 0.3f), reveal = Cfg("ely.lantern.reveal", 10f, 6f, 14f);
            // Caps count caches opened, not shown; once cacheDayCount reaches capDay, every
            // remaining bloom cache hides.
            int capDay = Mathf.RoundToInt(Cfg("ely.cache.day", 3f, 0f, 3f)), capNight = Mathf.RoundToInt(Cfg("ely.cache.night", 3f, 0f, 3f));
            for (int k = 0; k < 42; k++)
            {
                Vector3 at = cacheSpot[cacheSel[k]];
                bool isDay = k % 6 < 3;
                long bit = 1L << k;
                bool shown = false;
                // Opened caches leave shown false, so they hide and cannot be collected again
                // while their bit stays set.
                if ((cacheOpened & bit) != 0)
                {
                }
                else if (isDay)
                {
                    // Bloom caches need t below 795 or at least 1680, plus a local Night01At value
                    // under rank.
                    shown = On && (t < 795f || t >= 1680f) && ElyWorld.Night01At(at, t) < rank && cacheDayCount < capDay;
                }
                else
                {
                    if (On && NightAt(at, now) && cacheNightCount < capNight)
                    {
                        // Night caches must first be revealed by light. The reveal bit persists,
                        // so the ring, glow and label play only once per cache.
                        if ((cacheRevealed & bit) == 0 && Revealed(at, reveal))
                        {
                            cacheRevealed |= bit;
                            Fx.Ring(at + Vector3.up * 0.1f, Aqua, 1.4f, 14, 1.5f, false, 0.1f);
                            Fx.Glow(at + Vector3.up * 0.3f, Aqua, 10, 0.6f, 1.2f, 0.1f, 0.9f);
                            // The label shows only when the player is within 20 units (400
                            // squared).
                            if (p && D2(p.Pos, at) < 400f && !ElyRule.Quiet) Hud.Float(at + Vector3.up * 1.6f, "BURIED CACHE", Aqua, 0.85f);
                        }
                        shown = (cacheRevealed & bit) != 0;
                    }
                }
                if (shown != cacheShown[k])
                {
                    cacheShown[k] = shown;
                    if (cacheT[k]) cacheT[k].gameObject.SetActive(shown);
                }
                // Collection radius is 1.9 units (3.61 squared) and needs the cache currently
                // shown.
                if (shown && p && D2(p.Pos, at) <= 3.61f)
                {
                    cacheOpened |= bit;
                    if (isDay) cacheDayCount++;
                    else cacheNightCount++;
                    Sfx.PlayAt("pickup", at, 0.6f, 0.08f);
                    Sfx.PlayAt("gold", at, 0.4f, 0.08f);
                    Fx.Glow(at + Vector3.up * 0.6f, isDay ? WhiteGold : Ember, 16, 0.5f, 1.8f, 0.1f, 0.9f);
                    ElyLoot.Chest(at + Vector3.up * 0.5f, LevelAt(at, 240), false);
                    if (!ElyRule.Quiet) Hud.Float(at + Vector3.up * 1.6f, isDay ? "BLOOM CACHE" : "NIGHT CACHE", isDay ? WhiteGold : Ember, 0.9f);
                }
            }
        }

        /// <summary>
        /// True when the point is lit by ElyLight or lies within reveal of a lantern whose lit flag
        /// is on; unlit lanterns are ignored.
        /// </summary>
        static bool Revealed(Vector3 at, float reveal)
        {
            int z, pt;
            if (ElyLight.InLight(at, out z, out pt)) return true;
            Vector3[] lanterns = MapLayout.ElyLanterns;
            for (int k = 0; k < 16; k++)
                if (lanLitShown[k] && D2(at, lanterns[k]) <= reveal * reveal) return true;
            return false;
        }

        static void BuildEpitaphs()
        {
            Vector3[] ep = MapLayout.ElyEpitaphs;
            Mesh stela = M("epitaph", 1, () =>
            {
                MeshBuilder b = new MeshBuilder().Tex(MirrorRow);
                b.Box(new Vector3(0f, 0.08f, 0f), new Vector3(1f, 0.16f, 0.5f));
                b.Box(new Vector3(0f, 0.78f, 0f), new Vector3(0.72f, 1.3f, 0.24f));
                b.Prism(new Vector3(0f, 1.43f, 0f), 0.36f, 0.05f, 0.18f, 4, Mathf.PI * 0.25f);
                return b;
            });
            Mesh letters = M("epitaph_letters", 1, () =>
            {
                MeshBuilder b = new MeshBuilder().Tex(16);
                // Four inscription lines step down 0.18 each; odd lines are 0.12 shorter, so line
                // widths alternate 0.46 and 0.34.
                for (int k = 0; k < 4; k++)
                    b.Box(new Vector3(0f, 1.08f - k * 0.18f, 0.125f), new Vector3(0.46f - k % 2 * 0.12f, 0.05f, 0.02f));
                return b;
            });
            // Placement stops at 28 even if the layout has more, matching the 28-bit epitaph mask.
            for (int k = 0; k < ep.Length && k < 28; k++)
            {
                float yaw = Yaw(ep[k], NearestHeart(ep[k]));
                Obj("elyEpitaph", stela, new[] { "marble" }, statics, ep[k], yaw, true, true);
                // Even epitaphs get inlay letters shown by day; odd ones get ember letters shown
                // at night.
                bool inlay = (k & 1) == 0;
                GameObject m = Art.MeshObject("elyEpitaphLetters", letters, Mats(letters, inlay ? 0 : 1, new[] { Row(inlay ? "inlay" : "ember", inlay ? 0 : 1) }), root, Vector3.zero, false);
                m.transform.position = ep[k];
                m.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                if (inlay) ElyWorld.DayPart(m.GetComponent<MeshRenderer>(), ep[k]);
                else ElyWorld.NightPart(m.GetComponent<MeshRenderer>(), ep[k]);
                AddRing(3, k, ep[k], 1.4f);
            }

            Vector3 wall = MapLayout.ElyMemorialWall;
            Mesh ashlar = M("memorial_wall", 2, () =>
            {
                MeshBuilder b = new MeshBuilder().Tex(MirrorRow);
                b.Sub(0);
                b.Box(new Vector3(0f, 1.3f, 0f), new Vector3(6.2f, 2.6f, 0.5f));
                b.Box(new Vector3(0f, 2.72f, 0f), new Vector3(6.6f, 0.24f, 0.7f));
                b.Sub(1);
                b.Box(new Vector3(3.5f, 1.4f, 0.1f), new Vector3(0.16f, 2.8f, 0.16f));
                b.Prism(new Vector3(3.5f, 2.8f, 0.1f), 0.22f, 0.12f, 0.12f, 6);
                return b;
            });
            float wallYaw = Yaw(wall, MapLayout.ElyCamp);
            Obj("elyMemorialWall", ashlar, new[] { "ivory", "bronze" }, statics, wall, wallYaw, true, true);
            Mesh lampMesh = M("memorial_lamp", 1, () =>
            {
                MeshBuilder b = new MeshBuilder().Tex(16);
                b.Prism(new Vector3(3.5f, 2.92f, 0.1f), 0.18f, 0.18f, 0.32f, 6);
                return b;
            });
            GameObject lamp = Art.MeshObject("elyMemorialLamp", lampMesh, Row("wk_lamp", 0), root, Vector3.zero, false);
            lamp.transform.position = wall;
            lamp.transform.rotation = Quaternion.Euler(0f, wallYaw, 0f);
            wallLamp = lamp.GetComponent<MeshRenderer>();
            // The plaques mesh starts empty and is replaced by TickWall.
            Mesh prism = new Mesh { name = "ely_works_memorial_plaques" };
            wallMesh = prism;
            GameObject plaques = Art.MeshObject("elyMemorialPlaques", wallMesh, Row("gold", 0), root, Vector3.zero, false);
            plaques.transform.position = wall;
            plaques.transform.rotation = Quaternion.Euler(0f, wallYaw, 0f);
            wallPlaques = plaques.GetComponent<MeshFilter>();
            // -1 can never equal a masked value (always 0 or more), so the first TickWall always
            // builds.
            wallBuilt = -1;
        }

        /// <summary>
        /// Rebuilds the wall plaques at most once a second, and only when the player's read-epitaph
        /// mask has changed.
        /// </summary>
        static void TickWall(float dt, Player p)
        {
            if ((wallCheck -= dt) > 0f || !p) return;
            wallCheck = 1f;
            // Only the low 28 bits count, one per epitaph.
            int mask = p.ep & 0xFFFFFFF;
            if (mask == wallBuilt) return;
            wallBuilt = mask;
            MeshBuilder b = new MeshBuilder().Tex(16);
            int got = 0;
            for (int k = 0; k < 28; k++)
            {
                if ((mask & (1 << k)) == 0) continue;
                got++;
                // Plaques fill a 7-column grid row by row from the top; epitaph 9 is column 2, row
                // 1, at x -0.85, y 1.7.
                int col = k % 7, row = k / 7;
                b.Box(new Vector3(-2.55f + col * 0.85f, 2.2f - row * 0.5f, 0.27f), new Vector3(0.6f, 0.32f, 0.04f));
            }
            // A zero-size box keeps the builder from being empty when no epitaph has been read.
            b.Box(Vector3.zero, Vector3.zero);
            Mesh m = b.Build("ely_works_memorial_plaques");
            // The previous mesh is destroyed before swapping, so rebuilds don't pile up meshes.
            if (wallMesh) UnityEngine.Object.Destroy(wallMesh);
            wallMesh = m;
            if (wallPlaques) wallPlaques.sharedMesh = m;
            // The lamp uses row 1 once the read count reaches DoorRow.
            if (wallLamp) wallLamp.sharedMaterial = Row("wk_lamp", got >= DoorRow ? 1 : 0);
        }

        static void ReadEpitaph(int i, Player p)
        {
            if (i < 0 || i >= 28) return;
            // Novelty is checked before ElyEpitaph records the read, so only a first reading pays
            // loot.
            bool novel = (p.ep & (1 << i)) == 0;
            p.ElyEpitaph(i);
            bool inlay = (i & 1) == 0;
            if (!ElyRule.Quiet) Hud.Banner(EpTitle[i], EpText[i], inlay ? WhiteGold : Ember);
            Sfx.PlayAt("magic", MapLayout.ElyEpitaphs[i], 0.3f, 0.08f);
            if (!novel) return;
            int got = 0;
            // got counts every epitaph read so far, including this one, and sizes the loot.
            for (int k = 0; k < 28; k++) if ((p.ep & (1 << k)) != 0) got++;
            ElyLoot.Epitaphs(MapLayout.ElyEpitaphs[i] + Vector3.up * 0.5f, LevelAt(MapLayout.ElyEpitaphs[i], 240), got);
            // Equality instead of at least means the lamp message fires only on the reading that
            // reaches DoorRow.
            if (!ElyRule.Quiet && got == DoorRow) Hud.Log("The lamp of the Memorial Wall is lit for you.", WhiteGold);
            Online.SaveChar();
        }
    }
}
