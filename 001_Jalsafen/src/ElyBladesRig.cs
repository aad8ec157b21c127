using UnityEngine;

namespace Jalsafen
{
    // =============================================================
    // ElyBladesRig — the 21-part per-pivot fan-out of an authored Ika Ochie creature (aqualinepath.md §3.6 / §4.2 S2). Used with
    //   EnemyRig.Build (the S1 prefabs) — the skinned create_* remain the fallback. Pivots are authored under the rig's root, each with
    //   TWO poses (day/night) and up to three track ops (position/rotation/scale over u); Animate samples by sheath state (the §3.6
    //   animation sketch: a per-creature ~20-line state function over named pivots, with S1's SmoothDamp blend across the 0.42 s window).
    // =============================================================
    public sealed class ElyBladesRig : FluidRig
    {
        /// <summary>
        /// Any value of 0 or more makes Animate call QaPose with this sheath state instead of
        /// running the live clock. Negative values turn that off.
        /// </summary>
        public float qaSu = -1f; // QA: pin a fixed sheath state so contact sheets are reproducible (FluidGlyph.Glyph pattern)

        int iScab = -1, iBody = -1, iMask = -1, iLegs = -1, iBlade = -1, iEyes = -1, iLegsUp = -1, iChest = -1, iHead = -1,
            iArmL = -1, iArmR = -1, iStripL = -1, iStripR = -1, iBundle = -1, iFrame = -1, iHeart = -1, iFan = -1, iTail = -1,
            iLegL = -1, iLegR = -1, iFill = -1, iHalfL = -1, iHalfR = -1, iMantle = -1;
        int pEyes = -1;
        readonly int[] iLeg4 = { -1, -1, -1, -1 };
        readonly int[] iRow = { -1, -1, -1, -1, -1, -1 };
        readonly int[] iArm = { -1, -1, -1, -1 };
        readonly int[] iDig = { -1, -1, -1, -1 };
        readonly int[] pPetal = { -1, -1, -1, -1, -1, -1 };
        readonly int[] pRowBlade = { -1, -1, -1, -1, -1, -1 };

        Enemy owner;
        EnemyKind kind;
        ElySpec.Rig spec;
        ElyBody body;                    // Wrath Tally mask row + god rays + Tallykeeper occluders (null = DEFAULT render: spike off)
        bool elyPosed0;                  // VARIANCE R14: one first-frame pose seed so day->night does not start from a stale spring/drive state
        Transform[] piv;
        Vector3[] dP, nP, dE, nE, dS, nS;   // day & night joints + rest poses per pivot
        bool tracks, partTracks;         // authored pivot / part track clips present
        Transform[] part;                // -1.. the authored prism parts (stick showcase): rim slivers, aqualine, bundle bands, wrap straps, Tallykeeper occluders, Wrath eyes/tick — PulseTracks keyframe tracked over the sheath blend (Spec parts/partTrack).
        Vector3[] partBase;              // each part's client-local rest scale (sampled scale/ portion overrides are relative multipliers)
        float[] partDay, partNight;      // part visibility in either ritual state — replicated sheath-effect scalars may blend on every peer
        bool[] partOn;                   // active parts installed on both pivot-day and pivot-night so direct visibility survives those shared prefabs
        Transform cDay, cNight;          // corruption cosmetics: volatile ribbon (day), extra eye (night)
        Renderer[] petalR;               // Sheafback: the canonical chapter-6 skin (ARCHITECTURE.md §20.7; ely_sheafback m4-m9 = the 18 kept spines, ASSETS.md trim list)
        Material[][] petalDay;
        MeshFilter[] digF;
        MeshRenderer[] digR;
        long poseBeat;

        // the night-eyes flash threshold: the spec's own value when set above 0.3, else 0.6
        float Flash => spec.flash > 0.3f ? spec.flash : 0.6f;

        // spring channels + the shapeshifting drives (aqualinepath.md §2.2 / §3.6)
        Spring sScab, sCrouch, sStripL, sStripR, sRoll, sPitch, sTail, sMantle, sFan, sCurl;
        float phase, travel, poseAcc, top, seed;
        public float crouch, recoil, bow, point, lash, fan, curl, wheel, curlKick, swipe, volley, hug, pealTell, slam, sweep, mantleKick;
        public bool reloading, dizzy;
        public int rows, sharp;
        float wheelAngle, number;
        int showFx;
        public float VisualTop => top;

        public static ElyBladesRig Build(Transform parent, Enemy owner, ElySpec.Rig spec, float scale, bool corrupted)
        {
            var go = new GameObject("ElyBladesRig");
            go.transform.SetParent(parent, false);
            var rig = go.AddComponent<ElyBladesRig>();
            rig.owner = owner;
            rig.kind = spec.kind;
            rig.spec = spec;
            rig.s = scale;
            rig.scaleBase = scale;
            rig.seed = Random.value * 6.2832f;
            rig.root = CreatureRig.Pivot(go.transform, Vector3.zero, "root");
            rig.root.localScale = Vector3.one * scale;

            int n = spec.pivots?.Length ?? 0;
            rig.piv = new Transform[n];
            rig.dP = new Vector3[n];
            rig.nP = new Vector3[n];
            rig.dE = new Vector3[n];
            rig.nE = new Vector3[n];
            rig.dS = new Vector3[n];
            rig.nS = new Vector3[n];
            // Pivot tracks are used only when the array covers every pivot: at least n*21*9
            // floats. For example, 4 pivots need 756. A shorter array falls back to each pivot's
            // static joint for both states.
            rig.tracks = n > 0 && spec.pivotTrack != null && spec.pivotTrack.Length >= n * 21 * 9;
            for (int i = 0; i < n; i++)
            {
                var pv = spec.pivots[i];
                Transform par = rig.root;
                // A parent is looked up only among earlier pivots. A parent listed after its
                // child, or not found at all, leaves the pivot under root.
                if (!string.IsNullOrEmpty(pv.parent))
                    for (int p = 0; p < i; p++)
                        if (spec.pivots[p].name == pv.parent)
                        {
                            par = rig.piv[p];
                            break;
                        }
                rig.piv[i] = CreatureRig.Pivot(par, pv.joint, pv.name);
                if (rig.tracks)
                {
                    // Track samples at u 0 and u 1 are cached as the day and night rest poses, so
                    // PoseFace can snap without resampling.
                    ElySpec.SamplePivot(ref spec, i, 0f, out rig.dP[i], out rig.dE[i], out rig.dS[i]);
                    ElySpec.SamplePivot(ref spec, i, 1f, out rig.nP[i], out rig.nE[i], out rig.nS[i]);
                }
                else
                {
                    rig.dP[i] = rig.nP[i] = pv.joint;
                    rig.dE[i] = rig.nE[i] = Vector3.zero;
                    rig.dS[i] = rig.nS[i] = Vector3.one;
                }
                rig.Name(i, pv.name);
            }
            int m = spec.parts?.Length ?? 0;
            rig.part = new Transform[m];
            rig.partBase = new Vector3[m];
            rig.partDay = new float[m];
            rig.partNight = new float[m];
            rig.partOn = new bool[m];
            // Part tracks need 21 entries per part, so 3 parts need 63. Otherwise visibility comes
            // from group: group 2 is night only, group 1 is day only, and anything else shows in
            // both states.
            rig.partTracks = m > 0 && spec.partTrack != null && spec.partTrack.Length >= m * 21;
            for (int i = 0; i < m; i++)
            {
                var pr = spec.parts[i];
                // part[i] stays null for digit glyphs, so PoseFace and PostPose skip those slots.
                if (DigitSlot(pr.key) >= 0) continue; // Wrath digit glyphs are supplied by their BuildDigits material/mesh setup
                Transform par = null;
                for (int p = 0; p < n; p++) if (spec.pivots[p].name == pr.pivot) { par = rig.piv[p]; break; }
                if (!par) par = rig.root;
                var t = ElyKit.PartAuthored(par, pr, spec.surface);
                rig.part[i] = t;
                rig.partBase[i] = t ? t.localScale : Vector3.one;
                rig.partDay[i] = rig.partTracks ? ElySpec.SamplePart(ref spec, i, 0f) : (pr.group == 2 ? 0f : 1f);
                rig.partNight[i] = rig.partTracks ? ElySpec.SamplePart(ref spec, i, 1f) : (pr.group == 1 ? 0f : 1f);
                // partOn starts from the built object's active state so PoseFace toggles SetActive
                // only on a real change.
                rig.partOn[i] = t && t.gameObject.activeSelf;
                rig.PartName(i, pr, t, spec.surface);
            }
            if (spec.kind == EnemyKind.WrathTally)
                rig.BuildDigits();
            if (spec.kind == EnemyKind.Sheathling)
                rig.BuildEyeRing();
            if (corrupted) rig.Corrupt();
            // body is found through the owner when there is one, and otherwise by searching up the
            // hierarchy. It may end up null.
            rig.body = owner ? ElyKit.BodyOf(owner) : go.GetComponentInParent<ElyBody>();
            if (rig.body) rig.body.tracked = true; // VARIANCE R13: Play-mode visual owner registration — no manual unique-instance guard.
            rig.top = spec.heightDay * scale;
            // The first pose is a rest snap to the owner's current state, so a night spawn never
            // shows day for a frame.
            rig.PoseFace(owner && owner.elyNight && !owner.elyUnturned ? 1f : 0f, true);
            return rig;
        }

