using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Orrin, a travelling merchant: sells a sealed curio with a random item inside
    /// for gold. Spawns beside a waystone, curious and friendly.
    /// </summary>
    public class Curio : MonoBehaviour
    {
        public static Curio I;
        static readonly string[] greet = { "Sealed curios! What's inside? Only gold will tell.",
            "Feeling lucky, hero? Orrin's boxes never lie... much.",
            "A helm? A ring? Pick a slot, I'll pick your fate.",
            "Legends have come out of these boxes. Truly!" };
        static readonly string[] win = { "Ha! The box likes you.", "Not bad, not bad at all.", "Another satisfied customer!",
            "Fortune favours the bold." };
        NpcAppearance appearance;
        Transform model;
        float lastNear = -100f;
        public string line = "";
        public float lineT;

        // Scales with the level of whoever asks: a first visit costs 37 gold and a late one
        // climbs into the thousands. Read per call, so Orrin's own sign and the button on it
        // can never disagree.
        public static int Cost(int level)
            => Mathf.Max(1, Mathf.RoundToInt((25 + level * 12) * LiveConfig.F("curio.cost", 1f, 0.2f, 5f)));

        public static void SpawnNear(Vector3 waystone, Transform parent)
        {
            // Prefer spots close to the waystone, fan out if blocked
            Vector3[] offs = { new Vector3(6.5f, 0, 1.5f), new Vector3(-6.5f, 0, 1.5f),
                new Vector3(1.5f, 0, 6.5f), new Vector3(5f, 0, -5f), new Vector3(-5f, 0, -5f), new Vector3(-1.5f, 0, -6.5f) };
            foreach (Vector3 o in offs)
            {
                Vector3 p = waystone + o;
                if (!World.Blocked(p, 1.2f) && World.InSafeZone(p)) { Spawn(p, parent); return; }
            }
            // Fallback spiral: radius grows 1.5 every 12 steps, from 5 up to 9.5. If all 48 spots
            // fail, no merchant spawns.
            for (int r = 0; r < 48; r++) // spiral
            {
                float a = r * 0.6f, d = 5f + (r / 12) * 1.5f;
                Vector3 p = waystone + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                if (!World.Blocked(p, 1f) && World.InSafeZone(p)) { Spawn(p, parent); return; }
            }
        }

        static void Spawn(Vector3 p, Transform parent)
        {
            GameObject g = new GameObject("Curio");
            g.transform.SetParent(parent, false);
            g.transform.position = p;
            Curio c = g.AddComponent<Curio>();
            I = c;
            c.model = new GameObject("Model").transform;
            c.model.SetParent(g.transform, false);
            c.appearance = NpcAppearance.BuildCurio(c.model);
            c.appearance.BuildStation(g.transform);
            World.AddCircle(p, 0.6f);
        }

        void Update()
        {
            float t = Time.time;
            Player pl = Player.I;
            if (!pl || !model)
                return;
            Vector3 d = pl.Pos - transform.position; d.y = 0f;
            bool near = d.magnitude < 7f && !pl.dead;
            Quaternion want = near && d.sqrMagnitude > 0.01f ? Quaternion.LookRotation(d)
                : Quaternion.Euler(0f, 180f, 0f);
            if (appearance)
                appearance.TurnModel(model, want, Time.deltaTime);
            else
                model.rotation = Quaternion.RotateTowards(model.rotation, want,
                    240f * Time.deltaTime);
            // A greeting repeats only after the player has been away for more than 30 seconds.
            if (near && t - lastNear > 30f)
            {
                line = greet[Random.Range(0, greet.Length)]; lineT = 5f;
                if (appearance) appearance.Greet();
            }
            if (near) lastNear = t;
            if (lineT > 0f) lineT -= Time.deltaTime;
        }

        public void SetConversation(bool active)
        {
            if (appearance) appearance.SetConversation(active);
        }

        public bool Gamble(Player p, Slot slot)
        {
            int cost = Cost(p.level);
            // Gold is checked before anything changes, so a refusal leaves the player untouched.
            if (p.inv.gold < cost) return false;
            p.inv.gold -= cost;
            // Record the gold that leaves the economy here.
            Telemetry.Record("gold_sink", cost, "curio");
            p.curios++;
            float r = Random.value;
            // Roll: 2% legendary, 38% rare, 60% uncommon.
            Rarity rar = r < 0.02f ? Rarity.Legendary : r < 0.40f ? Rarity.Rare : Rarity.Magic;
            Item it = Loot.Generate(p.level + 1, rar, slot);
            if (rar == Rarity.Legendary)
            {
                // Orrin's heaviest box is a legendary, and a legendary can be a mythic.
                // A box must not buy a mythic: draw again until the slot matches and the
                // item is not mythic, and fall back to a rare if that never happens.
                for (int reroll = 0; reroll < 40 && (it.slot != slot || it.rarity == Rarity.Mythic); reroll++)
                    it = Loot.Generate(p.level + 1, rar, slot);
                // If 40 redraws still end mythic the item drops to rare; a slot mismatch alone is
                // kept.
                if (it.rarity == Rarity.Mythic) it = Loot.Generate(p.level + 1, Rarity.Rare, slot);
            }
            Vector3 off = p.Pos + (transform.position - p.Pos).normalized * 0.9f;
            Fx.Glow(off + Vector3.up * 0.5f, it.Color, 14, 0.4f, 1.8f, 0.12f, 1.2f);
            Sfx.Play("gold", 0.6f, 0.1f);
            LootDrop.SpawnItem(off, it, true, "curio");
            if (appearance) appearance.Celebrate();
            if (rar >= Rarity.Rare) { line = win[Random.Range(0, win.Length)]; lineT = 3f; }
            // Save after the purchase so the spent gold and the drop are stored together.
            Online.SaveChar();
            return true;
        }

        void OnDestroy()
        {
            if (I == this)
                I = null;
        }
    }
}
