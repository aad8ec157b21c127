namespace Jalsafen
{
    /// <summary>
    /// Critter families of the later maps, stored as an int on each critter. Every value at or
    /// above BellJellies is a flier, so the fliers stay last.
    /// </summary>
    public static class CritterStyles
    {
        public const int None = 0;
        public const int Crabs = 1;
        public const int Brushers = 2;
        public const int BellJellies = 3;
        public const int Fireflies = 4;
    }
}