        void Name(int i, string n)
        {
            switch (n)
            {
                case "scabbard": iScab = i; break;
                case "body": iBody = i; break;
                case "mask": iMask = i; break;
                case "legs": iLegs = i; break;
                case "n_blade": iBlade = i; break;
                case "n_eyes": iEyes = i; break;
                case "n_legs_up": iLegsUp = i; break;
                case "chest": iChest = i; break;
                case "head": iHead = i; break;
                case "arml": iArmL = i; break;
                case "armr": iArmR = i; break;
                case "d_stripl": iStripL = i; break;
                case "d_stripr": iStripR = i; break;
                case "bundle": iBundle = i; break;
                case "n_frame": iFrame = i; break;
                case "n_heart": iHeart = i; break;
                case "n_fan": iFan = i; break;
                case "tail": iTail = i; break;
                case "legl": iLegL = i; break;
                case "legr": iLegR = i; break;
                case "legfl": iLeg4[0] = i; break;
                case "legfr": iLeg4[1] = i; break;
                case "leghl": iLeg4[2] = i; break;
                case "leghr": iLeg4[3] = i; break;
                case "fill": iFill = i; break;
                case "n_maskhalfl": iHalfL = i; break;
                case "n_maskhalfr": iHalfR = i; break;
                case "d_mantle": iMantle = i; break;
                case "digit0": iDig[0] = i; break;
                case "digit1": iDig[1] = i; break;
                case "digit2": iDig[2] = i; break;
                case "pct": iDig[3] = i; break;
            }
            // Only row0..row5 and n_arm0..n_arm3 fill the arrays. Other suffixes such as row6 are
            // ignored.
            if (n.Length == 4 && n.StartsWith("row", System.StringComparison.Ordinal) && n[3] >= '0' && n[3] < '6') iRow[n[3] - '0'] = i;
            if (n.Length == 6 && n.StartsWith("n_arm", System.StringComparison.Ordinal) && n[5] >= '0' && n[5] < '4') iArm[n[5] - '0'] = i;
        }

        // Sheafback blade/petal stacks are hand-authored SetActive(false) on the asset pivots. Animate shows the pair, restores
        // pre-collapse scale, then applies each six-petal zone's undamaged chapter-6 material over the packet gold below the rim
        // (ARCHITECTURE.md §20.7). The canonical sheafback_body is a Standard MAT_SWScarlet Read Wing rim over a chapter-violet
        // packet; copying MAT_SWBody's full Read colour map also carried its coloured vein channels through the routed stacks (VERIFY R36).
        void PartName(int i, ElySpec.PartInfo info, Transform t, string rigSurface)
        {
            string k = info.key;
            if (k.EndsWith("_n_eyes", System.StringComparison.Ordinal)) // the two Wrath-Tally sheath-eye slits (mouth + left jaw) — share one eye show toggle (Sheathling keeps its own n_eyes inside the pivot rig)
                pEyes = i;
            // The key's last character is read as a row digit. A non-digit gives a value outside
            // 0..5, and the method returns after the eye check above.
            int row = k[k.Length - 1] - '0';
            if (row < 0 || row > 5) return;
            if (k.IndexOf("_d_petalrows", System.StringComparison.Ordinal) >= 0)
            {
                pPetal[row] = i;
                if (!t) return;
                // The petal arrays are created lazily on the first petal part, so they stay null
                // for creatures without one.
                if (petalR == null) { petalR = new Renderer[6]; petalDay = new Material[6][]; }
                var mr = t.GetComponent<MeshRenderer>();
                var mf = t.GetComponent<MeshFilter>();
                if (!mr) return;
                petalR[row] = mr;
                string surface = string.IsNullOrEmpty(info.surface) ? rigSurface : info.surface;
                // The day material set gets one material per submesh, with at least one, so
                // sharedMaterials can replace the whole set in PostPose.
                int n = mf && mf.sharedMesh ? Mathf.Max(1, mf.sharedMesh.subMeshCount) : 1;
                petalDay[row] = ElyMats.Rows(surface, 0, n);
            }
            else if (k.IndexOf("_n_bladerows", System.StringComparison.Ordinal) >= 0)
            {
                pRowBlade[row] = i;
            }
        }

        static int DigitSlot(string key)
        {
            if (string.IsNullOrEmpty(key) || !key.StartsWith("ely_wrathtally_", System.StringComparison.Ordinal)) return -1;
            if (key.EndsWith("_digit0", System.StringComparison.Ordinal)) return 0;
            if (key.EndsWith("_digit1", System.StringComparison.Ordinal)) return 1;
            if (key.EndsWith("_digit2", System.StringComparison.Ordinal)) return 2;
            if (key.EndsWith("_pct", System.StringComparison.Ordinal)) return 3;
            return -1;
        }

        void Corrupt()
        {
            // "The mask didn't hold. Something wrong's fit is visible from four yards out." — a thin dark streamer on each pivot (day),
            // and ±x Verdant eyes on the mask (night)
            Transform maskOrHead = iMask >= 0 ? piv[iMask] : (iHead >= 0 ? piv[iHead] : (iBody >= 0 ? piv[iBody] : root));
            float len = kind == EnemyKind.Sheathling ? 0.2f : (kind == EnemyKind.Tallykeeper ? 0.32f : 0.9f);
            cDay = ElyKit.Part(maskOrHead, "ely_corrupt_ribbon", 1f, "obsidian", new Vector3(len, 0.05f, 0.05f), new Vector3(0f, 0.02f, 0.08f));
            Transform eye = iEyes >= 0 ? piv[iEyes] : maskOrHead;
            cNight = ElyKit.Part(eye, "ely_corrupt_eye4", 1f, "core", new Vector3(0.05f, 0.05f, 0.02f), new Vector3(0f, -0.08f, 0.04f));
        }

        // poses every authored pivot from its day/night pair by su (the sheath phase), sampling its authored track clips when present;
        // the corruption ribbon show-pair shares the sampled eye-show gate.
        void PoseFace(float su, bool rest)
        {
            // A rest pose snaps to whichever state is nearer. At su 0.5 or above, the night pose
            // is used.
            bool night = su >= 0.5f;
            for (int i = 0; i < piv.Length; i++)
            {
                var t = piv[i];
                if (!t) continue;
                Vector3 p, e, sc;
                if (rest || !tracks)
                {
                    p = night ? nP[i] : dP[i];
                    e = night ? nE[i] : dE[i];
                    sc = night ? nS[i] : dS[i];
                }
                else ElySpec.SamplePivot(ref spec, i, su, out p, out e, out sc);
                t.localPosition = p;
                t.localRotation = Quaternion.Euler(e);
                t.localScale = sc;
            }
            for (int i = 0; i < part.Length; i++)
            {
                var t = part[i];
                if (!t) continue;
                float portion = rest || !partTracks ? (night ? partNight[i] : partDay[i])
                    : ElySpec.SamplePart(ref spec, i, su);
                // A part counts as shown above 0.001. Smaller portions deactivate it rather than
                // scaling it to near zero.
                bool on = portion > 0.001f;
                if (on != partOn[i]) { partOn[i] = on; t.gameObject.SetActive(on); }
                // Scale is always recomputed from partBase, so repeated frames never compound. For
                // example, portion 0.5 gives half the rest scale.
                if (on) t.localScale = partBase[i] * portion; // one authored surface over both states; portion carries tw shadow removal and tf wrap-removal scale cues
            }
            bool show = su >= Flash;
            // The ribbon is visible exactly when the extra eye is not. The two gates use the same
            // show flag with opposite sense.
            if (cDay && cDay.gameObject.activeSelf == show) cDay.gameObject.SetActive(!show);
            if (cNight && cNight.gameObject.activeSelf != show) cNight.gameObject.SetActive(show);
        }

