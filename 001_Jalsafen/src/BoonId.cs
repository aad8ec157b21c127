/*
 * Declares fifteen boon identifiers with explicit values 0 to 14, so each number stays fixed
 * whatever the declaration order.
 */
namespace Jalsafen
{
    public enum BoonId
    {
        KindlingStrikes = 0, PhoenixDash = 1, Frostbite = 2, GlacialAegis = 3, Undertow = 4, HealingRain = 5,
        ChainLightning = 6, StaticStep = 7, Venom = 8, BrambleHide = 9,
        Steamstorm = 10, ConductiveWaters = 11, Wildfire = 12, IceStorm = 13, BogRot = 14
    }
}
