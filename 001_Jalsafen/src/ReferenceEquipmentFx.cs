/*
 * Emits small particle effects around one equipment piece. Setup picks a profile from the power
 * (or failing that the element), a rate from rank and a brightness-capped colour. LateUpdate then
 * runs each frame, and only while the piece is within cull distance of the viewer. It builds up
 * emission credit, draws from a token bucket shared by every instance, and spawns at most one
 * profile-shaped particle. Storm-profile pieces also flicker a pair of line renderers as arcs.
 * Until Setup runs, ParticlesPerSecond is 0, so no particles are emitted.
 */
using UnityEngine;

namespace Jalsafen {
public sealed class ReferenceEquipmentFx : MonoBehaviour {
    public Element Element { get; private set; }
    public Element EffectElement { get; private set; }
    public Color Color { get; private set; }
    public int Tier { get; private set; }
    public int Rank { get; private set; }
    public Power Power { get; private set; }
    public ReferenceEquipmentFxProfile Profile { get; private set; }
    public int ParticlesPerSecond { get; private set; }
    public int EmittedCount { get; private set; }
    /// <summary>
    /// Refill rate of the shared token bucket, in tokens per second across all instances.
    /// </summary>
    public const int GlobalParticlesPerSecond = 96;
    public const float CullDistance = 28f;
    /// <summary>
    /// Counts successful emissions from every instance and is never reset in this class.
    /// </summary>
    static int globalEmitted;
    public static int GlobalEmittedCount { get { return globalEmitted; } }
    float accumulator;
    int sequence;
    Color paint;
    public void Setup(Element element, Color colour, int tier, int rank, Power power = Power.None) {
        Element = element; Color = colour; Tier = tier; Rank = rank; Power = power;
        Profile = ResolveProfile(element, power);
        // A profile chosen from a power overrides the element. Storm, Gale, Relic and Arcane keep
        // the element passed in.
        EffectElement = Profile == ReferenceEquipmentFxProfile.Ember ? Element.Fire :
            Profile == ReferenceEquipmentFxProfile.Rime ? Element.Frost :
            Profile == ReferenceEquipmentFxProfile.Tide ? Element.Water :
            Profile == ReferenceEquipmentFxProfile.Venom ? Element.Poison : element;
        // Rank 0 or below gives 3, rank 1 gives 5 and rank 2 or above gives 7.
        ParticlesPerSecond = rank >= 2 ? 7 : rank == 1 ? 5 : 3;
        // Divides by the brightest channel so none exceeds 1. For example, (2, 1, 0.5) becomes (1,
        // 0.5, 0.25), while colours already within 1 stay unchanged and alpha is forced to 1.
        float s = Mathf.Max(1f, colour.maxColorComponent);
        paint = new Color(colour.r / s, colour.g / s, colour.b / s, 1);
        accumulator = 0; sequence = EmittedCount = 0;
    }
    /// <summary>
    /// Powers are checked before the element, so a Gale power on a Fire element resolves to Gale.
    /// </summary>
    public static ReferenceEquipmentFxProfile ResolveProfile(Element element, Power power) {
        if (power == Power.Gale) return ReferenceEquipmentFxProfile.Gale;
        if (power == Power.Stormcaller || power == Power.Skybreaker) return ReferenceEquipmentFxProfile.Storm;
        if (power == Power.Ember || power == Power.PhoenixStaff || power == Power.Sunforge) return ReferenceEquipmentFxProfile.Ember;
        if (power == Power.WintersBite) return ReferenceEquipmentFxProfile.Rime;
        if (power == Power.TidecallerOrb || power == Power.LeviathanTide) return ReferenceEquipmentFxProfile.Tide;
        if (power == Power.RelicDawnstring || power == Power.RelicWorldsplitter || power == Power.RelicEclipseFang || power == Power.RelicHeavensAxis) return ReferenceEquipmentFxProfile.Relic;
        if (element == Element.Fire) return ReferenceEquipmentFxProfile.Ember;
        if (element == Element.Frost) return ReferenceEquipmentFxProfile.Rime;
        if (element == Element.Water) return ReferenceEquipmentFxProfile.Tide;
        if (element == Element.Poison) return ReferenceEquipmentFxProfile.Venom;
        return ReferenceEquipmentFxProfile.Arcane;
    }
    /// <summary>
    /// A QaFocus point takes precedence over the player. With neither present, every position
    /// counts as near.
    /// </summary>
    public static bool NearViewer(Vector3 position) {
        const float squared = CullDistance * CullDistance;
        if (PixelCamera.QaFocus.HasValue)
            return (position - PixelCamera.QaFocus.Value).sqrMagnitude <= squared;
        if (Player.I) return (position - Player.I.Pos).sqrMagnitude <= squared;
        return true;
    }
    /// <summary>
    /// Bucket capacity is 8 tokens. A budgetAt below zero marks a bucket that has never been used.
    /// </summary>
    static float tokens = 8, budgetAt = -1;
    public static bool TryBudget(Vector3 position) {
        if (!NearViewer(position)) return false;
        float now = Time.time;
        // On first use, or if Time.time has gone backwards, the bucket starts full again.
        if (budgetAt < 0 || now < budgetAt) { budgetAt = now; tokens = 8; }
        // Refills by elapsed seconds times 96, capped at 8. For example, an empty bucket 0.05 s
        // later holds 4.8.
        tokens = Mathf.Min(8, tokens + Mathf.Max(0, now - budgetAt) * GlobalParticlesPerSecond);
        budgetAt = now;
        if (tokens < 1) return false;
        tokens -= 1; globalEmitted++; return true;
    }
    // — native storm — one jagged arc forking off every few seconds
    readonly Vector3[] arcPts = new Vector3[5];
    UnityEngine.LineRenderer[] arc;
    /// <summary>
    /// arcWait is the pause between bursts, arcStep is the interval between jolts within a burst,
    /// and arcJolts is the number of jolts left.
    /// </summary>
    float arcWait = 0.4f, arcStep;
    int arcJolts;
    void TickArc(float dt) {
        if (!FxArt.Ready) return;
        // Created lazily with 5 points, matching the length of arcPts.
        if (arc == null) arc = Bolt.ArcPair(transform, 5);
        if (arcJolts <= 0) {
            arc[0].enabled = arc[1].enabled = false;
            arcWait -= dt;
            if (arcWait > 0) return;
            // The integer Range excludes its maximum, so each burst has 2 or 3 jolts.
            arcJolts = UnityEngine.Random.Range(2, 4);
            arcStep = 0;
            // Stronger pieces arc more often.
            arcWait = UnityEngine.Random.Range(0.2f, 0.7f) / (1 + Rank * 0.25f);
        }
        arcStep -= dt;
        if (arcStep > 0) return;
        // Jolts within a burst redraw 15 times per second.
        arcStep = 1f / 15f;
        arcJolts--;
        // Undo emitter scale.
        float lossy = 1f / Mathf.Max(0.2f, transform.lossyScale.y);
        Vector3 a = UnityEngine.Random.insideUnitSphere * 0.12f * lossy;
        // The end point drops 0.25–0.55 along negative up from the start, plus some jitter.
        Vector3 b = a + (-UnityEngine.Vector3.up * UnityEngine.Random.Range(0.25f, 0.55f) +
                         UnityEngine.Random.insideUnitSphere * 0.15f) * lossy;
        Vector3 axis = (b - a).normalized;
        for (int i = 0; i <= 4; i++) {
            Vector3 P = UnityEngine.Vector3.Lerp(a, b, i / 4f);
            // Endpoints stay on the line, and the three inner points are pushed sideways from the
            // axis.
            if (i > 0 && i < 4)
                P += UnityEngine.Vector3.Cross(axis, UnityEngine.Random.onUnitSphere) * 0.07f * lossy;
            arcPts[i] = P;
        }
        // Both renderers share the same points. The first is a 0.12-wide stroke, the second is
        // 0.05 wide, and each tapers to 40% at the end.
        for (int i = 0; i < 2; i++) {
            arc[i].enabled = true;
            arc[i].SetPositions(arcPts);
            arc[i].startWidth = i == 0 ? 0.12f : 0.05f;
            arc[i].endWidth = arc[i].startWidth * 0.4f;
        }
    }

