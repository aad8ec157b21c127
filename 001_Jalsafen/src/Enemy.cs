using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
public partial class Enemy : Unit {
    // ambers: the same few meshes keep showing up, so there is no point making one per animal.
    static Mesh resinSpitMesh;
    /// <summary>
    /// Static, so one material serves every amber enemy; a change made through it shows on all of
    /// them at once.
    /// </summary>
    static Material resinSpitMat;

    // 0 cold, 1 boiling. hit it when it is hot and the pings stop and it drops its guard
    float heat, meltT;
    // the new ones get their own clocks so they ride on top of the old set
    float guardCd, hornetT, mergeT, formT, swarmExposedT;
    bool absorbed, splitDrone, royalSwarm, merging, assembling, sealHint;
    Vector3 territory;
    int formation; // 0 free, 1 heart, 2 engines, 3 whisker, 4 sentry
    Enemy protectee, queen;
    Enemy golemSite; // the golem's crate, if it made one
    HexTerritoryFx territoryFx;
    BuildRingFx buildRing;
    float buildProgress, buildIdleT;
    // the colossus: its weak points and how many of those it has already lost
    float[] partHp;
    int partsBroken;
    bool swarmRaised; float guardUpT;

    // Which body the Depths created. 0 means an ordinary map exit. This stays live
    // across runs so an old dead body cannot leak into the next entry.
    public int depthsGeneration25;
    public bool DepthsWarden25; // Primary Depths answer.
    public bool depthsLegacy25; // Followers of an awakened body.
    // the road builds rebuilt so each one keeps the rings, the web and the markings it was
    // always meant to wear instead of going in plain. The field parts follow.

    // Blades and Shields. Broan weakens the body first; then the world decides when a hit gets
    // in. Ashil's row and vanguard are authored, not guessed from the creature.
    ElyBladesRig blRig;
    float blCdA, blCdB, blCdC, blCdD;
    float blTickT, blEcoT;
    float blTendAt, blPlantAt;
    float blRaiseUntil, blDizzyUntil;
    float blReloadT, blReloadLeft;
    float blNextShotAt;
    float blNumber;
    float blRecoilUntil;
    int blReload, blRows, blSharp, blTrackN;
    bool blWashCleared, blPealing;
    bool blHasHilt;
    Vector3 blHilt;
    Enemy[] blHands, blTrack;
    public Enemy blKeeper; // the Keeper a hand boosts; null stops the booster

    // Born of Light, the first of the three Born kinds and the one that wins alone. The
    // patterns it draws are the corner nobody is using: it makes nothing of its own, it puts
    // something of its own on a mob that would be there anyway.
    ElyBornRig bnRig;
    float bnCdA, bnCdB, bnFightUntil, bnPulseUntil;
    float bnGoEnd, bnDawnEnd, bnMakerScanT, bnOrbitA;
    int bnSerial, bnDawnPhase;
    int bnRank, bnAct; // 0 the Maker calls, 1 the Sun pulses, 2 the walk; rank is who pulses before it walks
    bool bnCling, bnInLight, bnGoing, bnGoChest, bnNoon, bnNoonFull, bnCapDone, bnWalking, bnDiving, bnGoalOn;
    bool bnMakerLost, bnWash;
    Vector3 bnBirth, bnGoal, bnGoalC;
    Enemy bnMaker;
    /// <summary>
    /// Static, so all enemies draw serials from this one counter, not from a count of their own.
    /// </summary>
    static int bnSerialNext;

    // The Brinktuner is not four little machines. The remote stays centre; the four workers
    // are fixed around it and their scheduler owns cooldowns, reservations and fizzle rules.
    ElyBrinkRig bkRig;
    float bkCdA, bkCdB, bkCdC, bkCdD, bkSpinCd;
    float bkTickT, bkHushT, bkEcoT;
    float bkChordAt, bkTempoAt, bkRequiemAt, bkWelcomeAt;
    float bkSilenceUntil, bkBellowsT0, bkToppleUntil, bkTauntUntil, bkReloadUntil, bkSpinUntil;
    float bkDanceAng;
    int bkBellowsN, bkShowFx;
    bool bkWashCleared, bkSpunUp, bkShowSeen;
    Vector3 bkHeading;

    // Dooraki alone is the roomiest ambush: the weighted door opens, tests its occupants and
    // silently closes. The brood and valve are authored roles, not a generic swarm.
    ElyDoorRig drRig;
    float drCdA, drCdB, drTickT, drHopNext, drSeepNext, drShutUntil;
    float drPullUntil, drStunVulnUntil, drSwallowHoldUntil, drFreezeOff, drHaloOff, drQaFreezeUntil;
    int drFrontN, drStacks, drDives, drWakeHits, drSeepN;
    bool drAwake, drSwallowing, drSwallowLocal, drFrozen, drHalved, drWoke;
    bool drHopping, drRising, drDiving, drFallen;
    bool drWashCleared, drWasNight, drPlacedLit;
    Enemy[] drSeeps;
    public Enemy drMaker;