        protected override void Animate(float dt)
        {
            if (!root) return;
            if (dt <= 0f)
            {
                // A zero or negative dt still produces one pose on the first frame. After that, it
                // returns unless QA pins a state, and then it is treated as one 60 Hz frame.
                if (elyPosed0 && qaSu < 0f) return;
                dt = 1f / 60f;
            }
            elyPosed0 = true;
            // the shared client transition u of a playing day/night show (-1 when none is playing)
            float sharedU = owner && !deadPose ? ElyTurn.ShowU(owner) : -1f;
            bool show = sharedU >= 0f;
            poseAcc += dt;
            // far frames drop to the far rate unless a show is playing; reduced quality always uses the hot rate.
            Player lp = Player.I;
            // 324 is 18 squared, so the far rate applies beyond 18 units from the local player.
            bool poLod = lp && (lp.Pos - transform.position).sqrMagnitude > 324f;
            float ind = LodeQuality.Reduced ? LiveConfig.F("anim.elyHot", 15f, 10f, 60f) : (poLod && !show ? LiveConfig.F("anim.elyFar", 30f, 10f, 60f) : LiveConfig.F("anim.ely", 60f, 10f, 60f));
            // Frames accumulate in poseAcc until AnimClock reports the chosen rate is due. The
            // step is then the whole gap, capped at 0.1 s so springs cannot overshoot after a
            // stall.
            if (!AnimClock.Due(poseAcc, ind, ref poseBeat, 0.07f)) return;
            dt = Mathf.Min(poseAcc, 0.1f);
            poseAcc = 0f;
            // The QA pin overrides everything below, including show, death and the drives.
            if (qaSu >= 0f) { QaPose(qaSu); return; }
            Track(dt);
            travel += speedNow * dt;
            bool night = owner && owner.elyNight && !owner.elyUnturned;

            if (show)
            {
                // ONE clock the client already plays for the true server moment: the visual day/night pair and eye/corruption show gates
                // branch on elyVisu during the window, then revert to server.elyState at turn end (the "revert the very next frame" rule).
                bool toNight = ElyTurn.ShowToNight(owner);
                // su always measures how far toward night the creature is, whichever way the show
                // runs. For example, a to-day show at u 0.3 gives su 0.7.
                float su = toNight ? sharedU : 1f - sharedU;
                lastSu = su;
                PoseFace(su, false);
                // During a show the root is reset, so the drive offsets and wheel spin from the
                // idle path never leak into the blend.
                root.localPosition = Vector3.zero;
                root.localRotation = Quaternion.identity;
                root.localScale = Vector3.one * scaleBase;
                top = Mathf.Lerp(spec.heightDay, spec.heightNight, su) * scaleBase;
                ShowBeats(sharedU, su, toNight);
                PostPose(su >= Flash, toNight ? su : -1f);
                return;
            }
            // Clearing showLastU makes the next show start with its beat gates re-armed.
            showLastU = -1f;

            if (deadPose)
            {
                // A death during a show keeps the last blend value, so the creature holds its
                // mid-turn pose. A death at su 0 or 1 uses the rest pose instead.
                bool cutScene = lastSu > 0f && lastSu < 1f;
                bool deathSu = cutScene ? lastSu >= Flash : night;
                if (cutScene) PoseFace(lastSu, false); else PoseFace(night ? 1f : 0f, true);
                Death(deathSu, cutScene);
                PostPose(deathSu, -1f);
                return;
            }
            // Once alive and out of a show, lastSu is cleared, so a later death counts as a cut
            // only if a show was live.
            lastSu = -1f;

            // The rest pose is rewritten every frame before the drives. Add and Scale are
            // relative, so they need that fresh base to avoid drifting.
            PoseFace(night ? 1f : 0f, true);
            top = (night ? spec.heightNight : spec.heightDay) * scaleBase;
            bool dawn = owner && owner.elyDawnstruck;
            float tempo = dawn ? 0.15f : 1f;   // Dawnstruck slows the idle (aqualinepath.md §5.1)
            // Sheathling idle: hp 100 sways at 9 Hz with up/down bob (day 25 Hz); corrupted 36 Hz tick (aqualinepath.md §2.2)
            float rate = kind == EnemyKind.Sheathling ? (night ? 9f : 25f) : (kind == EnemyKind.Tallykeeper ? 5.2f : (kind == EnemyKind.Sheafback ? (night ? 7f : 6f) : 6.3f));
            // Phase advances more slowly when the creature is still. At speedNow 0 the factor is
            // 0.15, and it reaches full rate at 1.7. For example, a Sheathling at night standing
            // still gains 9*0.15, or 1.35 rad, per second.
            phase += dt * tempo * rate * Mathf.Clamp01(speedNow / 2f + 0.15f);
            Vector3 rootPos = Vector3.zero, rootEul = Vector3.zero;
            float sq = 0f; // root squash (the Sheaf-back turn compression)
            switch (kind)
            {
                case EnemyKind.Sheathling: Sheath(dt * tempo, night, ref rootPos, ref rootEul, ref sq); break;
                case EnemyKind.Tallykeeper: Keeper(dt * tempo, night, ref rootPos, ref rootEul, ref sq); break;
                case EnemyKind.Sheafback: Sheaf(dt * tempo, night, dawn, ref rootPos, ref rootEul, ref sq); break;
                case EnemyKind.WrathTally: Wrath(dt * tempo, night, ref rootPos, ref rootEul, ref sq); break;
            }
            if (dawn) rootEul.z += Mathf.Sin(t * 37f) * 0.8f; // Dawnstruck visible amplitude hold
            // lane recoil squash, then the ~1s corruption pulse last (OnMeleeHit pattern)
            float recSq = 1f + sq * 0.5f;
            // Squash preserves rough volume. For example, sq 0.04 gives 1.02 on x and z and 0.96
            // on y.
            root.localScale = new Vector3(recSq, 1f - sq, recSq) * scaleBase;
            PostPose(night, -1f); // the sheath-eye-ring show gate & co. (shared with the visual-reshape call above)
            // Sheaf-back wheel override: when active (its own StunWheel sine, or the §5 dying-then-puppeted puppet-wheel eight-beat),
            // the spin OWNS the root — puppet motion arrives as pose values, never transform calls (PuppetApply contract), so a
            // roll-out is the spectacle (machine-pinned §3.3/§5.5 note)
            if (wheelAngle != 0f && kind == EnemyKind.Sheafback)
            {
                // The wheel turns in 135-degree steps rather than smoothly. For example, an angle
                // of 300 shows as 270.
                var wrot = Quaternion.Euler(Mathf.Floor(wheelAngle / 135f) * 135f, 0f, 0f);
                Vector3 arm = Vector3.up * ((night ? 1.45f : 0.75f) * scaleBase);
                root.localRotation = wrot * Quaternion.Euler(rootEul);
                // The root is offset by arm minus the rotated arm, so the spin pivots about a
                // point arm-height above the root, not about its origin.
                root.localPosition = rootPos + (arm - wrot * arm);
            }
            else
            {
                root.localPosition = rootPos;
                root.localRotation = Quaternion.Euler(rootEul);
            }
        }

        // ---- drives → pivot transforms (per-creature handlers; the device is one function per creature) ----
        void Add(int i, Vector3 dpos, Vector3 deul)
        {
            // Negative indices mean the pivot name was not authored, so drives for missing pivots
            // are silently skipped.
            if (i < 0) return;
            var t = piv[i];
            if (!t) return;
            t.localPosition = t.localPosition + dpos;
            // Rotation is applied after the rest rotation, so euler offsets act in the pivot's own
            // local axes.
            if (deul != Vector3.zero) t.localRotation = t.localRotation * Quaternion.Euler(deul);
        }

        void Scale(int i, Vector3 mul)
        {
            if (i < 0) return;
            var t = piv[i];
            if (t) t.localScale = Vector3.Scale(t.localScale, mul);
        }

