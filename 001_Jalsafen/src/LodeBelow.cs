/*
 * Drives two scene pieces for the Lodestar Reaches map. One slides a layer by a fraction of the
 * player's ground offset and toggles its card renderers by quality tier and the lodecards look
 * setting. The other lazily creates fall cards up to a count set by quality, and shows or hides
 * them twice a second.
 */
using UnityEngine;

namespace Jalsafen
{
    // Shifts the Below layer against the player's walk in the Lodestar Reaches.
    public sealed class LodeBelowParallax : MonoBehaviour
    {
        /// <summary>
        /// Share of the player's ground offset applied to the layer. With 0.2, walking 10 units
        /// east puts the layer 2 units east of its start position.
        /// </summary>
        public float factor = 0.2f;
        public bool cards;
        Vector3 anchor;
        Vector3 home;
        bool anchored;
        Renderer[] renderers;
        void Start()
        {
            home = transform.localPosition;
            // Renderers are gathered once, including inactive children, so children added later
            // are not toggled.
            if (cards) renderers = GetComponentsInChildren<Renderer>(true);
        }
        void LateUpdate()
        {
            if (World.Map != MapId.LodestarReaches) return;
            var p = Player.I;
            if (!p) return;
            if (cards && renderers != null)
            {
                bool show = LodeQuality.Tier < 3
                    && EnvLook.On("lodecards");
                for (int i = 0; i < renderers.Length; i++)
                    if (renderers[i] != null) renderers[i].enabled = show;
            }
            // The anchor is taken from the player's position on the first frame a player exists on
            // this map and is never reset, so all later offsets are measured from it.
            if (!anchored) { anchor = p.Pos; anchored = true; }
            var off = p.Pos - anchor;
            off.y = 0;
            transform.localPosition = home + (EnvLook.On("lodeparallax")
                ? off * factor : Vector3.zero);
        }
    }

    public sealed class LodeFallQuality : MonoBehaviour
    {
        /// <summary>
        /// Holds at most twelve cards, so a FallCards count above twelve still shows only twelve.
        /// </summary>
        readonly GameObject[] cards = new GameObject[12];
        float next;
        public int VisibleCount { get; private set; }

        public void Init()
        {
            Refresh();
        }
        void LateUpdate()
        {
            // Refresh runs at most every half second; Init forces one straight away.
            if (Time.time < next) return;
            next = Time.time + 0.5f;
            Refresh();
        }
        void Refresh()
        {
            int count = LodeQuality.FallCards;
            bool enabled = EnvLook.On("lodecards");
            VisibleCount = 0;
            for (int i = 0; i < cards.Length; i++)
            {
                bool visible = enabled && i < count;
                // Cards are built only when first needed and then kept. Lowering the count or
                // turning lodecards off deactivates cards without destroying them.
                if (visible && !cards[i])
                    cards[i] = WorldGen.LodeFallFragment(i, transform);
                if (cards[i])
                {
                    if (cards[i].activeSelf != visible)
                        cards[i].SetActive(visible);
                    if (visible) VisibleCount++;
                }
            }
        }
    }
}
