/*
 * Defines stats for the four Filing enemy kinds and routes family checks and visuals to shared
 * helpers. Some fields take the shared constants TallyWalk and RmWideAfter rather than literals.
 * FathomRay is the only kind here that sets an element.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy
    {
        /// <summary>
        /// Returns false with a default def for any kind outside this family.
        /// </summary>
        private static bool FilingDef(EnemyKind k, out EnemyDef d) { switch (k) {
            case EnemyKind.Ironshoal: d=new EnemyDef{name="Ironshoal",arch=Archetype.Hop,hp=1400,dmg=70,speed=6.5f,range=2.5f,xp=280,radius=1,height=TallyWalk,aggro=14};return true;
            case EnemyKind.FathomRay: d=new EnemyDef{name="Fathom Ray",arch=Archetype.Lunge,hp=2100,dmg=128,speed=6,range=3,xp=400,radius=TallyWalk,height=.9f,aggro=15,element=Element.Water};return true;
            case EnemyKind.Orehusk: d=new EnemyDef{name="Orehusk",arch=Archetype.Lunge,hp=1800,dmg=132,speed=6.4f,range=2.8f,xp=320,radius=.9f,height=1.6f,aggro=5};return true;
            case EnemyKind.BristleCrown: d=new EnemyDef{name="Bristle Crown",arch=Archetype.Slam,hp=2600,dmg=110,speed=TallyWalk,range=7,xp=380,radius=1.1f,height=1.6f,aggro=RmWideAfter};return true;
            } d=default; return false; }
        private static bool FilingOwns(EnemyKind k) { return FamilyOf(k) == LodeFamily.Filing; }
        /// <summary>
        /// Visuals come from the same LodeBuildRig used by the Coil family.
        /// </summary>
        private bool FilingVisual(float scale) { return LodeBuildRig(scale); }
    }
}
