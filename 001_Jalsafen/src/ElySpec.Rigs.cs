namespace Jalsafen
{
    // The generated rig geometry (43 rigs: pivots, parts, sockets and pose tracks, see Source) is
    // optional art data that is not in the sources. InitRigs lays out one blank placeholder per
    // rig slot instead: each entry knows the kind, rare or Colossus it stands for but has no stem,
    // so it is not Valid, every Try* lookup returns false and each caller takes its own fallback
    // (the plain enemy body).
    public static partial class ElySpec
    {
        static void InitRigs()
        {
            // Kind rigs share TryRig's slot layout: slot i is the kind Puffseed + i.
            rigs = new Rig[RigCount];
            for (int i = 0; i < rigs.Length; i++)
                rigs[i] = new Rig { kind = (EnemyKind)((int)EnemyKind.Puffseed + i) };
            // Rare rigs share TryRareRig's layout: slot i is the rare Thistlemane + i.
            rareRigs = new Rig[RareRigCount];
            for (int i = 0; i < rareRigs.Length; i++)
                rareRigs[i] = new Rig { rare = (RareId)((int)RareId.Thistlemane + i) };
            colossusRig = new Rig { colossus = HasColossus };
        }
    }
}