        void Sheath(float dt, bool night, ref Vector3 rootPos, ref Vector3 rootEul, ref float sq)
        {
            float g = Mathf.Clamp01(speedNow / 6.6f);
            float p = Preparation, b = StrikeWeight;
            if (!night)
            {
                // hp 100 (day): `n_scabbard` sways at 9 Hz; `n_legs` bob; the blade at the hip is not here yet.
                float w = Mathf.Sin(phase);
                float bob = Mathf.Abs(w) * 0.035f * g;
                Add(iLegs, new Vector3(0f, bob * 0.4f, 0f), new Vector3(w * 6f * g, 0f, 0f));
                Add(iBody, new Vector3(0f, bob - p * 0.04f, b * 0.12f),
                    new Vector3(-p * 8f + b * 6f, 0f, Mathf.Sin(t * 1.7f + seed) * 2f));
                // The scabbard sway goes through a spring, so bob and preparation arrive smoothed
                // instead of stepping with the phase.
                float ss = sScab.Step(bob * 220f + p * 6f, 4f, 0.4f, dt);
                Add(iScab, new Vector3(0f, bob * 0.6f, 0f), new Vector3(ss - b * 10f, 0f, Mathf.Sin(t * 1.3f + seed) * 1.5f));
                rootPos.z += b * 0.1f; // the lane tell's pre-step forward body lean
            }
            else
            {
                // hp 25: lowest center of gravity; the angular head turn = incoming lane; blade rises ~0.2 s before its lane's half;
                // the scabbard links bob opposite (at-hip); EnemyRig.Reload puffs follow the CENTER (pivot-relative, above).
                float crouch = sCrouch.Step(0.5f + this.crouch * 0.5f + p * 0.3f, 3f, 0.6f, dt);
                float w = Mathf.Sin(phase);
                rootPos.y += recoil * 0.12f - crouch * 0.08f + Mathf.Abs(w) * 0.03f * g;
                rootPos.z -= recoil * 0.1f; // 30 ms backpedal then linear return (the actor's lane roll adds the stagger)
                rootEul.x += crouch * 6f + g * 5f - recoil * 6f;
                Add(iLegsUp, new Vector3(0f, -crouch * 0.04f, 0f), new Vector3(w * 5f * g, 0f, 0f));
                Add(iBlade, Vector3.zero, new Vector3(-p * 40f + b * 30f - recoil * 20f, 0f, 0f));
                Add(iScab, Vector3.zero, new Vector3(Mathf.Sin(t * 1.1f + seed) * 2f, 0f, 0f));
            }
        }

        void Keeper(float dt, bool night, ref Vector3 rootPos, ref Vector3 rootEul, ref float sq)
        {
            float g = Mathf.Clamp01(speedNow / 3.4f);
            float p = Preparation, b = StrikeWeight;
            float st = Mathf.Sin(phase * 0.5f);
            if (!night)
            {
                // hp 100: the 6.4 Hz total-width end-over-end flop, plus attentional shape changes — aim-lock pointing, the bow spring
                rootPos.y += Mathf.Abs(st) * 0.06f * g;
                Add(iBody, Vector3.zero, new Vector3(bow * 35f + g * 3f, 0f, st * 2.5f * g));
                Add(iChest, Vector3.zero, new Vector3(bow * 22f - p * 6f, 0f, 0f)); // wind-up lean to weapon-back
                Add(iHead, Vector3.zero, new Vector3(bow * 15f, Mathf.Sin(t * 0.4f + seed) * 8f, 0f)); // reads your eyes
                float sl = sStripL.Step(-g * 18f - st * 8f + bow * 10f, 2f, 0.3f, dt);
                float sr = sStripR.Step(-g * 18f + st * 8f + bow * 10f, 2f, 0.3f, dt);
                Add(iStripL, Vector3.zero, new Vector3(sl, 0f, -4f));
                Add(iStripR, Vector3.zero, new Vector3(sr, 0f, 4f));
                Add(iArmL, Vector3.zero, new Vector3(st * 8f * g + bow * 30f, 0f, 0f));
                Add(iArmR, Vector3.zero, new Vector3(-st * 8f * g + bow * 30f - lash * 70f + b * 50f, 0f, 0f)); // witness arc lashes, slam drags
                Add(iBundle, Vector3.zero, new Vector3(g * 3f + bow * 10f, 0f, 0f));
            }
            else
            {
                // hp 25: one purposeful jog — counterweight/lash/slam (the 3×20° "leading with a knee") and the elevated feed-bundle weight
                rootPos.y += Mathf.Abs(st) * 0.05f * g;
                Add(iBody, Vector3.zero, new Vector3(g * 2f - p * 4f, 0f, st * 1.5f * g));
                // The fan's yaw sway is sprung. Its pitch and scale below come straight from the
                // public fan drive, read via this.fan because the local name shadows it.
                float fan = sFan.Step(Mathf.Sin(t * 1.5f * 6.2832f) * 6f - turn * 0.02f, 1.5f, 0.35f, dt); // one broad slow counter-swing
                Add(iFan, Vector3.zero, new Vector3(-this.fan * 10f, fan, 0f));
                Scale(iFan, Vector3.one * (1f + this.fan * 0.12f)); // Rely Instead — the blades open
                float heart = 1f + Mathf.Sin(t * 1.2f * 6.2832f) * 0.06f; // the flanking hearts' heavy reweighted pulse
                Scale(iHeart, Vector3.one * heart);
                Add(iArmR, Vector3.zero, new Vector3(-point * 75f - p * 30f + b * 20f, 0f, 0f)); // the point arm extends at the center
                Add(iArmL, Vector3.zero, new Vector3(st * 6f * g - p * 20f, 0f, 0f));
                Add(iHead, Vector3.zero, new Vector3(-point * 8f, 0f, 0f)); // regard: chin to the held gaze
            }
        }

        void Sheaf(float dt, bool night, bool frozen, ref Vector3 rootPos, ref Vector3 rootEul, ref float sq)
        {
            float g = Mathf.Clamp01(speedNow / 3.6f);
            float p = Preparation, b = StrikeWeight;
            // A curl kick is consumed once: it is added to the spring's velocity and cleared, so
            // each set fires one impulse.
            if (curlKick > 0f) { sCurl.Kick(curlKick * 6f); curlKick = 0f; }
            // "the fur micro-ripples at 40 Hz in both states" (aqualinepath.md §2.2) is a STATIC per-index offset (y=0.02*sin(6.3i)):
            // that reads as stuck static on THIS pivot puppet (VERIFY-HARD, phase 57) and these pivots are laid at renderer spacing,
            // so seams cannot hide and the pad breathes through them. The shader's authored fur sway already provides the 40 Hz.
            // The Sheaf-back wheel turn (carried from FinishBreak; durable rule): `wheel` true when StunWheel is rolled out mid-rainbow
            // (the authored blocker — Spec/wheel are unset today) OR the creature is dying, puppeted AND still above the 100% wheel
            // threshold — the in-flight (0%..100%] death-over-the-line case (a death at rest starts at 100% via die's clamp and has
            // no roll to spin). The 135°-floored eight-beat composes IN root.localRotation (FinishBreak's rule) — the spin OWNS the
            // root, the sin-dive/bow/head feed through pose values, and the halted `frozen` frame is exact arc end (tick 45 /
            // phase 45). Day rainbow throw and `wheel` ignore the dying gate (§3.3, machine-pinned).
            bool spinning = wheel > 0.5f || (owner && owner.puppet && speedNow > 5.2f);
            // eff is the strongest of the held curl, spinning (forced to 1) and the decaying
            // kicked spring, clamped to 0..1.
            float eff = Mathf.Clamp01(Mathf.Max(Mathf.Max(curl, spinning ? 1f : 0f), sCurl.Step(0f, 2.5f, 0.5f, dt)));
            if (spinning && !frozen)
                wheelAngle = Mathf.Repeat(wheelAngle + 1080f * dt, 1080f) + 0.001f; // epsilon keeps >0 when clamped to 0
            else
                wheelAngle = 0f;
            float st = Mathf.Sin(phase * 0.5f);
            if (!night)
            {
                // day: the 20°-swell standing 5-second lie-down roll (a per-creature handler, not an exclamation)
                float roll = sRoll.Step(st * 5f * g, 1.2f, 0.4f, dt);
                Add(iBody, new Vector3(0f, -eff * 0.15f, 0f), new Vector3(eff * 25f - p * 6f + b * 8f, 0f, roll));
                Add(iHead, Vector3.zero, new Vector3(eff * 55f + p * 10f, 0f, 0f));
                float tail = sTail.Step(Mathf.Sin(t * 1.1f + seed) * 12f + turn * 0.03f - swipe * 50f + b * swipe * 90f, 2f, 0.4f, dt);
                Add(iTail, Vector3.zero, new Vector3(-eff * 60f, tail, 0f));
                for (int i = 0; i < 4; i++)
                    Add(iLeg4[i], Vector3.zero, new Vector3((i == 0 || i == 3 ? 1f : -1f) * st * 22f * g - eff * 40f, 0f, 0f));
            }
            else
            {
                // night: a pendulum (NEVER a roll — reserved by hp 25), the angular wag on the tail, the 6-row blade wave, the volley,
                // the dig-and-hug crouch (curl overrides the day roll-breakdown pose, aqualinepath.md §3.3 curl vs wheel)
                float pend = sPitch.Step(st * 4f * g - p * 5f + b * 8f, 1.1f, 0.5f, dt);
                Add(iBody, Vector3.zero, new Vector3(pend + eff * 30f, dizzy ? Mathf.Sin(t * 18f) * 10f : 0f, st * 3f * g));
                for (int i = 0; i < 6; i++)
                {
                    float wave = Mathf.Sin(t * 6f * 6.2832f + i * 1.3f + seed) * 1.6f; // the cast-and-tug wave across the hp 25 rows
                    // Each row's phase is offset by 1.3 rad, so the six rows ripple in sequence
                    // instead of moving together.
                    Add(iRow[i], Vector3.zero, new Vector3(wave + volley * (p > 0f ? -16f * p : 0f) + b * volley * 12f, 0f, 0f));
                }
                Add(iLeg4[0], Vector3.zero, new Vector3(-hug * 70f * Mathf.Max(p, 0.3f) + b * hug * 60f + st * 6f * g, 0f, -hug * 15f));
                Add(iLeg4[1], Vector3.zero, new Vector3(-hug * 70f * Mathf.Max(p, 0.3f) + b * hug * 60f - st * 6f * g, 0f, hug * 15f));
                Add(iLeg4[2], Vector3.zero, new Vector3(st * 14f * g, 0f, 0f));
                Add(iLeg4[3], Vector3.zero, new Vector3(-st * 14f * g, 0f, 0f));
                Add(iHead, Vector3.zero, new Vector3(eff * 50f, dizzy ? Mathf.Sin(t * 11f) * 18f : 0f, 0f));
                Add(iTail, Vector3.zero, new Vector3(-eff * 50f, Mathf.Sin(t * 0.9f + seed) * 6f, 0f)); // dormant-end sways near-still
                sq = b * 0.04f; // Sweeping Volley — the loop compresses past the angular stepper
            }
        }

