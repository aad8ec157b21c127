/*
 * Applies the combat effects of the Lode powers for the local player through hit, kill and
 * per-frame hooks, and also counts kills per enemy kind into Hunter Rank damage tiers. Nothing
 * acts until Refresh sets Worn, which runs from the OnHit probe, from TryRelic, or when called
 * directly. Refresh also clears every effect when the owner changes or nothing is worn. All state
 * is static and shared: a pool of 256 per-target records, the rod, two undertow fields and a
 * 20-point ribbon ring. Damage dealt from here raises the dealing flag so it cannot re-enter the
 * hit hooks.
 */
using UnityEngine;

namespace Jalsafen {
  /// <summary>Powers carried by Lode loot. The clauses live in LodeRule; this file executes the
  /// spectacular half - the rod, Undertow, Borealis, moored prey.</summary>
  public static class LodeMythics {
    public static bool Worn;
    static Player owner;
    static Unit north;
    static Transform rod;
    static Mesh rodMesh, coilMesh;
    /// <summary>
    /// Throttles the OnHit refresh probe to one Refresh every 2 seconds while nothing is worn.
    /// </summary>
    static float nextProbe;
    /// <summary>
    /// Makes HandleDeath run once per unit, even when both OnKill and NotifyDeath report the same
    /// death.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<Unit> handledDeaths = new System.Collections.Generic.HashSet<Unit>();
    /// <summary>
    /// A single delegate instance reused by every RemoveWhere call in HandleDeath.
    /// </summary>
    static readonly System.Predicate<Unit> destroyedDeath = DestroyedReference;
    /// <summary>
    /// Times are absolute Time.time values; 0 or any past time counts as expired.
    /// </summary>
    sealed class TargetState {
      public Unit unit;
      public int anchors;
      public float anchorUntil, mooredUntil, arcedUntil, ribbonUntil;
      public bool consumed;
    }
    static readonly TargetState[] states = MakeStates();
    static float rodUntil, nextArc, spineUntil, nextSwallow;
    static int spineStacks, northStacks;
    struct RibbonPoint { public Vector3 position; public float until; }
    /// <summary>
    /// With one point at most every 0.2 s and a 4 s lifetime, at most 4/0.2 = 20 points are alive
    /// at once, so the ring never overwrites a live point.
    /// </summary>
    static readonly RibbonPoint[] ribbon = new RibbonPoint[20];
    static int ribbonIndex;
    static float nextRibbon, ribbonDamageAt;
    static BorealisRibbon31 ribbonLine;
    /// <summary>
    /// Alternate slots chosen by poolIndex, so a third dash replaces the oldest field.
    /// </summary>
    static readonly GroundField[] undertows = new GroundField[2];
    static int poolIndex;
    /// <summary>
    /// dealing blocks re-entry from damage dealt here; wasDashing detects the frame a dash starts
    /// or ends.
    /// </summary>
    static bool dealing, wasDashing;
    static Vector3 lastPosition;

