/*
 * Per-kind behaviour for the Filing, Monolith and Moorings enemy families, each split into the
 * same hooks: Def and Owns pick stats and family membership, Visual builds the rig, Chase sets
 * movement through the ref desired and spdMul and may start an attack, Damage edits an incoming
 * Hit in place, Flair runs per-frame state changes, Die and DieEarly handle death, and Eco runs
 * opportunistic side actions. Timers such as lodeCd, lodeUntil, lodeExpose and lodeAnchor, plus
 * the lodeHost link, carry state between these hooks. Stance packs a kind's flags into a small int
 * and ApplyStance unpacks it, with LodeWireLease turning a flag back into a short timed window.
 * Attack coroutines set busy and end through LodeFinish.
 */
using UnityEngine;

namespace Jalsafen {
public partial class Enemy : Unit
{
    void FilingChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
    {
        // A dormant enemy, or an Ironshoal still waiting to attach or riding a host whose lease is
        // still running, neither moves nor attacks this call.
        if (lodeDormant || (kind==EnemyKind.Ironshoal && (LodePendingAttachment
            || (lodeHost && Time.time<lodeUntil))))
        { desired=Vector3.zero;spdMul=0f;return; }
        desired=Approach(to, dist, attackRange, dt, ref spdMul);
        // A submerged FathomRay moves 25% faster and never attacks. If HeroField.Dir yields no
        // direction, it keeps the Approach result.
        if (kind==EnemyKind.FathomRay && lodeSubmerged)
        {
            spdMul*=1.25f;
            Vector3 wl; float wd;
            if (HeroField.Dir(Pos, NavSize.M, out wl, out wd)) desired=wl;
            return;
        }
        // Every attack below is gated on atkCd, so movement still updates while the attack
        // cooldown runs.
        if (atkCd>0f) return;
        switch (kind)
        {
        case EnemyKind.Ironshoal:
            if (dist<9f) LodeLane(p,8f,1.6f,0.55f,0.8f,2f,true,0f,2f);
            break;
        case EnemyKind.FathomRay:
            // Under 4 units it uses the cone with no extra cooldown. From 4 up to 11 it uses the
            // lane and locks lodeCd for 6 s, which also delays the next submerge check in
            // FilingFlair.
            if (dist<4f) LodeCone(p,4f,120f,0.55f,0.9f,4f,0f);
            else if (dist<11f)
            {
                LodeLane(p,9f,2.4f,0.7f,1.2f,7f,true,0f,0f);
                lodeCd=6f;
            }
            break;
        case EnemyKind.Orehusk:
            if (dist<3f) LodeCircle(p.Pos,2.6f,0.55f,1.4f,3f,0f,0f);
            else if (dist<12f)
            {
                LodeLane(p,10f,1.8f,0.8f,1.2f,6f,true,0f,0f);
                // A lane from range leaves the Orehusk exposed for 2.2 s past the attack start.
                lodeExpose=Time.time+2.2f;
            }
            break;
        case EnemyKind.BristleCrown:
            // The bloom is checked first and returns, so one call never starts both the bloom and
            // the spore burst.
            if (lodeCd<=0f && LodeToken(true,0.6f))
            {
                lodeCd=7f;
                StartCoroutine(LodeBloom());
                return;
            }
            if (dist<10f && LodeToken(false,0.5f))
            {
                BeginAttack(to);
                tg=Telegraph.Circle(Pos,0.6f,0.5f,TgColor,()=>{
                    if (!LodeLive) return;
                    // Eight spokes 45 degrees apart cover the full 360 degrees. The spokes leave
                    // from Pos when the telegraph fires, not from where the cast began.
                    for (int i=0;i<8;i++)
                    {
                        Vector3 d=Quaternion.Euler(0,i*45,0)*Vector3.forward;
                        var vis=HumanoidRig.Part(null,Vector3.zero,new Vector3(0.1f,0.1f,0.5f),LodeKit.Glow(TgColor,1.2f),false);
                        Hit hit=LodeAttackHit(0.7f,2f);
                        var spore=Projectile.Spawn(vis,Pos,d,14f,RmWideAfter,Team.Enemy,this,hit);
                        // spore and hit are declared inside the loop body, so each closure
                        // captures its own projectile. The hit is applied with that projectile's
                        // velocity at impact.
                        spore.onHit=(u,_)=>LodeApplyHit(u,hit,spore.vel);
                    }
                    LodeFinish(1.6f);
                });
            }
            break;
        }
    }
    /// <summary>
    /// Fires a line of growing circles toward the heaviest unit. The shot count is 3 plus up to 3
    /// stacks, so 2 stacks give 5 shots. Shot i sits 2+2i ahead with radius 2.5+2i, so shot 2 lands
    /// 6 units out with radius 6.5.
    /// </summary>
    System.Collections.IEnumerator LodeBloom()
    {
        busy=true;
        Unit first=LodeHeaviest(10f);
        // With no unit within 10, the line follows the current facing.
        Vector3 dir=first ? Flat(first.Pos-Pos) : transform.forward;
        BeginAttack(dir);
        int shots=3+Mathf.Min(3,lodeStacks);
        for (int i=0;i<shots&&LodeLive&&!Stunned;i++)
        {
            Vector3 c=Pos+dir*(2+i*2);float rr=2.5f+i*2f;
            bool done=false;
            // done is flipped only inside the telegraph callback, so the loop below can tell
            // whether the circle actually resolved.
            tg=Telegraph.Circle(c,rr,0.6f,TgColor,()=>{done=true;if(LodeLive)LodeArea(c,rr,1,4,1);},this,
                LodeAttackHit(1f,4f));
            while (!done && tg && LodeLive && !Stunned) yield return null;
            // If the wait ended because the telegraph vanished or the enemy died or was stunned,
            // the remaining shots are dropped. LodeFinish still runs.
            if (!done) break;
        }
        LodeFinish(2.5f);
    }
    void FilingDamage(ref Hit h)
    {
        if (kind==EnemyKind.FathomRay && lodeSubmerged) h.amount*=0.5f;
        // Any hit wakes a dormant Orehusk. An Arcane hit also guarantees at least a 1 s stun
        // without shortening a longer one.
        if (kind==EnemyKind.Orehusk && lodeDormant)
        {
            lodeDormant=false;
            if (h.element==Element.Arcane) h.stun=Mathf.Max(h.stun,1f);
        }
        // Fire damage strips all BristleCrown stacks, which shrinks the next bloom to 3 shots.
        if (kind==EnemyKind.BristleCrown && h.element==Element.Fire) lodeStacks=0;
    }
    void FilingFlair(float dt)
    {
        if (!LodeLive) return;
        var p=Player.I;
        // A dormant Orehusk wakes when a non-ghost player is within 5 units (25 squared) with an
        // open line. It takes a 0.5 s stun and then aggroes.
        if (kind==EnemyKind.Orehusk && lodeDormant && p && !p.ghost
            && (p.Pos-Pos).sqrMagnitude<=25f
            && Nav.LineOpen(Pos,p.Pos,Nav.SizeOf(radius),false,false))
        {
            lodeDormant=false;stunT=Mathf.Max(stunT,0.5f);Aggro();
        }
        if (kind==EnemyKind.FathomRay)
        {
            // A flipped buoy within 3 units forces the ray up and exposes it for 2 s. This takes
            // precedence over the timed cycle below.
            if (LodeWorks.BuoyFlippedNear(Pos,3f))
            {
                lodeSubmerged=false;lodeCd=2f;lodeExpose=Time.time+2f; // tipped bare and unable to sound
            }
            else if (lodeCd<=0f)
            {
                // Once lodeCd runs out, a surfaced ray dives with a 3 s cooldown and a 6 s
                // deadline. A submerged ray re-checks every 0.2 s.
                if (!lodeSubmerged)
                {
                    lodeSubmerged=true;lodeCd=3f;lodeUntil=Time.time+6f;
                }
                else
                {
                    float g=HeroField.PathMPeek(Pos,NavSize.M);
                    // If no deadline is set, it gets one 3 s out, so a ray cannot stay submerged
                    // forever.
                    if (lodeUntil<=0f) lodeUntil=Time.time+3f;
                    // It surfaces when the HeroField peek is at most 2.4, or at most 6 with a
                    // clear line to the player, or when the deadline passes. It then waits 5 s
                    // before diving again.
                    if (g<=2.4f || (g<=6f
                        && p && Nav.LineOpen(Pos,p.Pos,NavSize.M,false,false)) || Time.time>=lodeUntil)
                    {
                        lodeSubmerged=false;lodeCd=5f;
                    }
                    else lodeCd=0.2f;
                }
            }
            if (lodeSubmerged)
            {
                // While submerged it drags nearby lighter units toward itself: only units strictly
                // inside 4 units (16 squared) whose weight is below its own. These must be the
                // player or a partner enemy, and a Lodestar player is exempt.
                for (int i=Unit.All.Count-1;i>=0;i--)
                {
                    var u=Unit.All[i];if (!u||u.dead||u.isProp||u==this||Ghosts.Is(u)) continue;
                    if ((u.Pos-Pos).sqrMagnitude>=4f*4f||LodeRule.Weight(u)>=LodeRule.Weight(this)) continue;
                    var u2=u as Enemy;
                    if (u!=p && !LodePartner(u2)) continue;
                    if (u==p && p.Lodestar) continue;
                    // The step is scaled by dt capped at 0.05, so one long frame cannot yank a
                    // unit far. World.Move resolves collisions for the dragged unit.
                    var v=u.transform;bool bl;v.position=World.Move(u.Pos,Flat(Pos-u.Pos)*Mathf.Min(dt,0.05f),u.radius,out bl);
                }
            }
        }
        if (kind==EnemyKind.Ironshoal && lodeHost && !lodeHost.dead && Time.time<lodeUntil)
        {
            // Position is copied from the host every frame instead of moved, so the shroud never
            // lags behind.
            transform.position=lodeHost.Pos; // shroud: rides the host
            // Host knockback of 8 or more tears the shroud off and clears both sides of the link
            // at once.
            if (lodeHost.knockVel.magnitude>=8f)
            { lodeHost.lodeShroud=null;lodeHost=null;lodeUntil=0f; }
        }
        else if (kind==EnemyKind.Ironshoal && !puppet && lodeHost && (lodeHost.dead || Time.time>=lodeUntil))
        { if (lodeHost.lodeShroud==this) lodeHost.lodeShroud=null;lodeHost=null;lodeUntil=0f; }
        if (kind==EnemyKind.BristleCrown)
        {
            // Each 20 s without being hurt adds one stack, capped at 3, with lodeCd3 spacing the
            // gains.
            if (Time.time-lastHurtTime>20f && lodeCd3<=0f){lodeStacks=Mathf.Min(3,lodeStacks+1);lodeCd3=20f;}
            // Touching the player, with distance squared below the squared sum of radii, deals a
            // small hit at most once per second through lodeCd2.
            if (p&&!p.ghost && (p.Pos-Pos).sqrMagnitude<(radius+p.radius)*(radius+p.radius) && lodeCd2<=0f)
            { lodeCd2=1f;LodeHit(p,0.3f,p.Pos-Pos,0,0,2); }
        }
    }
    bool FilingDieEarly()
    {
        return LodeGone();
    }
    void FilingDie(bool credit)
    {
        // Clears the host's back-reference so the host is free to take a new shroud.
        if (lodeHost) lodeHost.lodeShroud=null;
    }
    /// <summary>
    /// Packs the kind's state into small bits: one flag in bit 0 for most kinds, and BristleCrown
    /// stacks clamped to 0..3 in two bits. FilingApplyStance reads them back with &amp;1 and
    /// &amp;3.
    /// </summary>
    int FilingStance()
    {
        if (kind==EnemyKind.Ironshoal) return (!lodeHost&&!(puppet&&lodeWireWrapped))?0:1;
        if (kind==EnemyKind.FathomRay) return lodeSubmerged?1:0;
        if (kind==EnemyKind.Orehusk) return lodeDormant?1:0;
        if (kind==EnemyKind.BristleCrown) return Mathf.Clamp(lodeStacks,0,3);
        return 0;
    }
    void FilingApplyStance(int bits)
    {
        if (kind==EnemyKind.Ironshoal)
        {
            lodeWireWrapped=(bits&1)!=0;
            // When wrapped, a host is looked up only without runtime link data and when no live
            // host is already held. A lookup that finds no unique enemy within 0.9 leaves lodeHost
            // null.
            if (!lodeWireWrapped) lodeHost=null;
            else if (!lodeHasWireRuntime && (!lodeHost || lodeHost.dead)) lodeHost=LodeWireHost(0.9f);
            // The wrapped flag becomes a short rolling lease on lodeUntil rather than a copied
            // deadline.
            LodeWireLease(ref lodeUntil,lodeWireWrapped);
        }
        if (kind==EnemyKind.FathomRay) lodeSubmerged=(bits&1)!=0;
        if (kind==EnemyKind.Orehusk) lodeDormant=(bits&1)!=0;
        if (kind==EnemyKind.BristleCrown) lodeStacks=bits&3;
    }
    void FilingEco(float dt)
    {
        // Nothing here runs while an attachment is pending.
        if (LodePendingAttachment) return;
        if (kind==EnemyKind.FathomRay)
        {
            Enemy ore=LodeHeavy(5f,EnemyKind.Ironshoal,false);
            if (ore) LodeEat(ore,0.25f,0,0.25f);
        }
        if (kind==EnemyKind.Ironshoal && !lodeHost)
        {
            Enemy fl=LodeHeavy(10f,(EnemyKind)(-1),false);
            // A hostless Ironshoal shrouds a heavy enemy within 10 that is under 60% health and
            // not already shrouded. The shroud lasts 6 s and carries a shield of 30% of the
            // Ironshoal's current hp.
            if (fl && fl.HpFrac<0.6f && !fl.lodeShroud){lodeHost=fl;fl.lodeShroud=this;lodeUntil=Time.time+6f;lodeShield=hp*0.3f;}
        }
    }
}
public partial class Enemy
{
    static bool MonolithDef(EnemyKind k,out EnemyDef d)
    {
        switch(k)
        {
        case EnemyKind.WanderingMonolith:
            d=new EnemyDef{name="Wandering Monolith",arch=Archetype.Slam,hp=9000f,dmg=170f,speed=2.6f,range=4.5f,xp=900f,radius=1.9f,height=6.5f,aggro=8f};
            return true;
        case EnemyKind.LodeMonolith:
            // Speed, range, aggro and damage are all zero, and MonolithChase returns immediately
            // for this kind, so it never moves or attacks by itself.
            d=new EnemyDef{name="Lode Monolith",arch=Archetype.Slam,hp=38000f,dmg=0f,speed=0f,range=0f,xp=0f,radius=2.6f,height=14f,aggro=0f};
            return true;
        default:d=default;return false;
        }
    }
    static bool MonolithOwns(EnemyKind k){return FamilyOf(k)==LodeFamily.Monolith;}
    /// <summary>
    /// LodeInit runs before the rig is built. The return reports whether a rig was produced.
    /// </summary>
    bool MonolithVisual(float scale){LodeInit();crig=kind==EnemyKind.LodeMonolith?LodeMonolithRig.Build(visual,scale,true):WanderingMonolithRig.Build(visual,scale,corrupted);return crig;}
    void MonolithChase(Player p,Vector3 to,float dist,float dt,ref Vector3 desired,ref float spdMul)
    {
        // Movement is always zero, so a monolith changes position only through LodeMonolithFall.
        desired=Vector3.zero;spdMul=0f;
        if(kind == EnemyKind.LodeMonolith) return;
        if(Time.time<lodeExpose||atkCd>0f)return;
        Unit tg=LodeHeaviest(25f);if(!tg)return;
        // 1600 is 40 squared: no fall target may be in a safe zone or within 40 units of the
        // arena. Example: a spot 30 units from the arena centre is refused.
        Vector3 safe=LodeSafe(tg.Pos);if(World.InSafeZone(safe)||(safe-MapLayout.LodeArena).sqrMagnitude<1600f)return;
        if(lodeCd<=0f&&LodeToken(true,1.2f))
        {
            lodeCd=7f;StartCoroutine(LodeMonolithFall(safe));return;
        }
        if(dist<9f)
        {
            LodeLane(tg,7f,2.5f,1f,1.8f,8f,true,1f,0f);
            // Only a lane that actually entered Windup exposes the monolith, for 4 s, during which
            // MonolithDamage multiplies damage by 1.6.
            if(st==S.Windup)lodeExpose=Time.time+4f;
        }
    }
    /// <summary>
    /// Rises for 1.2 s, drifts toward the destination, then slams a 4.5-radius circle. lodeMode 1
    /// marks the airborne phase for the rig and for stance bits.
    /// </summary>
    System.Collections.IEnumerator LodeMonolithFall(Vector3 destination)
    {
        busy=true;lodeMode=1;BeginAttack(destination-Pos);
        float rise=0f;while(rise<1.2f&&LodeLive&&!Stunned){rise+=Time.deltaTime;yield return null;}
        float drift=0f;
        // The drift stops within 0.3 units (0.09 squared) or after 5 s of drift. At 6 units/s with
        // steps capped at 0.05 s, one 16 ms frame moves about 0.1 units.
        while(LodeLive&&!Stunned&&(destination-Pos).sqrMagnitude>0.09f&&drift<5f)
        {
            float a=Mathf.Min(Time.deltaTime,0.05f);
            Vector3 want=Vector3.ClampMagnitude(destination-Pos,6f*a);bool blocked;
            Vector3 stepped=World.Move(Pos,want,radius,out blocked);
            // The drift halts before a step would enter a safe zone or the arena radius, and also
            // after any blocked step.
            if(World.InSafeZone(stepped)||(stepped-MapLayout.LodeArena).sqrMagnitude<1600f)break;
            transform.position=stepped;drift+=a;if(blocked)break;yield return null;
        }
        // If the drift ended in death or a stun, lodeMode is reset and the slam is skipped.
        if(!LodeLive||Stunned){lodeMode=0;LodeFinish(2);yield break;}
        Vector3 impact=LodeSafe(Pos);
        bool done=false;
        LodePlumb.Show(impact,1.2f);
        // The impact point is re-snapped with LodeSafe from wherever the drift stopped. On
        // resolve, the monolith lands exactly there.
        tg=Telegraph.Circle(impact,4.5f,1.2f,TgColor,()=>{done=true;if(!LodeLive||Stunned)return;transform.position=impact;lodeMode=0;LodeArea(impact,4.5f,2,10,2);},this,LodeAttackHit(2f,10f));
        while(!done&&tg&&LodeLive&&!Stunned)yield return null;
        lodeMode=0;LodeFinish(2);
        // After a fall, the monolith drops to Idle if the player is missing, dead, a ghost or
        // beyond its aggro radius.
        if(!Player.I || Player.I.dead || Player.I.ghost
            || (Player.I.Pos-Pos).sqrMagnitude>def.aggro*def.aggro) st=S.Idle;
    }
    void MonolithDamage(ref Hit h)
    {
        if(kind==EnemyKind.WanderingMonolith && Time.time<lodeExpose) h.amount*=1.6f;
    }
    void MonolithFlair(float dt)
    {
        // Rig parameters are refreshed before the LodeLive check, so the visuals keep updating
        // even when the live-only logic below is skipped.
        var wr=crig as WanderingMonolithRig;
        if(wr)
        {
            wr.liftTarget = lodeMode==1 ? 4 : 0;
            wr.dropping = lodeMode==0;
            wr.topple = Time.time<lodeExpose ? 1 : 0;
            wr.prepShake = st==S.Windup ? 1 : 0;
        }
        var lm=crig as LodeMonolithRig;
        // hatch rises linearly over 90 s of LodeHatchRemaining. With 45 s left it is 0.5.
        if(lm){lm.hatch=1-LodeHatchRemaining/90f;lm.captured=lodeBank;}
        if(!LodeLive||kind!=EnemyKind.LodeMonolith)return;
        // When hatching completes, the objective is reported as failed before the monolith is
        // absorbed.
        if(Time.time>=lodeHatchAt)
        {
            WorldEvents.LodeObjectiveEnded(this,false);
            LodeAbsorb();
        }
    }
    bool MonolithDieEarly(){return LodeGone();}
    void MonolithDie(bool credit)
    {
        // Success is reported only when motes are not suppressed and LodeOwner is set.
        if(kind==EnemyKind.LodeMonolith && !LodeSuppressMotes && LodeOwner)
            WorldEvents.LodeObjectiveEnded(this,true);
    }
    int MonolithStance()
    {
        // Bit 0 is the airborne mode and bit 1 is exposure. Falling while exposed gives 3.
        return (lodeMode==1?1:0)|(Time.time<lodeExpose?2:0);
    }

