namespace Jalsafen
{
public static partial class LodestarSpec
{
    /// <summary>Prop key (e.g. "plaguedoctorstatue_3") to its LodePart, or null if unregistered.</summary>
    public static LodePart? ForProp(string key)
    {
        // A null key returns null before the table is touched, so no lookup ever sees null.
        if (key == null) return null;
        // The table is built lazily on the first call that passes a non-null key.
        if (props == null) InitProps();
        return props.TryGetValue(key, out LodePart part) ? part : (LodePart?)null;
    }
}
} // namespace Jalsafen
