/*
 * Builds a glassblower figure out of boxes, prisms and a blob mesh, then poses it every frame from
 * the state the base rig supplies. Build creates a pivot hierarchy: hips carry the legs and torso,
 * and the torso carries the head, both arms and the kiln backpack. It keeps the pivots, the two
 * emissive materials and the point light in fields for Animate. Animate either plays a one-way
 * collapse when the rig is dead, or drives walking, heating and striking through springs. Those
 * springs stay in the rig between frames.
 */
using UnityEngine;
namespace Jalsafen {
public class GlasswrightRig : FluidRig {
    Transform hips,torso,head,kiln,pipeArm,pipeEl,bulb,armL,legL,legR;
    Material bulbM,ventM; Light kilnLight;
    Spring kilnP,kilnR,bulbS,swell,roll,puff;
    float phase,smokeT;
    /// <summary>
    /// Every offset and size is multiplied by k, which is the requested scale times 1.12. With
    /// scale 1, k is 1.12 and the hips sit 0.672 above the root.
    /// </summary>
    public static GlasswrightRig Build(Transform parent, Color apron, Color glass, float scale) {
        var go=new GameObject("GlasswrightRig"); go.transform.SetParent(parent,false);
        var g=go.AddComponent<GlasswrightRig>(); g.s=scale; float k=scale*1.12f;
        var skin=Art.Mat("white", Art.Hex("c8a890")); var cloth=Art.Mat("leather", apron); var shirt=Art.Mat("cloth", Art.Hex("e2dcec"));
        var boot=Art.Mat("leather", Art.Hex("4a3a34")); var wall=Art.Mat("brick", Art.Hex("d8c0b4"));
        var brass=Art.Metal("brass", Art.Hex("d8a860")); var fire=Glow(Art.Hex("ffb070"),2.4f); var fur=Art.Mat("fur", Art.Hex("ece4dc"));
        var strap=Art.Mat("leather", Art.Hex("5a4030")); var iron=Art.Metal("iron", Art.Hex("6a6670"));
        // These two materials are fresh copies. Animate recolours their emission, so the changes
        // land on this rig's own materials.
        g.bulbM=new Material(Art.Mat("ice", glass, new Color(0.5f,0.2f,0.1f),0.9f)); g.ventM=new Material(Glow(Art.Hex("ff9a4a"),2.4f));
        g.root=CreatureRig.Pivot(go.transform,Vector3.zero,"root");
        g.hips=CreatureRig.Pivot(g.root,new Vector3(0,0.6f,0)*k,"hips");
        g.legL=CreatureRig.Pivot(g.hips,new Vector3(-0.18f,0,0)*k,"legL"); g.legR=CreatureRig.Pivot(g.hips,new Vector3(0.18f,0,0)*k,"legR");
        foreach (var lg in new[]{g.legL,g.legR}) {
            Box(lg,new Vector3(0,-0.24f,0)*k,new Vector3(0.22f,0.42f,0.24f)*k,Art.Mat("cloth",Art.Hex("7a6a88")));
            Box(lg,new Vector3(0,-0.52f,0.06f)*k,new Vector3(0.26f,0.18f,0.38f)*k,boot);
        }
        // torso + kiln backpack
        g.torso=CreatureRig.Pivot(g.hips,new Vector3(0,0.02f,0)*k,"torso");
        Prism(g.torso,Vector3.zero,0.38f*k,0.34f*k,0.64f*k,8,shirt);
        Box(g.torso,new Vector3(0,0.22f,0.29f)*k,new Vector3(0.54f,0.7f,0.06f)*k,cloth);
        Box(g.torso,new Vector3(0,0.6f,0.24f)*k,new Vector3(0.06f,0.2f,0.04f)*k,strap,false);
        Box(g.torso,new Vector3(0,0.08f,0)*k,new Vector3(0.78f,0.09f,0.72f)*k,strap,false);
        Box(g.torso,new Vector3(0,0.08f,0.37f)*k,new Vector3(0.12f,0.12f,0.03f)*k,brass,false);
        Box(g.torso,new Vector3(-0.36f,-0.02f,0.18f)*k,new Vector3(0.14f,0.18f,0.12f)*k,cloth);
        for (int i=-1;i<=1;i+=2) Box(g.torso,new Vector3(0.36f+i*0.03f,-0.1f,0.2f)*k,new Vector3(0.025f,0.42f,0.025f)*k,iron,false).localRotation=Quaternion.Euler(0,0,i*6f);
        // The kiln gets its own pivot so Animate can sway it apart from the torso. Everything
        // below up to the head section, including the light, hangs from this pivot.
        g.kiln=CreatureRig.Pivot(g.torso,new Vector3(0,0.36f,-0.36f)*k,"kiln");
        Box(g.kiln,new Vector3(0,0.12f,-0.2f)*k,new Vector3(0.6f,0.92f,0.44f)*k,wall);
        Box(g.kiln,new Vector3(0,0.62f,-0.2f)*k,new Vector3(0.66f,0.1f,0.5f)*k,brass,false);
        Box(g.kiln,new Vector3(0,-0.14f,-0.43f)*k,new Vector3(0.28f,0.2f,0.04f)*k,g.ventM,false);
        for (int i=-1;i<=1;i+=2) Box(g.kiln,new Vector3(i*0.31f,0,-0.2f)*k,new Vector3(0.03f,0.16f,0.22f)*k,g.ventM,false);
        // chimney stack
        Prism(g.kiln,new Vector3(0.16f,0.66f,-0.22f)*k,0.09f*k,0.08f*k,0.6f*k,6,brass);
        Prism(g.kiln,new Vector3(0.16f,1.26f,-0.22f)*k,0.13f*k,0.11f*k,0.08f*k,6,brass,0,false);
        for (int i=-1;i<=1;i+=2) Box(g.kiln,new Vector3(i*0.22f,0.2f,0.04f)*k,new Vector3(0.06f,0.62f,0.08f)*k,strap,false);
        // The light sits behind the kiln, on its vent side. It has a 4.5 range and no shadows.
        var kl=new GameObject("kilnLight"); kl.transform.SetParent(g.kiln,false); kl.transform.localPosition=new Vector3(0,0.1f,-0.7f)*k;
        g.kilnLight=kl.AddComponent<Light>(); g.kilnLight.type=LightType.Point; g.kilnLight.color=Art.Hex("ff9a4a");
        g.kilnLight.range=4.5f; g.kilnLight.intensity=1.2f; g.kilnLight.shadows=LightShadows.None;
        // head with goggles
        g.head=CreatureRig.Pivot(g.torso,new Vector3(0,0.8f,0.06f)*k,"head");
        Box(g.head,Vector3.zero,new Vector3(0.4f,0.38f,0.38f)*k,skin);
        Box(g.head,new Vector3(0,0.17f,-0.02f)*k,new Vector3(0.44f,0.13f,0.44f)*k,Art.Mat("leather",Art.Hex("6a5040")));
        Box(g.head,new Vector3(0,0.23f,0.14f)*k,new Vector3(0.32f,0.04f,0.22f)*k,Art.Mat("leather",Art.Hex("6a5040")),false);
        Box(g.head,new Vector3(0,0.06f,0)*k,new Vector3(0.43f,0.06f,0.41f)*k,strap,false);
        for (int i=-1;i<=1;i+=2) {
            Prism(g.head,new Vector3(i*0.1f,0.06f,0.18f)*k,0.085f*k,0.085f*k,0.08f*k,8,brass,0,false).localRotation=Quaternion.Euler(90,0,0);
            Prism(g.head,new Vector3(i*0.1f,0.06f,0.265f)*k,0.065f*k,0.065f*k,0.01f*k,8,fire,0,false,false).localRotation=Quaternion.Euler(90,0,0);
            Box(g.head,new Vector3(i*0.09f,-0.09f,0.2f)*k,new Vector3(0.15f,0.06f,0.06f)*k,fur,false).localRotation=Quaternion.Euler(0,0,i*-18f);
        }
        Box(g.head,new Vector3(0,-0.02f,0.2f)*k,new Vector3(0.08f,0.09f,0.07f)*k,skin,false);
        // free arm
        g.armL=CreatureRig.Pivot(g.torso,new Vector3(-0.42f,0.52f,0)*k,"armL");
        Box(g.armL,new Vector3(0,-0.14f,0)*k,new Vector3(0.18f,0.3f,0.18f)*k,shirt);
        Box(g.armL,new Vector3(0,-0.36f,0)*k,new Vector3(0.17f,0.2f,0.17f)*k,skin);
        Box(g.armL,new Vector3(0,-0.5f,0.02f)*k,new Vector3(0.22f,0.18f,0.22f)*k,cloth);
        // pipe arm and blowpipe
        g.pipeArm=CreatureRig.Pivot(g.torso,new Vector3(0.42f,0.52f,0)*k,"pipeArm");
        Box(g.pipeArm,new Vector3(0,-0.14f,0)*k,new Vector3(0.18f,0.3f,0.18f)*k,shirt);
        g.pipeEl=CreatureRig.Pivot(g.pipeArm,new Vector3(0,-0.3f,0)*k,"pipeEl");
        Box(g.pipeEl,new Vector3(0,-0.06f,0)*k,new Vector3(0.17f,0.2f,0.17f)*k,skin);
        Box(g.pipeEl,new Vector3(0,-0.2f,0.02f)*k,new Vector3(0.22f,0.18f,0.22f)*k,cloth);
        Box(g.pipeEl,new Vector3(0,-0.2f,0.5f)*k,new Vector3(0.045f,0.045f,1.3f)*k,brass);
        Box(g.pipeEl,new Vector3(0,-0.2f,-0.12f)*k,new Vector3(0.07f,0.07f,0.12f)*k,iron,false);
        // The bulb pivot sits at the far end of the blowpipe box, which is centred at z 0.5 with a
        // length of 1.3. Animate scales and spins this pivot, not the mesh itself.
        g.bulb=CreatureRig.Pivot(g.pipeEl,new Vector3(0,-0.2f,1.18f)*k,"bulb");
        var bm=new MeshBuilder(); bm.Blob(Vector3.zero,Vector3.one*0.2f*k,1802,0.08f,true); Art.MeshObject("glassBulb",bm.Build("glassBulb"),g.bulbM,g.bulb);
        // s is overwritten with k so that Animate's "* s" positions use the same units Build
        // placed the pivots in. Without this, the hips at 0.6 * s would sit lower than where Build
        // put them.
        g.s=k;
        return g;
    }
    protected override void Animate(float dt) {
        // A zero or negative dt means prewarm only. The rig returns before Track and before any
        // pose is set.
        if (dt<=0) { Prewarm(); return; }
        Track(dt);
        if (deadPose) {
            // SmoothStep clamps its input, so the collapse takes 0.7 seconds of deathT and then
            // holds. At deathT 0.35, a is 0.5 and the hips are at height 0.45 * s.
            float a=Mathf.SmoothStep(0,1,deathT/0.7f);
            hips.localPosition=new Vector3(0,Mathf.Lerp(0.6f,0.3f,a),Mathf.Lerp(0,-0.25f,a))*s;
            torso.localRotation=Quaternion.Euler(Mathf.Lerp(12f,-62f,a),0,Mathf.Lerp(0,8,a));
            head.localRotation=Quaternion.Euler(Mathf.Lerp(0,20,a),Mathf.Lerp(0,30,a),0);
            legL.localRotation=Quaternion.Euler(Mathf.Lerp(0,-70,a),0,-8); legR.localRotation=Quaternion.Euler(Mathf.Lerp(0,-60,a),0,8);
            if (kilnLight) kilnLight.intensity=Mathf.Lerp(1.2f,0,a);
            if (ventM) ventM.SetColor("_EmissionColor", Art.Hex("ff9a4a")*Mathf.Lerp(2.4f,0,a));
            bulb.localScale=Vector3.one*Mathf.Lerp(1f,0.01f,a);
            return;
        }
        // Movement weight reaches 1 at a speed of 4. A speed of 2 gives mv 0.5, and the phase then
        // advances at (3 + 3) * 0.5 = 3 radians per second.
        float mv=Mathf.Clamp01(speedNow/4f);
        // The 0.05 floor keeps the phase creeping at 0.15 radians per second while standing still.
        // That keeps the sine terms used for the roll, bob and arm swing moving slowly instead of
        // freezing.
        phase+=dt*(3f+mv*6f)*Mathf.Max(0.05f,mv);
        // Heat follows whichever is larger, preparation or cast, so either one inflates the figure
        // and raises the pipe.
        float prep=Preparation, strike=StrikeWeight, heat=Mathf.Max(prep,cast);
        float rollv=roll.Step(Mathf.Sin(phase)*9f*mv,2.4f,0.45f,dt);
        // The absolute cosine bobs the hips twice per stride cycle. The slow t sine adds a small
        // idle breath.
        hips.localPosition=new Vector3(0,0.6f+Mathf.Abs(Mathf.Cos(phase))*0.05f*mv+Mathf.Sin(t*1.6f)*0.008f,0)*s;
        hips.localRotation=Quaternion.Euler(Mathf.Clamp(lvel.z*2f,-6f,10f)-flinch*12f,0,rollv);
        legL.localRotation=Quaternion.Euler(Mathf.Sin(phase)*28f*mv,0,-rollv*0.8f); legR.localRotation=Quaternion.Euler(-Mathf.Sin(phase)*28f*mv,0,-rollv*0.8f);
        // The eased swell value sw drives most of the heat response below: the torso bulge,
        // lean-back, pipe lift, glow and smoke rate.
        float sw=swell.Step(heat,2.6f,0.4f,dt);
        torso.localScale=new Vector3(1+sw*0.14f,1+sw*0.06f,1+sw*0.16f);
        torso.localRotation=Quaternion.Euler(12f-sw*16f+strike*10f, Mathf.Sin(phase)*5f*mv,0);
        head.localRotation=Quaternion.Euler(-8+Mathf.Sin(t*0.9f)*3f-sw*10f, Mathf.Sin(t*0.45f)*20f*(1-heat),-rollv*0.4f);
        // Pitch and roll run on two separate springs with the opposite sign of hip motion, so the
        // backpack lags behind the body.
        kiln.localRotation=Quaternion.Euler(kilnP.Step(-Mathf.Clamp(lvel.z*2.5f,-8f,12f)+flinch*6f,1.6f,0.3f,dt),0,kilnR.Step(-rollv*1.3f,1.6f,0.3f,dt));
        // The flare runs from about 1.4 when cold to about 4.2 at full swell plus high noise. The
        // vent emission adds 1.6 on top of it.
        float flare=1.4f+Mathf.PerlinNoise(t*4f,0.3f)*0.8f+sw*2f;
        if (kilnLight) kilnLight.intensity=flare;
        if (ventM) ventM.SetColor("_EmissionColor", Art.Hex("ff9a4a")*(1.6f+flare));
        smokeT-=dt;
        // The smoke interval shrinks from 0.5 seconds at sw 0 to 0.15 seconds at sw 1. The puff
        // spawns at the chimney top, converted to world space through the kiln pivot.
        if (smokeT<=0) { smokeT=Mathf.Lerp(0.5f,0.15f,sw);
            Fx.Glow(kiln.TransformPoint(new Vector3(0.16f,1.36f,-0.22f)*s), new Color(0.92f,0.9f,0.94f),1,0.06f,0.9f,0.16f,1.3f); }
        // pipe point: rest low and forward, lift when heating, snap with a puff on the strike
        pipeArm.localRotation=Quaternion.Euler(Mathf.Lerp(-12f+Mathf.Sin(phase)*8f*mv,-88f,sw)+strike*22f, Mathf.Lerp(-6f,-32f,sw),Mathf.Lerp(14f,2f,sw));
        pipeEl.localRotation=Quaternion.Euler(Mathf.Lerp(-30f,-64f,sw),0,0);
        armL.localRotation=Quaternion.Euler(-Mathf.Sin(phase)*30f*mv-sw*40f,0,-12-sw*20f);
        // The kick fires on every frame that strike stays above 0.95, not just once per strike.
        if (strike>0.95f) puff.Kick(10f);
        // The bulb target grows to 2.4 at full swell with no strike, and drops to 1.6 at full
        // strike. The Max below keeps the scale from going under 0.2.
        float bs=bulbS.Step(1f+sw*1.4f-strike*0.8f,3f,0.35f,dt);
        float pf=puff.Step(0,4f,0.3f,dt);
        bulb.localScale=Vector3.one*Mathf.Max(0.2f, bs+pf*0.05f);
        bulb.localRotation=Quaternion.Euler(Mathf.Sin(t*2f)*15f, t*50f,0);
        // The bulb's emission brightness runs from about 0.55 to 2.15 as sw rises, with a small
        // shimmer from the sine.
        if (bulbM) bulbM.SetColor("_EmissionColor", new Color(1f,0.42f,0.2f)*(0.55f+sw*1.6f+Mathf.Sin(t*5f)*0.12f));
    }
}
}