    // The kind added briefly to one enemy's group queries. It is never a spawnable or shared
    // kind: ordinary Primed=Mushroom and Mushroom=Skull remain unchanged everywhere else.
    public const EnemyKind ElyEcoAnyKind = (EnemyKind)(-1);
    float elyEcoT, elyEcoClaimUntil;
    byte elyEcoAct; // 0 down-cycle, 1 walk, 2 ram/while-ramming eat, 3 fightback/drop, 4 owned by a run
    Enemy elyEcoVictim;
    Vector3 elyEcoFrom, elyEcoTo;
    float elyEcoActT, elyEcoActDur, elyEcoSeen, elyEcoActMul, elyEcoActKnock;
    bool elyEcoAte;
    EnemyKind elyEcoAteKind;
    ElyEcoQuery elyEcoQ0, elyEcoQ1;
    bool elyEcoQFlip;
    ElyEcoLedger elyEcoBuffs;
    /// <summary>
    /// Static and shared by every enemy, so any one enemy's use of it moves the sequence for all
    /// the others.
    /// </summary>
    static int elyEcoSeq;
    // Debug-hidden diagnosis for "anything to eat" footage. These are never saved and the gallery can zero them.
    static int ecoTicks, ecoStrikes, ecoMeals, ecoEaten, ecoTaken, ecoCancelled, ecoRefused, ecoGo;

    // How the Lattice meter behaves depending on where the creature is fighting. A wild Lattice standing
    // in the open yields; which beam lands anything at all is still decided by Game.LatticeWardBeamPick
    // (always deterministic — its two named ways through both exist in the wild, only their odds differ).
    // Ledger R3: beam factories anchor while tessellated; Reactive Weft, Sling,
    // Golem-as-Wall, Lattice Prism and Anchor array are governed fringe rows.
    ElyLatticeRig latRig;
    float latCdA, latCdB, latCdC, latCdD;
    float latTickT, latEcoT, latEcoGoAt;
    int latStanceIn, latAtk;
    bool latWashCleared, latSplitUsed;
    float latSplitUntil;
    int latShape; // 0 solo, 1 Wall, 2 Skewer, 3 Cage
    float latRefoldUntil;
    // One45 keeps the ward as the wrapping half of one action. The old beam cell's clock is the
    // shared cast cadence; `latBeamUntil` is only the short Skewer line that follows it.
    float latWardYaw, latWardTarget, latPhaseUntil, latAttackerAt, latCharge, latBeamUntil;
    bool latWardInit, latTessNear, latShapeFired;
    bool latAim;
    Vector3 latAimDir, latBeamDir;
    Unit latAttacker;
    Enemy latAlly; float latAllyScanT;
    // Page seven: the Lattice's own rule. It keeps orbiting while it is BROKEN, which is the thing
    // nobody else does, and that is what decides whether it may. `latOrbit` is the resin follower's
    // rule under its other name (copy the maker's beat and path).
    bool latCrowned, latOrbit, latAllyWardBit;
    float latOrbitRoll;
    Vector3[] latOrbitPts;
    // What a hurt Lattice goes looking for: one that is beating its target right now. The first
    // design keyed this off "the target is not staring", which is a cardboard win nobody will ever see.
    float latExposedUntil;
    float latRestackUntil;
    bool latHeadAway;
    Vector3 latTossAt;

    // Lotusclad works at the water's edge. It opens only with a target below; otherwise Investiture
    // Barn plates make it back off the waterline to shoot. The trick is in the body's contrast.
    ElyLotusRig ltRig;
    float ltCdA, ltCdB, ltTickT, ltHushT;
    float ltCoreUntil, ltPlateNext, ltAlarmUntil, ltFragileUntil, ltPopCd;
    float ltFleeT, ltFleeStuck, ltCycleT, ltZigT, ltPondR;
    bool ltBuried, ltUnder, ltFleeing, ltShrieking, ltHeroInPond, ltShowSeen, ltTellDone;
    bool ltWashCleared, ltInit, ltPlatePending, ltBuryDue, ltWasDawn;
    int ltPlates, ltStanceIn, ltShowFx, ltCycle;
    Vector3 ltPondC, ltFleeLast;
    Enemy ltPerchOn;

    // Meadow Prelate: singing ward while the finches run. The protected zone is exactly the audible zone.
    ElyMeadowRig mdRig;
    float mdCdA, mdCdB, mdCdC, mdCdD;
    float mdTickT, mdEcoT, mdAuraAt, mdAlarmAt, mdCrouchUntil, mdSilenceUntil, mdRingUntil;
    float mdWarnUntil, mdHymnUntil, mdDirgeUntil, mdClapT0, mdBedT, mdStillT, mdTendT, mdDozeT;
    int mdTendPh, mdClapN, mdPlates, mdStanceIn;
    bool mdAir, mdProvoked, mdWarned, mdCalled, mdFinchesDue;
    bool mdBedSet, mdWashCleared;
    Vector3 mdBed, mdTendGoal;
    Enemy[] mdFinches;

    // Hare is not authored in the Depths. A Hare Child that the Rare chance elected seeds the call
    // the next Prelate rolls for; the roll stays the random element. static-and-reset so the tests
    // cannot inherit a call one test planted for the next (elyAuthor note 5.10).
    static Vector3 hareCallPos;
    static float plateNext;