        void Wrath(float dt, bool night, ref Vector3 rootPos, ref Vector3 rootEul, ref float sq)
        {
            float g = Mathf.Clamp01(speedNow / 3.0f);
            float p = Preparation, b = StrikeWeight;
            float w = Mathf.Sin(phase * 0.5f);
            float st = Mathf.Abs(w);
            // both states: a slightly pressured side roll, a dip at the stride peaks and the legs half-stride
            float roll = sRoll.Step(w * 4f * g, 1f, 0.6f, dt);
            // The eighth power keeps the dip near zero except at stride peaks. For example, st 0.9
            // gives about 0.43*0.06*g, and st 0.5 almost nothing.
            rootPos.y += -Mathf.Pow(st, 8f) * 0.06f * g;
            rootEul.z += roll;
            Add(iBody, Vector3.zero, new Vector3(-p * 5f + b * 8f, 0f, 0f));
            Add(iLegL, Vector3.zero, new Vector3(w * 10f * g, 0f, 0f));
            Add(iLegR, Vector3.zero, new Vector3(-w * 10f * g, 0f, 0f));
            // the rhythm read (expression-designs Part IV.4): a single ~80 ms impulse on EVERY 4th not-parried center step,
            // riding the rainbow-sheath pressure's tell clock (never parry-staggered, aqualinepath.md §3.4 pressure rule)
            if (mantleKick > 0f) { sMantle.Kick(mantleKick * 2.5f); mantleKick = 0f; }
            float kick = sMantle.Step(0f, 3f, 0.5f, dt);
            if (!night)
            {
                // hp 100: the mantle carries the pealing tells
                Add(iMantle, new Vector3(0f, pealTell * 0.35f + kick * 0.06f + st * 0.02f * g, 0f),
                    new Vector3(-slam * Mathf.Max(p, 0.2f) * 18f + b * slam * 22f, 0f, 0f));
                Add(iHead, Vector3.zero, new Vector3(-pealTell * 6f, Mathf.Sin(t * 0.35f + seed) * 4f, 0f));
            }
            else
            {
                // hp 25: the cage of arms — diagonal pairs swing in opposition, spring-jittered by the mantle kick,
                // bound to lock/cast/sweep with the Impossible kill-cue's elbow snap (aqualinepath.md §3.4)
                float amp = Mathf.Sin(phase * 0.5f) * 12f * g;
                for (int i = 0; i < 4; i++)
                {
                    float side = (i % 2 == 0) ? -1f : 1f;
                    bool inner = i < 2;
                    // Pairs 0 and 3 swing against pairs 1 and 2, so the diagonals move in
                    // opposition.
                    float swing = (i == 0 || i == 3 ? 1f : -1f) * amp;
                    float tell = pealTell * (inner ? -40f : -110f);
                    float sw = sweep * (p > 0f ? -30f * p : 0f) + b * sweep * 50f;
                    float snap = slam * (inner ? -50f * Mathf.Max(p, 0.2f) + b * 70f : 0f);
                    Add(iArm[i], Vector3.zero, new Vector3(swing + tell + snap + kick * 6f, side * sw, side * pealTell * (inner ? 10f : 25f)));
                }
                Add(iHead, Vector3.zero, new Vector3(-pealTell * 4f, 0f, 0f));
                sq = b * 0.04f;
            }
        }

        void PostPose(bool nightShown, float flickerSu)
        {
            switch (kind)
            {
                case EnemyKind.Sheathling:
                    // The asset spawns `n_blade` as inactive pivot geometry (scene pivot m4 has active 0), unlike Wrath's
                    // separately inactive window keys. Reload keeps that collapsed at night so the 55 ms aim/extend snap has
                    // no stale sibling blade or awakening ring to contaminate the polaroid; day still parents the blade at the
                    // hip, not in the hand, until the follow-up.
                    if (nightShown && reloading && iBlade >= 0 && piv[iBlade])
                        piv[iBlade].localScale = Vector3.one * 0.0001f;
                    // The authored sheath-eye window is a wireframe that "wakes" inside/behind n_eyes; two near-plane quads at Z=0.052
                    // and 0.060 proved backside/window coplanarity in freeze. Keep the same asset-pivot key as the real child, but
                    // draw a thin authored double-faced open window over the iris so motion/camera cannot toggle it off with the face.
                    if (eyeRing)
                    {
                        // When a Wrath-style eye part exists, the ring also follows its
                        // visibility. When pEyes is unset, night alone decides.
                        bool ring = nightShown && (pEyes < 0 || partOn[pEyes]); // the ringed eye-window tells the 40%-lane passing/stacco (S2 step 5)
                        if (eyeRing.activeSelf != ring) eyeRing.SetActive(ring);
                    }
                    break;
                case EnemyKind.Sheafback:
                    // hp 25: single blade rows light at night; each lit row's petal band switches to the canonical chapter-6 skin
                    // (ARCHITECTURE.md §20.7 — the six-true-petal troll logo). The canonical SWScarlet Read Wing is physically Standard
                    // over a chapter-violet MAT_SWBody packet, not a raw or multi-vein trace, and not full-Read-map copied MAT_SWBody
                    // (VERIFY R36); ALL authored petals are throughout the day (the pulsecage wages-row lesson, ELY_BUILD_FINISH FIX-4).
                    if (!nightShown || rows <= 0) break;
                    // Only the first `rows` rows change, with at most 6: each hides its blade part
                    // and shows its petal part at full rest scale.
                    for (int i = 0; i < 6 && i < rows; i++)
                    {
                        int bi = pRowBlade[i], pi = pPetal[i];
                        if (bi >= 0 && part[bi] && partOn[bi]) { partOn[bi] = false; part[bi].gameObject.SetActive(false); }
                        if (pi >= 0 && part[pi])
                        {
                            if (!partOn[pi]) { partOn[pi] = true; part[pi].gameObject.SetActive(true); }
                            part[pi].localScale = partBase[pi];
                            // Only the first material slot is compared, so the full array is
                            // reassigned only when the row still carries a different material.
                            if (petalR != null && petalR[i] && petalDay[i] != null && petalR[i].sharedMaterial != petalDay[i][0])
                                petalR[i].sharedMaterials = petalDay[i];
                        }
                    }
                    break;
                case EnemyKind.WrathTally:
                    // The three-digit readout shows the local number; while the sheath eyes are opening at night, the value flickers
                    // through hashed readable values in [0.15, 0.75) of the window. The fill pivot's height follows the shown value.
                    int wv = Mathf.Clamp(Mathf.RoundToInt(number), 0, 100);
                    // flickerSu is scaled by the window length, with at least 0.2 when there is an
                    // owner. A negative flickerSu disables the flicker because effSu goes
                    // negative.
                    float effSu = flickerSu * (owner ? Mathf.Max(0.2f, ElyTurn.Window(owner)) : spec.window);
                    if (flickerSu >= 0f && effSu >= 0.15f && effSu < 0.75f)
                    {
                        // q steps every 0.05 of effSu. For example, effSu 0.32 gives q 3. The same
                        // owner and step always hash to the same readout on every peer.
                        int q = Mathf.FloorToInt((effSu - 0.15f) * 20f);
                        // Taking the hash modulo 101 keeps the flicker value within the 0..100
                        // range that ApplyDigits supports.
                        wv = (int)(FlickerHash(owner ? owner.netId : 0, q) % 101u);
                    }
                    ApplyDigits(wv);
                    if (iFill >= 0 && piv[iFill])
                    {
                        var fs = piv[iFill].localScale;
                        // Fill height multiplies the already posed scale by the shown fraction.
                        // The 0.001 floor keeps a reading of 0 from producing a zero scale.
                        fs.y *= Mathf.Max(0.001f, wv / 100f);
                        piv[iFill].localScale = fs;
                    }
                    break;
            }
        }

