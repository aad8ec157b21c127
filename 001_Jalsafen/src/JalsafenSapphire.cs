/*
 * Provides three independent helpers. The first reads a player's health, energy and ultimate
 * readiness as clamped or boolean values. The second builds procedural honey, wax and amber
 * textures: each id maps to a per-pixel function that blends Fbm noise fields, quantizes the
 * result through Ramp with Bayer dither, and for comb textures looks up a hexagonal cell through
 * Comb. The third is a singleton that each frame decides from player position, map and darkness
 * whether to spawn pollen or petals and whether to show a fixed pool of five wandering
 * butterflies.
 */
using UnityEngine;

namespace Jalsafen {
public static class VitalArcState06 {
    /// <summary>
    /// Returns 0 for a missing player, non-finite values or a non-positive max, so the division
    /// never sees zero or NaN; otherwise hp 30 of 40 gives 0.75, and overheal clamps to 1.
    /// </summary>
    public static float Health(Player p){ if(!p || !Finite(p.hp) || !Finite(p.maxHp) || p.maxHp<=0f) return 0f; return Mathf.Clamp01(p.hp/p.maxHp); }
    /// <summary>
    /// Energy is read on a fixed 100 scale: 150 clamps to 1 and negative values to 0.
    /// </summary>
    public static float Energy(Player p){ if(!p || !Finite(p.energy)) return 0f; return Mathf.Clamp01(p.energy/100f); }
    public static bool UltimateReady(Player p){
        // Any state other than Free or Recover, death or stun blocks readiness before the kit is
        // consulted.
        if(!p || p.kit==null || p.dead || p.Stunned || (p.state!=Player.State.Free&&p.state!=Player.State.Recover)) return false;
        // The warrior check comes before the energy finiteness test, so a warrior with NaN energy
        // still reports its own flag.
        if(p.kit is WarriorKit w) return w.UltimateReadyReadOnly;
        if(!Finite(p.energy)) return false;
        // Taoist readiness ignores energy cost and needs Overload plus at least one of the two
        // slotted spells off cooldown.
        if(p.kit is TaoistKit t) return t.Overload && (SpellReady(t,t.slot1)||SpellReady(t,t.slot2));
        // Other kits treat slot index 5 as the ultimate, so arrays with five or fewer entries
        // report false.
        Ability[] all=p.kit.a; if(all==null||all.Length<=5) return false;
        Ability u=all[5];
        return u!=null && u.Ready && p.energy>=u.energyCost;
    }
    /// <summary>
    /// An empty slot id counts as not ready, and a cooldown must be finite and at or below zero.
    /// </summary>
    static bool SpellReady(TaoistKit kit,string id){ if(string.IsNullOrEmpty(id)) return false; float cd=kit.Cd(id); return Finite(cd)&&cd<=0f; }
    static bool Finite(float value){ return !float.IsNaN(value)&&!float.IsInfinity(value); }
}

public static class AmberArt {
    /// <summary>
    /// Comb spaces columns 12 px apart over 8 columns and rows 96/7 px apart over 7 rows, so both
    /// fill exactly 96 px and the cell pattern tiles seamlessly.
    /// </summary>
    const int CombTile = 96;

    // Общая обёртка палитры: непрерывное v с дизерингом Байера,
    // затем ступень палитры.
    static Color H(string h) { return Art.Hex(h); }
    static Color Ramp(Color[] pal, float v, int x, int y, float dither = 0.16f) {
        // Adding the Bayer offset before clamping makes neighbouring pixels near a band boundary
        // alternate between two palette steps.
        v = Mathf.Clamp01(v + Art.Bayer(x, y) * dither);
        // With 5 colours, v 0.5 gives index 2, and v 1 gives 5, which clamps to 4.
        int i = Mathf.Clamp(Mathf.FloorToInt(v * pal.Length), 0, pal.Length - 1);
        return pal[i];
    }