    // Statue / Penitent / Halfling / Pretender. Its beats are in real seconds because their
    // proofs are invited actions, not taps that never land. Turn Back reserves daylight up
    // front; it does not save the recovery window; the recovery waits safely instead.
    ElyRareRig erRig;
    float erCdA, erCdB, erCdC, erCdD, erTickT;
    float erOmenT, erRemoteT, erRimMsgT;
    int erKitBeat, erStanceIn;
    bool erFaceSet, erFaceNight, erDeadSeen;
    bool erHalf, erHalfDue, erFought, erBowed, erLaid;
    bool erDayTurn, erDayChosen, erShamed, erVanished;
    bool erAir, erLying, erContract;
    float erBowUntil, erShamedUntil;
    float erDayLockAt;
    float erCourtNext, erCourtSpawnAt;
    Vector3 erSite;
    int erPlates, erPlatesPending;
    float erPlateNext, erCoreUntil;
    bool erKitDirty;
    float erInvertUntil, erLocalIn;
    // Hide Lord arrivals: audience-only cloak state, cheap body shadow, remembered quarry.
    float erHideUntil, erHideDot;
    bool erHiding;
    Transform erHiddenVis;
    RemotePlayer[] erHidRemote;
    Transform[] erHidVis;

    // Spider Queen Chrysalis: three doors, a shut calf, Princess respawns, Webquake, and trolley split.
    int erShut, erAddNext;
    float erGroundUntil, erReleaseAt;
    float[] erDoorUntil, erDoorT0;
    int[] erDoorHits;
    Enemy[] erAdds, erPuffs;

    // Keep the ordinary simulation for the shared arena. The per-frame CreatureRig refreshes body animation only.
    public bool elyNoBody;
    // Route roamer: pitched means patrol; battle preserves Unit state and separation.
    ElyRoamerRig rmRig;
    ElyRoamerRoute rmRoute;
    bool rmRouteSet, rmWashCleared;
    bool rmCountAny, rmDark, rmDarkIn, rmPaused, rmCountingLocal;
    float rmCap, rmWalkNow;
    float rmTickT, rmRayT, rmLosT, rmLookT, rmPullT, rmBlockT, rmStallT, rmFreeT;
    float rmSideT, rmSide, rmSideOff;
    float rmCdA, rmCdB, rmCdC, rmCdD;
    float rmFlashUntil, rmConeIn, rmConeYaw;
    float rmGraceT;// the seen moment walks before the day ends a mob that is still to be counted
    int rmClockDir; // one timeline per wait-card index, so a card that swaps the arrows mid-night steers nobody the wrong way (F4)
    int rmStanceIn;

    // The spict would not move: no dart, no push, no pull, nothing to count. The answer is inverted
    // (F4): a mob that cannot move must never give its holder a 19-floor group with nobody walking.
    Vector3 rmGoal;
    float[] rmRays; // rings per direction; headswing reads 6 but caps 3, clocktower reads space and takes 6
    // Why the body ahead refused, captured where the lane is turned down: what it was and how wide it is.
    // The yield waits for it against its own poker face instead of the point straight at the spict (F23), because that
    // point can stop being blocked the moment the spict begins to yield, leaving the stop latched.
    Vector3 rmBlkPos, rmAfter;
    float rmBlkR;
    float rmLaneTryT, rmYieldT;
    Enemy rmBlkMon;
    bool rmBlkHero;
    // The ward is drawn beyond the mob's own height. The minimum is astronomically above the
    // radius a huge wild spict (hp scale to 2.25) would otherwise inherit (F23).
    const float TallyWalk = 1.2f;
    /// <summary>
    /// RmOffBudget (3.7) and RmLaneWide (3.3) are also read by AmberDef as Waxmason's speed and
    /// Sealed Warden's height, so retuning either of them changes those stat sheets as well.
    /// </summary>
    const float RmSeen = 30f, RmOffBudget = 3.7f, RmLaneMax = 3f, RmLaneWide = 3.3f, RmWideAfter = 12f, RmStatueAfter = 3f;
    const int RmCountBuffKey = 170;
    static TallBloomShell rmBloom;
    static Transform rmBloomDay;

    // The shallows kind: its glide, dive, ferry and twin clocks.
    ElyShallowsRig shRig;
    float shCdA, shCdB, shCdC, shCdD, shCdE;
    float shTickT, shEcoT, shGlideT, shGoAt;
    float shTripUntil, shSurfaceUntil, shGagUntil, shFerryUntil, shFailUntil, shDiveUntil, shBreathUntil;
    float shTwinNext, shDiveDeadline, shFerryHp0, shTerrainT;
    int shScutes, shGagN, shStanceIn, shDive;
    bool shTripNight, shLonely, shVaulted, shWashCleared, shPaired, shWet, shOnFord, shOnShallows, shKoiHome, shDiveLeader, shWaterOk;
    float shAnswerUntil;
    Vector3 shGlideDir, shDiveAt, shWaterAt;
    Enemy shPartner;
    Unit shFerryBy;

    public bool elyNight, elyUnturned, elyDawnstruck, elyDormant;
    ElyBlockoutRig elyBlockout;
    int elyStanceIn;
    static string[] elyOverlayKeys;

    // Mad and Sane body observers are audience-only objects in saved/shared maps; networks ignore them.
    float goblinClock, goblinPrintT, goblinSparkT, goblinCoinT;
    bool goblinAnnounced;
    MobHumanoidBodyRig goblinBody;
    Vector3 goblinStruckDir;
    public const float GoblinChase = 24f;// how long it runs once it has seen you
    const float GoblinLinger = 240f;// lit, broke, nothing to find (F6)