    void MonolithApplyStance(int bits)
    {
        lodeMode=bits&1;
        LodeWireLease(ref lodeExpose,(bits&2)!=0);
    }
    void MonolithEco(float dt)
    {
        if(kind!=EnemyKind.WanderingMonolith||busy||lodeCd>0f)return;
        // The wander site lies 9 units from home, on an angle that turns 3 degrees per second plus
        // a per-netId offset of (netId&31)*11, which is 0 to 341 degrees.
        Vector3 site=LodeSafe(home+Quaternion.Euler(0,Time.time*3+(netId&31)*11,0)*Vector3.forward*9f);
        // Sites closer than 3 units (9 squared) are skipped, as are protected spots, so no short
        // hop is wasted.
        if(World.InSafeZone(site)||(site-MapLayout.LodeArena).sqrMagnitude<1600f||(site-Pos).sqrMagnitude<9f||!LodeToken(true,1.2f))return;
        lodeCd=9f;StartCoroutine(LodeMonolithFall(site));
    }
}
public partial class Enemy
{
    static bool MooringsDef(EnemyKind k,out EnemyDef d)
    {
        switch(k)
        {
        case EnemyKind.Scrapling:d=new EnemyDef{name="Scrapling",arch=Archetype.Hop,hp=240,dmg=52,speed=7.2f,range=1.6f,xp=90,radius=0.45f,height=0.9f,aggro=12};return true;
        case EnemyKind.Lodehound:d=new EnemyDef{name="Lodehound",arch=Archetype.Lunge,hp=950,dmg=96,speed=8f,range=2.4f,xp=260,radius=0.65f,height=1.3f,aggro=16};return true;
        case EnemyKind.Hookwright:d=new EnemyDef{name="Hookwright",arch=Archetype.Ranged,hp=1250,dmg=88,speed=4.2f,range=12f,xp=300,radius=0.8f,height=2.1f,aggro=14};return true;
        case EnemyKind.Anchorite:d=new EnemyDef{name="Anchorite",arch=Archetype.Slam,hp=3500,dmg=150,speed=3.0f,range=3.2f,xp=560,radius=1.3f,height=3.4f,aggro=13};return true;
        default:d=default;return false;
        }
    }
    static bool MooringsOwns(EnemyKind k){return FamilyOf(k)==LodeFamily.Moorings;}
    bool MooringsVisual(float scale){return LodeBuildRig(scale);}
    void MooringsChase(Player p,Vector3 to,float dist,float dt,ref Vector3 desired,ref float spdMul)
    {
        // A courier Scrapling heads straight for its goal at 1.3x speed and skips all attacks.
        if(kind==EnemyKind.Scrapling&&LodeCourier){desired=LodeCourierGoal-Pos;spdMul=1.3f;return;}
        // A carrying Scrapling delivers one burden to a heavy enemy once within about 1.58 units
        // (2.5 squared). With no heavy enemy in 20 units, it falls through to normal chasing.
        if(kind==EnemyKind.Scrapling&&lodeCarry){Enemy ore=LodeHeavy(20f,(EnemyKind)(-1),false);if(ore){desired=ore.Pos-Pos;spdMul=1.3f;if(desired.sqrMagnitude<2.5f){LodeRule.AddBurden(ore,1);lodeCarry=false;}return;}}
        // Beyond 9 units, a Lodehound aims for a point 5 units out from a heavy enemy, rotated 12
        // degrees either way by netId parity so paired hounds split. This flank holds only while
        // lodeCd runs; otherwise Approach below overwrites desired.
        if(kind==EnemyKind.Lodehound&&dist>9f){Enemy ore=LodeHeavy(20f,(EnemyKind)(-1),false);if(ore){Vector3 fromOre=Pos-ore.Pos;fromOre.y=0;Vector3 flank=ore.Pos+Quaternion.Euler(0,((netId&1)==0?12f:-12f),0)*fromOre.normalized*5f;desired=LodeSafe(flank)-Pos;if(lodeCd>0)return;}}
        // An anchored Anchorite stays planted and does not attack through Chase.
        if(kind==EnemyKind.Anchorite&&Time.time<lodeAnchor){desired=Vector3.zero;spdMul=0;return;}
        desired = kind==EnemyKind.Hookwright ? Kite(to, dist, 10f, 12f, dt, ref spdMul)
            : Approach(to, dist, attackRange, dt, ref spdMul);
        if(p.Lodestar&&kind==EnemyKind.Lodehound) spdMul*=1.2f;
        if(atkCd>0f)return;
        switch(kind)
        {
        case EnemyKind.Scrapling:
            if(dist<2.2f)LodeCircle(p.Pos,1.4f,0.5f,0.9f,2f,0f,0f);
            break;
        case EnemyKind.Lodehound:
            // Within 2.8 units it bites. The lane needs the player within 7 plus the player's
            // radius, a ready cooldown and an open line.
            if(dist<2.8f)LodeCone(p,2.6f,70f,0.45f,1f,3f,0f);
            else if(dist<=7f+p.radius && lodeCd<=0f && Nav.LineOpen(Pos,p.Pos,navSize,false,true))
            {
                // two nearby Lodehounds do not commit to lanes at the same time
                for(int i=0;i<Active.Count;i++)
                {
                    Enemy h=Active[i];
                    if(!LodePartner(h)||h.kind!=kind)continue;
                    // Only hounds within 20 units (400 squared) that are in Windup or Lunge defer
                    // this one. The deferral is a 0.25 s retry, not a full cooldown.
                    if((h.st!=S.Windup&&h.st!=S.Lunge)||(h.Pos-Pos).sqrMagnitude>=400f)continue;
                    lodeCd=0.25f;return;
                }
                LodeLane(p,7f,1.2f,0.6f,1.2f,5f,true,0f,3f);
                lodeCd=4f;
            }
            break;
        case EnemyKind.Hookwright:
            if(dist<3f)LodeCircle(Pos,2.5f,0.6f,0.9f,3f,0f,0f);
            else if(dist<=12f+p.radius && Nav.LineOpen(Pos,p.Pos,NavSize.S,!World.MaskBlocksShots,true)
                && LodeToken(true,0.8f))
            {
                // c and dir are captured at cast time, so the 12 by 1 strip lands where it was
                // aimed even if the Hookwright moves during the 0.8 s telegraph.
                Vector3 c=Pos,dir=Flat(p.Pos-c);
                BeginAttack(dir);
                tg=Telegraph.Rect(c,dir,12f,1f,0.8f,TgColor,()=>{
                    if(!LodeLive)return;
                    Combat.Rect(c,dir,12f,1f,Team.Enemy,u=>{
                        var pl=u as Player;
                        bool crowned=pl && pl.Lodestar;
                        int ticket=LodeCurrentTicket();
                        // Lodestar state and the current ticket are read when the strike lands,
                        // and the hook starts only for a player it actually hit.
                        if(LodeHit(u,0.8f,dir)&&pl) StartCoroutine(LodeHook(pl,crowned,ticket));
                    });
                    LodeFinish(1.6f);
                },this,LodeAttackHit(0.8f,0f,0f,0f,0f,false,dir,1));
            }
            break;
        case EnemyKind.Anchorite:
            // The anchor lasts 8 s on a 13 s cooldown, so it is not always up.
            if(lodeCd<=0f&&dist<10f&&LodeToken(true,0.9f)){lodeCd=13f;lodeAnchor=Time.time+8f;LodeWeight();StartCoroutine(LodeAnchorSweep());}
            else if(dist<4f)LodeCircle(Pos,3f,0.9f,1.3f,7f,0f,0f);
            break;
        }
    }
    System.Collections.IEnumerator LodeHook(Player p,bool crownedAtHit,int ticket)
    {
        return LodeHookCore(p,null,null,crownedAtHit,ticket);
    }
    /// <summary>
    /// Up to 16 strips step 45 degrees each time, making two full turns. Each waits for its 0.3 s
    /// telegraph, about 4.8 s in all, and the sweep stops early once lodeAnchor lapses.
    /// </summary>
    System.Collections.IEnumerator LodeAnchorSweep()
    {
        busy=true;BeginAttack(transform.forward);
        for(int i=0;i<16&&LodeLive&&!Stunned&&Time.time<lodeAnchor;i++)
        {
            Vector3 d=Quaternion.Euler(0,i*45,0)*transform.forward;
            Vector3 cc=Pos+d*2f;
            bool done=false;
            tg=Telegraph.Rect(cc,d,4f,1f,0.3f,TgColor,()=>{done=true;if(LodeLive)Combat.Rect(cc,d,4f,1f,Team.Enemy,u=>{LodeHit(u,1,d,6);});},
                this,LodeAttackHit(1f,6f,0,0,0,false,d));
            while(!done&&tg&&LodeLive&&!Stunned)yield return null;
            if(!done)break;
        }
        LodeFinish(2.5f);
    }
    void MooringsDamage(ref Hit h)
    {
        if (kind!=EnemyKind.Anchorite || Time.time>=lodeAnchor) return;
        h.knock=0f; // anchored
        // Without a source unit, the reversed hit direction stands in for the direction to the
        // attacker.
        Vector3 toSrc = h.source ? Flat(h.source.Pos-Pos) : -Flat(h.dir);
        // A dot product below -0.819 means the attacker is more than about 145 degrees off the
        // facing, roughly within 35 degrees of straight behind. Fire or a rear hit adds 8% of max
        // hp, breaks the anchor and stuns for 2 s.
        if (h.element==Element.Fire || Vector3.Dot(transform.forward,toSrc)<-0.819f)
        { h.amount+=maxHp*0.08f;lodeAnchor=0;stunT=Mathf.Max(stunT,2);LodeUnmoor(); }
    }
    void MooringsFlair(float dt)
    {
        if (!LodeLive) return;
        // Outside combat states, a carrying or courier Scrapling moves itself at 1.3x speed. Its
        // wander target is pinned to its own position so wandering does not pull it away.
        if (kind==EnemyKind.Scrapling && (lodeCarry||LodeCourier) && !busy && st!=S.Chase && st!=S.Windup && st!=S.Lunge)
        {
            wanderTarget=Pos;wanderT=1f;
            Vector3 dry=LodeCourier ? LodeCourierGoal : lodeHost ? lodeHost.Pos : Pos;
            if(!LodeCourier)
            {
                // A non-courier carrier re-picks its delivery target every frame, so it follows
                // whichever heavy enemy is current.
                lodeHost=LodeHeavy(20f,(EnemyKind)(-1),false);
                if(lodeHost)dry=lodeHost.Pos;
            }
            if ((dry-Pos).sqrMagnitude>2.5f)
            { bool bl;transform.position=World.Move(Pos,Flat(dry-Pos)*speed*1.3f*Mathf.Min(dt,0.05f),radius,out bl); }
            else
                if(!LodeCourier&&lodeHost) { LodeRule.AddBurden(lodeHost,1);lodeCarry=false; }
        }
        // A Lodestar player within 22 units draws every Lodehound into aggro.
        if (kind==EnemyKind.Lodehound && Player.I && Player.I.Lodestar && (Player.I.Pos-Pos).sqrMagnitude<22f*22f) Aggro();
    }
    bool MooringsDieEarly(){return LodeGone();}
    void MooringsDie(bool credit)
    {
        if (kind==EnemyKind.Anchorite) LodeUnmoor();
        // A carried burden is dropped as a mote at the death position instead of being lost.
        if (lodeCarry) LodeMotes.Release(Pos,1,this,VesselBlowTime);
    }
    int MooringsStance()
    {
        // Bit 0 is the carry flag for a Scrapling and the active anchor for an Anchorite. Other
        // kinds report 0.
        return kind==EnemyKind.Scrapling?(lodeCarry?1:0):(kind==EnemyKind.Anchorite&&Time.time<lodeAnchor)?1:0;
    }
    void MooringsApplyStance(int bits)
    {
        if(kind==EnemyKind.Scrapling)lodeCarry=(bits&1)!=0;
        if(kind==EnemyKind.Anchorite)LodeWireLease(ref lodeAnchor,(bits&1)!=0);
    }

