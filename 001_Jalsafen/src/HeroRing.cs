using UnityEngine;

namespace Jalsafen
{
    // A flat soft-glow "you are here" marker under the hero - bright so your own character is easy to pick
    // out in a crowd. Purely cosmetic; one ring at a time, moved to a new hero when the player changes.
    public class HeroRing : MonoBehaviour
    {
        Transform ring;
        Material mat;
        Player p;
        Color col;
        VipCircle vip;
        static HeroRing I;

        public static void Ensure(Player p)
        {
            // Does nothing if the ring already follows this hero. Otherwise the old ring is
            // destroyed so that only one ring exists.
            if (!p || (I && I.p == p)) return;
            if (I) Object.Destroy(I.gameObject);
            var o = new GameObject("HeroRing");
            o.transform.SetParent(p.transform, false);
            I = o.AddComponent<HeroRing>();
            I.p = p;
        }

        void Start()
        {
            col = (p.kit != null) ? p.kit.TrailColor : Color.white;
            mat = Art.NewFadeMat("white", new Color(col.r, col.g, col.b, 0.3f), true);
            // The ring mesh is raised 0.04 units, which keeps it just above the ground it sits on.
            var o = Art.MeshObject("ring", AuraFx.RingMesh(28, 0.62f, 0.05f), mat, transform, Vector3.up * 0.04f, false);
            ring = o.transform;
        }

        void LateUpdate()
        {
            if (!p || !ring) return;
            // VIPs wear the gold ring; everyone else keeps the class-coloured one.
            bool vipMe = Entitlements.Vip;
            // VIP swaps the class ring for the gold VipCircle. This check runs every frame, so the
            // swap follows any change in entitlement.
            if (vipMe && !vip) vip = VipCircle.Attach(p.transform, true);
            else if (!vipMe && vip) { Object.Destroy(vip.gameObject); vip = null; }
            bool want = !vipMe && !p.dead;
            if (ring.gameObject.activeSelf != want) ring.gameObject.SetActive(want);
            if (p.kit != null && p.kit.TrailColor != col) col = p.kit.TrailColor;
            // Alpha pulses between 0.14 and 0.30, and drops to 0 while the hero is dead.
            float a = p.dead ? 0f : 0.22f + 0.08f * Mathf.Sin(Time.time * 2.2f);
            mat.SetColor("_BaseColor", new Color(col.r, col.g, col.b, a));
            // The ring is a child of the hero, so world rotation is reset and Y is pinned to 0 to
            // stop it tilting or floating with the hero.
            transform.rotation = Quaternion.identity;
            transform.position = new Vector3(p.transform.position.x, 0f, p.transform.position.z);
        }

        void OnDestroy()
        {
            // The material was created at runtime, so it is destroyed here to avoid leaking it.
            // The VIP circle is under the hero and would otherwise outlive this ring.
            if (mat) Object.Destroy(mat);
            if (vip) Object.Destroy(vip.gameObject);
        }
    }
}