    // Ближайший центр ячейки гексагональной сетки; inner - 1 в центре, 0 на краю.
    static void Comb(int x, int y, out int cx, out int cy,
                     out float inner, out Vector2 local) {
        // A is the row pitch (about 13.71 px). Columns sit 1.5*B = 12 px apart, and odd columns
        // are shifted down half a row.
        const float A = CombTile / 7f, B = 8f;
        // Sampling at pixel centres keeps the grid symmetric, and the huge initial best lets the
        // first candidate win.
        float px = x + 0.5f, pz = y + 0.5f, best = 1e9f;
        cx = 0; cy = 0; local = Vector2.zero;
        int near = Mathf.FloorToInt(px / (1.5f * B));
        // Only the 3×3 neighbourhood around the estimated column and row is tested; the nearest
        // centre by squared distance wins, and ties keep the first found.
        for (int Jx = near - 1; Jx <= near + 1; Jx++) {
            float wx = Jx * 1.5f * B, rowOffset = (Jx & 1) != 0 ? A * .5f : 0f;
            int firstZ = Mathf.FloorToInt((pz - rowOffset) / A);
            for (int Jz = firstZ - 1; Jz <= firstZ + 1; Jz++) {
                float wz = Jz * A + rowOffset;
                float dx = px - wx, dz = pz - wz, dist2 = dx*dx + dz*dz;
                if (dist2 >= best) continue;
                best = dist2; cx = Jx; cy = Jz; local = new Vector2(dx, dz);
            }
        }
        float ax = Mathf.Abs(local.x), az = Mathf.Abs(local.y);
        float apothem = A * .5f;
        // Hex distance is the larger of the vertical offset and the projection onto a 30° edge
        // normal, divided by the apothem. For example, local (0, 3.43) gives 0.5, so inner is 0.5.
        float hex = Mathf.Max(az, ax * .8660254f + az * .5f) / apothem;
        inner = 1f - hex;
        // A positive modulo wraps ids into 8 columns and 7 rows, so column -1 becomes 7. Per-cell
        // hashes then repeat across the texture seam.
        cx = ((cx % 8) + 8) % 8; cy = ((cy % 7) + 7) % 7;
    }

