/*
 * Runs the rare-enemy behaviour for the Lodestar Reaches map, plus two small scavenging rules for
 * ordinary enemies. A static table turns each of six rare ids into its stats. Per-rare flags are
 * packed into small bit fields for syncing and unpacked on the receiving side. Each tick checks
 * for the half-health second phase. The chase routine cycles through three attack choices per
 * rare, and each choice either acts at once or starts a coroutine that sets busy and chains
 * telegraphs until LodeFinish. The remote-mechanic methods pull or counter the local player for
 * Hookwright and Underhang.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {
        void MooringsEco(float dt)
        {
            // A free Scrapling with a heavy enemy within 6 units adds one plate to that enemy and
            // then calls LodeAbsorb on itself. The plate is only added while the target weighs at
            // least 5 and has fewer than 4 plates.
            if(kind==EnemyKind.Scrapling && !lodeCarry && !LodeCourier)
            {
                // The kind filter is cast from -1, a value outside the named kinds, while the
                // Lodehound branch below passes a real kind.
                var d=LodeHeavy(6f,(EnemyKind)(-1));
                if(d&&LodeRule.Weight(d)>=5&&d.lodePlates<4){d.lodePlates++;LodeAbsorb();}
            }
            if(kind==EnemyKind.Lodehound)
            {
                var s=LodeHeavy(8f,EnemyKind.Scrapling);
                if(s)LodeEat(s,.25f,1);
            }
        }

        /// <summary>
        /// Six ids get a filled definition and true, all on the LodestarReaches map. Any other id
        /// yields default and false, so callers must check the result. Gloamhull has the highest
        /// multipliers at 16 hp and 1.95 damage.
        /// </summary>
        static bool LodeRareDef(RareId r,out RareDef d)
        {
            switch(r)
            {
                case RareId.Gravemoor:d=new RareDef{name="Gravemoor, the Dragged Isle",kind=EnemyKind.Anchorite,map=MapId.LodestarReaches,hpMul=14,dmgMul=1.85f,scale=1.6f,glow=new Color(1.8f,.55f,1.3f),mythic=Power.Moorbreaker,zone="The Moorings"};return true;
                case RareId.Ninefathom:d=new RareDef{name="Ninefathom",kind=EnemyKind.FathomRay,map=MapId.LodestarReaches,hpMul=15,dmgMul=1.85f,scale=2.2f,glow=new Color(1.2f,1.5f,2.1f),mythic=Power.UndertowMantle,zone="The Filing Sea"};return true;
                case RareId.Galvane:d=new RareDef{name="Galvane, the Stormstilt",kind=EnemyKind.GalvanicHeron,map=MapId.LodestarReaches,hpMul=14,dmgMul=1.85f,scale=1.6f,glow=new Color(1.4f,1.1f,2.3f),mythic=Power.RelicCoilgrove,zone="The Coil Orchard"};return true;
                case RareId.Borealis:d=new RareDef{name="Borealis, Ribbon of the Pole",kind=EnemyKind.AuroraKite,map=MapId.LodestarReaches,hpMul=15,dmgMul=1.9f,scale=1.6f,glow=new Color(1.3f,.9f,2.3f),mythic=Power.BorealisVeil,zone="The Aurora Pole"};return true;
                case RareId.UpturnedKing:d=new RareDef{name="The Upturned King",kind=EnemyKind.PlumbAcolyte,map=MapId.LodestarReaches,hpMul=15,dmgMul=1.9f,scale=1.9f,glow=new Color(2f,1.5f,.5f),mythic=Power.UpturnedCrown,zone="The Hanging City"};return true;
                case RareId.Gloamhull:d=new RareDef{name="Gloamhull, the Last Leviathan",kind=EnemyKind.Ballastback,map=MapId.LodestarReaches,hpMul=16,dmgMul=1.95f,scale=1.3f,glow=new Color(.5f,1.7f,2.1f),mythic=Power.LeviathanSpine,zone="The Wreckfall"};return true;
            }
            d=default;return false;
        }
        bool LodeRareVisual(float scale)=>LodeBuildRig(scale);
        /// <summary>
        /// Scans the whole Active list on every read. It is true while any living Ninefathom still
        /// has its reversal window running.
        /// </summary>
        public static bool LodeBuoysReversed { get { for(int i=0;i<Active.Count;i++){var e=Active[i];if(e && !e.dead && e.rareId==RareId.Ninefathom && Time.time<e.lodeReverseUntil)return true;} return false; } }
        /// <summary>
        /// Timestamps go out as a single bit meaning "still running now", so the remaining time is
        /// not sent. LodeApplyRareWire must use the same layout. Example: a Ninefathom that is
        /// submerged, reversing and in its second phase sends 1|2|4 = 7.
        /// </summary>
        bool LodeRareWire(out int bits)
        {
            bits=0;switch(rareId)
            {
                case RareId.Gravemoor:bits=(Time.time<lodeAnchor?1:0)|(lodeSecond?2:0);return true;
                case RareId.Ninefathom:bits=(lodeSubmerged?1:0)|(Time.time<lodeReverseUntil?2:0)|(lodeSecond?4:0);return true;
                case RareId.Galvane:bits=lodeSecond?1:0;return true;
                case RareId.Borealis:bits=(lodeMirror?1:0)|(lodeSecond?2:0);return true;
                case RareId.UpturnedKing:bits=(Time.time<lodeUntil?1:0)|(lodeSecond?2:0);return true;
                // The fin mask is sent inverted, so a full set of four fins (15) travels as 0.
                // Fins 11 (binary 1011) travel as 4.
                case RareId.Gloamhull:bits=(lodeFins^15)&15;return true;
            }
            return false;
        }
        bool LodeApplyRareWire(int bits)
        {
            switch(rareId)
            {
                // Each timestamp flag goes back through LodeWireLease instead of being assigned
                // directly.
                case RareId.Gravemoor:LodeWireLease(ref lodeAnchor,(bits&1)!=0);lodeSecond=(bits&2)!=0;return true;
                case RareId.Ninefathom:lodeSubmerged=(bits&1)!=0;LodeWireLease(ref lodeReverseUntil,(bits&2)!=0);lodeSecond=(bits&4)!=0;return true;
                case RareId.Galvane:lodeSecond=(bits&1)!=0;return true;
                // The mirror flag also drives mote suppression, and clearing it drops the owner
                // link. A mirror without a live owner and without a wire runtime searches for
                // exactly one other living, non-mirror Borealis with the same ownerId within 30
                // units (900 is 30 squared). If two or more match, the owner stays null instead of
                // guessing.
                case RareId.Borealis:lodeMirror=(bits&1)!=0;lodeSecond=(bits&2)!=0;LodeSuppressMotes=lodeMirror;if(!lodeMirror)lodeMirrorOwner=null;else if(!lodeHasWireRuntime && (!lodeMirrorOwner || lodeMirrorOwner.dead)){Enemy c=null;bool ambiguous=false;for(int k=0;k<Active.Count;k++){var e=Active[k];if(e && e!=this && !e.dead && e.rareId==RareId.Borealis && !e.lodeMirror && e.ownerId==ownerId && (e.Pos-Pos).sqrMagnitude<=900f){if(c){ambiguous=true;break;}c=e;}}lodeMirrorOwner=ambiguous?null:c;}return true;
                case RareId.UpturnedKing:LodeWireLease(ref lodeUntil,(bits&1)!=0);lodeSecond=(bits&2)!=0;return true;
                // The sender's inversion is undone here. The exposure lease counts as active only
                // when every fin is down.
                case RareId.Gloamhull:lodeFins=(bits&15)^15;LodeWireLease(ref lodeExpose,lodeFins==0);return true;
            }
            return false;
        }

        void LodeRareTick(float dt,Player t)
        {
            // The leash is reset to 40 on every tick that gets past the guard.
            if(!LodeLive||!t||t.ghost)return;leashR=40f;
            // The lodeSecond latch makes the half-health phase fire once per enemy.
            if(!lodeSecond&&HpFrac<.5f)
            {
                lodeSecond=true;
                // The i&1 bit picks the x side and i<2 picks the z side. This places the four
                // Lodehounds at (-3,-3), (3,-3), (-3,3) and (3,3).
                if(rareId==RareId.Gravemoor){lodeAnchor=Time.time+8f;for(int i=0;i<4;i++)LodeSpawn(EnemyKind.Lodehound,Pos+new Vector3((i&1)==0?-3:3,0,i<2?-3:3),0,0);}
                if(rareId==RareId.Borealis && !lodeMirror)
                {
                    // The mirror copy has quarter health and suppressed map motes.
                    Vector3 at=LodeSafe(Pos+transform.right*3f);int lv=level;var root=WorldGen.Root;
                    // Position, level and world root are captured before the deferred spawn. The
                    // spawn is dropped if this enemy is gone or no longer live, or if the world
                    // root has changed. The copy is marked as already in its second phase, so it
                    // never splits again.
                    Spawner.Later(()=>{ if(!this||!LodeLive||WorldGen.Root!=root)return; var m=Spawn(EnemyKind.AuroraKite,at,lv,false,corrupted,RareId.Borealis);m.lodeMirror=true;m.lodeMirrorOwner=this;m.lodeSecond=true;m.maxHp*=.25f;m.hp=m.maxHp;m.LodeSuppressMotes=true;m.Aggro(); });
                }
            }
            // A mirror whose owner is missing or dead absorbs itself unless an attachment is still
            // pending.
            if(lodeMirror && (!lodeMirrorOwner || lodeMirrorOwner.dead) && !LodePendingAttachment)LodeAbsorb();
            // Once the exposure window passes, all four fins regrow and their damage tallies
            // reset.
            if(rareId==RareId.Gloamhull && lodeFins==0 && Time.time>lodeExpose){lodeFins=15;for(int i=0;i<4;i++)lodeFinDamage[i]=0;}
        }
        void LodeRareDamage(ref Hit h)
        {
            // Only direct, non-DoT hits from a non-ghost source count toward Gloamhull's fins, and
            // only while at least one fin remains.
            if(rareId!=RareId.Gloamhull||lodeFins==0||h.isDot||!h.source||Ghosts.Is(h.source))return;
            // The quadrant comes from the source's direction in the boss's local space: 1 if x is
            // positive or zero, plus 2 if z is negative. A source behind and to the right gives 3.
            Vector3 q=transform.InverseTransformDirection(h.source.Pos-Pos);int f=(q.x<0?0:1)+(q.z<0?2:0);
            // A hit on an already broken fin is ignored. Frost, or a brittle boss, scales the
            // damage by 10/7, so 70 frost counts as 100.
            if((lodeFins&(1<<f))==0)return;lodeFinDamage[f]+=h.amount*(h.element==Element.Frost||LodeRule.Brittle(this)?10f/7f:1);
            // A fin breaks at 10% of maxHp; with 1000 maxHp that is 100 accumulated damage. Losing
            // the last fin exposes the boss for 6 seconds and stuns it for at least 0.8 seconds.
            if(lodeFinDamage[f]>=maxHp*.1f){lodeFins&=~(1<<f);if(lodeFins==0){lodeExpose=Time.time+6;stunT=Mathf.Max(stunT,.8f);}}
        }
        bool LodeRareChase(Player p,Vector3 to,float dist,float dt,ref Vector3 desired,ref float spdMul)
        {
            if(!LodeLive)return true;
            if(lodeMirror && LodePendingAttachment){desired=Vector3.zero;spdMul=0;return true;}
            // Galvane, Borealis and the Upturned King kite; the others close to attack range.
            desired=(rareId==RareId.Galvane||rareId==RareId.Borealis||rareId==RareId.UpturnedKing)?Kite(to,dist,8,RmWideAfter,dt,ref spdMul):Approach(to,dist,attackRange,dt,ref spdMul);
            if(atkCd>0||busy)return true;
            // The counter advances on every attack opportunity, even when the chosen token is
            // refused. A refusal then falls through to the final branch.
            int sel=lodeRareCycle++%3;
            switch(rareId)
            {
                // The slam centre is the player's position at cast time, not at impact. The prop
                // left there gets weight 10.
                case RareId.Gravemoor:if(sel==0&&LodeToken(true,.30f))StartCoroutine(LodeIsleSwing());else if(sel==1&&LodeToken(true,1.4f)){Vector3 c=p.Pos;BeginAttack(to);tg=Telegraph.Circle(c,5,1.4f,TgColor,()=>{if(!LodeLive)return;LodeArea(c,5,2,14,1);var pr=LodeProp.Make(this,7,c,Vector3.forward,3,6);if(pr)pr.weight=10;LodeFinish(2.2f);},this,LodeAttackHit(2,14,0,0,0,false,null,0));}
                    else LodeLane(p,14,3,.9f,TallyWalk,RmWideAfter,false,0,0);break;
                // The fallback reverses buoys for 10 seconds, which LodeBuoysReversed reports to
                // other code.
                case RareId.Ninefathom:if(sel==0&&LodeToken(true,.9f)){lodeSubmerged=true;lodeCd=6;LodeProp.Make(this,5,p.Pos,Vector3.forward,RmWideAfter,5);LodeSpawn(EnemyKind.Ironshoal,Pos+transform.right*3,0,0);LodeSpawn(EnemyKind.Ironshoal,Pos-transform.right*3,0,0);StartCoroutine(LodeRareRings(p.Pos));}
                    else if(sel==1&&LodeToken(true,TallyWalk))StartCoroutine(LodeBreachArc(p));else {lodeReverseUntil=Time.time+10;LodeFinish(.8f);}break;
                // Lattice is tried on two of the three selections; the bolt covers the third and
                // any refused token.
                case RareId.Galvane:if(sel!=2&&LodeToken(true,.40f))StartCoroutine(LodeLattice(p.Pos));else LodeBolt(p,22,.5f,1,5);break;
                case RareId.Borealis:if(sel==0&&LodeToken(true,1f))StartCoroutine(LodeCurtainFall(p.Pos));else if(sel==1&&LodeToken(true,TallyWalk))StartCoroutine(LodePolarCrown(p.Pos));else LodeLane(p,RmWideAfter,3,.9f,1.6f,6,true,0,0);break;
                // Selections 1 and 2 need no token. Selection 1 only starts a 6-second window and
                // shows a 15-unit circle with no callback. Selection 2 places four acolytes 4
                // units out at 90° steps.
                case RareId.UpturnedKing:if(sel==0&&LodeToken(false,1f)){Vector3 c=p.Pos;BeginAttack(to);tg=Telegraph.Circle(c,3,1,TgColor,()=>{if(!LodeLive)return;LodeArea(c,3,TallyWalk,6,0);LodeProp.Make(this,7,c,Vector3.forward,TallyWalk,4);LodeFinish(1.5f);},this,LodeAttackHit(TallyWalk,6,0,0,0,false,null,0));}
                    else if(sel==1){lodeUntil=Time.time+6;Telegraph.Circle(Pos,15,1,TgColor);LodeFinish(3);}else {for(int i=0;i<4;i++)LodeSpawn(EnemyKind.PlumbAcolyte,Pos+Quaternion.Euler(0,i*90,0)*Vector3.forward*4,0,0);LodeFinish(3);}break;
                // The cone direction and origin are frozen at cast time. The second branch rings
                // the player with six 60°-spaced circles 3 units out, and spawns a Scrapgnaw 4
                // units from the boss toward each one.
                case RareId.Gloamhull:if(sel==0&&LodeToken(true,2.5f)){Vector3 d=Flat(to),o=Pos;BeginAttack(d);LodeProp.Make(this,5,Pos,Vector3.forward,14,2.5f);tg=Telegraph.Cone(o,d,5,120,2.5f,TgColor,()=>{if(!LodeLive)return;Combat.Cone(o,d,5,120,Team.Enemy,u=>LodeHit(u,2,d,8,0,0));LodeFinish(2);},this,LodeAttackHit(2,8,0,0,0,false,d,0));}
                    else if(sel==1&&LodeToken(false,.8f)){BeginAttack(to);for(int i=0;i<6;i++){Vector3 at=p.Pos+Quaternion.Euler(0,i*60,0)*Vector3.forward*3;LodeSpawn(EnemyKind.Scrapgnaw,LodeSafe(Pos+(at-Pos).normalized*4),0,0);Telegraph.Circle(at,1.8f,.8f,TgColor,()=>{if(LodeLive)LodeArea(at,1.8f,1,3,0);},this,LodeAttackHit(1,3,0,0,0,false,null,0));}LodeFinish(2f);}
                    else LodeLane(p,16,4,1.1f,1.5f,10,true,.5f,0);break;
            }
            return true;
        }
        /// <summary>
        /// The ring follows transform.forward, so it turns with the boss between steps. If a
        /// telegraph disappears before its callback sets done, the loop stops. LodeFinish runs
        /// however the loop ends.
        /// </summary>
        IEnumerator LodeIsleSwing()
        {
            busy=true;BeginAttack(Player.I?Player.I.Pos-Pos:transform.forward);
            for(int i=0;i<8&&LodeLive&&!Stunned;i++)
            {
                Vector3 c=Pos+Quaternion.Euler(0,i*45,0)*transform.forward*7f;bool done=false;
                tg=Telegraph.Circle(c,2.5f,.3f,TgColor,()=>{done=true;if(LodeLive)LodeArea(c,2.5f,TallyWalk,14,1);},this,LodeAttackHit(TallyWalk,14,0,0,0,false,null,0));
                while(!done&&tg&&LodeLive&&!Stunned)yield return null;if(!done)break;
            }
            LodeFinish(2);
        }
        /// <summary>
        /// The radii grow 2, 4, 6, resolved one after another around the same captured centre.
        /// </summary>
        IEnumerator LodeRareRings(Vector3 centre)
        {
            busy=true;BeginAttack(centre-Pos);
            for(int i=0;i<3&&LodeLive&&!Stunned;i++)
            {
                float r=2+i*2;bool done=false;
                tg=Telegraph.Circle(centre,r,.75f,TgColor,()=>{done=true;if(LodeLive)LodeArea(centre,r,TallyWalk,5,0);},this,LodeAttackHit(TallyWalk,5,0,0,0,false,null,0));
                while(!done&&tg&&LodeLive&&!Stunned)yield return null;if(!done)break;
            }
            LodeFinish(3);
        }
        /// <summary>
        /// Each of the three arcs targets the player's current position and moves the boss there on
        /// resolve. Surfacing afterwards clears the submerged state and sets a 2-second lodeExpose.
        /// </summary>
        IEnumerator LodeBreachArc(Player p)
        {
            busy=true;
            for(int i=0;i<3&&LodeLive&&!Stunned&&p&&!p.dead;i++)
            {
                var n=LodeSafe(p.Pos);BeginAttack(n-Pos);bool done=false;
                tg=Telegraph.Circle(n,4,TallyWalk,TgColor,()=>{done=true;if(LodeLive){transform.position=LodeSafe(n);LodeArea(n,4,1.7f,7,0);}},this,LodeAttackHit(1.7f,7,0,0,0,false,null,0));
                while(!done&&tg&&LodeLive&&!Stunned)yield return null;if(!done)break;
            }lodeSubmerged=false;lodeExpose=Time.time+2f;LodeFinish(2.5f);
        }
        /// <summary>
        /// Props go on the six vertices of a hexagon with radius 8. Each edge of that hexagon is
        /// also 8 long, matching the rectangle length. The central circle runs only if the boss is
        /// still live and not stunned.
        /// </summary>
        IEnumerator LodeLattice(Vector3 centre)
        {
            busy=true;BeginAttack(centre-Pos);
            for(int i=0;i<6;i++){var p=centre+Quaternion.Euler(0,i*60,0)*Vector3.forward*8f;LodeProp.Make(this,0,LodeSafe(p),Vector3.forward,3,8);}
            for(int i=0;i<6&&LodeLive&&!Stunned;i++)
            {
                var a=centre+Quaternion.Euler(0,i*60,0)*Vector3.forward*8f;var b=centre+Quaternion.Euler(0,(i+1)*60,0)*Vector3.forward*8f;var d=Flat(b-a);bool done=false;
                tg=Telegraph.Rect(a,d,8,1.4f,.4f,TgColor,()=>{done=true;if(LodeLive)Combat.Rect(a,d,8,1.4f,Team.Enemy,u=>LodeHit(u,TallyWalk,d,3,0,0));},this,LodeAttackHit(TallyWalk,3,0,0,0,false,d,0));
                while(!done&&tg&&LodeLive&&!Stunned)yield return null;if(!done)break;
            }
            if(LodeLive&&!Stunned){bool done=false;tg=Telegraph.Circle(centre,3,.7f,TgColor,()=>{done=true;if(LodeLive)LodeArea(centre,3,1.5f,5,0);},this,LodeAttackHit(1.5f,5,0,0,0,false,null,0));while(!done&&tg&&LodeLive&&!Stunned)yield return null;}
            LodeFinish(2.5f);
        }
        IEnumerator LodeCurtainFall(Vector3 centre)
        {
            busy=true;var d=Flat(centre-Pos);var side=Vector3.Cross(Vector3.up,d);BeginAttack(d);
            // The three lanes sit 4 units apart across the approach. Each is 20 long and starts 10
            // behind its centre point. Their resolve callbacks are empty; only the LodeAttackHit
            // argument carries damage figures.
            for(int i=-1;i<=1;i++){var c=centre+side*i*4f;Telegraph.Rect(c-d*10f,d,20,2,1,TgColor,()=>{},this,LodeAttackHit(1,3,0,0,0,false,side,0));}
            float e=0;while(e<1&&LodeLive&&!Stunned){e+=Time.deltaTime;yield return null;}LodeFinish(2);
        }
        IEnumerator LodePolarCrown(Vector3 centre)
        {
            // One of the eight octagon edges is left open, chosen from the low bits of netId;
            // netId 13 leaves edge 5 open.
            busy=true;BeginAttack(centre-Pos);int gap=netId&7;
            for(int i=0;i<8;i++) if(i!=gap)
            {
                Vector3 a=centre+Quaternion.Euler(0,i*45,0)*Vector3.forward*8f,b=centre+Quaternion.Euler(0,(i+1)*45,0)*Vector3.forward*8f,d=Flat(b-a);
                Telegraph.Rect(a,d,(b-a).magnitude,.6f,TallyWalk,TgColor,()=>{if(LodeLive&&!Stunned)LodeProp.Make(this,1,(a+b)*.5f,d,(b-a).magnitude,3);});
            }
            float e=0;while(e<TallyWalk&&LodeLive&&!Stunned){e+=Time.deltaTime;yield return null;}LodeFinish(2);
        }
        public void LodeRemoteMechanic(Player p,int mechanic,Vector3 at,float scalar,string sender,System.Action<int,Vector3> counter=null,bool? crownedAtHit=null)
        {
            if(!LodeMechanicPeer(p,sender))return;
            // When no crown state from the hit time is supplied, the player's current Lodestar
            // flag is used.
            if(mechanic==1 && kind==EnemyKind.Hookwright)StartCoroutine(LodeHookCore(p,sender,counter,crownedAtHit??p.Lodestar,0));
            else if(mechanic==2 && kind==EnemyKind.Underhang){ if(p.Lodestar)counter?.Invoke(2,p.Pos); else StartCoroutine(LodeLedgePullCore(p,sender)); }
        }
        /// <summary>
        /// Only the local, living, non-ghost player on this map qualifies. A null sender means a
        /// locally run enemy, which must be live. Otherwise the enemy must be a puppet owned by
        /// that sender.
        /// </summary>
        bool LodeMechanicPeer(Player p,string sender)=>p&&p==Player.I&&!p.dead&&!p.ghost&&World.Map==MapId.LodestarReaches&&!dead&&!illusion&&soulMode==SoulMode.None&&(sender==null?LodeLive:puppet&&!string.IsNullOrEmpty(sender)&&ownerId==sender);
        Enemy LodeHookAnchor(string sender)
        {Enemy b=null;int bw=-1;for(int i=0;i<Active.Count;i++){Enemy n=Active[i];if(sender==null?!LodePartner(n):!(n&&n!=this&&LodeRule.Known(n)&&!n.isProp&&n.ownerId==sender))continue;if((n.Pos-Pos).sqrMagnitude>144f)continue;int w=LodeRule.Weight(n);if(w>bw||(w==bw&&(!b||n.netId<b.netId))){b=n;bw=w;}}return b;}
        IEnumerator LodeHookCore(Player p,string sender,System.Action<int,Vector3> counter,bool crownedAtHit,int ticket)
        {
            // A quarter-second windup during which a dash cancels the hook.
            float wait=0f;while(wait<.25f&&LodeMechanicPeer(p,sender)){if(p.IsDashing)yield break;wait+=Time.deltaTime;yield return null;}
            if(!LodeMechanicPeer(p,sender)||p.IsDashing)yield break;
            if(crownedAtHit)
            {
                if(sender==null)LodeOwnedCounter(1,p.Pos,ticket);else counter?.Invoke(1,p.Pos);
                yield break;
            }
            // The pull happens only when the anchor outweighs the player.
            var anchor=LodeHookAnchor(sender);if(!anchor||LodeRule.Weight(anchor)<=LodeRule.Weight(p))yield break;
            float e=0f;while(e<.5f&&LodeMechanicPeer(p,sender)&&anchor&&!anchor.dead&&anchor.ownerId==ownerId&&!p.Lodestar)
            {
                if(p.IsDashing)break;
                // Steps are capped at 0.05 seconds and at the remaining budget. With a 0.1-second
                // frame and e at 0.48, the step is 0.02.
                float step=Mathf.Min(Mathf.Min(Time.deltaTime,.05f),.5f-e);bool hit;Vector3 pull=anchor.Pos-p.Pos;pull.y=0;
                p.transform.position=World.Move(p.Pos,Vector3.ClampMagnitude(pull,RmWideAfter*step),p.radius,out hit);e+=step;yield return null;
            }
        }
        IEnumerator LodeLedgePullCore(Player p,string sender)
        {
            // Drags the player horizontally toward this enemy at 6 units per second for at most
            // half a second. It stops if the player gains Lodestar or dashes.
            float e=0f;while(e<.5f&&LodeMechanicPeer(p,sender)&&!p.Lodestar&&!p.IsDashing)
            {
                float step=Mathf.Min(Mathf.Min(Time.deltaTime,.05f),.5f-e);bool hit;Vector3 pull=Pos-p.Pos;pull.y=0;
                p.transform.position=World.Move(p.Pos,Vector3.ClampMagnitude(pull,6f*step),p.radius,out hit);e+=step;yield return null;
            }
        }
        /// <summary>
        /// Yields the ticket of the hit Telegraph is resolving, or 0 when that hit came from
        /// another source.
        /// </summary>
        int LodeCurrentTicket()=>Telegraph.ResolvingLodeHit is Hit h&&h.source==this?h.lodeTicket:0;
        public void LodeOwnedCounter(int mechanic,Vector3 heroAt,int ticket=0)
        {
            // Rejects non-finite positions and anything beyond 15 units.
            if(!LodeLive||!float.IsFinite(heroAt.x)||!float.IsFinite(heroAt.z)||(heroAt-Pos).sqrMagnitude>225f)return;
            if(mechanic==1 && kind==EnemyKind.Hookwright)
            {
                // Hookwright counters reach 14 units (196 squared). A non-zero ticket must be
                // consumed through Net first, while ticket 0 skips that check.
                if((heroAt-Pos).sqrMagnitude>196f||(ticket>0 && !Net.ConsumeLodeCounter(this,ticket)))return;
                stunT=Mathf.Max(stunT,TallyWalk);StartCoroutine(LodeHookCounterTravel(heroAt));return;
            }
            if(mechanic==2 && kind==EnemyKind.Underhang)
            {
                // Underhang counters reach only 6 units (36 squared).
                if((heroAt-Pos).sqrMagnitude>36f||(ticket>0 && !Net.ConsumeLodeCounter(this,ticket)))return;
                lodeHidden=false;transform.position=LodeSafe(Pos+transform.forward*1.5f);stunT=Mathf.Max(stunT,1.5f);
            }
        }
        IEnumerator LodeHookCounterTravel(Vector3 heroAt)
        {
            // Slides toward the hero over half a second and stops early when World.Move reports a
            // block.
            Vector3 start=Pos,end=LodeSafe(heroAt);float e=0;busy=true;
            while(e<.5f&&LodeLive)
            {
                e+=Mathf.Min(Time.deltaTime,.05f);bool blocked;
                Vector3 p=Vector3.Lerp(start,end,Mathf.Clamp01(e/.5f));transform.position=World.Move(Pos,p-Pos,radius,out blocked);
                if(blocked)break;yield return null;
            }
            if(LodeLive)LodeFinish(1);
        }
    }
}