    // The underground miner's active cavity/wire/presence ticks. Follower and crew identity is managed
    // separately, but active motes and public toll are hidden behind the active/Unity policy booleans.
    bool lodeStampedeLead;
    Unit lodeRamThreat;
    bool lodeWireAuroraAction, lodeWireCrucibleOpen, lodeWireWrapped;
    int lodeRareCycle;
    bool lodeMirror;
    Enemy lodeMirrorOwner;
    float lodeReverseUntil;
    LodeRuntimeState lodeWireRuntime;
    bool lodeHasWireRuntime, lodeResumeForge;
    bool lodeHostResolved, lodeMirrorResolved, lodeChosenResolved, lodeForgeResolved;
    float lodeRuntimeUntil, lodeForgeEnds, lodeRuntimeResolveAt;
    Vector3 lodeForgeAnvil;
    int lodeWireAttachment;

    // Each entry's structure body. The host passes its kind, state and visual through one adapter;
    // the crew passes its open shortcut permit and colour tint. Chrysalis-only data never applies here.
    public int LodeExtraWeight; public bool LodeMoored, LodeNoMotes, LodeSuppressMotes;
    public bool LodeCourier; public Vector3 LodeCourierGoal;
    bool lodeReady, lodeAbsorbed, lodeCarry, lodeDormant, lodeSubmerged, lodeHidden, lodeBell, lodeSecond;
    int lodeMode, lodePlates, lodeStacks, lodeMeals, lodeTanks, lodeBank, lodeSwings;
    float lodeBorn, lodeCd, lodeCd2, lodeCd3, lodeUntil, lodeExpose, lodeAnchor;
    float lodeChosenUntil, lodeWeightlessUntil, lodeHasteUntil, lodeHighwayUntil, lodeHatchAt, lodeShield;
    Enemy lodeHost, lodeShroud, lodeChosenBy, lodeChosenTarget, lodeForgeBy;
    // Stonelock's fixed six-body, its player ledger and completed sheltered race.
    Enemy[] lodeCrew;
    ulong lodeCurtainsInside;
    Player lodeHeroHost;
    Vector3 lodeAt, lodeDir;
    // Stonelock weapon shells, Wiremoth plume, and both Copy colours grow from one retained rig.
    LodeRig lodeRig;
    // Last observed Copy colour. The rig owns transition state; enemy teardown is deferred to Main's sweep.
    bool lodeRulePink;
    bool lodeChosenReplica;
    float lodeChosenLease;
    bool lodeBornSpawn;
    float lodeStateAt, lodeShoalAt;
    static bool lodeArcBusy;

    // What Stonelock's Penance stands on, read by the cinders. Upgrades raise it; death clears it.
    public int lodeBurden;
    public bool lodeAscended;
    public bool lodeborn; // carries its dead miner's sign

    // Breathline keeps the miner's air footprint separate from one-frame visuals, including coils in
    // Vent. Normal Stonelock is not using this kind's attack or stance cadence.
    int lodeStanceIn;

    // Page nine takes the knockback the same way it takes the damage, clamped to what the Staff paid
    // that hit (elyAuthor note). Field for field the eleven-argument knock with a zero impulse, using
    // only the args the Staff has on its lance: kind, direction, speed, override time, and which odds.
    Hit lodeKnockHit;

    // The Mirror's bolt, built once to the prefab's own size so the half-frame answer is visible, not
    // a nudge (elyAuthor note, second).
    static Mesh mirrorBoltMesh;


    float poseT;          // time left showing the wind-up pose
    float exposedT;       // time left showing the tell to quick eyes (Page IX covers it)
    float chordT;         // a cooldown of its own, separate from "it is winding something up"
    float grieveT;         // alive to anyone who looks. one per fight (see Grieving below)
    float magFly;      // how long it has been too scattered to do anything
    bool busy, stepping;
    bool shellWinding; // diving into its shell: the hurt pause between a blow and its counter
    bool wallCasting;  // bounding in from the pond for its siege: the hurt pause between diving and erupting (F26)
    bool escaped, rebound;
    Vector3 stepTo;
	    // Where the friendly Wailer folded came from, so the rebound goes back to it.
    Vector3 grieveAt; int grieveLevel;
    int stolen;
    bool fleeing; float fleeT, reflectMsgT;

    // visual-only cues that do not need a puppet to tell them apart
    float fxT;                     // breath between illusions, emberwing's heat shimmer
    Enemy twin; bool twinDark;
    TetherFx tether;               // the pair of them, until one burns out
    static int twinCounter;        // 0,1,0,1,... so two Mimics on the floor read as a split pair