    /// <summary>
    /// Unknown ids return null. Each case passes MakeTex a size and a per-pixel lambda, and every
    /// noise call uses its own seed so the layers stay independent.
    /// </summary>
    public static Texture2D Build(string id) {
        switch (id) {
            case "g_wax": { // 256 - воск
                Color[] wax = { H("664624"), H("74522a"), H("825e32"), H("8e6a38"), H("9a7642"), H("a6824c") };
                return Art.MakeTex(id, 256, 256, (x, y) => {
                    float w = Art.Fbm(x, y, 2201, 256, 128, 2);
                    float g = Art.Fbm(x, y, 2202, 256, 32, 3);
                    float v = Art.Fbm(x, y, 2203, 256, 8, 2);
                    // Three noise fields are weighted 0.45, 0.40 and 0.2 and shifted by -0.02
                    // before palette lookup.
                    Color c = Ramp(wax, w * 0.45f + g * 0.40f + v * 0.2f - 0.02f, x, y);
                    // гексагональная сот: граница ячейки - тёмная линия-канавка
                    float Jx = (x + Art.Fbm(x,y,2204, 256, 64, 1) * 10) / 22f;
                    float Jz = (y + Art.Fbm(x,y,2205, 256, 64, 1) * 10) / 22f;
                    // These lines skew into axial hex coordinates (1.1547 is 2/√3 and 0.57735 is
                    // 1/√3) and round all three cube coordinates. The largest rounding error grows
                    // toward cell borders.
                    float u = Jx * 1.1547f, vv = Jz - Jx * 0.57735f;
                    float cu = Mathf.Round(u), cv = Mathf.Round(vv), cw = Mathf.Round(-u-vv);
                    float h = Mathf.Max(Mathf.Abs(cu-u), Mathf.Max(Mathf.Abs(cv-vv), Mathf.Abs(cw+u+vv)));
                    // Grooves darken only where border distance exceeds 0.46 and a separate mask
                    // exceeds 0.55, so they appear in patches.
                    if (h > 0.46f && Art.Fbm(x, y, 2206, 256, 64, 2) > 0.55f)
                        c = Color.Lerp(c, H("4a321a"), 0.22f);
                    // тонкие трещины, пятна и редкие блёстки
                    if (Mathf.Abs(Art.Fbm(x, y, 2207, 256, 64, 3) - 0.5f) < 0.005f && Art.Fbm(x, y, 2213, 256, 128, 2) > 0.5f)
                        c = Color.Lerp(c, H("3a2410"), 0.45f);
                    // Two noise thresholds must both pass, and a per-pixel hash then picks the
                    // warm highlight about 20% of the time.
                    if (Art.Fbm(x, y, 2208, 256, 4, 1) > 0.88f && Art.Fbm(x, y, 2209, 256, 32, 2) > 0.6f)
                        c = Art.Hash(x, y, 2210) > 0.8f ? H("f0b048") : H("a85a12");
                    if (Art.Hash(x, y, 2211) > 0.997f) c = Art.Hash(x, y, 2212) > 0.7f ? H("fff0970") : H("d8c078");
                    return c;
                }, false);
            }
            case "g_waxdark": { // 256 - тёмный воск
                Color[] wax = { H("3a2814"), H("44301a"), H("4e381e"), H("584024"), H("62482a") };
                return Art.MakeTex(id, 256, 256, (x, y) => {
                    float w = Art.Fbm(x, y, 2301, 256, 128, 2);
                    float g = Art.Fbm(x, y, 2302, 256, 32, 3);
                    Color c = Ramp(wax, w * 0.5f + g * 0.45f, x, y);
                    // Cracks follow the narrow band where the noise is within 0.01 of its
                    // midpoint.
                    if (Mathf.Abs(Art.Fbm(x, y, 2303, 256, 64, 3) - 0.5f) < 0.01f)
                        c = Color.Lerp(c, H("3a2008"), 0.6f);
                    if (Art.Hash(x, y, 2304) > 0.998f) c = H("a87430");
                    return c;
                }, false);
            }
            case "g_sugar": { // посыпка - песчинки
                Color[] sug = { H("d8a850"), H("e4bc68"), H("eecc84"), H("f4dca0"), H("faeac0") };
                return Art.MakeTex(id, 128, 128, (x, y) => {
                    float s = Art.Fbm(x, y, 2401, 128, 4, 2), g = Art.Fbm(x, y, 2402, 128, 32, 3);
                    Color c = Ramp(sug, g * 0.55f + s * 0.45f, x, y, 0.22f);
                    // A single hash drives two exclusive outcomes: the top 1.5% of pixels turn
                    // bright and the bottom 1% turn dark.
                    float d = Art.Hash(x, y, 2403);
                    if (d > 0.985f) c = H("fff0970"); else if (d < 0.01f) c = H("c88a2a");
                    return c;
                }, false);
            }
            case "combfloor": { // 96×96
                Color[] gold = { H("b07a28"), H("bc8630"), H("c8943c"), H("d4a44c"), H("e0b864") };
                return Art.MakeTex(id, CombTile, CombTile, (x, y) => {
                    // Here h is Comb's inner value, so small h means near the wall.
                    Comb(x, y, out int Jx, out int Jz, out float h, out Vector2 p);
                    float noise = Art.Hash(Jx, Jz, 2501);
                    // Below 0.1 is the wall. From 0.1 to 0.2 is a rim whose shade depends on the
                    // sign of p.x - p.y, giving a diagonal bevel.
                    if (h < 0.10f) return H("fff0970");
                    if (h < 0.20f) return (p.x - p.y) > 0f ? H("9a6420") : H("e8c070");
                    // Deeper pixels, per-cell noise and a diagonal gradient all raise v, and the
                    // extra 0.15 biases the result toward brighter steps.
                    float v = Mathf.Clamp01(h * 1.2f) * 0.45f + noise * 0.3f + (p.y - p.x) * 0.012f;
                    Color c = Ramp(gold, v + 0.15f, x, y, 0.12f);
                    // блик в глубине ячейки
                    if (h > 0.72f && p.x < 0f && p.y > 0f && Art.Hash(Jx,Jz,2502) > 0.3f) c = H("fbe0a0");
                    return c;
                }, false);
            }
            case "combtop0": case "combtop1": case "combtop2":
            case "combtop0_glow": case "combtop1_glow": case "combtop2_glow": {
                // The seed comes from the digit at index 7, so "combtop2" gives 2662. Plain and
                // _glow variants share it, keeping their cell contents aligned.
                int seed = 2600 + (id[7] - '0') * 31;
                bool glow = id.EndsWith("_glow");
                return Art.MakeTex(id, CombTile, CombTile, (x, y) => {
                    Comb(x, y, out int Jx, out int Jz, out float h, out Vector2 p);
                    float noise = Art.Hash(Jx, Jz, seed);
                    // The per-cell hash picks the content: below 0.46 is brood, 0.46–0.8 is
                    // pollen, and above 0.985 is a gem. Cells between 0.8 and 0.985 fall through
                    // to the final return.
                    bool brood = noise < 0.46f, pollen = !brood && noise < 0.8f, gem = noise>0.985f;
                    if (glow) { // светятся только личинки и самоцветы
                        // In the glow mask, walls and anything but brood or gems are black. Brood
                        // brightens from 0.35 toward 1 at the centre, and gems stay at 0.8.
                        if (h < 0.2f || (!brood && !gem)) return Color.black;
                        float g = brood ? Mathf.Lerp(0.35f, 1f, h) : 0.8f;
                        return new Color(g, g, g, 1f);
                    }
                    if (h < 0.07f) return H("b88a3e");
                    if (h < 0.2f) return (p.x - p.y) > 0f ? H("e2c27c") : H("f6e2ac");
                    if (gem) return h > 0.6f ? H("fffaf0") : H("f4ead0");
                    if (brood) { // личинки: переход в янтарь по кругу
                        Color c = Ramp(new[] { H("642c06"), H("b0560c"), H("d27414"), H("e99628"), H("f6b844") },
                                       h * 0.8f + (p.y - p.x) * 0.02f, x, y, 0.10f);
                        // The highlight sits only deep in the cell and on one diagonal quadrant.
                        if (h > 0.6f && p.x < -1f && p.y > 1f) c = H("ffe2a0");
                        return c;
                    }
                    if (pollen) return Ramp(new[] { H("d8b46a"), H("e4c47e"), H("eed49a"), H("fff8ea") },
                                           h * 0.7f + (p.y - p.x) * 0.018f + 0.1f, x, y, 0.10f);
                    return h > 0.55f ? H("fff0970") : ((p.x - p.y) > 0f ? H("6e4214") : H("a87430"));
                }, false);
            }
            case "wax": { // 64: слои восковых чешуек
                Color[] wx = { H("b88430"), H("c8963c"), H("d6a84c"), H("e2b85e"), H("ecca78") };
                return Art.MakeTex(id, 64, 64, (x, y) => {
                    // Sampling x at four times the rate makes these features four times narrower
                    // along x than along y.
                    float a = Art.Fbm(x * 4, y, 2701, 256, 32, 2);
                    float b = Art.Fbm(x, y, 2702, 64, 16, 3);
                    Color c = Ramp(wx, a * 0.55f + b * 0.4f, x, y, 0.14f);
                    // тёмные границы слоёв
                    if (y % 16==0 || (y%16==1 && Art.Hash(x, 0, 2703) > 0.4f))
                        c = Color.Lerp(c, H("6c4816"), 0.45f);
                    // но бывают и резкие - как будто вылили порцию:
                    float st = Art.Hash(x, 0, 2704);
                    // Only columns with a hash above 0.86 get a light band, 22 rows tall in each
                    // 64-row cycle and offset by st*40. For st 0.9 the offset is 36, which lights
                    // rows 28–49.
                    if (st > 0.86f && (y + (int)(st * 40)) % (4 * 16) < 22)
                        c = Color.Lerp(c, H("f6d690"), 0.6f);
                    return c;
                }, false); }
            case "honey": { // 64: мёд
                Color[] hp = { H("4a1802"), H("6a2604"), H("aa520a"), H("b2540c"), H("d27416"), H("ec9a28") };
                return Art.MakeTex(id, 64, 64, (x, y) => {
                    // Truncated noise shifts x by up to 18 px, so the next field's streaks bend.
                    float wobble = Art.Fbm(x, y, 2801, 64, 32, 2) * 18f;
                    float f = Art.Fbm(x + (int)wobble, y, 2802, 64, 16, 3);
                    Color c = Ramp(hp, f * 0.85f + 0.12f, x, y, 0.12f);
                    // A bright vein follows the midpoint band of another noise field.
                    if (Mathf.Abs(Art.Fbm(x, y, 2803, 64, 32, 2) - 0.5f) < 0.018f)
                        c = H("f6b03a");
                    if (Art.Hash(x, y, 2804) > 0.992f) c = H("ffe0b0");
                    return c;
                }, false); }
            case "honeyflow": { // 32×64: маска струек
                return Art.MakeTex(id, 32, 64, (x, y) => {
                    // The mask is quantized to quarters. For noise 0.7: (0.7-0.55)*3.2 = 0.48,
                    // times 4 floors to 1, giving 0.25.
                    float f = Mathf.Floor(Mathf.Clamp01((Art.Fbm(x * 2, y, 2901, 64, 16, 2) - 0.55f) * 3.2f) * 4f) / 4f;
                    // The sine is 0 at the side edges and 1 mid-width, tapering each column. Alpha
                    // equals value so the result works as a mask.
                    float edge = Mathf.Sin((x + 0.5f) / 32f * Mathf.PI);
                    float v = f * edge;
                    return new Color(v, v, v, v); }, false); }
            case "honeyfall": { // 16×64
                Color[] hp = { H("a24c08"), H("d27214"), H("ee9a2a"), H("ffc458"), H("ffe2a0") };
                return Art.MakeTex(id, 16, 64, (x, y) => {
                    // dx is 0 at the centre and 1 at x 0 and 15. Only those two outer columns
                    // exceed 0.92 and become half transparent.
                    float dx = Mathf.Abs(x - 7.5f) / 7.5f;
                    float f = Art.Fbm(x, y, 3001, 64, 8, 2) * 0.35f;
                    Color c = Ramp(hp, (1f - dx) * 0.8f + f, x, y, 0.10f);
                    c.a = dx > 0.92f ? 0.5f : 1f; return c; }, false); }
            case "amber": { // 64: янтарь
                // The darkest step is translucent, so the lowest noise values partly show through.
                Color[] ap = { new Color(.18f, .04f, 0, .55f), H("b45a0a"), H("d67a16"), H("eda030"), H("ffdf99") };
                return Art.MakeTex(id, 64, 64, (x, y) => {
                    float f = Art.Fbm(x, y, 3101, 64, 32, 3);
                    Color c = Ramp(ap, f * 0.9f + 0.08f, x, y, 0.10f);
                    // A single hash gives rare bright specks (top 0.7%) or translucent dark
                    // inclusions (bottom 0.4%).
                    float d = Art.Hash(x, y, 3102);
                    if (d > 0.993f) c = new Color(1f, .97f, .88f);
                    else if (d < 0.004f) c = new Color(0, 0, 0, .6f);
                    return c; }, false); }
            default: return null;
        }
    }
}

/// Фоновая жизнь рядом с игроком: пыльца днём, лепестки в святилищах и бабочки.
public class AmbientLife : MonoBehaviour {
    /// <summary>
    /// The single instance is set by Ensure and cleared in OnDestroy.
    /// </summary>
    static AmbientLife I;
    const int Butterflies = 5;
    Mesh wingsOpen, wingsUp;
    /// <summary>
    /// The fixed pool is reused by activating and deactivating objects, never created or destroyed
    /// after Awake.
    /// </summary>
    readonly Fly[] flies = new Fly[Butterflies];
    static readonly string[] WingTints = { "f6f4ec", "ffe070", "8ac8ff", "ffa040", "f6f4ec" };
    /// <summary>
    /// The pollen and petal accumulators carry fractional spawn counts between frames, and frameAcc
    /// times the wing flap.
    /// </summary>
    float pollenAcc, petalAcc, frameAcc;
    bool wingFrame;

