/*
 * Builds the procedural art for awakened gear and skins: a glowing bracer with an optional power
 * attachment, a head band, a toggle for the sealed or unsealed look of a weapon, and the pieces
 * for dressing a skin. AwDressSkin maps a skin to a form number, clamps the grade and dresses the
 * chest, then the head. Form palettes turn that number into named materials, with a hair colour
 * that sometimes glows. AwLightMat and AwGold cache their materials in shared static state, so
 * repeated dressings reuse them. AwBarrel, AwPauldron, AwCuirass and AwTassets add armour shapes
 * to an AwCut by channel name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        private static void BuildAwakenedBracer(Transform holder, HumanoidStyle st, GearLook g)
        {
            // Loads the awakened meshes before any of them are used below.
            AwakenedMeshes();
            // The off-hand tier is clamped to 0..3, but offRank is used unclamped, so a high rank
            // keeps growing the palm glow and scale.
            int num = Mathf.Clamp(g.offTier, 0, 3);
            int offRank = g.offRank;
            Color color = AwakenedGlow(g, true);
            // The off-hand dye tints the leather by only 10%, so the dark navy base stays; with no
            // off-hand item the tint is white.
            Color color2 = ((g.offhandItem != null) ? g.offhandItem.dye : Color.white);
            Art.MeshObject("bracer", awBracer, Art.Mat("leather", Color.Lerp(Art.Hex("232a52"), color2, 0.1f)), holder);
            Art.MeshObject("straps", awStraps, Art.Mat("cloth", Art.Hex("efe6d2")), holder);
            // Tier 2 and above swap the steel plates for gold, with a faint emission in the glow
            // colour.
            Art.MeshObject("plates", awPlates, (num >= 2) ? Art.Metal("gold", Color.white, color * 0.04f) : Art.Metal("steel", Art.Hex("9aa2b4")), holder);
            Art.MeshObject("knuckle", awKnuckle, Art.Mat("leather", Art.Hex("1a1f3c")), holder);
            // Palm emission rises with tier and rank: tier 2, rank 1 gives 0.9 + 0.6 + 0.4 = 1.9
            // times the glow colour.
            GameObject gameObject = Art.MeshObject("kiPalm", awPalm, Art.Mat("white", Color.Lerp(Color.white, color, 0.6f), color * (0.9f + (float)num * 0.3f + (float)offRank * 0.4f)), holder);
            // Scale for tier 2, rank 1 is 1 + 0.24 + 0.1 = 1.34.
            gameObject.transform.localScale = Vector3.one * (1f + (float)num * 0.12f + (float)offRank * 0.1f);
            // Sets the position to P·(1 − s) for P = (0, −0.6, 0.07), which keeps that point of
            // the palm mesh fixed while it grows; at scale 1.34 it gives (0, 0.204, −0.0238).
            gameObject.transform.localPosition = new Vector3(0f, -0.6f * (1f - gameObject.transform.localScale.y), 0.07f * (1f - gameObject.transform.localScale.z));
            // With no off-hand item the power is treated as None.
            Power power = ((g.offhandItem != null) ? g.offhandItem.power : Power.None);
            // Any power other than None loads the arsenal meshes; only HundredBlows and SpiralCore
            // add geometry here.
            if (power != 0)
            {
                ArsenalMeshes();
            }
            if (power == Power.HundredBlows)
            {
                Art.MeshObject("fistPlates", awFistPlates, Art.Metal("steel", Art.Hex("c8ccd6")), holder);
                Art.MeshObject("fistKnuckles", awFistKnuckles, Art.Metal("gold", Color.white, color * 0.06f), holder);
            }
            else if (power == Power.SpiralCore)
            {
                // The ring hangs on its own pivot so the Spinner turns it about the tilted pivot
                // and not about the holder; the pivot sits just below the palm anchor point.
                GameObject gameObject2 = new GameObject("spiralPivot");
                gameObject2.transform.SetParent(holder, false);
                gameObject2.transform.localPosition = new Vector3(0f, -0.625f, 0.07f);
                gameObject2.transform.localRotation = Quaternion.Euler(24f, 0f, 18f);
                Art.MeshObject("spiralRing", awSpiralRing, Art.Mat("white", Color.Lerp(Art.Hex("c8c0ff"), color, 0.3f), color * 0.9f), gameObject2.transform);
                Spinner spinner = gameObject2.AddComponent<Spinner>();
                spinner.degPerSec = 540f;
            }
        }

        /// <summary>
        /// The scale s is applied to each band piece separately, because each mesh is its own child
        /// of the head.
        /// </summary>
        private static void BuildAwakenedBand(Transform head, float s)
        {
            AwakenedMeshes();
            Art.MeshObject("awBand", awBand, Art.Mat("cloth", Art.Hex("efe6d2")), head).transform.localScale = Vector3.one * s;
            Art.MeshObject("awBandTails", awBandTails, Art.Mat("cloth", Art.Hex("e2d8c2")), head).transform.localScale = Vector3.one * s;
            Art.MeshObject("awBandPlate", awBandPlate, Art.Mat("white", Art.Hex("b48cff"), Art.Hex("8a3ff0") * 0.9f), head).transform.localScale = Vector3.one * s;
        }

        /// <summary>
        /// With on set, hides the seal pieces and gives the blade its dark, red-edged unsealed
        /// look; with on cleared, restores the seals and the pale blade tinted by ki.
        /// </summary>
        public static void SetAwakenedBlade(HumanoidRig rig, bool on, Color ki)
        {
            // Quits if either the rig or its weapon is missing or destroyed, using Unity's object
            // truth test.
            if (!rig || !rig.weapon)
            {
                return;
            }
            // Passing true includes renderers on inactive children, so hidden pieces are switched
            // as well.
            MeshRenderer[] componentsInChildren = ((Component)rig.weapon).GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer val in componentsInChildren)
            {
                string name = ((UnityEngine.Object)((Component)val).gameObject).name;
                if (name == "sealWraps" || name == "sealPapers" || name == "sealInk" || name == "sealRing")
                {
                    // The burst plays only for seal pieces still visible, so a second call with on
                    // set adds no new effects.
                    if (on && ((Renderer)val).enabled)
                    {
                        Fx.Fire(((Renderer)val).bounds.center, 6, 0.4f, 1.4f, 0.12f);
                        Fx.Glow(((Renderer)val).bounds.center, Art.Hex("b48cff"), 6, 0.3f, 1.2f, 0.12f, 1.2f);
                    }
                    ((Renderer)val).enabled = !on;
                }
                else
                {
                    // Renderers with any other name are left as they are.
                    if (name != "kiEdge" && name != "kiChannel" && name != "blade")
                    {
                        continue;
                    }
                    if (name == "blade")
                    {
                        ((Renderer)val).sharedMaterial = (on ? Art.Metal("steel", Art.Hex("2a2236"), Art.Hex("ff3b4e") * 0.05f) : Art.Metal("steel", Art.Hex("e8e2d4"), ki * 0.02f));
                        continue;
                    }
                    // kiEdge and kiChannel share a material scheme: red at 1.6 emission when on;
                    // ki colour when off, at 0.25 for the edge and 0.6 for the channel.
                    Color color = (on ? Art.Hex("ff3b4e") : ki);
                    ((Renderer)val).sharedMaterial = Art.Mat("white", Color.Lerp(Color.white, color, 0.6f), color * (on ? 1.6f : ((name == "kiEdge") ? 0.25f : 0.6f)));
                }
            }
        }

        /// <summary>
        /// Folds forms 4, 8, 10 and PGlass into kind 0, so those forms share kind 0's palette and
        /// motion; any other form passes through unchanged.
        /// </summary>
        private static int AwFormKind(int form)
        {
            switch (form)
            {
                case 4:
                case 8:
                case 10:
                case PGlass:
                    return 0;
                default:
                    return form;
            }
        }

        /// <summary>
        /// Maps forms 10, 8, 4 and 0 to crest levels 3, 2, 1 and 0; any other form gets 4.
        /// </summary>
        private static int AwGoldCrest(int form)
        {
            return form switch
            {
                10 => 3,
                8 => 2,
                4 => 1,
                0 => 0,
                _ => 4,
            };
        }

        /// <summary>
        /// Turns a skin into the form number used by the palette and motion code; any skin not
        /// listed, None included, falls back to 9.
        /// </summary>
        private static int AwSkinForm(AwakenedSkin skin)
        {
            switch (skin)
            {
                case AwakenedSkin.StarRam: return 0;
                case AwakenedSkin.StarLion: return 4;
                case AwakenedSkin.StarWings: return 8;
                case AwakenedSkin.StarSting: return PDark;
                case AwakenedSkin.StarFins: return PGlass;
                case AwakenedSkin.Carapace: return 1;
                case AwakenedSkin.FlameCloak: return 2;
                case AwakenedSkin.WhiteForm: return 3;
                case AwakenedSkin.GoldenHair: return 5;
                case AwakenedSkin.BoneGuardian: return 6;
                case AwakenedSkin.HollowMask: return 7;
                default: return 9;
            }
        }

        /// <summary>
        /// Asks the AwakenedSkinFor hook for the choice; with no hook set it returns the default
        /// choice.
        /// </summary>
        private static AwakenedSkinChoice AwSkinOf(HumanoidRig r, GearLook g)
        {
            if (AwakenedSkinFor == null)
            {
                return default;
            }
            return AwakenedSkinFor(r, g);
        }

        /// <summary>
        /// The list of made objects is local to this call, so the caller gets none of them back.
        /// </summary>
        public static void DressAwakenedSkin(HumanoidRig r, HumanoidStyle st, GearLook g, AwakenedSkin skin, int grade)
        {
            var made = new List<GameObject>();
            AwDressSkin(r, st, g, skin, grade, made);
        }

        private static void AwDressSkin(HumanoidRig r, HumanoidStyle st, GearLook g, AwakenedSkin skin, int grade, List<GameObject> made)
        {
            // None builds nothing, so the clamp and the form lookup are skipped.
            if (skin == AwakenedSkin.None)
            {
                return;
            }
            int art = AwSkinForm(skin);
            // Grade is clamped to 0..4 before the chest and head builders see it.
            grade = Mathf.Clamp(grade, 0, 4);
            // Chest is dressed before head; both add into the same made list.
            AwDressFormChest(r, st, g, g.chestItem, art, grade, made);
            AwDressFormHead(r, st, g, g.helmItem, art, grade, made);
        }

        /// <summary>
        /// Returns a cached energy material for the colour and look parameters, building it on
        /// first request with the AwEnergy20 shader or a fallback.
        /// </summary>
        private static Material AwLightMat(Color c, bool solid, float fill, float edge, float flow = 0.35f, float ray = 0.5f, int motion = -1)
        {
            // Alpha is forced to 1 before the key is built, so colours that differ only in alpha
            // share one material.
            c.a = 1f;
            string key = c.ToString() + "|" + solid + "|" + fill + "|" + edge + "|" + flow + "|" + ray + "|" + motion;
            // The v check rejects cached materials that Unity has destroyed, so those are rebuilt.
            if (awShells.TryGetValue(key, out Material v) && v)
            {
                return v;
            }
            // The shader is looked up once; if the load fails, the flag still stops later calls
            // from trying again and every call takes the fallback.
            if (!awLightLooked)
            {
                awLightLooked = true;
                awLightShader = Resources.Load<Shader>("JalsafenArt/Awakened/AwEnergy20");
            }
            if (awLightShader && awLightShader.isSupported)
            {
                var m = new Material(awLightShader) { name = "AwLight|" + key };
                v = m;
                // Colours are converted to linear when the project renders in linear space, so the
                // shader gets the values it expects.
                bool lin = QualitySettings.activeColorSpace == ColorSpace.Linear;
                var core = Color.Lerp(c, Color.white, solid ? 0.55f : 0.35f);
                m.SetColor("_BaseColor", lin ? c.linear : c);
                m.SetColor("_CoreColor", lin ? core.linear : core);
                m.SetFloat("_Fill", fill);
                m.SetFloat("_RimAlpha", edge);
                m.SetFloat("_RimPower", solid ? 1.2f : 1.5f);
                m.SetFloat("_Solid", solid ? 1f : 0f);
                m.SetFloat("_Flow", flow);
                m.SetFloat("_Ray", ray);
                m.SetFloat("_FlowScale", solid ? 5f : 3.2f);
                m.SetFloat("_FlowSpeed", solid ? 5.5f : 3.6f);
                // Phase depends on how many materials are already cached, staggering their
                // animation; with 9 cached, 9 % 7 × 0.137 = 0.274.
                m.SetFloat("_Phase", awShells.Count % 7 * 0.137f);
                m.SetFloat("_ZWrite", solid ? 1f : 0f);
                // Non-solid shells go 5 slots later in the transparent queue, so they draw after
                // the solid glow at 3000.
                m.renderQueue = 3000 + (solid ? 0 : 5);
                // Motion presets run last so they override the defaults set above.
                AwMotion(m, motion);
            }
            else
            {
                // Without the shader, non-solid shells use the FxArt shell if it is ready; solid
                // ones, or any call made before FxArt is ready, get a plain emissive material, and
                // that result is cached under the same key.
                v = (!solid && FxArt.Ready) ? FxArt.Shell(c, fill, 1.35f, 1.5f, 0.8f) : Art.Mat("white", c, c * 0.8f);
            }
            awShells[key] = v;
            return v;
        }

        /// <summary>
        /// Overrides flow, ray, breath and flicker settings for motion kinds 0–3 and 5–7; any other
        /// kind, including −1 and 9, keeps the defaults from AwLightMat.
        /// </summary>
        private static void AwMotion(Material m, int kind)
        {
            switch (kind)
            {
                case 0:
                    m.SetFloat("_Flow", 0.5f);
                    m.SetFloat("_FlowScale", 2.2f);
                    m.SetFloat("_FlowSpeed", 1.9f);
                    m.SetFloat("_Sharp", 3.5f);
                    m.SetFloat("_Ray", 0f);
                    m.SetFloat("_Breath", 0.04f);
                    break;
                case 1:
                    // Kind 1 switches to radial flow about a fixed centre, and also clears the
                    // staggered phase.
                    m.SetFloat("_Radial", 1f);
                    m.SetVector("_Centre", new Vector4(0f, 0.36f, 0.2f, 0f));
                    m.SetFloat("_Flow", 0.85f);
                    m.SetFloat("_FlowScale", 8f);
                    m.SetFloat("_FlowSpeed", 7.5f);
                    m.SetFloat("_Sharp", 5f);
                    m.SetFloat("_Ray", 0f);
                    m.SetFloat("_Breath", 0.03f);
                    m.SetFloat("_Phase", 0f);
                    break;
                case 2:
                    m.SetFloat("_Flow", 0.55f);
                    m.SetFloat("_FlowScale", 3f);
                    m.SetFloat("_FlowSpeed", 2.4f);
                    m.SetFloat("_Sharp", 1.4f);
                    m.SetFloat("_Flicker", 0.14f);
                    m.SetFloat("_Ray", 0.25f);
                    m.SetFloat("_RayRate", 0.2f);
                    break;
                case 3:
                    m.SetFloat("_Flow", 0.25f);
                    m.SetFloat("_FlowScale", 1.6f);
                    m.SetFloat("_FlowSpeed", 1.1f);
                    m.SetFloat("_Ray", 0f);
                    m.SetFloat("_Breath", 0.1f);
                    m.SetFloat("_BreathSpeed", 1.3f);
                    break;
                case 5:
                    m.SetFloat("_Flow", 0.5f);
                    m.SetFloat("_FlowScale", 7f);
                    m.SetFloat("_FlowSpeed", 17f);
                    m.SetFloat("_Flicker", 0.32f);
                    m.SetFloat("_Ray", 0.85f);
                    m.SetFloat("_RayRate", 1.1f);
                    m.SetFloat("_RayDuty", 0.32f);
                    break;
                case 6:
                    m.SetFloat("_Flow", 0.3f);
                    m.SetFloat("_FlowScale", 1.5f);
                    m.SetFloat("_FlowSpeed", 0.9f);
                    m.SetFloat("_Ray", 0.2f);
                    m.SetFloat("_RayRate", 0.15f);
                    m.SetFloat("_Breath", 0.2f);
                    m.SetFloat("_BreathSpeed", 1.1f);
                    break;
                case 7:
                    m.SetFloat("_Flow", 0.2f);
                    m.SetFloat("_FlowSpeed", 9f);
                    m.SetFloat("_Flicker", 0.6f);
                    m.SetFloat("_Ray", 0.5f);
                    m.SetFloat("_RayRate", 0.8f);
                    m.SetFloat("_RayDuty", 0.25f);
                    break;
            }
        }

        /// <summary>
        /// Edge strength follows fill plus 0.38 and is capped at 0.9: fill 0.3 gives 0.68, fill 0.6
        /// gives 0.9.
        /// </summary>
        private static Material AwEnergy(Color c, float fill, float glow = 1.5f)
        {
            return AwLightMat(c, false, fill, Mathf.Min(0.9f, fill + 0.38f));
        }

        /// <summary>
        /// Kind 1 returns the pale gold, 0 the standard gold and any other value the brightest
        /// gold; all three are built together on first use and shared after that.
        /// </summary>
        private static Material AwGold(int kind, HumanoidStyle st)
        {
            // The Unity truth test also rebuilds the set if the standard gold material has been
            // destroyed.
            if (!awGold)
            {
                awGold = new Material(Art.Metal("gold", Art.Hex("ffd257"), Art.Hex("ff9d0a") * 0.22f)) { name = "AwGold" };
                awGoldPale = new Material(Art.Metal("gold", Art.Hex("fff0a8"), Art.Hex("ffc23a") * 0.2f)) { name = "AwGoldPale" };
                awGoldGod = new Material(Art.Metal("gold", Art.Hex("fffbe6"), Art.Hex("ffe9a0") * 0.3f)) { name = "AwGoldGod" };
                int fi = 0;
                foreach (Material m in new[] { awGold, awGoldPale, awGoldGod })
                {
                    m.SetFloat("_Metallic", 0.55f);
                    m.SetFloat("_Smoothness", 0.72f);
                    m.SetFloat("_Glossiness", 0.72f);
                    try
                    {
                        // The base colour is saved and set back after the finish is applied, so
                        // the finish cannot replace these golds' tints.
                        var bc = m.GetColor("_BaseColor");
                        ReferenceMetalFinish.Apply(m, "ref05_gold", "gold", st, Rarity.Mythic);
                        m.SetColor("_BaseColor", bc);
                        m.SetColor("_Color", bc);
                        if (m.HasProperty("_Glint"))
                        {
                            // The third material (fi == 2) gets the stronger glint, and each gets
                            // a phase offset of 0, 0.31 or 0.62 so they do not flash together.
                            m.SetFloat("_Glint", fi == 2 ? 1.2f : 0.9f);
                            m.SetFloat("_GlintSpeed", 0.28f);
                            m.SetFloat("_GlintPhase", fi * 0.31f);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    fi++;
                }
            }
            return kind switch
            {
                1 => awGoldPale,
                0 => awGold,
                _ => awGoldGod,
            };
        }

        /// <summary>
        /// Builds the named material set for a form: cloth, metal, gold, glow and energy entries,
        /// keyed by role for the chest and head builders.
        /// </summary>
        private static Dictionary<string, Material> AwFormPalette(bool head, int form, int g, HumanoidStyle st, GearLook gear)
        {
            int art = AwFormKind(form);
            // Kind 9 uses green, kind 5 orange and every other kind purple as the base for the
            // cloth and lacquer shades.
            Color vbase = ((art == 9) ? Art.Hex("2a9a5a") : ((art == 5) ? Art.Hex("d06a20") : Art.Hex("8a3ab0")));
            Color cloth = AwCloth(vbase, 1.3f, 1.05f);
            Color lacquer = AwCloth(vbase, 1.1f, 0.5f);
            Color glow = art switch
            {
                9 => Art.Hex("7dffb0"),
                6 => Art.Hex("8f6bff"),
                _ => AwgViolet,
            };
            Color eye = glow;
            var p = new Dictionary<string, Material>();
            Color main = cloth;
            Color alt = lacquer;
            Color dark = AwInk;
            Color white = AwgWhite;
            Color hair = AwgHair;
            // match marks kinds 2, 3 and 5, whose hair becomes a glowing light material further
            // down.
            bool match = false;
            switch (art)
            {
                case 0:
                    // For kind 0 a grade above zero lightens the eyes and main cloth.
                    eye = ((g > 0) ? Art.Hex("fff0b0") : Art.Hex("ffd175"));
                    main = ((g > 0) ? Art.Hex("fffaf0") : AwgWhite);
                    alt = cloth;
                    break;
                case 1:
                    eye = Color.Lerp(glow, Art.Hex("3de8ff"), 0.6f);
                    break;
                case 2:
                    eye = Art.Hex("ffb01f");
                    hair = Art.Hex("ffd23a");
                    match = true;
                    dark = Art.Hex("14121a");
                    break;
                case 3:
                    eye = Color.Lerp(Art.Hex("f2ecff"), glow, 0.25f);
                    hair = Art.Hex("fbfaff");
                    match = true;
                    main = Art.Hex("fbf9f4");
                    alt = Art.Hex("5b3a8e");
                    break;
                case 5:
                    eye = Art.Hex("ffd84a");
                    hair = Art.Hex("ffe45c");
                    match = true;
                    main = Art.Hex("8a1c2a");
                    alt = Art.Hex("17151c");
                    break;
                case 6:
                    dark = Color.Lerp(AwInk, lacquer, 0.2f);
                    main = dark;
                    break;
                case 7:
                    eye = Color.Lerp(Art.Hex("ff3b4e"), glow, 0.2f);
                    dark = Art.Hex("121018");
                    main = dark;
                    alt = AwCrimson;
                    break;
                case 9:
                    main = cloth;
                    break;
            }
            // Glow, aura and energy materials are tinted from the eye colour, not the base colour.
            Color cw = AwCloth(eye, 1.25f, 0.95f);
            p["main"] = Art.Mat("cloth", main);
            p["alt"] = Art.Mat("cloth", alt);
            p["dark"] = Art.Mat("cloth", dark);
            p["white"] = Art.Mat("cloth", white);
            p["shade"] = Art.Mat("cloth", AwShadeOf(main, 0.74f));
            p["bone"] = Art.Mat("cloth", AwBone);
            p["red"] = Art.Mat("cloth", AwCrimson);
            p["wood"] = Art.Mat("cloth", AwWood);
            // At kind 0 with a grade above zero, gold moves up to the brightest material and gold2
            // to the standard one; otherwise gold is standard and gold2 pale.
            p["gold"] = AwGold((g > 0 && art == 0) ? 2 : 0, st);
            p["gold2"] = AwGold((g > 0 && art == 0) ? 0 : 1, st);
            // trim is the same material object as gold2, not a copy.
            p["trim"] = p["gold2"];
            p["shell"] = Art.Metal("steel", Color.Lerp(Art.Hex("26303f"), lacquer, 0.25f));
            p["shell2"] = Art.Metal("steel", Color.Lerp(Art.Hex("141a24"), lacquer, 0.15f));
            p["scale"] = Art.Metal("steel", Color.Lerp(cloth, Color.white, 0.1f));
            p["scale2"] = Art.Metal("steel", lacquer);
            p["plate"] = Art.Metal("steel", Art.Hex("cfd6e2"));
            p["glow"] = AwLightMat(cw, true, 1f, 0.6f, 0.3f, 0.5f, art);
            p["glow2"] = AwLightMat(Color.Lerp(eye, Color.white, 0.45f), true, 0.95f, 0.5f, 0.3f, 0.5f, art);
            p["flame"] = AwLightMat(Art.Hex("ffb81c"), true, 1f, 0.92f, 0.28f, 0.6f, art);
            p["aura"] = AwLightMat(cw, false, 0.1f, 0.5f, 0.5f, 0.8f, art);
            p["cloud"] = Art.Mat("white", Art.Hex("fdfcff"), Art.Hex("cfc6ff") * 0.22f);
            // Kind 6 gets thinner energy, with lower fill and edge values than the other kinds.
            p["energy"] = AwLightMat(cw, false, (art == 6) ? 0.32f : 0.46f, (art == 6) ? 0.78f : 0.86f, 0.4f, 0.6f, art);
            p["energy2"] = AwLightMat(Color.Lerp(eye, Color.white, 0.5f), false, (art == 6) ? 0.24f : 0.36f, 0.74f, 0.4f, 0.6f, art);
            // Bolt passes motion −1, so it keeps AwLightMat's default animation whatever the form
            // is.
            p["bolt"] = AwLightMat(Color.Lerp(eye, Art.Hex("e8f6ff"), 0.7f), true, 1f, 0.8f, 0.2f, 0f, -1);
            p["hair"] = (match ? AwLightMat(hair, true, 1f, 0.7f, 0.34f, 0.65f, art) : Art.Mat("cloth", hair));
            return p;
        }

        /// <summary>
        /// Splits y0..y1 into equal tiers of front arcs, each wider than the last, alternating with
        /// ch2 on odd tiers when it is given.
        /// </summary>
        private static void AwBarrel(AwCut c, string ch, float y0, float y1, int tiers, float rx, float rz, float swell, float gap = 0f, string under = null, float cz = 0.02f, string ch2 = null)
        {
            float h = (y1 - y0) / (float)tiers;
            // The tilt matches the radius growth per tier to the tier height, converted to
            // degrees: rx 0.3, swell 0.3, 3 tiers over 0.3 gives atan2(0.03, 0.1) ≈ 16.7°.
            float ang = Mathf.Atan2(swell * rx / (float)tiers, h) * 57.29578f;
            for (int i = 0; i < tiers; i++)
            {
                // Each tier is scaled at its centre; with swell 0.3 and 3 tiers the first tier
                // scales by 1.05.
                float u = 1f + swell * ((float)i + 0.5f) / (float)tiers;
                float y2 = y0 + h * ((float)i + 0.5f);
                // gap shortens each arc, leaving space between tiers.
                c.ArcH((ch2 != null && i % 2 == 1) ? ch2 : ch, y2, cz, rx * u, rz * u, 0f, 180f, 12, h - gap, 0.05f, ang);
                if (under != null)
                {
                    // The under layer sits 0.035 further in and uses the full tier height, so it
                    // fills the gaps.
                    c.ArcH(under, y2, cz, rx * u - 0.035f, rz * u - 0.035f, 0f, 180f, 12, h, 0.02f, ang);
                }
            }
        }

        /// <summary>
        /// Builds a shoulder dome with lames hanging below it; the AwCut offset is moved for the
        /// build and set back at the end.
        /// </summary>
        private static void AwPauldron(AwCut a, string ch, float r, int lames, string rim = null, string under = null)
        {
            Vector3 k = a.off;
            a.off = k + new Vector3(0.1f, 0.02f, 0.012f);
            // Three stacked sections taper from r to 0.2r to form the dome.
            a.Pr(ch, 0f, -0.02f, 0f, r, r * 0.92f, 0.09f, 8, 0f, 0f, 0f);
            a.Pr(ch, 0f, 0.07f, 0f, r * 0.92f, r * 0.55f, 0.09f, 8, 0f, 0f, 0f);
            a.Pr(ch, 0f, 0.16f, 0f, r * 0.55f, r * 0.2f, 0.05f, 8, 0f, 0f, 0f);
            for (int i = 0; i < lames; i++)
            {
                // Each lame is 0.1 lower and 0.025 wider than the one above, so lower ones overlap
                // outside the upper ones.
                a.ArcH(ch, -0.07f - (float)i * 0.1f, 0f, r + 0.015f + (float)i * 0.025f, r + 0.015f + (float)i * 0.025f, 0f, 180f, 8, 0.11f, 0.04f, -16f);
                if (under != null)
                {
                    a.ArcH(under, -0.02f - (float)i * 0.1f, 0f, r - 0.01f + (float)i * 0.025f, r - 0.01f + (float)i * 0.025f, 0f, 180f, 8, 0.03f, 0.03f, -16f);
                }
            }
            if (rim != null)
            {
                // The rim is placed just under the last lame and a little wider than it, using
                // lames − 1 as its index.
                a.ArcH(rim, -0.115f - (float)(lames - 1) * 0.1f, 0f, r + 0.04f + (float)(lames - 1) * 0.025f, r + 0.04f + (float)(lames - 1) * 0.025f, 0f, 180f, 8, 0.03f, 0.05f, -16f);
            }
            // Restores the offset so later shapes on the same AwCut are not shifted.
            a.off = k;
        }

        /// <summary>
        /// Builds the chest: an upper arc, one of five breast patterns, trim lines, belly lames and
        /// a collar.
        /// </summary>
        private static void AwCuirass(AwCut T, string ch, string ch2, string trim, string under = null, int lames = 3, int breast = 0)
        {
            T.ArcH(ch, 0.47f, 0.06f, 0.372f, 0.312f, 0f, 180f, 8, 0.3f, 0.05f, 5f);
            if (breast == 0)
            {
                T.P2(ch, 0.165f, 0.5f, 0.384f, 0.29f, 0.16f, 0.045f, 0f, 0f, -22.5f);
                T.B(trim, 0f, 0.47f, 0.405f, 0.035f, 0.3f, 0.03f, 0f, 0f, 0f);
            }
            else if (breast == 1)
            {
                T.P2(ch2, 0.24f, 0.47f, 0.386f, 0.12f, 0.26f, 0.04f, 0f, 0f, 0f);
                T.P2(trim, 0.175f, 0.47f, 0.392f, 0.02f, 0.26f, 0.03f, 0f, 0f, 0f);
            }
            else if (breast == 2)
            {
                T.P2(ch2, 0.12f, 0.43f, 0.386f, 0.07f, 0.3f, 0.04f, 0f, 0f, 22.5f);
                T.P2(trim, 0.2f, 0.59f, 0.392f, 0.2f, 0.028f, 0.03f, 0f, 0f, 22.5f);
            }
            else if (breast == 3)
            {
                // Breast 3 stacks four horizontal bands, alternating ch2 and ch, each 0.03
                // narrower than the one below it, with a trim strip under each.
                for (int si = 0; si < 4; si++)
                {
                    T.B((si % 2 == 0) ? ch2 : ch, 0f, 0.355f + (float)si * 0.075f, 0.386f + (float)(si % 2) * 0.008f, 0.6f - (float)si * 0.03f, 0.068f, 0.04f, 0f, 0f, 0f);
                    T.B(trim, 0f, 0.32f + (float)si * 0.075f, 0.398f, 0.58f - (float)si * 0.03f, 0.012f, 0.03f, 0f, 0f, 0f);
                }
            }
            else
            {
                // Any breast value above 3 (or below 0) gives a diamond lattice in three rows,
                // with odd rows offset by 0.06.
                for (int row = 0; row < 3; row++)
                {
                    for (int ci = -2; ci <= 2; ci++)
                    {
                        float x = (float)ci * 0.12f + (float)(row % 2) * 0.06f;
                        // Drops diamonds past 0.27 from the centre: row 1 at ci = 2 would sit at
                        // 0.30 and is skipped.
                        if (!(Mathf.Abs(x) > 0.27f))
                        {
                            // In C#, the remainder of an odd negative sum is −1, so the
                            // checkerboard still alternates on the left side.
                            T.B(((row + ci) % 2 == 0) ? ch2 : ch, x, 0.37f + (float)row * 0.085f, 0.388f, 0.085f, 0.085f, 0.035f, 0f, 0f, 45f);
                        }
                    }
                }
            }
            T.ArcH(trim, 0.315f, 0.06f, 0.388f, 0.328f, 0f, 180f, 8, 0.03f, 0.05f, 0f);
            T.ArcH(trim, 0.615f, 0.06f, 0.39f, 0.328f, 0f, 50f, 8, 0.028f, 0.05f, 5f);
            // Lames share a band of height 0.27; with 3 lames the step is 0.09 and they centre at
            // y 0.25, 0.16 and 0.07.
            float step = 0.27f / (float)lames;
            for (int i = 0; i < lames; i++)
            {
                float y = 0.295f - ((float)i + 0.5f) * step;
                // Each lower lame sits slightly further in, so they stack behind each other.
                float zs = 0.352f - 0.008f * (float)i;
                T.ArcH((i % 2 == 1) ? ch2 : ch, y, 0.06f, zs, 0.297f, 0f, 180f, 8, step * 0.9f, 0.04f, -5f);
                if (under != null)
                {
                    T.ArcH(under, y, 0.06f, zs - 0.02f, 0.277f, 0f, 180f, 8, step, 0.02f, 0f);
                }
            }
            T.P2(trim, 0.355f, 0.16f, 0.06f, 0.03f, 0.2f, 0.05f, 0f, 0f, 0f);
            T.ArcH(ch, 0.645f, 0.03f, 0.27f, 0.27f, 0f, 180f, 8, 0.06f, 0.04f, 10f);
            T.ArcH(trim, 0.678f, 0.03f, 0.277f, 0.277f, 0f, 50f, 8, 0.02f, 0.04f, 10f);
        }

        /// <summary>
        /// Builds the hip belt and a skirt of plates in two layers, front, sides and back, with a
        /// centre flap.
        /// </summary>
        private static void AwTassets(AwCut H, string ch, string ch2, string trim, float len = 0.28f, string cloth = null, string under = null)
        {
            H.Ring(ch2, 0.045f, 0.045f, 0.4f, 0.325f, 0.09f, 0.045f);
            H.Ring(trim, 0f, 0.045f, 0.405f, 0.33f, 0.022f, 0.04f);
            H.Pr(trim, 0f, 0.045f, 0.385f, 0.075f, 0.05f, 0.04f, 8, 90f, 0f, 0f);
            // The lower layer (si = 1) is built first, then the upper one (si = 0).
            for (int si = 1; si >= 0; si--)
            {
                float slen = len * 0.6f;
                // With len 0.28, slen is 0.168, which puts the lower layer at y −0.216 and the
                // upper one at −0.104.
                float y0 = -0.02f - (float)si * len * 0.4f - slen * 0.5f;
                // zo moves the lower layer's front and side plates outward and its back plate in
                // toward the body.
                float zo = (float)si * 0.014f;
                string tin = ((si == 0) ? ch : ch2);
                for (int sd = -1; sd <= 1; sd += 2)
                {
                    Quaternion sa = Quaternion.Euler(-9f, 0f, (float)sd * -4f);
                    Quaternion sb = Quaternion.Euler(0f, 0f, (float)sd * 9f);
                    H.Bq(tin, new Vector3((float)sd * 0.215f, y0, 0.362f - zo), new Vector3(0.25f - (float)si * 0.02f, slen, 0.04f), sa);
                    H.Bq(tin, new Vector3((float)sd * (0.412f - zo), y0, 0.045f), new Vector3(0.04f, slen, 0.36f - (float)si * 0.04f), sb);
                    // Only the lower layer gets trim along its bottom edge; the upper layer gets
                    // an under strip instead, if one is given.
                    if (si == 1)
                    {
                        H.Bq(trim, new Vector3((float)sd * 0.215f, y0 - slen * 0.5f + 0.012f, 0.386f - zo), new Vector3(0.24f, 0.028f, 0.03f), sa);
                        H.Bq(trim, new Vector3((float)sd * (0.436f - zo), y0 - slen * 0.5f + 0.012f, 0.045f), new Vector3(0.03f, 0.028f, 0.33f), sb);
                    }
                    else if (under != null)
                    {
                        H.Bq(under, new Vector3((float)sd * 0.215f, y0 - slen * 0.5f, 0.35f), new Vector3(0.22f, 0.03f, 0.03f), sa);
                    }
                }
                H.Bq(tin, new Vector3(0f, y0, -0.262f + zo), new Vector3(0.52f - (float)si * 0.06f, slen, 0.04f), Quaternion.Euler(9f, 0f, 0f));
                if (si == 1)
                {
                    H.Bq(trim, new Vector3(0f, y0 - slen * 0.5f + 0.012f, -0.288f + zo), new Vector3(0.47f, 0.028f, 0.03f), Quaternion.Euler(9f, 0f, 0f));
                }
            }
            // The centre flap is a four-sided prism, 0.7 × len long, with a shorter trim strip
            // laid over it.
            H.Pr(ch2, 0f, -0.03f, 0.378f, 0.085f, 0f, len * 0.7f, 4, 180f, 0f, 0f);
            H.Pr(trim, 0f, -0.02f, 0.392f, 0.04f, 0f, len * 0.45f, 4, 180f, 0f, 0f);
        }
    }
}