    public static void OnHit(Player p, Unit u, float dmg, bool crit) {
      // Picks up powers gained mid-run; stats are recalculated only when the probe turns Worn on.
      if (!Worn && p && p == Player.I && !p.ghost && Time.time>=nextProbe) {
        nextProbe = Time.time + 2f; Refresh(p); if (Worn) p.RecalcStats();
      }
      if (!Usable(p) || !u || dealing) return;
      // The arc fires only for hits within 10 units (100 = 10²) of a live rod, at most six times a
      // second. It strikes the heaviest enemy within 12 units of the rod for 35% of the hit, at
      // least 1. It marks that enemy as arced for 2 s, so killing it then grants ascent in
      // HandleDeath.
      if (p.Has(Power.RelicCoilgrove) && rod && Time.time<rodUntil && (u.Pos-rod.position).sqrMagnitude<=100f && Time.time>=nextArc) {
        var b=HeaviestEnemy(rod.position,12f);
        if(b) {
          nextArc=Time.time+1f/6f; StateFor(b).arcedUntil=Time.time+2f;
          Fx.Magic(b.Pos+Vector3.up*b.height*0.5f,LodeKit.Mint,8,0.6f,1f,0.1f);
          Deal(p,b,Mathf.Max(1f,dmg*0.35f),Element.Arcane,0f);
        }
      }
    }
    /// <summary>
    /// Changes the incoming hit in place; the multipliers below stack multiplicatively.
    /// </summary>
    public static void OnHit(Player p,Unit u,ref Hit h) {
      if(!Usable(p)||!u||dealing||h.amount<=0f)return;
      TargetState st=StateFor(u);
      // Only direct hits on targets heavier than the player add anchors. Stacks older than 6 s
      // start over. With Lodestar each hit adds 2, so two hits reach 4 ≥ 3 and moor the target for
      // 4 s; a non-boss is also rooted for at least 1.5 s.
      if(p.Has(Power.Moorbreaker)&&!h.isDot&&LodeRule.Weight(u)>LodeRule.Weight(p)){
        if(Time.time>st.anchorUntil) st.anchors=0;
        st.anchorUntil=Time.time+6f; st.anchors+=p.Lodestar?2:1;
        Fx.Glow(u.Pos+Vector3.up*u.height,LodeKit.Mint,3,0.12f,0.5f,0.12f,1.2f);
        if(st.anchors>=3){
          st.anchors=0; st.mooredUntil=Time.time+4f;
          if(!u.isBoss) u.rootT=Mathf.Max(u.rootT,1.5f);
          Hud.Float(u.Pos+Vector3.up*u.height,"MOORED",LodeKit.Mint,0.8f);
        }
      }
      if(Time.time<st.mooredUntil) h.amount*=u.isBoss?1.15f:1.25f;
      // Each swallow stack adds 4%, so the cap of 10 gives +40%.
      if(p.Has(Power.LeviathanSpine)&&Time.time<spineUntil) h.amount*=1f+spineStacks*0.04f;
      if(p.Has(Power.UpturnedCrown)&&p.Lodestar&&u is Enemy e&&LodeRule.CrownPulled(e)) h.amount*=1.3f;
      if(p.Has(Power.MeridianNeedle)) {
        // North moves to any strictly heavier target, or to the hit target when there is none or
        // it is dead, and the stacks reset. Hits on north add 2% per stack up to 15 stacks (+30%).
        // Hits on lighter units leave north unchanged.
        if(!north||north.dead||LodeRule.Weight(u)>LodeRule.Weight(north)){north=u;northStacks=0;}
        if(north==u){northStacks=Mathf.Min(15,northStacks+1);h.amount*=1f+northStacks*0.02f;}
      }
    }
    public static void OnKill(Player p,Unit u) {
      if(!Usable(p)||!u||!u.dead)return;
      // Unlike NotifyDeath, OnKill lets non-Enemy units through and always grants credit.
      if(u is Enemy e&&(e.team!=Team.Enemy||e.puppet||e.illusion||e.soulMode!=SoulMode.None||e.isProp))return;
      HandleDeath(p,u,true);
    }
    public static void NotifyDeath(Player p,Enemy e,bool credit) {
      if(!Usable(p)||!e||!e.dead||e.team!=Team.Enemy||e.puppet||e.illusion||e.soulMode!=SoulMode.None||e.isProp)return;
      HandleDeath(p,e,credit);
    }
    static void HandleDeath(Player p,Unit u,bool credit) {
      if (!handledDeaths.Add(u)) return;
      // Unity's overloaded bool makes destroyed units test false, so their entries are dropped
      // here.
      handledDeaths.RemoveWhere(destroyedDeath);
      TargetState st=StateFor(u);
      if(credit&&p.Has(Power.RelicCoilgrove)&&st.arcedUntil>Time.time) p.AddAscent(1);
      int stacks=0;
      // The stacks are read before north is cleared, because the burst below uses them.
      if(p.Has(Power.MeridianNeedle)&&north==u){stacks=northStacks;north=null;northStacks=0;}
      // At most once every 12 s, a credited kill consumes every unconsumed eligible corpse within
      // 9 units (81 = 9²) of the player, monoliths excluded. For example, 4 corpses heal 10% of
      // max HP and give 4 stacks (+16%) for 8 s. Five or more corpses also burst for 3× damage in
      // radius 6.
      if(credit&&p.Has(Power.LeviathanSpine)&&Time.time>=nextSwallow){
        nextSwallow=Time.time+12f; int count=0;
        for(int i=0;i<Unit.All.Count;i++) if(Unit.All[i] is Enemy c&&c.dead&&c.team==Team.Enemy&&!c.puppet&&!c.illusion&&c.soulMode==SoulMode.None&&!c.isProp&&c.kind!=EnemyKind.LodeMonolith&&(c.Pos-p.Pos).sqrMagnitude<=81f){
          TargetState ct=StateFor(c); if(ct.consumed)continue; ct.consumed=true; count++;
          Enemy.ConsumeLodeCorpse(c);
          if(c.visual)c.visual.gameObject.SetActive(false);
          Fx.Glow(c.Pos+Vector3.up,Art.Hex("7fd8ff"),4,0.3f,0.7f,0.12f,1.2f);
        }
        if(count>0){ p.Heal(p.maxHp*0.025f*count,true); spineStacks=Mathf.Min(10,count); spineUntil=Time.time+8f; if(count>=5)Burst(p,p.Pos,6f,3f,false);}
      }
      // For example, 15 needle stacks give an 8-unit burst at 15 × 0.4 = 6× weapon damage that
      // also unmoors.
      if(stacks>0)Burst(p,u.Pos,8f,stacks*0.4f,true);
    }
    /// <summary>
    /// Returns false unless Coilgrove is the active relic. A new cast replaces any existing rod,
    /// clamps the aim to 10 units horizontally and snaps the point to walkable ground. Meshes are
    /// built once and cached. The rod lasts 10 s, and nextArc = 0 lets the first arc fire at once.
    /// </summary>
    public static bool TryRelic(Player p) {
      if(!Worn&&p&&p==Player.I&&!p.ghost)Refresh(p);
      if(!Usable(p)||Relics.Active(p)!=Power.RelicCoilgrove)return false;
      if(rod)Object.Destroy(rod.gameObject);
      var aim=p.aimPoint-p.Pos;aim.y=0;if(aim.magnitude>10f)aim=aim.normalized*10f;
      var point=World.Resolve(World.NearestWalkable(p.Pos+aim,60),0.3f);
      var g=new GameObject("Coilgrove Rod"); g.transform.SetParent(WorldGen.DynRoot,false); g.transform.position=point; rod=g.transform;
      if(!rodMesh){var b=new MeshBuilder();b.Prism(Vector3.zero,0.13f,0.09f,2.8f,6,0f,true);rodMesh=b.Build("Coilgrove rod");}
      if(!coilMesh)coilMesh=AuraFx.RingMesh(12,0.35f,0.12f);
      Art.MeshObject("rod",rodMesh,Art.Mat("metal",Art.Hex("8a6650"),null,0.05f),rod,Vector3.zero,false);
      Art.MeshObject("coil",coilMesh,Art.GlowMat("white",LodeKit.Mint*1.5f),rod,Vector3.up*2.5f,false);
      rodUntil=Time.time+10f;nextArc=0;Fx.Ring(point,LodeKit.Mint,0.2f,24,10f,true,0.16f);
      return true;
    }
    static bool DestroyedReference(Unit u) => !u;
    static TargetState[] MakeStates() {
      var result=new TargetState[256];
      for(int i=0;i<result.Length;i++)result[i]=new TargetState();
      return result;
    }
    /// <summary>
    /// Returns the unit's existing record, or claims the first free slot (null or destroyed unit).
    /// When all 256 are taken, it takes the slot chosen by the hash's low 8 bits and resets it, so
    /// the earlier unit there loses its timers.
    /// </summary>
    static TargetState StateFor(Unit u) {
      int oldest=-1;
      for(int i=0;i<states.Length;i++){
        if(states[i].unit==u)return states[i];
        if(oldest<0&&!states[i].unit)oldest=i;
      }
      var s=states[oldest>=0?oldest:(u.GetHashCode()&255)];
      s.unit=u;s.anchors=0;s.anchorUntil=s.mooredUntil=s.arcedUntil=s.ribbonUntil=0f;s.consumed=false;
      return s;
    }
    /// <summary>Needle target for HUD/world projection; null when there is no living target.</summary>
    public static Unit NorthTarget => north&&!north.dead? north:null;
    /// <summary>True only while Meridian's needle is worn and the powers are usable.</summary>
    public static bool HasNeedle(Player p) => Usable(p)&&p.Has(Power.MeridianNeedle);
    public static bool Usable(Player p) => Worn&&p&&!p.dead&&!p.ghost&&p==Player.I&&!LiveConfig.Off("lode");
    /// <summary>
    /// Only the local, non-ghost player counts. Any one of the seven powers sets Worn and
    /// LodeRule.Anywhere. A new owner clears effects and resets lastPosition, so the first ribbon
    /// tick does not see a jump.
    /// </summary>
    public static void Refresh(Player p) {
      if(!p||p.ghost||p!=Player.I)return;
      bool worn=p.Has(Power.Moorbreaker)||p.Has(Power.UndertowMantle)||p.Has(Power.RelicCoilgrove)||p.Has(Power.BorealisVeil)||p.Has(Power.UpturnedCrown)||p.Has(Power.LeviathanSpine)||p.Has(Power.MeridianNeedle);
      if(owner!=p){ResetEffects();owner=p;lastPosition=p.Pos;}
      Worn=worn;LodeRule.Anywhere=worn;
      if(!worn)ResetEffects();
    }
    /// <summary>
    /// Destroys the spawned objects, frees all target records, clears death tracking and expires
    /// the ribbon; the rod timer and cooldowns outside this list keep their values.
    /// </summary>
    static void ResetEffects() {
      if(rod)Object.Destroy(rod.gameObject);rod=null;
      if(ribbonLine)Object.Destroy(ribbonLine.gameObject);ribbonLine=null;
      for(int i=0;i<undertows.Length;i++) if(undertows[i]){Object.Destroy(undertows[i].gameObject);undertows[i]=null;}
      for(int i=0;i<states.Length;i++)states[i].unit=null;handledDeaths.Clear();
      for(int i=0;i<ribbon.Length;i++)ribbon[i].until=0;
      north=null;northStacks=0;spineStacks=0;spineUntil=0;nextSwallow=0;wasDashing=false;
    }
    /// <summary>
    /// Returns the highest-Weight valid enemy within r, breaking ties by nearer distance; returns
    /// null if none qualifies.
    /// </summary>
    static Unit HeaviestEnemy(Vector3 c,float r) {
      Unit best=null;int bw=-1;float bd=float.MaxValue;
      for(int i=0;i<Unit.All.Count;i++){
        var u=Unit.All[i]; if(!u||u.dead||u.team!=Team.Enemy||u.isProp||Ghosts.Is(u))continue;
        if(u is Enemy e&&(e.puppet||e.illusion||e.soulMode!=SoulMode.None))continue;
        float d=(u.Pos-c).sqrMagnitude; if(d>r*r)continue;
        int w=LodeRule.Weight(u); if(w>bw||(w==bw&&d<bd)){best=u;bw=w;bd=d;}
      }
      return best;
    }
    static void Deal(Player p,Unit target,float damage,Element element,float knock) {
      if(!target||target.dead)return;
      // Restores the previous value instead of false, so nested Deal calls keep the guard; finally
      // restores it even if Damage throws.
      bool previous=dealing;dealing=true;
      try{target.Damage(new Hit{source=p,amount=damage,element=element,dir=target.Pos-p.Pos,knock=knock,sfx=""});}
      finally{dealing=previous;}
    }
    /// <summary>
    /// Works on a pooled snapshot that is released in finally. Knockback is 9 when unmooring and 5
    /// otherwise.
    /// </summary>
    static void Burst(Player p,Vector3 at,float radius,float coefficient,bool unmoor) {
      var hits=Combat.Snapshot();
      try{for(int i=0;i<hits.Count;i++){var u=hits[i];if(!u||u.dead||u.team!=Team.Enemy||u.isProp||(u.Pos-at).sqrMagnitude>radius*radius)continue;if(u is Enemy e&&(e.puppet||e.illusion||e.soulMode!=SoulMode.None))continue;Deal(p,u,p.WeaponDamage*p.DmgMul*coefficient,Element.Arcane,unmoor?9f:5f);if(unmoor)LodeRule.Unmoored(u,3f);}}
      finally{Combat.Release(hits);}
      Fx.Ring(at,LodeKit.Mint,0.5f,32,radius,true,0.16f);Sfx.PlayAt("boom",at,0.5f,0.08f);
    }
    public static void Tick(Player p,float dt) {
      if(!Usable(p)) {
        // Only the recorded owner's leftover rod or ribbon is cleared; other players cannot reset
        // them.
        if(owner==p&&(rod||ribbonLine))ResetEffects();
        return;
      }
      if(rod&&Time.time>=rodUntil){Object.Destroy(rod.gameObject);rod=null;}
      bool dashing=p.IsDashing;
      if(dashing&&!wasDashing&&p.Has(Power.UndertowMantle)){
        int slot=poolIndex++%2;if(undertows[slot])Object.Destroy(undertows[slot].gameObject);
        undertows[slot]=GroundField.Spawn(p.Pos,3.5f,p.WeaponDamage*p.DmgMul*0.8f,3f,Element.Water,Team.Player,p,false,true);
      }
      // When a dash ends, the player is moved one unit toward north through World.Move, but only
      // when north is more than 1 unit away horizontally.
      if(!dashing&&wasDashing&&p.Has(Power.MeridianNeedle)&&north&&!north.dead){var d=north.Pos-p.Pos;d.y=0;if(d.sqrMagnitude>1f){bool blocked;p.transform.position=World.Move(p.Pos,d.normalized,p.radius,out blocked);}}
      wasDashing=dashing;
      for(int i=0;i<Enemy.Active.Count;i++){var e=Enemy.Active[i];if(!e||e.dead||e.puppet||e.illusion||e.soulMode!=SoulMode.None)continue;
        // Enemies between about 0.32 units (0.1 = 0.32²) and 3.5 units (12.25 = 3.5²) of a field
        // are pulled 2 units per second toward its centre. Two overlapping fields pull twice.
        for(int j=0;j<2;j++) if(undertows[j]) {Vector3 d=undertows[j].transform.position-e.Pos;d.y=0;if(d.sqrMagnitude>0.1f&&d.sqrMagnitude<12.25f){bool blocked;e.transform.position=World.Move(e.Pos,d.normalized*2f*dt,e.radius,out blocked);}}
      }
      if(p.Has(Power.BorealisVeil))TickRibbon(p);
      // Set after TickRibbon, so the ribbon compares against the previous frame's position.
      lastPosition=p.Pos;
    }
    static void TickRibbon(Player p) {
      // A point is added at most every 0.2 s, and only if the player moved more than 0.02 units
      // (0.0004 = 0.02²) since the last frame.
      if(Time.time>=nextRibbon&&(p.Pos-lastPosition).sqrMagnitude>0.0004f){nextRibbon=Time.time+0.2f;ribbon[ribbonIndex++%ribbon.Length]=new RibbonPoint{position=p.Pos,until=Time.time+4f};}
      if(!ribbonLine)ribbonLine=BorealisRibbon31.Create(WorldGen.DynRoot);
      // Reading starts at ribbonIndex, the next slot to be written and so the oldest, and draws
      // live points oldest to newest.
      ribbonLine.Begin();for(int i=0;i<ribbon.Length;i++){var point=ribbon[(ribbonIndex+i)%ribbon.Length];if(point.until>Time.time)ribbonLine.Point(point.position,point.until);}ribbonLine.Draw(Time.time);
      if(Time.time<ribbonDamageAt)return;ribbonDamageAt=Time.time+0.5f;
      var hits=Combat.Snapshot();
      // Every 0.5 s, enemies within 1.5 units (2.25 = 1.5²) of any live point are slowed 35% for
      // at least 2 s and take 0.6× frost damage. Ascent is granted at most once per 4 s per enemy.
      try{for(int i=0;i<hits.Count;i++){var e=hits[i] as Enemy;if(!e||e.dead||e.team!=Team.Enemy||e.isProp||e.puppet||e.illusion||e.soulMode!=SoulMode.None)continue;bool inside=false;for(int j=0;j<ribbon.Length;j++)if(ribbon[j].until>Time.time&&(e.Pos-ribbon[j].position).sqrMagnitude<2.25f){inside=true;break;}if(!inside)continue;
        e.slowT=Mathf.Max(e.slowT,2f);e.slowAmt=Mathf.Max(e.slowAmt,0.35f);
        var s=StateFor(e);if(s.ribbonUntil<=Time.time){s.ribbonUntil=Time.time+4f;p.AddAscent(1);}Deal(p,e,p.WeaponDamage*p.DmgMul*0.6f,Element.Frost,0f);}}
      finally{Combat.Release(hits);}
    }
  }

