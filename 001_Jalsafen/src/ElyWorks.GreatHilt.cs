/*
 * Builds and runs three interactive set pieces: a hilt that rains blades or grants a buff, three
 * rotating cog shadows that sweep lanes at night, six docks that launch lanterns down a canal, and
 * four rotatable sun-mirrors that fire beams by day. Each follows the same flow: Build creates
 * meshes and pooled objects, Strike checks a row's readiness or cooldown and calls Activate, Apply
 * reacts to the new row value (skipping sounds and effects when restore is set), and Tick drives
 * motion and hazards from the shared clock time. Hilt value 1 sets cogFrozenUtc, which stops every
 * cog angle until TickHilt clears it. BuildDocks must run before NearestCanalS or CanalAt, because
 * it fills canalCum and canalLen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static partial class ElyWorks
    {
        // --- The Great Hilt: a 35m centrepiece and three cogs ---

        static void BuildHilt()
        {
            var hub = MapLayout.ElyHilt;
            // The four Sub calls (0 to 3) line up one to one with the four material names in mats
            // below.
            var wood = M("hilt", 4, () =>
            {
                var b = new MeshBuilder().Tex(MirrorRow);
                b.Sub(0);
                b.Box(new Vector3(0, 5.5f, 0), new Vector3(1.1f, 13, 0.28f));
                b.Prism(new Vector3(0, -1.2f, 0), 0.05f, 0.62f, 0.2f, 4, 45 * Mathf.Deg2Rad, true);
                b.Sub(1);
                b.Box(new Vector3(0, 12.3f, 0), new Vector3(4.4f, 0.62f, 0.72f));
                b.Box(new Vector3(-2.3f, 12.55f, 0), new Vector3(0.5f, 1.1f, 0.62f));
                b.Box(new Vector3(2.3f, 12.55f, 0), new Vector3(0.5f, 1.1f, 0.62f));
                b.Sub(2);
                b.Box(new Vector3(0, 14.3f, 0), new Vector3(0.5f, 3.4f, 0.5f));
                b.Sub(3);
                b.Blob(new Vector3(0, 16.4f, 0), new Vector3(0.72f, 0.72f, 0.72f), 2401, 0.12f, false);
                return b;
            });
            var mats = new string[] { "steel", "hilt", "bronze", "gold" };
            var hub2 = Prop(MirrorRow, "The Great Hilt", hub, 1.4f, 4);
            // hiltT is kept so TickHilt can raise and lower this visual while the day buff is
            // active.
            hiltT = TallPair("elyGreatHilt", wood, mats, hub2.transform, hub, 35, 17, 2.6f).transform;
            Visual(hub2, hiltT);
            var collar = M("hilt_collar", 1, () =>
            {
                var b = new MeshBuilder().Tex(MirrorRow);
                // Seven blobs spaced evenly on a 1.6-unit ring, each given its own seed value 2410
                // + i.
                for (int i = 0; i < 7; i++)
                {
                    float a = i * Mathf.PI * 2 / 7;
                    b.Blob(new Vector3(Mathf.Cos(a) * 1.6f, 0.2f, Mathf.Sin(a) * 1.6f),
                           new Vector3(0.55f, 0.35f, 0.5f), 2410 + i, 0.2f, false);
                }
                return b;
            });
            Obj("elyHiltCollar", collar, new[] { "boulder" }, statics, hub, 0, true);

            var shadow = M("cog_shadow", 1, () =>
            {
                var b = new MeshBuilder();
                // 48 wedges from the hub: s % 6 < 3 gives radius 16 for wedges 0-2 and 11 for
                // wedges 3-5, so the rim has 8 teeth, each three wedges wide.
                for (int s = 0; s < 48; s++)
                {
                    float a0 = s * Mathf.PI * 2 / 48, a1 = (s + 1) * Mathf.PI * 2 / 48;
                    float r = s % 6 < 3 ? 16 : 11;   // a toothed readable silhouette, not a smooth disc
                    var p0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0));
                    var p1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                    b.Tri(new Vector3(0, .04f, 0), p1 * r + Vector3.up * .04f, p0 * r + Vector3.up * .04f);
                }
                return b;
            });
            // Alpha 0.12 keeps the shadow faint on the ground.
            var mat = Art.UnlitMat("white", new Color(0.16f, 0.14f, 0.28f, 0.12f), true, false, false);
            for (int k = 0; k < 3; k++)
            {
                var go = Art.MeshObject("elyCogShadow", shadow, mat, root, Vector3.zero, false);
                go.transform.position = MapLayout.ElyCogHubs[k];
                cogT[k] = go.transform;
                // long.MinValue marks the cog as unseeded, so TickCogs records the first period it
                // sees instead of firing at once.
                cogFire[k] = long.MinValue;
            }
        }

        static void StrikeHilt(double now)
        {
            var hub = MapLayout.ElyHilt;
            // A strike while the row is not ready only clanks and is not counted toward the hit
            // total.
            if (!RowReady(HiltRow, now))
            {
                Clank(hub + Vector3.up * 2);
                return;
            }
            // Hits needed default to 15, clamped to 8..25.
            int need = Mathf.RoundToInt(Cfg("ely.hilt.hits", 15f, 8, 25));
            hiltHits++;
            Sfx.PlayAt("clank", hub, 0.3f, 0.2f);
            if (hiltHits < need)
            {
                Count(hub + Vector3.up * 4, hiltHits, need, Gold);
                return;
            }
            // The counter resets before activation, so the next cycle starts from zero.
            hiltHits = 0;
            if (NightAt(hub, now))
            {
                // The rain is a schedule, not a list of effect objects: retune restore is exact and cheap.
                double phase = Math.Ceiling(now / 2) * 2;
                // The duration is chosen so the row ends 8 s after the next even second, for
                // example now = 101.3 gives phase 102 and a duration of 8.7 s.
                Activate(HiltRow, 2, (float)(phase + 8 - now), Cfg("ely.hilt.cdNight", 240f, 180, 600));
            }
            else
                Activate(HiltRow, 1, Cfg("ely.hilt.buffSecs", 90f, 60, 120), Cfg("ely.hilt.cdDay", 300f, 180, 600));
        }

        /// <summary>
        /// Reacts to the hilt row: value 1 is the day buff and value 2 is the night blade rain. The
        /// freeze of the cogs is applied even on restore, while effects are not.
        /// </summary>
        static void HiltApply(int prev, int v, float d, bool restore, bool mine)
        {
            double now = ElyClock.Now();
            var hub = MapLayout.ElyHilt;
            if (v == 1)
            {
                cogFrozenUtc = now;
                if (restore) return;
                Sfx.PlayAt("seal", hub, 0.6f, 0.08f);
                Fx.Ring(hub + Vector3.up * .5f, Gold, 25, Mathf.Max(12, Mathf.RoundToInt(36 * MobilePerf.FxScale)), 9, false, 0.14f);
                var hero = Hero;
                // The buff reaches only a hero whose D2 to the hub is at most 625, and it lasts at
                // least one second.
                if (hero && D2(hero.Pos, hub) <= 625f)
                {
                    hiltBuffUntil = now + Mathf.Max(1f, d);
                    statsHilt = true; Restat();
                    if (!ElyRule.Quiet) Hud.Callout(hero.Pos + Vector3.up * 3, "UNCLAIMED RESOLVE", Gold, 1.3f);
                }
            }
            else if (v == 2 && !restore)
            {
                // Once per schedule phase.
                rainStart = Math.Round((now + d - 8) / 2) * 2;
                // Continuing the example, (101.3 + 8.7 - 8) / 2 rounds to 51, so rainStart is 102
                // again. Any caller whose now + d lands within one second of that end snaps to the
                // same start and seed, and therefore gets the same blade layout.
                rainSeed = (int)(long)(rainStart / 2) ^ 0x5BD1E995;
                rainNext = 0;
                rainCount = Mathf.RoundToInt(Cfg("ely.hilt.blades", 24f, 12, 32));
                rainMine = mine;
                Sfx.PlayAt("magic", hub, 0.6f, 0.08f);
                var hero = Hero;
                if (!ElyRule.Quiet && hero && D2(hero.Pos, hub) < 1600f)
                    Hud.Callout(hub + Vector3.up * 6, "RAIN OF THE UNCLAIMED", WhiteGold, 1.4f);
            }
        }

        static void TickHilt(float dt, double now, Player p)
        {
            // The hilt counts as up only while the row holds value 1 and its end time has not
            // passed.
            bool up = rowV[HiltRow] == 1 && rowUntil[HiltRow] > now;
            // MoveTowards by dt lifts or lowers the hilt one unit over about one second.
            hiltLift = Mathf.MoveTowards(hiltLift, up ? 1 : 0, dt);
            if (hiltT) hiltT.position = MapLayout.ElyHilt + Vector3.up * hiltLift;
            // Clearing the freeze here is the only way the cogs resume turning after the buff.
            if (!up) cogFrozenUtc = -1;
            if (statsHilt && now >= hiltBuffUntil) { statsHilt = false; Restat(); }
            if (p && D2(p.Pos, MapLayout.ElyHilt) < 400f) WantTip(2);
            // All blades of the current rain have been issued, or markers are not ready yet.
            if (rainNext >= rainCount || !markersReady) return;
            // The rain spans 8 seconds, so 24 blades arrive one every third of a second.
            float interval = 8f / Mathf.Max(1, rainCount);
            // The loop catches up on every blade that came due since the last frame, so a long
            // frame still issues each blade once.
            while (rainNext < rainCount && now >= rainStart + rainNext * interval)
            {
                int j = rainNext++;
                // Three hash draws per blade: the square root of a uniform draw spreads origins
                // evenly over the area of a 20-unit disc, and the heading only spans half a turn.
                float a = Hash01(rainSeed, j * 3) * Mathf.PI * 2,
                      r = Mathf.Sqrt(Hash01(rainSeed, j * 3 + 1)) * 20,
                      h = Hash01(rainSeed, j * 3 + 2) * Mathf.PI;
                var o = MapLayout.ElyHilt + P(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
                var d = P(Mathf.Cos(h), Mathf.Sin(h));
                // rainNext has already advanced, so a blade that falls while the player's D2
                // exceeds 3600 is skipped for good rather than delayed.
                if (p && D2(p.Pos, o) <= 3600f)
                {
                    float dam = Cfg("ely.hilt.rain", 0.06f, 0f, 0.08f);
                    Pend(0, o - d * 5f, d, 10f, 1f, 0.8f, dam, dam * 0.4167f, dam / 6f, relay[MirrorRow], rainMine);
                }
            }
        }

        /// <summary>The single source of a cog's cosmetic spin; poses, shadows and hits all use it.</summary>
        static float CogAngle(int k, double utc)
        {
            // While the hilt buff holds, every cog is pinned to the angle at the moment of the
            // freeze.
            if (cogFrozenUtc >= 0)
                utc = cogFrozenUtc;
            float turn = Cfg("ely.cog.turn", 4f, 2, 6);
            // The modulo is taken in double before the cast to float, which keeps precision for
            // large times. For example, utc 100 with turn 4 gives 40, and cog 1 reverses and
            // offsets to -40 + 120 = 80.
            float a = (float)(utc * turn % 360);
            return (k == 1 ? -a : a) + k * 120f;
        }

        static void TickCogs(double now, Player p)
        {
            float every = Cfg("ely.cog.every", 9f, 6, 12);
            for (int k = 0; k < 3; k++)
            {
                if (!cogT[k]) continue;
                var hub = MapLayout.ElyCogHubs[k];
                float a0 = CogAngle(k, now);
                cogT[k].rotation = Quaternion.Euler(0, a0, 0);
                // Periods are staggered by a third per cog: with every = 9, the cogs fire at
                // offsets 0, 3 and 6 s.
                long x = (long)Math.Floor((now - k * every / 3) / every);
                if (x == cogFire[k]) continue;
                bool seeded = cogFire[k] != long.MinValue;
                cogFire[k] = x;
                // The period index is stored before these checks, so a skipped period is not
                // retried later in the same period.
                if (!seeded || !On || !NightAt(hub, now) || cogFrozenUtc >= 0
                    || !p || D2(p.Pos, hub) > 45f * 45 * 1) continue;
                // Base damage grows 4.5 per level, scaled by a factor clamped to 0..0.8.
                float dmg = (15f + LevelAt(hub, 234) * 4.5f) * Cfg("ely.cog.hero", 0.4f, 0, 0.8f);
                float mob = Cfg("ely.cog.mob", 0.04f, 0, 0.06f);
                float baseA = -a0;
                for (int q = 0; q < 8; q++)
                {
                    // Eight lanes spaced 45° apart, offset 11.25° from the cog angle, starting 2
                    // units out and 14 long.
                    float a = (baseA + q * 45 + 11.25f) * Mathf.Deg2Rad;
                    var d = P(Mathf.Cos(a), Mathf.Sin(a));
                    var o = hub + d * 2f;
                    if (q == 0)
                    {
                        // Only the first telegraph carries the callback, so one CogHit resolves
                        // all eight lanes together, using the same baseA so hits match the drawn
                        // lanes.
                        float ba = baseA;
                        Telegraph.Rect(o, d, 14, 1.2f, 1, Telegraph.EnemyColor,
                            () => CogHit(hub, ba, dmg, mob)).cancelOnStun = false;
                    }
                    else Telegraph.Rect(o, d, 14, 1.2f, 1, Telegraph.EnemyColor, null).cancelOnStun = false;
                }
                WantTip(2);
            }
        }

        /// <summary>
        /// Applies the eight-lane sweep drawn by TickCogs, recomputing the same origins and
        /// directions from baseA.
        /// </summary>
        static void CogHit(Vector3 hub, float baseA, float heroDmg, float mob)
        {
            // Nothing is applied when Ready is false, even though the telegraph has already
            // finished.
            if (!Ready) return;
            var hero = Player.I;
            var owner = relay[MirrorRow];
            for (int q = 0; q < 8; q++)
            {
                float a = (baseA + q * 45 + 11.25f) * Mathf.Deg2Rad;
                var d = P(Mathf.Cos(a), Mathf.Sin(a));
                var o = hub + d * 2f;
                if (hero && !hero.dead && !hero.ghost && !World.InSafeZone(hero.Pos) && InLane(hero.Pos, o, d, 14f, 1.2f))
                {
                    hero.Damage(new Hit { amount = heroDmg, unblockable = true, element = Element.Physical, dir = d, knock = 4, sfx = "" });
                    // Clearing hero stops later lanes from hitting again, while enemies can still
                    // take a hit from every lane they stand in.
                    hero = null; // one hit per sweeping body
                }
                var list = Enemy.Active;
                // Walking backward means an entry removed from Enemy.Active during HarmOwned does
                // not shift the indices still to visit.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var en = list[i];
                    // The lane is widened by the enemy's radius so large bodies are caught at
                    // their edge.
                    if (!en || !InLane(en.Pos, o, d, 14f, 1.2f + en.radius)) continue;
                    HarmOwned(en, mob, mob * 0.375f, mob * 0.125f, owner, false, Element.Physical);
                }
                Fx.Burst(o + d * 7 + Vector3.up * .2f, Ember, 4, 3, 0.1f, 0.4f, 0.5f);
            }
            Sfx.PlayAt("heavy", hub, 0.4f, 0.08f);
        }

        /// <summary>
        /// Tests a point against a flat rectangle of length len and full width width, starting at o
        /// along dir. dir is expected to have unit length.
        /// </summary>
        static bool InLane(Vector3 q, Vector3 o, Vector3 dir, float len, float width)
        {
            var r = q - o; r.y = 0;
            float f = Vector3.Dot(r, dir);
            // Points behind the origin or past the far end are outside.
            if (f < 0 || f > len) return false;
            // The 2D cross product gives the perpendicular offset, compared against half the width
            // squared. Width 1.2 allows side² up to 0.36.
            float side = r.x * dir.z - r.z * dir.x;
            return side * side <= width * width * .25f;
        }

        // --- The Lotus Canal: six docks (rows 26..31) and 12 floating lanterns ---

        static void BuildDocks()
        {
            var p = MapLayout.LotusCanal;
            canalCum = new float[p.Length];
            canalLen = 0;
            // canalCum holds the flat distance to each vertex. Points (0,0), (3,4), (3,10) give 0,
            // 5 and 11.
            for (int i = 1; i < p.Length; i++) { var d = p[i] - p[i - 1]; d.y = 0; canalLen += d.magnitude; canalCum[i] = canalLen; }
            var wood = M("dock", 3, () =>
            {
                var b = new MeshBuilder().Tex(MirrorRow);
                b.Sub(0);
                for (int i = 0; i < 5; i++) b.Box(new Vector3(0, .12f, -.9f + i * .45f), new Vector3(1.6f, .1f, .38f));
                for (int s = -1; s <= 1; s += 2) b.Box(new Vector3(s * .7f, .5f, .95f), new Vector3(.14f, 1, .14f));
                b.Sub(1);
                for (int i = 0; i < 3; i++)
                    b.Prism(new Vector3(-.4f + i * .4f, .18f + (i == 1 ? .34f : 0), -.4f), .17f, .17f, .32f, 6, 0, true);
                b.Sub(2);
                for (int i = 0; i < 3; i++)
                    b.Box(new Vector3(-.4f + i * .4f, .52f + (i == 1 ? .34f : 0), -.4f), new Vector3(.2f, .04f, .2f));
                return b;
            });
            var dockSkins = new string[] { "wood", "paper", "gold" };
            for (int k = 0; k < 6; k++)
            {
                var at = MapLayout.ElyDocks[k];
                // The dock's arc position is also where its lanterns start in DockApply.
                dockS[k] = NearestCanalS(at);
                // Face the dock toward its nearest point on the canal.
                var side = CanalAt(dockS[k]) - at;
                var dock = Prop(Rows + k, "Lantern Dock", at, 0.9f, 1.2f);
                // Atan2 of x over z turns the dock's forward axis toward the canal point.
                var go = Obj("elyLanternDock", wood, dockSkins, dock.transform, at, Mathf.Atan2(side.x, side.z) * Mathf.Rad2Deg, true);
                Visual(dock, go.transform);
                // int.MinValue lets the first dawnlight award of any cycle through.
                dockDlCycle[k] = int.MinValue;
            }
            var lantern = M("floating_lantern", 2, () =>
            {
                var m = new MeshBuilder().Tex(16);
                m.Sub(0);
                m.Box(new Vector3(0, .05f, 0), new Vector3(.62f, .08f, .62f), Quaternion.Euler(0, 45, 0));
                for (int q = 0; q < 4; q++)
                    m.Box(Quaternion.Euler(0, q * 90 + 45, 0) * new Vector3(0, .1f, .32f), new Vector3(.22f, .04f, .2f), Quaternion.Euler(-25, q * 90 + 45, 0));
                m.Sub(1);
                m.Prism(new Vector3(0, .1f, 0), .2f, .16f, .34f, 6, 0, true);
                return m;
            });
            // Two material sets share the lantern mesh: the day set for unlit lanterns and the
            // night set for lit ones.
            floatDay = Mats(lantern, 0, new Material[] { Row("wk_hushvine", 0), Row("paper", 0) }, null);
            floatNight = Mats(lantern, 1, new Material[] { Row("wk_hushvine", 1), Row("wk_glass3", 1) }, null);
            // A fixed pool of Floats lanterns starts inactive, and floatLight -1 marks a slot with
            // no light.
            for (int i = 0; i < Floats; i++)
            {
                var go = Art.MeshObject("elyFloatingLantern", lantern, floatDay, root, Vector3.zero, false);
                floatT[i] = go.transform; floatR[i] = go.GetComponent<MeshRenderer>();
                floatOn[i] = false; floatLight[i] = -1; go.SetActive(false);
            }
        }

        /// <summary>The world distance along the single chapter canal nearest point p.</summary>
        static float NearestCanalS(Vector3 p)
        {
            var r = MapLayout.LotusCanal;
            float s = 0, best = float.MaxValue;
            for (int i = 1; i < r.Length; i++)
            {
                var a = r[i - 1]; var d = r[i] - a; d.y = 0;
                // The floor on den avoids dividing by zero when two canal points coincide.
                float den = Mathf.Max(.0001f, d.sqrMagnitude);
                // Projects p onto the segment on the flat plane, with t clamped to the segment
                // ends.
                float t = Mathf.Clamp01(((p.x - a.x) * d.x + (p.z - a.z) * d.z) / den);
                var q = a + d * t;
                float dist = D2(p, q);
                // The arc position is the cumulative length at the segment start plus the fraction
                // t of this segment's length.
                if (dist < best) { best = dist; s = canalCum[i - 1] + Mathf.Sqrt(den) * t; }
            }
            return s;
        }

        // A point at distance s along the chapter canal (flat, at ground level).
        static Vector3 CanalAt(float s)
        {
            var r = MapLayout.LotusCanal;
            s = Mathf.Clamp(s, 0, canalLen);
            int i = 1;
            while (i < r.Length - 1 && canalCum[i] < s) i++;
            float d = Mathf.Max(.0001f, canalCum[i] - canalCum[i - 1]);
            var p = Vector3.Lerp(r[i - 1], r[i], (s - canalCum[i - 1]) / d);
            p.y = 0; return p;
        }

        static void StrikeDock(int k, double now)
        {
            var at = MapLayout.ElyDocks[k];
            int row = DockRow + k;
            // A dock on cooldown only clanks.
            if (now < rowCool[row]) { Clank(at); return; }
            bool lit = NightAt(at, now);
            // At night a lit lantern lives for the float.secs setting, and by day an unlit one
            // lives 8 s.
            Activate(row, lit ? 2 : 1, lit ? Cfg("ely.float.secs", 40f, 20, 60) : 8f,
                Cfg("ely.float.cd", 20f, 10, 60));
        }

        static void DockApply(int k, int v, float d, bool restore, bool mine)
        {
            if (v <= 0) return;
            bool lit = v == 2;
            float life = lit ? Cfg("ely.float.secs", 40f, 20, 60) : 8f;
            // Backdating launch by the elapsed part of life lets a restored lantern resume
            // mid-canal. For life 40 with d = 25 remaining, it launched 15 s ago.
            double launch = ElyClock.Now() - Mathf.Clamp(life - d, 0, life); // subtract elapsed (restore)
            int slot = -1;
            for (int i = 0; i < Floats; i++) if (!floatOn[i]) { slot = i; break; }
            // When every pool slot is busy, the launch is dropped.
            if (slot < 0) return;
            floatOn[slot] = true; floatLit[slot] = lit; floatLaunch[slot] = launch;
            floatS0[slot] = dockS[k]; floatLife[slot] = life;
            floatR[slot].sharedMaterials = lit ? floatNight : floatDay;
            floatT[slot].gameObject.SetActive(true);
            if (lit)
            {
                // Any light still held by the reused slot is removed before a new one is added.
                if (floatLight[slot] >= 0) ElyLight.Remove(floatLight[slot]);
                floatLight[slot] = ElyLight.Add(new ElyLightSrc
                {
                    kind = ElyLightKind.Floating, pos = CanalAt(dockS[k]),
                    radius = Cfg("ely.float.r", 4f, 3, 6), until = launch + life
                });
            }
            if (restore) return;
            var at = MapLayout.ElyDocks[k];
            Fx.Burst(at + Vector3.up * .6f, lit ? Aqua : WhiteGold, 8, 2, 0.08f, 0.8f, 0.9f);
            Sfx.PlayAt("water", at, 0.4f, 0.08f);
            var hero = Hero;
            // Only the local player's own unlit launches award dawnlight, and at most once per
            // dock per clock cycle.
            if (mine && !lit && hero && ElyClock.Cycle is int cyc && dockDlCycle[k] != cyc)
            {
                dockDlCycle[k] = cyc;
                ElyRule.GiveDawnlight(hero, Cfg("ely.float.dl", 2, 0, 5), 9010 + k);
            }
        }

        // A lantern floats down the canal and settles by UTC time alone.
        static void TickFloats(double now)
        {
            float posm = Cfg("ely.float.speed", 2f, 1f, 3f);
            for (int i = 0; i < Floats; i++)
            {
                if (!floatOn[i]) continue;
                float e = (float)(now - floatLaunch[i]);
                // Position depends only on time since launch. At speed 2, ten seconds puts the
                // lantern 20 units downstream.
                float s = floatS0[i] + posm * Mathf.Max(0f, e);
                // The lantern is retired at the end of its life or at the canal's end, whichever
                // comes first, and its light is freed with it.
                if (e > floatLife[i] || s >= canalLen)
                {
                    floatOn[i] = false; floatT[i].gameObject.SetActive(false);
                    if (floatLight[i] >= 0) { ElyLight.Remove(floatLight[i]); floatLight[i] = -1; }
                    continue;
                }
                var at = CanalAt(s);
                // It sits 0.18 below ground level with a small bob, and the index term
                // desynchronises neighbouring lanterns.
                floatT[i].position = at + Vector3.up * (-.18f + Mathf.Sin((float)now * 1.7f + i) * .04f);
                floatT[i].rotation = Quaternion.Euler(0, (float)(now * 12 % 360) + i * 40, 0);
                if (floatLight[i] >= 0) ElyLight.Move(floatLight[i], at);
            }
        }

        // --- The Four Sun-Mirrors ---

        static void BuildMirrors()
        {
            var zc = MapLayout.ElyZones[6];
            var postM = M("mirror_frame", 2, () =>
            {
                var b = new MeshBuilder().Tex(MirrorRow);
                b.Sub(0);
                b.Prism(Vector3.zero, 0.7f, 0.55f, 0.5f, 8, 0, true); // an 8-sided base
                b.Sub(1);
                for (int s = -1; s <= 1; s += 2)
                    b.Box(new Vector3(s * 0.95f, 1.3f, 0), new Vector3(0.16f, 1.7f, 0.16f));
                return b;
            });
            var discM = M("mirror_disc", 2, () =>
            {
                var b = new MeshBuilder().Tex(MirrorRow);
                b.Sub(0);
                b.Box(Vector3.zero, new Vector3(1.6f, 1.6f, 0.08f), Quaternion.Euler(0, 0, 45));
                b.Sub(1);
                b.Box(new Vector3(0, 0, -0.06f), new Vector3(1.78f, 1.78f, 0.06f), Quaternion.Euler(0, 0, 45));
                b.Box(Vector3.zero, new Vector3(1.9f, 0.1f, 0.1f)); // the brace
                return b;
            });
            for (int k = 0; k < 4; k++)
            {
                var at = MapLayout.ElySunMirrors[k];
                // Each mirror's rest yaw faces the centre of zone 6. The row value adds 45° steps
                // on top of it.
                mirrorYaw0[k] = Yaw(at, zc);
                Obj("elySunMirrorBase", postM, new[] { "terrace", "bronze" }, statics, at,
                    mirrorYaw0[k], true);
                var m = Prop(96 + k, "Sun Mirror", at, 0.9f, 2.2f);
                var pivot = new GameObject("mirrorPivot").transform;
                pivot.SetParent(m.transform, false);
                pivot.position = at + Vector3.up * 1.4f;
                var mesh = Obj("elySunMirror", discM, new[] { "gold", "bronze" }, pivot,
                    at + Vector3.up * 1.4f, 0, true);
                // The disc is pitched 12° under the pivot, so yaw changes on the pivot leave that
                // tilt intact.
                mesh.transform.localRotation = Quaternion.Euler(-12, 0, 0);
                mirrorPivot[k] = pivot;
                Visual(m, pivot);
                pivot.rotation = Quaternion.Euler(0, mirrorYaw0[k], 0);
                // As with the cogs, this marks the mirror unseeded so the first observed period
                // does not fire.
                mirrorFire[k] = long.MinValue;
                for (int s = 0; s < 3; s++) mirrorLight[k, s] = -1;
            }
        }

        static Vector3 MirrorDir(int k)
        {
            // The beam direction comes from the same yaw the pivot shows: rest yaw plus 45° per
            // row step.
            float a = (mirrorYaw0[k] + rowV[MirrorRow + k] * 45) * Mathf.Deg2Rad;
            return P(Mathf.Sin(a), Mathf.Cos(a));
        }

        static void StrikeMirror(int k, double now)
        {
            int row = MirrorRow + k;
            if (now < rowCool[row]) return;
            // The row value cycles through eight facings, and the & 7 wraps 7 back to 0.
            Activate(row, (rowV[row] + 1) & 7, 0, 1);
        }

        static void MirrorApply(int k, int v, bool restore, bool mine)
        {
            if (mirrorPivot[k]) mirrorPivot[k].rotation = Quaternion.Euler(0, mirrorYaw0[k] + (v & 7) * 45, 0);
            if (restore) return;
            var at = MapLayout.ElySunMirrors[k];
            Sfx.PlayAt("clank", at, 0.25f, 0.15f);
            double now = ElyClock.Now();
            // By day a turn only rotates the mirror. At night it lights three points along the
            // beam.
            if (!NightAt(at, now)) return;
            var dir = MirrorDir(k);
            double expire = now + Cfg("ely.mirror.light", 6f, 3, 8);
            mirrorLitUntil[k] = expire;
            for (int i = 0; i < 3; i++)
            {
                // Earlier light handles for this mirror are replaced rather than stacked.
                if (mirrorLight[k, i] >= 0) ElyLight.Remove(mirrorLight[k, i]);
                // The lights sit at 5, 10 and 15 units along the beam.
                var q = at + dir * (5 + i * 5);
                mirrorLight[k, i] = ElyLight.Add(new ElyLightSrc
                { kind = ElyLightKind.Bell, pos = q, radius = 3, until = expire });
                Fx.Glow(q + Vector3.up * .4f, WhiteGold, 8, 1.2f, 0.6f, 0.1f, 0.8f);
            }
        }

        static void TickMirrors(double now, Player p)
        {
            float every = Cfg("ely.mirror.every", 8f, 6, 12), len = Cfg("ely.mirror.len", 20f, 14, 24);
            float dam = Cfg("ely.mirror.dmg", 0.06f, 0f, 0.08f);
            for (int k = 0; k < 4; k++)
            {
                // Lit-mirror lights decay at wall-clock expiry.
                if (now >= mirrorLitUntil[k])
                    for (int i = 0; i < 3; i++)
                        if (mirrorLight[k, i] >= 0) { ElyLight.Remove(mirrorLight[k, i]); mirrorLight[k, i] = -1; }
                // The pivot is reapplied from the row every frame, so it follows row changes even
                // when no apply effect played.
                if (mirrorPivot[k]) mirrorPivot[k].rotation = Quaternion.Euler(0, mirrorYaw0[k] + (rowV[MirrorRow + k] & 7) * 45, 0);
                // Mirrors fire staggered by a quarter period, 2 s apart with the default 8 s
                // period.
                long x = (long)Math.Floor((now - k * every / 4) / every);
                if (x == mirrorFire[k]) continue;
                bool seeded = mirrorFire[k] != long.MinValue;
                mirrorFire[k] = x;
                var at = MapLayout.ElySunMirrors[k];
                // Unlike the cogs, beams fire only by day, and only when the player's D2 to the
                // mirror is within 2500.
                if (!seeded || !On || NightAt(at, now) || !p || D2(p.Pos, at) > 50f * 50 ||
                    !markersReady) continue;
                var d = MirrorDir(k);
                Pend(1, at + d * 1f, d, len, 2f, 1f, dam, dam / 3f, dam / 12f, relay[96 + k], false);
            }
        }
    }
}