    /// <summary>
    /// Turns a mirrored flag into a short deadline. Off clears it. On keeps at least 0.25 s
    /// remaining by resetting to 0.5 s ahead. With now=10, 10.1 becomes 10.5, while 12 is left
    /// alone, so the window lapses about half a second after it stops being refreshed.
    /// </summary>
    void LodeWireLease(ref float until,bool active)
    {
        if(!active){until=0f;return;}
        if(until<Time.time+0.25f)until=Time.time+0.5f;
    }

    /// <summary>
    /// Returns the single live, non-prop, non-illusion enemy with the same owner and no soul mode
    /// within range, excluding Remora. Zero candidates or more than one both return null, so an
    /// ambiguous match links nothing.
    /// </summary>
    Enemy LodeWireHost(float range)
    {
        Enemy found=null;
        for(int i=0;i<Active.Count;i++)
        {
            Enemy e=Active[i];
            if(!e||e==this||e.dead||e.isProp||e.illusion||e.soulMode!=SoulMode.None
                || e.ownerId!=ownerId||e.kind==EnemyKind.Remora
                || (e.Pos-Pos).sqrMagnitude>range*range)continue;
            if(found)return null; // more than one candidate: no host
            found=e;
        }
        return found;
    }

    public void LodeResolveLinks()
    {
        // Only puppet lode enemies resolve links. Runtime link data takes precedence over the
        // packed stance in lodeStanceIn, and LodeWeight runs after either path.
        if(!puppet||!IsLode)return;
        if(lodeHasWireRuntime)LodeResolveRuntimeLinks(false);
        else ApplyFamilyStance(lodeStanceIn);
        LodeWeight();
    }

    public void LodeTakeoverState()
    {
        if(puppet||!IsLode)return;
        // Transient action flags are cleared first, and lodeMode is reset for the kinds that use
        // it, so runtime resumes from a neutral state. LodeWeight then runs again.
        busy=false;lodeStampedeLead=false;lodeForgeBy=null;lodeWireAuroraAction=false;
        if(kind==EnemyKind.Counterpoise||kind==EnemyKind.Coilsprout||kind==EnemyKind.Sparkfall
            ||kind==EnemyKind.WanderingMonolith||kind==EnemyKind.Crucibler)lodeMode=0;
        LodeResumeRuntime();
        LodeWeight();
    }
}
}