    // every path and every body contact asks here (see NavSize)
    NavSize navSize;
    float losT, unreachT, homeLosT, portalT; static int staggerSeq; bool losStaggered, homeLos, portalOk;
    Vector3 portalAt;
    float giveUpT, tokenWaitUntil; Vector3 navGoalPt; Vector3 goalPrev; float flipT; float navWishDist; bool goalHas;
    // Honest reading: which of the three steerings produced it. branch 1 is navmesh only, 2 a
    // mixed zone, 3 a carved and straightened polyline. steering mode 0 head, 1 a mixed target,
    // 2 the polyline's corner. The carry's target is a straightened corner.
    internal byte navBranch, navSteerMode;
    // Wall-Walker, which stopped nobody. RingWriter stalls against a volume and cannot see what
    // is around the corner; the climb hovers on the spot until the spell runs out (diagnosis 3.5).
    bool walling; int wallFrame; float wallSince; float wallGoalD; Vector3 wallHead;
    bool onPost;            // blocked at a hero post; now working the ring directions (F11.1)
    // A post reached for one frame is an elevator: it climbed a catwalk or crate to stand on, then
    // the mob followed whatever walked past it up there (F17.5). While temporary, only the hero's
    // ticking retention keeps it; once the hero leaves, it rejoins SEEK and searches for a real plinth.
    bool postTemporary; float unjamT;                  // unstick timer (F8)
    // nav watchdog: real displacement over an interval (see NavStep)
    float navStall, navWatchT; int navPdSrc; Vector3 steerPrev; bool steerHas;
    // an east/west corridor the returning group walked in single file (the zoo, F17)
    Vector2[] crumbs; int crumbN, crumbProbe; Vector3 crumbFrom;
    const int CrumbCap = 48;
    // the retreat's progress gate: a detour that goes down is accepted, only something that
    // never gets nearer gives up. Captured when the retreat begins; every detour restarts it.
    float retBest, retNoProg;
    // Non-wizard, non-ninja posts keep the old work bell; wizards invest spellfire's fixed post counter.
    internal int ringKind; internal float ringAngle, ringR;
    internal bool hasPost; internal Vector3 postPos;
    float postLosT; Vector3 postHero;       // refreshed only while the hero is still (F11.1): the ring's
    float fireLosT; bool fireLos; Vector3 fireHero;    // contract pays for it only when there is a ring to look around
    float navWaitT;                         // time spent paused because the hunt stopped for this mob (F11.1)
    Vector3 postBlock;
    float seekT; bool seekLos; Vector3 seekAt;    // the little scan: go to it near where it was last seen
    Vector3 seekCorner, seekGoal;       // where the doubted mob thinks the hero is (F11.2)
    float seekRouteAt; int seekCaller; bool seekRoute; static int nextSeekCaller;     // who it is trying the road for, and when (F11.2)

    float burrowExtra; // mud and hedge dim it (F18.3): extra sight shed while it has cover


    // separation acceleration (F18.1). BuildGroups rebuilds a 16x16 grid around the camera
    // every second, and a pack march re-slots against that many neighbours every frame. The
    // grid keeps the query O(nearby enemies); the snapshot adds a third/fourth-power radius
    // bucket, so it also costs about the number of radius settings rather than one mob.
    const float SepCell = 3f; static int sepG; static float sepOrigin;
    // 124 checks before the 30 m mob, 17 before the 45 m one. The wild mob is omitted when 89 checks cannot make it nearer.
    static float sepMaxR; internal bool partyXpPaid32;

    // The Week Rift's marked reach. "opening" from open to first strike, Designer Rift's timed/
    // falsified ordeal, or a Debug/Other fixture that bypasses the source guards. The summon picks
    // its own spellfire/archery trial from the radius; the old mimic escorts are gone (F31.2).
    float riftOpenT, riftMsgT; int riftAct, riftStep, riftChain; // 0 watching, 1 approaching, 2 casting, 3 waiting, 4 click posture, 5 effect chain
    Vector3 riftHeading; bool riftHeadingSet; // the click posture's slow turn toward the hero

    // What the pet does when the hero clicks it (see UI.PetInteract).
    public SoulMode soulMode; public int soulTier;
    static bool spawningSoul;

    // Guard Skeleton and Dark Iron Guard become Tarya's Soulreaper while the Skullforge Blade is
    // carried. They are marked "soul" and answer the click with SoulKit.RollAndCast: a stationary
    // traveler guarding the hero, sparing and cleansing whatever comes near. Spawned but left uninit
    // (kind -1), removed the moment the blade goes back into the bag.
    float soulLife, soulLifeMax;
    float soulSearchT, soulStrikeDur, soulRunSpeed, soulTrailT;
    bool soulLeaving;
    Unit soulFoe;
    Vector3 soulDir, soulSlot;
    SoulreaperKit soulKit;

    // How long a windup takes
    public const float VesselBlowTime = 0.35f;
    // Lead time on the forwards half of the vessel swing, before its base blow.
    public const float VesselLungeTime = 0.2f;
    public EnemyKind kind;
    public EnemyDef def;
    public RareId rareId;
    public Pack pack;
    public Vector3 home;
    public bool corrupted, vampire;
    public int xpValue;

    // tuned at spawn
    public float dmg, speed, attackRange;

    /// <summary>
    /// A new enemy starts in S.Idle until its own logic moves it into another state.
    /// </summary>
    S st = S.Idle;
    float t;         // state clock
    float atkCd;     // time until it may attack again
    float wanderT;   // time until next wander decision
    float repathT;   // time until next repath
    float specialT;  // time until next special use
    float blinkCd;   // phantom
    bool searching;  // knight: lost you, still hunting
    float searchT;   // how long to keep hunting (seconds)
    float lastFightT;  // game time of the last real attack (F34: the page's, not the knight's own,
                       // beside it. The old test was the knight's own searching, so a room full of
                       // page seconds pry events extended the hunt indefinitely and skipping
                       // honouring its death at all.)
    Vector3 lastSeen; Vector3 vel; Vector3 wanderTarget;

    // telegraphs
    Vector3 lockDir, strafe;  // fixed at windup start
    Telegraph tg;
    bool creatureRecoverFromWindup;

    CosmeticEmissionClock ambientFxA, ambientFxB;

    // Humanoids keep the weapon-hand interface; the creature puppets share typed world attachments.
    HumanoidRig hr;
    WolfRig wr;
    SlimeRig sr;
    WispRig wsp;
    SpiderRig spr;
    SerpentRig ser;
    MobMotionPresentation mobMotion;
    MobWeaponFit mobWeaponFit;

