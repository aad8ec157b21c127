/*
 * Builds and runs two world props: a treasure chest that opens when the player walks up to it, and
 * a crystal rift whose glow reacts to the player. A chest normally opens locally and drops loot.
 * When shared loot covers its position, it instead sends a request with a generated id and resends
 * it every two seconds until AcceptSharedAck sees a matching reply; ApplySharedState binds it to a
 * server chest id and epoch. SpawnCanonical builds display-only chests from such state. The rift
 * eases a presence value toward player closeness each frame, which drives emission, mote rate and
 * floating fragments, and OnDestroy undoes what it changed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
    public class DepthsChest : MonoBehaviour
    {
        /// <summary>
        /// Registry of chests: OnEnable adds each chest once and OnDestroy removes it, so a
        /// disabled chest stays listed until it is destroyed.
        /// </summary>
        public static readonly List<DepthsChest> All = new List<DepthsChest>();
        /// <summary>
        /// Set by ObserveSharedLoot; nothing in this class sets it back to false.
        /// </summary>
        private bool sharedObserved;
        /// <summary>
        /// Keeps Player.chestsOpened from counting this chest twice; cleared when ApplySharedState
        /// rebinds the chest to a new id or epoch.
        /// </summary>
        private bool ownSharedCounted;
        private bool sharedProjection;
        /// <summary>
        /// Unscaled time before which RetrySharedOpen will not send again.
        /// </summary>
        private float sharedRetryAt;
        /// <summary>
        /// Map captured when shared loot was last observed; replies and states for any other map
        /// are rejected.
        /// </summary>
        private string sharedMap = "";
        /// <summary>
        /// Epoch of the context when state was last applied; a change resets the chest to closed.
        /// </summary>
        private string sharedEpoch = "";
        /// <summary>
        /// Id of the open request in flight; empty means none is pending.
        /// </summary>
        private string pendingOpen = "";
        private string canonicalChest = "";
        /// <summary>
        /// Context captured with the pending request; once CoreSharedLoot.Current rejects it, the
        /// request is dropped.
        /// </summary>
        private SharedLootContext opener;
        private Transform lid;
        private Light glow;
        private bool opened;
        /// <summary>
        /// Seconds since opening; drives the lid and glow animation in Update.
        /// </summary>
        private float openT;
        private int level;
        private Color accent;
        /// <summary>
        /// Grows only while an unopened reward chest waits; past 240 seconds the chest is
        /// destroyed.
        /// </summary>
        private float rewardAge;
        private bool reward;
        public bool royal;
        internal bool wardenVault;
        public bool inDepths = true;
        internal bool SharedProjection => sharedProjection;
        internal string SharedChestId => canonicalChest;
        /// <summary>
        /// Each success also overwrites sharedMap with the current map.
        /// </summary>
        public void ObserveSharedLoot()
        {
            if (CoreSharedLoot.Available && Net.Connected && Net.SharedRoomOwnsPoint(World.Map, transform.position))
            { sharedObserved = true; sharedMap = World.Map.ToString(); }
        }
        /// <summary>
        /// Returning true tells Open to skip the local loot drop. While admission is holding it
        /// returns true without doing anything, and because Update calls Open every frame in range,
        /// the attempt simply repeats.
        /// </summary>
        bool TrySharedOpen()
        {
            if (Net.SharedAdmissionHolding) return true;
            ObserveSharedLoot();
            if (!sharedObserved) return false;
            // The id and context are made only once, so the repeated calls from Update reuse one
            // request instead of creating new ones.
            if (pendingOpen.Length == 0)
            { pendingOpen = System.Guid.NewGuid().ToString("N"); opener = CoreSharedLoot.CaptureContext(); sharedRetryAt = 0f; }
            RetrySharedOpen();
            return true;
        }
        void RetrySharedOpen()
        {
            // Also called every frame from Update; the time gate limits sends to one per two
            // seconds.
            if (opened || pendingOpen.Length == 0 || !sharedObserved || Time.unscaledTime < sharedRetryAt) return;
            // With a stale context the request is cleared, so the next TrySharedOpen starts over
            // with a fresh id and context.
            if (!CoreSharedLoot.Current(opener)) { pendingOpen = ""; return; }
            // A map change or loss of shared loot pauses the request without clearing it.
            if (World.Map.ToString() != sharedMap || !CoreSharedLoot.Available) return;
            sharedRetryAt = Time.unscaledTime + 2f;
            Net.SendSharedInteraction("chest", pendingOpen, transform.position);
        }
        /// <summary>
        /// Returns true when the reply belongs to this chest's pending request, even if it did not
        /// open the chest; false leaves it unmatched.
        /// </summary>
        public bool AcceptSharedAck(SharedLootReply reply)
        {
            if (pendingOpen.Length == 0 || reply.id != pendingOpen || reply.map != sharedMap || !CoreSharedLoot.Current(opener))
                return false;
            // A reply that neither opens nor carries an error is consumed without changing
            // anything, and the request keeps retrying.
            if (reply.opened && SharedLootInteractions.Key(reply.chestId))
            {
                canonicalChest = reply.chestId; pendingOpen = "";
                if (!ownSharedCounted && Player.I)
                { Player.I.chestsOpened++; ownSharedCounted = true; }
                // Counting happens just above, so PresentOpen gets count false; effects play only
                // if the player is within 20 units (400 is 20 squared).
                PresentOpen(false, Player.I && (Player.I.Pos - transform.position).sqrMagnitude < 400f);
            }
            else if (!string.IsNullOrEmpty(reply.error)) sharedRetryAt = Time.unscaledTime + 2f;
            return true;
        }
        /// <summary>
        /// Returns false when the state is rejected.
        /// </summary>
        public bool ApplySharedState(SharedLootChestState value)
        {
            ObserveSharedLoot();
            if (!CoreSharedLoot.Available || !sharedObserved || World.Map.ToString() != sharedMap ||
                !SharedLootInteractions.Valid(value) || royal != value.royal) return false;
            var current = CoreSharedLoot.CaptureContext();
            // Within one epoch, a chest already bound to another id is not rebound.
            if (canonicalChest.Length > 0 && canonicalChest != value.chestId && sharedEpoch == current.epoch) return false;
            var at = transform.position;
            // Horizontal distance squared against 0.0036, so x and z must match within 0.06 units;
            // height is ignored.
            if ((at.x - value.x) * (at.x - value.x) + (at.z - value.z) * (at.z - value.z) > 0.0036f) return false;
            // A new id or epoch resets the chest to closed, with the lid shut, the glow restored
            // and the count guard cleared.
            if (canonicalChest != value.chestId || sharedEpoch != current.epoch)
            {
                canonicalChest = value.chestId; sharedEpoch = current.epoch; pendingOpen = "";
                ownSharedCounted = false; opened = false; openT = 0f;
                if (lid) lid.localRotation = Quaternion.identity;
                if (glow) { glow.enabled = true; glow.intensity = 0.4f; }
            }
            level = value.level;
            // An opened state is shown silently and never counted.
            if (value.opened) PresentOpen(false, false);
            return true;
        }
        public bool Opened => opened;
        void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        void OnDestroy() { All.Remove(this); }
        public bool Reward => reward;
        /// <summary>
        /// Depths and royal chests start found; others become found when the player comes within 30
        /// units.
        /// </summary>
        public bool Found { get; private set; }
        public static DepthsChest Spawn(Vector3 pos, float yaw, Color accent, int level, Transform parent, bool depths = true, bool royal = false, bool reward = false)
        {
            // Royal chests are refused with null whenever any shared-loot mode is or may be
            // active, so callers must handle null.
            if (royal && (Net.SharedAdmissionHolding || CoreSharedLoot.Available || SharedLootInteractions.WorldObserved || Net.SharedLootScopeRequired))
                return null;
            var c = SpawnModel(pos, yaw, accent, level, parent, depths, royal, false, reward);
            // SpawnModel uses reward only to skip the circle; the flag itself is stored here,
            // after SpawnModel's SharedLootInteractions.Apply has already run.
            if (c) c.reward = reward;
            return c;
        }

        /// <summary>
        /// Places a display chest at the state's x and z with y 0 and yaw 0. Random.state is
        /// restored in finally so any random draws while spawning leave the caller's sequence
        /// unchanged.
        /// </summary>
        internal static DepthsChest SpawnCanonical(SharedLootChestState value)
        {
            if (!CoreSharedLoot.Available || !SharedLootInteractions.Valid(value)) return null;
            var pos = new Vector3(value.x, 0f, value.z);
            var state = Random.state;
            try
            {
                var c = SpawnModel(pos, 0f, Regions.Meta(World.Map).color, value.level, WorldGen.DynRoot,
                    WorldGen.InDungeon(pos), value.royal, true);
                // The result of ApplySharedState is ignored; the chest is returned even if the
                // state was rejected.
                c.ApplySharedState(value); return c;
            }
            finally { Random.state = state; }
        }

        static DepthsChest SpawnModel(Vector3 pos, float yaw, Color accent, int level, Transform parent,
            bool depths, bool royal, bool projection, bool reward = false)
        {
            var root = new GameObject("depthsChest");
            root.transform.SetParent(parent, false);
            root.transform.position = pos;
            root.transform.rotation = Quaternion.Euler(0, yaw, 0);
            var c = root.AddComponent<DepthsChest>();
            c.level = level;
            c.accent = accent;
            c.inDepths = depths;
            c.royal = royal;
            // Found starts true for depths and royal chests only.
            c.Found = depths || royal;
            c.sharedProjection = projection;

            var wood = Art.Mat("wood", Art.Hex("6a4a30"), null, 0.05f);
            var metal = Art.Mat("metal", Art.Hex(royal ? "f6c453" : "8a7a50"), null, 0.05f);

            // base: wood box with a brass trim rim
            var body = new MeshBuilder().Tex();
            body.Sub(0); body.Box(new Vector3(0, 0.3f, 0), new Vector3(1.1f, 0.6f, 0.7f));
            body.Sub(1); body.Box(new Vector3(-0.42f, 0.3f, 0), new Vector3(0.08f, 0.62f, 0.72f));
            body.Box(new Vector3(0.42f, 0.3f, 0), new Vector3(0.08f, 0.62f, 0.72f));
            body.Box(new Vector3(0, 0.42f, 0.36f), new Vector3(0.16f, 0.2f, 0.04f));   // lock plate
            var baseGo = Art.MeshObject("body", body.Build("chestBody"), new[] {
                wood,metal
            }, root.transform, Vector3.zero, true);
            if (projection) Art.Owns(baseGo);

            // lid pivot at the back top edge
            var lidT = new GameObject("lid").transform;
            lidT.SetParent(root.transform, false);
            lidT.localPosition = new Vector3(0, 0.6f, -0.35f);
            var lidMb = new MeshBuilder().Tex();
            lidMb.Sub(0); lidMb.Box(new Vector3(0, 0.1f, 0.35f), new Vector3(1.12f, 0.2f, 0.72f));
            lidMb.Sub(1);
            lidMb.Box(new Vector3(-0.42f, 0.1f, 0.35f), new Vector3(0.08f, 0.22f, 0.74f));
            lidMb.Box(new Vector3(0.42f, 0.1f, 0.35f), new Vector3(0.08f, 0.22f, 0.74f));
            var lidGo = Art.MeshObject("lidMesh", lidMb.Build("chestLid"),
                new[] { wood, metal }, lidT, Vector3.zero, true);
            if (projection) Art.Owns(lidGo);
            c.lid = lidT;

            // glow light (off once opened after a few seconds)
            var gl = new GameObject("glow");
            gl.transform.SetParent(root.transform, false);
            gl.transform.localPosition = new Vector3(0, 0.9f, 0);
            c.glow = gl.AddComponent<Light>();
            c.glow.type = LightType.Point;
            c.glow.color = Color.Lerp(Art.Hex("ffd27a"), accent, 0.3f);
            c.glow.range = 3.5f;
            c.glow.intensity = 0.4f;

            // Display chests and reward chests get no world circle.
            if (!projection && !reward) World.AddCircle(pos, 0.55f);
            c.ObserveSharedLoot();
            // Only locally spawned chests go through SharedLootInteractions.Apply; display chests
            // get their state from SpawnCanonical instead.
            if (!projection) SharedLootInteractions.Apply(c);
            return c;
        }

        void Update()
        {
            // Runs before the opened check, so observation and resends continue whether or not the
            // player is near.
            ObserveSharedLoot(); RetrySharedOpen();
            var pl = Player.I;
            if (!opened)
            {
                // Pulses between 0.2 and 0.5 with a period of about 2.86 seconds.
                glow.intensity = 0.35f + 0.15f * Mathf.Sin(Time.time * 2.2f);
                if (pl && !Found && (pl.Pos - transform.position).sqrMagnitude < 30f * 30f)
                {
                    Found = true;
                    Hud.Float(transform.position + Vector3.up * 1.6f, "HIDDEN CHEST", Art.Hex("e8b860"), 0.9f);
                    Hud.Tip("wildchest", "Hidden chests",
                        "Every region hides 3 chests in the wilds. They appear on the map once you get close - explore to find them all.", "e8b860");
                }
                // Within 1.9 units a living player opens the chest; dead players cannot.
                if (pl && !pl.dead && (pl.Pos - transform.position).sqrMagnitude < 1.9f * 1.9f)
                {
                    // A warden vault only shows a tip until WorldGen.WardenSlain is set, and skips
                    // the reward timeout below.
                    if (wardenVault && !WorldGen.WardenSlain)
                    {
                        Hud.Tip("depths_warden_vault", "Warden vault", "Defeat the Warden to open this vault.", "e8b860");
                        return;
                    }
                    // Open runs every frame in range until the chest opens, which is what keeps a
                    // shared request being retried.
                    Open();
                    return;
                }
                // Confirmation rewards stay for four minutes without depending on
                // whether the player remains close.
                if (reward && (rewardAge += Time.deltaTime) > 240f)
                    Destroy(gameObject);
                return;
            }
            openT += Time.deltaTime;
            // k reaches 1 after 0.45 seconds and the lid eases out cubically: at k 0.5 the angle
            // is -105 times 0.875, about -92 degrees.
            float k = Mathf.Clamp01(openT / 0.45f);
            lid.localRotation = Quaternion.Euler(-105f * (1 - Mathf.Pow(1 - k, 3)), 0, 0);
            // Glow holds at 1.6 until 0.4 seconds, then fades linearly to 0 at 4.4 seconds.
            glow.intensity = Mathf.Lerp(1.6f, 0f, Mathf.Clamp01((openT - 0.4f) / 4f));
            if (openT > 5f) { glow.intensity = 0; glow.enabled = false; }
            // reward chests are consumed: sink and shrink away instead of
            // lingering forever (one per defeated/completed source)
            if (reward && openT > 9f)
            {
                // Between 9 and 9.8 seconds the scale shrinks from 1 to 0.15 while the chest sinks
                // 0.6 units per second; it is destroyed at 9.8.
                float c = Mathf.Clamp01((openT - 9f) / 0.8f);
                transform.localScale = Vector3.one * (1f - c * 0.85f);
                transform.position += Vector3.down * Time.deltaTime * 0.6f;
                if (c >= 1f) Destroy(gameObject);
            }
        }

        /// <summary>
        /// The local path counts the open, plays effects and drops loot 0.9 units in front, passing
        /// 4 for royal chests and 3 otherwise.
        /// </summary>
        void Open()
        {
            if (TrySharedOpen()) return;
            PresentOpen(true, true);
            Loot.DropFrom(transform.position + transform.forward * 0.9f, level,
                royal ? 4 : 3, 1f, false, false, !inDepths && !royal &&
                World.Map == MapId.LumenVale, 3, 0);
        }

        /// <summary>
        /// Runs at most once per opening because of the opened flag; ApplySharedState can clear it
        /// to allow another.
        /// </summary>
        void PresentOpen(bool count, bool effects)
        {
            if (opened) return;
            opened = true;
            if (count && Player.I) { Player.I.chestsOpened++; ownSharedCounted = true; }
            if (!effects)
            {
                // Setting openT to 5 makes Update show the final pose: lid at -105 degrees, glow
                // off. A reward chest still sinks after 9 seconds.
                openT = 5f;
                if (lid) lid.localRotation = Quaternion.Euler(-105f, 0, 0);
                if (glow) { glow.intensity = 0; glow.enabled = false; }
                return;
            }
            if (inDepths)
                Hud.Tip("chest", "Depths treasure",
                    "Chests hide in the side halls of every Depths. The map in the corner shows how many are left.", "e8b860");
            Sfx.Play("pickup", 0.7f, 0.1f);
            Sfx.Play("gold", 0.5f, 0.1f);
            Vector3 c = transform.position + Vector3.up * 0.7f;
            Fx.Glow(c, Art.Hex("ffd27a"), 22, 0.5f, 2.2f, 0.12f, 1.2f);
            Fx.Ring(transform.position + Vector3.up * 0.05f,
                Color.Lerp(Art.Hex("ffd27a"), accent, 0.4f), 0.5f, 16, 3f, false, 0.1f);
            Hud.Float(c + Vector3.up, royal ? "ROYAL TREASURE" : "TREASURE", Art.Hex("ffd27a"), 1f);
        }
    }

    /// <summary>
    /// Crystal rift with a runic frame whose emission, mote stream and fragment motion rise as the
    /// player approaches on the surface.
    /// </summary>
    public sealed class DungeonPortalPresence24 : MonoBehaviour
    {
        /// <summary>
        /// Cached property id for the emission color set every frame.
        /// </summary>
        static readonly int Emission24 = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Rest positions of the five fragments; Pose adds vertical bobbing to these.
        /// </summary>
        static readonly Vector3[] offsets24 =
        {
            new Vector3(-.70f, .71f, -.03f),
            new Vector3(.77f, 1.04f, .03f),
            new Vector3(-.72f, 1.94f, .02f),
            new Vector3(.62f, 2.36f, -.02f),
            new Vector3(-.12f, 2.79f, .01f)
        };

        Mesh coreMesh, fragmentMesh, frameMesh;
        /// <summary>
        /// ownedMaterials are four copies made in Build and destroyed in OnDestroy;
        /// crystalMaterials are the first three, matching submeshes 0 to 2.
        /// </summary>
        Material[] ownedMaterials, crystalMaterials;
        readonly Transform[] fragments = new Transform[5];
        Transform core; AmbientEmitter motes;
        /// <summary>
        /// Original mote settings, kept so OnDestroy can restore the borrowed emitter.
        /// </summary>
        Color glow; Color originalMoteColor; float originalRate;
        /// <summary>
        /// presence runs from 0 to 1; phase offsets the animation by position so nearby rifts do
        /// not move in step.
        /// </summary>
        float phase; float presence;

        public float Presence24 => presence;

        /// <summary>
        /// The rift is placed 0.22 units behind the given point along z.
        /// </summary>
        public static void Create(Vector3 at, Transform parent, Color regional,
            AmbientEmitter existingMotes)
        {
            var g = new GameObject("depthsSurfaceRift24");
            g.transform.SetParent(parent, false);
            g.transform.position = at + new Vector3(0, 0, -.22f);
            g.AddComponent<DungeonPortalPresence24>().Build(regional, existingMotes);
        }

        void Build(Color regional, AmbientEmitter existingMotes)
        {
            // For example, x 10 and z 20 give a phase of 1.7 plus 2.2, which is 3.9.
            phase = transform.position.x * .17f + transform.position.z * .11f;
            glow = Art.Hex("8534dc");
            ownedMaterials = new[] {
                new Material(Art.Mat("white", Art.Hex("33125b"), null, .05f)) { name = "depthsRiftShade24" },
                new Material(Art.Mat("white", Art.Hex("6927ac"), null, .05f)) { name = "depthsRiftViolet24" },
                new Material(Art.Mat("white", Art.Hex("a85ee0"), null, .05f)) { name = "depthsRiftEdge24" },
                new Material(Art.UnlitMat("white", Art.Hex("10091f"), false, false, false)) { name = "depthsRiftWell24" }
            };
            crystalMaterials = new[] { ownedMaterials[0], ownedMaterials[1], ownedMaterials[2] };
            coreMesh = Crystal24("depthsRiftCore24", .36f, 1.28f, 2.46f, .30f, .24f);
            core = Art.MeshObject("riftCore", coreMesh, crystalMaterials, transform, Vector3.zero, false).transform;

            // The low point is below the waist, so fragments are double-pointed, unlike the core,
            // which sits above its origin.
            fragmentMesh = Crystal24("depthsRiftFragment24", -.18f, 0f, .25f, .12f, .09f);
            for (int i = 0; i < fragments.Length; i++)
            {
                fragments[i] = Art.MeshObject("riftFragment" + i, fragmentMesh,
                    crystalMaterials, transform, offsets24[i], false).transform;
                // The fifth fragment is drawn at 74 percent size.
                fragments[i].localScale = Vector3.one * (i == 4 ? .74f : 1f);
            }

            var mb = new MeshBuilder().Tex();
            // Submesh 3 is the dark unlit backing quad, 2.34 wide and 2.95 tall, set behind the
            // runes at z 0.10.
            mb.Sub(3);
            mb.Quad(new Vector3(-1.17f, .07f, .10f), new Vector3(-1.17f, 3.02f, .10f),
                new Vector3(1.17f, 3.02f, .10f), new Vector3(1.17f, .07f, .10f));
            mb.Sub(2);
            // side takes -1 and then 1, mirroring the contour on both sides.
            for (int side = -1; side <= 1; side += 2)
            {
                Line24(mb, new Vector3(side * .48f, .24f, -.11f), new Vector3(side * .78f, .24f, -.11f));
                Line24(mb, new Vector3(side * .78f, .24f, -.11f), new Vector3(side * 1.06f, .60f, -.11f));
                Line24(mb, new Vector3(side * 1.06f, .60f, -.11f), new Vector3(side * 1.06f, 2.56f, -.11f));
                Line24(mb, new Vector3(side * 1.06f, 2.56f, -.11f), new Vector3(side * .78f, 2.91f, -.11f));
                Line24(mb, new Vector3(side * .78f, 2.91f, -.11f), new Vector3(side * .40f, 2.91f, -.11f));
                for (int mark = 0; mark < 3; mark++)
                {
                    // Rune marks sit at heights 0.94, 1.49 and 2.04.
                    float y = .94f + mark * .55f;
                    Line24(mb, new Vector3(side * 1.06f, y, -.11f),
                        new Vector3(side * .91f, y + .12f, -.11f));
                    Line24(mb, new Vector3(side * .91f, y + .12f, -.11f),
                        new Vector3(side * .91f, y + .23f, -.11f));
                }
            }
            frameMesh = mb.Build("depthsRiftRunes24");
            Art.MeshObject("riftRunicContour", frameMesh, ownedMaterials, transform, Vector3.zero, false);

            motes = existingMotes;
            // Originals are captured only when an emitter was passed; otherwise motes stay null
            // and are never touched.
            if (motes) { originalRate = motes.rate; originalMoteColor = motes.color; }
            // Posing once here shows the correct look before the first Update.
            EmissionPose24(0f); Pose(0f);
        }

        /// <summary>
        /// Builds an eight-triangle double pyramid from four waist points and apexes at low and
        /// high. Upper faces use submeshes 2, 1, 0, 0 and lower faces 1, 0, 0, 0, so one side
        /// catches the edge color.
        /// </summary>
        static Mesh Crystal24(string name, float low, float waist, float high,
            float rx, float rz)
        {
            var mb = new MeshBuilder().Tex();
            var bottom = new Vector3(0f, low, 0f);
            var top = new Vector3(0f, high, 0f);
            var ring = new[] {
                new Vector3(-rx, waist, 0f), new Vector3(0f, waist, -rz),
                new Vector3( rx, waist, 0f), new Vector3(0f, waist,  rz)
            };
            for (int i = 0; i < 4; i++)
            {
                // Wraps from the fourth waist point back to the first.
                int next = (i + 1) % 4;
                mb.Sub(i == 0 ? 2 : i == 1 ? 1 : 0);
                mb.Tri(ring[i], top, ring[next]);
                mb.Sub(i == 0 ? 1 : 0);
                mb.Tri(ring[i], ring[next], bottom);
            }
            return mb.Build(name);
        }

        /// <summary>
        /// Draws a thin box from a to b, rotated about z only, so it relies on a and b sharing z as
        /// every caller does. For a horizontal line, Atan2 gives 90 and the -90 degree rotation
        /// turns the box's long y axis onto x.
        /// </summary>
        static void Line24(MeshBuilder mb, Vector3 a, Vector3 b)
        {
            var delta = b - a;
            mb.Box((a + b) * .5f, new Vector3(.035f, delta.magnitude, .028f),
                Quaternion.Euler(0f, 0f, -Mathf.Atan2(delta.x, delta.y) * Mathf.Rad2Deg));
        }

        /// <summary>
        /// Presence 0 to 1 roughly doubles each material's emission, and vibration adds 2.5
        /// percent.
        /// </summary>
        void EmissionPose24(float t)
        {
            if (ownedMaterials == null) return;
            float vibration = 1f + .025f * Mathf.Sin(t);
            if (ownedMaterials[0])
                ownedMaterials[0].SetColor(Emission24, glow * (.035f + presence * .035f) * vibration);
            if (ownedMaterials[1])
                ownedMaterials[1].SetColor(Emission24, glow * (.10f + presence * .10f) * vibration);
            if (ownedMaterials[2])
                ownedMaterials[2].SetColor(Emission24, glow * (.18f + presence * .20f) * vibration);
        }

        void Update()
        {
            var player = Player.I;
            float target = 0f;
            // The target is nonzero only while the player is outside dungeons. Horizontal distance
            // of 2.8 or less gives 1 and 8.5 or more gives 0, smoothstepped; at 5.65 the linear
            // 0.5 stays 0.5.
            if (player && !WorldGen.InDungeon(player.Pos))
            {
                var offset = player.Pos - transform.position; offset.y = 0f;
                target = 1f - Mathf.InverseLerp(2.8f, 8.5f, offset.magnitude);
                target = target * target * (3f - 2f * target);
            }
            // Exponential approach at rate 3 per second that stays the same across frame rates,
            // with the frame time capped at 0.1 so a long frame cannot jump straight to the
            // target.
            presence = Mathf.Lerp(presence, target,
                1f - Mathf.Exp(-3f * Mathf.Min(Time.deltaTime, .1f)));
            float t = Time.time * .64f + phase;
            EmissionPose24(t);
            if (motes)
            {
                // Full presence raises the mote rate by half and blends the mote color 45 percent
                // toward the rift glow.
                motes.rate = originalRate * (1f + presence * .5f);
                motes.color = Color.Lerp(originalMoteColor, glow, presence * .45f);
            }
            Pose(t);
        }

        void Pose(float t)
        {
            if (core)
            {
                core.localPosition = Vector3.up * (.035f * Mathf.Sin(t));
                core.localRotation = Quaternion.Euler(0f, Mathf.Sin(t * .53f) * 8f, -8f);
            }
            for (int i = 0; i < fragments.Length; i++)
            {
                if (!fragments[i]) continue;
                // Each fragment is offset by 1.37 radians so they bob out of step.
                float local = t + i * 1.37f;
                fragments[i].localPosition = offsets24[i] +
                    Vector3.up * (Mathf.Sin(local) * (.035f + presence * .025f));
                // The tilt sign alternates between even and odd fragments, and each gets a 61
                // degree step in yaw.
                fragments[i].localRotation = Quaternion.Euler(0f,
                    i * 61f + Mathf.Sin(local * .71f) * 12f,
                    (i % 2 == 0 ? -1f : 1f) * (18f + Mathf.Sin(local * .5f) * 5f));
            }
        }

        void OnDestroy()
        {
            // Restores the borrowed emitter, then destroys the materials and meshes this component
            // created.
            if (motes) { motes.rate = originalRate; motes.color = originalMoteColor; }
            if (ownedMaterials != null)
                for (int i = 0; i < ownedMaterials.Length; i++)
                    if (ownedMaterials[i]) Destroy(ownedMaterials[i]);
            if (coreMesh) Destroy(coreMesh);
            if (fragmentMesh) Destroy(fragmentMesh);
            if (frameMesh) Destroy(frameMesh);
        }
    }
}
