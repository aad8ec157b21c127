namespace Jalsafen
{
    /// <summary>
    /// How an enemy body is owned: None is an ordinary world enemy; the others are souls a
    /// Soulreaper raised (Enemy.SpawnSoul sets it and the team to Player).
    /// </summary>
    public enum SoulMode { None, Thrall, Vessel, Runner }
}