    // Sun-born Thicket visuals drawn only for predators killed by the player. World/consume kills never
    // pass through the player-killing death branch, so verdants do not fabricate this state.
    bool burrowed;
    float burrowT;
    float surfaceShotT;
    float trailT;
    Vector3 eruptAt;
// Charcoal Sentinel: hit it from behind. Blockmason: messages with its lift-bands windup.
    float blockMsgT;
    bool lungeHit;
    float ventT;
    // Thorn Warden crouches down, snaps open, then takes its hit. The window is where pressure wins.
    float stanceT, openT, counterCd;
    bool enraged;
    // Nulfwarg's rebirth flicks on; Nulfcourt's parted sea clears when that pack dies.
    public bool risen;
    Enemy wardStone;
    // A knocked-in miner leaves one actual corpse for his host, chosen by the best eligible death road.
    bool lodeCorpseConsumed;
    int lungesLeft, shotCount;       // Forestwolf's pair of lunges, King Rataki's three-shot salvo
    float howlT, sleepCheck, lodT;
    bool asleep;
    int splitStage;            // Flemakin splits at 50%, then burns out at 25%, then erupts
    int howlStage;             // Skinstalker's one call, taken at half health. Fencin's own beam
    Transform beam;            // non-reflectable ray, telegraphed lane then live lane
    public Action<Enemy> onDeath;
    float swiftGhostT;         // Spellfire Billow Guard / Archery Keen Step while close to the Wolf.
    float eliteStepT;        // Riftblade Guard and Year's Guard have their own steadier pace.
    float rareStepT;         // Icarus Chase / Archer Kite, which take the sturdier rare pace.
    Transform[] orbs;          // parasite latches orbit the mob
    float orbHitT;
    public int netId;          // host assigned identity; 0 while undecided
    public bool puppet;        // a remote mirror, driven by snapshots instead of its own AI
    public bool activitySharedIdentity; // active-area enemies with netId 0 are missing shared identity.

    // New wire flags consume the legacy compaction byte after the complete objective/story byte,
    // the sixth-floor family byte, and the discoverable-kind byte. Reward and endgame flags follow
    // until the tag reaches its 256-value form limit. Older peers ignore an unknown latest byte.

    // The original source/life-balance metadata is central now, so early forms finally report their
    // map and version rather than inheriting a later canonical copy.
    public const int EarlyNaturalWireFlag = 1 << 20;
    // Every current natural spawn has the marker even at a library default; short/old payloads do not.
    public const int InitialNaturalWireFlag = 1 << 21;
    // Initial rows whose authored reward distribution has been replaced.
    public const int InitialRewardWireFlag = 1 << 22;
    int earlyNaturalVersion;
    int rewardBalanceVersion;
    MapId rewardSourceMap;
    bool rewardSourceDepths;
    float earlyNaturalLifeBase, earlyNaturalDamageBase;
    static int netPrefix;      // short per-run tag, so two clients never collide
    static int netCounter;
    Vector3 netPos, netVel;
    float netYaw;
    float codeT;
    int snapCount;
    Vector3 puppetPrev;
    float animSpeedS;
    bool snapsStamped;
    Vector3 shownVel;
    static bool spawningPuppet;
    public bool netSentBusy;
    Dictionary<string, float> threat;
    float threatAt;


    // The presentation origin may trail its authoritative state on a render-owned child. That child
    // never feeds AI, combat queries, death attribution, or networking.
    Vector3 viewLag, viewLagLocal;
    PixelSnap viewSnap;
    Transform viewSnapOf;
    public string gaveBy;      // who put it in the world right now (empty = one of ours)
    public int echoGold;       // the echo's own cut of it, so neither the scene NOR THE PURSUING PLAYER

    // cross-tick state for the goal-driven path (see Unit.GoalTarget/NavStep)
    public static Enemy Updating; // the one Update is in right now (20.4)
    float hopCd;                  // witch room: time until its next blink
    float emergeT;                 // waits out a fading illusion, then its own VanishFx, then appears (F5 non-goal)
    /// <summary>
    /// AmberDef also reads this as the Resin Assembler's radius (0.55), so a new emerge duration
    /// resizes that body as well.
    /// </summary>
    const float EmergeDur = 0.55f;
    float blockT, detourT;
    float stuckT;                 // sole-occupied path block wedge clock (F8)
    Vector3 detour;               // current transient side-stepping destination

    static int sepCount;          // per-frame readback; validation zeroes it

    CreatureRig crig;             // each creature's own animated rig, moved in code-rate near/far passes
    Transform mound;

    static int chasingCount;      // how many are tracking you this frame

    bool tellShown;
    bool selfDestruct;

    public bool illusion;   // whether this is one of the hero's own images
    float illusionLife;     // setter doing its own spark would half their number
    public bool splitChild;


    bool rolling;           // dark-star guardian mid-ball
    float empowerT;         // crushed core
    float wardT;           // sealed tomb: the tomb stops by the scatter layer, not the body's final-rush construct, when this ends
    Transform totemGem;


    float circleT, bullRushT;
    Transform flairA, flairB;
    UnityEngine.Light flairLight;