    class Fly {
        public Transform t; public MeshFilter f;
        /// <summary>
        /// p holds only the horizontal position, and the rendered height comes from baseY plus
        /// sway. on mirrors the object's active state.
        /// </summary>
        public Vector3 p; public float heading, turn, phase, baseY;
        public bool on;
    }

    public static void Ensure() {
        // Repeated calls do nothing while an instance exists. AddComponent runs Awake at once, so
        // meshes and pool are ready on return.
        if (I) return;
        I = new GameObject("AmbientLife").AddComponent<AmbientLife>();
    }

    void Awake() {
        // Two lift angles in radians give two poses, and swapping sharedMesh between them animates
        // the flap.
        wingsOpen = Wings(0.35f); wingsUp = Wings(1.25f);
        for (int i = 0; i < Butterflies; i++) {
            var go = new GameObject("butterfly");
            go.transform.SetParent(transform, false);
            // A phase offset of 1.37 per index keeps the butterflies' sway out of step.
            var f = new Fly { t = go.transform, f = go.AddComponent<MeshFilter>(), phase = i * 1.37f };
            f.f.sharedMesh = wingsOpen;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Art.Mat("white", Art.Hex(WingTints[i % WingTints.Length]), null, 0.05f);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.SetActive(false);
            flies[i] = f;
        }
    }

