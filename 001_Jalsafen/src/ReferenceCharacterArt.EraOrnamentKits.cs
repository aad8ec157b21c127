/*
 * Builds procedural ornament meshes (plates, spikes, bands, necklaces) and attaches them over a
 * character's equipped gear. Ornament filters out bare cases, measures the container's bounds and
 * looks up a cached mesh by a key made from every input that shapes it. On a miss it sets the
 * shared asc20/ascTier20/ascOrganic20 fields, runs the kit for the socket, and stores both the
 * mesh and its per-submesh channel names. It then sets gemColor20 and turns each channel name into
 * a material with ChannelMaterials before spawning the child object. Those shared fields must be
 * set before the kits and the material pass that read them.
 */
using UnityEngine;

namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        // ----- ERA ORNAMENT KITS ------------------------------------------------------------

        static void Ornament(Transform container, OrnamentSocket socket, float side, ReferenceEquipmentSpec spec, Item item, Slot slot, HumanoidStyle st, GearLook gear, PlayerClass cls)
        {
            // Any body-glow component above 0.001 counts as a creature body, so no ornament is
            // built; a null item or an absent spec also ends here.
            if (item == null || !spec.Present || st.bodyGlow.maxColorComponent > 0.001f) return;   // creature bodies stay bare
            int craft = GearStyle.Craft(item);
            if (craft <= 0) return;                                                   // an item without crafting reads bare
            // era is true when the spec is not era-cut and the item does not ascend at this era
            // and craft; such items are meant to stay plain.
            bool era = !spec.EraCut && !Ascends20(spec.Era, craft);
            if (era)
            {
                // For those plain-era items only one case continues: EraGear on, design 2, the
                // head socket and craft 3 or more. Every other combination returns without an
                // ornament.
                if (!ReferenceEquipmentCatalog.EraGear || spec.Design != 2 || socket != OrnamentSocket.Head || craft < 3) return;
            }
            var era2 = spec.Era;
            Bounds local = (slot == Slot.Chest && (socket == OrnamentSocket.Arm || socket == OrnamentSocket.ArmUpper))
                ? UpperBounds(container, 0.36f)   // shoulder plate holds to the mass it sits on, not the raised arm
                : LocalBounds(container);
            // Ascended pairs (cap8 Ascend): the identity colour, and a height tier the kit expresses.
            Color cmpColor = Color.clear; int cmpArch = -1;
            // cmpArch stays -1 unless the item ascends, so later code uses cmpArch >= 0 as the
            // ascended flag. Ascended items take their identity colour for both gems and glow.
            if (Ascends20(era2, craft)) { cmpColor = ItemAuraPalette17.ColorFor(item, gear); cmpArch = Archetype20(cmpColor); }
            // The key holds every input that changes geometry. Bounds are written with two
            // decimals, so near-equal bodies share one mesh: a min.x of -0.176 and one of -0.184
            // both become "-0.18".
            string key = "orn|" + cls + "|" + slot + "|" + socket + "|" + side + "|" + era2 + "|" + craft + "|" + spec.BaseIndex + "|" + spec.HasCape + "|d" + spec.Design + "|m" + cmpArch + "t" + Tier20(era2) + (Crowns20 ? "|c8" : "") + (Gems20 ? "|g" : "") + "|" + local.min.x.ToString("F2") + "," + local.min.y.ToString("F2") + "," + local.min.z.ToString("F2") + "," + local.max.x.ToString("F2") + "," + local.max.y.ToString("F2") + "," + local.max.z.ToString("F2");
            // The kits run only on a cache miss. A hit reuses the mesh and its stored channel
            // names without rebuilding.
            if (!ornamentMeshes.TryGetValue(key, out Mesh mesh))
            {
                var orn = new Orn { side = side, craft = craft };
                // These static fields are read inside the kits (ShoulderKit and ChestKit test
                // asc20), so they must be assigned before the switch. They are only refreshed when
                // a mesh is actually built.
                asc20 = cmpArch; ascTier20 = Tier20(era2); ascOrganic20 = (int)era2 < 4;
                switch (socket)
                {
                    // A plain-era head ornament passes design 0 instead of its real design 2,
                    // along with the era flag, so HelmKit can tell this case apart.
                    case OrnamentSocket.Head: HelmKit(orn, local, era2, craft, era ? 0 : spec.Design, era); break;
                    case OrnamentSocket.Torso: ChestKit(orn, local, era2, craft, spec.HasCape, cls, spec.Design); break;
                    case OrnamentSocket.Hips: HipKit(orn, local, era2, craft); break;
                    case OrnamentSocket.Arm:
                    case OrnamentSocket.ArmUpper:
                        // Chest gear on either arm socket becomes a shoulder plate. Other slots
                        // get a bracer only on Arm, so ArmUpper outside the chest slot adds no
                        // geometry.
                        if (slot == Slot.Chest) ShoulderKit(orn, local, era2, craft, spec.Design);
                        else if (socket == OrnamentSocket.Arm) BracerKit(orn, local, era2, craft);
                        break;
                    // Only gloves decorate the lower arm.
                    case OrnamentSocket.ArmLower: if (slot == Slot.Gloves) BracerKit(orn, local, era2, craft); break;
                    case OrnamentSocket.Leg:
                    {
                        // Both anchors scale from the bounds' floor. For min.y = -0.9, anchorTop
                        // is -0.432 and targetY is -0.63, so the anchor slice takes vertices above
                        // -0.432 and the knee slice takes vertices below -0.63.
                        float anchorTop = local.min.y * 0.48f, targetY = local.min.y + 0.27f;   // same anchors, unpadded, for both kit levels
                        Bounds anchor = SliceBounds(container, v => v.y > anchorTop, local);     // region the kit is authored against
                        Bounds kneeBounds = SliceBounds(container, v => v.y < targetY, local);   // region the shin kit rides
                        KneeKit(orn, local, era2, craft, anchorTop, anchor, targetY, kneeBounds);
                        break;
                    }
                }
                // The result is cached even when Build yields no usable mesh. Later calls with the
                // same key then stop at the check below without trying to build again.
                mesh = orn.Build(key, out string[] ch); ornamentMeshes[key] = mesh;
                // Channel names are only recorded for a real mesh, which is why the lookup below
                // is reached only after that check.
                if (mesh) ornamentChannels[mesh] = ch;
            }
            if (!mesh) return;
            string[] channels = ornamentChannels[mesh];
            // gemColor20 is read by ChannelMaterials when it resolves "#gem", so it has to be set
            // right before materials are made for this instance.
            gemColor20 = cmpArch >= 0 ? cmpColor : GemColor20(item);
            // The glow colour is the ascended identity colour when there is one; otherwise it
            // comes from the era and the item's own glow.
            var go = Art.MeshObject("Ornament", mesh, ChannelMaterials(channels, era2, SlotString(slot), st, gear,
                cmpArch >= 0 ? cmpColor : GearStyle.GlowOf(era2, item.Glow), craft), container, Vector3.zero);
            go.AddComponent<ReferenceItemVisual>().Bind(item, slot, key, null);
        }

        // EraGlow materials are shared like @base materials; the flag drives the animator's twin-tone sync.
        public static bool IsEnergyChannel17(Mesh mesh, int submesh)   // animator: the tintable energy
            => mesh && ornamentChannels.TryGetValue(mesh, out string[] ch) && submesh >= 0 && submesh < ch.Length
               && ch[submesh] != null && ch[submesh].StartsWith("#energy:", System.StringComparison.Ordinal);
        /// <summary>
        /// Returns one material per channel name, in the same order, so each material lines up with
        /// the submesh of the same index. Names starting with "#" are tokens: "#gem", "#gemhi" and
        /// "#glow" pick special materials, and "#hard", "#trim" and "#soft" resolve to the era's
        /// surface names. Any other string goes to Surface unchanged.
        /// </summary>
        static Material[] ChannelMaterials(string[] channels, GearEra era, string slot, HumanoidStyle st, GearLook gear, Color glow, int craft)
        {
            var mats = new Material[channels.Length];
            for (int c = 0; c < channels.Length; c++)
            {
                string ch = channels[c];
                // The "#energy:" prefix is 8 characters long. Stripping it here lets
                // "#energy:#glow" resolve like "#glow", while the stored channel array keeps the
                // prefix for IsEnergyChannel17.
                if (ch.StartsWith("#energy:", System.StringComparison.Ordinal)) ch = ch.Substring(8);   // gem-grade mats drawn in this instance
                mats[c] = ch == "#gem" ? GemMaterial20(gemColor20)
                    : ch == "#gemhi" ? GemLight20()
                    : ch == "#glow" ? GlowMaterial(glow, craft)
                    : Surface(ch == "#hard" ? GearStyle.HardOf(era) : ch == "#trim" ? GearStyle.TrimOf(era) : ch == "#soft" ? GearStyle.SoftOf(era) : ch,
                              slot, st, gear, qualityOverlay: false);
            }
            return mats;
        }

        /// <summary>
        /// Makes a self-lit material, cached by colour and emission strength so every band with the
        /// same colour and craft bracket shares one material.
        /// </summary>
        static Material GlowMaterial(Color c, int craft)   // self-lit band
        {
            // Emission scales by craft bracket: 2.4 at craft 4 or more, 1.7 at craft 3, and 1
            // below that.
            float em = craft >= 4 ? 2.4f : craft == 3 ? 1.7f : 1f;
            string k = $"{c}|{em}";
            if (!glowMaterials.TryGetValue(k, out Material m))
            {
                // The base colour is pushed 25% toward white, and emission is the glow colour
                // times the craft multiplier.
                m = new Material(Art.Mat("white", Color.Lerp(c, Color.white, 0.25f), c * em, 0.05f));
                m.name = "EraGlow|" + k;
                glowMaterials[k] = m;
            }
            return m;
        }

        /// <summary>
        /// Shoulder plates need craft 2 or more. The early returns run in a fixed priority:
        /// ascended craft-4 items, then any Lodestar item, then other craft-4 items, then design-1
        /// items at craft 3. Only what is left reaches the per-era switch, where craft is 2 or 3.
        /// </summary>
        static void ShoulderKit(Orn o, Bounds b, GearEra era, int craft, int design)
        {
            if (craft < 2) return;
            bool polish = craft >= 3, polish2 = craft >= 4;
            // The top and the larger side extent are snapped to the 0.02 grid. With max.x 0.13 and
            // min.x -0.215, ax is 0.22 and plateW is 0.49.
            float yTop = Q2(b.max.y), ax = Q2(Mathf.Max(Mathf.Abs(b.max.x), Mathf.Abs(b.min.x)));
            // Plate width and depth never drop below 0.3, however thin the measured bounds are.
            float plateW = Mathf.Max(0.3f, ax * 2f + 0.05f), plateD = Mathf.Max(0.3f, Q2(b.size.z) + 0.05f), zMid = Q2(b.center.z);
            // The plate sits 0.32 of the side extent outward (0.0704 for ax 0.22) and 0.02 under
            // the snapped top.
            float ox = ax * 0.32f, y = yTop - 0.02f;
            if (polish2 && asc20 >= 0) { ShoulderAsc20(o, ox, y, zMid, plateW, plateD); return; }
            if (era == GearEra.Lodestar) { LodeShoulder(o, ox, y, zMid, plateW, plateD, craft, design); return; }
            if (polish2) { ShoulderMythic(o, era, ox, y, zMid, plateW, plateD); return; }
            if (polish && design == 1) { ShoulderB(o, era, ox, y, zMid, plateW, plateD); return; }
            // Inside the switch, polish means exactly craft 3, because craft 4 has already
            // returned above.
            switch (era)
            {
                case GearEra.Rustic:
                    o.Box(0, new Vector3(ox, y, zMid), new Vector3(plateW * 0.92f, 0.1f, plateD * 0.9f));
                    o.Box(2, new Vector3(ox, y + 0.005f, zMid + plateD * 0.2f), new Vector3(plateW * 0.96f, 0.035f, 0.035f));
                    o.Box(2, new Vector3(ox, y + 0.005f, zMid - plateD * 0.2f), new Vector3(plateW * 0.96f, 0.035f, 0.035f));
                    if (polish)
                    {
                        o.Box(0, new Vector3(ox + 0.03f, y + 0.085f, zMid), new Vector3(plateW * 0.7f, 0.09f, plateD * 0.7f), new Vector3(0f, 0f, -8f));
                        o.Box(1, new Vector3(ox + plateW * 0.42f, y + 0.02f, zMid), new Vector3(0.05f, 0.14f, 0.07f), new Vector3(0f, 0f, -12f));
                        o.Box(3, new Vector3(ox + plateW * 0.42f, y + 0.105f, zMid), new Vector3(0.04f, 0.04f, 0.04f));
                    }
                    break;
                case GearEra.Hunter:
                    o.Box(2, new Vector3(ox, y, zMid), new Vector3(plateW * 0.95f, 0.11f, plateD * 0.95f));
                    o.Box(2, new Vector3(ox + 0.03f, y + 0.06f, zMid - 0.02f), new Vector3(plateW * 0.75f, 0.07f, plateD * 0.8f), new Vector3(0f, 0f, -6f));
                    o.Box(0, new Vector3(ox - plateW * 0.2f, y + 0.04f, zMid + plateD * 0.47f), new Vector3(0.08f, 0.06f, 0.04f));
                    if (polish)
                    {
                        o.Box(2, new Vector3(ox + 0.04f, y + 0.02f, zMid), new Vector3(plateW * 1.12f, 0.13f, plateD * 1.08f), new Vector3(0f, 0f, -10f));
                        // Three downward spikes run along the plate's outer edge, at -0.3, 0 and
                        // 0.3 of its depth.
                        for (int i = -1; i <= 1; i++) o.Spike(0, new Vector3(ox + plateW * 0.48f, y - 0.03f, zMid + i * plateD * 0.3f), new Vector3(0f, 0f, 180f), 0.13f, 0.05f);
                        o.Spike(1, new Vector3(ox + plateW * 0.3f, y + 0.1f, zMid - plateD * 0.3f), new Vector3(-20f, 0f, -40f), 0.16f, 0.06f);
                        o.Box(3, new Vector3(ox - plateW * 0.2f, y + 0.045f, zMid + plateD * 0.5f), new Vector3(0.035f, 0.035f, 0.02f));
                    }
                    break;
                case GearEra.Wilds:
                    o.Box(0, new Vector3(ox, y, zMid), new Vector3(plateW, 0.09f, plateD));
                    o.Box(1, new Vector3(ox + plateW * 0.44f, y - 0.035f, zMid), new Vector3(0.05f, 0.07f, plateD * 1.02f));
                    if (polish)
                    {
                        o.Box(0, new Vector3(ox + 0.04f, y + 0.07f, zMid), new Vector3(plateW * 0.8f, 0.07f, plateD * 0.85f), new Vector3(0f, 0f, -10f));
                        // A four-segment horn rises from the plate, tilted 25 degrees outward.
                        o.Horn(1, new Vector3(ox + plateW * 0.25f, y + 0.1f, zMid), new Vector3(0f, 0f, -25f), 4, 0.085f, 0.085f, 14f);
                        o.Box(3, new Vector3(ox, y + 0.11f, zMid + plateD * 0.43f), new Vector3(plateW * 0.6f, 0.022f, 0.02f), new Vector3(0f, 0f, -10f));
                    }
                    break;
                case GearEra.Arcane:
                    o.Box(0, new Vector3(ox, y, zMid), new Vector3(plateW * 0.95f, 0.09f, plateD * 0.95f));
                    o.Box(1, new Vector3(ox + plateW * 0.2f, y + 0.065f, zMid), new Vector3(0.07f, 0.05f, 0.07f), new Vector3(0f, 45f, 0f));
                    if (polish)
                    {
                        o.Box(0, new Vector3(ox + 0.03f, y + 0.065f, zMid), new Vector3(plateW * 0.7f, 0.06f, plateD * 0.7f));
                        o.Spike(1, new Vector3(ox + plateW * 0.15f, y + 0.08f, zMid), new Vector3(0f, 0f, -18f), 0.26f, 0.09f);
                        o.Spike(1, new Vector3(ox + plateW * 0.3f, y + 0.06f, zMid + 0.07f), new Vector3(20f, 0f, -40f), 0.17f, 0.07f);
                        o.Spike(1, new Vector3(ox + plateW * 0.3f, y + 0.06f, zMid - 0.07f), new Vector3(-22f, 0f, -35f), 0.15f, 0.06f);
                        o.Box(3, new Vector3(ox, y + 0.05f, zMid + plateD * 0.48f), new Vector3(plateW * 0.7f, 0.02f, 0.02f));
                    }
                    break;
                case GearEra.Forged:
                    o.Box(0, new Vector3(ox, y, zMid), new Vector3(plateW, 0.08f, plateD));
                    o.Box(0, new Vector3(ox + 0.05f, y - 0.07f, zMid), new Vector3(plateW * 0.82f, 0.07f, plateD * 0.96f), new Vector3(0f, 0f, -16f));
                    o.Box(1, new Vector3(ox - plateW * 0.3f, y + 0.045f, zMid + plateD * 0.3f), new Vector3(0.035f, 0.02f, 0.035f));
                    o.Box(1, new Vector3(ox - plateW * 0.3f, y + 0.045f, zMid - plateD * 0.3f), new Vector3(0.035f, 0.02f, 0.035f));
                    if (polish)
                    {
                        // The polished Forged plate adds a third lame angled 28 degrees, below and
                        // outward of the two base plates.
                        o.Box(0, new Vector3(ox + 0.1f, y - 0.13f, zMid), new Vector3(plateW * 0.66f, 0.06f, plateD * 0.9f), new Vector3(0f, 0f, -28f));
                        o.Box(0, new Vector3(ox - 0.02f, y + 0.09f, zMid), new Vector3(0.05f, 0.11f, plateD * 0.9f));
                        o.Box(3, new Vector3(ox - 0.02f, y + 0.15f, zMid), new Vector3(0.025f, 0.02f, plateD * 0.8f));
                    }
                    break;
                case GearEra.Noble:
                    o.Box(0, new Vector3(ox, y, zMid), new Vector3(plateW, 0.09f, plateD));
                    o.Box(0, new Vector3(ox - 0.01f, y + 0.07f, zMid), new Vector3(plateW * 0.72f, 0.06f, plateD * 0.78f));
                    o.Box(1, new Vector3(ox + 0.01f, y - 0.045f, zMid), new Vector3(plateW * 1.04f, 0.03f, plateD * 1.04f));
                    if (polish)
                    {
                        o.Box(1, new Vector3(ox, y + 0.13f, zMid), new Vector3(0.04f, 0.08f, plateD * 0.7f));
                        o.Box(3, new Vector3(ox + plateW * 0.28f, y + 0.05f, zMid + plateD * 0.5f), new Vector3(0.06f, 0.06f, 0.03f), new Vector3(0f, 0f, 45f));
                        o.Box(2, new Vector3(ox + plateW * 0.48f, y - 0.1f, zMid), new Vector3(0.05f, 0.16f, 0.05f));
                        o.Box(1, new Vector3(ox + plateW * 0.48f, y - 0.02f, zMid), new Vector3(0.07f, 0.03f, 0.07f));
                    }
                    break;
                default:   // Forerunner
                    o.Box(0, new Vector3(ox, y, zMid), new Vector3(plateW, 0.08f, plateD));
                    o.Box(1, new Vector3(ox + 0.01f, y - 0.04f, zMid), new Vector3(plateW * 1.04f, 0.03f, plateD * 1.04f));
                    if (polish)
                    {
                        // Three columns fan outward at -35, -53 and -71 degrees, with lengths
                        // 0.22, 0.27 and 0.32, spaced 0.06 apart in depth. Each has a small cube
                        // near its root.
                        for (int i = 0; i < 3; i++)
                        {
                            float ang = -35f - i * 18f;
                            o.Column(0, new Vector3(ox + plateW * 0.2f, y + 0.05f, zMid - 0.06f + i * 0.06f), new Vector3(0f, 0f, ang), 0.22f + i * 0.05f, 0.07f, 0.02f);
                            o.Box(3, new Vector3(ox + plateW * 0.2f + 0.02f, y + 0.06f, zMid - 0.06f + i * 0.06f), new Vector3(0.025f, 0.025f, 0.025f));
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// Rounds to the nearest multiple of 0.02: 0.437 / 0.02 = 21.85, which rounds to 22, giving
        /// 0.44.
        /// </summary>
        static float Q2(float v) => Mathf.Round(v / 0.02f) * 0.02f;   // 20mm board grid: ornaments share plate edges

        /// <summary>
        /// Chest ornaments hang off the torso bounds: the front and back faces and a collar band
        /// (bf) 0.05 below the top. cw is a fixed collar half-width that does not depend on body
        /// size.
        /// </summary>
        static void ChestKit(Orn o, Bounds b, GearEra era, int craft, bool hasCape, PlayerClass cls, int design)
        {
            float top = b.max.y, front = b.max.z, back = b.min.z;
            // With a cape, the back face moves 0.09 further back so back pieces clear the cape.
            if (hasCape) back -= 0.09f;
            float w = b.extents.x, cw = 0.17f, bf = top - 0.05f;
            // Ascended craft-4 chests and every Lodestar chest are built entirely by their own
            // kits, so none of the era pieces below are added.
            if (craft >= 4 && asc20 >= 0) { ChestAsc20(o, top, w, front, back, hasCape); return; }   // cap8 Ascend
            if (era == GearEra.Lodestar) { LodeChest(o, top, w, front, back, hasCape, craft, design); return; }
            // Unlike shoulders, chest pieces appear at craft 1. polish starts at craft 2. A
            // design-1 item counts as polish2 at any craft, and rugged back pieces need craft 3
            // without polish2. Craft 3 with design 0 gets rugged pieces, craft 3 with design 1
            // gets BackB instead, and craft 4 gets BackMythic.
            bool polish = craft >= 2, polish2 = craft >= 4 || design == 1, rugged = craft >= 3 && !polish2;
            if (craft >= 4) BackMythic(o, era, top, w, back, hasCape);
            else if (craft >= 3 && polish2) BackB(o, era, top, w, back, hasCape);
            switch (era)
            {
                case GearEra.Rustic:
                    o.Box(2, new Vector3(0f, bf, front - 0.02f), new Vector3(cw * 2.2f, 0.04f, 0.04f));
                    o.Box(1, new Vector3(0f, bf - 0.06f, front), new Vector3(0.05f, 0.08f, 0.04f));
                    if (polish) o.Box(2, new Vector3(0f, top - 0.25f, front), new Vector3(w * 1.8f, 0.035f, 0.03f));
                    // The back cuirass is skipped under a cape; the cape already covers that
                    // region.
                    if (rugged && !hasCape)
                    {   // riveted back cuirass seen over the supplied torso
                        o.Box(2, new Vector3(0f, top - 0.08f, back - 0.07f), new Vector3(w * 1.7f, 0.13f, 0.13f));
                        o.Box(0, new Vector3(-w * 0.5f, top - 0.08f, back - 0.07f), new Vector3(0.04f, 0.15f, 0.15f));
                        o.Box(0, new Vector3(w * 0.5f, top - 0.08f, back - 0.07f), new Vector3(0.04f, 0.15f, 0.15f));
                    }
                    break;
                case GearEra.Hunter:
                    o.Box(2, new Vector3(0f, top - 0.01f, back + 0.1f), new Vector3(cw * 2.6f, 0.09f, 0.16f));
                    if (polish) Necklace(o, top, front, 0, false);
                    if (rugged)
                    {   // quilted back rig over the supplied torso
                        o.Box(2, new Vector3(0f, top - 0.02f, back + 0.02f), new Vector3(w * 2.1f, 0.1f, 0.14f));
                        if (!hasCape) o.Box(2, new Vector3(0f, top - 0.22f, back - 0.03f), new Vector3(w * 1.7f, 0.32f, 0.05f));  // leather-court droop
                        o.Box(3, new Vector3(0f, bf - 0.1f, front + 0.02f), new Vector3(0.04f, 0.04f, 0.02f));
                    }
                    break;
                case GearEra.Wilds:
                    o.Box(2, new Vector3(0f, top - 0.01f, back + 0.1f), new Vector3(cw * 2.4f, 0.06f, 0.14f));
                    if (polish) Necklace(o, top, front, 1, true);
                    if (rugged)
                    {   // hide slung across the back
                        o.Box(3, new Vector3(-0.07f, top - 0.26f, front + 0.005f), new Vector3(0.025f, 0.12f, 0.01f), new Vector3(0f, 0f, 15f));
                        o.Box(3, new Vector3(0.07f, top - 0.26f, front + 0.005f), new Vector3(0.025f, 0.12f, 0.01f), new Vector3(0f, 0f, -15f));
                        // Three spikes run down the back, 0.14 apart, each 0.04 shorter than the
                        // one above (0.2, 0.16, 0.12), tilted -62 degrees about x.
                        for (int i = 0; i < 3; i++) o.Spike(1, new Vector3(0f, top - 0.1f - i * 0.14f, back - 0.01f), new Vector3(-62f, 0f, 0f), 0.2f - i * 0.04f, 0.07f);
                    }
                    break;
                case GearEra.Arcane:
                    o.Box(0, new Vector3(0f, bf, front - 0.02f), new Vector3(cw * 2.2f, 0.05f, 0.06f));
                    o.Spike(1, new Vector3(0f, bf - 0.05f, front + 0.01f), new Vector3(0f, 0f, 180f), polish ? 0.14f : 0.09f, 0.07f);
                    if (polish) o.Box(3, new Vector3(0f, bf - 0.03f, front + 0.03f), new Vector3(0.03f, 0.03f, 0.02f));
                    if (rugged)
                    {   // wrap-around energy band on the supplied torso
                        // Eighteen segments form a ring of radius 0.30 behind the back, centred
                        // 0.12 below the top. Every third segment (six of them) takes the glow
                        // token and the rest the hard token. Both keep the "#energy:" prefix that
                        // IsEnergyChannel17 checks for.
                        int n = 18; float r = 0.30f;
                        for (int i = 0; i < n; i++)
                        {
                            float a = i * Mathf.PI * 2f / n;
                            o.Box(o.T(i % 3 == 0 ? "#energy:#glow" : "#energy:#hard"),
                                new Vector3(Mathf.Cos(a) * r, top - 0.12f + Mathf.Sin(a) * r, back - 0.12f),
                                new Vector3(0.115f, 0.05f, 0.035f), new Vector3(0, 0, a * Mathf.Rad2Deg + 90f));
                        }
                    }
                    break;
                case GearEra.Forged:
                    o.Box(0, new Vector3(0f, bf, front - 0.03f), new Vector3(cw * 2.3f, 0.07f, 0.08f));
                    o.Box(0, new Vector3(0f, bf + 0.02f, back + 0.04f), new Vector3(cw * 2.3f, 0.1f, 0.06f));
                    // Two studs flank the collar at plus and minus 0.08.
                    if (polish) { o.Box(1, new Vector3(-0.08f, bf, front + 0.015f), new Vector3(0.03f, 0.03f, 0.02f)); o.Box(1, new Vector3(0.08f, bf, front + 0.015f), new Vector3(0.03f, 0.03f, 0.02f)); }
                    if (rugged)
                    {   // riveted vertical brace bar bolted to the supplied torso
                        o.Box(0, new Vector3(0f, top - 0.2f, front + 0.01f), new Vector3(0.06f, 0.26f, 0.03f));
                        o.Box(3, new Vector3(0f, top - 0.2f, front + 0.03f), new Vector3(0.02f, 0.2f, 0.01f));
                    }
                    break;
                case GearEra.Noble:
                    o.Box(1, new Vector3(0f, bf, front - 0.02f), new Vector3(cw * 2.3f, 0.035f, 0.05f));
                    // Five links hang in a V: the offset (2 - |i|) * 0.02 puts the centre link at
                    // bf - 0.09 and the outer links at bf - 0.05.
                    for (int i = -2; i <= 2; i++) o.Box(1, new Vector3(i * 0.06f, bf - 0.05f - (2 - Mathf.Abs(i)) * 0.02f, front), new Vector3(0.04f, 0.025f, 0.02f));
                    if (polish) o.Box(3, new Vector3(0f, bf - 0.12f, front + 0.015f), new Vector3(0.055f, 0.055f, 0.02f), new Vector3(0f, 0f, 45f));
                    // Without a cape, the rugged Noble chest adds a long back panel tilted -6
                    // degrees plus a top bar. With a cape, only the bar is kept, set 0.02 nearer
                    // the body.
                    if (rugged && !hasCape) {
                        o.Box(2, new Vector3(0f, top - 0.3f, back - 0.04f), new Vector3(w * 1.75f, 0.52f, 0.04f), new Vector3(-6f, 0f, 0f));
                        o.Box(1, new Vector3(0f, top - 0.05f, back - 0.04f), new Vector3(w * 1.8f, 0.04f, 0.06f));
                    } else if (rugged) o.Box(1, new Vector3(0f, top - 0.05f, back - 0.02f), new Vector3(w * 1.8f, 0.04f, 0.06f));
                    break;
                default:     // Forerunner
                    o.Box(1, new Vector3(0f, bf, front - 0.02f), new Vector3(cw * 2.3f, 0.04f, 0.06f));
                    o.Box(3, new Vector3(0f, bf - 0.07f, front + 0.01f), new Vector3(0.05f, 0.05f, 0.02f), new Vector3(0f, 0f, 45f));
                    if (rugged)
                    {   // swept mantle wing blades over the supplied pauldrons
                        // side takes only -1 and 1, so each side gets three blades. The middle
                        // blade uses channel 3 and the outer two use channel 0.
                        for (int side = -1; side <= 1; side += 2) for (int i = 0; i < 3; i++)
                        {
                            float ceiling = side * (52f + i * 16f);   // wings mirror per side: 52/68/84
                            // Blades step 0.05 lower and 0.06 shorter from first to last (0.34,
                            // 0.28, 0.22), so they fan out with the steeper angles.
                            o.Column(i == 1 ? 3 : 0, new Vector3(side * 0.1f, top - 0.08f - i * 0.05f, back - 0.06f),
                                new Vector3(-12f, 0f, -ceiling), 0.34f - i * 0.06f, 0.07f, 0.015f);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Two straps slant inward at plus and minus 40 degrees, and five fangs hang below them.
        /// Each fang rises 0.03 and shortens 0.01 per step from the centre, and big adds length and
        /// thickness: centre 0.085, outermost 0.065 when big, versus 0.065 and 0.045 otherwise.
        /// </summary>
        static void Necklace(Orn o, float top, float front, int fangChannel, bool big)
        {
            // The necklace sits 0.1 below the top and 0.012 in front of the chest face so it stays
            // clear of the torso surface.
            float y = top - 0.1f, z = front + 0.012f;
            for (int s = -1; s <= 1; s += 2) o.Box(2, new Vector3(s * 0.07f, y - 0.07f, z), new Vector3(0.018f, 0.17f, 0.015f), new Vector3(0, 0, s * 40));
            for (int i = -2; i <= 2; i++) o.Spike(fangChannel, new Vector3(i * 0.045f, y - 0.14f + Mathf.Abs(i) * 0.03f, z + 0.005f), new Vector3(0, 0, 180), (big ? 0.085f : 0.065f) - Mathf.Abs(i) * 0.01f, big ? 0.04f : 0.032f);
        }
    }
}
