/*
 * Runs a three-orb invoker class. Orb hotkeys push Frost, Storm (stored as Element.Arcane) or
 * Flame into a three-slot list, dropping the oldest entry, and the orb counts feed the damage,
 * attack speed, move speed, damage taken and regeneration hooks. Invoke maps the current orb mix
 * to one of ten spell ids and puts it in slot1, moving the previous slot1 into slot2. CanStart
 * picks slot1 or slot2 by the ex flag, checks that spell's own cooldown and stores its id in
 * casting, which OnWindup and Fire then read. Fire runs the spell, optionally boosted by Overload
 * (full energy), and feeds the chain that grants Tri-Invocation; Tick drives regeneration, the HUD
 * mirroring of both spell buttons, the buff timers and the shackle list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
/// <summary>THE TAOIST - the invoker. Three element orbs (Flame, Storm, Frost) are summoned one at a time and anything replaces the oldest; they FUSE into a spell. Ten spells in ten combos, chain them for momentum: hex a pack with Shackle, scatter them with a Cyclone, drop a Star...</summary>
public class TaoistKit : ClassKit
{
    /// <summary>
    /// Storm orbs are Element.Arcane everywhere in this class, so these three colours pair with
    /// Frost, Arcane and Fire.
    /// </summary>
    public static readonly Color FrostC = Art.Hex("8fe0ff"), StormC = Art.Hex("c07aff"), FlameC = Art.Hex("ff7a2a");
    static readonly Color GoldC = Art.Hex("ffe08a");
    /// <summary>Orb-skill level thresholds: orb MUTATION and bigger spells unlock at each.</summary>
    public static readonly int[] RankLevel = { 1, 6, 15, 30, 50, 80, 120 };
    /// <summary>
    /// One numeral per rank, the same length as RankLevel.
    /// </summary>
    public static readonly string[] Roman = { "I", "II", "III", "IV", "V", "VI", "VII" };
    /// <summary>
    /// The order of this array is meaningful: CastVariant reports a spell as its index here plus
    /// one, and GhostVariant reads the spell back from that same number, so reordering entries
    /// changes which spell a variant number stands for.
    /// </summary>
    public static readonly string[] Book = { "shackle", "veil", "glacier", "seal", "cyclone", "quicken", "lance", "wardens", "star", "bagua" };
    /// <summary>
    /// Shared by every instance. FallingStar builds it once, the first time FxArt is ready, and
    /// reuses it after that.
    /// </summary>
    static Material starCorona;

    /// <summary>
    /// Kept oldest first. Instant removes index 0 before adding, so the list never holds more than
    /// three entries.
    /// </summary>
    public readonly List<Element> orbs = new List<Element>();
    /// <summary>
    /// Spell ids, with "" meaning empty. slot1 holds the newest invoked spell (Spell I) and slot2
    /// the one before it (Spell II).
    /// </summary>
    public string slot1 = "", slot2 = "";
    /// <summary>
    /// Both dictionaries are keyed by spell id, not by slot, so a spell keeps its running cooldown
    /// when it moves between slot1 and slot2. spellCd holds the Time.time at which the spell is
    /// ready again, and spellCdTotal holds the full length of its last cooldown for the HUD.
    /// </summary>
    readonly Dictionary<string, float> spellCd = new Dictionary<string, float>(), spellCdTotal = new Dictionary<string, float>();
    /// <summary>
    /// The Spell II button returned by ExtraSlot. Pressing it is handled as slot 1 with the ex flag
    /// set, not as a slot of its own.
    /// </summary>
    public readonly Ability second = new Ability { key = "C" };
    /// <summary>
    /// Set by CanStart to the spell the current cast will fire. OnWindup, CastVariant and Fire all
    /// read it, so CanStart has to run before them.
    /// </summary>
    string casting = "";
    /// <summary>
    /// Unscaled timestamps of the last successful invoke and the last orb summon. They start at -9
    /// so they read as long past before the first use.
    /// </summary>
    public float LastInvokeAt = -9f, LastOrbAt = -9f;
    /// <summary>
    /// Countdown timers in seconds for Quickening, Wraith Veil and Tri-Invocation. Each effect is
    /// active while its value is above zero.
    /// </summary>
    float quickT, veilT, harmonyT;
    /// <summary>
    /// Parallel lists: chain[i] is a recently cast spell id and chainT[i] is the Time.time it was
    /// cast. Every add and every remove touches both lists at the same index.
    /// </summary>
    readonly List<string> chain = new List<string>();
    readonly List<float> chainT = new List<float>();
    readonly List<EmberWarden> wardens = new List<EmberWarden>();
    readonly List<Shackle> shackles = new List<Shackle>();
    /// <summary>
    /// Created lazily in the first Tick and recreated whenever it has been destroyed.
    /// </summary>
    InvokerOrbs vis;
    /// <summary>
    /// predShown caches the last predicted spell ("" for none), so the Invoke button text is
    /// rebuilt only when the prediction changes. tipAsked makes the intro tip show once.
    /// </summary>
    string predShown; bool tipAsked;
    /// <summary>
    /// The last signature Mirror wrote for each spell button. It lets Mirror skip rewriting name,
    /// icon, colour and description when nothing they depend on has changed.
    /// </summary>
    readonly Dictionary<Ability, (string id, string key, string staff, int rank)> mirrored =
        new Dictionary<Ability, (string, string, string, int)>();

    /// <summary>
    /// One shackled foe. t is the seconds left, hp is its health at the last tick, proc is the rest
    /// time before the next frost burst, and P is the spell power captured when it was shackled.
    /// </summary>
    class Shackle { public Unit u; public float t, hp, proc; public ShackleFx fx; public float P; }

    public override PlayerClass Class => PlayerClass.Taoist;
    public override string Title => "Taoist";
    public override string Role => "Invoker · 3 Orbs · 10 Spells";
    public override string Lore => "A sage of the three breaths. Weave Frost, Storm and Flame orbs, INVOKE one of ten spells and chain them - lift a pack with a Sky Cyclone, drop a Falling Star on it, finish with a Bagua Blast.";
    public override WeaponKind Weapon => WeaponKind.Staff;
    public override OffhandKind Offhand => OffhandKind.Orb;
    public override Color HitColor => Art.Hex("e8f4ff");
    public override Color CounterColor => Art.Hex("f0e0a0");
    /// <summary>
    /// Follows the leading orb through Dominant, and falls back to a fixed pale blue when no orbs
    /// are held.
    /// </summary>
    public override Color TrailColor => orbs.Count > 0 ? OrbColor(Dominant()) : Art.Hex("bfe6ff");
    public override float HpMul => 0.88f;
    public override float EnergyMul => 1.25f;
    public override float BasicMoveMul => 0.65f;
    public override HumanoidStyle Style => new HumanoidStyle { reference05 = true, scale = 1f, skin = Art.Hex("f0d0b0"), tunic = Art.Hex("e8e0c8"), pants = Art.Hex("3a4a6a"), accent = Art.Hex("b03a2a"), hair = Art.Hex("1a1a24"), head = HeadKind.StrawHat, robe = true, scarf = true, taoistFirstLook = true };

    /// <summary>
    /// Slot indices matter to the rest of the class: 0 is Spirit Bolt, 1 is the spell cast, 2 is
    /// the blink, 3 to 5 are the orb summons (see OrbOfSlot) and 6 is Invoke.
    /// </summary>
    public override void Init()
    {
        a[0] = Ab("Spirit Bolt", "LMB", "bolt", Art.Hex("c07aff"), "A quick bolt of your leading orb: Frost chills, Storm may arc to a second foe, Flame hits harder.", 0f, 0.18f, 0.14f);
        a[0].scalesWithAttackSpeed = true;
        a[1] = Ab("Spell I", "RMB", "invoke", Art.Hex("e8f4ff"), "Cast your newest invoked spell.", 0f, 0.16f, 0.2f);
        a[2] = Ab("Mist Step", "Space", "mist", Art.Hex("bfe6ff"), "Blink a short distance, leaving a field of your leading element.", 5f, 0.15f, 0.2f);
        a[2].exCost = 25;
        a[2].exDesc = "ELEMENTAL STEP by leading orb - Flame: explode where you land · Frost: freeze where you left · Storm: blink further, lightning strikes along the path.";
        a[3] = Ab("Frost Orb", "Q", "snow", FrostC, "Summon a FROST orb (replaces the oldest). Each Frost orb: life regeneration and -3.5% damage taken.", 0.06f, 0.15f, 0.2f);
        a[4] = Ab("Storm Orb", "E", "bolt", StormC, "Summon a STORM orb (replaces the oldest). Each Storm orb: attack speed and movement speed.", 0.06f, 0.15f, 0.2f);
        a[5] = Ab("Flame Orb", "R", "flame", FlameC, "Summon a FLAME orb (replaces the oldest). Each Flame orb: more damage.", 0.06f, 0.15f, 0.2f);
        a[6] = Ab("Invoke", "F", "invoke", GoldC, "Fuse your 3 orbs into a spell. It goes to Spell I; the previous spell moves to Spell II.", 1f, 0.15f, 0.2f);
        second.name = "Spell II";
        second.icon = "invoke";
        second.color = Art.Hex("8a8070");
        second.desc = "Invoke two different spells to fill this slot.";
        // Clearing mirrored and predShown forces the next Tick to rewrite both spell buttons and
        // the Invoke description from scratch.
        mirrored.Clear();
        predShown = null;
        // Starts with one orb of each element, so invoking right away yields Bagua Blast.
        orbs.Clear();
        orbs.Add(Element.Frost);
        orbs.Add(Element.Arcane);
        orbs.Add(Element.Fire);
    }

    // -------- rank thresholds (Orb Skill) --------
    public int Rank { get { if (p == null) return 1; int r = 1; for (int i = 0; i < RankLevel.Length; i++) if (p.level >= RankLevel[i]) r = i + 1; return r; } }
    /// <summary>0..1: rank plus your affinity tier - the ceiling the player grows into (see ClassKit.Affinity). What makes the final tier a GRAND spell rather than a bigger one.</summary>
    public float Grand => p == null ? 0f : Mathf.Clamp01((Rank - 1) / 6f * 0.62f + p.Aff.tier / 4f * 0.38f);
    /// <summary>
    /// Adds 5% spell power per rank above the first. Rank 7 gives 1.30.
    /// </summary>
    float RankMul => 1f + 0.05f * (Rank - 1);
    /// <summary>
    /// Takes 0.09 s off per rank from 1.1 s. Rank 7 gives 0.56 s, so the 0.45 floor is never
    /// reached with the ranks RankLevel allows.
    /// </summary>
    public float InvokeCd => Mathf.Max(0.45f, 1.1f - 0.09f * (Rank - 1));

    // -------- passive: 3 orb slots; anything replaces the OLDEST slot --------
    public override Ability ExtraSlot => second;
    public override bool KeepsExFlag(int slot) => slot == 1;
    public override bool ManagesCooldown(int slot) => slot == 1;
    public override string Status => null;                         // state lives in the orb cluster + the resource orb
    /// <summary>
    /// A linear count over at most three entries.
    /// </summary>
    public int Count(Element e) { int n = 0; foreach (var o in orbs) if (o == e) n++; return n; }
    /// <summary>
    /// Only Arcane and Frost are named; any other element, Fire included, gets the Flame colour or
    /// name.
    /// </summary>
    public static Color OrbColor(Element e) => e == Element.Arcane ? StormC : e == Element.Frost ? FrostC : FlameC;
    public static string OrbName(Element e) => e == Element.Arcane ? "STORM" : e == Element.Frost ? "FROST" : "FLAME";

    // -------- stat hooks --------
    public override float DamageMul => (1f + Count(Element.Fire) * (0.05f + 0.01f * Rank)) * (quickT > 0 ? 1.12f + 0.03f * Rank : 1f) * (harmonyT > 0 ? 1.15f : 1f);
    /// <summary>
    /// Same shape as DamageMul but driven by Storm orbs. Quickening at rank 3 multiplies it by
    /// 1.37.
    /// </summary>
    public override float AttackSpeedMul => (1f + Count(Element.Arcane) * (0.05f + 0.01f * Rank)) * (quickT > 0 ? 1.25f + 0.04f * Rank : 1f);
    /// <summary>Storm orbs push the body along: +3.5%/orb (+0.5%/rank).</summary>
    public override float MoveMulExtra => (1f + Count(Element.Arcane) * (0.035f + 0.005f * Rank)) * (veilT > 0 ? 1.15f + 0.03f * Rank : 1f);
    /// <summary>Frost orbs chill: blows against you hurt 3.5% less per Frost orb.</summary>
    public override float DamageTakenMul => 1f - Count(Element.Frost) * 0.035f;
    /// <summary>
    /// Full energy. Fire spends all of it when a spell is cast in this state.
    /// </summary>
    public bool Overload => p && p.energy >= 100f;
    public bool Quickened => quickT > 0;
    public bool Veiled => veilT > 0;
    public float HarmonyLeft => harmonyT;

    // -------- recipes: the ten spells are the 3-orb combinations --------
    /// <summary>A spell's dominant element: 3 of one = the pure spell; 2+1 = the signature (+ that element's twist).</summary>
    public static string RecipeFor(int frost, int storm, int flame)
    {
        // Checks Frost first, then Storm, then Flame, and assumes the three counts add up to 3.
        // For example, (1,2,0) skips the Frost checks and returns "cyclone", while (1,1,1) falls
        // through every test to "bagua".
        if (frost == 3) return "shackle";
        if (frost == 2) return storm == 1 ? "veil" : "glacier";
        if (storm == 3) return "seal";
        if (storm == 2) return frost == 1 ? "cyclone" : "quicken";
        if (flame == 3) return "lance";
        if (flame == 2) return frost == 1 ? "wardens" : "star";
        return "bagua";
    }
    public string Recipe() => RecipeFor(Count(Element.Frost), Count(Element.Arcane), Count(Element.Fire));
    /// <summary>
    /// Null until all three orb slots are filled, since Recipe's mapping needs exactly three orbs.
    /// </summary>
    public string Predicted => orbs.Count == 3 ? Recipe() : null;
    /// <summary>
    /// The inverse of RecipeFor, giving one orb list per spell id. Any unrecognised id, empty
    /// included, returns the one-of-each mix that belongs to Bagua Blast.
    /// </summary>
    public static Element[] RecipeOf(string id)
    {
        Element F = Element.Frost, S = Element.Arcane, z = Element.Fire;
        switch (id)
        {
            case "shackle": return new[] { F, F, F };
            case "veil": return new[] { F, F, S };
            case "glacier": return new[] { F, F, z };
            case "seal": return new[] { S, S, S };
            case "cyclone": return new[] { S, S, F };
            case "quicken": return new[] { S, S, z };
            case "lance": return new[] { z, z, z };
            case "wardens": return new[] { z, z, F };
            case "star": return new[] { z, z, S };
            default: return new[] { F, S, z };
        }
    }

    /// <summary>
    /// Returns "-" for the empty slot or any unknown id.
    /// </summary>
    public static string SpellName(string id)
    {
        switch (id)
        {
            case "shackle": return "Frost Shackle";
            case "veil": return "Wraith Veil";
            case "glacier": return "Glacier Wall";
            case "seal": return "Thunder Seal";
            case "cyclone": return "Sky Cyclone";
            case "quicken": return "Quickening";
            case "lance": return "Heaven's Lance";
            case "wardens": return "Ember Wardens";
            case "star": return "Falling Star";
            case "bagua": return "Bagua Blast";
            default: return "-";
        }
    }
    /// <summary>
    /// Player-facing text. The rank and Overload thresholds it quotes match the checks in the spell
    /// methods further down.
    /// </summary>
    public static string SpellDesc(string id)
    {
        switch (id)
        {
            case "shackle": return "Shackle the enemy nearest your cursor in ice. For a few seconds every hit it takes re-freezes it with a frost burst. Rank V: chains a 2nd foe · VII: a 3rd.";
            case "veil": return "Fade into a cold mist: invisible, faster, and enemies near you are chilled. Your next hit is a guaranteed crit. Rank IV+: leaving the veil releases a frost nova.";
            case "glacier": return "Raise a wall of ice across your aim: it roots what it hits, chills what touches it and freezes the ground beyond. Longer with rank.";
            case "seal": return "Brand the ground with a storm seal. After a moment it erupts in lightning: heavy damage, a brief stun and +energy for every enemy struck. More bolts with rank.";
            case "cyclone": return "Send a cyclone that LIFTS enemies helplessly into the air and soaks them (Wet). They crash down for more damage. Wet + Frost = FROZEN, Wet + Flame = STEAM.";
            case "quicken": return "Quicken your breath: much faster attacks and more damage, and Spirit Bolts arc to extra enemies while it lasts.";
            case "lance": return "After a short delay a lance of sunfire strikes the target point anywhere on screen. Massive damage. Rank IV: two lesser lances fall beside it.";
            case "wardens": return "Summon Ember Wardens that orbit you and hurl fire bolts that chill. Rank III: 2 wardens · VI: 3.";
            case "star": return "Call down a burning star that lands and ROLLS forward, scorching everything in its path. Rank VI: a second star follows.";
            case "bagua": return "Release the eight trigrams: a wave of Frost, Storm and Flame that knocks back, stuns and sets off reactions. Rank VII (or Overload): in every direction.";
            default: return "Fuse 3 orbs with Invoke.";
        }
    }
    public static string SpellIcon(string id)
    {
        switch (id)
        {
            case "shackle": return "snow";
            case "veil": return "mist";
            case "glacier": return "wall";
            case "seal": return "bolt";
            case "cyclone": return "whirl";
            case "quicken": return "charge";
            case "lance": return "sun";
            case "wardens": return "spirits";
            case "star": return "flame";
            case "bagua": return "weave";
            default: return "invoke";
        }
    }
    /// <summary>
    /// Several spells share their element's orb colour; unknown or empty ids get a neutral white.
    /// </summary>
    public static Color SpellColor(string id)
    {
        switch (id)
        {
            case "shackle": case "glacier": return FrostC;
            case "veil": return Art.Hex("bfe6ff");
            case "seal": return StormC;
            case "cyclone": return Art.Hex("9ad8ff");
            case "quicken": return Art.Hex("e0a0ff");
            case "lance": return GoldC;
            case "wardens": case "star": return FlameC;
            case "bagua": return Art.Hex("f4f0ff");
            default: return Art.Hex("e8f4ff");
        }
    }

    // -------- cooldowns (shorter with rank) --------
    static float BaseCooldown(string id)
    {
        // Seconds before the rank and cooldown-reduction scaling in SpellCooldown. Any unlisted id
        // gets 6.
        switch (id)
        {
            case "shackle": return 9;
            case "veil": return 14;
            case "glacier": return 11;
            case "seal": return 10;
            case "cyclone": return 10;
            case "quicken": return 15;
            case "lance": return 8;
            case "wardens": return 18;
            case "star": return 11;
            case "bagua": return 12;
            default: return 6;
        }
    }
    /// <summary>
    /// Loses 3% per rank above the first and is then scaled by the player's cooldown reduction.
    /// Falling Star at rank 4 with 20% reduction gives 11 × 0.91 × 0.8 ≈ 8.0 s.
    /// </summary>
    public float SpellCooldown(string id) => BaseCooldown(id) * (1f - 0.03f * (Rank - 1)) * (p ? 1f - p.Cdr : 1f);
    /// <summary>
    /// Windup in seconds for the cast, written into a[1] by CanStart. The self-buffs start fastest
    /// and the targeted strikes slowest.
    /// </summary>
    static float Windup(string id)
    {
        switch (id)
        {
            case "veil": case "quicken": return 0.08f;
            case "wardens": return 0.12f;
            case "lance": case "seal": return 0.2f;
            case "star": return 0.22f;
            default: return 0.16f;
        }
    }
    /// <summary>
    /// Seconds left on a spell's cooldown. It returns 0 for an empty id, for a spell never cast,
    /// and once the stored ready time has passed; the refund in FrostShackle stores 0, which is
    /// always in the past.
    /// </summary>
    public float Cd(string id) => !string.IsNullOrEmpty(id) && spellCd.TryGetValue(id, out float t) ? Mathf.Max(0, t - Time.time) : 0f;
    /// <summary>
    /// Falls back to the current SpellCooldown until the spell has been cast once and its real
    /// length is stored.
    /// </summary>
    public float CdTotal(string id) => !string.IsNullOrEmpty(id) && spellCdTotal.TryGetValue(id, out float t) ? t : SpellCooldown(id);
    /// <summary>
    /// Runs every Tick for both spell buttons. The cooldown numbers are copied on every call, but
    /// the text fields are rewritten only when the signature (spell id, cast key label, Invoke key
    /// label, rank) differs from the one last stored in mirrored.
    /// </summary>
    void Mirror(Ability ab, string id, string key, string slotName)
    {
        bool e = string.IsNullOrEmpty(id);
        ab.cdTotal = e ? 0f : CdTotal(id);
        ab.cdLeft = Cd(id);
        // Item3 is the label of the Invoke key, reused in the empty-slot description below.
        var sig = (id ?? "", key, Keybinds.Label(GameInput.K.F), Rank);
        if (mirrored.TryGetValue(ab, out var last) && last.Equals(sig)) return;
        mirrored[ab] = sig;
        ab.key = key;
        ab.name = e ? slotName + " (empty)" : SpellName(id);
        ab.icon = e ? "invoke" : SpellIcon(id);
        ab.color = e ? Art.Hex("8a8070") : SpellColor(id);
        ab.desc = e ? "Fuse three orbs and press Invoke (" + sig.Item3 + ") to fill this slot." : SpellDesc(id);
    }

    // -------- orbs & invoke (instant) --------
    /// <summary>Orb hotkeys: 3=Frost, 4=Storm, 5=Flame, 6=Invoke. Weaving is just pressing them.</summary>
    public override bool InstantSlot(int slot) => (slot >= 3 && slot <= 5) || slot == 6;
    /// <summary>
    /// Slot 6 invokes; every other instant slot summons an orb.
    /// </summary>
    public override void Instant(int slot, bool ex)
    {
        if (slot == 6) { Invoke(); return; }
        Element e = OrbOfSlot(slot);
        // Even re-summoning an element already held drops the oldest orb, so the counts may stay
        // the same while the order rotates. That changes which orb the next press will replace.
        if (orbs.Count >= 3) orbs.RemoveAt(0);           // the OLDEST slot is replaced (4th orb) or re-summoned
        orbs.Add(e);
        LastOrbAt = Time.unscaledTime;
        Sfx.Play("seal", 0.45f, 0.02f);
        if (e == Element.Fire) Sfx.Play("fire", 0.15f, 0.08f); else if (e == Element.Frost) Sfx.Play("ice", 0.15f, 0.08f); else Sfx.Play("zap", 0.18f, 0.08f);
        if (vis) vis.Summoned();
        // The orb counts feed the stat hooks above, so stats are recalculated right away rather
        // than waiting for another trigger.
        p.RecalcStats();
    }
    /// <summary>
    /// Slot 4 gives Storm (Arcane) and slot 3 gives Frost; anything else, slot 5 included, gives
    /// Flame.
    /// </summary>
    public static Element OrbOfSlot(int slot) => slot == 4 ? Element.Arcane : slot == 3 ? Element.Frost : Element.Fire;

    /// <summary>
    /// Clears the Invoke cooldown first, so the early exits (fewer than three orbs, or the spell
    /// already in Spell I) cost nothing. Only a successful invoke sets InvokeCd further down.
    /// </summary>
    void Invoke()
    {
        a[6].cooldown = 0f;
        if (orbs.Count < 3) return;
        string id = Recipe();
        Color col = SpellColor(id);
        if (id == slot1) { Hud.Float(p.Pos + Vector3.up * 2.6f, SpellName(id) + " is ready", col, 0.8f); return; }
        // Mirrors LMB/RMB: <Spell2> casts Spell II, Cast casts Spell I.
        if (id == slot2) { slot2 = slot1; slot1 = id; }
        else { slot2 = slot1; slot1 = id; }
        a[6].cooldown = InvokeCd;
        LastInvokeAt = Time.unscaledTime;
        // Grand, from 0 to 1, scales only the size and particle counts of the invoke visuals here,
        // not the spell itself.
        float G = Grand;
        Sfx.Play("invoke", 0.75f, 0.02f);
        if (vis) vis.Fuse();
        ImpactFlash.Spawn(StaffTip(), col, 1.2f + G * 0.9f, 0.16f, true);
        InvokeSeal.Spawn(p.Pos, orbs, col, 0.7f + G * 0.6f, 2.4f + G * 1.4f);
        Fx.Glow(Chest, col, 10 + Mathf.RoundToInt(G * 16f), 0.6f, 2.2f, 0.11f, 0.8f);
        if (G > 0.5f) Fx.Ring(p.Pos, Color.Lerp(col, Color.white, 0.4f), 0.4f, 24, 5f + G * 3f, true, 0.12f);
        Hud.Callout(p.Pos + Vector3.up * 2.9f, SpellName(id).ToUpper(), Color.Lerp(col, Color.white, 0.25f), 1.15f);
        if (p.rig) p.rig.Play(Pose.Raise, 0.22f, 1f, -1f);
        Hud.Tip("tao_cast", "SPELL INVOKED", SpellName(id) + " is on " + Keybinds.Label(GameInput.K.Cast) + ". Invoke another and it slides to " + Keybinds.Label(GameInput.K.Spell2) + ": two spells at hand, each with its own cooldown.", "e8f4ff");
    }

    // -------- the two spell slots --------
    public override int CastVariant(int slot) { if (slot != 1) return 0; int v = Array.IndexOf(Book, casting); return v + 1; }
    /// <summary>
    /// Takes a number in the form CastVariant produces, a Book index plus one, where 0 means
    /// casting was not a Book spell. It places that spell in both slots and removes its cooldown;
    /// other slots and numbers outside 1..10 are ignored.
    /// </summary>
    public override void GhostVariant(int slot, int variant)
    {
        if (slot != 1 || variant < 1 || variant > Book.Length) return;
        slot1 = slot2 = Book[variant - 1];
        spellCd.Remove(Book[variant - 1]);
    }
    /// <summary>
    /// Only slot 1 is checked here; every other slot is always allowed to start.
    /// </summary>
    public override bool CanStart(int slot, bool ex)
    {
        if (slot != 1) return true;
        // The ex flag means the Spell II button, so it reads slot2.
        string id = ex ? slot2 : slot1;
        // Only a KEY PRESS announces why nothing happened; automatic repeats
        // must stay silent.
        bool Key() => GameInput.RMBDown || GameInput.Down(GameInput.K.Spell2);
        // An empty slot blocks the cast. The message appears only on a fresh press, checked by the
        // local Key function above.
        if (string.IsNullOrEmpty(id))
        { if (Key()) Hud.Float(p.Pos + Vector3.up * 2.4f, ex ? "Spell II is empty - invoke two spells" : "Invoke a spell first (" + Keybinds.Label(GameInput.K.F) + ")", Art.Hex("e8f4ff"), 0.7f); return false; }
        // The cooldown is per spell id, so the same spell stays blocked in either slot.
        if (Cd(id) > 0)
        { if (Key()) Hud.Float(p.Pos + Vector3.up * 2.4f, SpellName(id) + " " + Cd(id).ToString("0.0") + "s", Art.Hex("a8a0c0"), 0.65f); return false; }
        // The windup and recovery are set on the shared slot-1 ability just before each cast,
        // because one button casts all ten spells.
        a[1].windup = Windup(id);
        a[1].recover = 0.18f;
        // Stored for OnWindup and Fire, which run later in the same cast.
        casting = id;
        return true;
    }

    // -------- timers --------
    public override void Tick(float dt)
    {
        // The unary ! on a Unity object also returns true for a destroyed one, so the orb visual
        // is rebuilt if it is lost.
        if (!vis) vis = InvokerOrbs.Create(this, p);
        int fr = Count(Element.Frost);
        // Regeneration per second is a share of max health. Two Frost orbs at rank 3 restore 2 ×
        // (0.003 + 0.0024) = 1.08% of max HP per second, clamped at max.
        if (fr > 0 && p.hp < p.maxHp) p.hp = Mathf.Min(p.maxHp, p.hp + fr * p.maxHp * (0.003f + 0.0008f * Rank) * dt);
        // The two spell buttons ride Cast/Spell2 so they always mirror the accepted bindings.
        Mirror(a[1], slot1, Keybinds.Label(GameInput.K.Cast), "Spell I");
        // Spell II mirrors slot2 on the Spell2 binding, just as Spell I (a[1]) mirrors slot1 on
        // the Cast binding above.
        Mirror(second, slot2, Keybinds.Label(GameInput.K.Spell2), "Spell II");
        string pr = Predicted;
        // Rebuilds the Invoke description and colour only when the predicted spell changes; a null
        // prediction is cached as "".
        if (predShown == null || (pr ?? "") != predShown)
        { predShown = pr ?? ""; a[6].desc = "Fuse your 3 orbs into a spell (now: " + (pr != null ? SpellName(pr) : "-") + "). It goes to Spell I; the previous spell moves to Spell II."; a[6].color = pr != null ? SpellColor(pr) : GoldC; }
        // Overload is a state (full energy), not a skill key.
        if (Overload && Time.frameCount % 3 == 0) Fx.Magic(p.Pos + Vector3.up * 0.2f, Color.white, 1, 0.7f, 1.5f, 0.1f);
        // The orbiting sparks alternate Flame and Storm colours every other drawn frame while
        // Quickening runs.
        if (quickT > 0)
        {
            quickT -= dt;
            if (Time.frameCount % 2 == 0)
            {
                float a = Time.time * 9f;
                Vector3 o = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.55f;
                Fx.Magic(p.Pos + o + Vector3.up * (0.4f + Mathf.Repeat(Time.time * 1.6f, 1.4f)), Time.frameCount % 4 == 0 ? FlameC : StormC, 1, 0.05f, 0.6f, 0.09f);
            }
            // Recalculates once when the timer crosses zero, so Quickening's damage and attack
            // speed bonuses drop at that moment.
            if (quickT <= 0) p.RecalcStats();
        }
        // Tri-Invocation needs no recalculation, because DamageMul reads harmonyT directly.
        if (harmonyT > 0) harmonyT -= dt;
        if (veilT > 0)
        {
            veilT -= dt;
            // The stealth flag is set again every frame for as long as the veil lasts.
            if (!p.ghost) Player.Stealthed = true;          // the mist breaks when you hit
            if (Time.frameCount % 2 == 0) Fx.Steam(p.Pos + Vector3.up * 0.6f, 1, 0.6f);
            if (Time.frameCount % 9 == 0 && p.visual && p.vel.sqrMagnitude > 4f) Afterimage.Spawn(p.visual, Art.Hex("bfe6ff"), 0.45f);
            float r = 3f + 0.15f * Rank;
            // The chill aura refreshes every frame within r, 3.15 m at rank 1. Mathf.Max keeps any
            // longer or stronger slow a foe already has.
            if (!p.ghost) Combat.Circle(p.Pos, r, Team.Player, u => { u.slowT = Mathf.Max(u.slowT, 0.3f); u.slowAmt = Mathf.Max(u.slowAmt, 0.3f + 0.03f * Rank); });
            if (Time.frameCount % 6 == 0) Fx.Ring(p.Pos, FrostC, r, 14, -0.6f, true, 0.07f);
            // Leaving the veil RELEASES the gathered cold: a chilling nova.
            if (veilT <= 0f) EndVeil();
        }
        // Shackles are counted down and resolved every frame, whether or not a shackle spell was
        // cast this frame.
        TickShackles(dt);
        // Drops wardens that Unity has destroyed, so SummonWardens only dismisses live ones.
        wardens.RemoveAll(s => s == null);
        // Shown once per kit instance, and only when the player is not a ghost.
        if (!tipAsked && !p.ghost) { tipAsked = true; Hud.Tip("tao_orbs", "THE INVOKER", Keybinds.Label(GameInput.K.Q) + " " + Keybinds.Label(GameInput.K.E) + " " + Keybinds.Label(GameInput.K.R) + " summon Frost, Storm and Flame orbs (the oldest is replaced). " + Keybinds.Label(GameInput.K.F) + " INVOKES the spell they form. Hover the spellbook for all 10.", "c07aff"); }
    }
    /// <summary>
    /// Called when the veil timer runs out in Tick and when a Spirit Bolt hits. It sets veilT to 0
    /// first, so the other caller cannot trigger the release a second time.
    /// </summary>
    void EndVeil()
    {
        veilT = 0f;
        if (!p.ghost) Player.Stealthed = false;
        p.RecalcStats();                        // Veiled is what carries the extra move speed
        ImpactFlash.Spawn(Chest, Art.Hex("bfe6ff"), 1.2f, 0.12f, false);
        // Only from rank IV does leaving the veil do damage; below that it only clears stealth and
        // the speed bonus.
        if (Rank >= 4)
        {
            // The veil gathered a cold charge and gives it back: a chilling nova.
            float G = Grand; float r = 3.4f + G * 1.2f;
            Fx.Frost(p.Pos + Vector3.up * 0.6f, 24 + Mathf.RoundToInt(G * 20f), r * 0.6f);
            Fx.Ring(p.Pos, FrostC, 0.5f, 28, r * 2.2f, true, 0.13f);
            Sfx.Play("ice", 0.8f, 0.08f);
            Combat.Circle(p.Pos, r, Team.Player, u => p.HitEnemy(u, 1.2f * RankMul, u.Pos - p.Pos, 4f, Element.Frost, false, 0.03f, 0f, 0.6f, 0.4f, 2f, 3f, 0f, true));
        }
    }

    // -------- WINDUP cues --------
    public override void OnWindup(int slot, bool ex, float dur)
    {
        // The cast pose lasts the windup plus 0.2 s.
        p.rig.Play(Pose.Cast, dur + 0.2f, 1f, dur);
        // Only spell casts get the coloured windup cue, using the id CanStart stored in casting.
        if (slot == 1)
        {
            Color col = SpellColor(casting);
            Fx.Magic(StaffTip(), col, 6 + Mathf.RoundToInt(Grand * 8f), 0.25f, 0.8f, 0.1f);
            if (Overload) Fx.Magic(p.Pos + Vector3.up, Color.white, 24, 1f, 2f, 0.14f);
        }
    }

    // -------- fire --------
    public override void Fire(int slot, bool ex)
    {
        // Slot 0 is the basic attack; only slot 1 continues to the spell dispatch.
        if (slot == 0) { SpiritBolt(); return; }
        if (slot != 1) return;
        // Uses the id CanStart stored, not the current slots, so an invoke during the windup does
        // not change which spell fires.
        string id = casting;
        if (string.IsNullOrEmpty(id)) return;
        // P is the spell power multiplier passed into every spell, starting from RankMul.
        float P = RankMul; bool ov = false;
        if (Overload)
        {
            ov = true;
            // Overload multiplies power by 1.75 and by 70% of the way towards the affinity's
            // power. With af.power 1.4 at rank 1 that is 1.75 × 1.28 = 2.24.
            var af = Affinity.For(p); P *= 1.75f * Mathf.Lerp(1f, af.power, 0.7f);
            // All energy is spent, so the next cast cannot overload again until energy is back to
            // 100.
            p.energy = 0f;
            Juice.SlowMo(0.3f, 0.35f);
            PixelCamera.Punch(0.14f, 0.6f); PixelCamera.Shake(0.25f);
            Hud.Ultimate((af.tier >= 3 ? af.adj + " " : "") + "Overload: " + SpellName(id), SpellColor(id));
            ImpactFlash.Spawn(StaffTip(), af.core, 2.2f * af.size, 0.2f, true);
            InvokeSeal.Spawn(p.Pos, orbs, SpellColor(id), 1.2f, 5.5f);   // OVERLOAD: the whole circle burns at once
            Fx.Ring(p.Pos, SpellColor(id), 0.6f, 30, 7f, false, 0.16f);
            Sfx.Play("legendary", 0.5f, 0.08f);
        }
        // The cooldown is recorded before the spell runs. That lets a spell such as FrostShackle
        // overwrite it as a refund, and the stored total keeps the HUD ratio right even if rank or
        // cooldown reduction changes later.
        float cd = SpellCooldown(id);
        spellCd[id] = Time.time + cd; spellCdTotal[id] = cd;
        ImpactFlash.Spawn(StaffTip(), SpellColor(id), 0.9f + Grand * 0.5f, 0.1f, false);
        switch (id)
        {
            case "shackle": FrostShackle(P, ov); break;
            case "veil": WraithVeil(); break;
            case "glacier": GlacierWall(P, ov); break;
            // The delayed spells run as coroutines on the player component, so they keep going
            // after Fire returns and read Rank and Grand as they go.
            case "seal": p.StartCoroutine(ThunderSeal(AimPoint(14f), P, ov, p.DepthsPvpCastIntent)); break;
            case "cyclone": SkyCyclone(P, ov); break;
            case "quicken": Quickening(ov); break;
            case "lance": p.StartCoroutine(HeavensLance(AimPoint(24f), P, ov, p.DepthsPvpCastIntent)); break;
            case "wardens": SummonWardens(P, ov); break;
            case "star": FallingStars(AimPoint(11f), Aim, P, ov, p.DepthsPvpCastIntent); break;
            case "bagua": BaguaBlast(P, ov); break;
        }
        // A little energy for casting (Overload spent it all on the cast itself).
        p.AddEnergy(6f);
        // Runs after every cast that reached the switch, including a Frost Shackle that found no
        // target and refunded its cooldown.
        Chain(id);
    }

    // -------- chain momentum: three DIFFERENT spells in a row --------
    void Chain(string id)
    {
        float now = Time.time;
        // Walks backwards so removing an entry does not skip the next one. It drops entries older
        // than 7 s and any earlier cast of the same id, so the list only ever holds distinct
        // recent spells. For example, seal, cyclone, seal leaves [cyclone, seal], and only a third
        // distinct spell such as star triggers the bonus.
        for (int i = chain.Count - 1; i >= 0; i--) if (now - chainT[i] > 7f || chain[i] == id) { chain.RemoveAt(i); chainT.RemoveAt(i); }
        chain.Add(id); chainT.Add(now);
        if (chain.Count < 3) return;
        // Clearing the list means the next bonus needs three new distinct spells.
        chain.Clear(); chainT.Clear();
        // Five seconds of the 1.15 damage factor that DamageMul reads from harmonyT.
        harmonyT = 5f;
        p.AddEnergy(15f);
        Hud.Callout(p.Pos + Vector3.up * 3.3f, "TRI-INVOCATION!", GoldC, 1.7f);
        InvokeSeal.Spawn(p.Pos, orbs, GoldC, 1.1f, 4.5f);
        Fx.Glow(Chest, GoldC, 26, 0.9f, 2.4f, 0.12f, 1f);
        Sfx.Play("legendary", 0.35f, 0.08f);
        Hud.Tip("tao_tri", "TRI-INVOCATION", "Three different spells in a row: +15% damage for 5s and +15 energy. Keep weaving!", "ffe08a");
    }

    /// <summary>Which element DRIVES the resource orb and most of the visuals: Flame leads on ties, then Frost over Storm; Storm when there are no orbs.</summary>
    public Element Dominant()
    {
        // With no orbs it reports Storm, which drives Storm behaviour in SpiritBolt and the blink.
        if (orbs.Count == 0) return Element.Arcane;
        int f = Count(Element.Frost), s = Count(Element.Arcane), z = Count(Element.Fire);
        // Flame wins any tie it is part of, then Frost beats Storm. For example, one of each orb
        // gives Fire, and two Frost with one Storm gives Frost.
        if (z >= f && z >= s) return Element.Fire;
        return f >= s ? Element.Frost : Element.Arcane;
    }

    /// <summary>A point up near her hand - the player visual's orb socket when it has one.</summary>
    public Vector3 StaffTip() => p.rig && p.rig.weaponTip ? p.rig.weaponTip.position
        : Chest + Vector3.up * 0.5f;

    // =================================================== shared pieces
    /// <summary>LMB. A bolt of her leading element; Storm may arc to a second foe, Frost hits softer but slows, Flame hits hardest.</summary>
    void SpiritBolt()
    {
        // The element is fixed when the bolt is fired, so changing orbs while it flies does not
        // change how it hits.
        Element e = Dominant();
        Color col = OrbColor(e);
        // Quickening is captured at fire time too, so a bolt fired just before the buff ends still
        // arcs.
        bool quick = quickT > 0;
        if (p.rig) p.rig.recoil = 0.5f;
        float G = Grand;
        p.Bolt(Aim, 23f, 14f, col, 0.16f * (1f + G * 0.4f), 0, (u, b) =>
        {
            // 25% slow for 1.2 seconds: restraint that creates time to react.
            bool hit = e == Element.Frost ? p.HitEnemy(u, 0.9f, b.vel, 1.5f, e, false, 0f, 0f, 0f, 0.25f, 1.2f, 4f, 0f, true)
                : p.HitEnemy(u, e == Element.Fire ? 1.05f : 0.95f, b.vel, 1.5f, e, false, 0f, 0f, 0f, 0f, 0f, 4f, 0f, true);
            // Only a hit that landed arcs. Quickening always arcs twice, and otherwise a Storm
            // bolt has a 30% chance to arc once.
            if (hit && (quick || (e == Element.Arcane && UnityEngine.Random.value < 0.3f))) ArcChain(u, quick ? 2 : 1, 0.4f);
            // HitEnemy runs before EndVeil, so this hit still sees veilT above zero and gets the
            // guaranteed crit from CritChanceExtra before the veil breaks.
            if (veilT > 0) EndVeil();
        }, e);
        ImpactFlash.Spawn(StaffTip(), col, 0.5f + G * 0.35f, 0.08f, false);         // orbs: a small spark
        if (G >= 0.4f) Fx.Glow(StaffTip(), p.Aff.glow, 2, 0.15f, 0.8f, 0.08f, 0.4f);
        Sfx.Play(e == Element.Fire ? "fire" : (e == Element.Arcane ? "zap" : "ice"), 0.25f, 0.15f);
    }
    /// <summary>
    /// A greedy chain: each jump goes to the nearest foe within 6 m of the previous one that is not
    /// a prop and was not hit already. It stops early when no such foe exists.
    /// </summary>
    void ArcChain(Unit from, int jumps, float coef)
    {
        HashSet<Unit> seen = new HashSet<Unit> { from };
        Unit prev = from;
        for (int j = 0; j < jumps; j++)
        {
            // Compares squared distances, starting at 6 squared, which avoids square roots.
            Unit best = null; float bd = 6f * 6f;                 // chains jump up to 6 m
            foreach (var u in Combat.InRange(prev.Pos, Team.Player, 6f))
                if (!seen.Contains(u) && !u.isProp) { float d = (u.Pos - prev.Pos).sqrMagnitude; if (d < bd) { bd = d; best = u; } }
            if (!best) return;
            ArcBolt.Spawn(prev.Pos + Vector3.up * prev.height * 0.6f, best.Pos + Vector3.up * best.height * 0.6f, StormC, 0.09f, 0.18f);
            p.HitEnemy(best, coef, best.Pos - prev.Pos, 1f, Element.Arcane, false, 0f, 0f, 0f, 0f, 0f, 1f, 0f, false);
            Fx.Magic(best.Pos + Vector3.up, StormC, 4, 0.2f, 1f, 0.08f);
            seen.Add(best); prev = best;
        }
    }

    // -------------------------------------------------------------- 1. Frost Shackle
    /// <summary>Hex the foe nearest your aim spot in ice: for a few seconds every hit it takes re-freezes it with a frost burst. Rank V: it chains a 2nd foe, rank VII: a 3rd. Overload: one more.</summary>
    void FrostShackle(float P, bool ov)
    {
        // Looks for a foe within 6 m of the aim point first, then within 10 m of the player.
        Unit target = Combat.Nearest(p.aimPoint, Team.Player, 6f);
        if (!target) target = Combat.Nearest(p.Pos, Team.Player, 10f);
        if (!target)
        {
            // With no unit in range but a player-versus-player target from
            // TryGetDepthsPvpCastTarget, only the sound and the visual ray play. The cooldown set
            // in Fire is kept.
            if (p.TryGetDepthsPvpCastTarget(out Vector3 pvpAt))
            {
                Sfx.Play("ice", 1f, 0.08f);
                ArcBolt.Spawn(StaffTip(), pvpAt + Vector3.up, FrostC, 0.07f, 0.2f);
                return;
            }
            Hud.Float(p.Pos + Vector3.up * 2.4f, "No target", Color.white, 0.7f);
            // Fire already stored the ready time. Writing 0 makes Cd report the spell ready at
            // once.
            spellCd["shackle"] = 0f;  // refund
            return;
        }
        // Extra targets beyond the first: one at rank V, another at rank VII, and one more on
        // Overload, for at most three extras.
        int n = (Rank >= 5 ? 1 : 0) + (Rank >= 7 ? 1 : 0) + (ov ? 1 : 0);
        List<Unit> pack = new List<Unit> { target };
        // The loop stops once the pack holds the target plus n others. It skips props and the
        // target itself, which InRange may return too.
        foreach (var u in Combat.InRange(target.Pos, Team.Player, 6f)) { if (pack.Count > n) break; if (!pack.Contains(u) && !u.isProp) pack.Add(u); }
        // Lasts 3.25 s at rank 1 and 4.75 s at rank 7.
        float time = 3f + 0.25f * Rank;
        Sfx.Play("ice", 1f, 0.08f);
        foreach (var u in pack)
        {
            // A freeze RAY from her hand to the foe: the hex you can see reach for them.
            for (int i = 0; i <= 8; i++) Fx.Frost(Vector3.Lerp(StaffTip(), u.Pos + Vector3.up, i / 8f), 2, 0.1f);
            ArcBolt.Spawn(StaffTip(), u.Pos + Vector3.up * u.height * 0.6f, FrostC, 0.07f, 0.2f);
            // The opening hit lands before the health snapshot below is taken, so it does not
            // count as the first damage that triggers a burst.
            p.HitEnemy(u, 1f * P, Vector3.zero, 0f, Element.Frost, false, 0.05f, 0f, 1f, 0f, 0f, 3f, 0f, true);
            var existing = shackles.Find(s => s.u == u);
            // A second shackle on the same foe only refreshes its duration. The stored power,
            // snapshot and effect stay as they were.
            if (existing != null) { existing.t = time; continue; }
            // proc starts at 0.25, so the first burst can fire no sooner than a quarter second
            // after the cast.
            shackles.Add(new Shackle { u = u, t = time, hp = u.hp, proc = 0.25f, P = P,
                fx = ShackleFx.Spawn(u, Grand) });
        }
    }
    void TickShackles(float dt)
    {
        // Iterates backwards because finished shackles are removed in place.
        for (int i = shackles.Count - 1; i >= 0; i--)
        {
            Shackle s = shackles[i];
            s.t -= dt; s.proc -= dt;
            // A shackle ends when its unit is gone or dead, or when its time is up. In each case
            // it leaves a slick frost field and shatters its effect.
            if (!s.u || s.u.dead || s.t <= 0)
            {
                // Falls back from the unit to the effect's position, then to the player, because
                // the unit may already be destroyed.
                Vector3 at = s.u ? s.u.Pos : s.fx ? s.fx.transform.position : p.Pos;
                Fx.Frost(at + Vector3.up, 20, 1.2f);
                ImpactFlash.Spawn(at + Vector3.up, FrostC, 1.3f, 0.12f, false);
                GroundField f = GroundField.Spawn(at, 2.6f, p.WeaponDamage * 0.2f, 4f, Element.Frost, Team.Player, p);
                f.slick = true; f.slow = 0.25f;
                if (s.fx) s.fx.Shatter();
                shackles.RemoveAt(i);
                continue;
            }
            // Each time it TAKES damage (not every tick held): a body blow, and now and then loose shards.
            if (s.u.hp < s.hp - 0.5f && s.proc <= 0f)
            {
                // A short rest between bursts, shorter with rank.
                s.proc = Mathf.Max(0.25f, 0.50f - 0.03f * Rank);
                // Reaching here needs health more than 0.5 below the last snapshot and a finished
                // rest time. The rest is 0.47 s at rank 1 and 0.29 s at rank 7, so the 0.25 floor
                // is never reached.
                Unit u = s.u;
                Fx.Frost(u.Pos + Vector3.up, 12, u.radius);
                ImpactFlash.Spawn(u.Pos + Vector3.up, FrostC, 0.8f, 0.1f, false);
                if (UnityEngine.Random.value < 0.5f) IceSpike.Spawn(u.Pos + UnityEngine.Random.insideUnitSphere * u.radius, 0.7f, 0.5f);
                // The burst uses the power captured at cast time, not the current one, and it is
                // unblockable.
                u.Damage(new Hit { amount = p.WeaponDamage * 0.45f * s.P * p.DmgMul, source = p, root = 0.35f, element = Element.Frost, sfx = "ice", unblockable = true });
                if (s.fx) s.fx.Pulse();
            }
            // The snapshot is taken after the burst's own damage, so the burst does not trigger
            // the next one. Damage taken during the rest time is absorbed into the snapshot and
            // does not queue a later burst.
            s.hp = s.u.hp;
        }
    }

    // -------------------------------------------------------------- 2. Wraith Veil
    void WraithVeil()
    {
        // Recasting resets rather than extends the timer: 3.85 s at rank 1 and 5.95 s at rank 7.
        veilT = 3.5f + 0.35f * Rank;
        Fx.Steam(p.Pos + Vector3.up, 30, 1f);
        if (p.visual) Afterimage.Spawn(p.visual, Art.Hex("bfe6ff"), 0.8f);
        ImpactFlash.Spawn(Chest, Art.Hex("bfe6ff"), 1.4f, 0.14f, false);
        Fx.Ring(p.Pos, FrostC, 0.4f, 20, 4f, true, 0.1f);
        Sfx.Play("teleport", 0.6f, 0.08f);
        Hud.Float(p.Pos + Vector3.up * 2.4f, "WRAITH VEIL", Art.Hex("bfe6ff"), 1f);
        // Recalculates stats so the Veiled move speed bonus in MoveMulExtra takes effect at once.
        p.RecalcStats();
    }
    /// <summary>Your strike out of the veil always crits (the mist's gift).</summary>
    public override float CritChanceExtra(Unit target) => veilT > 0 ? 1f : 0f;

    // -------------------------------------------------------------- 3. Glacier Wall
    /// <summary>A wall of ice across your aim, raised from the middle out: foes in its path are rooted and chilled, and icy ground lingers behind it. Longer with rank and on Overload.</summary>
    void GlacierWall(float P, bool ov)
    {
        float G = Grand;
        // The wall's middle sits 3.2 m along the aim direction.
        Vector3 mid = p.Pos + Aim * 3.2f;                    // the wall spans your aim spot; foes there are IN it
        // The aim direction turned 90° in the ground plane, which gives the wall its length.
        Vector3 side = new Vector3(Aim.z, 0, -Aim.x);
        // 7.6 m at rank 1, half as long again on Overload.
        float len = (7f + 0.6f * Rank) * (ov ? 1.5f : 1f);
        // About one ice segment per 0.9 m. A 7.6 m wall gets 8 segments.
        int n = Mathf.RoundToInt(len / 0.9f);
        Sfx.Play("ice", 1f, 0.08f);
        Sfx.Play("heavy", 0.4f, 0.08f);
        p.StartCoroutine(RaiseWall(mid, side, len, n, P, G));
        // The damage box starts at one end of the wall, runs its full length and is 1.8 wide. This
        // single hit is immediate, while the spikes rise over the next few frames.
        Combat.Rect(mid - side * len * 0.5f, side, len, 1.8f, Team.Player, u =>
            p.HitEnemy(u, 0.9f * P, Aim, 0f, Element.Frost, false, 0.03f, 0f, 1.3f, 0f, 0f, 3f, 0f, true));
        // A wider slick frost field is placed 2.2 m beyond the wall on the far side.
        GroundField f = GroundField.Spawn(mid + Aim * 2.2f, 3f + len * 0.05f, p.WeaponDamage * 0.15f * P, 6f, Element.Frost, Team.Player, p);
        f.slick = true; f.slow = 0.2f;
        ImpactFlash.Spawn(mid + Vector3.up, FrostC, 2f + G, 0.16f, true);
        PixelCamera.Shake(0.2f);
    }
    IEnumerator RaiseWall(Vector3 c, Vector3 side, float len, int n, float P, float G)
    {
        // Spikes and their freezing ground last 5 s plus 0.3 s per rank.
        float life = 5f + 0.3f * Rank;
        // Step i places a spike pair at ±i·len/n. The centre is placed once, because the positive
        // side is skipped at i = 0. With n = 8 and len 7.6, offsets reach ±3.8 m, half the length.
        for (int i = 0; i <= n / 2; i++)                    // from the middle OUT, both ways
        {
            foreach (int sgn in new[] { -1, 1 })
            {
                if (i == 0 && sgn > 0) continue;
                Vector3 at = c + side * (sgn * i * len / n);
                IceSpike.Spawn(at + UnityEngine.Random.insideUnitSphere * 0.15f, 1.3f + UnityEngine.Random.value * 0.4f + G * 0.6f, life);
                if (G > 0.45f) IceSpike.Spawn(at + Aim * 0.45f + UnityEngine.Random.insideUnitSphere * 0.2f, 0.7f + G * 0.5f, life - 0.4f);   // grand: spurs grow out the far side
                // Each segment also leaves a small damaging frost field with a 0.6 slow.
                GroundField.Spawn(at, 0.9f, p.WeaponDamage * 0.5f * P, life, Element.Frost, Team.Player, p).slow = 0.6f;  // feet freeze
                Fx.Frost(at + Vector3.up * 0.6f, 4, 0.4f);
                if (G > 0.3f) Fx.Steam(at + Vector3.up * 0.3f, 1, 0.4f);
            }
            // A short pause between steps, so the wall grows outward over a few frames.
            yield return new WaitForSeconds(0.018f);
        }
    }

    // -------------------------------------------------------------- 4. Thunder Seal
    IEnumerator ThunderSeal(Vector3 c, float P, bool ov, Net.DepthsPvpAttack pvp)
    {
        // The blast radius is 3.3 m at rank 1, growing by 0.2 m per rank.
        float G = Grand, r = 3.1f + 0.2f * Rank;
        InvokeSeal sigil = InvokeSeal.Persistent(c, StormC, r);       // the sigils rise & hang
        // 1.5s telegraph, then the storm descends. r is the real blast radius.
        bool done = false; Telegraph.Circle(c, r, 1.5f, StormC, () => done = true);
        Sfx.Play("charge", 0.5f, 0.08f);
        float t = 0f;
        // Waits until the telegraph's callback sets done, capped at 3 s in case it never fires,
        // while small arcs flicker inside the circle.
        while (!done && t < 3f)
        {
            t += Time.deltaTime;
            if (UnityEngine.Random.value < 0.22f + G * 0.2f)
            {
                Vector2 o = UnityEngine.Random.insideUnitCircle * r;
                Vector3 at = c + new Vector3(o.x, 0.1f, o.y);
                ArcBolt.Spawn(at, at + Vector3.up * UnityEngine.Random.Range(0.6f, 1.6f) + UnityEngine.Random.insideUnitSphere * 0.4f, StormC, 0.05f, 0.1f);
            }
            if (UnityEngine.Random.value < 0.4f) Fx.Magic(c + Vector3.up * 0.2f + UnityEngine.Random.insideUnitSphere * r * 0.8f, StormC, 1, 0.1f, 1.2f, 0.08f);
            yield return null;
        }
        if (sigil) sigil.Burst();                                     // the sigils flare as the storm drops

        // These bolts are visual only. The damage is the single Circle hit below.
        int bolts = 3 + Rank + (ov ? 4 : 0);
        // the first bolt COMES DOWN: a bright shaft straight into the mark
        ArcBolt.Spawn(c + Vector3.up * 16f, c, Color.Lerp(StormC, Color.white, 0.5f), 0.5f + G * 0.3f, 0.35f);
        for (int i = 0; i < bolts; i++)
        {
            Vector2 o = UnityEngine.Random.insideUnitCircle * r;
            Vector3 at = c + new Vector3(o.x, 0, o.y);
            ArcBolt.Spawn(at + Vector3.up * UnityEngine.Random.Range(9f, 14f) + UnityEngine.Random.insideUnitSphere * 2f, at,
                StormC, 0.18f + G * 0.12f, 0.25f + UnityEngine.Random.value * 0.15f);
        }
        ImpactFlash.Spawn(c + Vector3.up, StormC, 3f + G * 1.5f, 0.22f, true);
        Fx.Ring(c, StormC, 0.5f, 36, r * 2.4f, true, 0.14f);
        Fx.Magic(c + Vector3.up, Color.white, 30, r * 0.6f, 3f, 0.12f);
        GroundMark.Scorch(c, r * 0.8f, new Color(0.25f, 0.1f, 0.35f, 0.5f));
        Sfx.Play("zap", 1f, 0.08f); Sfx.Play("boom", 0.7f, 0.08f);
        PixelCamera.Shake(0.35f);
        int hitN = 0;
        // The player-versus-player impact is requested only when the telegraph finished; a wait
        // ended by the 3 s cap skips it.
        if (done) Net.RequestDepthsPvpImpact(p, pvp, c);
        // hitN counts the hits that landed, and each one is worth 4 energy afterwards.
        Combat.Circle(c, r, Team.Player, u =>
        {
            if (p.HitEnemy(u, 2.4f * P, u.Pos - c, 3f, Element.Arcane, false, 0.05f, 0.45f, 0f, 0f, 0f, 3f, 0f, true))
            { hitN++; ArcBolt.Spawn(c + Vector3.up * 0.5f, u.Pos + Vector3.up * u.height * 0.6f, StormC, 0.08f, 0.2f); }
        });
        if (hitN > 0) { p.AddEnergy(4f * hitN); Hud.Float(c + Vector3.up * 2.2f, "+" + (4 * hitN) + " ENERGY", Art.Hex("ffd34a"), 0.8f); }
    }

    // -------------------------------------------------------------- 5. Sky Cyclone
    void SkyCyclone(float P, bool ov)
    {
        float G = Grand;
        Vector3 dir = Aim;
        // Overload fires three cyclones instead of one.
        int n = ov ? 3 : 1;
        for (int i = 0; i < n; i++)
        {
            // Spreads the cyclones 18° apart around the aim: -18°, 0° and 18° for three, and
            // straight ahead for one.
            Vector3 d = Quaternion.Euler(0f, (i - (n - 1) * 0.5f) * 18f, 0f) * dir;
            var shell = new GameObject("CycloneVis");
            var fx = CycloneFx.Build(shell.transform, G);
            Projectile pr = Projectile.Spawn(shell, p.Pos + d * 0.8f, d, 10f, 12f + Rank, Team.Player, p);
            pr.radius = 1.25f + 0.08f * Rank;
            // Passes through any number of foes and ignores walls, so one cyclone can lift a whole
            // line.
            pr.pierce = 999;
            pr.hitsWalls = false;
            pr.reflectable = false;             // a spinning wall of wind; reflecting it made no sense
            shell.transform.localPosition = Vector3.zero;
            pr.onTick = b =>
            {
                if (UnityEngine.Random.value < 0.4f) Fx.Dust(b.transform.position, 1, 2.5f, Game.CurrentMapDust);
            };
            pr.onEnd = b => { if (fx) fx.Release(); };
            pr.onHit = (u, b) =>
            {
                // When the hit does not land, none of the soaking, lifting or crash follow.
                if (!p.HitEnemy(u, 0.6f * P, Vector3.up, 0f, Element.Water, false, 0.02f, 0f, 0f, 0f, 0f, 3f, 0f, true)) return;
                u.wetT = Mathf.Max(u.wetT, 4f);
                Enemy e = u as Enemy;
                // Only ordinary enemies lower than 3.2 are lifted. Anything else, including
                // non-Enemy units, where the cast gives null, is stunned for 0.8 s instead.
                bool flyer = e && !e.isBoss && !e.rare && e.height < 3.2f;   // bosses, rares and the biggest stand; the rest lift
                if (flyer) e.GravityLift(7.5f);
                else u.stunT = Mathf.Max(u.stunT, 0.8f);
                Hud.Float(u.Pos + Vector3.up * (u.height + 0.5f), flyer ? "LIFTED" : "STAGGERED", Art.Hex("9ad8ff"), 0.8f);
                Fx.Burst(u.Pos + Vector3.up, Color.white, 8, 4f, 0.14f, 0.5f, 0.6f);
                if (p.Has(Power.TidecallerOrb)) p.Heal(p.maxHp * 0.02f, false);
                // Every unit hit gets a crash hit 1.3 s later, staggered ones included.
                p.StartCoroutine(Crash(u, 1.3f, P));      // comes back down after 1.3s
            };
        }
        Sfx.Play("dash", 0.8f, 0.08f); Sfx.Play("water", 0.5f, 0.08f);
    }
    IEnumerator Crash(Unit u, float delay, float P)
    {
        yield return new WaitForSeconds(delay);
        // Skips the crash if the unit died or was destroyed during the delay.
        if (!u || u.dead) yield break;
        Fx.Dust(u.Pos, 10, 3f, Game.CurrentMapDust); Fx.Ring(u.Pos, Art.Hex("9ad8ff"), 0.3f, 12, 4f, false, 0.12f);
        p.HitEnemy(u, 1f * P, Vector3.down, 0f, Element.Arcane, false, 0.03f, 0.3f, 0f, 0f, 0f, 2f, 0f, true);
    }

    // -------------------------------------------------------------- 6. Quickening
    void Quickening(bool ov)
    {
        // 6.5 s at rank 1, times 1.5 on Overload. Recasting resets rather than adds to the timer.
        quickT = (6f + 0.5f * Rank) * (ov ? 1.5f : 1f);
        float G = Grand;
        ImpactFlash.Spawn(Chest, Art.Hex("e0a0ff"), 1.8f + G, 0.16f, true);
        Fx.Ring(p.Pos, StormC, 0.5f, 24, 5f, true, 0.16f);
        Fx.Ring(p.Pos, FlameC, 0.3f, 18, 3.5f, true, 0.16f);
        for (int i = 0; i < 3 + Mathf.RoundToInt(G * 4f); i++)
        {
            Vector3 o = UnityEngine.Random.insideUnitSphere * 0.8f; o.y = Mathf.Abs(o.y) * 2f;
            ArcBolt.Spawn(StaffTip(), p.Pos + o + Vector3.up * 0.5f, StormC, 0.06f, 0.2f);
        }
        Sfx.Play("charge", 0.8f, 0.08f); Sfx.Play("zap", 0.5f, 0.08f);
        Hud.Float(p.Pos + Vector3.up * 2.4f, "QUICKENING", Art.Hex("e0a0ff"), 1f);
        // Recalculates stats so the Quickened damage and attack speed bonuses take effect
        // immediately.
        p.RecalcStats();
    }

    // -------------------------------------------------------------- 7. Heaven's Lance
    IEnumerator HeavensLance(Vector3 c, float P, bool ov, Net.DepthsPvpAttack pvp)
    {
        // The main lance radius is 1.98 m at rank 1. Side lances use 70% of it.
        float G = Grand, r = 1.9f + 0.08f * Rank;
        // Two side lances from rank IV and two more on Overload.
        int extra = (Rank >= 4 ? 2 : 0) + (ov ? 2 : 0);
        // A telegraph at the cast point...
        Telegraph.Circle(c, r, 1.4f, GoldC);
        Sfx.Play("charge", 0.5f, 0.08f);
        float t = 0f;
        // A fixed 1.4 s wait that matches the telegraph's duration, with sparks drifting down the
        // column.
        while (t < 1.4f)
        {
            t += Time.deltaTime;
            if (UnityEngine.Random.value < 0.5f + G * 0.3f) Fx.Magic(c + Vector3.up * UnityEngine.Random.Range(0f, 8f) + UnityEngine.Random.insideUnitSphere * r * 0.3f, Art.Hex("fff0b0"), 1, 0.3f, -3f, 0.1f);
            yield return null;
        }
        // ...then a pillar of sun punches down.
        Net.RequestDepthsPvpImpact(p, pvp, c);
        // The main lance hits at 4.6 × P; side lances hit at 1.6 × P.
        Lance(c, r, 4.6f * P, 1f + G * 0.4f, true);
        for (int i = 0; i < extra; i++)
        {
            // Each side lance lands 0.2 s after the previous one, at a random bearing 2.6 to 3.8 m
            // from the centre.
            yield return new WaitForSeconds(0.2f);
            Vector3 o = c + Quaternion.Euler(0, UnityEngine.Random.value * 360f, 0) * Vector3.forward * UnityEngine.Random.Range(2.6f, 3.8f);
            Lance(o, r * 0.7f, 1.6f * P, 0.7f + G * 0.3f, false);
        }
    }
    void Lance(Vector3 c, float r, float coef, float size, bool main)
    {
        // A sun column at the strike point.
        var lance = new GameObject("SunLance");
        lance.transform.position = c;
        lance.AddComponent<SunPillar>().Init(r, size);
        ImpactFlash.Spawn(c + Vector3.up, GoldC, (main ? 4f : 2.4f) * size, 0.3f, true);
        Fx.Fire(c, main ? 40 : 18, r * 0.7f, 5f, 0.3f);
        Fx.Ring(c, GoldC, 0.5f, 30, r * 4.5f, true, 0.16f);
        for (int i = 1; i <= 3; i++) Fx.Ring(c + Vector3.up * i * 2.4f, Color.Lerp(GoldC, Color.white, 0.4f), r * (0.6f + 0.2f * i), 14, 2f + i, true, 0.1f);
        // The sun column also burns the GROUND.
        GroundMark.Scorch(c, r * 1.2f);
        Sfx.Play("boom", main ? 1f : 0.6f, 0.08f); Sfx.Play("fire", 0.8f, 0.08f);
        PixelCamera.Shake(main ? 0.45f : 0.2f);
        if (main) Juice.Hitstop(0.06f);
        Combat.Circle(c, r, Team.Player, u =>
        {
            // Embers spawn only on a hit that landed, only with the Phoenix Staff power, and at
            // 15% of the lance's coefficient.
            if (p.HitEnemy(u, coef, Vector3.up, 2f, Element.Fire, false, 0.08f, 0f, 0f, 0f, 0f, 3f, 0f, true) && p.Has(Power.PhoenixStaff)) Embers(u.Pos, coef * 0.15f);
        });
    }
    void Embers(Vector3 at, float coef)
    {
        for (int i = 0; i < 3; i++)
        {
            // Three directions 120° apart, each turned by up to 40° more at random.
            Vector3 d = Quaternion.Euler(0, i * 120f + UnityEngine.Random.value * 40f, 0) * Vector3.forward;
            Projectile pr = p.Bolt(d, 13f, 9f, FlameC, 0.12f, 0, (u, b) => p.HitEnemy(u, coef, b.vel, 1f, Element.Fire, false, 0f, 0f, 0f, 0f, 0f, 0.5f, 0f, true), Element.Fire);
            // Moves the bolt to the hit point at ground height, 0.6 m out along its direction,
            // instead of leaving it where p.Bolt spawned it.
            pr.transform.position = new Vector3(at.x, 0, at.z) + d * 0.6f;
            pr.homing = 260f;
        }
    }

    // -------------------------------------------------------------- 8. Ember Wardens
    void SummonWardens(float P, bool ov)
    {
        // Recasting replaces the wardens rather than adding to them.
        foreach (var s in wardens) if (s) s.Dismiss();          // the old wardens leave
        wardens.Clear();
        // One warden, plus one at rank III, one at rank VI and one on Overload, for up to four,
        // spaced evenly around the player.
        int n = 1 + (Rank >= 3 ? 1 : 0) + (Rank >= 6 ? 1 : 0) + (ov ? 1 : 0);
        float life = 14f + Rank;
        for (int i = 0; i < n; i++) wardens.Add(EmberWarden.Spawn(p, i * Mathf.PI * 2f / n, P, life, Grand, this));
        Sfx.Play("fire", 0.9f, 0.08f);
        ImpactFlash.Spawn(Chest, FlameC, 1.8f + Grand, 0.16f, true);
        Fx.Ring(p.Pos, FlameC, 0.5f, 20, 4f, true, 0.16f);
    }

    // -------------------------------------------------------------- 9. Falling Star
    void FallingStars(Vector3 land, Vector3 dir, float P, bool ov, Net.DepthsPvpAttack pvp)
    {
        int n = 1 + (Rank >= 6 ? 1 : 0) + (ov ? 1 : 0);
        for (int i = 0; i < n; i++)
        {
            // The first star falls straight; later ones alternate +14° and -14°.
            float a = i == 0 ? 0f : (i % 2 == 1 ? 14f : -14f);
            Vector3 d = Quaternion.Euler(0, a, 0) * dir;
            // Later stars land 1.4 m to the side of the first, alternating sides.
            Vector3 at = land + (i == 0 ? Vector3.zero : new Vector3(d.z, 0, -d.x) * (i % 2 == 1 ? 1.4f : -1.4f));
            // Each star starts 0.35 s after the previous one, and only the first carries the
            // player-versus-player attack.
            p.StartCoroutine(FallingStar(at, d, P, i * 0.35f, i == 0 ? pvp : default));
        }
    }
    IEnumerator FallingStar(Vector3 land, Vector3 dir, float P, float delay, Net.DepthsPvpAttack pvp)
    {
        if (delay > 0f) yield return new WaitForSeconds(delay);
        float G = Grand, size = 0.9f + G * 0.35f;
        // telegraph the landing spot
        Telegraph.Circle(land, 2f, 0.9f, FlameC);
        // the body: a glowing boulder inside a fire shell, trailing flame
        var rock = new GameObject("FallingStar");
        // Destroyed after 6 s at the latest, even if the coroutine stops early.
        UnityEngine.Object.Destroy(rock, 6f);
        var m = new MeshBuilder(); m.Blob(Vector3.zero, Vector3.one * size, 11, 0.25f);
        Art.MeshObject("rock", m.Build("fstar"), Art.Mat("obsidian", Color.white, new Color(3f, 1f, 0.25f), 0.05f), rock.transform, Vector3.zero);
        var grad = new MeshBuilder(); grad.Blob(Vector3.zero, Vector3.one * size * 1.35f, 12, 0.15f);
        // Built lazily once FxArt is ready. Until then the halo uses a plain unlit material.
        if (FxArt.Ready && !starCorona) starCorona = FxArt.Shell(new Color(1f, 0.42f, 0.1f), 0.12f, 1.4f, 1.7f, 0.6f);
        Art.MeshObject("halo", grad.Build("fstarHalo"), starCorona ? starCorona : Art.UnlitMat("white", new Color(0.9f, 0.35f, 0.08f, 1f), true, true, false), rock.transform, Vector3.zero);
        p.NeonTrail(rock, FlameC, 1.2f * size, 0.35f + G * 0.2f);
        var light = rock.AddComponent<Light>();
        light.type = LightType.Point; light.color = FlameC; light.range = 8f; light.intensity = 3f;
        // fall in fast from high up
        Vector3 from = land + new Vector3(-5, 16, -5);
        float t = 0f;
        // The boulder falls for 0.9 s from a point 16 up and offset diagonally, ending at its
        // resting height above the landing spot.
        while (t < 0.9f)
        {
            rock.transform.position = Vector3.Lerp(from, land + Vector3.up * size, t / 0.9f);
            rock.transform.Rotate(300 * Time.deltaTime, 200 * Time.deltaTime, 0);
            Fx.Fire(rock.transform.position, 3, 0.5f, 0.5f, 0.3f);
            yield return null; t += Time.deltaTime;
        }
        // ---------- CRASH.
        ImpactFlash.Spawn(land + Vector3.up, FlameC, 3f + G, 0.25f, true);
        Fx.Fire(land, 30, 1.5f, 3f, 0.3f);
        Fx.Ring(land, FlameC, 0.4f, 26, 7f, true, 0.14f);
        GroundMark.Crack(land, 1.6f + G);
        Sfx.Play("boom", 1f, 0.08f); PixelCamera.Shake(0.4f);
        Net.RequestDepthsPvpImpact(p, pvp, land);
        // The crash hits everything within 2.2 m at 1.6 × P. With the Phoenix Staff, each landed
        // hit also throws embers.
        Combat.Circle(land, 2.2f, Team.Player, u =>
        { if (p.HitEnemy(u, 1.6f * P, u.Pos - land, 6f, Element.Fire, false, 0.05f, 0f, 0f, 0f, 0f, 3f, 0f, true) && p.Has(Power.PhoenixStaff)) Embers(u.Pos, 0.25f * P); });

        // ---------- ROLL: it stays a rolling fireball while it travels
        float dist = 5f + 0.7f * Rank, speed = 3.6f;
        Vector3 pos = land; float tick = 0f; float field = 0f;
        t = 0f;
        // Rolls dist/speed seconds: 5.7 m at 3.6 m/s, about 1.58 s, at rank 1.
        while (t < dist / speed)
        {
            Vector3 next = pos + dir * speed * Time.deltaTime;
            // Stops rolling at the first blocked point, then bursts where it stands.
            if (World.Blocked(next, 0.6f)) break;
            pos = next;
            rock.transform.position = pos + Vector3.up * size;
            rock.transform.Rotate(Vector3.Cross(Vector3.up, dir) * 400 * Time.deltaTime, Space.World);
            Fx.Fire(pos + Vector3.up * 0.5f, 3, 0.7f, 2f, 0.26f);
            tick -= Time.deltaTime; field -= Time.deltaTime;
            // tick starts at 0, so the first rolling damage lands on the first frame of the roll
            // and then every 0.25 s.
            if (tick <= 0f)
            {
                tick = 0.25f;
                Combat.Circle(pos, 1.9f, Team.Player, u => p.HitEnemy(u, 0.5f * P, dir, 1.5f, Element.Fire, false, 0f, 0f, 0f, 0f, 0f, 1f, 0f, false));
                Sfx.Play("fire", 0.25f, 0.2f);
            }
            // A burning ground patch and scorch mark every 0.35 s along the path.
            if (field <= 0f)        // drops flame and scorch marks as it rolls
            {
                field = 0.35f;
                GroundField.Spawn(pos, 1.1f, p.WeaponDamage * 0.6f * P, 3f, Element.Fire, Team.Player, p);
                GroundMark.Scorch(pos, 1f);
            }
            yield return null; t += Time.deltaTime;
        }
        ImpactFlash.Spawn(pos + Vector3.up, FlameC, 1.6f, 0.14f, false);
        Fx.FireSpray(pos + Vector3.up * 0.5f, Vector3.up, 16, 7f, 0.5f, 0.25f);
        // Detaches the trails before the rock is destroyed, so they fade out on their own instead
        // of vanishing with it.
        foreach (var tr in rock.GetComponentsInChildren<TrailRenderer>()) { tr.transform.SetParent(null, true); tr.autodestruct = true; tr.emitting = false; }
        UnityEngine.Object.Destroy(rock);
    }

    // -------------------------------------------------------------- 10. Bagua Blast
    void BaguaBlast(float P, bool ov)
    {
        Vector3 o = p.Pos;
        // The all-round wave comes from rank VII or Overload.
        bool all = ov || Rank >= 7;
        Sfx.Play("boom", 0.8f, 0.08f); Sfx.Play("magic", 0.8f, 0.08f); Sfx.Play("zap", 0.4f, 0.08f);
        PixelCamera.Shake(0.35f);
        InvokeSeal.Spawn(o, orbs, Art.Hex("f4f0ff"), 0.8f, all ? 9f : 4f);   // all three sigils burst outward
        // A wave of all three elements from the caster (EIGHT directions from rank VII, or on Overload).
        HashSet<Unit> seenInWave = new HashSet<Unit>();
        // All eight waves share one hit set, so a foe caught by overlapping 50° cones is hit only
        // once in total. They use 85% power against the single 60° wave's full power.
        if (all) for (int i = 0; i < 8; i++) p.StartCoroutine(BlastWave(o, Quaternion.Euler(0, i * 45f, 0) * Aim, P * 0.85f, seenInWave, 50f));
        else p.StartCoroutine(BlastWave(o, Aim, P, seenInWave, 60f));
    }
    IEnumerator BlastWave(Vector3 o, Vector3 dir, float P, HashSet<Unit> hit, float cone)
    {
        Color[] cols = { FrostC, StormC, FlameC };
        // The wave travels 8.3 m at rank 1, and the Fire blow stuns 0.55 s.
        float range = 8f + 0.3f * Rank;
        float G = Grand, stun = 0.5f + 0.05f * Rank;
        Vector3 side = new Vector3(dir.z, 0, -dir.x);
        // Advances 0.8 m every 0.03 s. At rank 1 that is 10 steps, from 1 to 8.2 m, taking about
        // 0.3 s.
        for (float d = 1f; d <= range; d += 0.8f)
        {
            // Bands of all three elements across the cone: the wave is VISIBLE where
            // it hits so hits never appear out of nowhere.
            float half = Mathf.Tan(cone * 0.5f * Mathf.Deg2Rad) * d;
            // Five bands across the cone's width at this distance, coloured Frost, Storm, Flame,
            // Frost, Storm.
            for (int s = -2; s <= 2; s++)
                Fx.Magic(o + dir * d + side * half * s / 2f + Vector3.up, cols[(s + 2) % 3], 2 + Mathf.RoundToInt(G * 2f), 0.2f, 0.5f, 0.14f);
            // Only the first two steps, at 1 and 1.8 m, add the white flash near the caster.
            if (d < 1.9f) ImpactFlash.Spawn(o + dir * d + Vector3.up, Color.white, 1.5f, 0.12f, false);
            // Each foe takes three blows: Water, Frost (root) and Fire (knockback and stun).
            Combat.Cone(o, dir, d, cone, Team.Player, u =>
            {
                // HashSet.Add returns false for a foe already in the set, which keeps the later,
                // longer cones from hitting it again.
                if (!hit.Add(u)) return;             // the wave hits each foe once as it passes
                p.HitEnemy(u, 0.5f * P, dir, 0f, Element.Water, false, 0f, 0f, 0f, 0f, 0f, 1f, 0f, false);
                p.HitEnemy(u, 0.6f * P, dir, 0f, Element.Frost, false, 0.03f, 0f, 0.6f, 0f, 0f, 1f, 0f, true);
                p.HitEnemy(u, 0.8f * P, dir, 12f, Element.Fire, false, 0f, stun, 0f, 0f, 0f, 1f, 0f, true);
            });
            yield return new WaitForSeconds(0.03f);
        }
    }

    // -------------------------------------------------------------- dash / hits / ripostes
    public override DashInfo Dash() => new DashInfo { distance = p.dashEx && Dominant() == Element.Arcane ? 11f : 7f, time = 0.15f, invuln = 0.22f, blink = true };
    /// <summary>
    /// The blink reaches 11 m instead of 7 m only when the Mist Step's extra effect is active
    /// (dashEx) and Storm leads. Every blink leaves a ground field at the start point, Water for
    /// Storm.
    /// </summary>
    public override void OnBlink(Vector3 from, Vector3 to)
    {
        Element e = Dominant();
        Color col = OrbColor(e);
        float G = Grand;
        for (int i = 0; i <= 8; i++) Fx.Magic(Vector3.Lerp(from, to, i / 8f) + Vector3.up, col, 2 + Mathf.RoundToInt(G * 2f), 0.3f, 0.3f, 0.1f);
        ImpactFlash.Spawn(from + Vector3.up, col, 1f + G * 0.5f, 0.12f, false);
        ImpactFlash.Spawn(to + Vector3.up, col, 1f + G * 0.5f, 0.12f, false);
        // Grand: a small seal where you land.
        if (G > 0.35f) InvokeSeal.Spawn(to, orbs, col, 0.4f, 1.6f);
        // A field of the leading element where you left (Storm leaves Water).
        GroundField.Spawn(from, 1.6f, p.WeaponDamage * 0.5f, 2.5f, e == Element.Arcane ? Element.Water : e, Team.Player, p);
        // The elemental extra effects below need dashEx.
        if (!p.dashEx) return;
        switch (e)
        {
            case Element.Fire:
                ImpactFlash.Spawn(to + Vector3.up, col, 2.4f, 0.2f, true);
                Fx.FireSpray(to, Vector3.up, 30, 10f, 0.4f, 0.3f);
                Fx.Ring(to, col, 0.6f, 24, 8f, true, 0.16f);
                Sfx.Play("boom", 0.7f, 0.08f); PixelCamera.Shake(0.3f);
                Combat.Circle(to, 3.2f, Team.Player, u => p.HitEnemy(u, 1.4f, u.Pos - to, 8f, Element.Fire, false, 0f, 0f, 0f, 0f, 0f, 3f, 0f, true));
                break;
            case Element.Frost:
                ImpactFlash.Spawn(from + Vector3.up, col, 2f, 0.18f, true);
                Fx.Frost(from + Vector3.up * 0.5f, 30, 2f);
                for (int i = 0; i < 6; i++) { float a = i * Mathf.PI / 3f; IceSpike.Spawn(from + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 2.2f, 0.8f, 1.1f); }
                Sfx.Play("ice", 0.8f, 0.08f);
                Combat.Circle(from, 3.4f, Team.Player, u => p.HitEnemy(u, 0.8f, u.Pos - from, 2f, Element.Frost, false, 0f, 0f, 1.6f, 0f, 0f, 3f, 0f, true));
                break;
            default:   // Storm: lightning strikes the path
                Sfx.Play("zap", 0.9f, 0.08f);
                // The lightning hits a 3 m wide strip along the whole blink path.
                Vector3 delta = to - from; float dist = delta.magnitude;
                Combat.Rect(from, delta, dist, 3f, Team.Player, u => { ArcBolt.Spawn(u.Pos + Vector3.up * 12f, u.Pos + Vector3.up * 0.3f, StormC, 0.2f, 0.25f); p.HitEnemy(u, 1.1f, u.Pos - from, 3f, Element.Arcane, false, 0.03f, 0.3f, 0f, 0f, 0f, 3f, 0f, true); });
                for (int i = 0; i < 3; i++) { Vector3 mid = Vector3.Lerp(from, to, (i + 0.5f) / 3f); ArcBolt.Spawn(mid + Vector3.up * 10f, mid, StormC, 0.15f, 0.2f); }
                break;
        }
    }
    /// <summary>
    /// This class does nothing on a riposte.
    /// </summary>
    public override void Riposte(Unit attacker, Hit h) { }
    public override void HitFx(Unit u, Vector3 at, Vector3 dir, bool crit, float power)
    {
        Color col = OrbColor(Dominant());
        Vector3 foot = u.Pos + Vector3.up * 0.05f;
        // The rune ring is at least 0.35 in radius, otherwise 70% of the unit's radius.
        float r = Mathf.Max(0.35f, u.radius * 0.7f);
        Fx.Ring(foot, col, r, 8 + Mathf.RoundToInt(power * 6f), -1.2f, true, 0.07f);      // a small rune ring at its feet
        Fx.Glow(at, col, 1 + (crit ? 2 : 0), 0.2f, 1.1f, 0.08f, 0.6f);
        if (crit) Fx.Ring(foot, Color.Lerp(col, Color.white, 0.5f), r * 1.6f, 14, -1.6f, true, 0.08f);
        float G = Grand;
        // Only at Grand 0.3 and above does each hit add affinity-coloured motes.
        if (G < 0.3f) return;
        // Grand: each hit leaks a sliver of the orb skill - motes at its feet.
        Fx.Glow(foot, p.Aff.glow, 1 + Mathf.RoundToInt(G * 3f), r, 1.5f, 0.08f, 0.8f);
    }
}
}