        // The night-sheath flicker value: a stable hash of the owner's net id and the flicker step.
        static uint FlickerHash(int netId, int k)
        {
            int a = netId * 374761393 + k * 668265263 + 393650584;
            int b = (a ^ (int)((uint)a >> 13)) * 1274126177;
            return (uint)(b ^ (int)((uint)b >> 16));
        }

        // once-per-beat frame effects on the client's shown channel (aqualinepath.md §3.6): Sheathling blade-rise glints + the
        // half-window flash; Tallykeeper's -8% wrap impulse + peel tab; Sheafback's six-row press clunk with the +7.9° snap and
        // the reload 2-frame flash; Wrath's corruption puffs. All derived from `su` every frame (the shape drives above) — the
        // event fires early are re-fired on re-show. Local only.
        void ShowBeats(float u, float su, bool toNight)
        {
            // A new window is detected when there was no previous u or when u jumps back by more
            // than 0.25. Only then are the once-per-beat bits cleared.
            if (showLastU < 0f || u < showLastU - 0.25f) showFx = 0; // a new window: re-arm the once-per-beat gates
            showLastU = u;
            // Beat effects fire only on shows toward night.
            if (!toNight || !owner) return;
            Player p = Player.I;
            // 900 is 30 squared, so effects are skipped for creatures more than 30 units from the
            // local player.
            if (!p || (p.Pos - owner.Pos).sqrMagnitude > 900f) return;
            float win = Mathf.Max(0.2f, ElyTurn.Window(owner));
            float w = su * win; // current show fraction (0..1 of the window)
            switch (kind)
            {
                case EnemyKind.Sheathling:
                    if ((showFx & 1) == 0 && w >= 0.4f)
                    {
                        showFx |= 1;
                        Fx.Glow(Part(iScab, new Vector3(0f, 0.2f, 0.25f)), Art.Hex("ffd88a"), 2, 0.08f, 0.2f, 0.06f, 0.3f);
                    }
                    if ((showFx & 2) == 0 && w >= 0.6f)
                    {
                        showFx |= 2;
                        SlashFx.Spawn(owner.Pos + Vector3.up * 0.6f, owner.transform.right, 0.7f, 24f, Color.white, 1f, 0.08f, 1f, 0f);
                    }
                    break;
                case EnemyKind.Tallykeeper:
                    if ((showFx & 1) == 0 && w >= 0.75f)
                    {
                        showFx |= 1;
                        Fx.Glow(owner.Pos + Vector3.up * 2f, Art.Hex("ff8a2a"), 6, 0.4f, 1.4f, 0.06f, 0.5f); // the one telegraph-ORANGE ring (expression-designs: orange is only ever "the peel")
                    }
                    break;
                case EnemyKind.Sheafback:
                    for (int i = 0; i < 6; i++)
                    {
                        int bit = 1 << i;
                        // Row clunks fire at w 0.56, 0.64 and so on, up to 0.96, one bit per row.
                        // Bit 64 is kept for the thud.
                        if ((showFx & bit) == 0 && w >= 0.56f + 0.08f * i)
                        {
                            showFx |= bit;
                            Sfx.PlayAt("parry", owner.Pos, 0.25f, 0.15f);
                        }
                    }
                    if ((showFx & 64) == 0 && w >= 1.05f)
                    {
                        showFx |= 64;
                        Sfx.PlayAt("thud", owner.Pos, 0.3f, 0.08f);
                    }
                    // the row-power pose: the +7.9° `you'll just feed me again` snap at the reload (w 1.0..1.2), every frame it lasts
                    if (w >= 1.0f && w < 1.2f)
                    {
                        // A half-sine bump from 0 up to 10 degrees at w 1.1 and back to 0 at w
                        // 1.2.
                        float snap = Mathf.Sin((w - 1f) / 0.2f * Mathf.PI) * 10f;
                        for (int i = 0; i < 6; i++)
                            Add(iRow[i], Vector3.zero, new Vector3(snap, 0f, 0f));
                    }
                    break;
                case EnemyKind.WrathTally:
                    if ((showFx & 1) == 0 && w >= 0.86f)
                    {
                        showFx |= 1;
                        Fx.Dust(owner.Pos + Vector3.up * 2.2f, 2, 1.4f, new Color(0.72f, 0.69f, 0.63f, 0.8f));
                    }
                    break;
            }
        }

        Vector3 Part(int pivot, Vector3 local)
        {
            // An unknown or missing pivot falls back to the rig's own position.
            return pivot >= 0 && piv[pivot] ? piv[pivot].TransformPoint(local) : transform.position;
        }

