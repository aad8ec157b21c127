/*
 * Defines the player component, which serves as the local hero and also as a "ghost" copy of a
 * remote player built by SpawnGhost. The ghost setup unpacks the 25-int loadout that LoadoutWords
 * packs, then attaches the remote rig and weapon trails. For the local hero, ElyTick runs each
 * tick and manages the Ely mode: the dl light meter, the halo it produces, and embers. Embers are
 * split between elyBank and elyShade, a pile dropped on a night death. The total is mirrored into
 * em by ElyWriteEm, and ElySyncBank re-adopts em whenever em was changed by other code.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Rng = UnityEngine.Random;

namespace Jalsafen
{
    public partial class Player : Unit
    {
        public static Player I;
        public static bool Stealthed;

        public State state = State.Free;
        public PlayerClass cls;
        public ClassKit kit;
        public long xp;
        /// <summary>
        /// Starts full; MaxEnergy is also the upper bound that every dl write in this file clamps
        /// to.
        /// </summary>
        public float energy = MaxEnergy;
        public const float MaxEnergy = 100f;
        public Vector3 aimPoint;
        public HumanoidRig rig;
        public Vector3 vel;
        public float shield;
        public int feats;
        public bool featsSeeded;

        /// <summary>
        /// Stays in 0..MaxEnergy through every write here (clamp, zero, or raise to DlFloor), and
        /// HaloRadiusAt turns it into a radius.
        /// </summary>
        public float dl;
        /// <summary>
        /// In this file, em holds bank plus half the shade, ec holds a cycle stamp, bit 30 of en
        /// and ed marks a night or day colossus, and bits 0..27 of ep are epitaph flags.
        /// </summary>
        public int em, ec, ed, en, eu, ep;
        public bool elyAbsolvedIII;
        /// <summary>
        /// Embers held safely, clamped to 0..999 at every change.
        /// </summary>
        int elyBank;
        /// <summary>
        /// Embers dropped at a night death point; they count at half value in em until recovered in
        /// full by walking back to elyShadePos.
        /// </summary>
        int elyShade;
        /// <summary>
        /// Fractional ember remainder; only whole embers reach elyBank.
        /// </summary>
        float elyCarry;
        /// <summary>
        /// Signed draw radius: the halo radius while dl is above zero, otherwise minus Candle; it
        /// eases 1 unit per second and snaps when the sign flips.
        /// </summary>
        float elyDraw;
        float elyHushCountT, elyFordT;
        int elyHushCount;
        int elyUnturnedTaken;
        bool elyNightHere;
        bool elyLastNight;
        bool elyInCamp;
        bool elyDiedAtNight, elyArrived;
        Vector3 elyLastPos;
        Vector3 elyShadePos;
        GameObject elyShadeGo;
        public int elyHeroState, elyHeroBy;
        public float elyHeroUntil;

        public bool ghost;
        /// <summary>
        /// True only while SpawnGhost activates the new GameObject; the finally block resets it
        /// even if activation throws.
        /// </summary>
        static bool spawningGhost;

        Vector3 ghostDashDir;
        Vector3 ghostPrev;
        bool ghostHeld, ghostPrevSet;

        public int ascent;
        public bool Lodestar;
        public int lodeShards;
        public int lodeCrowns;
        float lodeAscentT, lodeCrownT, lodeLockT, lodeFrozenT;
        float lodeWeightlessT, lodeCrownGuardT, lodeTippedT;
        bool lodeNorth;
        Vector3 lodeFlightTo;

        public static Player SpawnGhost(RemotePlayer r)
        {
            // The object is created inactive so that Unity defers the new Player's Awake until
            // ghost and enabled have been set.
            GameObject ghost = new GameObject("Ghost");
            ghost.SetActive(false);
            ghost.transform.SetParent(r.transform, false);
            Player p = ghost.AddComponent<Player>();
            p.ghost = true;
            // Disabling the component keeps Unity from calling its Update for the ghost.
            p.enabled = false;
            spawningGhost = true;
            try { ghost.SetActive(true); }
            finally { spawningGhost = false; }
            p.cls = r.cls;
            // A remote level of 0 or below is raised to 1.
            p.level = Mathf.Max(1, r.level);
            p.kit = NewKit(r.cls);
            p.kit.p = p;
            p.inv.cls = r.cls;
            p.displayName = r.heroName;
            p.state = Player.State.Free;
            p.bufSlot = -1;
            p.cur = -1;
            p.GhostLoadout(r.Loadout);
            p.BindGhostRig(r);
            // kit.Init runs inside the scope returned by Ghosts.Enter, which the using block
            // disposes even if Init throws.
            using (Ghosts.Enter(p)) p.kit.Init();
            return p;
        }

        public void BindGhostRig(RemotePlayer r)
        {
            // Does nothing if the remote player or its rig is missing, so rig, visual and trails
            // keep their previous values.
            if (!r || !r.Rig) return;
            rig = r.Rig;
            visual = r.VisualRoot;
            aura = rig.GetComponent<AuraFx>();
            Color col = kit.TrailColor;
            Item w = inv.Equipped(Slot.Weapon);
            // A weapon with a power pulls the trail colour 60% of the way toward that power's loot
            // colour.
            if (w != null && w.power != Power.None)
                col = Color.Lerp(kit.TrailColor, Loot.Def(w.power).color, 0.6f);
            Affinity aff = Affinity.ForWeapon(w);
            bool plain = w != null && w.power == Power.None;
            // A plain weapon without plasma affinity tints the colour toward the affinity glow by
            // 0.15 + 0.08 per tier; at tier 2 that is 0.31.
            if (plain && !aff.plasma)
                col = Color.Lerp(col, aff.glow, 0.15f + aff.tier * 0.08f);
            // Trail width and length grow with affinity tier; at tier 2 they are 1.18 and 1.24, so
            // the main trail width becomes 0.22 × 1.18 ≈ 0.26.
            float wid = 1f + aff.tier * 0.09f, lng = 1f + aff.tier * 0.12f;
            // Old trails are destroyed first so that rebinding never stacks two trails on one tip.
            if (trailMain) Object.DestroyImmediate(trailMain);
            if (trailOff) Object.DestroyImmediate(trailOff);
            // Bows and staves get no main trail, and only a dagger offhand gets a second trail.
            trailMain = rig.weaponTip && kit.Weapon != WeaponKind.Bow && kit.Weapon != WeaponKind.Staff
                ? NeonTrail(rig.weaponTip.gameObject, col, 0.22f * wid, 0.12f * lng) : null;
            trailOff = rig.offTip && kit.Offhand == OffhandKind.Dagger
                ? NeonTrail(rig.offTip.gameObject, col, 0.18f * wid, 0.12f * lng) : null;
            // Trails start switched off and are only turned on by later code.
            if (trailMain) trailMain.emitting = false;
            if (trailOff) trailOff.emitting = false;
            CacheRenderers();
        }

        public void GhostLoadout(int[] lo)
        {
            // The equipment is cleared before the null check, so a null loadout leaves the ghost
            // with nothing equipped.
            inv.equipped.Clear();
            if (lo == null) return;
            // Each slot uses three words (rarity, power, element) for up to 8 slots; a shorter
            // array stops early, so a 10-int array fills only slots 0 to 2. Word 24 is not read
            // here.
            for (int s = 0; s < 8 && s * 3 + 2 < lo.Length; s++)
            {
                int ri = lo[s * 3], pi = lo[s * 3 + 1], ei = lo[s * 3 + 2];
                // A negative rarity marks an empty slot, matching the -1 written by LoadoutWords.
                if (ri < 0) continue;
                // Rarity is clamped to 0..4 and negative powers become 0, so bad words cannot
                // produce an out-of-range enum.
                Item it = new Item { slot = (Slot)s, rarity = (Rarity)Mathf.Clamp(ri, 0, 4),
                    power = (Power)Mathf.Max(0, pi), name = "" };
                // The element code comes back as a single 1-point roll of the matching damage
                // stat; code 0 adds nothing.
                if (ei == 1) it.stats.Add(new StatRoll { stat = Stat.FireDamage, value = 1f });
                else if (ei == 2) it.stats.Add(new StatRoll { stat = Stat.FrostDamage, value = 1f });
                else if (ei == 3) it.stats.Add(new StatRoll { stat = Stat.ArcaneDamage, value = 1f });
                inv.equipped[(Slot)s] = it;
            }
            affFrame = -999;
        }

        public int[] LoadoutWords()
        {
            // Layout: words 0..23 are rarity, power and element for each of 8 slots, and word 24
            // is 1 when a companion exists. GhostLoadout reverses this.
            int[] o = new int[25];
            o[24] = Companion.I ? 1 : 0;
            for (int s = 0; s < 8; s++)
            {
                Item it = inv.Equipped((Slot)s);
                o[s * 3] = it != null ? (int)it.rarity : -1;
                o[s * 3 + 1] = it != null ? (int)it.power : 0;
                Element e = it != null ? it.ElementOf : Element.Physical;
                // Fire, Frost and Arcane encode as 1, 2 and 3; every other element, and an empty
                // slot, encodes as 0.
                o[s * 3 + 2] = e == Element.Fire ? 1 : e == Element.Frost ? 2 : e == Element.Arcane ? 3 : 0;
            }
            return o;
        }

        static ClassKit NewKit(PlayerClass c)
        {
            switch (c)
            {
                case PlayerClass.Warrior: return new WarriorKit();
                case PlayerClass.Duelist: return new DuelistKit();
                case PlayerClass.Taoist: return new TaoistKit();
                case PlayerClass.Soulreaper: return new SoulreaperKit();
                case PlayerClass.Awakened: return new AwakenedKit();
                // Any class not listed, Ranger included, gets a RangerKit.
                default: return new RangerKit();
            }
        }

        float stateT, stateDur;
        public float chargeT;
        Vector3 dashDir;
        DashInfo dash;
        float dashSpeed;
        bool bufEx;
        float bufUntil;
        public float relicCd;
        public Power preferredRelic = Power.None;

        public Enemy nemesis;
        public float nemesisUntil;

        public const float StreakWindow = 3.5f;
        public int streak, bestStreak;
        public int flaskAtDeath;
        public float flaskFill;
        public const int FlaskMax = 3;
        public const int FlaskKillsPerCharge = 10;
        public float flaskHealT;

        bool inputWasBlocked;
        bool curEx;
        int curCost;
        Net.DepthsPvpAttack depthsPvpAttack;
        bool depthsPvpChargeOpen;
        int depthsPvpChargeVariant;
        float footT;
        float respawnT;
        float auraT;
        float frozenCrownT;
        int abilityCasts;

        Vector3 lungeDir;
        float lungeT, lungeSpeed;
        Unit stickTarget;
        float stickUntil;
        TrailRenderer trailMain, trailOff;
        float trailT;

        float ghostT, landT, coilT;
        bool iceHintShown;
        Vector3 lastGhostPos;
        float lastGhostDt;
        bool ghostSampleReady;
        float stepDist;
        bool leftFoot;
        Vector3 lastStepPos;
        Vector3 prevVel;
        float skidT;
        int seenFootfalls;

        AuraFx aura;
        float auraFlareCd;
        float perfectT;
        bool perfectUsed;

        public static bool Hidden;
        float depthsRootUntil;
        Vector3 depthsRootPoint;
        MapId depthsRootMap;
        public string lastKiller;

        public float style;
        public float rankPop;
        public int comboHits;
        float comboT;
        int lastRank;
        public const float ComboWindow = 2.5f;
        public float comboDmg;
        int weave;
        int rewardedComboHits;
        int initialRewardedComboHits;
        public static string ComboEndText;

        float styleGhostT, brushT, ambushT;
        bool brushHint;
        public bool dashEx;
        public float dashExtraT;

        float chanMoveMul;
        bool chanInvuln;
        System.Action<float> chanTick;
        System.Action chanEnd;

        static Material trailMat;

        public float furyBuffT, hasteBuffT, fortuneBuffT, renewalBuffT;
        float buffPulseT;
        string pendingRevenge;
        bool petChecked;
        float sTime;

        public float WeaponDamage, DmgMul, AtkSpd, CritChance, CritMul, MoveMul, Cdr;
        public float LifeOnHit, EnergyMul, Regen, MagicFind, GoldFind, XpBonus;
        float lifeOnHitReady;
        public float FirePct, FrostPct, ArcanePct;

        public const float BaseSpeed = 6.4f;
        Affinity affCache;

        int lookSig = int.MinValue;

        int builtItemAura17 = -1;
        float itemAuraCheck17;

        const double XpCeiling = 1e15;
        const float CapDefault = 400f;

        static int sigFrame = -1, sigCount;
        public int petMiss;

        public int curios;

        public int chestsOpened;

        float afkT;
        Vector2 lastMouse;

        Element metricHitElement;
        bool metricHitDot;
        float secondWindCd;
        int killTally;

        public long restedXp;
        public int dayStreak;
        public double played;

        public int ElyEmberGains { get; private set; }

        public int ElyBank { get { return elyBank; } }
        public int ElyShade { get { return elyShade; } }
        public bool ElyShadeOn { get { return elyShade > 0; } }
        public Vector3 ElyShadePos { get { return elyShadePos; } }
        public bool ElyNightHere { get { return elyNightHere; } }

        /// <summary>
        /// Ely tunables are read from LiveConfig by key, with the second argument as the default
        /// (2, 3.5, 1.2 and 40) and the last two as bounds.
        /// </summary>
        static float HaloMin { get { return LiveConfig.F("ely.halo.min", 2f, 1.5f, 2.5f); } }
        static float HaloMax { get { return LiveConfig.F("ely.halo.max", 3.5f, 2.5f, 3.5f); } }
        static float Candle { get { return LiveConfig.F("ely.halo.candle", 1.2f, 1f, 1.5f); } }
        static float DlFloor { get { return LiveConfig.F("ely.dl.floor", 40f, 20f, 60f); } }

        public static float HaloRadiusAt(float dlValue)
        {
            // No light means no halo. Above zero the radius jumps straight to HaloMin, so the halo
            // never shrinks smoothly to nothing.
            if (dlValue <= 0f) return 0f;
            // Maps dl linearly from HaloMin to HaloMax and caps the result at 3.5. With the
            // defaults, dl 50 gives 2 + 1.5 × 0.5 = 2.75, and dl 100 gives 3.5.
            return Mathf.Min(3.5f, HaloMin + (HaloMax - HaloMin) * Mathf.Clamp(dlValue, 0f, Player.MaxEnergy) / Player.MaxEnergy);
        }

        public float HaloRadius
        {
            get
            {
                // The live halo exists only for a non-ghost player standing where it is night with
                // the Ely rule on; HaloDrawRadius has no such gate.
                if (!ElyRule.On || !elyNightHere || ghost) return 0f;
                return HaloRadiusAt(dl);
            }
        }

        public float HaloDrawRadius { get { return elyDraw; } }

        public void ElyGiveDl(float amount)
        {
            // Ghosts, non-positive amounts, and times when the Ely rule is off are ignored.
            if (ghost || amount <= 0f || !ElyRule.On) return;
            dl = Mathf.Clamp(dl + amount, 0f, Player.MaxEnergy);
        }

        public void ElyAddEmbers(float amount)
        {
            if (ghost || amount <= 0f) return;
            // Syncing first makes sure an external change to em is adopted before these embers are
            // added on top.
            ElySyncBank();
            elyCarry += amount;
            // Only whole embers are banked. For example, a carry of 0.6 plus 0.7 gives 1.3, which
            // banks 1 and keeps 0.3.
            int whole = Mathf.FloorToInt(elyCarry);
            if (whole <= 0) return;
            elyCarry -= whole;
            int cyc = ElyClock.CycleAt(ElyClock.Now());
            // When nothing is held, ec is stamped with the current cycle, or with the next one if
            // this cycle was already absolved. ElyArrive reads this stamp to decide whether the
            // embers survived.
            if (elyBank <= 0 && elyShade <= 0)
            {
                ec = (elyConvertedCycle == cyc) ? cyc + 1 : cyc;
            }
            elyBank = Mathf.Clamp(elyBank + whole, 0, 999);
            ElyWriteEm();
            ElyEmberGains += whole;
            ElyTips.Want("ely_embers");
        }

        void ElySyncBank()
        {
            // em matches the last value this class wrote, so there is nothing to adopt.
            if (em == elyEmSynced) return;
            // em was changed by other code. All of it becomes bank, and the shade, the carry and
            // the shade marker are discarded.
            elyBank = Mathf.Clamp(em, 0, 999);
            elyShade = 0;
            elyCarry = 0f;
            elyEmSynced = em;
            ElyDestroyShade();
        }

        void ElyWriteEm()
        {
            // The shade counts at half value with integer division: bank 40 and shade 21 give em
            // 50.
            em = Mathf.Clamp(elyBank + elyShade / 2, 0, 999);
            // Recording the written value keeps the next ElySyncBank from treating this write as
            // an external change.
            elyEmSynced = em;
        }

        public bool ElyTakeUnturnedItem()
        {
            int cycle = ElyClock.Cycle;
            // The counter resets when the cycle changes, so the quota applies per cycle.
            if (elyUnturnedCycle != cycle)
            {
                elyUnturnedCycle = cycle;
                elyUnturnedTaken = 0;
            }
            // The quota is a configured count (default 1, range 0 to 3), rounded. A value of 0
            // refuses every take.
            if (elyUnturnedTaken >= Mathf.RoundToInt(LiveConfig.F("ely.unturned", 1f, 0f, 3f))) return false;
            elyUnturnedTaken++;
            return true;
        }

        public bool ElyTakeDisable()
        {
            // Returns false during the cooldown. Otherwise it starts a new cooldown (default 6
            // seconds) and returns true.
            if (Time.time < elyDisableReady) return false;
            elyDisableReady = Time.time + LiveConfig.F("ely.disableCd", 6f, 4f, 10f);
            return true;
        }

        public bool ElyDisableFree { get { return Time.time >= elyDisableReady; } }

        public void ElySetHeroState(int state, int byNetId, float seconds)
        {
            // State is clamped to 0..3, and negative durations count as 0, so an expiry is never
            // set in the past by more than zero.
            elyHeroState = Mathf.Clamp(state, 0, 3);
            elyHeroBy = byNetId;
            elyHeroUntil = state == 0 ? 0f : Time.time + Mathf.Max(0f, seconds);
        }

        public void ElyBestiaryColossus(bool night)
        {
            // Setting the bit again is harmless, so repeated kills need no check.
            if (night) en |= 1 << 30;
            else ed |= 1 << 30;
        }

        public void ElyEpitaph(int index)
        {
            // Only indexes 0..27 map to bits of ep; any other index is ignored.
            if (index < 0 || index >= 28) return;
            ep |= 1 << index;
        }

        void ElyTick(float dt)
        {
            if (ghost) return;

            // A change in the light load serial is treated as an arrival. ElyArrive runs before
            // anything else, so this tick works on freshly reset state.
            if (elyLoadSerial != ElyLight.LoadSerial)
            {
                elyLoadSerial = ElyLight.LoadSerial;
                ElyArrive();
            }

            ElySyncBank();

            // Deaths are detected by comparing against Session.deaths. The first sighting, marked
            // by a negative seen value, only records the count.
            if (elySeenDeaths != Session.deaths)
            {
                bool first = elySeenDeaths < 0;
                elySeenDeaths = Session.deaths;
                // The position and night flag come from the end of the previous tick, not the
                // current one.
                if (!first) ElyDeath(elyLastPos, elyLastNight);
            }

            if (!ElyRule.On)
            {
                // With the rule off, a holding worth at least the first chest threshold (default
                // 50) is turned into a chest. Below that it stays, while the halo is zeroed.
                if (elyBank + elyShade / 2 >= (int)LiveConfig.F("ely.ember.t1", 50f, 20f, Player.MaxEnergy))
                {
                    ElyBankToChest("off");
                }
                dl = 0f;
                elyNightHere = false;
                elyDraw = 0f;
                ElyLight.SetLocalHalo(this, Pos, 0f, 0f, false, false);
                return;
            }

            double now = ElyClock.Now();
            int c = ElyClock.CycleAt(now);
            float t = ElyClock.TAt(now);
            Vector3 pos = Pos;
            bool night = ElyClock.NightAt(pos, now);
            elyNightHere = night;

            // A night death raises the light to DlFloor (default 40) on the next tick.
            if (elyDiedAtNight)
            {
                elyDiedAtNight = false;
                dl = Mathf.Max(dl, DlFloor);
            }

            // The first night tick of each cycle tops the light up to at least DlFloor, only once
            // per cycle.
            if (night && elyTurnedCycle != c)
            {
                elyTurnedCycle = c;
                dl = Mathf.Max(dl, DlFloor);
                if (!ElyRule.Quiet)
                    Fx.Burst(pos + Vector3.up * 0.4f, Art.Hex("fff4d6"), Mathf.Max(4, Mathf.RoundToInt(16f * MobilePerf.FxScale)), 3.5f, 0.1f, 0.9f, 0.9f);
                if (dl >= 20f) ElyTips.Want("ely_dawnlight");
            }

            bool camp = ElyWorldState.Sanctuary(pos) ||
                        ElyLight.RefillKindAt(pos) == (int)ElyLightKind.Camp;
            // Stepping out of a camp or sanctuary at night gives one refill to DlFloor per cycle.
            if (elyInCamp && !camp && night && elyCampExitCycle != c)
            {
                elyCampExitCycle = c;
                dl = Mathf.Max(dl, DlFloor);
            }
            elyInCamp = camp;

            byte tm = ElyWorldState.Terrain(pos);
            // A ford is terrain with the 4 bit set and the 8 bit clear.
            bool inFord = (tm & 4) != 0 && (tm & 8) == 0;

            float targetR;
            if (night)
            {
                bool sunFace = ElyMythics.SunFace(this);
                // Drain is a signed rate per second, with refills positive and losses negative.
                // For example, in open night with two counted enemies it is -0.2 - 1.5 = -1.7, and
                // near a lantern it is +4 - 0.2 = +3.8.
                float drain = 0f;
                int refill = camp ? (int)ElyLightKind.Camp : ElyLight.RefillKindAt(pos);
                if (refill == (int)ElyLightKind.Lantern || refill == (int)ElyLightKind.Camp)
                    drain += LiveConfig.F("ely.dl.lantern", 4f, 0f, 8f);
                else if (refill >= 0)
                    drain += LiveConfig.F("ely.dl.statue", 3f, 0f, 6f);
                if (!sunFace && ElyClock.Sign != 1) drain -= LiveConfig.F("ely.dl.drain", 0.2f, 0f, 0.5f);
                if (dl > 0f && !sunFace)
                {
                    // The nearby-enemy count is refreshed every 0.25 s within the current halo,
                    // capped at 5 by CountNightInHalo, and used only while dl is above zero and
                    // SunFace is false.
                    elyHushCountT -= dt;
                    if (elyHushCountT <= 0f)
                    {
                        elyHushCountT = 0.25f;
                        elyHushCount = CountNightInHalo(pos, HaloRadiusAt(dl));
                    }
                    drain -= elyHushCount * LiveConfig.F("ely.dl.perHush", 0.75f, 0f, 1f);
                }
                if (inFord)
                {
                    // A ford costs a further 4 per second by default, so a light of 40 lasts about
                    // 7 s with no other drain.
                    drain -= LiveConfig.F("ely.dl.fordDrain", 4f, 2f, 8f);
                    ElyTips.Want("ely_ford");
                }
                dl = Mathf.Clamp(dl + drain * dt, 0f, Player.MaxEnergy);

                // In a ford with no light left, an unblockable fire DoT deals maxHp × 0.02 × 0.5
                // every half second, which is 1% of max HP per tick. For example, 1000 max HP
                // loses 10 per tick, or 20 per second.
                if (inFord && dl <= 0f)
                {
                    elyFordT -= dt;
                    if (elyFordT <= 0f)
                    {
                        elyFordT = 0.5f;
                        float burn = maxHp * LiveConfig.F("ely.fordBurn", 0.02f, 0f, 0.04f) * elyFordT;
                        if (burn > 0f) Damage(new Hit { amount = burn, isDot = true, unblockable = true, element = Element.Fire, sfx = "" });
                    }
                }
                else elyFordT = 0f;
                if (ElyLight.InLantern(pos)) ElyTips.Want("ely_lantern");
            }
            else if (inFord)
            {
                // By day a ford restores light at 1 per second and heals 1% of max HP per second.
                dl = Mathf.Clamp(dl + LiveConfig.F("ely.dl.sunford", 1f, 0f, 3f) * dt, 0f, Player.MaxEnergy);
                if (hp < maxHp) Heal(maxHp * 0.01f * dt, false);
            }

            targetR = night ? HaloRadiusAt(dl) : 0f;
            // Leaving a sign flip or a zero value snaps the draw radius instantly. Otherwise it
            // eases 1 unit per second; for example, going from 2.75 to 3.5 takes 0.75 s.
            float signDl = dl > 0f ? HaloRadiusAt(dl) : -Candle;
            if (elyDraw == 0f || Mathf.Sign(signDl) != Mathf.Sign(elyDraw))
                elyDraw = signDl;
            else
                elyDraw = Mathf.MoveTowards(elyDraw, signDl, dt);
            // The eclipse flag passed to the halo is true for cycle times from 975 up to, but not
            // including, 1740.
            bool eclipse = t >= 975f && t < 1740f;
            ElyLight.SetLocalHalo(this, pos, targetR, elyDraw, night && targetR > 0f, eclipse);

            ElySendHero(targetR);

            if (elyShade > 0)
            {
                Vector3 toShade = pos - elyShadePos;
                toShade.y = 0f;
                // Being within about 1.61 units horizontally (squared distance 2.6) reclaims the
                // shade. Otherwise its marker is rebuilt if it is missing.
                if (toShade.sqrMagnitude < 2.6f)
                    ElyRecoverShade();
                else if (!elyShadeGo)
                    ElyBuildShade();
            }

            // Absolution runs once per cycle, when t is at least 1680 and the local dawn plus a
            // delay (default 4) has passed.
            if (elyConvertedCycle != c && t >= 1680f
                && now >= ElyClock.PlaceDawnAt(pos, now) + LiveConfig.F("ely.abs.delay", 4f, 0f, 6f))
            {
                ElyAbsolve(c, pos);
            }

            elyLastPos = pos;
            elyLastNight = night;
        }

        int CountNightInHalo(Vector3 pos, float r)
        {
            int n = 0;
            float r2 = r * r;
            var list = Enemy.Active;
            // Stops at 5, so a crowded halo adds at most 5 × perHush to the drain.
            for (int i = 0; i < list.Count && n < 5; i++)
            {
                Enemy en2 = list[i];
                if (!en2 || en2.dead || en2.illusion) continue;
                // Only Ely night enemies count that are neither unturned nor dawnstruck, live,
                // real, and outside a lotus.
                if (!en2.IsEly || !en2.elyNight || en2.elyUnturned || en2.elyDawnstruck) continue;
                if (ElyMythics.InLotus(en2.Pos)) continue;
                Vector3 d = en2.Pos - pos;
                d.y = 0f;
                if (d.sqrMagnitude <= r2) n++;
            }
            return n;
        }

        void ElySendHero(float haloR)
        {
            if (!Net.ElyShared) return;
            // The radius is sent in steps of 0.02 and clamped to 0..175, where 175 × 0.02 = 3.5.
            // For example, 2.75 rounds to 138.
            int r = Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(haloR, ElyLight.LargestCarried(this)) / 0.02f), 0, 175);
            // An expired hero state is sent as 0.
            int s = (elyHeroState != 0 && Time.time < elyHeroUntil) ? elyHeroState : 0;
            float now = Time.unscaledTime;
            bool kindChanged = s != elySentS;
            // With the same kind, a send needs both a change of at least 13 steps (about 0.26
            // units) and 1 s of unscaled time since the last send.
            if (!kindChanged && (Mathf.Abs(r - elySentR) < 13 || now - elySendT < 1f)) return;
            // A change of kind may be sent after only 0.34 s.
            if (kindChanged && now - elySendT < 0.34f) return;
            elySentR = r;
            elySentS = s;
            elySendT = now;
            // A remaining time in whole seconds, clamped to 0..20, is sent only for state 3.
            int secs = s == 3 ? Mathf.Clamp(Mathf.CeilToInt(elyHeroUntil - Time.time), 0, 20) : 0;
            Net.SendElyHero(r, s, s != 0 ? elyHeroBy : 0, secs);
        }

        void ElyArrive()
        {
            dl = 0f;
            elyDraw = 0f;
            elyCarry = 0f;
            elyHushCount = 0;
            elyArrived = true;
            // Setting the cycle markers to int.MinValue lets each once-per-cycle check fire in the
            // current cycle.
            elyTurnedCycle = elyCampExitCycle = elyConvertedCycle = int.MinValue;
            // Deaths that happened before arrival are marked as seen, so ElyTick does not process
            // them.
            elySeenDeaths = Session.deaths;
            elyDiedAtNight = false;
            // Setting these to -1 differs from every state 0..3, so the first ElySendHero call
            // counts as a kind change.
            elySentR = elySentS = -1;
            ElySyncBank();

            if (!ElyRule.On) return;
            double now = ElyClock.Now();
            int c = ElyClock.CycleAt(now);
            float t = ElyClock.TAt(now);
            Vector3 pos = Pos;

            // Arriving after dawn plus the delay counts this cycle as already absolved.
            bool absolveNow = t >= 1680f
                && now >= ElyClock.PlaceDawnAt(pos, now) + LiveConfig.F("ely.abs.delay", 4f, 0f, 6f);
            if (absolveNow) elyConvertedCycle = c;

            if (elyBank > 0)
            {
                // The bank survives if ec holds this cycle (before absolution) or the next. For
                // example, with ec 5 and current cycle 7, the bank is not kept.
                bool slept = (ec == c && !absolveNow) || ec == c + 1;
                if (!slept)
                {
                    int embers = (int)LiveConfig.F("ely.ember.t1", 50f, 20f, Player.MaxEnergy);
                    // A bank that has not survived and is at least the first threshold becomes a
                    // chest near the spawn point and is emptied. A smaller bank is kept, with ec
                    // restamped.
                    if (elyBank >= embers)
                    {
                        Vector3 at = World.Spawn + new Vector3(1.6f, 0f, 1.2f);
                        int t2 = ElyOpenChest(at, elyBank);
                        elyBank = 0;
                        if (!ElyRule.Quiet) Hud.Log("The Fields kept your Embers: an Absolution chest waits at the camp.", Art.Hex("fff4d6"));
                        if (t2 >= 3) elyAbsolvedIII = true;
                    }
                    ec = absolveNow ? c + 1 : c;
                    ElyWriteEm();
                }
            }
            // Arriving at night counts as this cycle's turn and sets the light to at least
            // DlFloor.
            if (ElyClock.NightAt(pos, now))
            {
                elyTurnedCycle = c;
                dl = Mathf.Max(dl, DlFloor);
            }
            ElyTips.WantArrive(ElyClock.PhaseOf(t));
        }

        public void ElyLeave()
        {
            // Runs only once per arrival.
            if (!elyArrived) return;
            elyArrived = false;
            ElySyncBank();
            if (elyShade > 0)
            {
                // Leaving turns the shade into bank at half value; for example, a shade of 30 adds
                // 15.
                elyBank = Mathf.Clamp(elyBank + elyShade / 2, 0, 999);
                elyShade = 0;
                ElyWriteEm();
            }
            ElyDestroyShade();
            dl = 0f;
            elyDraw = 0f;
            elyNightHere = false;
            elyHeroState = 0;
        }

        public void ElyOnDeath()
        {
            if (ghost) return;
            // Marking this death as seen keeps ElyTick from handling it a second time.
            elySeenDeaths = Session.deaths;
            ElyDeath(Pos, ElyRule.On && ElyClock.Night(Pos));
        }

        void ElyDeath(Vector3 at, bool atNight)
        {
            ElySyncBank();
            // Deaths by day, or with the rule off, cost nothing.
            if (!atNight || !ElyRule.On) return;
            elyDiedAtNight = true;
            // Half the bank, rounded down, moves into the shade at the death point. A bank of 7
            // leaves 4 in the bank and adds 3 to the shade, so em becomes 5. A bank of 1 moves
            // nothing, but the dl floor still applies.
            int half = elyBank / 2;
            if (half <= 0) return;
            elyBank -= half;
            elyShade = Mathf.Clamp(elyShade + half, 0, 999);
            elyShadePos = at;
            ElyWriteEm();
            // The old marker is destroyed before building so that it appears at the new death
            // point.
            ElyDestroyShade();
            ElyBuildShade();
        }

        void ElyRecoverShade()
        {
            int s = elyShade;
            if (s <= 0) return;
            // Recovery returns the whole shade, unlike leaving or absolving, which return half,
            // and counts it as gained embers.
            elyBank = Mathf.Clamp(elyBank + s, 0, 999);
            elyShade = 0;
            ElyWriteEm();
            ElyEmberGains += s;
            if (!ElyRule.Quiet)
            {
                Hud.Callout(Pos + Vector3.up * 2.6f, "EMBERS RECLAIMED", Art.Hex("ffd27a"), 1.2f);
                Fx.Glow(elyShadePos + Vector3.up * 0.8f, Art.Hex("ffd27a"),
                    14, 0.6f, 1.6f, 0.1f, 0.7f);
            }
            ElyDestroyShade();
        }

        public void ElyBankToChest(string cause)
        {
            if (ghost) return;
            ElySyncBank();
            // Absolves at the player's current position for the current cycle, regardless of the
            // time of day.
            ElyAbsolve(ElyClock.Cycle, Pos);
        }

        void ElyAbsolve(int cyc, Vector3 pos)
        {
            elyConvertedCycle = cyc;
            if (elyShade > 0)
            {
                // The shade is folded into the bank at half value before the chest check.
                elyBank = Mathf.Clamp(elyBank + elyShade / 2, 0, 999);
                elyShade = 0;
                ElyDestroyShade();
            }
            int embers = (int)LiveConfig.F("ely.ember.t1", 50f, 20f, Player.MaxEnergy);
            int t = 0;
            // Only a bank at or above the first threshold becomes a chest. A smaller bank is kept,
            // but the cycle still counts as absolved.
            if (elyBank >= embers)
            {
                t = ElyOpenChest(pos, elyBank);
                elyBank = 0;
                if (t >= 3) elyAbsolvedIII = true;
            }
            // Stamping the next cycle marks the bank as kept across the next arrival.
            ec = cyc + 1;
            ElyWriteEm();
        }

        public static int ElyTierOf(int embers)
        {
            // With default thresholds of 50, 180 and 360, for example, 200 embers gives tier 2 and
            // 49 embers gives 0.
            if (embers >= (int)LiveConfig.F("ely.ember.t3", 360f, 200f, 600f)) return 3;
            if (embers >= (int)LiveConfig.F("ely.ember.t2", 180f, Player.MaxEnergy, 300f)) return 2;
            if (embers >= (int)LiveConfig.F("ely.ember.t1", 50f, 20f, Player.MaxEnergy)) return 1;
            return 0;
        }

        int ElyOpenChest(Vector3 pos, int embers)
        {
            int tier = ElyTierOf(embers);
            // Below the first threshold nothing spawns and 0 is returned.
            if (tier <= 0) return 0;
            ElyLoot.Absolution(pos, level, embers);
            if (!ElyRule.Quiet)
            {
                HudEly.Callout(pos + Vector3.up * 2.6f, tier == 3 ? "absolution3" : tier == 2 ? "absolution2" : "absolution1");
                HudEly.Banner("absolution");
                Fx.Glow(pos + Vector3.up * 0.6f, Art.Hex("fff4d6"),
                    18, 0.7f, 2.4f, 0.12f, 0.9f);
            }
            return tier;
        }

        void ElyBuildShade()
        {
            // Does nothing if a marker already exists or there is no shade.
            if (elyShadeGo || elyShade <= 0) return;
            GameObject go = new GameObject("EmberShade");
            if (WorldGen.DynRoot) go.transform.SetParent(WorldGen.DynRoot, false);
            go.transform.position = elyShadePos;
            go.transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            Material body = Art.Mat("white", Art.Hex("2a2232"), new Color(0.9f, 0.32f, 0.06f), 0.05f);
            Material glow = Art.Mat("white", Art.Hex("ffd27a"), new Color(1.6f, 1.05f, 0.35f), 0.05f);
            Transform r = go.transform;
            HumanoidRig.Part(r, new Vector3(0f, 0.20f, 0.18f), new Vector3(0.34f, 0.18f, 0.50f), body, true);
            HumanoidRig.Part(r, new Vector3(0f, 0.12f, -0.22f), new Vector3(0.36f, 0.24f, 0.30f), body, true);
            HumanoidRig.Part(r, new Vector3(0f, 0.72f, -0.08f), new Vector3(0.46f, 0.62f, 0.30f), body, true)
                .transform.localRotation = Quaternion.Euler(18f, 0f, 0f);
            HumanoidRig.Part(r, new Vector3(0f, 1.12f, 0.06f), new Vector3(0.30f, 0.30f, 0.30f), body, true);
            HumanoidRig.Part(r, new Vector3(0f, 0.78f, 0.10f), new Vector3(0.12f, 0.12f, 0.06f), glow, false);
            elyShadeGo = go;
        }

        void ElyDestroyShade()
        {
            if (elyShadeGo)
            {
                // Edit mode cannot use Destroy, so DestroyImmediate is used outside play.
                if (Application.isPlaying) Object.Destroy(elyShadeGo);
                else Object.DestroyImmediate(elyShadeGo);
            }
            elyShadeGo = null;
        }

        void ElyStats()
        {
            ElyWorks.Stats(this);
        }

        void ElyOnPerfectDodge(Unit source)
        {
            ElyRule.Answer(this, source);
            ElyMythics.OnPerfectDodge(this, source);
        }

        bool ElyPreDamage(ref Hit h)
        {
            if (!ElyRule.On) return true;
            // While hero state 1 or 2 is unexpired, every hit is cancelled except from the enemy
            // whose netId matches elyHeroBy, and non-enemy sources are cancelled too.
            if (elyHeroState == 1 || elyHeroState == 2)
            {
                if (Time.time < elyHeroUntil)
                {
                    Enemy src = h.source as Enemy;
                    if (!src || src.netId != elyHeroBy) return false;
                }
            }
            Enemy foe = h.source as Enemy;
            // A root from an Ely enemy lands only when the disable cooldown is free, which starts
            // the cooldown. During the cooldown the root is removed.
            if (h.root > 0f && foe && foe.IsEly && !ElyTakeDisable())
            {
                h.root = 0f;
                if (!ElyRule.Quiet) Hud.Float(Pos + Vector3.up * 2.4f, "RESIST", Art.Hex("a8b0c8"), 0.6f);
            }
            return true;
        }

        public new Coroutine StartCoroutine(IEnumerator routine)
        {
            // This hides the base method with new, so ghost coroutines are wrapped by Ghosts.Wrap
            // only when the call goes through a Player-typed reference.
            return base.StartCoroutine(ghost ? Ghosts.Wrap(this, routine) : routine);
        }
    }
}
