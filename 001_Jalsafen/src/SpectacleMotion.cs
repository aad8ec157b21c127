namespace Jalsafen
{
    /// <summary>
    /// Spectacle kinds that are not a landmark of their own (landmarks use 0-17 in
    /// WorldGen.AnimateSpectacles): the motions shared by generated props.
    /// </summary>
    public static class SpectacleMotion
    {
        // The dungeon portal ring: spins flat on its base position with a breathing light.
        public const int PortalRing = 18;
    }
}