    /// Две пары треугольных пластин на общей оси; lift - угол подъёма крыльев.
    static Mesh Wings(float lift) {
        MeshBuilder b = new MeshBuilder();
        // Lift tilts the wing tips up around the body axis. At 1.25, cos is about 0.32 and sin
        // about 0.95, so the tips stand nearly upright.
        float x = Mathf.Cos(lift), y = Mathf.Sin(lift);
        for (int s = -1; s <= 1; s += 2) {
            var nose = new Vector3(0, 0, .035f);
            var tail = new Vector3(0, 0, -.035f);
            var top = new Vector3(s * .11f * x, .11f * y, .07f);
            var mid = new Vector3(s * .10f * x, .10f * y, -.01f);
            var low = new Vector3(s * .07f * x, .07f * y, -.07f);
            // Each triangle is emitted in both windings so the thin plates show from either side,
            // with the vertex order mirrored between left and right.
            if (s < 0) {
                b.Tri(nose, top, mid); b.Tri(mid, top, nose);
                b.Tri(tail, mid, low); b.Tri(low, mid, tail);
                b.Tri(nose, mid, tail); b.Tri(tail, mid, nose);
            } else {
                b.Tri(nose, mid, top); b.Tri(top, mid, nose);
                b.Tri(tail, low, mid); b.Tri(mid, low, tail);
                b.Tri(nose, tail, mid); b.Tri(mid, tail, nose);
            }
        }
        b.Box(Vector3.zero, new Vector3(.018f, .018f, .09f)); // тельце
        return b.Build(lift<1 ? "butterflyOpen" : "butterflyUp");
    }

