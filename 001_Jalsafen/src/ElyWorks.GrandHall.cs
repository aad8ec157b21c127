/*
 * Builds the Grand Hall's Ember Altars, Ledger Desk and hanging hand, and runs the hold-to-use
 * rings and the delayed ground markers. Each frame TickRings picks the nearest open ring the
 * player stands in and fills its gauge. When the gauge is full, FireRing dispatches by ring kind,
 * for example to SummonAtAltar or LedgerFire. Those spend Embers only after the cost, shade,
 * live-cap and nightly-take checks pass, then store the spawned foe in champion or auditor so
 * TickSummons can spot its death and pay out once through SummonDied. Pend queues a delayed hit
 * with a Marker gauge, and TickPending fills the gauges and resolves hits that are due.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Jalsafen
{
    // The Grand Hall's works. By night the Ember Altars take Embers to summon a champion, and the Ledger Desk takes Embers to file an appeal; by day the desk stamps a short blessing.
    public static partial class ElyWorks
    {
        // ----------------------------------------------------------- BUILD
        static void BuildAltars()
        {
            // Two submeshes: the boxes form the plinth body and base, and submesh 1 is an
            // eight-sided prism on top. They line up with the two materials passed at the Obj call
            // below.
            Mesh plinth = M("ember_altar", 2, delegate
            {
                MeshBuilder b = new MeshBuilder().Tex(MirrorRow); b.Sub(0);
                b.Box(new Vector3(0, 0.45f, 0), new Vector3(2.4f, 0.9f, 1.2f)); b.Box(new Vector3(0, 0.05f, 0), new Vector3(2.8f, 0.1f, 1.6f));
                b.Sub(1); b.Prism(new Vector3(0, 0.9f, 0), 0.62f, 0.78f, 0.3f, 8, 0f, true); return b;
            });
            Mesh coals = M("ember_altar_coals", 1, delegate
            {
                MeshBuilder b = new MeshBuilder().Tex(16);
                // Angles of 0 to 6 radians cover just under one full turn, so the seven coals sit
                // roughly around a circle of radius 0.32 at height 1.2.
                for (int i = 0; i < 7; i++) b.Blob(new Vector3(Mathf.Cos(i) * 0.32f, 1.2f, Mathf.Sin(i) * 0.32f), new Vector3(0.16f, 0.1f, 0.16f), 2600 + i, 0.2f, false);
                return b;
            });
            for (int a = 0; a < 2; a++)
            {
                Vector3 p = MapLayout.ElyEmberAltars[a];
                // The altar faces the nearest heart. The visible plinth stands 2.2 units along
                // that yaw from the map point, and it is turned by an extra 180 degrees.
                float fy = Yaw(p, NearestHeart(p));
                Vector3 stand = p + Quaternion.Euler(0, fy, 0) * new Vector3(0, 0, 2.2f);
                Obj("elyEmberAltar", plinth, new string[] { "ruin", "bronze" }, statics, stand, fy + 180f, true, true);
                GameObject gc = Art.MeshObject("elyEmberAltarCoals", coals, Mats(coals, 1, new Material[] { Row("ember", 1) }), root);
                gc.transform.position = stand; ElyWorld.NightPart(gc.GetComponent<MeshRenderer>(), stand);
                // The ring is centred on the map point, not on the plinth, and its idx a ties it
                // back to ElyEmberAltars[a] and to champion[a].
                AddRing(RingAltar, a, p, 1.6f);
            }
        }

        static void BuildLedger()
        {
            Vector3 p = MapLayout.ElyLedger;
            Vector3 stand = p + new Vector3(0, 0, 2.6f);

            Mesh desk = M("ledger_desk", 4, delegate
            {
                MeshBuilder b = new MeshBuilder().Tex(MirrorRow); b.Sub(0);
                b.Box(new Vector3(0, 1.2f, 0), new Vector3(6.0f, 2.4f, 2.2f));
                b.Box(new Vector3(0, 2.46f, 0), new Vector3(6.4f, 0.12f, 2.5f));
                b.Sub(1); b.Box(new Vector3(0, 1.2f, -1.12f), new Vector3(5.6f, 0.1f, 0.06f)); b.Box(new Vector3(0, 0.3f, -1.12f), new Vector3(5.8f, 0.12f, 0.06f));
                b.Sub(2);
                // Fourteen scrolls in two rows of seven. h steps from -2.4 to 2.4 by 0.8. z2 is
                // used as height: the second row is 0.32 higher and i % 3 adds a small lift. For
                // example, i = 8 gives h = -1.6 and z2 = 2.62 + 0.32 + 0.12 = 3.06.
                for (int i = 0; i < 14; i++)
                {
                    float h = -2.4f + (i % 7) * 0.8f;
                    float z2 = 2.62f + (i / 7) * 0.32f + (i % 3) * 0.06f;
                    // The 90 degree roll lays each box on its side, and (i % 4) * 20 - 30 yaws the
                    // scrolls between -30 and +30 degrees.
                    b.Box(new Vector3(h, z2, 0.3f - (i % 2) * 0.5f), new Vector3(0.7f, 0.26f, 0.26f), Quaternion.Euler(0, (i % 4) * 20f - 30f, 90));
                }
                b.Sub(3); b.Box(new Vector3(2.8f, 3.6f, 0.6f), new Vector3(0.18f, 2.4f, 0.18f)); b.Box(new Vector3(1.6f, 4.75f, 0.6f), new Vector3(2.6f, 0.16f, 0.16f));
                return b;
            });
            // The four material names follow submeshes 0 to 3 in order: body, trim, scrolls, post
            // and crossbar.
            TallPair("elyLedgerDesk", desk, new string[] { "wood", "gold", "wk_scroll", "bronze" }, statics, stand, 0f, 5f, 3.4f);

            Mesh handMesh = M("ledger_hand", 2, delegate
            {
                MeshBuilder b = new MeshBuilder().Tex(16);
                // The hand boxes sit below the origin and the thin rod rises above it, so the mesh
                // hangs from the pivot transform built below.
                b.Sub(0); b.Box(new Vector3(0, -0.45f, 0), new Vector3(0.6f, 0.5f, 0.5f)); b.Box(new Vector3(0, -0.12f, 0), new Vector3(0.36f, 0.3f, 0.36f));
                b.Sub(1); b.Box(new Vector3(0, -0.78f, 0), new Vector3(0.66f, 0.14f, 0.56f));
                b.Box(new Vector3(0, 0.6f, 0), new Vector3(0.05f, 1.1f, 0.05f));
                return b;
            });
            // The empty pivot carries the hand so TickSummons can move and turn it as one piece.
            Transform hp = new GameObject("ledgerHand").transform; hp.SetParent(root, false);
            hp.position = stand + new Vector3(0.6f, 4.2f, 0.6f);
            ElyWorld.Face(Art.MeshObject("hand", handMesh, Mats(handMesh, 0, new string[] { "porcelain", "gold" }), hp, Vector3.zero, true).GetComponent<MeshRenderer>(), Mats(handMesh, 0, new string[] { "porcelain", "gold" }), Mats(handMesh, 1, new string[] { "porcelain", "gold" }), stand);
            // Kept in a shared field for TickSummons, which bobs the hand, dips it after a stamp
            // and turns it toward the player.
            hand = hp;

            AddRing(RingLedger, 0, p, 1.8f);
        }
        // Embers are spent from the bank; while a shade holds some of them, nothing can be spent.
        static bool SpendEmbers(Player p, int n)
        {
            // A zero or negative cost succeeds without touching the bank or the shade check. This
            // is how a free appeal gets through.
            if (n <= 0) return true;
            // !p uses Unity's bool conversion, so a destroyed Player fails here just like a null
            // one.
            if (!p || p.ElyBank < n) return false;
            if (p.ElyShade > 0) return false;
            // The result is clamped to 0..999.
            p.em = Mathf.Clamp(p.ElyBank - n, 0, 999);
            return true;
        }

        static void SummonAtAltar(int a, Player p)
        {
            Vector3 ap = MapLayout.ElyEmberAltars[a];
            // The cost comes from config, with 30 as the default. The same bank and shade checks
            // follow here so the player sees a message, whereas SpendEmbers fails silently.
            int cost = Mathf.RoundToInt(Cfg("ely.altarCost", 30f, 10f, 60f));
            if (p.ElyBank < cost) { if (!ElyRule.Quiet) Hud.Float(ap + Vector3.up * 2.2f, "NEED " + cost + " EMBERS", Dull, 0.9f); return; }
            if (p.ElyShade > 0) { if (!ElyRule.Quiet) Hud.Float(ap + Vector3.up * 2.2f, "RECLAIM YOUR EMBERS FIRST", Dull, 0.9f); return; }
            // The champion appears 3 units beyond the altar on the side away from the player. With
            // the player at (0,0,-5) and the altar at the origin, it spawns at (0,0,3). If the
            // player stands exactly on the altar, the direction normalizes to zero and the spot is
            // the altar itself.
            Vector3 at = ap + (ap - p.Pos).normalized * 3f;
            if (LiveCapReached(at)) return;
            // TakeAltar is consumed before the Embers are spent; after this point a failed spend
            // still costs that night's take.
            if (!ElyLoot.TakeAltar()) { if (!ElyRule.Quiet) Hud.Float(ap + Vector3.up * 2.2f, "NO MORE CHAMPIONS TONIGHT", Dull, 0.9f); return; }
            if (!SpendEmbers(p, cost)) return;
            // Altar 0 passes 234 to LevelAt and altar 1 passes 240.
            int lvl = LevelAt(ap, a == 0 ? 234 : 240);
            // The champion is the night camps' heavy, the Unmasked, whose camps sit at these same
            // two levels (231-234 and 240-244).
            EnemyKind k = EnemyKind.Unmasked;
            Enemy e = SpawnFoe(k, at, lvl);
            if (!e) return;
            // A stored champion closes this altar's ring in RingOpen. championPaid = false lets
            // SummonDied pay out exactly once, and championLvl keeps the level for the loot.
            champion[a] = e; championPaid[a] = false; championLvl[a] = lvl;
            // A nonzero row value also closes the ring. SummonDied resets the row when the
            // champion dies.
            Activate(AltarRow + a, 1, 600f, 0f);
            Fx.Burst(e.Pos + Vector3.up, Ember, DoorRow, 6f, .12f, .6f, 1.2f);
            Sfx.PlayAt("roar", ap, .6f, .08f);
            if (!ElyRule.Quiet) Hud.Callout(ap + Vector3.up * 3f, "A CHAMPION OF ASH", Ember, 1.4f);
        }

        static void LedgerFire(Player p, double now)
        {
            Vector3 lp = MapLayout.ElyLedger;
            // The cycle number limits both the day stamp and the Ember Moon free appeal to one per
            // cycle.
            int cyc = ElyClock.Cycle;
            // Set before any check, so the hand dips even when the stamp or appeal is refused.
            handStamp = Time.time;
            if (!NightAt(lp, now))
            {
                // Day branch: only the first stamp in a cycle counts, and later stands return
                // silently.
                if (stampCycle == cyc) return;
                stampCycle = cyc;
                // Random.Range with int bounds excludes 3, so blessKind is 0, 1 or 2, matching the
                // three callout words below.
                blessKind = UnityEngine.Random.Range(0, 3);
                blessUntil = now + Cfg("ely.ledger.secs", 180f, 60f, 300f);
                // statsBless lasts until blessUntil. TickSummons clears it and calls Restat again
                // once that time passes.
                statsBless = true; Restat();
                Sfx.PlayAt("thud", lp, .5f, .08f);
                if (!ElyRule.Quiet) Hud.Callout(p.Pos + Vector3.up * 3f, blessKind == 0 ? "APPROVED" : blessKind == 1 ? "EXPEDITED" : "NOTARISED", Gold, 1.5f);
                return;
            }
            // Night branch: it refuses silently while the ledger row is on cooldown or an auditor
            // is still alive, which is the same test RingOpen uses.
            if (!RowReady(LedgerRow, now) || auditor) return;
            int cost = Mathf.RoundToInt(Cfg("ely.ledger.cost", 25f, 15f, 50f));
            // During an Ember Moon, the first appeal of each cycle costs nothing. freeAppealCycle
            // is only written after the spend goes through.
            if (ElyClock.EmberMoon && freeAppealCycle != cyc) cost = 0;
            if (p.ElyBank < cost) { if (!ElyRule.Quiet) Hud.Float(lp + Vector3.up * 3f, "NEED " + cost + " EMBERS", Dull, 0.9f); return; }
            // The shade check is skipped for a free appeal, matching SpendEmbers, which returns
            // true for n <= 0 before looking at the shade.
            if (cost > 0 && p.ElyShade > 0) { if (!ElyRule.Quiet) Hud.Float(lp + Vector3.up * 3f, "RECLAIM YOUR EMBERS FIRST", Dull, 0.9f); return; }
            // The auditor spawns 3.5 units on -z of the desk, opposite the stand at +2.6 z.
            Vector3 at = lp + new Vector3(0, 0, -3.5f);
            if (LiveCapReached(at)) return;
            // Appeals draw on the same nightly TakeAltar allowance as the Ember Altars.
            if (!ElyLoot.TakeAltar()) { if (!ElyRule.Quiet) Hud.Float(lp + Vector3.up * 3f, "NO MORE APPEALS TONIGHT", Dull, 0.9f); return; }
            if (!SpendEmbers(p, cost)) return;
            if (cost == 0) freeAppealCycle = cyc;
            int lvl = LevelAt(lp, 244);
            Enemy e = SpawnFoe(EnemyKind.Pyrehowdah, at, lvl);
            if (!e) return;
            auditor = e; auditorPaid = false; auditorLvl = lvl;
            // The row's last argument is the cooldown, 60 seconds by default. SummonDied sets it
            // again when the auditor dies.
            Activate(LedgerRow, 1, 600f, Cfg("ely.ledger.cd", 60f, 30f, 120f));
            Sfx.PlayAt("thud", lp, .7f, .08f); Fx.Burst(e.Pos + Vector3.up, Ember, 20, 5f, .12f, .6f, 1.1f);
            if (!ElyRule.Quiet) Hud.Callout(lp + Vector3.up * 4f, "APPEAL FILED", Ember, 1.4f);
        }

        // The live count near a spot has reached the cap (165 by default).
        static bool LiveCapReached(Vector3 near) => Enemy.ElyLiveAt(near) >= Mathf.RoundToInt(Cfg("ely.liveCap", 165f, 150f, 180f));

        static Enemy SpawnFoe(EnemyKind k, Vector3 near, int lvl)
        {
            // Once the live count near the spot reaches the cap, nothing spawns and callers get null.
            if (LiveCapReached(near)) return null;
            // The point is snapped to a walkable spot within 60 and flattened to ground height.
            Vector3 at = World.NearestWalkable(near, 60);
            at.y = 0f;
            // When Nav.SafeOn is set, the point is clamped again through Nav.ClampTeleport for a
            // medium-sized body.
            if (Nav.SafeOn)
            {
                at = Nav.ClampTeleport(World.NearestWalkable(near, 60), at, NavSize.M, false);
                at.y = 0f;
            }
            return Enemy.Spawn(k, at, lvl, true, false, RareId.None);
        }

        static void SummonDied(Enemy e, bool credit)
        {
            // Loot and refunds need a live Hero, but the slot is still cleared without one.
            Player p = Hero;
            // Altar slots are checked first. Each branch returns after its match, so one death
            // settles only one slot.
            for (int a = 0; a < 2; a++)
                if (e == champion[a] && !championPaid[a])
                {
                    championPaid[a] = true; champion[a] = null;
                    if (credit && p) ElyLoot.AltarChampion(e.Pos, championLvl[a]);
                    // The altar row is reset only if it is still active, which reopens the altar's
                    // ring.
                    if (rowV[AltarRow + a] > 0) Activate(AltarRow + a, 0, 0, 0);
                    return;
                }
            // An auditor death pays the champion loot at its stored level and refunds Embers, 30
            // by default. The refund is skipped when credit is false.
            if (e == auditor && !auditorPaid)
            {
                auditorPaid = true; auditor = null;
                if (credit && p)
                {
                    ElyLoot.AltarChampion(e.Pos, auditorLvl);
                    p.ElyAddEmbers(Cfg("ely.ledger.back", 30f, 0f, 40f));
                    if (!ElyRule.Quiet) Hud.Callout(p.Pos + Vector3.up * 3f, "APPEAL GRANTED", Gold, 1.3f);
                }
                // Resetting the row keeps the ledger cooldown running, so the desk does not reopen
                // at once.
                if (rowV[LedgerRow] > 0) Activate(LedgerRow, 0, 0, Cfg("ely.ledger.cd", 60f, 30f, 120f));
                return;
            }
            if (e == cofferE && !cofferDone)
            {
                cofferDone = true; cofferE = null; cofferSwallow = false;
                // If cofferLvl is 0, the chest falls back to the local level via LevelAt with 244.
                if (credit && p) ElyLoot.Chest(e.Pos + Vector3.up * .4f, cofferLvl > 0 ? cofferLvl : LevelAt(e.Pos, 244), true);
                cofferLvl = 0;
            }
        }

        static void TickSummons(double now, float t, Player p)
        {
            for (int a = 0; a < 2; a++)
                if ((object)champion[a] != null && (!champion[a] || champion[a].dead))
                    SummonDied(champion[a], champion[a] && Time.time - champion[a].localHitT < 20f);
            if ((object)auditor != null && (!auditor || auditor.dead))
                SummonDied(auditor, auditor && Time.time - auditor.localHitT < 20f);

            // 36 is 6 squared, so a tip is requested within six units. The altars only count at
            // night, the desk at any time, and both use tip bit 16.
            if (p && !ElyRule.Quiet)
            {
                for (int a = 0; a < 2; a++)
                    if (NightAt(MapLayout.ElyEmberAltars[a], now) && D2(p.Pos, MapLayout.ElyEmberAltars[a]) < 36f) WantTip(16);
                if (D2(p.Pos, MapLayout.ElyLedger) < 36f) WantTip(16);
            }
            if (hand)
            {
                // For 0.5 seconds after a stamp, the dip follows half a sine wave scaled by 1.6.
                // At 0.25 seconds it bottoms out 1.6 units down, then returns to zero, and a 0.08
                // bob runs on top.
                float since = Time.time - handStamp;
                float dip = since < .5f ? Mathf.Sin(Mathf.Clamp01(since / .5f) * Mathf.PI) * 1.6f : 0f;
                hand.position = MapLayout.ElyLedger + new Vector3(0.6f, 4.2f - dip + Mathf.Sin(Time.time * 1.3f) * 0.08f, 3.2f);
                // Within 12 units of the desk, the hand turns toward the player at up to 90
                // degrees per second.
                if (p && D2(p.Pos, MapLayout.ElyLedger) < 12f * 12f)
                {
                    float hy = Yaw(hand.position, p.Pos);
                    hand.rotation = Quaternion.RotateTowards(hand.rotation, Quaternion.Euler(0, hy, 0), 90f * Time.deltaTime);
                }
            }
            // When the blessing expires, stats are recomputed without it.
            if (statsBless && now >= blessUntil) { statsBless = false; Restat(); }
        }

        // ----------------------------------------------------------- RINGS
        static void AddRing(byte kind, int idx, Vector3 pos, float r)
        {
            // When the rings array is full, further rings are silently dropped.
            if (ringCount >= rings.Length) return;
            pos.y = 0f;
            // idx is stored as a byte, so only indices 0 to 255 keep their value.
            rings[ringCount++] = new RingDef { pos = pos, r = r, kind = kind, idx = (byte)idx };
        }

        static void BuildRingVisuals()
        {
            Mesh arc = M("ring", 1, delegate
            {
                // 40 segments: the arc is a cast progress gauge.
                MeshBuilder b = new MeshBuilder();
                for (int i = 0; i < 40; i++)
                {
                    // Forty quads span a band from radius 0.955 to 1. ShowRing scales the whole
                    // band by the ring's radius.
                    float a0 = i * Mathf.PI * 2f / 40f;
                    float a1 = (i + 1) * Mathf.PI * 2f / 40f;
                    Vector3 v0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)), v1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                    b.Quad(v0 * 0.955f, v0, v1, v1 * 0.955f);
                }
                return b;
            });
            Mesh fan = M("ring_fill", 1, delegate
            {
                MeshBuilder b = new MeshBuilder();
                // A unit disc with 28 segments. Its scale is set from the hold progress to draw
                // the fill.
                b.DiscUV(1f, 28, 0f);
                return b;
            });
            Material ringMat = Art.GlowMat("white", new Color(Aqua.r, Aqua.g, Aqua.b, .55f));
            Material fillMat = Art.GlowMat("white", new Color(Aqua.r, Aqua.g, Aqua.b, .16f));
            // Eight pooled ring visuals, which matches the n < 8 cap in TickRings.
            for (int i = 0; i < 8; i++)
            {
                GameObject go = Art.MeshObject("elyRing", arc, ringMat, root);
                go.SetActive(false);
                // The fill is parented to the arc and raised 0.01 so it draws just above it.
                GameObject f = Art.MeshObject("fill", fan, fillMat, go.transform, new Vector3(0, 0.01f, 0));
                ringV[i] = go.transform; ringFill[i] = f.transform; ringVOn[i] = false;
            }
        }

        static bool RingOpen(int r, double now, float t, int cyc, Player p, int tramHalt, bool tramMoving)
        {
            RingDef d = rings[r];
            switch (d.kind)
            {
                case RingBoard:
                    if (riding) return !tramMoving && tramHalt == d.idx;
                    return !tramMoving && tramHalt == d.idx;
                case RingBloom: return carryBloom && rowV[BloomRow] == 0;
                // A door ring only opens with the rule on, while t is in [975, 1020) and the door
                // row is below DoorNeed.
                case RingDoor: return ElyRule.On && t >= 975f && t < 1020f && rowV[DoorRow] < DoorNeed;
                case RingEpitaph:
                    bool ni0 = NightAt(d.pos, now);
                    // Epitaphs with an odd idx open at night, and even ones by day.
                    return ((d.idx & 1) != 0) ? ni0 : !ni0;
                case RingAltar:
                    // An altar ring opens at night, with the altar row idle and no champion alive
                    // in its slot.
                    return NightAt(d.pos, now) && rowV[AltarRow + d.idx] == 0 && !champion[d.idx];
                case RingLedger:
                    // At night these are the same conditions LedgerFire checks. By day the ring
                    // stays open until this cycle's stamp has been given.
                    if (NightAt(d.pos, now)) return RowReady(LedgerRow, now) && !auditor;
                    return stampCycle != cyc;
            }
            return false;
        }

        static void TickRings(float dt, double now, float t, int cyc, Player p)
        {
            TramAt(t, out _, out _, out int halt, out bool moving);
            int nearest = -1;
            if (p && On)
            {
                float best = float.MaxValue;
                // The ring chosen is the closest one whose radius holds the player. Ties keep the
                // earlier ring because the test uses d2 >= best. While riding, only board rings
                // are considered.
                for (int i = 0; i < ringCount; i++)
                {
                    float d2 = D2(p.Pos, rings[i].pos);
                    if (d2 > rings[i].r * rings[i].r || d2 >= best) continue;
                    if (riding && rings[i].kind != RingBoard) continue;
                    if (!RingOpen(i, now, t, cyc, p, halt, moving)) continue;
                    best = d2; nearest = i;
                }
            }
            // Stepping off cancels a hold rather than ringing the new one.
            if (riding) nearest = -1;
            // A change of ring restarts the hold. Because ringFired stays set until the player
            // leaves, each visit fires at most once.
            if (nearest != ringIn) { ringIn = nearest; ringHold = 0f; ringFired = false; }

            if (nearest >= 0 && !ringFired)
            {
                RingDef d = rings[nearest];
                // A door ring has no hold gauge. Every 0.5 seconds in place it adds one to the
                // door count locally, or sends the tend over the network, until DoorNeed is
                // reached. ringFired is never set for it.
                if (d.kind == RingDoor)
                {
                    if ((doorSendT -= dt) <= 0f)
                    {
                        doorSendT = 0.5f; latcherCycle = cyc;
                        if (Net.ElyShared) Net.SendElyTend(DoorRow);
                        else
                        {
                            int had = rowV[DoorRow];
                            rowV[DoorRow] = Mathf.Min(DoorNeed, had + 1);
                            // Each local tend extends the door row until morning.
                            rowUntil[DoorRow] = now + SecsToMorning();
                            // The latch effect plays only on the tend that crosses DoorNeed.
                            if (had < DoorNeed && rowV[DoorRow] >= DoorNeed) { ElyWorks.DoorLatchedFx(); }
                        }
                        WantTip(4);
                    }
                }
                else
                {
                    // The ring's word floats only on the first tick of a hold.
                    if (ringHold == 0f && !ElyRule.Quiet) Hud.Float(d.pos + Vector3.up * 2.4f, RingWord(d.kind), Aqua, .7f);
                    ringHold += dt;
                    // The ring fires once the hold reaches Ring seconds.
                    if (ringHold >= Ring) { ringFired = true; FireRing(nearest, now, p); }
                }
            }

            // The display pass shows up to eight rings within 16 units.
            int n = 0;
            if (p && On)
                for (int i = 0; i < ringCount && n < 8; i++)
                {
                    if (D2(p.Pos, rings[i].pos) > 16f * 16f) continue;
                    // While riding, only the board ring at the current halt shows, and only when
                    // the tram has stopped and rideMoved is set.
                    bool show = riding ? rings[i].kind == RingBoard && !moving && halt == rings[i].idx && rideMoved
                                       : RingOpen(i, now, t, cyc, p, halt, moving);
                    if (!show) continue;
                    // Door gauges show the latch count. For example, 3 of a DoorNeed of 6 shows
                    // 0.5. Other rings show the hold time, and rings other than the current one
                    // show empty.
                    float f = riding ? stepHold / Ring : (i == ringIn ? (rings[i].kind == RingDoor ? (float)rowV[DoorRow] / DoorNeed : ringHold / Ring) : 0f);
                    ShowRing(n++, rings[i].pos, rings[i].r, Mathf.Clamp01(f));
                }
            // Pooled visuals not used this frame are hidden.
            for (int i = n; i < 8; i++)
                if (ringVOn[i]) { ringVOn[i] = false; ringV[i].gameObject.SetActive(false); }
        }

        static string RingWord(byte kind)
        {
            switch (kind)
            {
                case RingBoard: return "RIDE";
                case RingBloom: return "REMEMBER";
                case RingEpitaph: return "READ";
                case RingAltar: return "OFFER";
                case RingLedger: return "STAND";
            }
            // Any kind not listed above, such as the door, gets an empty word. The door branch in
            // TickRings never asks for one.
            return "";
        }

        static void ShowRing(int i, Vector3 pos, float r, float fill)
        {
            if (!ringV[i]) return;
            if (!ringVOn[i]) { ringVOn[i] = true; ringV[i].gameObject.SetActive(true); }
            ringV[i].position = new Vector3(pos.x, 0.05f, pos.z);
            ringV[i].localScale = new Vector3(r, 1, r);
            // The fan steps at 16ths.
            float f = Mathf.Floor(fill * 16f) / 16f;
            // For example, fill 0.3 becomes floor(4.8) / 16 = 0.25. The 0.001 floor keeps the
            // scale from ever reaching zero.
            ringFill[i].localScale = new Vector3(Mathf.Max(0.001f, f), 1, Mathf.Max(0.001f, f));
        }

        static void FireRing(int r, double now, Player p)
        {
            RingDef d = rings[r];
            switch (d.kind)
            {
                case RingBoard:
                    // A board ring only boards when the player is not already riding.
                    if (!riding) Board(p, d.idx);
                    break;
                case RingBloom:
                    // The carried bloom and the idle row are checked again before being consumed.
                    if (!carryBloom || rowV[BloomRow] != 0) break;
                    carryBloom = false;
                    Activate(BloomRow, 1, SecsToMorning(), 0f);
                    break;
                case RingEpitaph: ReadEpitaph(d.idx, p); break;
                case RingAltar: SummonAtAltar(d.idx, p); break;
                case RingLedger: LedgerFire(p, now); break;
            }
        }
        // -------------------------------------------------- delayed casts
        static void BuildMarkers()
        {
            quadMesh = M("marker_quad", 1, delegate
            {
                MeshBuilder b = new MeshBuilder();
                // The quad spans x from -0.5 to 0.5 and z from 0 to 1, so a rectangle marker
                // starts at its anchor and reaches forward len along dir.
                b.QuadUV(new Vector3(-0.5f, 0, 0), new Vector3(-0.5f, 0, 1), new Vector3(0.5f, 0, 1), new Vector3(0.5f, 0, 0), new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                return b;
            });
            discMesh = M("marker_disc", 1, delegate
            {
                MeshBuilder b = new MeshBuilder();
                // A unit-radius disc, so a circle marker's scale w is its radius.
                b.DiscUV(1f, 28, 0f);
                return b;
            });
            outRect = Art.UnlitMat("frame", new Color(WhiteGold.r, WhiteGold.g, WhiteGold.b, .55f), true);
            outCircle = Art.UnlitMat("circle", new Color(WhiteGold.r, WhiteGold.g, WhiteGold.b, .55f), true);
            fillRect = Art.UnlitMat("white", new Color(WhiteGold.r, WhiteGold.g, WhiteGold.b, .16f), true);
            fillCircle = Art.UnlitMat("disc", new Color(WhiteGold.r, WhiteGold.g, WhiteGold.b, .18f), true);
            // Each pooled marker has an outline and a fill. Marker swaps their meshes and
            // materials between the rectangle and circle forms.
            for (int i = 0; i < Markers; i++)
            {
                GameObject go = new GameObject("elyMarker"); go.transform.SetParent(root, false);
                GameObject o = Art.MeshObject("outline", quadMesh, outRect, go.transform);
                GameObject f = Art.MeshObject("fill", quadMesh, fillRect, go.transform, new Vector3(0, .005f, 0));
                markT[i] = go.transform;
                markFill[i] = f.transform;
                markOutF[i] = o.GetComponent<MeshFilter>(); markFillF[i] = f.GetComponent<MeshFilter>();
                markOutR[i] = o.GetComponent<MeshRenderer>(); markFillR[i] = f.GetComponent<MeshRenderer>();
                markOn[i] = false; go.SetActive(false);
            }
            markersReady = true;
        }
        /// <summary>
        /// Takes the first free slot and returns its index, or -1 when all Markers are busy.
        /// </summary>
        static int Marker(bool rect, Vector3 a, Vector3 dir, float len, float w, double from, double to)
        {
            for (int i = 0; i < Markers; i++)
            {
                if (markOn[i]) continue;
                markOn[i] = true; markFrom[i] = from; markTo[i] = to; markRect[i] = rect;
                Transform tr = markT[i];
                tr.position = new Vector3(a.x, .045f, a.z);
                // A rectangle is aimed along dir with width w and length len. A circle ignores dir
                // and uses w for both axes.
                if (rect) { tr.rotation = Quaternion.LookRotation(dir); tr.localScale = new Vector3(w, 1, len); }
                else { tr.rotation = Quaternion.identity; tr.localScale = new Vector3(w, 1, w); }
                markOutF[i].sharedMesh = rect ? quadMesh : discMesh;
                markFillF[i].sharedMesh = rect ? quadMesh : discMesh;
                markOutR[i].sharedMaterial = rect ? outRect : outCircle;
                markFillR[i].sharedMaterial = rect ? fillRect : fillCircle;
                // The fill starts almost empty. A rectangle grows only along its length, while a
                // circle grows in both directions.
                markFill[i].localScale = rect ? new Vector3(1, 1, 0.001f) : new Vector3(.001f, 1, .001f);
                tr.gameObject.SetActive(true);
                return i;
            }
            return -1;
        }
        static void Pend(byte kind, Vector3 a, Vector3 dir, float len, float w,
                         float delay, float n, float e, float r, Unit src, bool mine, int idx = 0)
        {
            // The time comes from ElyClock.Now so it matches the now that TickPending compares
            // against.
            double now = ElyClock.Now();
            for (int i = 0; i < pend.Length; i++)
            {
                if (pend[i].on) continue;
                // KindBulb gets a circle marker, and every other kind gets a rectangle.
                bool rect = kind != KindBulb;
                pend[i] = new Pending
                {
                    on = true, mine = mine, kind = kind, a = a, dir = dir, len = len, w = w,
                    n = n, e = e, r = r, at = now + delay, src = src, idx = idx,
                    marker = Marker(rect, a, dir, len, w, now, now + delay)
                };
                // Only the first free slot is filled. When every slot is taken, the request is
                // dropped, and the marker may be -1 if the marker pool is full.
                return;
            }
        }
        static void TickPending(double now)
        {
            for (int i = 0; i < Markers; i++)
                if (markOn[i])
                {
                    // The span is held to at least 0.05 seconds, which avoids dividing by zero for
                    // a zero delay. With from 10, to 12 and now 11, f is 0.5.
                    float f = (float)((now - markFrom[i]) / Math.Max(.05, markTo[i] - markFrom[i]));
                    // Stepped sixteenths, like the ring gauges.
                    float fs = Mathf.Floor(Mathf.Clamp01(f) * 16f) / 16f;
                    markFill[i].localScale = new Vector3(markRect[i] ? 1 : Mathf.Max(.001f, fs), 1,
                                                         markRect[i] ? Mathf.Max(.001f, fs) : Mathf.Max(.001f, fs));
                    // A marker frees itself once its time is up, separately from the pending hit.
                    if (f >= 1f) { markOn[i] = false; markT[i].gameObject.SetActive(false); }
                }
            for (int i = 0; i < pend.Length; i++)
            {
                if (!pend[i].on || now < pend[i].at) continue;
                // The slot and its src are cleared before resolving, so it can be reused straight
                // away.
                Pending p = pend[i]; pend[i].on = false; pend[i].src = null;
                // Bulb kinds resolve through BulbBurst and skip the lane hit.
                if (p.kind == KindBulb) { BulbBurst(p.idx, p.a, p.mine); continue; }
                List<Enemy> sl = Enemy.Active;
                // The loop walks backwards, so if an enemy leaves the list during HarmOwned, the
                // entries not yet visited keep their indices.
                for (int j = sl.Count - 1; j >= 0; j--)
                {
                    Enemy e = sl[j];
                    // The lane's width grows by each enemy's radius, so a body that only grazes
                    // the lane is still hit.
                    if (e && InLane(e.Pos, p.a, p.dir, p.len, p.w + e.radius))
                        HarmOwned(e, p.n, p.e, p.r, p.src, p.mine, Element.Arcane);
                }
                // The burst count is 5 for kind 1 and 3 otherwise, scaled by FxScale, with at
                // least 2. For example, kind 1 at FxScale 0.5 gives round(2.5) = 2, since
                // Mathf.RoundToInt rounds halves to even.
                int bursts = Mathf.Max(2, Mathf.RoundToInt((p.kind == 1 ? 5 : 3) * MobilePerf.FxScale));
                for (int j = 0; j < bursts; j++)
                    Fx.Burst(p.a + p.dir * (p.len * (j + .5f) / bursts) + Vector3.up * .3f,
                             WhiteGold, 4, 3f, .1f, .35f, .6f);
                Sfx.PlayAt(p.kind == 1 ? "zap" : "slice", p.a + p.dir * p.len * .5f, .3f, .08f);
            }
        }
        static void WantTip(int tip)
        {
            // tipsAsked is a bitmask, so each tip is requested only once until the mask is reset.
            if ((tipsAsked & tip) != 0) return; tipsAsked |= tip;
            switch (tip)
            {
                // The tip codes are single bits, 1, 2, 4, 8 and 16, which lets the mask above
                // track each one separately.
                case 1: ElyTips.Want("ely_bell", "VESPER BELL", "Strike it three times. By day it calls nearby monsters to it. At night it rings a false dawn that holds them back.", "ffd27a"); break;
                case 2: ElyTips.Want("ely_hilt", "THE GREAT HILT", "Strike it fifteen times: by day it steadies your hand, by night it rains blades on the monsters around it. At night the gear shadows' teeth flash - step out, and lure monsters in.", "ffd27a"); break;
                case 4: ElyTips.Want("ely_door", "THE UNLATCHED DOOR", "Stand at its threshold before night falls to latch it. Latched, it keeps a little morning; left open, something steps through.", "f2ead8"); break;
                case 8: ElyTips.Want("ely_coffer", "OFFERING STONE", "Some lids breathe. Those ones are hungry: if it swallows you, keep struggling, or let a friend pull you out.", "ffd27a"); break;
                case 16: ElyTips.Want("ely_offer", "EMBERS BUY A CHALLENGE", "At night the Ember Altars and the Ledger Desk take Embers for a stronger foe and better spoils. By day, stand at the desk to be stamped.", "ff9a34"); break;
            }
        }
    }
}
