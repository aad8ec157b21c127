/*
 * Static builders that pick a rig family for an enemy, paired with QA hooks that override that
 * family's progress. Each Build method may check that the kind falls in the family's enum range,
 * then fetches the rig spec from ElySpec and passes it, with the parent, owner, scale and
 * corruption flag, to that rig type's own Build. It returns null when the range check or the spec
 * lookup fails. Each QA bridge finds the matching rig component under the enemy, including
 * inactive children, and stores a qaSu value: any negative input becomes -1, and anything else is
 * clamped to 0..1. Some bridges then snap drives or pose the rig straight away.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>World Spell → silhouette (F.147). Pure table work.</summary>
    public static class ElyRigs
    {
        public static ElyBladesRig BuildBlades(Transform parent, Enemy owner, EnemyKind kind, float scale, bool corrupted)
        {
            // There is no kind-range check here, so any kind with a rig spec gets a blades rig.
            if (!ElySpec.TryRig(kind, out var rg)) return null;
            return ElyBladesRig.Build(parent, owner, rg, scale, corrupted);
        }

        // Blades QA bridge: ply the fleeing arrangement's settled state without
        // waiting out the open-up — NOT motion; render QA only.
        public static bool QaBladesSu(Enemy e, float su)
        {
            // A null enemy short-circuits to false. The search is by component type only, so the
            // enemy's kind is not consulted.
            var b = e ? e.GetComponentInChildren<ElyBladesRig>(true) : null;
            if (!b) return false;
            // Example: su = 1.7 stores 1, su = 0.25 stores 0.25, and su = -0.3 stores -1. This
            // same mapping is repeated in every bridge below.
            b.qaSu = su >= 0f ? Mathf.Clamp01(su) : -1f;
            return true;
        }

        public static ElyBornRig BuildBorn(Transform parent, Enemy owner, EnemyKind kind, float scale, bool corrupted)
        {
            // The range test relies on enum ordering, so it accepts every kind declared from
            // Seepling through Lanternbearer, inclusive.
            if (kind < EnemyKind.Seepling || kind > EnemyKind.Lanternbearer) return null;
            if (!ElySpec.TryRig(kind, out var rg)) return null;
            return ElyBornRig.Build(parent, owner, rg, scale, corrupted);
        }

        // Born QA bridge (S18.0): default stays the lock; tests/render drives the
        // arriving travel. NOT a motion certification.
        public static bool BornQaSu(Enemy e, float su)
        {
            // The kind range is rechecked here, so an enemy from another family returns false
            // before any component search.
            if (!e || e.kind < EnemyKind.Seepling || e.kind > EnemyKind.Lanternbearer) return false;
            var b = e.GetComponentInChildren<ElyBornRig>(true);
            if (!b) return false;
            b.qaSu = su >= 0f ? Mathf.Clamp01(su) : -1f;
            return true;
        }

        public static ElyBrinkRig BuildBrink(Transform parent, Enemy owner, EnemyKind kind, float scale, bool corrupted)
        {
            if (kind < EnemyKind.Pipechoir || kind > EnemyKind.Pyrehowdah) return null;
            if (!ElySpec.TryRig(kind, out var rg)) return null;
            return ElyBrinkRig.Build(parent, owner, rg, scale, corrupted);
        }

        // Brink QA bridge: drive easings SNAP to the target u instead of walking the
        // drive — NOT motion; tests/render QA only.
        public static bool BrinkQaSu(Enemy e, float su)
        {
            if (!e || e.kind < EnemyKind.Pipechoir || e.kind > EnemyKind.Pyrehowdah) return false;
            var b = e.GetComponentInChildren<ElyBrinkRig>(true);
            if (!b) return false;
            b.qaSu = su >= 0f ? Mathf.Clamp01(su) : -1f;
            // This runs after qaSu is stored and also runs when su is negative, which leaves qaSu
            // at -1.
            b.SnapDrives();
            return true;
        }

        public static ElyDoorRig BuildDoor(Transform parent, Enemy owner, EnemyKind kind, float scale, bool corrupted)
        {
            if (kind < EnemyKind.SleepingCoffer || kind > EnemyKind.VigilStatue) return null;
            if (!ElySpec.TryRig(kind, out var rg)) return null;
            return ElyDoorRig.Build(parent, owner, rg, scale, corrupted);
        }

        // Vault QA bridge (S18.1 iteration): default stays the lock — u is driven
        // directly. NOT a motion certification.
        public static bool DoorQaSu(Enemy e, float su)
        {
            // Only a null enemy is rejected. Any enemy with an ElyDoorRig child qualifies,
            // whatever its kind.
            if (!e) return false;
            var b = e.GetComponentInChildren<ElyDoorRig>(true);
            if (!b) return false;
            b.qaSu = su >= 0f ? Mathf.Clamp01(su) : -1f;
            return true;
        }

        public static ElyLatticeRig BuildLattice(Transform parent, Enemy owner, EnemyKind kind, float scale, bool corrupted)
        {
            if (kind < EnemyKind.Tessera || kind > EnemyKind.Cairnwyrm) return null;
            if (!ElySpec.TryRig(kind, out var rg)) return null;
            return ElyLatticeRig.Build(parent, owner, rg, scale, corrupted);
        }

        public static bool LatticeQaSu(Enemy e, float su)
        {
            // As with the door bridge, this checks only for the component and not for the
            // Tessera..Cairnwyrm range.
            if (!e) return false;
            var b = e.GetComponentInChildren<ElyLatticeRig>(true);
            if (!b) return false;
            b.qaSu = su >= 0f ? Mathf.Clamp01(su) : -1f;
            return true;
        }

        public static ElyLotusRig BuildLotus(Transform parent, Enemy owner, EnemyKind kind, float scale, bool corrupted)
        {
            if (kind < EnemyKind.LotusSaint || kind > EnemyKind.TopiaryStag) return null;
            if (!ElySpec.TryRig(kind, out var rg)) return null;
            return ElyLotusRig.Build(parent, owner, rg, scale, corrupted);
        }

        public static bool LotusQaSu(Enemy e, float su)
        {
            // This uses the same LotusSaint..TopiaryStag range as BuildLotus, so the bridge and
            // the builder accept the same kinds.
            if (!e || e.kind < EnemyKind.LotusSaint || e.kind > EnemyKind.TopiaryStag) return false;
            var b = e.GetComponentInChildren<ElyLotusRig>(true);
            if (!b) return false;
            b.qaSu = su >= 0f ? Mathf.Clamp01(su) : -1f;
            b.SnapDrives();   // seated petals, not mid-drive
            return true;
        }

        // ---------- S18.2 MEADOW ----------
        public static ElyMeadowRig BuildMeadow(Transform parent, Enemy owner, EnemyKind kind, float scale, bool corrupted)
        {
            // Like blades, meadow has no range guard, so the spec lookup alone decides.
            if (!ElySpec.TryRig(kind, out var rg)) return null;
            return ElyMeadowRig.Build(parent, owner, rg, scale, corrupted);
        }

        // ---------- rares ----------
        public static ElyRareRig BuildRare(Transform parent, Enemy owner, RareId id)
        {
            // Rares are keyed by RareId instead of kind, and their Build takes no scale or
            // corruption flag.
            if (!ElySpec.TryRareRig(id, out var rg)) return null;
            return ElyRareRig.Build(parent, owner, rg);
        }

        public static bool RaresQaSu(Enemy e, float su)
        {
            // Three gates apply: the enemy exists, it is flagged rare, and Enemy.IsElyRare accepts
            // its rareId.
            if (!e || !e.rare || !Enemy.IsElyRare(e.rareId)) return false;
            var b = e.GetComponentInChildren<ElyRareRig>(true);
            if (!b) return false;
            b.qaSu = su >= 0f ? Mathf.Clamp01(su) : -1f;
            // Park motion instruments at the SETTLED state — evidence shows the
            // OPEN state, not a transient.
            if (b.qaSu >= 0f) b.QaPose(b.qaSu);
            return true;
        }

        public static ElyRoamerRig BuildRoamers(Transform parent, Enemy owner, EnemyKind kind, float scale, bool corrupted)
        {
            // The check uses equality against two kinds instead of a range, so no other kind can
            // build a roamer rig.
            if (kind != EnemyKind.Gnomon && kind != EnemyKind.Longwalker) return null;
            if (!ElySpec.TryRig(kind, out var rg)) return null;
            return ElyRoamerRig.Build(parent, owner, rg, scale, corrupted);
        }

        public static bool RoamersQaSu(Enemy e, float su)
        {
            if (!e) return false;
            var b = e.GetComponentInChildren<ElyRoamerRig>(true);
            if (!b) return false;
            b.qaSu = su >= 0f ? Mathf.Clamp01(su) : -1f;
            return true;
        }

        // S18.4 SHALLOWS — Meadow bronze chorus lineage.
        public static ElyShallowsRig BuildShallows(Transform parent, Enemy owner, EnemyKind kind, float scale, bool corrupted)
        {
            // The Skimstrider..Lilyhippo range is enforced only here. ShallowsQaSu below checks
            // only for the component.
            if (kind < EnemyKind.Skimstrider || kind > EnemyKind.Lilyhippo) return null;
            if (!ElySpec.TryRig(kind, out var rg)) return null;
            return ElyShallowsRig.Build(parent, owner, rg, scale, corrupted);
        }

        public static bool ShallowsQaSu(Enemy e, float su)
        {
            if (!e) return false;
            var b = e.GetComponentInChildren<ElyShallowsRig>(true);
            if (!b) return false;
            b.qaSu = su >= 0f ? Mathf.Clamp01(su) : -1f;
            return true;
        }
    }
}
