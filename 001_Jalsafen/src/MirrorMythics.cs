/*
 * Adds the mirror powers to the hit and kill hooks. A shared counter sends a delayed echo strike
 * on every fifth hit, run as a coroutine on the player. A random, cooldown-limited refraction hits
 * up to three nearest foes with fire, stun and frost in turn. Kills raise TwinSunPair. The counter
 * and the cooldown are static, so they are shared across calls.
 */
using UnityEngine;

namespace Jalsafen {
  /// <summary>Mirror powers. Second-face sends every fifth hit back through a flickering mirror image
  /// that strikes a beat later; Vitrea's prism sometimes refracts a hit in three colours onto the
  /// nearest foes; kills raise the twin suns.</summary>
  public static class MirrorMythics {
    static readonly Color Rose=new Color(0.95f,0.78f,0.85f),Pale=new Color(0.86f,0.93f,1f);
    static readonly Color[] Prism={new Color(1f,0.42f,0.48f),new Color(1f,0.83f,0.29f),new Color(0.48f,0.78f,1f)};
    static int faceHits;
    static float prismCd;
    public static void OnHit(Player p,Unit u,float dmg,bool crit){
      if(!p||!u) return;
      // The counter advances only while the power is held, even on hits whose target has died. The
      // echo's damage is fixed at 1.2× weapon damage when it triggers.
      if(p.Has(Power.NarcissaFace)&&++faceHits%5==0&&!u.dead){
        p.StartCoroutine(SecondFace(p,u,p.WeaponDamage*1.2f));
      }
      // A 25% chance per hit, no more than once per 0.15 s, for 0.7× weapon damage.
      if(p.Has(Power.VitreaPrism)&&Time.time>prismCd&&Random.value<0.25f){
        prismCd=Time.time+0.15f; Refract(p,u,p.WeaponDamage*0.7f);
      }
    }
    public static void OnKill(Player p,Unit u){
      if(!p||!u) return;
      if(p.Has(Power.TwinSuns))TwinSunPair.Raise(p);
    }
    /// <summary>
    /// Measures distance horizontally and adds the foe's radius. The pooled snapshot is released
    /// when enumeration finishes or the foreach disposes the iterator.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Unit>Foes(Vector3 c,float r){
      var all=Combat.Snapshot();
      try{for(int i=0;i<all.Count;i++){var x=all[i];if(!x||x.dead||x.team!=Team.Enemy||x.isProp)continue;Vector3 d=x.Pos-c;d.y=0;if(d.magnitude<=r+x.radius)yield return x;}}
      finally{Combat.Release(all);}
    }

    static System.Collections.IEnumerator SecondFace(Player p,Unit u,float dmg){
      Vector3 at=u.Pos; at.y=0; Vector3 ps=p.Pos; ps.y=0;
      // Falls back to the player's facing when the two positions are under 0.1 units apart.
      Vector3 d=at-ps; d.y=0; d=d.sqrMagnitude>0.01f?d.normalized:p.transform.forward;
      // The image appears just past the far side of the target, on the line from the player.
      Vector3 mirror=at+d*(u.radius+1.2f);
      for(int i=0;i<6;i++) Fx.Glow(mirror+Vector3.up*(0.2f+i*0.3f),i%2==0?Rose:Pale,1,0.15f,0.2f,0.13f,0.35f);
      ImpactFlash.Spawn(mirror+Vector3.up*1.1f,Rose,1f,0.08f,false);
      yield return new WaitForSeconds(0.08f);
      // After the 0.08 s beat, the strike is dropped if the target has died or been destroyed.
      if(!u||u.dead)yield break;
      SlashFx.Spawn(mirror,-d,1.8f,130f,Rose,-1f,0.16f,1f,0f);
      u.Damage(new Hit{amount=dmg,crit=true,source=p,dir=-d,knock=2f,element=Element.Arcane,sfx=""});
      Fx.Burst(at+Vector3.up,Pale,8,5f,0.08f,0.35f,0.6f); Sfx.Play("slash",0.35f,0.15f);
    }

    static void Refract(Player p,Unit u,float dmg){
      var others=new System.Collections.Generic.List<Unit>();
      foreach(var e in Foes(u.Pos,8f)) if(e!=u)others.Add(e);
      // Foes are sorted by full 3D distance to the struck unit, so the nearest gets fire, the next
      // a stun and the third frost.
      others.Sort((a,b)=>(a.Pos-u.Pos).sqrMagnitude.CompareTo((b.Pos-u.Pos).sqrMagnitude));
      Vector3 from=u.Pos+Vector3.up*u.height*0.6f;
      ImpactFlash.Spawn(from,Color.white,0.8f,0.06f,false);
      for(int i=0;i<3&&i<others.Count;i++){
        var v=others[i]; var c=Prism[i];
        Vector3 to=v.Pos+Vector3.up*v.height*0.6f;
        for(int k=1;k<6;k++)Fx.Glow(Vector3.Lerp(from,to,k/6f),c,1,0.04f,0,0.1f,0.22f);
        var h=new Hit{amount=dmg,source=p,dir=to-from,knock=1.5f,sfx=""};
        if(i==0){h.element=Element.Fire;h.burnDps=dmg*0.15f;h.burnDur=2f;}
        else if(i==1){h.stun=0.35f;Hud.Float(v.Pos+Vector3.up*(v.height+0.3f),"DAZZLED",c,0.7f);}
        else {h.element=Element.Frost;h.slow=0.4f;h.slowDur=1.5f;}
        v.Damage(h);
      }
      if(others.Count>0)Sfx.Play("magic",0.25f,0.2f);
    }
  }
}