  /// <summary>Hunter Rank: kills counted per enemy kind grant bonus damage against that kind.</summary>
  public static class Mastery {
    public static readonly int[] Need = {10,50,200};
    public static readonly string[] RankName = {"","I","II","III"};
    public static readonly Color[] RankColor = {Color.clear,new Color(0.85f,0.55f,0.3f),new Color(0.82f,0.86f,0.92f),new Color(1f,0.83f,0.3f)};
    public static int Kinds=>System.Enum.GetValues(typeof(EnemyKind)).Length;
    public static int Tier(Player p,EnemyKind k) {
      if(!p||p.beastKills==null)return 0;
      int i=(int)k; if(i<0||i>=p.beastKills.Length)return 0;
      int c=p.beastKills[i];
      // For example, 49 kills give tier 1 and the 50th gives tier 2.
      return c>=Need[2]?3:c>=Need[1]?2:c>=Need[0]?1:0;
    }
    /// <summary>
    /// Adds 5% per tier, so tier 3 gives 1.15×.
    /// </summary>
    public static float Bonus(Player p,EnemyKind k)=>1f+Tier(p,k)*0.05f;
    public static string Pretty(EnemyKind k) {
      var s=k.ToString();var sb=new System.Text.StringBuilder();
      // Inserts a space before every capital after the first, so LodeMonolith reads "Lode
      // Monolith".
      for(int i=0;i<s.Length;i++){if(i>0&&char.IsUpper(s[i]))sb.Append(' ');sb.Append(s[i]);}
      return sb.ToString();
    }
    public static void OnKill(Player p,Enemy e) {
      if(!p||!e||e.kind==EnemyKind.Shard||e.kind==EnemyKind.Totem)return;
      int i=(int)e.kind;
      // Grows the count array to the current enum length, keeping existing counts.
      if(p.beastKills==null||p.beastKills.Length<Kinds){var a=new int[Kinds];if(p.beastKills!=null)System.Array.Copy(p.beastKills,a,p.beastKills.Length);p.beastKills=a;}
      // Counts are capped at 99999. Only a change of tier continues to the announcements.
      int before=Tier(p,e.kind); p.beastKills[i]=Mathf.Min(99999,p.beastKills[i]+1); int after=Tier(p,e.kind);
      if(after<=before)return;
      Hud.Tip("hunter","Hunter Rank","Slaying 10 / 50 / 200 of a kind gives +5 / 10 / 15% damage against it. Press J and open HUNTER to see your ranks.","e0a060");
      var c=RankColor[after]; var label=Pretty(e.kind).ToUpperInvariant();
      Hud.Callout(p.Pos+Vector3.up*3.2f,label+" HUNTER "+RankName[after],c,1.2f);
      // After tier 1 this shows "next at 50", since Need[after] holds the next threshold.
      Hud.Log("Hunter rank "+RankName[after]+" vs "+Pretty(e.kind)+": +"+(after*5)+"% damage to them"+(after<3?" (next at "+Need[after]+")":" - mastered!"),c);
      Fx.Glow(p.Pos+Vector3.up,c,16,0.6f,1.8f,0.12f,1.2f); Sfx.Play("legendary",0.35f,0.1f);
    }
  }
}
