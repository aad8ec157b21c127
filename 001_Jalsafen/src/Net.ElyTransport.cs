/*
 * Carries network traffic for two map modes through fields on the singleton I. For Ely, outgoing
 * machine, prop, hero and vigil updates are queued and drained by TickEly within a token budget. A
 * caster's status is mirrored for one frame into telegraph and projectile packets, and received
 * messages are clamped before they reach ElyWorks and ElyLight through static context fields that
 * are reset after each dispatch. For Lode, a hit is captured into a clamped wire record that
 * receivers validate, cap and replay as a local telegraph or projectile against the local player.
 * Counter replies go back to the caster's owner.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
public partial class Net : MonoBehaviour
{
    /// <summary>
    /// Heat builds up here, capped at 1, and TickEly drains it in steps. Non-finite or non-positive
    /// increments are ignored.
    /// </summary>
    public static void ElyVigilAdd(float increment) {
        if (!ElyCanSend || !float.IsFinite(increment) || increment <= 0f) return;
        I.elyVigilHeat = Mathf.Min(1f, I.elyVigilHeat + increment);
    }
    /// <summary>
    /// The index is limited to 0..2, which matches the bit shift in ReceiveElyStake.
    /// </summary>
    public static void ElyStakeCrack(int a) { if (ElyCanSend && a >= 0 && a <= 2) I.Send(JsonUtility.ToJson(new SBossBrazier { a=a })); }
    /// <summary>
    /// Returns the bitmask of stakes received (bits 0..2) and clears it, so each received stake is
    /// reported once.
    /// </summary>
    public static int TakeElyStakes() { int a = elyStakes; elyStakes = 0; return a; }
    /// <summary>
    /// The status is stamped with the caster and the current frame, so only a packet for the same
    /// caster built in the same frame can pick it up. Slow is clamped to 0..0.6 and seconds to
    /// 0..4, non-finite values become 0, and statuses outside 1..15 are dropped.
    /// </summary>
    public static void ElyMirrorStatus(Enemy caster, int status, float slow, float slowSecs) {
        if (!I || !caster || status < 1 || status > 15) return;
        I.elyStatusCaster = caster; I.elyStatus = status; I.elyStatusFrame = Time.frameCount;
        I.elyStatusSlow = float.IsFinite(slow) ? Mathf.Clamp(slow, 0f, 0.6f) : 0f;
        I.elyStatusSecs = float.IsFinite(slowSecs) ? Mathf.Clamp(slowSecs, 0f, 4f) : 0f;
    }
    /// <summary>
    /// Consumes the mirrored status. For example, if it was mirrored on frame 100 for caster A, a
    /// call for B on frame 100 returns false and keeps it, a call for A on frame 100 takes it, and
    /// any call on a later frame clears it.
    /// </summary>
    bool ElyTakeStatus(Enemy caster, out int status, out float slow, out float secs) {
        status = 0; slow = secs = 0f; if (elyStatus == 0) return false;
        bool take = ElyShared && caster && caster.IsEly && elyStatusCaster == caster && elyStatusFrame == Time.frameCount;
        if (take) { status = elyStatus; slow = elyStatusSlow; secs = elyStatusSecs; }
        if (take || elyStatusFrame != Time.frameCount) { elyStatus = 0; elyStatusCaster = null; }
        return take;
    }
    /// <summary>
    /// The status-carrying packet subclass is used only when a status was taken; otherwise the
    /// plain packet is sent.
    /// </summary>
    static STg ElyTelegraphPacket(Enemy caster) { return I.ElyTakeStatus(caster, out int e, out float l, out float d) ? new SElyTg { es=e, esl=R2(l), esd=R2(d) } : new STg(); }
    static SEp ElyProjectilePacket(Enemy caster) { return I.ElyTakeStatus(caster, out int e, out float l, out float d) ? new SElyEp { es=e, esl=R2(l), esd=R2(d) } : new SEp(); }
    /// <summary>
    /// Life values fall back to 0 and 1 through LodeWireLife. The angle is wrapped into 0..360 (-30
    /// becomes 330) and flags are clamped to 0..63.
    /// </summary>
    static SBoss ElyBossPacket(float hpv, float mh) { return new SElyBoss { eb = new ElyBossWire { hp=LodeWireLife(hpv, 0f), mh=LodeWireLife(mh, 1f), a=R2(float.IsFinite(ElyBossAngle) ? Mathf.Repeat(ElyBossAngle, 360f) : 0f), f=Mathf.Clamp(ElyBossFlags, 0, 63) } }; }
    /// <summary>
    /// Sends in this order: the pending hero update, then machines, props and vigil heat. Whenever
    /// ElyToken returns false the loop breaks, so the remaining entries stay queued for a later
    /// tick.
    /// </summary>
    void TickEly(Player p)
    {
        if (!ElyShared || !p || p.ghost) return; float now = Time.unscaledTime;
        if (elyHeroPending && ElyToken()) FlushElyHero();
        for (int i=0;i<elyMachines.Length;i++)
        {
            var m=elyMachines[i]; if(!m.on) continue;
            // Remaining timed duration is the authored length minus the time since the entry was
            // queued: d=10 queued 3s ago gives 7.
            float authored=m.d>0f?Mathf.Max(0f,m.d-(now-m.at)):0f;
            // An expired timed entry with v>0 is dropped without sending, while one with v==0
            // still goes out with d=0.
            if(m.d>0f&&authored<=0f&&m.v>0){elyMachines[i].on=false;continue;}
            if(!ElyToken())break;
            // The cooldown is aged the same way, and the entry is cleared only after its packet is
            // sent.
            Send(JsonUtility.ToJson(new SElyMachine{i=i,v=m.v,d=R2(authored),c=R2(Mathf.Max(0f,m.c-(now-m.at)))}));elyMachines[i].on=false;
        }
        if(!string.IsNullOrEmpty(HostId))for(int i=0;i<elyProps.Length;i++){
            var q=elyProps[i];if(q.owner==0)continue;
            // The entry is discarded when it has expired or when its source is missing, dead, a
            // puppet or owned by another peer.
            if(q.until<=now||!Enemy.ByNet.TryGetValue(q.owner,out Enemy source)||!source||source.dead||source.puppet||source.ownerId!=MyId){elyProps[i]=default;continue;}
            // When ElyPropSlot refuses (more than 4 per owner in about 1.05s), the entry is kept
            // and retried on a later tick.
            int slot=ElyPropSlot(q.owner,now);if(slot<0)continue;
            if(!ElyToken())break;elyPropWindows[slot].count++;
            // The source's enemy state goes out just before the prop packet. sendBuf is shared, so
            // it is cleared first.
            var packed=sendBuf;packed.Clear();PackEnemy(packed,source,source.NetCodeOf(),now);
            Send(JsonUtility.ToJson(EnemyPacket(packed.ToArray(),now)));
            SElyProp packet=q.status>0?new SElyPropS{es=q.status,esl=R2(q.slow),esd=R2(q.slowSecs)}:new SElyProp();
            // tm carries the remaining lifetime and the angle is rounded to whole degrees.
            packet.o=q.owner;packet.i=q.type;packet.x=R2(q.at.x);packet.z=R2(q.at.z);packet.a=Mathf.Round(q.angle);packet.l=q.length;packet.r=q.radius;packet.tm=R2(q.until-now);
            Send(JsonUtility.ToJson(packet));elyProps[i]=default;
        }
        if (elyVigilHeat >= 0.001f && now >= elyVigilAt) {
            // Heat drains every 0.4s in steps floored to thousandths and at most 0.4. For example,
            // 0.9357 drains by 0.4, 0.4 and 0.135, leaving about 0.0007, which is under the 0.001
            // threshold and stays.
            float delta=Mathf.Min(0.4f,Mathf.Floor(elyVigilHeat*1000f)/1000f);
            BossHeat(delta); elyVigilHeat=Mathf.Max(0f,elyVigilHeat-delta);elyVigilAt=now+0.4f;
        }
    }
    /// <summary>
    /// Reuses the owner's window, restarting it after 1.05s, and returns -1 once its count reaches
    /// 4. Otherwise it claims the first empty or stale window, or returns -1 if none is free. The
    /// caller increments the count.
    /// </summary>
    int ElyPropSlot(int owner,float now){int empty=-1;for(int i=0;i<elyPropWindows.Length;i++){var w=elyPropWindows[i];if(w.owner==owner){if(now-w.at>=1.05f)elyPropWindows[i]=new ElyPropWindow{owner=owner,at=now};return elyPropWindows[i].count<4?i:-1;}if(empty<0&&(w.owner==0||now-w.at>=1.05f))empty=i;}if(empty>=0)elyPropWindows[empty]=new ElyPropWindow{owner=owner,at=now};return empty;}
    void ReceiveEly(Msg message)
    {
        // Own messages are ignored except kind 4. Because && binds tighter than ||, this reads as
        // id==MyId and k!=4.
        if(!(message is ElyMsg m)||!ElyShared||string.IsNullOrEmpty(m.id)||m.id==MyId&&m.k!=4)return;
        // ElySenderId and the Ely* context fields are visible to the handlers only during this
        // switch, and finally resets them even if a handler throws.
        ElySenderId=m.id;try{switch(m.k){
        // Machine index 0..63, value 0..255, duration and cooldown 0..1800. ElyRestoring follows
        // staleDrain.
        case 0:if(m.i>=0&&m.i<=63&&float.IsFinite(m.d)&&float.IsFinite(m.c)){ElyRestoring=staleDrain;ElyMachineCool=Mathf.Clamp(m.c,0f,1800f);ElyWorks.OnMachine(m.i,Mathf.Clamp(m.v,0,255),Mathf.Clamp(m.d,0f,1800f));}break;
        // Props and pulses are skipped while staleDrain is set.
        case 2:if(!staleDrain&&m.o>0&&m.i>=0&&m.i<=15&&float.IsFinite(m.x)&&float.IsFinite(m.z)){
            // Status, slow and seconds reach OnProp through static fields instead of parameters.
            ElyPropStatus=m.es>=1&&m.es<=15?m.es:0;
            ElyPropSlow=float.IsFinite(m.esl)?Mathf.Clamp(m.esl,0f,0.6f):0f;
            ElyPropSlowSecs=float.IsFinite(m.esd)?Mathf.Clamp(m.esd,0f,4f):0f;
            ElyWorks.OnProp(m.o,m.i,new Vector3(m.x,0,m.z),m.a,Mathf.RoundToInt(Mathf.Clamp(m.l,0f,20f)),
                Mathf.RoundToInt(Mathf.Clamp(m.r,0f,14f)),Mathf.RoundToInt(Mathf.Clamp(m.tm,0f,15f)));}break;
        case 3:if(float.IsFinite(m.r))ElyLight.OnHero(m.id,Mathf.Clamp(m.r,0,175),Mathf.Clamp(m.s,0,3),Mathf.Max(0,m.o),Mathf.Clamp(m.cu,0,20));break;
        // Tend index 0..15 or 24; the value is capped at 22 for 24 and at 40 otherwise.
        case 4:if(m.i>=0&&m.i<=15||m.i==24)ElyWorks.OnTend(m.i,Mathf.Clamp(m.v,0,m.i==24?22:40));break;
        case 5:if(!staleDrain&&m.i>=0&&m.i<=15&&float.IsFinite(m.x)&&float.IsFinite(m.z))ElyWorks.OnPulse(m.i,new Vector3(m.x,0f,m.z));break;
        }}finally{ElySenderId="";ElyRestoring=false;ElyMachineCool=0f;ElyPropStatus=0;ElyPropSlowSecs=ElyPropSlow=0f;}
    }
    void ReceiveElyWelcome(Msg message)
    {
        // The transport is reset before any check, so local queues clear even when the welcome is
        // rejected (wrong map or RoomPv under 6).
        ResetElyTransport();if(!(message is ElyMsg m)||World.Map!=MapId.Elysium||RoomPv<6)return;
        if(m.st>0)ElyClock.RefineOffset(m.st);
        if(m.ew==null)return;ElyVigil=float.IsFinite(m.ew.vg)?Mathf.Clamp01(m.ew.vg):0f;
        // ElyRestoring stays true while the snapshot is replayed and is reset in finally.
        ElyRestoring=true;try{
            if(m.ew.m!=null)foreach(var x in m.ew.m)if(x!=null&&x.i>=0&&x.i<=63&&float.IsFinite(x.d)&&float.IsFinite(x.c)){ElyMachineCool=Mathf.Clamp(x.c,0f,1800f);ElyWorks.OnMachine(x.i,Mathf.Clamp(x.v,0,255),Mathf.Clamp(x.d,0f,1800f));}
            // The snapshot's entry for the local player is skipped.
            if(m.ew.h!=null)foreach(var x in m.ew.h)if(x!=null&&!string.IsNullOrEmpty(x.id)&&x.id!=MyId)ElyLight.OnHero(x.id,Mathf.Clamp(x.r,0,175),Mathf.Clamp(x.s,0,3),Mathf.Max(0,x.o),Mathf.Clamp(x.cu,0,20));
        }finally{ElyRestoring=false;ElyMachineCool=0f;}
    }
    /// <summary>
    /// Returns the payload only when max life is positive and life, max and angle are all finite;
    /// otherwise null.
    /// </summary>
    static ElyBossWire ElyBossOf(Msg m) { return m is ElyMsg y && y.eb != null && y.eb.mh > 0f && float.IsFinite(y.eb.mh) && float.IsFinite(y.eb.hp) && float.IsFinite(y.eb.a) ? y.eb : null; }
    void ReceiveElyBoss(ElyBossWire eb) { ElyBossRemote = eb; ElyBossRemoteAt = Time.unscaledTime; }
    void ReceiveElyVigil(float increment) { if(ElyShared&&float.IsFinite(increment)&&increment>0f)ElyVigil=Mathf.Clamp01(ElyVigil+increment); }
    void ElyFightEnded() { if (World.Map == MapId.Elysium) ElyVigil=0f; }
    /// <summary>
    /// Repeated stakes for the same index collapse into one bit until TakeElyStakes reads them.
    /// </summary>
    void ReceiveElyStake(int a) { if (ElyShared && a>=0 && a<=2) elyStakes |= 1 << a; }
    static void ElyStatusHit(ref Hit h, int status, float slow, float secs) {
        // Status 7 becomes root, capped by ElyRootMax. Other statuses become slow only when both
        // slow and seconds are positive, and Max keeps the stronger existing effect.
        if (status == 7) { h.root = Mathf.Max(h.root, Mathf.Min(secs, ElyRootMax)); return; }
        if (slow > 0f && secs > 0f) { h.slow = Mathf.Max(h.slow, slow); h.slowDur = Mathf.Max(h.slowDur, secs); }
    }
    static void ElyStatusLanded(Player p, int status, float secs) {
        if (!p || p.dead || p.ghost) return;
        // Status 2 latches burrs, 1 and 7 need nothing here, and any other status goes to
        // ElyStatusHook if one is set.
        if (status == 2) { MeadowBurrs.Latch(p); return; }
        if (status == 1) return;
        if (status == 7) return;
        ElyStatusHook?.Invoke(p, status, secs);
    }
    static int ElyStatusOf(Msg m, out float slow, out float secs) {
        slow = secs = 0f;
        // Returns 0 with zeroed outputs for non-Ely messages or statuses outside 1..15.
        if (!(m is ElyMsg y) || !ElyShared || y.es < 1 || y.es > 15) return 0;
        slow = float.IsFinite(y.esl) ? Mathf.Clamp(y.esl, 0f, 0.6f) : 0f;
        secs = float.IsFinite(y.esd) ? Mathf.Clamp(y.esd, 0f, 4f) : 0f;
        return y.es;
    }

    void ResetElyTransport()
    {
        Array.Clear(elyMachines,0,elyMachines.Length);Array.Clear(elyProps,0,elyProps.Length);
        Array.Clear(elyPropWindows,0,elyPropWindows.Length);Array.Clear(elyTendAt,0,elyTendAt.Length);
        // The token budget restarts full at 12.
        elyTokens=12f;elyTokenAt=Time.unscaledTime;elyPulseAt=0f;elyVigilHeat=elyVigilAt=0f;
        elyHeroPending=false;elyStatus=0;elyStatusCaster=null;elyStakes=0;ElyVigil=0f;ElyBossRemote=null;ElyBossRemoteAt=-1f;
    }

    /// <summary>
    /// Wraps back to 1 after int.MaxValue so ids stay positive, which ValidLodeAttack requires.
    /// </summary>
    public static int NewLodeAttackId(){ if (lodeAttackSequence == int.MaxValue) lodeAttackSequence = 0; return ++lodeAttackSequence; }

    /// <summary>
    /// A positive lodeTicket on the hit is reused as the id; otherwise a new one is drawn. Every
    /// float is clamped through Wire, and null is returned without a caster.
    /// </summary>
    public static LodeAttackWire CaptureLodeAttack(Enemy caster, Hit hit)
    {
        if (!caster) return null;
        return new LodeAttackWire {
            o=caster.netId,q=hit.lodeTicket>0?hit.lodeTicket:NewLodeAttackId(),
            d=Wire(hit.amount,0f,1e9f),kn=Wire(hit.knock,0f,RoomDeathHold),stn=Wire(hit.stun,0f,8f),rot=Wire(hit.root,0f,8f),
            slw=Wire(hit.slow,0f,1f),sld=Wire(hit.slowDur,0f,20f),bdp=Wire(hit.burnDps,0f,1e9f),bdu=Wire(hit.burnDur,0f,20f),
            ldp=Wire(hit.bleedDps,0f,1e9f),ldu=Wire(hit.bleedDur,0f,20f),el=Mathf.Clamp((int)hit.element,0,5),
            ub=hit.unblockable?1:0,dc=hit.lodeDetached?1:0,me=hit.lodeMechanic,gd=hit.lodeDealDamage?1:0,ns=hit.lodeIgnoreStun?1:0,vp=hit.lodeVisual,
            hx=Wire(hit.dir.x,-1f,1f),hz=Wire(hit.dir.z,-1f,1f),ax=Wire(hit.lodeAnchor.x,-400f,400f),az=Wire(hit.lodeAnchor.z,-400f,400f),dur=Wire(hit.lodeDuration,0f,.5f)};
    }
    /// <summary>
    /// Non-finite becomes 0 and then the value is clamped: NaN knock gives 0, and stun 12 gives 8.
    /// </summary>
    static float Wire(float value,float min,float max) { return !float.IsFinite(value) ? 0 : Mathf.Clamp(value,min,max); }
    /// <summary>
    /// Uses the same ranges as CaptureLodeAttack. Flags must be 0 or 1, vp and me 0..2, and any
    /// non-finite float fails.
    /// </summary>
    public static bool ValidLodeAttack(LodeAttackWire h) {
        return h!=null && h.o>0 && h.q>0 && h.el>=0 && h.el<=5 && (h.ub==0||h.ub==1) && h.dc>=0 && h.dc<=1 && h.it>=0 && h.it<=1
            && h.ar>=0 && h.ar<=1 && h.gd>=0 && h.gd<=1 && h.ns>=0 && h.ns<=1 && h.vp>=0 && h.vp<=2 && h.me>=0 && h.me<=2 && Range(h.hm,0,360) && Range(h.hx,-1,1) && Range(h.hz,-1,1)
            && Range(h.ax,-400,400) && Range(h.az,-400,400) && Range(h.dur,0,.5f) && Range(h.d,0,1e9f) && Range(h.kn,0,RoomDeathHold) && Range(h.stn,0,8) && Range(h.rot,0,8)
            && Range(h.slw,0,1) && Range(h.sld,0,20) && Range(h.bdp,0,1e9f) && Range(h.bdu,0,20) && Range(h.ldp,0,1e9f) && Range(h.ldu,0,20);
    }
    void PrimeLodeAttackCaster(Enemy caster) {
        float now=Time.unscaledTime;
        // Only a locally owned, non-puppet caster is primed, and not when a state packet went out
        // in the last 3.5s. A caster never sent (netSentAt 0) always qualifies.
        if(!caster || caster.puppet || caster.ownerId!=MyId || (caster.netSentAt>0f&&now-caster.netSentAt<3.5f)) return;
        var packet=sendBuf;packet.Clear();PackEnemy(packet,caster,caster.NetCodeOf(),now);
        Send(JsonUtility.ToJson(EnemyPacket(packet.ToArray(),now)));
    }
    static bool Range(float n, float min, float max) { return float.IsFinite(n) && n >= min && n <= max; }
    /// <summary>
    /// Shape 0 is a circle, 1 a rectangle and anything else a cone, each widened by body. Vectors
    /// are flattened to XZ, and a near-zero direction falls back to forward.
    /// </summary>
    public static bool LodeAttackContains(int shape, Vector3 relative, Vector3 direction, float radius, float length, float width, float angle, float body) {
        relative.y=0f;direction.y=0f;Vector3 dir=direction.sqrMagnitude>.001f?direction.normalized:Vector3.forward;
        if(shape==0)return relative.magnitude<=radius+body;
        // The projection along dir must lie between -body and length+body. The sideways offset,
        // measured along cross(up, dir), must be within half the width plus body.
        if(shape==1)return Vector3.Dot(relative,dir)>=-body&&Vector3.Dot(relative,dir)<=length+body&&Mathf.Abs(Vector3.Dot(relative,Vector3.Cross(Vector3.up,dir)))<=width*.5f+body;
        // Within 0.3 units always counts. Otherwise the half-angle grows by atan(body/distance) in
        // degrees: body 0.5 at distance 5 adds about 5.7°, so a 60° cone accepts up to about
        // 35.7°.
        return relative.magnitude<=radius+body&&(relative.magnitude<=.3f||Vector3.Angle(dir,relative)<=angle*.5f+57.29578f*Mathf.Atan2(body,relative.magnitude));
    }
    /// <summary>
    /// Returns a live remote Lode puppet owned by sender. With allowDead and retained, a dead
    /// retained enemy still qualifies after it leaves ByNet, and when retained is given the result
    /// must be that same object.
    /// </summary>
    public static Enemy LodeAttackSource(string sender,int id,bool allowDead=false,Enemy retained=null)
    {
        if(World.Map != MapId.LodestarReaches || string.IsNullOrEmpty(sender)) return null;
        if(!Enemy.ByNet.TryGetValue(id,out Enemy source)||!source) {
            if(!allowDead||retained==null||!retained.dead) return null;
            source=retained;
        }
        if(retained!=null&&source!=retained) return null;
        return (!allowDead&&source.dead)||source.illusion||source.soulMode!=SoulMode.None||!source.IsLode||!source.puppet||source.ownerId!=sender ? null : source;
    }
    public static Hit LodeReceivedHit(LodeAttackWire h,Enemy source,Vector3 dir,bool projectile=false,Unit target=null)
    {
        var hit=new Hit{source=source,amount=h.d,knock=h.kn,stun=h.stn,root=h.rot,slow=h.slw,slowDur=h.sld,burnDps=h.bdp,burnDur=h.bdu,bleedDps=h.ldp,bleedDur=h.ldu,
            element=(Element)h.el,unblockable=h.ub==1,dir=dir,projectile=projectile,lodeOutgoingBaked=true,lodeDealDamage=h.gd==1,lodeIgnoreStun=h.ns==1,lodeTicket=h.q,sfx=""};
        // The target defaults to the local player, and lodeOutgoingBaked marks the hit as already
        // computed.
        return Enemy.LodeDealForTarget(hit,source.level,target?target:Player.I);
    }
    /// <summary>
    /// Deduplicates counters per caster and ticket for 12s, and a ticket of 0 or less always
    /// passes. At 1024 entries expired keys are pruned, and if the table is still full the counter
    /// is refused.
    /// </summary>
    public static bool ConsumeLodeCounter(Enemy caster,int ticket)
    {
        if(ticket<=0)return true; if(!caster) return false;
        string key=caster.netId+"/"+ticket;
        if(lodeCounters.TryGetValue(key,out float until)&&Time.unscaledTime<until)return false;
        if(lodeCounters.Count>=1024){var expired=new List<string>();foreach(var pair in lodeCounters)if(pair.Value<=Time.unscaledTime)expired.Add(pair.Key);foreach(string old in expired)lodeCounters.Remove(old);if(lodeCounters.Count>=1024)return false;}
        lodeCounters[key]=Time.unscaledTime+12f;return true;
    }
    public static float LodeDamageCap(Enemy source)
    {
        float authored=source?source.dmg:0f;
        // Cap is dmg*16+5: dmg 10 gives 165, and a non-positive or non-finite dmg gives 5.
        return (float.IsFinite(authored)&&authored>0f?authored:0f)*16f+5f;
    }
    static void CapLodeAttack(LodeAttackWire h,Enemy source)
    {
        float cap=LodeDamageCap(source);h.d=Mathf.Min(h.d,cap);h.bdp=Mathf.Min(h.bdp,cap);h.ldp=Mathf.Min(h.ldp,cap);
    }
    static void RemoteLodeTelegraph(Msg m,LodeAttackWire h)
    {
        if(!ValidLodeAttack(h))return;
        // Detached attacks are only from DynamoOx or Ballastback, a dead source is accepted only
        // for a detached Ballastback, and it==1 requires Coilsprout.
        bool detached=h.dc==1; Enemy source=LodeAttackSource(m.id,h.o,true); if(!source||(source.dead&&(!detached||source.kind!=EnemyKind.Ballastback))||(detached&&
            source.kind!=EnemyKind.DynamoOx&&source.kind!=EnemyKind.Ballastback)||(h.it==1&&source.kind!=EnemyKind.Coilsprout))return;
        bool allowDead=detached&&source.kind==EnemyKind.Ballastback; CapLodeAttack(h,source);
        Vector3 at=new Vector3(m.x,0,m.z),dir=new Vector3(m.dx,0,m.dz); Color c=new Color(m.crr,m.cg,m.cb,1f);
        // Runs when the telegraph resolves and rechecks that the source is still the same enemy.
        Action on=()=>{
            Player me=Player.I;if(!me||me.dead||me.ghost||LodeAttackSource(m.id,h.o,allowDead,source)!=source)return;
            // Visual-only attacks never damage: vp 1 pulls the player toward the vortex, and vp 2
            // does nothing.
            if(h.vp>0){if(h.vp==1){Vector3 pull=Enemy.LodeVortexVelocity(source.Pos,me.Pos);me.knockVel+=pull;if(pull.sqrMagnitude>0){Fx.Magic(me.Pos+Vector3.up,Art.Hex("b48cff"),16,.6f,1f,.1f);Sfx.PlayAt("teleport",me.Pos,.5f,.08f);}}return;}
            // Arc attacks (ar==1) hit only if the target id is this player's current or earlier
            // id. Other attacks use the shape test with the player's radius as body.
            Vector3 diff=me.Pos-at;diff.y=0;bool hit=h.ar==1?(source.kind==EnemyKind.Coilsprout&&(h.ht==MyId||WasMine(h.ht))):LodeAttackContains(m.sh,diff,dir,m.r,m.l,m.w,m.ang,me.radius);if(!hit)return;
            bool lode=me.Lodestar;
            // Mechanic 2 on a Lodestar player replaces damage, and its counter callback reports
            // back through LodeCounter.
            if(h.me==2&&lode){source.LodeRemoteMechanic(me,2,new Vector3(h.ax,0,h.az),h.dur,m.id,(code,point)=>LodeCounter(source,code,h.q));return;}
            // With no direction on the wire, a rectangle uses its own direction and other shapes
            // push away from the centre.
            Vector3 incoming=new Vector3(h.hx,0,h.hz);if(incoming.sqrMagnitude<.001f)incoming=m.sh==1?dir:diff;
            Hit owned=LodeReceivedHit(h,source,incoming,projectile:false);
            if(me.Damage(owned)&&h.me>0)source.LodeRemoteMechanic(me,h.me,new Vector3(h.ax,0,h.az),h.dur,m.id,(code,point)=>LodeCounter(source,code,h.q),lode);
        };
        // Instant attacks (it==1) resolve through ResolveLode rather than drawing a shape.
        if(h.it==1){Telegraph.ResolveLode(LodeReceivedHit(h,source,dir,projectile:false),on);return;}
        // A detached telegraph gets no lane, so it is not tied to the source unit.
        Unit lane=detached?null:source;Telegraph sent=m.sh==0?Telegraph.Circle(at,m.r,m.tm,c,on,lane)
            :m.sh==1?Telegraph.Rect(at,dir,m.l,m.w,m.tm,c,on,lane):Telegraph.Cone(at,dir,m.r,m.ang,m.tm,c,on,lane);
        // ns==1 keeps the telegraph alive if the source is stunned.
        if(h.ns==1)sent.cancelOnStun=false;
    }
    static void RemoteLodeProjectile(Msg m,LodeAttackWire h)
    {
        // Projectiles accept only plain attacks, with every mechanic, visual and flag field at 0.
        if(!ValidLodeAttack(h)||h.dc!=0||h.me!=0||h.it!=0||h.gd!=0||h.ns!=0||h.vp!=0)return;Enemy source=LodeAttackSource(m.id,h.o,true);if(!source)return;
        CapLodeAttack(h,source);
        // The orb mesh is built once and cached in epMesh.
        Color color=new Color(m.crr,m.cg,m.cb,1f);if(!epMesh){var mb=new MeshBuilder();mb.Blob(Vector3.zero,new Vector3(.22f,.22f,.22f),33,.05f,false);epMesh=mb.Build("ep");}
        var body=Art.MeshObject("ep",epMesh,FxArt.OrbShell(color)??Art.Mat("white",color,color*2.5f,.05f),null);
        Projectile shot=Projectile.Spawn(body,new Vector3(m.x,0,m.z),new Vector3(m.dx,0,m.dz),m.sp,m.rg,Team.Enemy,source,null,0,null);
        shot.color=color;shot.mirrored=true;shot.homing=h.hm;shot.lodeHomingHero=h.hu;
        // Only the local, non-ghost player takes damage, and only while the source still resolves
        // to the same enemy.
        shot.onHit=(unit,p)=>{if(unit==Player.I&&!Player.I.ghost&&LodeAttackSource(m.id,h.o,true,source)==source)unit.Damage(LodeReceivedHit(h,source,p.vel,projectile:true));};
    }
    public static void LodeCounter(Enemy caster,int mechanic,int ticket)
    {
        // Counters go only to the owner of a living puppet, for mechanic 1 or 2 with a positive
        // ticket.
        if(LodeShared&&caster&&caster.puppet&&!caster.dead&&mechanic>=1&&mechanic<=2&&ticket>0)I.Send(JsonUtility.ToJson(new SLodeCounter{to=caster.ownerId,eid=caster.netId,lc=mechanic,ct=ticket}));
    }
    static void ReceiveLodeCounter(Msg m)
    {
        // Accepted only for a caster owned by this peer and a known, living sender.
        if(!LodeShared||m.ct<=0||m.lc<1||m.lc>2||!Enemy.ByNet.TryGetValue(m.eid,out Enemy caster)||!LodeRule.Owned(caster)||caster.ownerId!=MyId||string.IsNullOrEmpty(m.from)||!Remotes.TryGetValue(m.from,out RemotePlayer sender)||!sender||sender.dead)return;
        // The origin must be within ±400 and within 3 units (squared 9) of the sender's position.
        Vector3 origin=new Vector3(m.x,0,m.z);if(!Range(origin.x,-400,400)||!Range(origin.z,-400,400)||(origin-sender.Pos).sqrMagnitude>9f)return;
        caster.LodeOwnedCounter(m.lc,origin,m.ct);
    }
    /// <summary>
    /// For a Coilsprout attacking a remote player's ghost, sends an instant arc telegraph at half
    /// the base damage and knock 1, addressed to that player's id. Returns false for the local
    /// player or an unknown target.
    /// </summary>
    public static bool LodeArc(Enemy caster,Hit snapshot,Unit target)
    {
        if(!LodeShared||!caster||caster.kind!=EnemyKind.Coilsprout||!target||target==Player.I)return false;
        string owner=null;foreach(var pair in Remotes)if(pair.Value&&pair.Value.GhostPlayer()==target){owner=pair.Key;break;}if(string.IsNullOrEmpty(owner))return false;
        // The caster's state is primed before sending, and a fresh id replaces any ticket copied
        // from the snapshot.
        snapshot.amount=snapshot.lodeDamageBase*.5f;snapshot.knock=1f;var h=CaptureLodeAttack(caster,snapshot);h.it=1;h.ar=1;h.ht=owner;I.PrimeLodeAttackCaster(caster);h.q=NewLodeAttackId();
        I.Send(JsonUtility.ToJson(new SLodeTg{lh=h,sh=0,x=caster.Pos.x,z=caster.Pos.z,tm=0,d=h.d,crr=1f,cg=.36f,cb=.2f}));return true;
    }
}
}
