/*
 * Declares two plain enums, Archetype and AwakenedSkin, whose members take implicit values
 * counting up from zero.
 */
namespace Jalsafen
{
    public enum Archetype { Hop, Lunge, Ranged, Slam, Flee, Support, Burrow, Kamikaze, Totem, MeleeEnrage }
    public enum AwakenedSkin { None, StarRam, StarLion, StarWings, StarSting, StarFins, Carapace, FlameCloak, WhiteForm, GoldenHair, BoneGuardian, HollowMask, DragonMail }
}
