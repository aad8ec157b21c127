/*
 * Runs a per-frame world update. ElyWorksRunner calls ElyWorks.Tick from Update and
 * ElyWorks.LateTick from LateUpdate. Tick reads ElyClock once, resets the per-hero cycle counters,
 * and then steps each subsystem in a fixed order using those same time values. The static fields
 * hold state that the subsystems keep across frames, mostly as fixed-size slot arrays (seven
 * bells, sixteen lanterns, forty markers). ElyMachine is a Unit that accepts only qualifying hits
 * from the local player and passes them to ElyWorks.Hit along with its slot.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static partial class ElyWorks
    {
        /// <summary>
        /// Resets the counters that track one hero's progress within one cycle. The key is the pair
        /// (cycle, Player.I), so the same hero keeps its counts for the whole cycle, and a new
        /// cycle or a different Player.I reference clears them, even mid-cycle.
        /// </summary>
        private static void PersonalCycle(int cyc, Player p)
        {
            Player hero = Player.I;
            // pCycle starts at int.MinValue, so the first call with any other cycle value falls
            // through and performs the reset.
            if (cyc == pCycle && hero == pHero) return;
            pCycle = cyc;
            pHero = hero;
            lilyHarvested = lilyUsed = 0;
            // Only the first Floats entries of lilyClosed are cleared.
            for (int i = 0; i < Floats; i++) lilyClosed[i] = 0f;
            stonesOpened = 0;
            swallowsTonight = 0;
            cacheOpened = cacheRevealed = 0L;
            cacheDayCount = cacheNightCount = 0;
            hiltHits = 0;
        }
        /// <summary>
        /// Called once per frame by ElyWorksRunner.Update with the frame's delta time. Nothing runs
        /// until Ready is true.
        /// </summary>
        internal static void Tick(float dt)
        {
            if (!Ready) return;
            // The clock is sampled once, so every subsystem in this frame sees the same now, t and
            // cycle. If each subsystem read the clock itself, they could disagree across a cycle
            // boundary.
            double now = ElyClock.Now();
            float t = ElyClock.TAt(now);
            int cycle = ElyClock.CycleAt(now);
            Player hero = Hero;
            // This must run before the subsystems below, so they read counters that are already
            // reset for the current cycle and hero.
            PersonalCycle(cycle, hero);
            ExpireRows(now);
            KillFallback(now, hero);
            TickLanterns(dt, now, t, cycle);
            TickBells(dt, now, t, hero);
            // Hero can be absent. The subsystems still receive it, but the bell proximity check
            // needs a live hero.
            if (hero)
            {
                // Checks the seven MapLayout.ElyBells positions, matching the seven-slot bell
                // arrays. The first bell whose D2 value is below 64 requests WantTip(1), and the
                // break stops further checks so the request is made at most once per frame.
                for (int i = 0; i < 7; i++)
                {
                    if (D2(hero.Pos, MapLayout.ElyBells[i]) < 64f) { WantTip(1); break; }
                }
            }
            TickRail(dt, now, t, hero);
            TickBloom(dt, now, t, cycle, hero);
            TickDoor(dt, now, t, cycle, hero);
            TickLatch(hero);
            TickHilt(dt, now, hero);
            TickCogs(now, hero);
            TickFloats(now);
            TickMirrors(now, hero);
            TickLilies(dt, now, hero);
            TickStones(now, cycle, hero);
            TickCaches(now, t, cycle, hero);
            TickWall(dt, hero);
            TickSummons(now, t, hero);
            TickRings(dt, now, t, cycle, hero);
            // TickPending runs last, after every other subsystem has had its chance to change
            // state this frame.
            TickPending(now);
        }
        /// <summary>
        /// These three arrays run in parallel: index i of rowV, rowUntil and rowCool describes the
        /// same row. The doubles are compared in the same units as ElyClock.Now.
        /// </summary>
        private static readonly int[] rowV = new int[64];
        private static readonly double[] rowUntil = new double[64];
        private static readonly double[] rowCool = new double[64];
        /// <summary>
        /// Holds up to 224 ElyMachine references.
        /// </summary>
        private static readonly ElyMachine[] relay = new ElyMachine[224];
        /// <summary>
        /// A value of -1 marks that no light index is held yet. The other int light fields use the
        /// same starting value.
        /// </summary>
        private static int campLight = -1;
        /// <summary>
        /// Fixed palette colours given as RGB, with alpha left at the Color default of 1.
        /// </summary>
        private static readonly Color Aqua = new Color(0.498f, 0.910f, 0.878f);
        private static readonly Color WhiteGold = new Color(1f, 0.957f, 0.839f);
        private static readonly Color Gold = new Color(1f, 0.847f, 0.541f);
        private static readonly Color Ember = new Color(1f, 0.604f, 0.204f);
        private static readonly Color Ivory = new Color(0.949f, 0.918f, 0.847f);
        private static readonly Color Dull = new Color(0.660f, 0.690f, 0.780f);
        private static readonly Color RedViolet = new Color(0.690f, 0.280f, 0.490f);
        /// <summary>
        /// Caches keyed by string or Mesh, so built meshes and materials can be looked up again
        /// instead of being rebuilt.
        /// </summary>
        private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        private static readonly Dictionary<Mesh, string> artGroup = new Dictionary<Mesh, string>();
        private static readonly Dictionary<string, Material[]> artMats = new Dictionary<string, Material[]>();
        private static readonly Dictionary<string, Material> kmats = new Dictionary<string, Material>();
        /// <summary>
        /// The signature shared by the sixteen prop handlers in props. Each handler receives an
        /// owner, a position, an angle and integer length, radius and seconds values.
        /// </summary>
        public delegate void PropHandler(int owner, Vector3 p, float angle, int length, int radius, int seconds);
        private static readonly PropHandler[] props = new PropHandler[16];
        private static int seenKills = -1;
        private static readonly Renderer[] lanGlass = new Renderer[16];
        private static readonly Transform[] lanPetals = new Transform[16];
        private static readonly int[] lanLight = new int[16];
        private static readonly int[] lanCycle = new int[16];
        private static readonly int[] lanStepShown = new int[16];
        private static readonly bool[] lanLitShown = new bool[16];
        private static readonly float[] lanR = new float[16];
        private static readonly float[] lanTendAt = new float[16];
        private static readonly float[] lanYaw = new float[16];
        private static readonly int[] lanCount = new int[16];
        private static readonly float[] lanSeep = new float[16];
        private static readonly Transform[] bellPivot = new Transform[7];
        private static readonly float[] bellSwing = new float[7];
        private static readonly float[] bellFirst = new float[7];
        private static readonly float[] bellYaw = new float[7];
        private static readonly int[] bellHits = new int[7];
        private static readonly int[] bellDlCycle = new int[7];
        private static readonly int[] bellLight = new int[7];
        /// <summary>
        /// Starts at -1 as a value that no earlier toll time has set.
        /// </summary>
        private static float lastTollT = -1f;
        private static readonly MeshRenderer[] shades = new MeshRenderer[6];
        private static int shadesShown = -1;
        private static readonly float[] runStart = new float[64];
        private static readonly float[] runLen = new float[64];
        private static readonly bool[] runNight = new bool[64];
        /// <summary>
        /// runStart, runLen and runNight form 64 parallel entries, and runKey starts at -1.
        /// </summary>
        private static float runKey = -1f;
        /// <summary>
        /// Cycle-stamp fields start at int.MinValue, so the first comparison against a real cycle
        /// sees a change.
        /// </summary>
        private static int critterCycle = int.MinValue;
        private static int bloomLight = -1;
        private static int hillDlCycle = int.MinValue;
        private static int doorResolved = int.MinValue;
        private static int latcherCycle = int.MinValue;
        private static int doorLight = -1;
        private static int latchCycle = int.MinValue;
        /// <summary>
        /// Shader.PropertyToID converts the property names to integer ids once, so per-frame
        /// material calls avoid repeated string lookups.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ScrollId = Shader.PropertyToID("_Scroll");
        private static readonly Transform[] cogT = new Transform[3];
        private static readonly long[] cogFire = new long[3];
        private static double cogFrozenUtc = -1d;
        private static readonly float[] dockS = new float[6];
        private static readonly int[] dockDlCycle = new int[6];
        private static readonly Transform[] floatT = new Transform[12];
        private static readonly MeshRenderer[] floatR = new MeshRenderer[12];
        private static readonly bool[] floatOn = new bool[12];
        private static readonly bool[] floatLit = new bool[12];
        private static readonly double[] floatLaunch = new double[12];
        private static readonly float[] floatS0 = new float[12];
        private static readonly float[] floatLife = new float[12];
        private static readonly int[] floatLight = new int[12];
        private static readonly Transform[] mirrorPivot = new Transform[4];
        private static readonly float[] mirrorYaw0 = new float[4];
        private static readonly int[,] mirrorLight = new int[4, 3];
        private static readonly long[] mirrorFire = new long[4];
        private static readonly double[] mirrorLitUntil = new double[4];
        private static readonly MeshRenderer[] lilyDay = new MeshRenderer[12];
        private static readonly MeshRenderer[] lilyBud = new MeshRenderer[12];
        private static readonly float[] lilyClosed = new float[12];
        private static readonly bool[] lilyDayShown = new bool[12];
        private static readonly bool[] lilyBudShown = new bool[12];
        private static readonly Transform[] stoneChest = new Transform[14];
        private static readonly Transform[] stoneLid = new Transform[14];
        private static readonly bool[] stoneShown = new bool[14];
        /// <summary>
        /// cacheSpot has twice as many entries as the 42 per-cache arrays that follow, which are
        /// indexed in parallel with each other.
        /// </summary>
        private static readonly Vector3[] cacheSpot = new Vector3[84];
        private static readonly int[] cacheSel = new int[42];
        private static readonly Transform[] cacheT = new Transform[42];
        private static readonly bool[] cacheShown = new bool[42];
        private static int cacheSelCycle = int.MinValue;
        /// <summary>
        /// EpTitle and EpText each hold 28 entries, and the same index pairs a title with its text.
        /// Adding to one list without the other breaks that pairing.
        /// </summary>
        private static readonly string[] EpTitle = {
            "A WANDERING RANGER","A PATIENT TAOIST","A GENTLE WARRIOR","A HASTY DUELIST","A FRIEND OF THE FERRY",
            "THE LAST TO LEAVE","A COLLECTOR","A LANTERN KEEPER","AN HONEST BLADE","A BOLD COUNTER","A LOST GLOVE",
            "A SWORN FRIEND","A QUIET GARDENER","A LOUD SNORER","A FOX'S COMPANION","A CAREFUL CARTOGRAPHER",
            "A HALO POLISHER","A STARGAZER","A MOUNTAIN CLIMBER","A SLOW READER","A DOOR HOLDER","A MIDNIGHT BAKER",
            "A FAMOUS SNEEZE","A STUBBORN SHIELD","AN EARLY RISER","A SINGER OF EMBERS","A HONEY THIEF","THE FIRST TO RETURN"
        };
        private static readonly string[] EpText = {
            "Here rests a Ranger who crossed Frostfang barefoot to prove a point. The point was proved.",
            "Here rests a Taoist who balanced every element but her temper.",
            "Here rests a Warrior who apologised to every slime. Most of them forgave him.",
            "Here rests a Duelist who dashed first and asked never.",
            "Here rests a hero who paid the ferry twice, just to see the sky in the water again.",
            "Here rests a Ranger who stayed for one more Turning. It was a very long one.",
            "Here rests a hero who kept every common sword. All four hundred of them.",
            "Here rests a Warrior who tended a lantern all day, then slept under it all night.",
            "Here rests a sword that was never drawn in anger. Mostly in hunger.",
            "Here rests a Duelist who countered a colossus. Once.",
            "No one rests here. Someone left a glove. It is still waiting.",
            "Here rests a hero who fought beside strangers until there were none.",
            "Here rests a Taoist who grew one lotus in Emberfall. It did not survive. She did.",
            "Here rests a Warrior. Please do not wake him. He is still loud.",
            "Here rests a hero whose little fox would not stop following. It still visits.",
            "Here rests a Ranger who mapped the Lodestar Reaches. Then they moved.",
            "Here rests a hero who polished every halo in the Lattice. They shine for her still.",
            "Here rests a Taoist who counted the stars of Starfall. She lost count at the good part.",
            "Here rests a Duelist who climbed Stormspire for the view. The view was cloud.",
            "Here rests a hero who read every stone. Hello, friend.",
            "Here rests a Warrior who held every door for everyone. Even this one.",
            "Here rests a hero who baked bread at Vesper. The village still smells of it at night.",
            "Here rests a Ranger whose sneeze woke a sleeping coffer. They became good friends.",
            "Here rests a shield that refused to break. Its Warrior was less stubborn.",
            "Here rests a hero who greeted every morning at the Brink. Every single one.",
            "Here rests a Duelist who sang to the embers. They sang back, badly.",
            "Here rests a Ranger who took one jar from the Amber Reliquary. Only one, she swore.",
            "Here rests no one. They always came back by morning."
        };
        private static int wallBuilt = -1;
        private static int epFresh = -1;
        private static readonly Enemy[] champion = new Enemy[2];
        private static readonly bool[] championPaid = new bool[2];
        private static readonly int[] championLvl = new int[2];
        private static float handStamp = -9f;
        private static int stampCycle = int.MinValue;
        private static int freeAppealCycle = int.MinValue;
        /// <summary>
        /// A ring area: centre, radius, and byte-sized kind and idx values. Up to 48 are stored in
        /// rings.
        /// </summary>
        private struct RingDef
        {
            public Vector3 pos; public float r; public byte kind; public byte idx;
        }
        private static readonly RingDef[] rings = new RingDef[48];
        private static int ringIn = -1;
        /// <summary>
        /// Only eight ring visuals exist, each with a matching fill transform and on flag.
        /// </summary>
        private static readonly Transform[] ringV = new Transform[8];
        private static readonly Transform[] ringFill = new Transform[8];
        private static readonly bool[] ringVOn = new bool[8];
        /// <summary>
        /// One scheduled entry: on marks the slot as used, at is its time as a double, marker and
        /// idx link it to other slots, and src is the originating Unit. The geometry fields are a,
        /// dir, len, w, n, e and r.
        /// </summary>
        private struct Pending
        {
            public bool on, mine; public byte kind; public Vector3 a, dir; public float len, w, n, e, r;
            public double at; public int marker, idx; public Unit src;
        }
        private static readonly Pending[] pend = new Pending[48];
        /// <summary>
        /// Forty marker slots, stored as parallel arrays of transforms, mesh filters, renderers,
        /// flags and a time span in markFrom and markTo.
        /// </summary>
        private static readonly Transform[] markT = new Transform[40];
        private static readonly Transform[] markFill = new Transform[40];
        private static readonly MeshFilter[] markOutF = new MeshFilter[40];
        private static readonly MeshFilter[] markFillF = new MeshFilter[40];
        private static readonly MeshRenderer[] markOutR = new MeshRenderer[40];
        private static readonly MeshRenderer[] markFillR = new MeshRenderer[40];
        private static readonly bool[] markOn = new bool[40];
        private static readonly double[] markFrom = new double[40];
        private static readonly double[] markTo = new double[40];
        private static readonly bool[] markRect = new bool[40];
        private static int pCycle = int.MinValue;
    }

    /// <summary>
    /// Execution order -50 makes Update run before scripts at the default order of 0, so ElyWorks
    /// state advances before those scripts read it each frame.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed class ElyWorksRunner : MonoBehaviour
    {
        void Update()
        { ElyWorks.Tick(Time.deltaTime); }
        /// <summary>
        /// LateUpdate runs after every Update in the frame, so LateTick sees the state Tick
        /// produced.
        /// </summary>
        void LateUpdate()
        { ElyWorks.LateTick(); }
    }
    /// <summary>
    /// An ElyWorks object that can be hit. It updates its own status every frame and forwards
    /// accepted hits.
    /// </summary>
    public sealed class ElyMachine : Unit
    {
        /// <summary>
        /// Passed to ElyWorks.Hit to identify which machine was struck.
        /// </summary>
        public int slot;
        void Update()
        { TickStatus(Time.deltaTime); }
        public override bool Damage(Hit h)
        {
            // Refuses the hit and returns false when there is no source, when the source is not
            // Player.I, when the source is a ghost, when the hit is damage-over-time, or when the
            // amount is zero or negative. For example, a 5-point hit from another player is
            // rejected.
            if (!h.source || h.source!=Player.I || Ghosts.Is(h.source) || h.isDot || h.amount <= 0) return false;
            // An accepted hit goes to ElyWorks.Hit with this slot, triggers a 0.08 flash, and
            // returns true.
            ElyWorks.Hit(slot, h); Flash(0.08f); return true;
        }
    }
}
