/*
 * Keeps a lode creature's cross-enemy links and timers in step over the network and runs the Wreck
 * family's behaviour. The owner's LodeRuntime packs net ids and remaining seconds into a
 * LodeRuntimeState. LodeRuntimeApply checks a received state, turns its seconds into local
 * Time.time deadlines and opens a keep-alive window. Inside that window, LodeResolveRuntimeLinks
 * looks the ids up in ByNet, and LodeRuntimeTick retries the ones still missing every 0.25 s.
 * Per-kind flags such as lodeHostResolved, together with the back-pointers on the linked enemies,
 * are the state these methods share, and the ownership and chase code reads it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy
    {
        /// <summary>
        /// True when the synchronized "chosen by" source is no longer present
        /// or has died.
        /// </summary>
        private bool LodeChosenSourceLost
        {
            get
            {
                // Only a link that was resolved before can count as lost, so an id that is still
                // pending never counts. The bool cast is Unity's check for a destroyed object.
                if (!lodeHasWireRuntime || lodeWireRuntime.chosenById <= 0 || !lodeChosenResolved) return false;
                Enemy source;
                return !ByNet.TryGetValue(lodeWireRuntime.chosenById, out source) || !(bool)source || source.dead;
            }
        }

        private bool LodePendingAttachment
        {
            get
            {
                // WreckChase and WreckFlair hold a Remora still while this is true, so it does not
                // move or attack before its host or mirror link is found.
                return lodeHasWireRuntime && Time.time <= lodeRuntimeUntil &&
                       ((lodeWireRuntime.hostId > 0 && !lodeHostResolved) ||
                        (lodeWireRuntime.mirrorId > 0 && !lodeMirrorResolved));
            }
        }

        /// <summary>Owner-side periodic retry of unresolved runtime links.</summary>
        public void LodeRuntimeTick()
        {
            // The retry is throttled and runs only on a non-puppet, non-illusion instance while
            // the wire row's keep-alive window is still open.
            if (!LodeOwner || !lodeHasWireRuntime || Time.time > lodeRuntimeUntil || Time.time < lodeRuntimeResolveAt) return;

            // The next retry is due 0.25 s later, so a tick at t=10 allows the next one at
            // t=10.25.
            lodeRuntimeResolveAt = Time.time + 0.25f;
            // Passing true re-looks-up only the flags that are still false, so links that are
            // already resolved keep their references.
            if (!lodeHostResolved || !lodeMirrorResolved || !lodeChosenResolved || !lodeForgeResolved)
                LodeResolveRuntimeLinks(true);
        }

        public string LodeOwnerLock
        {
            get
            {
                // The order of these checks sets precedence. A live chosen-by lock beats every
                // other owner, and an empty string at the end means no lock.
                if (lodeChosenBy && !lodeChosenBy.dead && Time.time < lodeChosenUntil) return lodeChosenBy.ownerId;
                // A PlumbAcolyte that has a target reports the owner of the prey it chose, not its
                // own owner.
                if (kind == EnemyKind.PlumbAcolyte && LodeVisualChosen) return lodeChosenTarget.ownerId;
                if (kind == EnemyKind.Remora)
                {
                    // A Remora riding the local hero reports the local id. Otherwise the synced
                    // hero id is used, but only while the wire attachment is 2 and the window
                    // lasts.
                    if (lodeHeroHost && !lodeHeroHost.dead) return Net.MyId;
                    if (lodeHasWireRuntime && lodeWireAttachment == 2 && Time.time <= lodeRuntimeUntil &&
                        !string.IsNullOrEmpty(lodeWireRuntime.heroId)) return lodeWireRuntime.heroId;
                }
                // An Ironshoal counts its host only while its lodeUntil shroud timer runs. A
                // Remora counts its host whenever that host is alive.
                if ((kind == EnemyKind.Remora || (kind == EnemyKind.Ironshoal && Time.time < lodeUntil)) &&
                    lodeHost && !lodeHost.dead) return lodeHost.ownerId;
                if (rareId == RareId.Borealis && lodeMirror && lodeMirrorOwner && !lodeMirrorOwner.dead)
                    return lodeMirrorOwner.ownerId;
                // The check lodeForgeBy != this keeps a forge leader from reporting itself. Only
                // followers defer to the leader's owner, and only while the forge lasts.
                if (kind == EnemyKind.Crucibler && lodeForgeBy && lodeForgeBy != this && lodeForgeBy.lodeForgeEnds > Time.time)
                    return lodeForgeBy.ownerId;
                return "";
            }
        }

        /// <summary>
        /// Unresolved wire ids are echoed back while the window is open, so a link this instance
        /// has not found yet still goes out instead of 0. Each timer is sent as clamped remaining
        /// seconds. For example, lodeAnchor 15 at Time.time 12 sends 3, and an expired timer sends
        /// 0.
        /// </summary>
        public LodeRuntimeState LodeRuntime()
        {
            // The forge leader is read once. Its anvil and forge end are sent in place of this
            // creature's own values whenever it has a leader.
            Enemy forge = lodeForgeBy;
            return new LodeRuntimeState
            {
                hostId = lodeHost ? lodeHost.netId : lodeHasWireRuntime && !lodeHostResolved && Time.time <= lodeRuntimeUntil ? lodeWireRuntime.hostId : 0,
                chosenById = LodeChosen ? lodeChosenBy ? lodeChosenBy.netId : lodeHasWireRuntime && !lodeChosenResolved && Time.time <= lodeRuntimeUntil ? lodeWireRuntime.chosenById : 0 : 0,
                heroId = lodeHeroHost ? Net.MyId : puppet && lodeHasWireRuntime ? lodeWireRuntime.heroId : "",
                mirrorId = lodeMirrorOwner ? lodeMirrorOwner.netId : lodeHasWireRuntime && !lodeMirrorResolved && Time.time <= lodeRuntimeUntil ? lodeWireRuntime.mirrorId : 0,
                forgeLeaderId = forge ? forge.netId : 0,
                forgeBank = Mathf.Clamp(lodeBank, 0, 255),
                anchor = Mathf.Clamp(lodeAnchor - Time.time, 0f, 8f),
                expose = Mathf.Clamp(lodeExpose - Time.time, 0f, 8f),
                reverse = Mathf.Clamp(lodeReverseUntil - Time.time, 0f, 10f),
                inversion = rareId == RareId.UpturnedKing ? Mathf.Clamp(lodeUntil - Time.time, 0f, 6f) : 0f,
                forge = forge ? Mathf.Clamp(forge.lodeForgeEnds - Time.time, 0f, 6f) : 0f,
                anvil = forge ? forge.lodeForgeAnvil : lodeForgeAnvil,
                hatch = kind == EnemyKind.LodeMonolith ? Mathf.Clamp(lodeHatchAt - Time.time, 0f, 90f) : 0f,
                shroud = kind == EnemyKind.Ironshoal && lodeHost ? Mathf.Clamp(lodeUntil - Time.time, 0f, 6f) : 0f,
                shield = kind == EnemyKind.Ironshoal ? Mathf.Clamp(lodeShield, 0f, maxHp * 0.3f) : 0f
            };
        }

        /// <summary>
        /// For example, (12, 8) gives 8, (-1, 8) gives 0, and NaN gives 0.
        /// </summary>
        private static float LodeRemaining(float value, float maximum)
        {
            // Bad JSON or a hotfix mismatch is reduced to "inactive" here,
            // never converted into a large remaining/alive state.
            if (!float.IsFinite(value)) return 0f;
            return Mathf.Clamp(value, 0f, maximum);
        }

        /// <summary>
        /// Ignored unless IsLode. The steps run in order: clean every field, swap in the row, reset
        /// the resolved flags, extend the keep-alive window, turn seconds into deadlines, then
        /// resolve links and re-weigh.
        /// </summary>
        public void LodeRuntimeApply(LodeRuntimeState state)
        {
            if (!IsLode) return;

            // Negative ids are folded to 0, which every later step reads as "no link".
            state.hostId = Mathf.Max(0, state.hostId);
            state.mirrorId = Mathf.Max(0, state.mirrorId);
            state.forgeLeaderId = Mathf.Max(0, state.forgeLeaderId);
            state.chosenById = Mathf.Max(0, state.chosenById);
            state.heroId = state.heroId ?? "";
            state.forgeBank = Mathf.Clamp(state.forgeBank, 0, 255);
            state.anchor = LodeRemaining(state.anchor, 8f);
            state.expose = LodeRemaining(state.expose, 8f);
            state.reverse = LodeRemaining(state.reverse, 10f);
            state.inversion = LodeRemaining(state.inversion, 6f);
            state.forge = LodeRemaining(state.forge, 6f);
            state.hatch = LodeRemaining(state.hatch, 90f);
            state.shroud = LodeRemaining(state.shroud, 6f);
            // The Max(0) keeps the clamp range valid even if maxHp is negative. The cap matches
            // the 30% limit in LodeRuntime.
            state.shield = LodeRemaining(state.shield, Mathf.Max(0f, maxHp * 0.3f));
            // An anvil that is not finite or lies outside ±World.Half on x or z falls back to this
            // creature's position. Height is always flattened to 0.
            if (!float.IsFinite(state.anvil.x) || !float.IsFinite(state.anvil.z) ||
                Mathf.Abs(state.anvil.x) > World.Half || Mathf.Abs(state.anvil.z) > World.Half)
                state.anvil = Pos;
            state.anvil.y = 0f;

            // A lock is owned by its synchronized "chosen by" row. When that
            // changes to another shark, the link must be resolved again.
            // Keep it resolved only for a same-owner steady snapshot.
            bool sameChosenLink = lodeHasWireRuntime && lodeChosenResolved &&
                                  lodeWireRuntime.chosenById == state.chosenById;
            // sameChosenLink compares against the old row, so it must be computed before the old
            // row is replaced here.
            lodeWireRuntime = state;
            lodeHasWireRuntime = true;
            // An id of 0 has nothing to look up, so it counts as resolved at once. A nonzero id
            // waits for LodeResolveRuntimeLinks.
            lodeHostResolved = state.hostId == 0;
            lodeMirrorResolved = state.mirrorId == 0;
            // Both operands are plain bools that are already computed, so the non-short-circuit |
            // gives the same result as ||.
            lodeChosenResolved = state.chosenById == 0 | sameChosenLink;
            lodeForgeResolved = state.forgeLeaderId == 0;

            // The window is at least 2 s and grows to the longest timer. For example, hatch 0,
            // anchor 5, reverse 3 and 1 s of chosen lease left give 5 s. Unresolved ids are
            // retried and echoed only inside this window.
            float keepAlive = Mathf.Max(2f, state.hatch);
            keepAlive = Mathf.Max(keepAlive, state.anchor);
            keepAlive = Mathf.Max(keepAlive, state.forge);
            keepAlive = Mathf.Max(keepAlive, state.shroud);
            keepAlive = Mathf.Max(keepAlive, state.reverse);
            keepAlive = Mathf.Max(keepAlive, state.inversion);
            // The chosen lease set by RestoreLodeCommon also keeps the window open, so a chosen
            // link can still resolve while its lease runs.
            keepAlive = Mathf.Max(keepAlive, lodeChosenLease - Time.time);
            lodeRuntimeUntil = Time.time + keepAlive;

            // A remaining time of zero stores 0 rather than the current time, so checks of the
            // form Time.time < deadline stay false.
            lodeAnchor = state.anchor > 0f ? Time.time + state.anchor : 0f;
            lodeExpose = state.expose > 0f ? Time.time + state.expose : 0f;
            lodeReverseUntil = state.reverse > 0f ? Time.time + state.reverse : 0f;
            // lodeUntil means the inversion for UpturnedKing and the shroud for Ironshoal, so each
            // kind writes it from its own field.
            if (rareId == RareId.UpturnedKing)
                lodeUntil = state.inversion > 0f ? Time.time + state.inversion : 0f;
            if (kind == EnemyKind.Ironshoal)
            {
                lodeUntil = state.shroud > 0f ? Time.time + state.shroud : 0f;
                lodeShield = state.shield;
            }
            if (kind == EnemyKind.Crucibler)
            {
                lodeBank = state.forgeBank;
                lodeForgeEnds = state.forge > 0f ? Time.time + state.forge : 0f;
                lodeForgeAnvil = state.anvil;
            }
            if (kind == EnemyKind.LodeMonolith)
            {
                lodeBank = state.forgeBank;
                // The hatch deadline is written even when the value is 0, which makes the Monolith
                // due to hatch now.
                lodeHatchAt = Time.time + state.hatch;
            }

            // A full resolve with pendingOnly false rebuilds every link against the new row,
            // including links that were resolved before.
            LodeResolveRuntimeLinks();
            LodeWeight();
        }

        /// <summary>
        /// Returns null for an id that is 0 or negative, for its own id, or for an entity that is
        /// missing, destroyed, dead, a prop, an illusion or in soul mode. Callers treat null as
        /// "not resolved yet".
        /// </summary>
        private Enemy LodeById(int id)
        {
            Enemy target;
            if (id <= 0 || id == netId || !ByNet.TryGetValue(id, out target) || !(bool)target ||
                target.dead || target.isProp || target.illusion || target.soulMode != SoulMode.None)
                return null;
            return target;
        }

        /// <summary>
        /// Each block sets its resolved flag only when it succeeds, so LodeRuntimeTick keeps
        /// retrying the blocks that failed until the window closes. With pendingOnly, resolved
        /// blocks are skipped entirely.
        /// </summary>
        private void LodeResolveRuntimeLinks(bool pendingOnly = false)
        {
            if (!lodeHasWireRuntime || Time.time > lodeRuntimeUntil) return;

            if (!pendingOnly || !lodeChosenResolved)
            {
                Enemy previousLock = lodeChosenBy;
                Enemy sourceShark = LodeById(lodeWireRuntime.chosenById);
                Enemy sourceEntity;
                // A dead PlumbAcolyte source is marked resolved so retries stop, even though
                // LodeById rejects it. LodeChosenSourceLost then reports it lost, and LodeChosen
                // turns false.
                if (lodeWireRuntime.chosenById > 0 && ByNet.TryGetValue(lodeWireRuntime.chosenById, out sourceEntity) &&
                    sourceEntity && sourceEntity.kind == EnemyKind.PlumbAcolyte && sourceEntity.dead)
                    lodeChosenResolved = true;
                // The source is accepted only while the replicated lease still runs, so an expired
                // lease drops the lock even when the source exists.
                lodeChosenBy = sourceShark && sourceShark.kind == EnemyKind.PlumbAcolyte && Time.time < lodeChosenLease
                    ? sourceShark : null;
                // The old source's back-pointer is cleared only if it still points here, so a
                // target it has since taken on is left alone.
                if (previousLock && previousLock != lodeChosenBy && previousLock.lodeChosenTarget == this)
                    previousLock.lodeChosenTarget = null;
                if (lodeChosenBy)
                {
                    lodeChosenResolved = true;
                    lodeChosenUntil = lodeChosenLease;
                    // Mirror the link on the source from the runtime row.
                    lodeChosenBy.lodeChosenTarget = this;
                }
                else if (lodeWireRuntime.chosenById == 0)
                    lodeChosenUntil = 0f;
            }

            if (!pendingOnly || !lodeHostResolved)
            {
                // Only Remora and Ironshoal read the host link. For other kinds these lines do
                // nothing.
                if (kind == EnemyKind.Remora || kind == EnemyKind.Ironshoal)
                {
                    Enemy previousHost = lodeHost;
                    lodeHost = LodeById(lodeWireRuntime.hostId);
                    if (lodeHost) lodeHostResolved = true;
                    if (kind == EnemyKind.Ironshoal)
                    {
                        // The shroud back-pointer moves with the host. The old host is released
                        // only if it still names this Ironshoal.
                        if (previousHost && previousHost != lodeHost && previousHost.lodeShroud == this)
                            previousHost.lodeShroud = null;
                        // The host is marked shrouded only while this Ironshoal's lodeUntil is
                        // running.
                        if (lodeHost && Time.time < lodeUntil) lodeHost.lodeShroud = this;
                    }
                    // The hero link needs the synced hero id to equal the local id and the local
                    // player to be alive and not a ghost. It does not touch lodeHostResolved.
                    if (kind == EnemyKind.Remora)
                        lodeHeroHost = lodeWireRuntime.heroId == Net.MyId && Player.I && !Player.I.dead && !Player.I.ghost
                            ? Player.I : null;
                }
            }

            if (!pendingOnly || !lodeMirrorResolved)
            {
                // Only a mirror copy looks up its owner, and that owner must be a Borealis that is
                // not a mirror itself.
                if (rareId == RareId.Borealis && lodeMirror)
                {
                    Enemy mirrorOwner = LodeById(lodeWireRuntime.mirrorId);
                    lodeMirrorOwner = mirrorOwner && mirrorOwner.rareId == RareId.Borealis && !mirrorOwner.lodeMirror
                        ? mirrorOwner : null;
                    if (lodeMirrorOwner) lodeMirrorResolved = true;
                }
            }

            if (!pendingOnly || !lodeForgeResolved)
            {
                if (kind == EnemyKind.Crucibler)
                {
                    Enemy leader;
                    // A leader id equal to this creature's own netId means it leads its own forge.
                    // That case is handled here because LodeById rejects its own id.
                    lodeForgeBy = lodeWireRuntime.forgeLeaderId == netId ? this
                        : ByNet.TryGetValue(lodeWireRuntime.forgeLeaderId, out leader) && leader && !leader.dead && leader.kind == EnemyKind.Crucibler
                        ? leader : null;
                    if (lodeForgeBy) lodeForgeResolved = true;
                }
            }
        }

        /// <summary>
        /// Re-resolves every link. If this Crucibler leads a forge that still has time left and no
        /// resume is already running, the forge channel is restarted.
        /// </summary>
        private void LodeResumeRuntime()
        {
            if (!lodeHasWireRuntime) return;
            LodeResolveRuntimeLinks();
            if (kind == EnemyKind.Crucibler && lodeWireRuntime.forgeLeaderId == netId &&
                lodeForgeEnds > Time.time && !lodeResumeForge)
                StartCoroutine(LodeResumeForgeChannel());
        }

        /// <summary>
        /// For up to 1 s, sums the banks of live, non-puppet, unstunned Cruciblers that follow this
        /// leader and stand within 6 m of the anvil (36 = 6²). Reaching the lode.forgeMotes total
        /// hands off to LodeForge. Otherwise the leader, mode and busy state are cleared.
        /// </summary>
        private System.Collections.IEnumerator LodeResumeForgeChannel()
        {
            // The flag stops LodeResumeRuntime from starting a second copy while this one is
            // waiting.
            lodeResumeForge = true;
            float waitUntil = Time.time + 1f;
            while (LodeLive && Time.time < waitUntil && Time.time < lodeForgeEnds)
            {
                int present = 0;
                for (int i = 0; i < Active.Count; ++i)
                {
                    Enemy shark = Active[i];
                    if (shark && !shark.dead && !shark.puppet && !shark.Stunned &&
                        shark.kind == EnemyKind.Crucibler && shark.lodeForgeBy == this &&
                        (shark.Pos - lodeForgeAnvil).sqrMagnitude <= 36f)
                        present += shark.lodeBank;
                }
                if (present >= Mathf.RoundToInt(LiveConfig.F("lode.forgeMotes", 6f, 3f, 12f)))
                {
                    // The flag is cleared before the hand-off. The forge runs for the time left,
                    // but never less than 0.05 s.
                    lodeResumeForge = false;
                    yield return LodeForge(lodeForgeAnvil, Mathf.Max(0.05f, lodeForgeEnds - Time.time));
                    yield break;
                }
                yield return null;
            }
            lodeResumeForge = false;
            lodeForgeBy = null;
            lodeMode = 0;
            busy = false;
        }

        /// <summary>
        /// Base stats for the five Wreck kinds. Any other kind returns false with a default
        /// EnemyDef.
        /// </summary>
        private static bool WreckDef(EnemyKind k, out EnemyDef d)
        {
            switch (k)
            {
                case EnemyKind.Scrapgnaw:
                    d = new EnemyDef { name = "Scrapgnaw", arch = Archetype.Hop, hp = 700f, dmg = 84f, speed = 7.8f, range = 1.8f,
                        xp = 180f, radius = 1.9f, height = 0.9f, aggro = 15f };
                    return true;
                case EnemyKind.Riggeress:
                    d = new EnemyDef { name = "Riggeress", arch = Archetype.Ranged, hp = 1800f, dmg = 96f, speed = 5.2f, range = 12f,
                        xp = 380f, radius = 0.8f, height = 2.2f, aggro = 15f };
                    return true;
                case EnemyKind.Remora:
                    d = new EnemyDef { name = "Remora", arch = Archetype.Ranged, hp = 1300f, dmg = 100f, speed = 6.0f, range = 12f,
                        xp = 320f, radius = 0.6f, height = 1.4f, aggro = 16f, element = Element.Water };
                    return true;
                case EnemyKind.Ballastback:
                    d = new EnemyDef { name = "Ballastback", arch = Archetype.Slam, hp = 4200f, dmg = 160f, speed = 2.8f, range = 3.5f,
                        xp = 660f, radius = 1.6f, height = 3.6f, aggro = 13f };
                    return true;
                case EnemyKind.GorgedScrapgnaw:
                    d = new EnemyDef { name = "Gorged Scrapgnaw", arch = Archetype.Slam, hp = 3200f, dmg = 140f, speed = 4.5f, range = 2.5f,
                        xp = 420f, radius = 1.0f, height = 1.6f, aggro = 14f };
                    return true;
                default:
                    d = default(EnemyDef);
                    return false;
            }
        }

        private static bool WreckOwns(EnemyKind k) { return FamilyOf(k) == LodeFamily.Wreck; }

        private bool WreckVisual(float scale) { return LodeBuildRig(scale); }

        /// <summary>
        /// A Remora freezes while its attachment is pending. When attached it stands still but can
        /// still shoot. Ballastback gains 12% speed per tank, so 4 tanks give ×1.48. Attacks are
        /// chosen only when atkCd is 0 or less.
        /// </summary>
        private void WreckChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            if (kind == EnemyKind.Remora && LodePendingAttachment)
            {
                desired = Vector3.zero; spdMul = 0f; return;
            }
            if (kind == EnemyKind.Remora && (lodeHost || lodeHeroHost))
            {
                desired = Vector3.zero; spdMul = 0f;
            }
            else
            {
                // Riggeress and a free Remora keep a 10–12 m band from the target. The other kinds
                // close to attack range.
                desired = (kind == EnemyKind.Riggeress || kind == EnemyKind.Remora)
                    ? Kite(to, dist, 10f, 12f, dt, ref spdMul)
                    : Approach(to, dist, attackRange, dt, ref spdMul);
            }
            if (kind == EnemyKind.Ballastback) spdMul *= 1f + lodeTanks * 0.12f;
            if (atkCd > 0f) return;

            switch (kind)
            {
                case EnemyKind.Scrapgnaw:
                    if (dist < 2.3f) LodeCone(p, 1.8f, 80f, 0.4f, 0.9f, 2f, 3f);
                    else if (dist < 5f) LodeLane(p, 4f, 1f, 0.45f, 1f, 3f, true, 0f, 0f);
                    break;
                case EnemyKind.GorgedScrapgnaw:
                    if (dist < 10f) LodeLane(p, 8f, 1.6f, 0.7f, 1.3f, 7f, true, 0f, 0f);
                    break;
                case EnemyKind.Riggeress:
                    if (dist < 15f)
                    {
                        LodeBolt(p, 16f, 0.5f, 0.7f, 1, 0f);
                        // While winding up with lodeCd ready, Riggeress also places a type-2 prop
                        // 6 m towards the player, then waits 3 s before the next.
                        if (st == S.Windup && lodeCd <= 0f)
                        {
                            lodeCd = 3f;
                            Vector3 shy = Flat(p.Pos - Pos);
                            LodeProp.Make(this, 2, LodeSafe((Vector3)(Pos + shy * 6f)), shy, 12f, 8f, false, 0);
                        }
                    }
                    break;
                case EnemyKind.Remora:
                    if (dist < 15f) LodeBolt(p, 18f, 0.4f, 0.6f, 3, 0f);
                    break;
                case EnemyKind.Ballastback:
                    // Every 6 s Ballastback drops a tank prop 2 m behind itself, up to 4 tanks.
                    // Each tank also raises its speed.
                    if (lodeCd <= 0f && lodeTanks < 4)
                    {
                        lodeCd = 6f;
                        lodeTanks++;
                        LodeProp.Make(this, 3, LodeSafe((Vector3)(Pos - transform.forward * 2f)), transform.forward,
                            1f, 10f, false, 0);
                    }
                    if (dist < 4.5f) LodeCircle(Pos, 3f, 0.9f, 1.3f, 8f, 0f, 0f, -1);
                    break;
            }
        }

        private void WreckDamage(ref Hit h)
        {
            // An attached Remora takes half damage, so a 200 hit becomes 100.
            if (kind == EnemyKind.Remora && (lodeHost || lodeHeroHost)) h.amount *= 0.5f;
        }

        /// <summary>
        /// Runs the Remora's attachment state each frame, only while LodeLive. The branches are:
        /// follow a live host, ride the hero, leap after losing a host, or look for a new host.
        /// </summary>
        private void WreckFlair(float dt)
        {
            if (!LodeLive) return;
            if (kind == EnemyKind.Remora)
            {
                if (LodePendingAttachment) return;
                if (lodeHost && !lodeHost.dead) { transform.position = lodeHost.Pos; return; }
                if (lodeHeroHost)
                {
                    // Riding the hero: periodic poison with a slow; dashing,
                    // burning or dying breaks the grip and stuns for 1.5s.
                    if (lodeHeroHost.dead || lodeHeroHost.ghost || lodeHeroHost != Player.I ||
                        lodeHeroHost.IsDashing || lodeHeroHost.burnT > 0f)
                    {
                        // Losing the grip stuns the Remora for 1.5 s and sets lodeCd3, so it waits
                        // 5 s before looking for a host again.
                        lodeHeroHost = null; stunT = 1.5f; lodeCd3 = 5f; return;
                    }
                    transform.position = lodeHeroHost.Pos;
                    if (lodeCd2 <= 0f)
                    {
                        // The poison ticks once a second at 30% of dmg, so dmg 100 gives 30 a
                        // tick, with a 1 s slow.
                        lodeCd2 = 1f;
                        lodeHeroHost.Damage(new Hit { source = this, amount = dmg * 0.3f, isDot = true,
                            element = Element.Poison, slow = 0.1f, slowDur = 1f });
                    }
                    return;
                }
                // Execution reaches here with lodeHost set only if that host is dead, since a live
                // host returned above. lodeSecond also sends a Remora that lost its host into a
                // leap.
                if (lodeHost || lodeSecond)
                {
                    // The host died or was lost: leap towards the heaviest
                    // nearby unit.
                    lodeHost = null;
                    if (!Stunned && !busy)
                    {
                        lodeSecond = false;
                        Unit up = LodeHeaviest(8f);
                        if (up) { StartCoroutine(LodeHostLeap(up)); return; }
                    }
                }
                else if (lodeCd3 <= 0f && !busy && !Stunned)
                {
                    lodeCd3 = 5f;
                    // An unattached Remora whose cooldown is ready takes the chosen nearby unit
                    // within 8 m as its host straight away and marks lodeSecond.
                    lodeHost = LodeHeavy(8f, (EnemyKind)(-1), false);
                    if (lodeHost) lodeSecond = true;
                }
            }
        }

        /// <summary>
        /// Shows a 6 m rect telegraph and waits for it to finish. It then leaps up to 6 m in 0.25
        /// s, stopping on a collision, and attaches if it ends within 3 m of the target (9 = 3²).
        /// </summary>
        private System.Collections.IEnumerator LodeHostLeap(Unit next)
        {
            busy = true;
            Vector3 at = next.Pos, d = Flat(at - Pos), origin = Pos;
            BeginAttack(d);
            bool ready = false;
            tg = Telegraph.Rect(origin, d, 6f, 1.3f, 0.6f, TgColor, () => ready = true);
            while (!ready && tg && LodeLive && !Stunned) yield return null;
            if (ready && LodeLive && !Stunned && next && !next.dead && !Ghosts.Is(next))
            {
                // The jump is capped at 6 m, so a target 10 m away gives an end point 6 m along
                // that line.
                Vector3 end = LodeSafe((Vector3)(origin + Vector3.ClampMagnitude(at - origin, 6f)));
                float elapsed = 0f;
                while (elapsed < 0.25f && LodeLive && !Stunned)
                {
                    elapsed += Time.deltaTime;
                    bool hit;
                    transform.position = World.Move(Pos,
                        Vector3.Lerp(origin, end, Mathf.Clamp01(elapsed / 0.25f)) - Pos, radius, out hit);
                    if (hit) break;
                    yield return null;
                }
                if (next && !next.dead && !Stunned && (next.Pos - Pos).sqrMagnitude < 9f)
                {
                    Player hero = next as Player;
                    Enemy sharkNext = next as Enemy;
                    // Only the local hero can be ridden. An enemy target must pass LodePartner
                    // before it becomes the host.
                    if (hero && hero == Player.I && !hero.ghost) lodeHeroHost = hero;
                    else if (LodePartner(sharkNext)) { lodeHost = sharkNext; lodeSecond = true; }
                }
            }
            // The cooldown and LodeFinish apply whether or not the leap attached.
            lodeCd3 = 5f;
            LodeFinish(1f);
        }

        private bool WreckDieEarly() { return LodeGone(); }

        private void WreckDie(bool credit)
        {
            if (kind == EnemyKind.Riggeress) LodeProp.ClearOwner(this, 2);
            // Only the owner's Ballastback leaves a 2.5 m death burst after a 0.6 s telegraph.
            if (kind == EnemyKind.Ballastback && LodeOwner)
            {
                Vector3 d = Pos;
                Telegraph.Circle(d, 2.5f, 0.6f, TgColor,
                    () => LodeArea(d, 2.5f, 1f, 6f, 1f, 0f),
                    null, LodeAttackHit(1f, 6f, 0f, 0f, 0f, true, null, 0));
            }
        }

        /// <summary>
        /// Packs small per-kind state into an int for sync, and WreckApplyStance reads it back. For
        /// a Remora, 2 means hero, 1 means enemy host and 0 means free. A puppet echoes the value
        /// it received.
        /// </summary>
        private int WreckStance()
        {
            if (kind == EnemyKind.Remora) return lodeHeroHost ? 2 : lodeHost ? 1 : puppet ? lodeWireAttachment : 0;
            if (kind == EnemyKind.Scrapgnaw) return Mathf.Clamp(lodeMeals, 0, 3);
            if (kind == EnemyKind.Ballastback) return Mathf.Clamp(lodeTanks, 0, 4);
            return 0;
        }

        private void WreckApplyStance(int bits)
        {
            // Meals use 2 bits (0–3). Tanks use 3 bits capped at 4, so bits 7 give 4.
            if (kind == EnemyKind.Scrapgnaw) lodeMeals = bits & 3;
            if (kind == EnemyKind.Ballastback) lodeTanks = Mathf.Min(4, bits & 7);
            if (kind == EnemyKind.Remora)
            {
                // An attachment value of 3 is not one of the valid states, so it is read as 0.
                lodeWireAttachment = (bits & 3) <= 2 ? bits & 3 : 0;
                if (lodeWireAttachment != 1) lodeHost = null;
                else if (!lodeHasWireRuntime && (!lodeHost || lodeHost.dead)) lodeHost = LodeWireHost(0.9f);
                if (lodeWireAttachment != 2)
                {
                    lodeHeroHost = null;
                }
                else if (ownerId == Net.MyId && Player.I && !Player.I.dead && !Player.I.ghost &&
                         (Player.I.Pos - Pos).sqrMagnitude < 0.81f)
                    lodeHeroHost = Player.I;
            }
        }

        private void WreckEco(float dt)
        {
            // Ballastback feeds on a nearby Gorged Scrapgnaw.
            if (kind == EnemyKind.Ballastback)
            {
                Enemy big = LodeHeavy(10f, EnemyKind.GorgedScrapgnaw, false);
                if (big) LodeEat(big, 0.15f, 1, 1f);
            }
            // A Scrapgnaw eats at most once per lode.ecoMeal interval, and only from a fallen
            // entry within 8 m.
            if (kind == EnemyKind.Scrapgnaw && !busy && Time.time - lodeMealAt >= LiveConfig.F("lode.ecoMeal", 20f, 5f, 60f))
            {
                int tomb = FindFallen(Pos, 8f);
                if (tomb >= 0)
                {
                    lodeMealAt = Time.time;
                    // Position and death time are passed, rather than the index, so the coroutine
                    // can find the same entry again after the Fallen list may have shifted.
                    StartCoroutine(LodeCorpseMeal(Fallen[tomb].pos, Fallen[tomb].t));
                }
            }
        }

        private System.Collections.IEnumerator LodeCorpseMeal(Vector3 at, float diedAt)
        {
            busy = true;
            lodeUntil = Time.time + 1f;
            BeginAttack(at - Pos);
            float elapsed = 0f;
            while (elapsed < 1f && LodeLive && !Stunned) { elapsed += Time.deltaTime; yield return null; }
            if (elapsed >= 1f && LodeLive && !Stunned)
            {
                int n = -1;
                for (int i = 0; i < Fallen.Count; ++i)
                    if (Fallen[i].t == diedAt && (Fallen[i].pos - at).sqrMagnitude < 0.01f) { n = i; break; }
                if (n >= 0)
                {
                    Fallen.RemoveAt(n);
                    // Max hp scales by 1 + 0.25 per meal relative to the current multiplier. With
                    // base 700, meal 1 gives 875 and meal 2 gives 1050. Each meal also heals 25%
                    // of the new max, capped at max.
                    float before = 1f + lodeMeals * 0.25f;
                    lodeMeals++;
                    maxHp *= (1f + lodeMeals * 0.25f) / before;
                    hp = Mathf.Min(maxHp, hp + maxHp * 0.25f);
                    // The third meal spawns a Gorged Scrapgnaw and absorbs this creature,
                    // returning before LodeFinish.
                    if (lodeMeals >= 3) { LodeSpawn(EnemyKind.GorgedScrapgnaw, Pos, 0f, 0); LodeAbsorb(); yield break; }
                }
            }
            LodeFinish(0.5f);
        }

        // ============================================================
        // Wire-core lifecycle facades.
        // ============================================================

        /// <summary>True while the weightless curtain lasts.</summary>
        public bool LodeInCurtain { get { return Time.time < lodeWeightlessUntil; } }

        /// <summary>Crucibler shard bank.</summary>
        public int LodeCaptured { get { return lodeBank; } }

        /// <summary>Seconds until a Lode Monolith hatches.</summary>
        public float LodeHatchRemaining { get { return Mathf.Max(0f, lodeHatchAt - Time.time); } }

        /// <summary>The chosen-prey lock on this creature.</summary>
        public bool LodeChosen
        {
            // A lost synced source overrides everything. An owner counts either a live chosen-by
            // link before lodeChosenUntil or a replica lease. A puppet counts only the lease.
            get
            {
                if (LodeChosenSourceLost) return false;
                if (!puppet) return lodeChosenBy && !lodeChosenBy.dead && Time.time < lodeChosenUntil ||
                        (lodeChosenReplica && Time.time < lodeChosenLease);
                return lodeChosenReplica && Time.time < lodeChosenLease;
            }
        }

        /// <summary>Remaining seconds only; wall time is never synchronized.</summary>
        public UnityEngine.Vector2 CaptureLodeCommon()
        {
            // The later of the lock deadline and the lease is sent, capped at 8 s. For example,
            // until 14, lease 12 and now 10 give 4. The curtain is capped at 3 s.
            return new UnityEngine.Vector2(
                LodeChosen ? Mathf.Clamp(Mathf.Max(lodeChosenUntil, lodeChosenLease) - Time.time, 0f, 8f) : 0f,
                Mathf.Clamp(lodeWeightlessUntil - Time.time, 0f, 3f));
        }

        public void RestoreLodeCommon(float chosen, float curtain)
        {
            // Values that are not finite become 0, and the rest are clamped to the same caps that
            // CaptureLodeCommon uses.
            chosen = float.IsFinite(chosen) ? Mathf.Clamp(chosen, 0f, 8f) : 0f;
            curtain = float.IsFinite(curtain) ? Mathf.Clamp(curtain, 0f, 3f) : 0f;
            lodeChosenReplica = chosen > 0f;
            lodeChosenLease = chosen > 0f ? Time.time + chosen : 0f;
            lodeChosenBy = null; // The wire owns no runtime reference.
            lodeChosenUntil = 0f;
            lodeWeightlessUntil = curtain > 0f ? Time.time + curtain : 0f;
            LodeWeight();
        }

        // ============================================================
        // Shared shark lifecycle, weights, and replication-only replica state
        // ============================================================

        private bool LodeOwner
        {
            // An owner is any instance that is not a puppet, not an illusion, and has no soul
            // mode.
            get { return !puppet && !illusion && soulMode == SoulMode.None; }
        }

        private bool LodeLive
        {
            // Behaviour coroutines and ticks also need the creature to be alive and the current
            // map to be LodestarReaches.
            get { return LodeOwner && !dead && World.Map == MapId.LodestarReaches; }
        }

        /// <summary>
        /// Runs only once per creature. It staggers cooldowns and sets the starting flags for each
        /// kind.
        /// </summary>
        private void LodeInit()
        {
            if (lodeReady) return;
            lodeReady = true;
            lodeBorn = Time.time;
            // netId & 7 gives 0–7, so netId 13 gives 5 and a first cooldown of 1.5 + 0.95 = 2.45
            // s.
            lodeCd = 1.5f + (netId & 7) * 0.19f;
            lodeCd2 = 3f; lodeCd3 = 7f;
            lodeDormant = kind == EnemyKind.Orehusk;
            lodeSubmerged = kind == EnemyKind.FathomRay;
            lodeHidden = kind == EnemyKind.Underhang;
            if (kind == EnemyKind.PolarRam)
            {
                // Only one ram within 14 m carries the bell (+30% hp).
                lodeBell = true;
                // Only rams already in Active are checked, so the ram that spawns first near a
                // group keeps the bell.
                for (int i = 0; i < Active.Count; ++i)
                {
                    Enemy o = Active[i];
                    if (!o || o == this || o.dead || o.kind != kind) continue;
                    if ((o.Pos - Pos).sqrMagnitude < 14f * 14f && o.lodeBell) { lodeBell = false; break; }
                }
                // Puppets keep the bell flag but do not scale their hp.
                if (lodeBell && !puppet) { maxHp *= 1.3f; hp *= 1.3f; }
            }
            if (kind == EnemyKind.Ironclad && LodeOwner)
            {
                // An Ironclad owner starts with at least 2 s of invulnerability and registers a
                // burden of 3 with LodeRule.
                invuln = Mathf.Max(invuln, 2f);
                LodeRule.AddBurden(this, 3);
            }
            // A Monolith hatches 90 s after init, the same cap LodeRuntime uses when it sends
            // hatch.
            if (kind == EnemyKind.LodeMonolith) lodeHatchAt = Time.time + 90f;
            if (lodeHidden) LodeBakeLip();
            LodeWeight();
        }
    }
}