        // the resolution poses (§3.4 deaths): Wrath dissolve-out (petals ripple out at 60 ms, arms fall with the canonical back-
        // bracing canted half, center plants as ash + out, rays flare white then gut with the bell) / Sheathling two-halves-shooting /
        // Tallykeeper and Sheafback one-piece tumbles (the Tally tips, the Sheaf end-over-ends with held arm yaw); cut frames hold the
        // slice poses DeathSlice authored before BeginDeath cleared the show
        void Death(bool su, bool cut)
        {
            // A cut death leaves the pivots as posed and only resets the root.
            if (cut)
            {
                root.localPosition = Vector3.zero;
                root.localRotation = Quaternion.identity;
                root.localScale = Vector3.one * scaleBase;
                return;
            }
            // Smoothstep of deathT over 0.6 s. For example, at 0.3 s gt is 0.5 and e is 0.5, and e
            // stays at 1 after 0.6 s.
            float gt = Mathf.Clamp01(deathT / 0.6f), e = gt * gt * (3f - 2f * gt); // 600 ms resolution
            switch (kind)
            {
                case EnemyKind.Sheathling:
                    if (su && iBlade >= 0 && piv[iBlade]) piv[iBlade].localScale = Vector3.one * 0.0001f;
                    // day: two halves shooting — the body key already emitted left/right: DeathSlice(lr:0.03) angles them at ±30°
                    // (the halves themselves are EnemyRig.DeathSlice's first-party cluster copies at halves(0.07f);
                    // freeze requires those hidden roots be inactive/passive or their cached pivot scale leaks into the custom show).
                    // so the pose is the fold and the descent only
                    root.localPosition = new Vector3(0f, -0.1f * e, 0f);
                    root.localRotation = Quaternion.Euler(su ? 25f * e : 0f, 0f, su ? 10f * e : 85f * e);
                    break;
                case EnemyKind.Tallykeeper:
                    if (!su) // day: both strips and the pack slump backward together (40°)
                    {
                        Add(iStripL, new Vector3(0f, -0.5f * e, 0.2f * e), new Vector3(40f * e, 0f, 0f));
                        Add(iStripR, new Vector3(0f, -0.5f * e, 0.2f * e), new Vector3(40f * e, 0f, 0f));
                        root.localPosition = new Vector3(0f, -0.6f * e, 0f);
                        root.localRotation = Quaternion.Euler(32f * e, 0f, 0f);
                    }
                    else
                    {
                        float he = Mathf.Clamp01(deathT / 0.9f); // night: the pack falls and fades before the 900 ms destroy
                        Add(iHeart, new Vector3(0f, 0.9f * he, 0f), Vector3.zero);
                        // The heart grows to 1.24 by he 0.8, then shrinks linearly to 0 at he 1.
                        // The 0.001 floor avoids a zero scale.
                        Scale(iHeart, Vector3.one * Mathf.Max(0.001f, he < 0.8f ? 1f + he * 0.3f : (1f - he) * 5f));
                        Scale(iFrame, new Vector3(1f - 0.4f * e, 1f - 0.25f * e, 1f - 0.4f * e));
                        Scale(iFan, Vector3.one * Mathf.Max(0.001f, 1f - 0.6f * e));
                        root.localPosition = new Vector3(0f, -0.8f * e, 0f);
                        root.localRotation = Quaternion.Euler(10f * e, 0f, 0f);
                    }
                    break;
                case EnemyKind.Sheafback:
                    if (!su)
                    {
                        Add(iHead, Vector3.zero, new Vector3(55f * e, 0f, 0f));
                        Add(iTail, Vector3.zero, new Vector3(-60f * e, 0f, 0f));
                        root.localPosition = new Vector3(0f, -0.2f * e, 0f);
                        root.localRotation = Quaternion.Euler(0f, 0f, 12f * e); // the held rainbow: spins down while it keels over
                    }
                    else // night: the six-blade cross collapses outward one row per 80 ms
                    {
                        for (int i = 0; i < 6; i++)
                        {
                            // Each row starts 0.08 s after the previous one and takes 0.4 s, so
                            // the last row settles at 0.8 s.
                            float t2 = Mathf.Clamp01((deathT - i * 0.08f) / 0.4f);
                            Add(iRow[i], new Vector3(0f, -1.1f * t2 * t2, 0.2f * t2), new Vector3(70f * t2, 0f, (i % 2 == 0 ? 20f : -20f) * t2));
                        }
                        root.localPosition = new Vector3(0f, -0.7f * e, 0f);
                        root.localRotation = Quaternion.Euler(-28f * e, 0f, 0f);
                    }
                    break;
                default: // Wrath Tally — the chapter 11 demon Jalsafen cannot kill is the simultaneous four-slice dissolve
                    if (!su)
                    {
                        root.localPosition = new Vector3(0f, -0.3f * e, 0f);
                        root.localRotation = Quaternion.Euler(14f * e, 0f, 6f * e);
                    }
                    else
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            float t2 = Mathf.Clamp01((deathT - i * 0.07f) / 0.45f);
                            Add(iArm[i], new Vector3(0f, -0.5f * t2, 0f), new Vector3(80f * t2, 0f, 0f));
                        }
                        Add(iHalfL, Vector3.zero, new Vector3(0f, 30f * e, 0f)); // the canonical back-bracing canted half
                        Add(iHalfR, Vector3.zero, new Vector3(0f, -30f * e, 0f));
                        root.localPosition = new Vector3(0f, -0.25f * e, 0f);
                        root.localRotation = Quaternion.Euler(8f * e, 0f, 0f);
                    }
                    break;
            }
            // Scale is reset last, so any idle squash from before death is cleared every dying
            // frame.
            root.localScale = Vector3.one * scaleBase;
        }

        // ---- external drives (EnemyRig owns the AI that calls these) ----
        public void ResetDrives()
        {
            // The spinning wheel angle is cleared with the drives, so a reset never leaves the
            // root owned by the spin.
            crouch = recoil = bow = point = lash = fan = curl = wheel = curlKick = swipe = volley = hug = pealTell = slam = sweep = mantleKick = 0f;
            reloading = false;
            dizzy = false;
            rows = 0;
            sharp = 0;
            wheelAngle = 0f;
        }

        public void SetNumber(int v) { number = Mathf.Clamp(v, 0, 100); }

        // Rainbow-sheath glyph art (aqualinepath.md §3.4 — "legibility IS the tell"): digit and "%" faces on palette rows 1..3,
        // one material per row, all sharing the generated ely_wrathtally_glyphs packet as their _BaseMap.
        static readonly Material[] glyphMats = new Material[3];
        static readonly string[] Glyphs = // digits 0..9, then "%", as 5×7 masks
            { ".###.|#...#|#..##|#.#.#|##..#|#...#|.###.", "..#..|.##..|..#..|..#..|..#..|..#..|.###.", ".###.|#...#|....#|...#.|..#..|.#...|#####", "####.|....#|....#|.###.|....#|....#|####.",
              "...#.|..##.|.#.#.|#..#.|#####|...#.|...#.", "#####|#....|####.|....#|....#|#...#|.###.",
              "..##.|.#...|#....|####.|#...#|#...#|.###.", "#####|....#|...#.|..#..|.#...|.#...|.#...", ".###.|#...#|#...#|.###.|#...#|#...#|.###.", ".###.|#...#|#...#|.####|....#|...#.|.##..",
              "##..#|##..#|...#.|..#..|.#...|#..##|#..##" };
        static Texture2D glyphTex;
        static bool glyphTried;
        static bool GlyphArt()
        {
            // Tick-45 invariant (aqualinepath.md §5 freeze determinism): this may create missing palette materials on first rig build
            // and after app resets, but a present stale material with no texture must not become a permanent cached `false`
            // (the corrupt-rebuild starvation lesson), nor the inverse false cache after recovery.
            if (glyphMats[0] && glyphTex) return true;
            // The failure cache holds only while material 0 is missing. A tried flag alone never
            // blocks a rebuild once a material exists.
            if (glyphTried && !glyphMats[0]) return false;
            glyphTried = true;
            var pal = Art.Tex("pal_ely_wrathtally");
            if (!pal || !CyviraToonMat.Shader) return false; // pal may fail to precache in GAME mode (S1 hedge)
            // 352×32 packet: eleven 32 px cells (digits 0..9, then "%"), each 5×7 mask drawn in 4×4 px blocks
            glyphTex = new Texture2D(352, 32, TextureFormat.RGBA32, false, true)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "ely_wrathtally_glyphs"
            };
            var px = new Color32[352 * 32];
            byte back = 187, ink = 170;
            // Every pixel starts as background. Ink is written over only the '#' cells.
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(back, 0, 0, 255);
            for (int gl = 0; gl < 11; gl++)
            {
                string mask = Glyphs[gl].Replace("|", "");
                for (int row = 0; row < 7; row++)
                    for (int col = 0; col < 5; col++)
                    {
                        if (mask[row * 5 + col] != '#') continue;
                        for (int dy = 0; dy < 4; dy++)
                            for (int dx = 0; dx < 4; dx++)
                            {
                                // Each glyph sits 6 px in from its 32 px cell and 2 px from the
                                // top. Its 5x7 mask at 4 px per cell covers 20 by 28 px.
                                int y = 2 + row * 4 + dy, x = gl * 32 + 6 + col * 4 + dx;
                                // The row is flipped with 31 - y because texture row 0 is the
                                // bottom while masks are written top-down.
                                px[(31 - y) * 352 + x] = new Color32(ink, 0, 0, 255);
                            }
                    }
            }
            glyphTex.SetPixels32(px);
            glyphTex.Apply(false, true);
            float rim = 0.35f;
            if (ElySpec.TryRig(EnemyKind.WrathTally, out var wrathRig))
                rim = Mathf.Max(wrathRig.rim, LiveConfig.F("ely.rimMin", 0.35f, 0f, 0.6f));
            for (int q = 0; q < 3; q++)
            {
                var mat = CyviraToonMat.Palette("ely_wrathtally", pal, q + 1, rim);
                // A failed palette material clears slot 0, so the next call retries instead of
                // reporting the cached success.
                if (!mat) { glyphMats[0] = null; return false; }
                mat.SetTexture("_BaseMap", glyphTex);
                mat.mainTexture = glyphTex;
                mat.name = "ElyToon|wrath_glyphs|" + (q + 1);
                glyphMats[q] = mat;
            }
            return true;
        }

        static Mesh[] glyphMeshes;
        static bool GlyphMeshes(ref ElySpec.Rig spec)
        {
            // The meshes are built once for the first spec and shared statically by every later
            // rig.
            if (glyphMeshes != null) return true;
            var m = new Mesh[44]; // [slot*11 + glyph] for slots 0..3; glyphs 0..9 are digits, 10 = "%"
            for (int s = 0; s < 4; s++)
            {
                var pi = new ElySpec.PartInfo();
                bool found = false;
                for (int i = 0; i < spec.parts.Length; i++)
                {
                    if (DigitSlot(spec.parts[i].key) != s) continue;
                    pi = spec.parts[i]; found = true; break;
                }
                // Any missing digit slot in the spec aborts without caching, so a later spec can
                // still build.
                if (!found) return false;
                var a = pi.min; var b = pi.max;
                var p0 = new Vector3(b.x, a.y, b.z); var p1 = new Vector3(b.x, b.y, a.z);
                var p2 = new Vector3(a.x, b.y, a.z); var p3 = new Vector3(a.x, a.y, b.z);
                for (int k = 0; k < 11; k++)
                {
                    // u spans pixels 4 to 28 of each 32 px cell, which clips the glyph's margin.
                    // For example, glyph 10 maps 324..348 out of 352.
                    float u0 = (k * 32 + 4) / 352f, u1 = (k * 32 + 28) / 352f;
                    var mb = new MeshBuilder();
                    // front then back quad with the same per-band UVs
                    mb.QuadUV(p0, p1, p2, p3, new Vector2(u0, 0), new Vector2(u0, 1), new Vector2(u1, 1), new Vector2(u1, 0));
                    // The back quad reverses both winding and u order, so the glyph reads the same
                    // way from behind.
                    mb.QuadUV(p3, p2, p1, p0, new Vector2(u1, 0), new Vector2(u1, 1), new Vector2(u0, 1), new Vector2(u0, 0));
                    m[s * 11 + k] = mb.Build("elyWrathGlyph" + s + "_" + k);
                }
            }
            glyphMeshes = m;
            return true;
        }

        // digit0..2 + pct spawn-hidden (the window's last instant is a DIFFERENT number — revealing the value defeats it).
        // EnemyRig.InitTallyFill's sniff is transform.Find("digit0") off the FOLLOW root (valid slot 0 — enforced, not convention)
        void BuildDigits()
        {
            // If either build fails, digF stays null and ApplyDigits does nothing.
            if (!GlyphMeshes(ref spec) || !GlyphArt()) return;
            digF = new MeshFilter[4];
            digR = new MeshRenderer[4];
            for (int s = 0; s < 4; s++)
            {
                int p = iDig[s];
                // A missing digit pivot falls back to the mask, then to root.
                Transform parent = p >= 0 ? piv[p] : (iMask >= 0 ? piv[iMask] : root);
                var go = Art.MeshObject(s == 3 ? "ely_wrathtally_pct" : "ely_wrathtally_digit" + s,
                    glyphMeshes[s * 11 + (s == 3 ? 10 : 0)], glyphMats[0], parent, Vector3.zero, false);
                digF[s] = go.GetComponent<MeshFilter>();
                digR[s] = go.GetComponent<MeshRenderer>();
                digR[s].receiveShadows = false; // self-shadow of a 2.5 m decal is noise (the ochie atlas.bodyScarlet precedent)
            }
        }

        void ApplyDigits(int v)
        {
            if (digF == null) return;
            // The palette row comes from body, clamped to the three built materials, and defaults
            // to row 0 with no body.
            int row = body ? Mathf.Clamp(body.Row, 0, 2) : 0;
            if (row != digRow && glyphMats[row])
            {
                digRow = row;
                for (int s = 0; s < 4; s++) if (digR[s]) digR[s].sharedMaterial = glyphMats[row];
            }
            // Bits are hundreds, tens, units and %. Hundreds shows only at 100 and tens from 10
            // up. For example, 7 gives 12, which is units plus %.
            int mask = (v >= 100 ? 1 : 0) | (v >= 10 ? 2 : 0) | 4 | 8;
            if (deadPose && owner && owner.elyNight && !owner.elyUnturned)
                for (int i = 0; i < 4; i++)
                    if (deathT > 0.12f * (i + 1)) mask &= ~(1 << i); // Grasp Impossible: the dying digits flick out in beat order
            if (mask != digMask)
            {
                digMask = mask;
                for (int s = 0; s < 4; s++)
                    if (digF[s]) { bool on = (mask & (1 << s)) != 0; if (digF[s].gameObject.activeSelf != on) digF[s].gameObject.SetActive(on); }
            }
            // Meshes are swapped only when the value changes. digValue starts at -1, so the first
            // call always writes them.
            if (v == digValue) return;
            digValue = v;
            // For example, 100 gives d0 1, d1 0, d2 0. The offsets 11 and 22 select the slot 1 and
            // slot 2 blocks of glyphMeshes.
            int d0 = v / 100, d1 = (v / 10) % 10, d2 = v % 10;
            if (digF[0]) digF[0].sharedMesh = glyphMeshes[d0];
            if (digF[1]) digF[1].sharedMesh = glyphMeshes[11 + d1];
            if (digF[2]) digF[2].sharedMesh = glyphMeshes[22 + d2];
        }

        void BuildEyeRing()
        {
            if (iEyes < 0 || !piv[iEyes]) return;
            if (!ringMesh)
            {
                var mb = new MeshBuilder();
                // A non-visible border around ELY_EYE_U/V [0.250..0.500]². 12 frontward faces decrease to the face/quad plane (15 mm
                // front vs. 12.5 mm authored shadow quad), so the UV window never coincides with the actuating shadow hull.
                var wc = new Vector2(0.375f, 0.125f);
                // The ring is an elliptical band of 12 segments, from 0.155 by 0.125 outside to
                // 0.133 by 0.103 inside, at z 0.052. Each segment has a front and a back quad, and
                // every vertex shares one UV.
                for (int i = 0; i < 12; i++)
                {
                    float a0 = i * Mathf.PI * 2f / 12f, a1 = (i + 1) * Mathf.PI * 2f / 12f;
                    var p0 = new Vector3(Mathf.Cos(a0) * 0.155f, 0.015f + Mathf.Sin(a0) * 0.125f, 0.052f);
                    var p1 = new Vector3(Mathf.Cos(a1) * 0.155f, 0.015f + Mathf.Sin(a1) * 0.125f, 0.052f);
                    var p2 = new Vector3(Mathf.Cos(a0) * 0.133f, 0.015f + Mathf.Sin(a0) * 0.103f, 0.052f);
                    var p3 = new Vector3(Mathf.Cos(a1) * 0.133f, 0.015f + Mathf.Sin(a1) * 0.103f, 0.052f);
                    mb.QuadUV(p0, p1, p3, p2, wc, wc, wc, wc);
                    mb.QuadUV(p2, p3, p1, p0, wc, wc, wc, wc);
                }
                // The ring mesh is static and built once for all Sheathlings.
                ringMesh = mb.Build("elySheathEyeRing");
            }
            eyeRing = Art.MeshObject("ely_sheathling_eyering", ringMesh, ElyMats.Get("kind_sheathling", 1), piv[iEyes], Vector3.zero, false);
            eyeRing.GetComponent<MeshRenderer>().receiveShadows = false;
            // The ring starts hidden, and only PostPose turns it on at night.
            eyeRing.SetActive(false);
        }
        GameObject eyeRing; // telegraph-orange single ring around the 40% lane's lantern eyes at night (Telegraph palette rule, S2 step 5)
        static Mesh ringMesh;

        // QA: hand-position the blended day/night pose at su 0..1 — the pin_qa_mode contact-sheet path. Sets the same single pose
        // channel PoseFace(su,false) writes plus the post-pose effect gates (corruption ribbon, sheath-eye ring) so su>=Flash reads as
        // every authored night effect. Runs instead of Animate while qaSu >= 0 (Animate's autonomous tick clock is owner/lod-gated and
        // a frozen composite cannot be counted on fresh adds) — the sheaf-back rows stay day-authored (qaSu = 0 splits day/night).
        public void QaPose(float su)
        {
            su = Mathf.Clamp01(su);
            // The endpoints 0 and 1 use the cached rest poses. Values in between sample the tracks
            // as a show would.
            PoseFace(su, su <= 0f || su >= 1f);
            root.localPosition = Vector3.zero;
            root.localRotation = Quaternion.identity;
            root.localScale = Vector3.one * scaleBase;
            top = Mathf.Lerp(spec.heightDay, spec.heightNight, su) * scaleBase;
            // The Wrath flicker runs only strictly inside 0..1, so the QA endpoints show the plain
            // number.
            PostPose(su >= Flash, su > 0f && su < 1f ? su : -1f);
        }

        float lastSu = -1f, scaleBase = 1f, showLastU = -1f;
        int digValue = -1, digRow = -1, digMask = -1;
    }
}