    float flairT;          // one seen kind's body flicker gap
    float crackleT;        // stealth kind's slot: crackling/corrosion spark cadence
    static Mesh affixOrbMesh;  // kind==12 orbiting affix pips, one shared mesh like the grief skulls
    // the Mirror reward beacon scans one authored EnemyDef objective/ring; deaths never add another family
    static Mesh enemyOrbMesh;  // the beacon's orbs, tracing the floor's own rings (F55.2)
    static Mesh webMesh;       // the hare camp's silken strands (bug34)

    // --- weakpoints ---
    float poise, staggerT;
    bool executed;          // a backstab does not count twice
    Vector3 lastHitDir;     // direction of the blow that killed it, so the body stumbles away

    float hitShakeT, voiceT;
    Vector3 hitShakeDir;    // the shake and its voice both need to know which way its back is
    Vector3 corpseVel;      // where it is flying from and whether it is back on the floor
    Vector3 spinAxis;       // sideways of that blow: what makes it turn instead of flip
    // the kill's own numbers, kept so a late seal can ride the corpse (see AbsorbCorpses).
    float lastHitKnock, overkill, corpseVy;  // overkill: how far past zero a killing blow went (F38)
    float corpseT, spin, spinSpeed;
    float corpseY;          // the ground here when it dies, so it can never sink into a slope
    bool lastHitCrit;
    bool launched;          // flung up and off: lands, decides, and makes one noise on contact
    bool settlingCorpse;  // on the floor, the collider goes away while the angle does (F14.9)
    float settlingFloor;

    bool melt;              // the boss's own finish
    float squashT, squashAmt;  // impact squash on top of the rig's base scale (see Hit)
    Vector3 rigBaseScale; bool rigScaleSet;
    const float SquashDur = 0.22f;

    float strafeSwapT, stumbleT, rushT;
    bool idleAct;

    float knockdownT;
    float impactCd;            // per-victim impact damage cadence so two firing zones on different radii can't both hit one frame
    float airY, airVy;         // current altitude and upward/downward velocity while popped (F4)
    int airHits;               // hits eaten after the child cap, for the dart-a-Kingston drought whisper
    bool airborne;             // popped and AIRBORNE, not grounded-and-kaput: gates gravity, landing and acquisition
    bool hopping;      // Wart's periodic walking arc: calm feet, no pop, no resting there (F6.4)
    float panicT, zeroGUntil;
    float timeLockUntil;       // the boss's answer to being cancelled: late, smooth, and already decided

