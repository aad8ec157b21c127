using UnityEngine;

namespace Jalsafen
{
    // Hit-stop and slow-mo via timeScale.
    public static class Juice
    {
        static float stopLeft,slowLeft,slowScale=1;
        static bool sharedNow;
        // Shorter cap when other players are nearby.
        public static void Hitstop(float seconds)
        {
            // No hitstop or slow-mo is applied while Ghosts.Active.
            if(Ghosts.Active)return;
            // Hitstops do not add up: the longest pending one wins, capped at 0.05 s when shared
            // and 0.12 s when alone.
            stopLeft=Mathf.Max(stopLeft,Mathf.Min(
                seconds,Shared()?0.05f:0.12f));
        }
        public static void SlowMo(float seconds,float scale)
        {
            if(Ghosts.Active)return;
            bool sh=Shared();
            // A new slow-mo replaces any current one. When shared, it lasts half as long and never
            // goes below 0.6 speed.
            slowLeft=sh?seconds*0.5f:seconds;slowScale=sh?Mathf.Max(scale,0.6f):scale;
        }
        // True when a living remote player is near the local one; rechecked
        // at most every 0.25 s.
        static bool Shared()
        {
            if(!Net.Connected||Net.Remotes.Count==0)return false;
            // The cached answer is reused within 0.25 s of unscaled time, so this check keeps
            // working while timeScale is zero.
            if(Time.unscaledTime<sharedUntil)return sharedNow;
            sharedUntil=Time.unscaledTime+0.25f;sharedNow=false;
            Player me=Player.I;
            if(me)foreach(RemotePlayer r in Net.Remotes.Values)
                if(r&&!r.dead&&(r.Pos-me.Pos).sqrMagnitude<55f*55f)
                    {sharedNow=true;break;}
            return sharedNow;
        }

        static float sharedUntil=-1;
        public static void Tick()
        {
            // Timers run on wall time so slow-mo doesn't stretch them.
            float dt=Time.unscaledDeltaTime;
            // Pause states come first and leave the hitstop and slow-mo timers untouched until
            // play resumes.
            if(Net.SharedAdmissionHolding)
            {
                Time.timeScale=0f;
                return;
            }
            // Solo: freeze the world behind the choice prompt.
            if(Boons.Choosing&&!(Net.Connected&&Net.Remotes.Count>0))
            {
                Time.timeScale=0;return;
            }
            if(Game.ChoosingClass){Time.timeScale=0;return;}
            // Hitstop comes before slow-mo. The slow-mo timer does not count down during a stop.
            if(stopLeft>0){stopLeft-=dt;Time.timeScale=Shared()?0.25f:0.03f;return;}
            if(slowLeft>0){slowLeft-=dt;Time.timeScale=slowScale;return;}
            Time.timeScale=1;
        }
    }
}
