/*
 * Implements the weight and magnetism rules for the Lodestar map through a static side table of
 * per-enemy state, created on first use and keyed by Enemy. Weight drives most of the rules: drift
 * toward heavier allies, the pull on the hero, knockback bending and collision bonuses. Its public
 * hooks cover hit scaling, elemental marks, movement offsets, knockback outcomes and deaths, and
 * all of them read that same table. Tick prunes dead entries once a second and sheds burden when a
 * stagger begins; once On turns false it wipes the table and undoes burden scaling. LodeFall
 * animates a rung-out enemy dropping away.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Jalsafen {
    public static class LodeRule {
        public static bool Anywhere, QaOff;
        /// <summary>
        /// Anywhere widens On beyond the home map, but AddBurden, Assist, MachineCredit, TryShear,
        /// IsShearLip and NoteHit's hero-hit stamp also test World.Map directly, so those parts
        /// stay limited to that map.
        /// </summary>
        public static bool On => !QaOff && (World.Map==MapId.LodestarReaches || Anywhere) && !LiveConfig.Off("lode");
        /// <summary>
        /// Timed fields hold absolute Time.time deadlines, and an effect counts as active only
        /// while its deadline is greater than now. lastHeroHit starts far in the past so Assist
        /// fails until the hero actually lands a hit.
        /// </summary>
        sealed class State {
            public float demag, magnet, brittle, crownPull, unmoor, nextDrift; public Enemy drift;
            public int scaleStacks; public float lastHeroHit = -999f; public bool staggered, ringOut;
            public int collisionFrame=-1, collisionOther;
        }
        static readonly Dictionary<Enemy,State> states=new Dictionary<Enemy,State>(256);
        static readonly List<Enemy> expired=new List<Enemy>(256);
        static float cleanupAt;
        /// <summary>
        /// Get creates entries, while Try only reads; Try also rejects destroyed Unity objects
        /// through their overloaded bool test.
        /// </summary>
        static State Get(Enemy e){State s;if(!states.TryGetValue(e,out s)){s=new State();states.Add(e,s);}return s;}
        static bool Try(Enemy e,out State s){if(!e){s=null;return false;}return states.TryGetValue(e,out s);}
        /// <summary>
        /// Owned also excludes puppets and is required wherever behaviour changes. Known admits
        /// puppets and is used for chemistry snapshots, scale upkeep and Heaviest.
        /// </summary>
        public static bool Owned(Enemy e)=>e && !e.dead && !e.puppet && !e.illusion && e.soulMode==SoulMode.None && e.team==Team.Enemy;
        public static bool Known(Enemy e)=>e && !e.dead && !e.illusion && e.soulMode==SoulMode.None && e.team==Team.Enemy;
        public static bool Demagnetized(Enemy e)=>e && Try(e,out var s) && s.demag>Time.time;
        /// <summary>
        /// Turns deadlines into remaining seconds clamped to 0..10, so a magnet deadline 3.5s ahead
        /// yields 3.5 and an expired one yields 0. RestoreChem converts them back, and a restored 0
        /// equals now, which reads as inactive.
        /// </summary>
        public static void CaptureChem(Enemy e,out float magnet,out float demag){State s=null;bool k=Known(e)&&Try(e,out s);magnet=k?Mathf.Clamp(s.magnet-Time.time,0,10):0;demag=k?Mathf.Clamp(s.demag-Time.time,0,10):0;}
        public static void RestoreChem(Enemy e,float magnet,float demag){if(!Known(e))return;State s=Get(e);s.magnet=Time.time+Mathf.Clamp(magnet,0,10);s.demag=Time.time+Mathf.Clamp(demag,0,10);}
        public static bool Brittle(Unit u)=>u&&(u.frozen||(u.slowT>0&&u.slowAmt>0)||u is Enemy e&&Try(e,out var s)&&s.brittle>Time.time);
        public static bool CanReceive(Enemy e)=>On && Known(e) && !e.LodeInCurtain && !e.LodeNoMotes && !e.LodeSuppressMotes && !Demagnetized(e);
        public static float TelegraphScale(Enemy e)=>On && e && e.lodeAscended ? 1.15f:1f;
        public static int Weight(Unit u){
            if(!u)return 0;
            // Player weight: 0 while weightless, 12 when wearing Lodestar with the rule on,
            // otherwise 4 plus ascent clamped to 5, so ascent 7 gives 9.
            if(u is Player p)return p.LodeWeightless?0:p.Lodestar&&On?12:4+(On?Mathf.Clamp(p.ascent,0,5):0);
            if(u is Boss)return 15;
            if(u is Enemy.LodeProp prop)return prop.weight;
            if(u is LodeMachine machine)return LodeWorks.Weight(machine.index);
            if(!(u is Enemy e))return 0;
            if(On&&e.LodeInCurtain)return 0;
            if(On&&Demagnetized(e))return 1;

            // Order matters: curtain and demagnetized checks come before everything, rule-off
            // returns only the base, and an override of 0 returns 0 without bonuses. Example: base
            // 4, elite +3, burden 2, magnetized +3 and zero scale weight gives 12.
            int kindWeight=e.rare?10:Enemy.LodeBaseWeight(e.kind);
            if(!e.IsLode)kindWeight=e.isBoss?15:3;
            if(!On)return kindWeight;
            if(e.LodeWeightOverride>=0)kindWeight=e.LodeWeightOverride;
            if(e.LodeWeightOverride==0)return 0;
            bool magnetized=Try(e,out var chem)&&chem.magnet>Time.time;
            return Mathf.Max(0,kindWeight+(e.elite&&!e.rare?3:0)+Mathf.Clamp(e.lodeBurden,0,5)+(e.lodeAscended?3:0)+(e.lodeborn?1:0)+e.LodeExtraWeight+(magnetized?3:0)+LodeWorks.ScaleWeight(e.Pos));
        }
        /// <summary>
        /// Returns the heaviest unit within radius, or null when none is in range. Ties go to the
        /// smaller squared distance (0.001 tolerance), then to the lower hash code. The player
        /// seeds the search, and the last loop adds props, machines and bosses from Unit.All.
        /// </summary>
        public static Unit Heaviest(Vector3 center, float radius, Unit ignore=null){
            Unit found=null;int best=-1,id=int.MaxValue;float d=float.MaxValue,r2=radius*radius;
            Player p=Player.I;if(p&&!p.dead&&!p.ghost&&p!=ignore){float h=(p.Pos-center).sqrMagnitude;if(h<=r2){found=p;best=Weight(p);d=h;id=p.GetHashCode();}}
            for(int i=0;i<Enemy.Active.Count;i++){Enemy e=Enemy.Active[i];if(!Known(e)||e==ignore)continue;float dd=(e.Pos-center).sqrMagnitude;if(dd>r2)continue;int w=Weight(e),eid=e.GetHashCode();if(w>best||(w==best&&(dd<d-0.001f||(Mathf.Abs(dd-d)<0.001f&&eid<id)))){found=e;best=w;d=dd;id=eid;}}
            for(int i=0;i<Unit.All.Count;i++){Unit u=Unit.All[i];if(!u||u.dead||u==ignore||(!(u is Enemy.LodeProp) && !(u is LodeMachine) && !(u is Boss)))continue;float dd=(u.Pos-center).sqrMagnitude;int w=Weight(u),uid=u.GetHashCode();if(dd>r2||!(w>best||(w==best&&(dd<d-0.001f||(Mathf.Abs(dd-d)<0.001f&&uid<id)))))continue;found=u;best=w;d=dd;id=uid;}
            return found;
        }
        /// <summary>
        /// Multipliers stack in order. Example with default config and zero scale damage: attacker
        /// burden 3 gives 1.18, defender burden 5 gives 0.75, product 0.885. The defender factor is
        /// floored at 0.1.
        /// </summary>
        public static void PreHit(Unit target, ref Hit h){
            if(!On||!target||Ghosts.Is(h.source))return;
            if(h.source is Enemy a&&Owned(a)&&!h.lodeOutgoingBaked)h.amount*=1+a.lodeBurden*LiveConfig.F("lode.burdenDmg",0.06f,0,.2f)+LodeWorks.ScaleDamage(a.Pos);
            if(target is Enemy t&&Owned(t)){
                h.amount*=Mathf.Max(.1f,1-t.lodeBurden*LiveConfig.F("lode.burdenDr",0.05f,0,.15f));
                if(Try(t,out var s)&&s.unmoor>Time.time)h.amount*=1+LiveConfig.F("lode.unmoorDmg",0.2f,0,1f);
                if(WorldEvents.LodePacked(t))h.amount*=1.15f;
            }
            if(h.source==Player.I&&WorldEvents.LodeOvercharged(Player.I))h.amount*=1.25f;
        }
        /// <summary>
        /// Stamps lastHeroHit only for positive, player-sourced damage on the home map, then
        /// forwards every qualifying hit to Enemy.LodeMechanicHit.
        /// </summary>
        public static void NoteHit(Unit target, Hit h){if(!On||!target||h.amount<=0||Ghosts.Is(h.source))return;if(World.Map==MapId.LodestarReaches&&target is Enemy t&&h.source==Player.I&&Player.I&&!Player.I.ghost)Get(t).lastHeroHit=Time.time;Enemy.LodeMechanicHit(target,h);}
        /// <summary>
        /// With the rule off or on another map every kill counts. Otherwise the hero must have hit
        /// within lode.assist seconds (default 8), and an enemy with no state entry fails.
        /// </summary>
        public static bool Assist(Enemy victim)=>!On||World.Map!=MapId.LodestarReaches||(Try(victim,out var s)&&Time.time-s.lastHeroHit<=LiveConfig.F("lode.assist",8,0,20));
        /// <summary>
        /// Stamps both hit clocks so a machine kill passes Assist as if the hero struck last.
        /// </summary>
        public static void MachineCredit(Enemy victim){if(!On||World.Map!=MapId.LodestarReaches||!Known(victim)||!Player.I||Player.I.ghost)return;victim.localHitT=Time.time;Get(victim).lastHeroHit=Time.time;}

        public static void AddAscent(Player p,int count){if(p&&!p.ghost&&p==Player.I)p.AddAscent(count);}
        public static void Weightless(Player p,float seconds){if(p&&!p.ghost&&p==Player.I&&On)p.LodeSetWeightless(seconds);}
        /// <summary>
        /// Burden is capped at 5, and reaching 5 marks the enemy ascended, which adds 3 weight and
        /// a larger telegraph.
        /// </summary>
        public static void AddBurden(Enemy e,int count){if(count<=0||!Owned(e)||!CanReceive(e)||World.Map!=MapId.LodestarReaches)return;e.lodeBurden=Mathf.Clamp(e.lodeBurden+count,0,5);e.lodeAscended=e.lodeBurden>=5;UpdateScale(e,Get(e));Hud.Tip("lode_burden","BURDEN","Pink stars make monsters heavier and stronger. Stagger them to shake a star loose.","ff5cc8");}
        /// <summary>
        /// Removes at most the burden carried and releases that many motes just above the enemy.
        /// </summary>
        public static void ShedBurden(Enemy e,int count=1){if(!Owned(e)||e.lodeBurden<=0||count<=0)return;int shed=Mathf.Min(count,e.lodeBurden);e.lodeBurden-=shed;e.lodeAscended=e.lodeBurden>=5;UpdateScale(e,Get(e));LodeMotes.Release(e.Pos+Vector3.up*.6f,shed,e,.35f);}
        /// <summary>
        /// Divides out the applied factor before applying the new one, so 2 to 5 stacks multiplies
        /// by 1.30/1.12, about 1.161. scaleStacks records what is applied, which makes repeat calls
        /// no-ops and lets a missing visual catch up later.
        /// </summary>
        static void UpdateScale(Enemy e,State s){if(!e.visual||s.scaleStacks==e.lodeBurden)return;float remove=1+s.scaleStacks*.06f,add=1+e.lodeBurden*.06f;e.visual.localScale*=add/remove;s.scaleStacks=e.lodeBurden;}
        public static void Tick(float dt){
            // Runs ClearState only once, since the table is empty afterwards.
            if(!On){if(states.Count>0)ClearState();return;}
            // Dead keys are gathered first because a Dictionary cannot be modified while it is
            // enumerated.
            if(Time.time>=cleanupAt){cleanupAt=Time.time+1;expired.Clear();foreach(var kv in states)if(!kv.Key||kv.Key.dead)expired.Add(kv.Key);for(int i=0;i<expired.Count;i++)states.Remove(expired[i]);}
            // s.staggered holds last frame's value, so a stagger sheds one star on its first frame
            // however long it lasts.
            for(int i=0;i<Enemy.Active.Count;i++){Enemy e=Enemy.Active[i];if(!Known(e)||!e.IsLode)continue;State s=Get(e);UpdateScale(e,s);if(Owned(e)){bool staggered=e.Staggered;if(staggered&&!s.staggered)ShedBurden(e);s.staggered=staggered;}}
        }

        /// <summary>
        /// Returns a flat pull direction scaled by strength. It is zero while the enemy is disabled
        /// or rooted, or within attackRange+1 of the player.
        /// </summary>
        public static Vector3 Drift(Enemy e,float dt){
            if(!On||!Owned(e)||e.Stunned||e.Staggered||e.NetAttacking||e.NetCodeShown==3||e.rootT>0)return Vector3.zero;
            Player p=Player.I;if(p&&(e.Pos-p.Pos).sqrMagnitude<(e.attackRange+1)*(e.attackRange+1))return Vector3.zero;
            State s=Get(e);int w=Weight(e);Vector3 pull=Vector3.zero;
            // Crown pull applies only to light (weight 5 or less), non-elite, non-rare enemies
            // within 9 units with a clear path, and it stamps crownPull for CrownPulled.
            if(p&&!p.dead&&p.Lodestar&&!e.elite&&!e.rare&&w<=5&&(p.Pos-e.Pos).sqrMagnitude<9*9&&Nav.LineOpen(e.Pos,p.Pos,Nav.SizeOf(e.radius),false,false)){
                pull=Flat(p.Pos-e.Pos).normalized*LiveConfig.F("lode.crownPull",0.8f,0,2);s.crownPull=Time.time;
            }else{
                // Retargets every 0.25s or when the target is lost: the heaviest strictly heavier
                // owned enemy within lode.pullR in the same pack, nearest on ties, with a clear
                // path.
                if(Time.time>=s.nextDrift||!s.drift||s.drift.dead){
                    s.nextDrift=Time.time+.25f;s.drift=null;int best=w;float bd=float.MaxValue,pr=LiveConfig.F("lode.pullR",10f,0,14);pr*=pr;
                    for(int i=0;i<Enemy.Active.Count;i++){Enemy o=Enemy.Active[i];if(!Owned(o)||o==e||(e.pack!=null&&o.pack!=e.pack))continue;float d=(e.Pos-o.Pos).sqrMagnitude;int ow=Weight(o);if(d>pr||ow<=w||!(ow>best||(ow==best&&d<bd))||!Nav.LineOpen(e.Pos,o.Pos,Nav.SizeOf(e.radius),false,false))continue;best=ow;bd=d;s.drift=o;}
                }
                if(s.drift&&!s.drift.dead){
                    // Strength is pull times the weight gap, capped: a gap of 3 gives 1.05, and a
                    // gap of 5 gives 1.75 capped to 1.4. A magnetized target doubles it after the
                    // cap, up to 2.8.
                    float scale=Mathf.Min(LiveConfig.F("lode.pullCap",1.4f,0,3),LiveConfig.F("lode.pull",0.35f,0,1)*Mathf.Max(0,Weight(s.drift)-w));
                    if(Try(s.drift,out var o)&&o.magnet>Time.time)scale*=2f;
                    pull=Flat(s.drift.Pos-e.Pos).normalized*scale;
                }
            }
            // Only the ally pull is inverted; LodeWorks attraction is added unflipped.
            if(Enemy.LodeInverted(e.Pos))pull=-pull;
            return pull+LodeWorks.Attraction(e.Pos,e.radius);
        }
        /// <summary>
        /// Pulls the hero toward the heaviest owned enemy within 7 units (49 squared). A boss
        /// replaces that enemy only if strictly heavier. Nothing happens while dashing or for 0.4s
        /// after a dash.
        /// </summary>
        public static Vector3 HeroPull(Player p,float dt){
            if(!On||!p||p!=Player.I||p.ghost||p.dead||p.Lodestar||p.IsDashing||Time.time-p.dashEndTime<.4f)return Vector3.zero;
            Unit target=null;int best=-1;float d=49;
            for(int i=0;i<Enemy.Active.Count;i++){Enemy e=Enemy.Active[i];if(!Owned(e))continue;float dd=(e.Pos-p.Pos).sqrMagnitude;int w=Weight(e);if(dd>49||!(w>best||(w==best&&dd<d)))continue;best=w;d=dd;target=e;}
            Boss b=Boss.I;if(b&&!b.dead&&(b.Pos-p.Pos).sqrMagnitude<=49&&Weight(b)>best)target=b;
            if(!target||Weight(target)-Weight(p)<3||!Nav.LineOpen(p.Pos,target.Pos,Nav.SizeOf(p.radius),false,false))return Vector3.zero;
            // Needs a gap of at least 3. Example: hero 4 against target 10 gives 0.2*6 = 1.2,
            // capped to 0.9, and halved to 0.45 when the hero is not Free.
            float m=Mathf.Min(LiveConfig.F("lode.heroPullCap",0.9f,0,2),LiveConfig.F("lode.heroPull",0.2f,0,.5f)*(Weight(target)-Weight(p)));
            if(p.state!=Player.State.Free)m*=.5f;
            return Flat(target.Pos-p.Pos).normalized*m;
        }
        /// <summary>
        /// Curves player knockbacks of speed 4 or more toward a heavier enemy within 6 units that
        /// lies ahead of knockDir.
        /// </summary>
        public static void Bend(ref Vector3 knockDir,float speed,Enemy target,Unit source){
            if(!On||speed<4||!Owned(target)||target.LodeMoored||!(source is Player p)||p.ghost||p!=Player.I)return;
            Enemy best=null;float bd=36;int tw=Weight(target);
            bool tuned=false;
            // With Lodestar and the needle, the north target wins if it is ahead and within range.
            // tuned then makes the loop skip every other candidate, and this branch does no path
            // check.
            if(p.Lodestar&&LodeMythics.HasNeedle(p)&&LodeMythics.NorthTarget is Enemy tuneTarget&&Owned(tuneTarget)&&tuneTarget!=target&&Weight(tuneTarget)>tw){
                Vector3 raw=tuneTarget.Pos-target.Pos;float rd=raw.sqrMagnitude;
                if(rd<=36f&&Vector3.Dot(raw,knockDir)>0f){best=tuneTarget;tuned=true;}
            }
            for(int i=0;i<Enemy.Active.Count;i++){Enemy o=Enemy.Active[i];if(!Owned(o)||o==target||Weight(o)<=tw)continue;Vector3 off=Flat(o.Pos-target.Pos);float d=off.sqrMagnitude;if(tuned||d>=bd||Vector3.Dot(off,knockDir)<=0||!Nav.LineOpen(target.Pos,o.Pos,Nav.SizeOf(target.radius),false,false))continue;best=o;bd=d;}
            if(!best)return;
            float degrees=p.Lodestar||p.Has(Power.MeridianNeedle)?60:LiveConfig.F("lode.bend",35,0,60);
            // Meridian Needle grants an explicit 60 degree choice; the ordinary active bend remains 35.
            knockDir=Vector3.RotateTowards(knockDir,Flat(best.Pos-target.Pos).normalized,degrees*Mathf.Deg2Rad,0).normalized;
            Hud.Tip("lode_bend","BEND","Your knockbacks curve toward heavier monsters. Crash them together for extra damage.","ff5cc8");
        }
        /// <summary>
        /// Fires only when b is heavier than a and the source is a player. Both take max(1,
        /// h.amount*lode.collide), so 40 damage at the default gives 10 each with a 0.6s stun, and
        /// b sheds one star.
        /// </summary>
        public static void Collide(Enemy a,Enemy b,Hit h){
            if(!On||!Owned(a)||!Owned(b)||a.LodeMoored||b.LodeMoored||a==b||!(h.source is Player)||Ghosts.Is(h.source)||Weight(b)<=Weight(a))return;
            State s=Get(a);int otherKey=b.GetHashCode();
            // Stops the same pair from colliding twice in one frame.
            if(s.collisionFrame==Time.frameCount&&s.collisionOther==otherKey)return;
            s.collisionFrame=Time.frameCount;s.collisionOther=otherKey;
            Hit extra=new Hit{amount=Mathf.Max(1,h.amount*LiveConfig.F("lode.collide",0.25f,0,1)),source=h.source,unblockable=true,stun=.6f,sfx="",element=Element.Physical};
            a.Damage(extra);b.Damage(extra);ShedBurden(b);Fx.Ring((a.Pos+b.Pos)*.5f,LodeKit.Pink,.3f,12,3,false,.1f);
        }
        public static void Chem(Unit u, Element el, ref Hit h){
            // DoT ticks never mark. Fire and arcane overwrite each other: fire sets 4s
            // demagnetized, which makes the weight 1 and blocks motes; arcane sets 4s magnetized,
            // which adds +3 weight and doubles pull toward this enemy.
            if(!On||!(u is Enemy e)||!Owned(e)||h.isDot||Ghosts.Is(h.source))return;State s=Get(e);
            if(el==Element.Fire){s.demag=Time.time+4;s.magnet=0;e.LodeDemagnetize();}
            else if(el==Element.Arcane){s.magnet=Time.time+4;s.demag=0;}
            else if(el==Element.Frost)s.brittle=Time.time+Mathf.Max(1,h.slowDur);
        }
        public static float CrownLootMul()=>On&&Player.I&&Player.I.Lodestar?LiveConfig.F("lode.crownLoot",1.3f,1,2):1;
        public static bool RingOut(Enemy e,Unit hero){
            // Only light (weight under 8), non-elite, non-rare, unmoored enemies qualify. ringOut
            // is set before the damage so WasRingOut already reads true during death handling.
            if(!Owned(e)||e.elite||e.rare||Weight(e)>=8||e.LodeMoored)return false;
            State s=Get(e);s.ringOut=true;e.invuln=0;
            Hud.Callout(e.Pos+Vector3.up*(e.height+.4f),"RING OUT",Art.Hex("ff5cc8"),1.4f);
            e.Damage(new Hit{amount=Mathf.Max(1e12f,e.maxHp*100),source=hero,unblockable=true,sfx=""});
            return e.dead;
        }
        public static bool WasRingOut(Enemy e)=>Try(e,out var s)&&s.ringOut;
        /// <summary>
        /// Docks are angles in degrees, around the origin, where the circular lip does not shear.
        /// LodeLipA and LodeLipB hold the endpoints of four straight lip segments.
        /// </summary>
        static readonly float[] LodeLipDocks={218,175,125,75,15,335};
        static readonly Vector3[] LodeLipA={new Vector3(-102,0,-76),new Vector3(-95.1f,0,-95.1f),new Vector3(-76,0,-102),new Vector3(-121.5f,0,-84.3f)};
        static readonly Vector3[] LodeLipB={new Vector3(-118,0,-76),new Vector3(-105,0,-105),new Vector3(-76,0,-118),new Vector3(-114.1f,0,-102.3f)};
        public static bool TryShear(Enemy e,Vector3 from,Vector3 wanted){
            if(!On||World.Map!=MapId.LodestarReaches||!Owned(e))return false;
            // Speed 4 or more gives anchor collisions first claim. A ring-out needs speed 8 or
            // more, an unwalkable destination and a start on a lip.
            if(e.knockVel.sqrMagnitude>=16&&LodeWorks.TryAnchorCollision(e,from,wanted))return true;
            if(e.knockVel.sqrMagnitude<64||World.Walkable(wanted)||!IsShearLip(from))return false;
            if(!RingOut(e,Player.I))return false;
            e.gameObject.AddComponent<LodeFall>().Begin(from,e.knockVel);Hud.Tip("lode_ringout","SHEAR LIPS","Knock a light monster across a pink-chevron edge to send it into the abyss. Elites and anchored monsters hold on.","ff5cc8");return true;
        }
        public static bool IsShearLip(Vector3 at){
            if(World.Map!=MapId.LodestarReaches)return false;
            // Within 4 units of radius 34 the answer is final, and the other shapes are never
            // checked. Example: (0,0,33) sits at 90 degrees, clear of every exclusion, so it
            // shears.
            if(Mathf.Abs(new Vector2(at.x,at.z).magnitude-34)<4){float a=Mathf.Atan2(at.z,at.x)*Mathf.Rad2Deg;if(Mathf.Abs(Mathf.DeltaAngle(a,25))<11||Mathf.Abs(Mathf.DeltaAngle(a,238))<11)return false;foreach(float dock in LodeLipDocks)if(Mathf.Abs(Mathf.DeltaAngle(a,dock))<9)return false;return true;}
            // A second ring of radius 30 around (98,-46) shears only in the arcs 280..20 and
            // 200..250.
            Vector3 o=at-new Vector3(98,0,-46);float r=new Vector2(o.x,o.z).magnitude,a2=Mathf.Repeat(Mathf.Atan2(o.z,o.x)*Mathf.Rad2Deg,360);if(Mathf.Abs(r-30)<4&&(a2>=280||a2<=20||(a2>=200&&a2<=250)))return true;
            for(int i=0;i<4;i++){
                // The projection must fall within the inner 92% of a segment, and the flat offset
                // must be between about 0.89 and 5 units, so points right on the line do not
                // count.
                Vector3 v=LodeLipB[i]-LodeLipA[i];float t=Vector3.Dot(at-LodeLipA[i],v)/v.sqrMagnitude;if(t<.04f||t>.96f)continue;
                Vector3 d=at-LodeLipA[i]-v*t;d.y=0;if(d.sqrMagnitude>=.8f&&d.sqrMagnitude<25)return true;
            }
            return false;
        }
        /// <summary>
        /// Needs at least two owned enemies drifting toward the dead one. Each is stunned for at
        /// least 0.6s, unmoored for lode.unmoorT, which boosts damage in PreHit, and loses its
        /// drift so it retargets.
        /// </summary>
        public static void Death(Enemy e){if(!e||!On)return;int carried=0;for(int i=0;i<Enemy.Active.Count;i++){Enemy o=Enemy.Active[i];if(Owned(o)&&Try(o,out var s)&&s.drift==e)carried++;}if(carried<2)return;for(int i=0;i<Enemy.Active.Count;i++){Enemy o=Enemy.Active[i];if(!Owned(o)||!Try(o,out var s)||s.drift!=e)continue;o.stunT=Mathf.Max(o.stunT,.6f);s.unmoor=Time.time+LiveConfig.F("lode.unmoorT",3,0,10);s.drift=null;}Hud.Tip("lode_unmoor","UNMOORED","When the heaviest monster falls, the pack around it loses its footing. Strike while it is vulnerable.","ff5cc8");}
        public static void Unmoor(Enemy e,float seconds){if(Owned(e)){e.stunT=Mathf.Max(e.stunT,.6f);Get(e).unmoor=Time.time+seconds;}}
        public static void Unmoored(Unit u,float seconds=3){if(u is Enemy e)Unmoor(e,seconds);}
        /// <summary>
        /// The crownPull&gt;0 test excludes enemies never crown-pulled, whose value stays 0.
        /// </summary>
        public static bool CrownPulled(Enemy e)=>Owned(e)&&Try(e,out var s)&&Time.time-s.crownPull<.3f&&s.crownPull>0;
        /// <summary>
        /// Undoes scaling only where stacks were applied, and resets burden for every tracked
        /// enemy.
        /// </summary>
        static void ClearState(){foreach(var kv in states){Enemy e=kv.Key;if(e){if(e.visual&&kv.Value.scaleStacks>0)e.visual.localScale/=1+kv.Value.scaleStacks*.06f;e.lodeBurden=0;e.lodeAscended=false;}}states.Clear();expired.Clear();}
        /// <summary>
        /// Zeroing cleanupAt makes the next Tick prune immediately.
        /// </summary>
        public static void Clear(){ClearState();QaOff=false;cleanupAt=0;}
        static Vector3 Flat(Vector3 v){v.y=0;return v;}
    }
    /// <summary>
    /// Begin must run right after AddComponent. The body then slides 3 units/s along the flattened
    /// knock direction (forward if nearly still) while dropping 12*age², which reaches 3.6 across
    /// and 17.28 down at 1.2s, when the GameObject is destroyed.
    /// </summary>
    public sealed class LodeFall : MonoBehaviour {
        Vector3 start,dir;float age;
        public void Begin(Vector3 at,Vector3 velocity){start=at;velocity.y=0;dir=velocity.sqrMagnitude>.01f?velocity.normalized:Vector3.forward;}
        void LateUpdate(){age+=Time.deltaTime;transform.position=start+dir*(age*3)+Vector3.down*(age*age*12);if(age>1.2f)Destroy(gameObject);}
    }
}