    void Update() {
        Player p=Player.I; float dt=Time.deltaTime;
        // p is dereferenced below only when alive is true, because the day and petal tests
        // short-circuit.
        bool alive = p && EnvLook.On("life") && !WorldGen.InDungeon(p.Pos);
        // пыльца и бабочки - только днём
        bool bright = DayNight.I ? DayNight.I.Darkness < .45f : true;
        // Each map has its own daylight test: LumenVale uses global darkness below 0.45 and
        // Elysium local night below 0.25. Other maps never count as day.
        bool day = alive && ((World.Map==MapId.LumenVale && bright) || (World.Map==MapId.Elysium && ElyWorld.LocalNight01<.25f));
        // Resetting the accumulator prevents a burst of spawns when the condition turns true
        // again.
        if (day) Pollen(p.Pos, dt); else pollenAcc = 0;
        if (alive && World.Map==MapId.PetalfallShrines) Petals(p.Pos, dt); else petalAcc = 0;
        // Butterflies are also hidden inside safe zones.
        Butterfly(p, day && !World.InSafeZone(p.Pos), dt);
    }

    void Pollen(Vector3 at, float dt) {
        // At 1.2 per second and 60 fps, each frame adds 0.02, so one mote spawns about every 50
        // frames. A long frame spawns several in the loop.
        pollenAcc += dt * 1.2f;
        while (pollenAcc >= 1f) {
            pollenAcc--;
            // The spawn box spans 26 × 25 units and is skewed toward positive z.
            var q = at + new Vector3(Random.Range(-13f, 13), Random.Range(2f, 4f), Random.Range(-11f, 14));
            if (Random.value < .65f)
                Fx.Weather(q, new Color(1f, .97f, .82f, .8f), 0.22f, 0.045f, 7f);
            else
                Fx.Weather(q, new Color(1f, 1f, 1f, .85f), 0.12f, 0.07f, 8f);
        }
    }