    // Amberhold: every kind from the ninth text. Specific rows before unconditional fallbacks;
    // the broad rows cannot catch these kinds in any branch order.
    bool IsAmber { get { return kind >= EnemyKind.Waxmason && kind <= EnemyKind.RoyalHornet; } }
    /// <summary>
    /// Stat sheet for the amber kinds. Each call returns a freshly built EnemyDef, so a caller may
    /// edit its copy without touching the next one. Any other kind gets false and a default def,
    /// which lets the caller fall through to its own table.
    /// </summary>
    public static bool AmberDef(EnemyKind k, out EnemyDef d) {
        // Every case must set d and return; the compiler refuses an out parameter left unassigned
        // on any path.
        switch (k) {
        // Waxmason's speed is RmOffBudget (3.7), a shared constant, so the speed written here is
        // not the only place that sets it.
        case EnemyKind.Waxmason: d = new EnemyDef{ name="Waxmason", arch=Archetype.Slam, hp=2050, dmg=118, speed=RmOffBudget, range=3.4f, xp=300, radius=1.0f, height=2.4f, aggro=13 }; return true;
        // The Hive Drone is the small, fast amber kind: 60 hp, radius 0.4, speed 9. The heavy
        // kinds sit between 2050 and 3600 hp.
        case EnemyKind.HiveDrone: d = new EnemyDef{ name="Hive Drone", arch=Archetype.Hop, hp=60, dmg=46, speed=9, range=1.8f, xp=26, radius=0.4f, height=1.3f, aggro=15, element=Element.Poison }; return true;
        case EnemyKind.SwarmColossus: d = new EnemyDef{ name="Swarm Colossus", arch=Archetype.Slam, hp=3300, dmg=136, speed=4.4f, range=4.2f, xp=260, radius=1.5f, height=4.4f, aggro=15, element=Element.Poison }; return true;
        // The Resin Assembler's radius is EmergeDur (0.55), so it follows that timing constant
        // wherever it goes.
        case EnemyKind.ResinAssembler: d = new EnemyDef{ name="Resin Assembler", arch=Archetype.Support, hp=720, dmg=84, speed=5f, range=10f, xp=180, radius=EmergeDur, height=1.7f, aggro=15 }; return true;
        case EnemyKind.ResinGolem: d = new EnemyDef{ name="Resin Golem", arch=Archetype.Slam, hp=3600, dmg=150, speed=3.1f, range=3.8f, xp=340, radius=1.6f, height=4.2f, aggro=13 }; return true;
        case EnemyKind.Combguard: d = new EnemyDef{ name="Combguard", arch=Archetype.Lunge, hp=2300, dmg=110, speed=4.6f, range=3.6f, xp=290, radius=0.85f, height=2.6f, aggro=14 }; return true;
        case EnemyKind.PollenSower: d = new EnemyDef{ name="Pollen Sower", arch=Archetype.Ranged, hp=660, dmg=92, speed=4.8f, range=11f, xp=185, radius=0.6f, height=2.4f, aggro=16, element=Element.Poison }; return true;
        case EnemyKind.Bumblerider: d = new EnemyDef{ name="Bumblerider", arch=Archetype.Lunge, hp=1650, dmg=114, speed=7.6f, range=3.4f, xp=280, radius=1.1f, height=2.9f, aggro=17 }; return true;
        // The Sealed Warden's height is RmLaneWide (3.3). It gives the most xp of any row here
        // (420), against 380 for the Royal Hornet.
        case EnemyKind.SealedWarden: d = new EnemyDef{ name="Sealed Warden", arch=Archetype.Slam, hp=3000, dmg=134, speed=3.5f, range=4.2f, xp=420, radius=1.15f, height=RmLaneWide, aggro=13 }; return true;
        // Of all the rows, the Royal Hornet has the smallest aggro at 9; the others run from 13 to
        // 17.
        case EnemyKind.RoyalHornet: d = new EnemyDef{ name="Royal Hornet", arch=Archetype.Lunge, hp=2600, dmg=128, speed=8.2f, range=3.2f, xp=380, radius=1.0f, height=2.6f, aggro=9, element=Element.Poison }; return true;
        default: d = default; return false;
        }
    }
    /// <summary>
    /// Rare variants for Amberhold. Each names the base kind it rides on, and AmberVisual picks a
    /// rare body only when both the kind and the rareId match. Unknown ids return false with a
    /// default def.
    /// </summary>
    public static bool AmberRare(RareId r, out RareDef d) {
        switch (r) {
        // Regina must keep kind RoyalHornet: QueenRig is chosen only inside the RoyalHornet branch
        // of AmberVisual, so under any other kind she would show some other body.
        case RareId.Regina: d = new RareDef{ name="Regina Mellifera", kind=EnemyKind.RoyalHornet, map=MapId.Amberhold, hpMul=14f, dmgMul=1.85f, scale=1.6f, glow=new Color(1.8f,1.4f,0.5f), mythic=Power.HivequeenCrown }; return true;
        // Ambrosius must keep kind ResinGolem for the same reason. TitanBeetleRig is reached only
        // through the ResinGolem case.
        case RareId.Ambrosius: d = new RareDef{ name="Ambrosius, the Fossil Titan", kind=EnemyKind.ResinGolem, map=MapId.Amberhold, hpMul=15f, dmgMul=1.85f, scale=1.45f, glow=new Color(1.6f,0.8f,0.2f), mythic=Power.HeartOfAmber }; return true;
        default: d = default; return false;
        }
    }
    // Attach an amber enemy's bespoke animated rig, if it has one (rare Ambrosius takes the beetle,
    // every other golem the slab). Returns false to fall through to the ordinary species table.
    bool AmberVisual(float scale) {
        // Only kind and rareId choose the rig. Each branch multiplies the incoming scale by its
        // own factor; for example, a scale of 1.6 gives Waxmason 2.0, Pollen Sower 2.08, and Hive
        // Drone 1.68.
        switch (kind) {
        // A corrupted Waxmason swaps only its body colour; its trim colour and size factor stay
        // the same.
        case EnemyKind.Waxmason: crig = WaxmasonRig.Build(visual, corrupted ? Jalsafen.Art.Hex("8a5ab8") : Jalsafen.Art.Hex("3a4670"), Jalsafen.Art.Hex("f0d090"), scale * 1.25f); break;
        case EnemyKind.HiveDrone: crig = DroneRig.Build(visual, Jalsafen.Art.Hex("f2bc3a"), scale * 1.05f); break;
        case EnemyKind.SwarmColossus: crig = SwarmColossusRig.Build(visual, Jalsafen.Art.Hex("f2bc3a"), Jalsafen.Art.Hex("ff7a30"), scale * 1.15f); break;
        case EnemyKind.ResinAssembler: crig = AssemblerRig.Build(visual, Jalsafen.Art.Hex("e8a83a"), scale * 1.2f); break;
        case EnemyKind.ResinGolem:
            // The rare body takes the raw scale and no colours, so the only tint Ambrosius gets is
            // what TitanBeetleRig builds in.
            if (rareId == RareId.Ambrosius) crig = TitanBeetleRig.Build(visual, scale);
            else crig = ResinGolemRig.Build(visual, scale);
            break;
        case EnemyKind.Combguard: crig = CombguardRig.Build(visual, Jalsafen.Art.Hex("5a2a0a"), Jalsafen.Art.Hex("f2bc3a"), scale * 1.1f); break;
        case EnemyKind.PollenSower: crig = PollenSowerRig.Build(visual, Jalsafen.Art.Hex("cdb8ff"), scale * 1.3f); break;
        case EnemyKind.Bumblerider: crig = BumbleriderRig.Build(visual, Jalsafen.Art.Hex("f2bc3a"), Jalsafen.Art.Hex("f2c75e"), scale); break;
        case EnemyKind.SealedWarden: crig = WardenRig.Build(visual, scale); break;
        case EnemyKind.RoyalHornet:
            // Same pattern as the golem: Regina gets QueenRig at the raw scale, and ordinary
            // hornets get HornetRig with their two colours.
            if (rareId == RareId.Regina) crig = QueenRig.Build(visual, scale);
            else crig = HornetRig.Build(visual, Jalsafen.Art.Hex("e8a020"), Jalsafen.Art.Hex("f2c75e"), scale);
            break;
        // A kind with no amber rig leaves crig as it was and returns false, so the caller builds
        // the body from its ordinary species table.
        default: return false;
        }
        // True means crig now holds the rig that every amber case above assigned.
        return true;
    }
}
}
