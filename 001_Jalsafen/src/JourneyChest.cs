/*
 * Drops a rarity chest from 9 units above a ground point and opens it into loot. Drop builds the
 * chest (wood and gold body, a lid hinged on its back edge, a point light), faces it toward the
 * player when one exists and records it as Pending. Update then runs three phases in turn: an
 * eased fall with spin and a landing burst, an idle glow and bob that waits for the player or
 * AutoOpen, and the lid swing with a fading light. Open runs once, clears Pending, starts the loot
 * fountain with the stored items and gold, and notifies onboarding.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Rarity chest that drops in at the start of each chapter.
    public class JourneyChest : MonoBehaviour
    {
        /// <summary>
        /// The chest dropped but not yet opened; Open and OnDestroy clear it only while it still
        /// points at this instance, so an older chest never unsets a newer one.
        /// </summary>
        public static JourneyChest Pending;

        public Rarity rarity;
        public int chapter;
        List<Item> items;
        List<int> golds;
        Transform lid, body;
        Light glow;
        Vector3 ground;
        /// <summary>
        /// t advances with scaled time and drives the fall, glow and bob, so they pause with the
        /// game; real uses unscaled time and only feeds the AutoOpen countdown.
        /// </summary>
        float t, real;
        bool landed, opened;

        const float Fall = 0.75f;
        const float AutoOpen = 25f;

        public bool Opened => opened;
        public Vector3 Ground => ground;

        public static JourneyChest Drop(Vector3 at, Rarity rarity, int chapter, List<Item> items, List<int> golds)
        {
            var go = new GameObject("journeyChest");
            if (WorldGen.DynRoot) go.transform.SetParent(WorldGen.DynRoot, false);
            var c = go.AddComponent<JourneyChest>();
            c.ground = at; c.rarity = rarity; c.chapter = chapter; c.items = items; c.golds = golds;

            var col = Loot.RarityColor(rarity);
            var wood = Art.Mat("wood", Art.Hex("5a3a24"), null, 0.05f);
            var gold = Art.Metal("gold", Art.Hex("ffd27a"));
            var glow2 = Art.Mat("white", col, col * 2.2f, 0.05f);
            c.body = new GameObject("body").transform;
            c.body.SetParent(go.transform, false);
            var bm = new MeshBuilder().Tex(32);
            // Submesh 0 takes the wood material and submesh 1 the gold, matching the order of the
            // material array passed to Art.MeshObject; the lid adds submesh 2 for the glowing gem.
            bm.Sub(0); bm.Box(new Vector3(0, 0.32f, 0), new Vector3(1.2f, 0.64f, 0.76f));
            bm.Sub(1);
            foreach (float x in new[] { -0.5f, 0.5f }) bm.Box(new Vector3(x, 0.32f, 0), new Vector3(0.1f, 0.66f, 0.78f));
            bm.Box(new Vector3(0, 0.05f, 0), new Vector3(1.26f, 0.1f, 0.82f));
            bm.Box(new Vector3(0, 0.46f, 0.39f), new Vector3(0.22f, 0.24f, 0.04f));
            Art.MeshObject("chest", bm.Build("journeyChestBody"), new[] { wood, gold }, c.body, Vector3.zero, true);

            var lidT = new GameObject("lid").transform;
            lidT.SetParent(c.body, false);
            // The lid's pivot sits at the back top edge (z -0.38) while its boxes are shifted
            // +0.38, so rotating lid about X swings it open on that hinge.
            lidT.localPosition = new Vector3(0, 0.64f, -0.38f);
            var lm = new MeshBuilder().Tex(32);
            lm.Sub(0); lm.Box(new Vector3(0, 0.12f, 0.38f), new Vector3(1.22f, 0.24f, 0.78f));
            lm.Sub(1);
            foreach (float x in new[] { -0.5f, 0.5f }) lm.Box(new Vector3(x, 0.12f, 0.38f), new Vector3(0.1f, 0.26f, 0.8f));
            lm.Box(new Vector3(0, 0.25f, 0.38f), new Vector3(0.5f, 0.04f, 0.3f));
            lm.Sub(2);
            lm.Box(new Vector3(0, 0.30f, 0.38f), new Vector3(0.16f, 0.12f, 0.16f), Quaternion.Euler(0, 45, 0));
            Art.MeshObject("lidMesh", lm.Build("journeyChestLid"), new[] { wood, gold, glow2 }, lidT, Vector3.zero, true);
            c.lid = lidT;

            var gl = new GameObject("glow");
            gl.transform.SetParent(go.transform, false);
            gl.transform.localPosition = new Vector3(0, 1f, 0);
            c.glow = gl.AddComponent<Light>();
            c.glow.type = LightType.Point;
            c.glow.color = Color.Lerp(Art.Hex("ffd27a"), col, 0.5f);
            c.glow.range = 5f;
            // Starts dark; only the idle and opened phases in Update set the intensity.
            c.glow.intensity = 0f;

            // start high, facing the player
            go.transform.position = at + Vector3.up * 9f;
            // Flattening the offset onto the ground plane keeps the chest upright, and the tiny
            // forward term keeps the look vector non-zero when the player stands on the drop
            // point.
            if (Player.I) go.transform.rotation = Quaternion.LookRotation((Vector3.ProjectOnPlane(Player.I.Pos - at, Vector3.up).normalized) + Vector3.forward * 0.001f);
            Pending = c;
            Sfx.Play("teleport", 0.5f, 0.05f);
            return c;
        }

        void Update()
        {
            t += Time.deltaTime;  // world speed (freezes with the game)
            real += Time.unscaledDeltaTime;
            var col = Loot.RarityColor(rarity);
            if (!landed)
            {
                // Height is 9*(1-k²): at t=0.375 (k=0.5) the chest is 6.75 above ground and spun
                // 120°, reaching the ground with no spin at t=0.75.
                float k = Mathf.Clamp01(t / Fall);
                transform.position = ground + Vector3.up * 9f * (1f - k * k);
                body.localRotation = Quaternion.Euler(0, (1f - k) * 240f, 0);
                if (Time.frameCount % 2 == 0) Fx.Glow(transform.position + Vector3.up * 0.6f, col, 3, 0.15f, 1.2f, 0.12f, 0.6f);
                if (k >= 1f)
                {
                    landed = true;
                    World.AddCircle(ground, 0.6f);
                    PixelCamera.Shake(0.25f);
                    Sfx.Play("heavy", 0.6f, 0.05f);
                    Fx.Ring(ground + Vector3.up * 0.05f, col, 0.6f, 24, 6f, false, 0.12f);
                    Fx.Glow(ground + Vector3.up * 0.4f, Art.Hex("ffd27a"), 18, 0.6f, 2f, 0.12f, 1.2f);
                    Hud.Float(ground + Vector3.up * 2f, "CHAPTER CHEST", col, 1.1f);
                }
            }
            else if (!opened)
            {
                // idle glow + bob; open on touch (or if the player ignores it for AutoOpen seconds)
                glow.intensity = 0.9f + 0.4f * Mathf.Sin(t * 3f);
                if (Time.frameCount % 3 == 0) Fx.Glow(ground + new Vector3(Random.Range(-0.25f, 0.25f), 0.8f, Random.Range(-0.25f, 0.25f)), col, 1, 0.08f, 5f, 0.1f, 0.9f);
                body.localPosition = Vector3.up * Mathf.Max(0f, Mathf.Sin(t * 5f)) * 0.04f;
                var p = Player.I;
                // Opens when a living player is within 2.6 units (compared squared) or once 25
                // unscaled seconds have passed since the drop, fall included.
                if ((p && !p.dead && ((p.Pos - ground).sqrMagnitude < 2.6f * 2.6f)) || real > AutoOpen) Open();
            }
            else
            {
                openT += Time.deltaTime;
                float k = Mathf.Clamp01(openT / 0.35f);
                // Cubic ease-out toward -115°: at openT 0.175 (k=0.5) the lid is at about -100.6°,
                // fully open at 0.35.
                lid.localRotation = Quaternion.Euler(-115f * (1f - Mathf.Pow(1f - k, 3f)), 0, 0);
                // The glow holds 2.4 until openT 0.3, then fades linearly to 0 by 5.3.
                glow.intensity = Mathf.Lerp(2.4f, 0f, Mathf.Clamp01((openT - 0.3f) / 5f));
            }
        }
        /// <summary>
        /// Negative until Open sets it to 0; only read in the opened branch.
        /// </summary>
        float openT = -1f;

        void Open()
        {
            opened = true;
            openT = 0;
            if (Pending == this) Pending = null;
            var col = Loot.RarityColor(rarity);
            Sfx.Play((int)rarity >= 3 ? "legendary" : "rare", 0.7f, 0.02f);
            PixelCamera.Shake(0.2f);
            Fx.Glow(ground + Vector3.up * 0.8f, col, 30, 0.7f, 3f, 0.12f, 1.2f);
            // Loot spills 1.2 units in front of the chest, along the facing chosen in Drop.
            LootFountain.Start(ground + transform.forward * 1.2f, golds, items, 0, "loot");
            Onboarding.ChestOpened(this);
        }

        void OnDestroy()
        {
            if (Pending == this) Pending = null;
        }
    }
}
