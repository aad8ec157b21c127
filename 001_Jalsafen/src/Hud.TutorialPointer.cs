/*
 * Draws parts of the in-game HUD in immediate-mode GUI: previews of touch controls while they are
 * edited, an onboarding pointer toward the current objective, LIVE stream badges with a hover
 * card, and VIP panel tab switching. For the pointer, DrawTutorialPointer01 projects the hero, the
 * target and an aim point into GUI space and gathers the HUD areas to avoid.
 * TryTutorialPointerLayout01 then searches fixed candidate positions through TutorialCandidate01,
 * TutorialLabel01 and TutorialClear01 before the art is drawn. State carried between frames
 * includes the shared GUI style (wordWrap, fontSize), the cached nameplate widths and the cached
 * distance string.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Jalsafen
{
    // In-game HUD: touch-edit controls, tutorial pointer, LIVE badges, VIP tabs.
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Word wrap is turned on only for this call and then restored, so other Text calls that
        /// use the shared style are unaffected. The font size is scaled by touchUnit26 and rounded
        /// up: size 12 with touchUnit26 1.5 gives 18.
        /// </summary>
        void TouchEditWrapped26(Rect r, string label, int size, Color color)
        {
            bool old = style.wordWrap;
            style.wordWrap = true;
            Text(r, label, Mathf.CeilToInt(size * touchUnit26), color, TextAnchor.MiddleCenter, true);
            style.wordWrap = old;
        }

        /// <summary>
        /// The joystick is drawn as a stick preview. Every other control is a dark disc holding an
        /// ability icon or a text glyph. The selected control also gets four square handles around
        /// it.
        /// </summary>
        void DrawTouchEditControl26(Player p, TouchEditControl26 control, Color accent)
        {
            // Both textures are built lazily on the first draw and then reused. They are created
            // together, so ringTex is set whenever discTex is.
            if (discTex == null)
            {
                discTex = CircleTex(false);
                ringTex = CircleTex(true);
            }

            bool selected = control.id == touchSelected26;
            Vector2 center = control.center;
            float radius = control.radius;
            // This is the default ring colour. Below, it is replaced by the ability colour or the
            // flask colour when the control is not selected.
            Color ring = selected ? Art.Hex("d1b1ff") : new Color(0.8f, 0.74f, 0.9f, 0.6f);

            if (control.id == TouchJoystick26)
            {
                // The knob is drawn at the centre, as a stick at rest. The accent colour is used
                // only when selected; otherwise the class colour is used.
                DrawStick(center, center, radius, selected, selected ? accent : classAccent[(int)p.cls]);
                Ring(center, radius + 14f * 1f, new Color(0.72f, 0.54f, 0.93f, selected ? 0.6f : 0.22f));
            }
            else
            {
                // Slot 7 is resolved through DockAbility. Other slots index p.abilities with a
                // bounds check, so a null array or an out-of-range slot yields null and the
                // control falls through to a text label.
                Ability ability = control.slot == 7
                    ? DockAbility(p, 7)
                    : p.abilities != null && control.slot >= 0 && control.slot < p.abilities.Length ? p.abilities[control.slot] : null;
                Disc(center, radius, new Color(0.06f, 0.045f, 0.09f, 0.9f));
                if (ability != null)
                {
                    // The icon side is 1.12 times the radius, and its position is rounded to whole
                    // pixels so the icon is not resampled between pixels.
                    float side = Mathf.Round(radius * 1.12f);
                    GUI.DrawTexture(new Rect(Mathf.Round(center.x - side / 2f), Mathf.Round(center.y - side / 2f), side, side), Icon(ability));
                    if (!selected) ring = ability.color;
                }
                else
                {
                    string label = "?";
                    Color accentText = Color.white;
                    // The glyph scale grows with the radius but is clamped to 1.2–2.4, so very
                    // small or very large controls still get readable text.
                    float glyphPx = Mathf.Clamp(radius / UxPauseSessionTitle, 1.2f, 2.4f);
                    switch ((TouchControls.B)control.id)
                    {
                        case TouchControls.B.Flask:
                            // The fill fraction is charges / 3 clamped to 0..1. With 2 charges it
                            // is 0.667, so the red disc radius is (0.45 + 0.333) × radius ≈ 0.78 ×
                            // radius. Zero charges draws no disc, and 3 or more charges caps it at
                            // 0.95 × radius.
                            float red = Mathf.Clamp01(p.flaskCharges / 3f);
                            if (red > 0f) Disc(center, radius * (0.45f + 0.5f * red), new Color(0.91f, 0.23f, 0.35f, 0.75f));
                            label = p.flaskCharges.ToString();
                            if (!selected) ring = Art.Hex("ff8a9a");
                            break;
                        case TouchControls.B.Relic:
                            label = Keybinds.Label(GameInput.K.V);
                            accentText = Art.Hex("ff6ad5");
                            break;
                        case TouchControls.B.Menu: label = "MENU"; break;
                        case TouchControls.B.Bag: label = "BAG"; break;
                        case TouchControls.B.Chat: label = "CHAT"; break;
                        case TouchControls.B.Emote: label = "EMO"; accentText = Art.Hex("ffe08a"); break;
                        case TouchControls.B.App: label = "APP"; accentText = GCyan; break;
                        case TouchControls.B.Ex: label = "EX"; accentText = GGold; break;
                        case TouchControls.B.Spell2: label = "+"; break;
                    }
                    // The label is lifted by half of a 7-unit glyph height at this scale so it
                    // sits centred on the disc.
                    PixelFont.Draw(center.x, center.y - 3.5f * glyphPx, label, glyphPx, accentText, true, true, true);
                }
                Ring(center, radius, ring);
                // A faint halo 14 px outside the ring uses the same hue, with a stronger alpha
                // when the control is selected.
                Ring(center, radius + 14f, new Color(ring.r, ring.g, ring.b, selected ? 0.5f : 0.16f));
            }

            if (selected)
            {
                // Four squares of side 2·px are drawn at the top, bottom, left and right, each 4
                // px outside the ring edge.
                float dash = radius + 4f, px = 3f * touchUnit26;
                Rect(new Rect(center.x - px, center.y - dash - px, px * 2f, px * 2f), ring);
                Rect(new Rect(center.x - px, center.y + dash - px, px * 2f, px * 2f), ring);
                Rect(new Rect(center.x - dash - px, center.y - px, px * 2f, px * 2f), ring);
                Rect(new Rect(center.x + dash - px, center.y - px, px * 2f, px * 2f), ring);
            }
        }
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        static bool TutorialFinite01(float x) { return !(float.IsNaN(x) || float.IsInfinity(x)); }
        /// <summary>
        /// A rectangle counts as present only with positive width and height. A default Rect is
        /// treated as an absent zone throughout the layout code.
        /// </summary>
        static bool TutorialRect01(Rect r) { return r.width>0f&&r.height>0f; }
        /// <summary>
        /// Padding grows every side by pad. An empty input stays default instead of growing into a
        /// real rectangle.
        /// </summary>
        static Rect TutorialPad01(Rect r,float pad) { return TutorialRect01(r)?new Rect(r.x-pad,r.y-pad,r.width+pad*2f,r.height+pad*2f):default(Rect); }
        /// <summary>
        /// An empty side is ignored, so the union of one real rectangle and an empty one is the
        /// real rectangle. If both are empty, b is returned.
        /// </summary>
        static Rect TutorialUnion01(Rect a,Rect b)
        {
            if(!TutorialRect01(a))return b; if(!TutorialRect01(b))return a;
            return UnityEngine.Rect.MinMaxRect(Mathf.Min(a.xMin,b.xMin),Mathf.Min(a.yMin,b.yMin),Mathf.Max(a.xMax,b.xMax),Mathf.Max(a.yMax,b.yMax));
        }
        /// <summary>
        /// Centres a box on a point, with a rounded position and a size rounded up. For example,
        /// centre (10.2, 20) and size (4.4, 6) give x = 8, y = 17, width 5, height 6.
        /// </summary>
        static Rect TutorialAt01(Vector2 center,Vector2 size) { return new Rect(Mathf.Round(center.x-size.x*.5f),Mathf.Round(center.y-size.y*.5f),Mathf.Ceil(size.x),Mathf.Ceil(size.y)); }
        /// <summary>
        /// Containment is inclusive, so a rectangle touching the outer edges still counts as
        /// inside.
        /// </summary>
        static bool TutorialContains01(Rect outer,Rect inner) { return inner.xMin>=outer.xMin&&inner.yMin>=outer.yMin&&inner.xMax<=outer.xMax&&inner.yMax<=outer.yMax; }
        /// <summary>
        /// A rectangle is acceptable only if it lies fully inside safe and overlaps none of the
        /// eight avoid zones, each grown by gap. Empty zones stay default under padding.
        /// </summary>
        static bool TutorialClear01(Rect r,Rect safe,TutorialPointerAvoid01 avoid,float gap)
        {
            return TutorialContains01(safe,r)&&!r.Overlaps(TutorialPad01(avoid.Arc,gap))&&!r.Overlaps(TutorialPad01(avoid.Body,gap))&&!r.Overlaps(TutorialPad01(avoid.Nameplate,gap))&&!r.Overlaps(TutorialPad01(avoid.LeftHud,gap))&&!r.Overlaps(TutorialPad01(avoid.RightHud,gap))&&!r.Overlaps(TutorialPad01(avoid.BottomHud,gap))&&!r.Overlaps(TutorialPad01(avoid.TouchLeft,gap))&&!r.Overlaps(TutorialPad01(avoid.TouchRight,gap));
        }
        /// <summary>
        /// Tries five label spots in a fixed order: below the icon, above it, along the pointer
        /// direction, to the right, then to the left. The first spot that is clear of the icon
        /// (padded by half the gap) and of every zone wins.
        /// </summary>
        static bool TutorialLabel01(Rect icon,Vector2 direction,Vector2 size,Rect safe,TutorialPointerAvoid01 avoid,float gap,out Rect label)
        {
            label=default(Rect);
            for(int i=0;i<5;i++)
            {
                Vector2 c;
                // The third candidate moves along the direction far enough for the label edge to
                // clear the icon edge. Direction (1,0), icon width 44, label width 40 and gap 4
                // give travel 42 + 4 = 46 from the icon centre.
                if(i==0)c=new Vector2(icon.center.x,icon.yMax+gap+size.y*.5f);
                else if(i==1)c=new Vector2(icon.center.x,icon.yMin-gap-size.y*.5f);
                else if(i==2){float travel=Mathf.Abs(direction.x)*(icon.width+size.x)*.5f+Mathf.Abs(direction.y)*(icon.height+size.y)*.5f+gap;c=icon.center+direction*travel;}
                else c=new Vector2(i==3?icon.xMax+gap+size.x*.5f:icon.xMin-gap-size.x*.5f,icon.center.y);
                Rect r=TutorialAt01(c,size);
                if(!r.Overlaps(TutorialPad01(icon,gap*.5f))&&TutorialClear01(r,safe,avoid,gap)){label=r;return true;}
            }
            return false;
        }
        /// <summary>
        /// Collisions are tested on the footprint box. The drawn art uses drawSize centred on the
        /// same point, so the art can be larger or smaller than the box that was checked.
        /// </summary>
        static bool TutorialCandidate01(Vector2 center,Vector2 drawSize,Vector2 footprint,Vector2 direction,Vector2 labelSize,Rect safe,TutorialPointerAvoid01 avoid,float gap,bool waypoint,out TutorialPointerLayout01 result)
        {
            result=default(TutorialPointerLayout01);
            Rect icon=TutorialAt01(center,footprint);
            Rect label;
            if(!TutorialClear01(icon,safe,avoid,gap)||!TutorialLabel01(icon,direction,labelSize,safe,avoid,gap,out label))return false;
            result=new TutorialPointerLayout01(){Icon=icon,Draw=new Rect(icon.center-drawSize*.5f,drawSize),Label=label,Direction=direction,Waypoint=waypoint};
            return true;
        }
        // Deterministic safe-position solver: fixed candidates and expansion order, no randomness.
        public static bool TryTutorialPointerLayout01(Rect safe,Vector2 hero,Vector2 target,Vector2 direction,float pixelRatio,float pulse,Vector2 labelSize,TutorialPointerAvoid01 avoid,out TutorialPointerLayout01 result)
        {
            // Both the icon and its label must fit, or this candidate is rejected and result stays
            // default.
            result=default(TutorialPointerLayout01);
            // Fails for an empty safe area, any non-finite input, or a direction whose squared
            // length is under 1e-5, which could not be normalised.
            if(!TutorialRect01(safe)||!TutorialFinite01(hero.x)||!TutorialFinite01(hero.y)||!TutorialFinite01(target.x)||!TutorialFinite01(target.y)||!TutorialFinite01(direction.x)||!TutorialFinite01(direction.y)||direction.sqrMagnitude<1e-05f)return false;
            direction.Normalize();
            // The ratio is clamped to 0.5–4 and falls back to 1 when it is non-finite or not
            // positive. A ratio of 3 gives gap 12.
            float ratio=TutorialFinite01(pixelRatio)&&pixelRatio>0f?Mathf.Clamp(pixelRatio,.5f,4f):1f,gap=4f*ratio;
            // The safe area is inset by 8 scaled px on each side. Layout then needs more than 80
            // scaled px in both dimensions.
            safe=new Rect(safe.x+8f*ratio,safe.y+8f*ratio,safe.width-16f*ratio,safe.height-16f*ratio);
            if(safe.width<=80f*ratio||safe.height<=80f*ratio)return false;
            // When the target is on screen, a small waypoint marker is placed above it. Up to
            // three tries are made, each lifted 10 scaled px further.
            if(safe.Contains(target))
            {
                Vector2 smallDraw=new Vector2(24f,34f)*ratio,smallFoot=TutorialPointerArt01.Footprint(true,direction,ratio);
                for(int i=0;i<3;i++)if(TutorialCandidate01(target-Vector2.up*(smallFoot.y*.5f+8f*ratio+i*10*ratio),smallDraw,smallFoot,direction,labelSize,safe,avoid,gap,true,out result))return true;
            }
            Vector2 size=Vector2.one*(44f*ratio),foot=TutorialPointerArt01.Footprint(false,direction,ratio);
            // extent is half the footprint projected onto the direction. primary is at least 72
            // scaled px, or far enough to clear half the arc width or 65% of the body height, plus
            // extent and 10 px. At ratio 1, arc width 100 and body height 120 give max(50, 78) +
            // extent + 10.
            float extent=Mathf.Abs(direction.x)*foot.x*.5f+Mathf.Abs(direction.y)*foot.y*.5f,primary=Mathf.Max(72f*ratio,Mathf.Max(avoid.Arc.width*.5f,avoid.Body.height*.65f)+extent+10f*ratio);
            // Steps outward along the direction, 12 scaled px at a time, for up to 24 positions.
            for(int i=0;i<24;i++)if(TutorialCandidate01(hero+direction*(primary+i*12*ratio),size,foot,direction,labelSize,safe,avoid,gap,false,out result))return true;
            // side is perpendicular to the direction. min and max keep the footprint centre 1 px
            // inside the safe area, so clamped positions can still pass containment.
            Vector2 anchor=hero+direction*primary,side=new Vector2(-direction.y,direction.x),min=new Vector2(safe.xMin+foot.x*.5f+1f,safe.yMin+foot.y*.5f+1f),max=new Vector2(safe.xMax-foot.x*.5f-1f,safe.yMax-foot.y*.5f-1f);
            Vector2 start=new Vector2(Mathf.Clamp(anchor.x,min.x,max.x),Mathf.Clamp(anchor.y,min.y,max.y));
            for(int i=0;i<25;i++)
            {
                // Lateral offsets alternate around the clamped anchor: 0, +16, −16, +32, −32 … up
                // to ±192 scaled px.
                float lateral=i==0?0f:(((i+1)/2)*16*ratio)*((i&1)==0?-1:1);
                if(TutorialCandidate01(start+side*lateral,size,foot,direction,labelSize,safe,avoid,gap,false,out result))return true;
            }
            // As a last resort, a 7×5 grid spans min..max, and the valid candidate nearest the
            // anchor is kept. The score < best test skips the layout work for points farther than
            // the current best.
            float best=float.PositiveInfinity;
            for(int gy=0;gy<5;gy++)for(int gx=0;gx<7;gx++)
            {
                Vector2 c=new Vector2(Mathf.Lerp(min.x,max.x,gx/6f),Mathf.Lerp(min.y,max.y,gy/4f));
                float score=(c-anchor).sqrMagnitude;
                TutorialPointerLayout01 candidate;
                if(score<best&&TutorialCandidate01(c,size,foot,direction,labelSize,safe,avoid,gap,false,out candidate)){best=score;result=candidate;}
            }
            // Returns false only if no grid point fit either.
            return best<float.PositiveInfinity;
        }
        /// <summary>
        /// Moves a rectangle by the frame origin; an empty rectangle stays default.
        /// </summary>
        Rect TutorialFrameRect01(Rect r,Rect frame) { if(!TutorialRect01(r))return default(Rect);r.position+=frame.position;return r; }
        /// <summary>
        /// Returns the screen rectangle covered by the player's own nameplate, plus its VIP tag and
        /// LIVE badge when shown, for the pointer to avoid. It returns default when there is no
        /// living player, no camera, or ui is not positive.
        /// </summary>
        Rect TutorialOwnNameplate01(Player p)
        {
            if(!p||p.dead||!PixelCamera.I||ui<=0f)return default(Rect);
            // raw is true when the name comes from the character name or from a signed-in user
            // name rather than the kit title.
            bool raw=!string.IsNullOrEmpty(Online.CharName)||(Online.SignedIn&&!string.IsNullOrEmpty(Online.UserName));
            string name=!string.IsNullOrEmpty(Online.CharName)?Online.CharName:raw?Online.UserName:p.kit.Title;
            int rank=OwnHeroPlateRank();
            // Widths are recomputed only when the name, level, rank, raw flag or Loc.Version
            // changes. The results are cached in fields between frames.
            if(name!=tutorialPointerHero01||p.level!=tutorialPointerLevel01||rank!=tutorialPointerRank01||raw!=tutorialPointerRaw01||Loc.Version!=tutorialPointerLoc01)
            {
                tutorialPointerHero01=name;tutorialPointerLevel01=p.level;tutorialPointerRank01=rank;tutorialPointerRaw01=raw;tutorialPointerLoc01=Loc.Version;
                bool localized=raw&&!string.IsNullOrWhiteSpace(name);
                string title=SafeText(string.IsNullOrWhiteSpace(name)?p.cls.ToString():name).Trim().Replace('\n',' ').Replace('\r',' ');
                // Titles over 16 characters become the first 15 plus ".", so a 20-character name
                // ends up 16 characters long.
                if(title.Length>16)title=title.Substring(0,15)+".";
                title=title.ToUpperInvariant();if(localized)title=Loc.Raw(title);
                // The rank segment adds width only when the rank is positive.
                float rankWidth=rank>0?PixelFont.Width("RANK "+rank.ToString(),1.25f)+28f:0f;
                tutorialPointerPlateWidth01=PixelFont.Width(title,1.5f)+PixelFont.Width("LV "+Mathf.Max(1,p.level).ToString(),1.25f)+rankWidth+UxHdAccount;
                tutorialPointerVipWidth01=PixelFont.Width("VIP",1.4f)+10f;tutorialPointerLiveWidth01=LiveBadgeWidth(1.8f);
            }
            // The plate is 23 px tall, and its bottom edge sits at the projected point 2.55 units
            // above the player.
            Vector2 c=ToGUI(p.Pos+Vector3.up*2.55f);
            Rect plate=new Rect(Mathf.Round(c.x-tutorialPointerPlateWidth01*.5f),Mathf.Round(c.y-23f),tutorialPointerPlateWidth01,23f),occupied=plate;
            if(Entitlements.Vip)occupied=TutorialUnion01(occupied,new Rect(Mathf.Round(plate.xMax-tutorialPointerVipWidth01+4f),plate.y-10f,tutorialPointerVipWidth01,14f));
            if(TwitchLink.LiveChannel(Online.SignedIn?Online.UserName:"")!=null)
            {
                // Uses the same height formula as LiveBadge: at px 1.8, round(12.6 + 8) = 21.
                float py=Mathf.Round(1.8f*7f+8f);
                Rect badge=new Rect(Mathf.Round(c.x-tutorialPointerLiveWidth01*.5f),Mathf.Round(plate.y-3f-py),tutorialPointerLiveWidth01,py);
                // Growing by 2 px right and down covers the 2 px drop shadow that LiveBadge draws.
                badge.xMax+=2f;badge.yMax+=2f;occupied=TutorialUnion01(occupied,badge);
            }
            // Converts to screen pixels by scaling by ui and offsetting by the safe frame origin.
            Rect frame=SafeFrame.Frame;return new Rect(frame.x+occupied.x*ui,frame.y+occupied.y*ui,occupied.width*ui,occupied.height*ui);
        }
        void DrawTutorialPointer01(Player p,Color accent)
        {
            // Runs only on Repaint events, so layout and input events do not draw or recompute the
            // pointer.
            if(Event.current==null||Event.current.type!=EventType.Repaint)return;
            Rect safe=SafeFrame.Frame;float pixelRatio=PauseDisplayMetrics.PixelRatio,time=Time.unscaledTime;
            if(!p||!PixelCamera.I)return;
            Vector3 targetV;
            if(!Onboarding.Target(p,out targetV))return;
            // The distance is measured in the horizontal XZ plane, ignoring height.
            Vector2 targetDelta=new Vector2(targetV.x-p.Pos.x,targetV.z-p.Pos.z);
            float meters=targetDelta.magnitude;
            // The hero, the target and a point 4 units toward the target are projected. The screen
            // direction is the difference between the aim point and the hero, which follows
            // perspective.
            Vector3 sh=PixelCamera.I.WorldToGUI(p.Pos+Vector3.up*1.1f),st=PixelCamera.I.WorldToGUI(targetV+Vector3.up*.4f),sa=PixelCamera.I.WorldToGUI(p.Pos+new Vector3(targetDelta.x,0,targetDelta.y).normalized*4f+Vector3.up*1.1f);
            // Stops if the hero or the aim point is behind the camera (z ≤ 0).
            if(sh.z<=0f||sa.z<=0f)return;
            // A target behind the camera is replaced by a point far outside safe. The on-screen
            // waypoint branch is then skipped and an arrow is used.
            Vector2 h=new Vector2(sh.x,sh.y),t=st.z>0?new Vector2(st.x,st.y):new Vector2(safe.xMin-safe.width-1,safe.yMin-safe.height-1),d=new Vector2(sa.x-sh.x,sa.y-sh.y);
            TutorialPointerAvoid01 avoid=default(TutorialPointerAvoid01);
            Vector3 feet=PixelCamera.I.WorldToGUI(p.Pos),head=PixelCamera.I.WorldToGUI(p.Pos+Vector3.up*2.15f);
            float bodyHeight=Mathf.Abs(feet.y-head.y);
            // The body box is 0.72 × the projected body height wide, centred on the hero.
            avoid.Body=UnityEngine.Rect.MinMaxRect(h.x-bodyHeight*.36f,Mathf.Min(head.y,feet.y),h.x+bodyHeight*.36f,Mathf.Max(head.y,feet.y));
            // The vital arc is avoided only if it was drawn this same frame.
            if(VitalArcVisible06&&VitalArcDrawFrame06==Time.frameCount)avoid.Arc=VitalArcRect06;
            avoid.Nameplate=TutorialOwnNameplate01(p);
            Rect hudFrame=new Rect(regionHudRect.x*regionHudScale,regionHudRect.y*regionHudScale,regionHudRect.width*regionHudScale,regionHudRect.height*regionHudScale),onboard=regionHudOnboardingRectPixels;
            // A default onboarding panel area is used when none was recorded.
            if(!TutorialRect01(onboard))onboard=new Rect(16*ui,142*ui,(TouchControls.Active?360:420)*ui,230*ui);
            avoid.LeftHud=TutorialFrameRect01(TutorialUnion01(hudFrame,onboard),safe);
            Rect top=TutorialUnion01(regionHudMinimapRectPixels,regionHudOnlineRectPixels);
            // The top-right area is widened 62 units to the left, but only when it exists.
            if(TutorialRect01(top))top.xMin-=62*ui;avoid.RightHud=TutorialFrameRect01(top,safe);
            // The bottom band is capped at 22% of the safe height.
            float bottomH=Mathf.Min(safe.height*.22f,TouchControls.Active?96f*Mathf.Max(1f,pixelRatio):160*ui);
            avoid.BottomHud=new Rect(safe.x,safe.yMax-bottomH,safe.width,bottomH);
            if(TouchControls.Active)
            {
                // The touch corners are squares of side min(21% of width, 42% of height).
                float keepout=Mathf.Min(safe.width*.21f,safe.height*.42f);
                avoid.TouchLeft=new Rect(safe.x,safe.yMax-keepout,keepout,keepout);
                avoid.TouchRight=new Rect(safe.xMax-keepout,safe.yMax-keepout,keepout,keepout);
            }
            // No pointer is drawn within 3.5 m of the target, for a non-finite distance, or before
            // the art is ready.
            if(!TutorialFinite01(meters)||meters<3.5f||!TutorialPointerArt01.Ready)return;
            int nextMeters=Mathf.Max(0,Mathf.RoundToInt(meters));
            // The text is rebuilt only when the rounded metre count changes, using invariant
            // culture so digits do not vary by locale.
            if(nextMeters!=tutorialPointerMeters01){tutorialPointerMeters01=nextMeters;tutorialPointerDistance01=nextMeters.ToString(CultureInfo.InvariantCulture)+" m";}
            // The matrix and colour are restored in finally, even when a draw call throws.
            Matrix4x4 oldMatrix=GUI.matrix;Color oldColor=GUI.color;
            try{
                GUI.matrix=Matrix4x4.identity;
                float safeRatio=TutorialFinite01(pixelRatio)&&pixelRatio>0f?Mathf.Clamp(pixelRatio,.5f,4f):1f;
                float fontPx=13f*safeRatio;
                Vector2 measured=TutorialPointerArt01.MeasureDistance(tutorialPointerDistance01,fontPx);
                // The raw pixelRatio is passed in; the solver clamps it the same way as safeRatio,
                // so the font size and layout scale agree.
                TutorialPointerLayout01 layout;if(!TryTutorialPointerLayout01(safe,h,t,d,pixelRatio,0,measured,avoid,out layout))return;
                float phase=time;
                bool reduce=!TutorialPointerArt01.EffectsEnabled;
                // A vertical bob of ±2 scaled px, disabled when effects are off. Only the draw
                // rectangle moves, not the label or the checked footprint.
                Vector2 drift=new Vector2(0f,reduce?0f:Mathf.Sin(phase*2.2439947f)*2f*safeRatio);layout.Draw.position+=drift;
                if(layout.Waypoint)TutorialPointerArt01.DrawWaypoint(layout.Draw,accent,time);else TutorialPointerArt01.DrawPointer(layout.Draw,layout.Direction,accent,time);
                TutorialPointerArt01.DrawDistance(layout.Label,tutorialPointerDistance01,accent,fontPx);
            }finally{GUI.matrix=oldMatrix;GUI.color=oldColor;}
        }

        // LIVE badge click behavior, persisted in PlayerPrefs ("ps_liveclick").
        public static bool LiveClicks { get { if (liveClicks < 0) { liveClicks = 1; try { liveClicks = PlayerPrefs.GetInt("ps_liveclick", 1); } catch { } } return liveClicks==1; }
            // Stores 1 or 0 and saves immediately. Exceptions are swallowed, so the cached value
            // changes even if saving fails. The getter treats a negative value as not yet loaded
            // and defaults to 1.
            set { liveClicks = value ? 1 : 0; try { PlayerPrefs.SetInt("ps_liveclick", liveClicks); PlayerPrefs.Save(); } catch { } } }
        /// <summary>
        /// Must match LiveBadge's size formula, because the nameplate avoidance uses it to size the
        /// badge.
        /// </summary>
        float LiveBadgeWidth(float px)
        {
            float h = Mathf.Round(px * 7f + 8f);
            return Mathf.Round(PixelFont.Width("LIVE", px) + h + 10f);
        }
        // Shared LIVE badge: outlined, LIVE text with a blinking pixel dot, an accent bar in the site's color.
        // Hover → peek card → click opens the channel.
        Rect LiveBadge(float cx, float y, string login, float alpha, float px = 1.8f, bool interactive = true,
            TwitchLink.Site site = TwitchLink.Site.Twitch)
        {
            string s = "LIVE";
            // At px 1.8, h = 21 and w = round(text width + 31).
            float tw = PixelFont.Width(s, px), h = Mathf.Round(px * 7f + 8f), w = Mathf.Round(tw + h + 10f);
            // The badge's bottom edge sits at y and it is centred horizontally on cx.
            Rect r = new Rect(Mathf.Round(cx - w / 2f), Mathf.Round(y - h), w, h);
            bool hov = interactive && r.Contains(mouse);
            // The blink cycle lasts 1.1 s, with the dot bright for the first 0.7 s.
            bool on = Mathf.Repeat(Time.unscaledTime, 1.1f) < 0.7f;
            Rect(new Rect(r.x + 2, r.y + 2, r.width, r.height), new Color(0, 0, 0, 0.45f * alpha));
            Rect(r, new Color(0.8f, 0.06f, 0.16f, 0.95f * alpha));
            Rect(new Rect(r.x, r.y, r.width, 2), new Color(1f, 1f, 1f, 0.25f * alpha));
            // The border becomes white and 2 px thick on hover.
            Frame(r, hov ? new Color(1, 1, 1, alpha) : new Color(0.2f, 0.02f, 0.05f, alpha), hov ? 2 : 1);
            Color acc = TwitchLink.SiteColor(site);
            Rect(new Rect(r.x, r.yMax - 2, r.width, 2), new Color(acc.r, acc.g, acc.b, alpha));
            float side = Mathf.Round(h - 10f);
            // The dot is a square of side h − 10, vertically centred and 5 px from the left edge.
            Rect blink = new Rect(r.x + 5, r.y + (h - side) / 2f, side, side);
            Rect(blink, new Color(1f, 1f, 1f, (on ? 1f : 0.3f) * alpha));
            if (on) Rect(new Rect(blink.x - 2, blink.y - 2, blink.width + 4, blink.height + 4), new Color(1f, 1f, 1f, 0.18f * alpha));
            PixelFont.Draw(blink.xMax + 5, r.y + 4, s, px, new Color(1f, 1f, 1f, alpha), false, true, true);
            if (hov)
            {
                badgeHover = true;
                LivePeek(r, login, interactive, site);
                // Only the left button opens the channel. clicked is cleared so later handlers in
                // the same GUI pass do not act on the same click.
                if (clicked && clickButton == 0) { clicked = false; Sfx.Play("ui", 0.5f, 0.08f); Online.OpenLink(TwitchLink.ChannelUrl(site, login)); }
            }
            if (interactive) Block(r);
            return r;
        }
        // Hovering the LIVE badge: thumbnail + stream title + a CLICK TO WATCH hint (the badge itself opens the channel).
        void LivePeek(Rect badge, string login, bool clickable, TwitchLink.Site site)
        {
            Color brand = TwitchLink.SiteColor(site);
            string title = TwitchLink.Title(login);
            string game = TwitchLink.Game(login);
            // The card is 304×232. x is clamped to stay 8 px inside the view, and the card flips
            // above the badge when it would pass 8 px from the bottom.
            float W = 304, H = 232;
            float x = Mathf.Round(Mathf.Clamp(badge.center.x - W / 2f, 8, VW - W - 8));
            float y = badge.yMax + 8f;
            if (y + H > VH - 8) y = badge.y - H - 8f;
            Rect card = new Rect(x, Mathf.Round(y), W, H);
            Rect(new Rect(card.x + 6, card.y + 7, card.width, card.height), new Color(0, 0, 0, 0.5f));
            Rect(card, new Color(0.1f, 0.075f, 0.16f, 0.98f));
            Frame(new Rect(card.x - 2, card.y - 2, card.width + 4, card.height + 4), brand, 2);
            Frame(card, new Color(0.03f, 0.015f, 0.06f), 1);
            // The thumbnail is 288×162, a 16:9 area inset 8 px; preview textures are fitted
            // without cropping.
            Rect thumb = new Rect(card.x + 8, card.y + 8, 288, 162);
            Rect(thumb, Color.black);
            Texture2D preview = TwitchLink.Thumb(login);
            if (preview) GUI.DrawTexture(thumb, preview, ScaleMode.ScaleToFit);
            else PixelFont.Draw(thumb.center.x, thumb.center.y - 6, "...", 2f, new Color(1, 1, 1, 0.5f), true, true, true);
            float lp = Mathf.Round(1.5f * 7f + 8f);
            Rect live = new Rect(thumb.x + 6, thumb.y + 6, PixelFont.Width("LIVE", 1.5f) + lp + 10f, lp);
            Rect(live, new Color(0.8f, 0.06f, 0.16f, 0.95f));
            float side = lp - 10f;
            bool on = Mathf.Repeat(Time.unscaledTime, 1.1f) < 0.7f;
            Rect(new Rect(live.x + 5, live.y + 5, side, side), new Color(1, 1, 1, on ? 1f : 0.3f));
            PixelFont.Draw(live.x + 10 + side, live.y + 4, "LIVE", 1.5f, Color.white, false, true, true);
            // Falls back to the channel label when the stream title is empty.
            Text(new Rect(card.x + 8 + 2, thumb.yMax + 6f, 284, UxHdAccount - 10f), Loc.Raw(string.IsNullOrEmpty(title)
                ? TwitchLink.ChannelLabel(site, login) : Ellipsize(title, 15, 284)), 15, Color.white, TextAnchor.UpperLeft, true);
            // The game name and a separator are prefixed only when a game is known.
            string meta = (string.IsNullOrEmpty(game) ? "" : game + "  ·  ") + TwitchLink.ChannelLabel(site, login);
            Text(new Rect(card.x + 8 + 2, thumb.yMax + MobileTrackDivider, 284, UxPauseSessionTitle), Loc.Raw(Ellipsize(meta, 13, 284)), 13,
                Color.Lerp(brand, Color.white, 0.4f), TextAnchor.UpperLeft, true);
            if (clickable) PixelFont.Draw(card.center.x, thumb.yMax + 47f, "CLICK TO WATCH", 1.2f, new Color(1, 1, 1, 0.55f), true, true, true);
        }
        /// <summary>
        /// Sets the shared style's font size and does not restore it. The string is returned
        /// unchanged if it fits. Otherwise one character is removed at a time until s + "..." fits
        /// or a single character remains, measuring once per removal.
        /// </summary>
        string Ellipsize(string s, int size, float maxW)
        {
            style.fontSize = size;
            if (style.CalcSize(new GUIContent(s)).x <= maxW) return s;
            while (s.Length > 1 && style.CalcSize(new GUIContent(s + "...")).x > maxW) s = s.Substring(0, s.Length - 1);
            return s + "...";
        }

        /// <summary>
        /// A first open records the time and resets the mobile layout. Tab 5 is honoured only when
        /// VipStoreAllowed; any other tab is clamped to 0–4, so a disallowed 5 becomes 4 and −2
        /// becomes 0. The catalog reloads unless review mode is active.
        /// </summary>
        public static void OpenVip(int tab)
        {
            if (!vipOpen) vipOpenedAt = Time.unscaledTime;
            if (!vipOpen && I) I.VipMobileReset06();
            bool pickups = tab == 5 && VipStoreAllowed;
            if (pickups && I) I.ResetVipPlans();
            vipOpen = true; vipPrevTab = vipTab; vipTab = pickups ? 5 : Mathf.Clamp(tab, 0, 4); vipTabAt = Time.unscaledTime;
            if (!VipReviewActive) StoreCatalog.Load(true);
            Sfx.Play("ui", 0.6f, 0.08f);
        }
        /// <summary>
        /// Does nothing for the current tab. Otherwise it resets scroll and dragging, closes mobile
        /// text entry and clears keyboard focus. Unlike OpenVip, it does not clamp the tab index.
        /// </summary>
        void VipTab(int tab)
        {
            if (tab == vipTab) return;
            vipPrevTab = vipTab; vipTab = tab; vipTabAt = Time.unscaledTime; vipScroll = Vector2.zero; vipScrollDragging = false;
            MobileText.Close();
            GUI.FocusControl(null);
            Sfx.Play("ui", 0.5f, 0.08f);
        }
    }
}