    void LateUpdate() {
        Vector3 position = transform.position;
        if (!NearViewer(position)) {
            // Dropping credit while out of range stops a burst of particles when the piece comes
            // back into view.
            accumulator = 0;
            if (arc != null) arc[0].enabled = arc[1].enabled = false;
            return;
        }
        if (Profile == ReferenceEquipmentFxProfile.Storm) TickArc(Mathf.Min(Time.deltaTime, 0.1f));
        // Capping credit at 1 means at most one particle per frame and no backlog. At rank 1 and
        // 60 fps, each frame adds about 0.083, so a particle comes roughly every 12 frames.
        accumulator = Mathf.Min(1, accumulator + Mathf.Min(Time.deltaTime, 0.2f) * ParticlesPerSecond);
        if (accumulator < 1) return;
        // Credit is spent before the budget check, so a particle the budget refuses is dropped
        // rather than retried.
        accumulator -= 1;
        if (!TryBudget(position)) return;
        EmittedCount++;
        // Tiny, rotating orbit around the element part
        sequence++;
        // The angle advances by a fixed step per particle, so successive particles spread around
        // the orbit.
        float angle = sequence * 2.399963f;
        // The orbit radius is 0.085, and the vertical swing is scaled to 0.45 of that.
        Vector3 wobble = new Vector3(
            Mathf.Cos(angle), Mathf.Sin(angle * 0.7f) * 0.45f, Mathf.Sin(angle)) * 0.085f;
        switch (Profile) {
            case ReferenceEquipmentFxProfile.Ember:
                // Ember ignores both the wobble and the normalized colour.
                Fx.Fire(position, 1, 0.035f, 0.45f, 0.065f);
                break;
            case ReferenceEquipmentFxProfile.Rime:
                Fx.Glow(position + wobble, paint, 1, 0.01f, 0.08f, 0.05f, 0.4f);
                break;
            case ReferenceEquipmentFxProfile.Gale:
                Fx.Spray(position + wobble, transform.right, paint, 1,
                    0.35f, 0.08f, 0.035f, 0.28f);
                break;
            case ReferenceEquipmentFxProfile.Storm:
                // Alternates the direction per particle, and lightens every odd one 35% toward
                // white.
                Fx.Spray(position + wobble, sequence % 2 == 0 ? transform.up : -transform.right,
                    sequence % 2 == 0 ? paint : Color.Lerp(paint, Color.white, 0.35f), 1,
                    0.55f, 0.05f, 0.04f, 0.18f);
                break;
            case ReferenceEquipmentFxProfile.Tide:
                Fx.Glow(position + wobble * 0.75f, paint, 1, 0.015f, 0.1f, 0.055f, 0.35f);
                break;
            case ReferenceEquipmentFxProfile.Venom:
                Fx.Glow(position + wobble, paint, 1, 0.02f, 0.18f, 0.055f, 0.45f);
                break;
            case ReferenceEquipmentFxProfile.Relic:
                // Alternates between the normalized colour and a fixed hex colour.
                Fx.Glow(position + wobble, sequence % 2 == 0 ? paint : Art.Hex("ffe4a0"),
                    1, 0.01f, 0.12f, 0.055f, 0.32f);
                break;
            default:
                Fx.Glow(position + wobble, paint, 1, 0.015f, 0.15f, 0.05f, 0.4f);
                break;
        }
    }
}
}