    void Petals(Vector3 at, float dt) {
        petalAcc += dt * 1.4f;
        var wind = Foliage.Wind;
        while (petalAcc >= 1f) {
            petalAcc--;
            // Subtracting three times the wind places petals upwind, so they drift across the
            // player.
            Vector3 q = at + new Vector3(Random.Range(-14f, 14), Random.Range(5f, 7f), Random.Range(-12f, 15)) - wind * 3f;
            Color c = Random.value < .7f ? Art.Hex("ffb0d0") : Art.Hex("ffe0ec");
            LeafFall.Petal(q, c, wind * .8f);
        }
    }

    // Взмах крыльев - 15 кадров в секунду, соседние бабочки в противофазе.
    void Butterfly(Player p, bool want, float dt) {
        frameAcc += dt;
        bool swap = false;
        // Resetting to zero rather than subtracting drops leftover time, so the flap toggles at
        // most once per frame.
        if (frameAcc >= 1f/15f) { frameAcc = 0f; swap = true; wingFrame = !wingFrame; }
        for (int i = 0; i < Butterflies; i++) {
            var f = flies[i];
            if (!want) {
                // Objects are deactivated only on the transition, avoiding a SetActive call every
                // frame.
                if (f.on) { f.on = false; f.t.gameObject.SetActive(false); }
                continue;
            }
            // Newly enabled butterflies, or any farther than 17 units, respawn on a 7–12 unit ring
            // around the player with a random heading.
            if (!f.on || (f.p - p.Pos).sqrMagnitude > 17f * 17f) {
                float a = Random.value * Mathf.PI * 2f, d = Random.Range(7f, 12f);
                f.p = p.Pos + new Vector3(Mathf.Cos(a) * d, 0, Mathf.Sin(a) * d);
                f.baseY = Random.Range(0.7f, 1.4f);
                f.heading = Random.value * 360f; f.turn = 0f;
                if (!f.on) { f.on = true; f.t.gameObject.SetActive(true); }
            }
            f.phase += dt;
            // случайное блуждание; слишком далеко от игрока - доворот к нему
            f.turn = Mathf.Clamp(f.turn + Random.Range(-240f, 240f) * dt, -120f, 120f);
            Vector3 to = p.Pos - f.p; to.y = 0;
            // Beyond 11 units the signed angle to the player adds to the turn. Butterflies between
            // 11 and 17 units are steered back, and those beyond 17 respawn.
            if (to.sqrMagnitude > 11 * 11)
                f.turn += Vector3.SignedAngle(Quaternion.Euler(0, f.heading, 0) * Vector3.forward, to, Vector3.up) * dt;
            f.heading += f.turn * dt;
            Vector3 fwd = Quaternion.Euler(0, f.heading, 0) * Vector3.forward;
            f.p += fwd * 1.1f * dt;
            // Sway snaps to quarter steps of the sine. For example, sin 0.6 rounds 2.4 to 2,
            // giving 0.5 × 0.18 = 0.09.
            float sway = Mathf.Round(Mathf.Sin(f.phase * 3.1f) * 4f) / 4f * 0.18f;
            f.t.SetPositionAndRotation(
                new Vector3(f.p.x, f.baseY + sway, f.p.z), Quaternion.Euler(0, f.heading, 0));
            // XOR with index parity puts even and odd butterflies in opposite wing poses.
            if (swap) f.f.sharedMesh = (wingFrame ^ (i % 2 == 0)) ? wingsOpen : wingsUp;
        }
    }

    /// <summary>
    /// The static reference is cleared only if it still points at this instance.
    /// </summary>
    void OnDestroy() { if (I == this) I = null; }
}
}
