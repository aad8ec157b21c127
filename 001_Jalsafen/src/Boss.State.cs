using UnityEngine;

namespace Jalsafen
{
    // The boss's own state: the fight it runs, the body it poses, the shared-room bookkeeping and
    // the Meridian and Halcyon fights. The parts beside this one read and write these fields.
    public partial class Boss : Unit
    {
        /// The boss of the current map, if one is standing.
        public static Boss I;

        // --- attack ids ---
        // 0..8 are the shared moves (2 Quake, 3 Charge); the twofold boss has its own moves in the
        // 20s, the amber boss in the 30s, the Meridian in the 40s and the Halcyon in the 50s.
        // Reactions sit 90 above the phase they enter, so id - 90 gives the phase.
        const int AtkQuake = 2, AtkCharge = 3;
        const int AtkTwinSlam = 20, AtkShatter = 21, AtkTwinPrisms = 22, AtkInversion = 23;
        const int AtkAmberSlam = 30, AtkAmberFreeze = 31, AtkHoneyFlood = 32, AtkAmberStorm = 33;
        const int AtkMeridianFirst = 40, AtkMeridianLast = 49;
        const int HalTwistId = 56, HalTurnId = 57, HalOtherId = 58;
        const int AtkPhase2 = 92, AtkPhase3 = 93, AtkPlateStagger = 94;

        /// The heaviest base blow of any move (the 60 of the quake and the well), the unit of
        /// rareDmgFloor.
        const float HeaviestBlow = 60f;
        /// A Meridian blow never lands above this on a hero.
        const float LodeHeroHitCap = 2000f;
        /// The Halcyon's arena: the dome's radius and the reach of its rings.
        const float HalArenaR = 16f;
        /// Seconds a fallen boss stays down before it stands again.
        const float RespawnSecs = 120f;

        // --- identity and fight ---
        S st = S.Dormant;
        Element element;
        Color accent = Color.white, coreColor = Color.white;
        Vector3 center;
        int baseLevel = 1;
        bool busy, twofold, meridian, halcyon;
        float nextAttack, summonT;
        int staggers;
        float rareDmgFloor;
        float hpHoldUntil, targetUntil;
        bool targetsDown;
        float respawnAt;
        bool replicaHit;

        // --- body and pose ---
        Transform body, head, core, coreRing, lift, orbitHalo, reflRoot, armL, armR;
        Material coreMat, reflGlass, reflGlassDark;
        Transform[] srcBones, dstBones;
        ShepherdRig shepherd;
        MeridianBodyRig meridianRig;
        float raise, slamPose, lean, bob, walk, walkPhase, strideRoll, stepAcc;
        long stepBeat, fxBeat;

        // --- aim ---
        Vector3 aim, aimFrom;
        bool aimSet;

        // --- shared room ---
        bool claimSent;
        Vector3 netPos;
        float netYaw, netWalk, netSendT;
        float awayT, leaveT, ownerGoneT;

        // --- the Meridian ---
        static Mesh looseStarMesh;
        Transform meridianLooseStar;
        bool meridianRising, meridianStarfed;
        // Set by the room (LodeSetStarfed) before the rise, which hands it to meridianStarfed.
        static bool meridianNextStarfed;
        int meridianAttackGeneration, meridianClampStart;
        float meridianLooseUntil, meridianStunUntil, meridianExposedUntil, meridianClaimTime;
        float meridianTossAt, meridianPullLock, meridianCourierAt, meridianHintAt;
        float meridianTithe, meridianPersonal;
        string meridianClaimantId;

        // --- the Halcyon: arena pieces (meshes and their materials are shared by every arena) ---
        static Mesh halDomeMesh, halRimMesh, halBaseMesh, halTintMesh, halPourMesh, halJudgeMesh,
            halFlameMesh, halBrazierMesh, halStakeMesh, halCrackMesh, halUnitRing;
        static Material halPourMat, halSanctumMat, halFlameDay, halFlameNight, halStakeRock, halStakeGem, halCrackMat;
        static Texture2D halJudgeTex;
        Transform halArena;
        GameObject halDomeShell, halDomeRim, halDomeBase, halJudgeRing, halTint;
        Material halShellMat, halRimMat, halBaseMat, halTintMat, halJudgeMat;
        System.Random halDomeDice;
        bool halDressed, halRisen, halDawnPosed;

        // --- the Halcyon: fight ---
        int halGen, halShutterHits;
        bool halInFight, halHeroInside, halInsideNight, halNightWake, halTurning, halTurnSwapped, halTwistDone;
        bool halDomeUp, halDomeClosing, halDomeCast, halShutterBroken, halStaggerHold, halSpinKnown;
        bool halWasReconnecting, halGlobalSet;
        Vector4 halGlobal;
        float halAngle, halGateAngle, halRestYaw, halRemoteA, halTintA;
        float halShare, halFightStartU;
        float halRememberUntil, halEclipseUntil, halEclipseShowUntil, halBlazeUntil, halStaggerUntil;
        float halPulseGlowUntil, halPhaseDipUntil;
        float halTurnAt, halTurnStart, halJudgeAt, halDomeCloseAt, halDomeRecastAt;
        float halDomeStep, halSweepFxAt, halPourFxAt, halFlameStep, halPourT;

        // --- the Halcyon: vigil ---
        float halVigilMine, halVigilPersonal, halOffered, halPourShown;
    }
}
