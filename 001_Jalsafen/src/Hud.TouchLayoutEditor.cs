/*
 * Runs an in-game editor that lets a player drag and resize on-screen touch controls in a layout
 * space 720 units tall, derived from SafeFrame.Frame. Opening starts a TouchLayout26 draft and
 * clears gameplay input. Each tick re-measures, rebuilds the control list and tool rectangles,
 * reads touches (or the mouse when no touch exists) and drives a gesture machine with one owning
 * contact: begin picks a tap, slider or move gesture, move updates the draft, and end runs a tap's
 * action only if the finger stayed on its button. Drawing repeats the same measure, collect and
 * layout steps on repaint, so drawn rectangles match the ones used for hit-testing. Saving
 * succeeds only when the draft's width matches the current viewport and no customized control
 * overlaps another; otherwise the draft stays and a notice shows for five seconds.
 */
using System;
using UnityEngine;
namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        private void OpenTouchLayoutEditor26()
        {
            if (!CanOpenTouchLayoutEditor26()) return;
            Rect frame=SafeFrame.Frame;
            // The draft is keyed by layout width, the frame width divided by the 720-based scale:
            // a 1920x1080 frame gives scale 1.5 and width 1280. If Begin refuses, the editor stays
            // closed and no other state is touched.
            if (!TouchLayout26.Begin(frame.width/Mathf.Max(0.01f,frame.height/720f))) return;
            settingsOpen=true;settingsTab=1;hudEditorOpen12=false;
            // Any text entry, key capture and live gameplay touches are dropped, and primary input
            // is held until release, so the touch that opened the editor neither reaches gameplay
            // nor closes the panel.
            MobileText.Close();Keybinds.CancelCapture();
            TouchControls.CancelGameplayTouches();
            TouchControls.HoldPanelCloseUntilRelease();
            GameInput.ResetGameplayInput();GameInput.SuppressPrimaryUntilRelease();
            TouchControls.RefreshLayout26();
            // Editing always starts on the joystick, with the tool panels visible and no reset
            // prompt.
            touchSelected26=TouchJoystick26;touchToolsHidden26=touchResetConfirm26=false;
            // Waiting for release makes the tick ignore every contact until all are lifted, so the
            // opening tap cannot start a gesture.
            touchOwns26=false;touchGesture26=TouchEditGesture26.None;touchWaitRelease26=true;
            touchEditMessage26=null;
            // This snapshot is what the tick compares against to detect a resize or rotation.
            touchLastFrame26=frame;touchLastBounds26=TouchControls.LayoutBounds26;
            touchLastWidth26=Screen.width;touchLastHeight26=Screen.height;
            clicked=false;
        }
        /// <summary>
        /// With save true, each failed check returns early with a notice, leaving the editor open
        /// and the draft intact. With save false, the draft is discarded.
        /// </summary>
        private void CloseTouchLayoutEditor26(bool save)
        {
            if(!TouchLayout26.Editing)return;
            if(save)
            {
                // The draft was started at one layout width; a rotation changes touchWidth26, and
                // saving is refused until it matches again.
                if(!TouchLayout26.MatchesViewport(touchWidth26))
                {
                    TouchEditNotice26("Return to the original orientation to save.");
                    return;
                }
                string problem=TouchEditCollision26();
                if(problem!=null){TouchEditNotice26(problem);return;}
                if(!TouchLayout26.Save(touchWidth26))
                {
                    TouchEditNotice26("Could not save. Your changes are still here.");
                    return;
                }
            }
            else TouchLayout26.Cancel();
            // After either outcome, gesture state is cleared and input waits for release, so the
            // closing tap does not carry into the settings panel or gameplay.
            touchOwns26=false;touchGesture26=TouchEditGesture26.None;touchWaitRelease26=true;
            touchResetConfirm26=false;
            settingsOpen=true;settingsTab=1;
            // The live controls are rebuilt so they pick up the saved layout or revert from the
            // discarded draft.
            TouchControls.RefreshLayout26();
            TouchControls.CancelGameplayTouches();
            TouchControls.HoldPanelCloseUntilRelease();
            GameInput.ResetGameplayInput();GameInput.SuppressPrimaryUntilRelease();
            clicked=false;
        }
        private void TickTouchLayoutEditor26()
        {
            if(!TouchLayout26.Editing)return;
            Player p=Player.I;
            // Any state that makes editing inappropriate cancels the draft. settingsOpen is then
            // cleared, because Close itself sets it back to true.
            if(!p||p.dead||!TouchControls.Active||Game.Traveling||Game.PendingMigration||Game.ChoosingClass||!Integrity.Genuine||Online.SeatLost||Online.HeroExitActive||AppUpdate.Required||StudioIntro21.BlocksInput||p.state!=Player.State.Free||p.InCombat)
            { CloseTouchLayoutEditor26(false);settingsOpen=false;return; }
            settingsOpen=true;
            // Order matters: measuring sets touchWidth26 and touchUnit26, which collecting and
            // layout use; the layout needs the collected controls to place the inspector away from
            // the selected one.
            TouchEditMeasure26();
            TouchEditCollectControls26();
            TouchEditRects26();
            ReadTouchEditContacts26();
            // A contact or the left mouse button still down counts as held; this decides when a
            // wait for release ends.
            bool keyHeld=false;for(int i=0;i<touchEditContacts26.Count;i++)keyHeld|=touchEditContacts26[i].held;
            keyHeld|=Input.GetMouseButton(0);
            Rect frame=SafeFrame.Frame;
            Rect bounds=TouchControls.LayoutBounds26;
            // The snapshot is refreshed every frame, so a change is reported for one frame only.
            // That is enough to cancel a gesture whose layout coordinates no longer line up with
            // the screen.
            bool viewportChanged=frame!=touchLastFrame26||bounds!=touchLastBounds26||Screen.width!=touchLastWidth26||Screen.height!=touchLastHeight26;
            touchLastFrame26=frame;touchLastWidth26=Screen.width;touchLastHeight26=Screen.height;touchLastBounds26=bounds;
            // Losing focus or changing the viewport drops the current gesture and requires a full
            // release before new input counts.
            if(!Application.isFocused||!GameInput.HasGameplayFocus||viewportChanged)
            { CancelTouchEditGesture26();touchWaitRelease26=true;return; }
            // Escape first dismisses an open reset prompt; only a second press, with no prompt,
            // cancels the whole editor.
            if(TouchEditEscape26())
            {
                CancelTouchEditGesture26();
                if(touchResetConfirm26){touchResetConfirm26=false;touchWaitRelease26=true;}
                else CloseTouchLayoutEditor26(false);
                return;
            }
            if(touchWaitRelease26)
            { if(!keyHeld)touchWaitRelease26=false; return; }
            // While a gesture is owned, only the owning contact is followed and every other finger
            // is ignored.
            if(touchOwns26)
            {
                for(int i=0;i<touchEditContacts26.Count;i++)
                {
                    TouchEditContact26 c=touchEditContacts26[i];
                    if(c.id!=touchOwner26)continue;
                    if(c.canceled){CancelTouchEditGesture26();touchWaitRelease26=true;return;}
                    Vector2 point=TouchEditPoint26(c.screen);
                    if(c.ended){EndTouchEditGesture26(point);touchWaitRelease26=true;return;}
                    // A contact that is neither held nor ended, such as a mouse entry created by a
                    // release, cancels the gesture instead of moving it.
                    if(c.held)MoveTouchEditGesture26(point);
                    else {CancelTouchEditGesture26();touchWaitRelease26=true;}
                    return;
                }
                // The owning finger has vanished from this frame's contacts, so the gesture cannot
                // finish normally and is dropped.
                CancelTouchEditGesture26();touchWaitRelease26=true;return;
            }
            // With no gesture owned, the first contact that began this frame starts one; any
            // further new contacts are ignored until it ends.
            for(int i=0;i<touchEditContacts26.Count;i++)
            {
                TouchEditContact26 c=touchEditContacts26[i];
                if(c.began&&c.held&&!c.canceled){BeginTouchEditGesture26(c.id,TouchEditPoint26(c.screen));return;}
            }
        }
        /// <summary>
        /// Converts the safe frame into layout units. For a frame 1080 high the scale is 1.5, the
        /// width becomes frame.width/1.5, and touchUnit26 is PixelRatio/1.5, so sizes multiplied by
        /// it follow device pixel density.
        /// </summary>
        private void TouchEditMeasure26()
        {
            Rect frame=SafeFrame.Frame;
            float scale=Mathf.Max(0.01f,frame.height/720f);
            touchWidth26=frame.width/scale;
            touchUnit26=PauseDisplayMetrics.PixelRatio/scale;
        }
        /// <summary>
        /// Screen positions have their origin at the bottom left. This flips y and makes the point
        /// relative to the frame: with Screen.height 1080 and a frame at the origin, (960,270) maps
        /// to (640,540).
        /// </summary>
        private Vector2 TouchEditPoint26(Vector2 screen)
        {
            Rect frame=SafeFrame.Frame;
            float scale=Mathf.Max(0.01f,frame.height/720f);
            return new Vector2((screen.x-frame.x)/scale,(Screen.height-screen.y-frame.y)/scale);
        }
        /// <summary>
        /// Rebuilds the contact list each call. The mouse is added only when there are no touches,
        /// under the id int.MinValue so it can own a gesture like a finger; it is never marked
        /// canceled.
        /// </summary>
        private void ReadTouchEditContacts26()
        {
            touchEditContacts26.Clear();
            bool sawTouch=false;
            for(int i=0;i<Input.touchCount;i++)
            {
                Touch touch=Input.GetTouch(i);sawTouch=true;
                bool ended=touch.phase==TouchPhase.Ended,canceled=touch.phase==TouchPhase.Canceled;
                touchEditContacts26.Add(new TouchEditContact26{
                    id=touch.fingerId,screen=touch.position,began=touch.phase==TouchPhase.Began,
                    ended=ended,canceled=canceled,held=!ended&&!canceled
                });
            }
            if(!sawTouch&&(Input.GetMouseButton(0)||Input.GetMouseButtonUp(0)))
                touchEditContacts26.Add(new TouchEditContact26{
                    id=int.MinValue,screen=Input.mousePosition,began=Input.GetMouseButtonDown(0),
                    ended=Input.GetMouseButtonUp(0),held=Input.GetMouseButton(0)
                });
        }
        private static bool TouchEditEscape26()
        { return Input.GetKeyDown(KeyCode.Escape); }
        /// <summary>
        /// Looks up a control's default center, radius and ability slot. The joystick uses slot -1.
        /// An unknown id returns false with a zero center and a radius of 1.
        /// </summary>
        private bool TouchEditDefault26(int id,out Vector2 center,out float radius,out int slot)
        {
            if(id==TouchJoystick26)
            {center=TouchControls.DefaultStickHome26;radius=TouchControls.DefaultStickR26;slot=-1;return true;}
            foreach(TouchControls.Btn b in TouchControls.DefaultButtons26)
            {
                if((int)b.b==id){center=b.c;radius=b.r;slot=b.slot;return true;}
            }
            center=Vector2.zero;radius=1f;slot=-1;return false;
        }
        /// <summary>
        /// Ids with no default are skipped. Each remaining control is placed by
        /// TouchLayout26.Resolve for the current width and bounds, which also reports whether the
        /// draft customized it.
        /// </summary>
        private void TouchEditCollectControls26()
        {
            touchEditControls26.Clear();
            for(int i=0;i<TouchEditable26.Length;i++)
            {
                int id=TouchEditable26[i];
                if(!TouchEditDefault26(id,out Vector2 defaultCenter,out float radius,out int slot))continue;
                TouchLayout26.Placement p=TouchLayout26.Resolve(id,defaultCenter,radius,touchWidth26,TouchControls.LayoutBounds26);
                touchEditControls26.Add(new TouchEditControl26{
                    id=id,center=p.center,radius=p.radius,slot=slot,customized=p.customized
                });
            }
        }
        /// <summary>
        /// When the selection is not in the list, this returns the zeroed struct (center at origin,
        /// radius 0), which the layout then treats as a small box at the origin.
        /// </summary>
        private TouchEditControl26 SelectedTouchEdit26()
        {
            for(int i=0;i<touchEditControls26.Count;i++)if(touchEditControls26[i].id==touchSelected26)return touchEditControls26[i];
            return default(TouchEditControl26);
        }
        private void TouchEditRects26()
        {
            // While the slider is being dragged the rectangles are frozen. Resizing the selected
            // control could otherwise move the inspector, and the slider with it, under the
            // finger.
            if(touchOwns26&&touchGesture26==TouchEditGesture26.Slider)
                return;
            float u=touchUnit26;
            Rect gameplay=TouchControls.LayoutBounds26;
            // Below 400 units the top bar grows to two rows, 102u instead of 52u tall.
            bool compact=gameplay.width<400*u;
            touchTop26=new Rect(gameplay.x+6*u,gameplay.y+6*u,gameplay.width-12*u,(compact?102:52)*u);
            // Buttons are laid out right to left: Save, then Cancel, then Reset all and Hide. With
            // u=1 and a bar ending at 1274, Save starts at 1194, Cancel at 1106, Reset all at 1004
            // and Hide at 908.
            float y=touchTop26.y+4*u,right=touchTop26.xMax-6*u;
            touchSave26=new Rect(right-74*u,y,74*u,44*u);right=touchSave26.x-6*u;
            touchCancel26=new Rect(right-82*u,y,82*u,44*u);right=touchCancel26.x-6*u;
            // In compact mode the second pair restarts at the right edge, one row (50u) lower.
            if(compact){right=touchTop26.xMax-6*u;y+=50*u;}
            touchResetAll26=new Rect(right-96*u,y,96*u,44*u);right=touchResetAll26.x-6*u;
            touchHide26=new Rect(right-90*u,y,90*u,44*u);
            float inspectorWidth=Mathf.Min(330*u,gameplay.width-16*u),inspectorHeight=160*u;
            touchInspector26=new Rect(gameplay.center.x-inspectorWidth*0.5f,touchTop26.yMax+8*u,inspectorWidth,inspectorHeight);
            var selected=SelectedTouchEdit26();
            // The 14-unit padding matches the touch slack used when picking a control, so the
            // inspector avoids the whole grabbable area.
            Rect selectedBounds=new Rect(selected.center.x-selected.radius-14f,selected.center.y-selected.radius-14f,(selected.radius+14f)*2f,(selected.radius+14f)*2f);
            if(touchInspector26.Overlaps(selectedBounds))
            {
                float left=gameplay.x+8*u,right2=gameplay.xMax-inspectorWidth-8*u;
                // The inspector jumps to the side opposite the selected control: a control left of
                // center sends it to the right edge.
                touchInspector26.x=selected.center.x<gameplay.center.x?right2:left;
            }
            float ix=touchInspector26.x,iy=touchInspector26.y;
            touchPrevious26=new Rect(ix+6*u,iy+6*u,44*u,44*u);
            touchNext26=new Rect(touchInspector26.xMax-50*u,iy+6*u,44*u,44*u);
            touchMinus26=new Rect(ix+10*u,iy+58*u,44*u,44*u);
            touchPlus26=new Rect(touchInspector26.xMax-54*u,iy+58*u,44*u,44*u);
            // The slider fills the space between the minus and plus buttons, leaving an 8u gap on
            // each side.
            touchSlider26=new Rect(touchMinus26.xMax+8*u,iy+58*u,touchPlus26.x-touchMinus26.xMax-16*u,44*u);
            touchResetSelected26=new Rect(ix+12*u,iy+110*u,inspectorWidth-24*u,44*u);
            touchShow26=new Rect(gameplay.center.x-70*u,gameplay.y+8*u,140*u,44*u);
            // The Show tools button drops to the bottom edge if it would cover the selected
            // control.
            if(touchShow26.Overlaps(selectedBounds))
                touchShow26.y=gameplay.yMax-44*u;
            float cw=Mathf.Min(344*u,gameplay.width-20*u),ch=166*u;
            touchConfirm26=new Rect(gameplay.center.x-cw*0.5f,gameplay.center.y-ch*0.5f,cw,ch);
            touchConfirmNo26=new Rect(touchConfirm26.x+12*u,touchConfirm26.yMax-54*u,(cw-36*u)*0.5f,44*u);
            touchConfirmYes26=new Rect(touchConfirmNo26.xMax+12*u,touchConfirmNo26.y,touchConfirmNo26.width,44*u);
        }
        /// <summary>
        /// Hit-testing runs in priority order. An open reset prompt accepts only its two buttons.
        /// Hidden tools accept only Show. The top bar is always live, but inspector buttons respond
        /// only when the viewport matches the draft. The hit rectangle is returned so release can
        /// be checked against it.
        /// </summary>
        private TouchEditAction26 HitTouchEditAction26(Vector2 point,out Rect rect)
        {
            rect=default(Rect);
            if(touchResetConfirm26)
            {
                if(touchConfirmYes26.Contains(point)){rect=touchConfirmYes26;return TouchEditAction26.ConfirmReset;}
                if(touchConfirmNo26.Contains(point)){rect=touchConfirmNo26;return TouchEditAction26.DismissReset;}
                return TouchEditAction26.None;
            }
            if(touchToolsHidden26)
            {
                if(touchShow26.Contains(point)){rect=touchShow26;return TouchEditAction26.ShowTools;}
                return TouchEditAction26.None;
            }
            if(touchSave26.Contains(point)){rect=touchSave26;return TouchEditAction26.Save;}
            if(touchCancel26.Contains(point)){rect=touchCancel26;return TouchEditAction26.Cancel;}
            if(touchResetAll26.Contains(point)){rect=touchResetAll26;return TouchEditAction26.ResetAll;}
            if(touchHide26.Contains(point)){rect=touchHide26;return TouchEditAction26.HideTools;}
            if(!TouchLayout26.MatchesViewport(touchWidth26))return TouchEditAction26.None;
            if(touchPrevious26.Contains(point)){rect=touchPrevious26;return TouchEditAction26.Previous;}
            if(touchNext26.Contains(point)){rect=touchNext26;return TouchEditAction26.Next;}
            if(touchMinus26.Contains(point)){rect=touchMinus26;return TouchEditAction26.Smaller;}
            if(touchPlus26.Contains(point)){rect=touchPlus26;return TouchEditAction26.Larger;}
            if(touchResetSelected26.Contains(point)){rect=touchResetSelected26;return TouchEditAction26.ResetSelected;}
            return TouchEditAction26.None;
        }
        private void BeginTouchEditGesture26(int id,Vector2 point)
        {
            touchOwns26=true;touchOwner26=id;touchStart26=point;touchMoved26=false;
            touchAction26=HitTouchEditAction26(point,out touchPressedRect26);
            // Every gesture starts as a tap. A hit on a button, or any touch while the reset
            // prompt is open, stays a tap and ends here.
            touchGesture26=TouchEditGesture26.Tap;
            if(touchAction26!=TouchEditAction26.None||touchResetConfirm26)return;
            if(!TouchLayout26.MatchesViewport(touchWidth26))return;
            if(!touchToolsHidden26&&touchSlider26.Contains(point))
            {
                // Grabbing the slider records the starting scale and applies the touched position
                // at once, so a press without movement still sets the value.
                RememberTouchEdit26();touchGesture26=TouchEditGesture26.Slider;
                TouchEditSlider26(point.x);return;
            }
            // Touches on the tool panels that miss a button are absorbed rather than reaching
            // controls underneath.
            if(!touchToolsHidden26&&(touchTop26.Contains(point)||touchInspector26.Contains(point)))return;
            float bestDistance=float.MaxValue;int best=-1;
            for(int i=0;i<touchEditControls26.Count;i++)
            {
                TouchEditControl26 c=touchEditControls26[i];
                float d=Vector2.Distance(point,c.center);
                // The nearest control whose center lies within its radius plus 14 units wins, so
                // overlapping controls resolve to the closest.
                if(d<=c.radius+14f&&d<bestDistance){bestDistance=d;best=i;}
            }
            if(best<0)return;
            TouchEditControl26 selected=touchEditControls26[best];
            // The grab offset keeps the control from jumping so that its center sits under the
            // finger.
            touchSelected26=selected.id;touchOffset26=point-selected.center;
            RememberTouchEdit26();
            touchGesture26=TouchEditGesture26.Move;
        }
        /// <summary>
        /// Records the selected control's scale and default radius at gesture start. Set is given
        /// these during a drag so moving a control never changes its size.
        /// </summary>
        private void RememberTouchEdit26()
        {
            touchOriginalScale26=TouchLayout26.GetScale(touchSelected26,touchWidth26);
            TouchEditDefault26(touchSelected26,out Vector2 unused,out touchDefaultRadius26,out int unusedSlot);
        }
        private void MoveTouchEditGesture26(Vector2 point)
        {
            // Movement counts only after passing 6 units (36 is 6 squared), so a quick tap on a
            // control selects it without nudging it.
            if((point-touchStart26).sqrMagnitude>36*touchUnit26*touchUnit26)touchMoved26=true;
            if(touchGesture26==TouchEditGesture26.Move&&touchMoved26)
                TouchLayout26.Set(touchSelected26,point-touchOffset26,touchDefaultRadius26,touchOriginalScale26,touchWidth26,TouchControls.LayoutBounds26);
            else if(touchGesture26==TouchEditGesture26.Slider)TouchEditSlider26(point.x);
        }
        /// <summary>
        /// A final move applies the release position.
        /// </summary>
        private void EndTouchEditGesture26(Vector2 point)
        {
            if(touchGesture26==TouchEditGesture26.Move||touchGesture26==TouchEditGesture26.Slider)MoveTouchEditGesture26(point);
            TouchEditAction26 action=touchAction26;
            // A tap commits only if it never passed 6 units, ended inside the rectangle it
            // pressed, and lies within about 4.9 units of its start (the square root of 24).
            bool commit=touchGesture26==TouchEditGesture26.Tap&&
                        !touchMoved26&&touchPressedRect26.Contains(point)&&
                        (point-touchStart26).sqrMagnitude<=24*touchUnit26*touchUnit26;
            touchOwns26=false;touchGesture26=TouchEditGesture26.None;
            // A committed tap with no action, such as one that only selected a control, falls
            // through the action switch and does nothing.
            if(commit)PerformTouchEditAction26(action);
        }
        private void CancelTouchEditGesture26()
        {touchOwns26=false;touchGesture26=TouchEditGesture26.None;touchAction26=TouchEditAction26.None;}
        /// <summary>
        /// Cancel, Save, showing and hiding tools, and dismissing the prompt always work. Actions
        /// that change the draft need the viewport to match. Reset all is two steps: the first tap
        /// opens the prompt and ConfirmReset performs it. Minus and plus step the scale by 0.05.
        /// </summary>
        private void PerformTouchEditAction26(TouchEditAction26 action)
        {
            switch(action)
            {
                case TouchEditAction26.Cancel:CloseTouchLayoutEditor26(false);break;
                case TouchEditAction26.Save:CloseTouchLayoutEditor26(true);break;
                case TouchEditAction26.HideTools:touchToolsHidden26=true;break;
                case TouchEditAction26.ShowTools:touchToolsHidden26=false;break;
                case TouchEditAction26.DismissReset:touchResetConfirm26=false;break;
                default:
                    if(!TouchLayout26.MatchesViewport(touchWidth26))break;
                    switch(action)
                    {
                        case TouchEditAction26.ResetAll:touchResetConfirm26=true;break;
                        case TouchEditAction26.ConfirmReset:TouchLayout26.ResetAll();touchResetConfirm26=false;break;
                        case TouchEditAction26.ResetSelected:TouchLayout26.ResetSelected(touchSelected26);break;
                        case TouchEditAction26.Previous:CycleTouchEdit26(-1);break;
                        case TouchEditAction26.Next:CycleTouchEdit26(1);break;
                        case TouchEditAction26.Smaller:SetTouchEditScale26(TouchLayout26.GetScale(touchSelected26,touchWidth26)-0.05f);break;
                        case TouchEditAction26.Larger:SetTouchEditScale26(TouchLayout26.GetScale(touchSelected26,touchWidth26)+0.05f);break;
                    }break;
            }
        }
        private void CycleTouchEdit26(int direction)
        {
            for(int i=0;i<TouchEditable26.Length;i++)
                if(TouchEditable26[i]==touchSelected26)
                {
                    // The index wraps both ways: with five controls, going back from index 0 gives
                    // (0-1+5)%5 = 4.
                    touchSelected26=TouchEditable26[(i+direction+TouchEditable26.Length)%TouchEditable26.Length];
                    return;
                }
            // If the selection is not editable, it falls back to the joystick.
            touchSelected26=TouchJoystick26;
        }
        private void TouchEditSlider26(float x)
        {
            // The position along the slider maps to 0 to 1; the width floor of 1 avoids dividing
            // by zero. The result is interpolated over 0.75 to 1.6 and rounded to steps of 0.05:
            // the midpoint gives 1.175, and 23.5 rounds to 24, which is 1.2.
            float t=Mathf.Clamp01((x-touchSlider26.xMin)/Mathf.Max(1f,touchSlider26.width));
            SetTouchEditScale26(Mathf.Round(Mathf.Lerp(0.75f,1.6f,t)*20f)/20f);
        }
        private void SetTouchEditScale26(float scale)
        {
            if(!TouchEditDefault26(touchSelected26,out Vector2 unused,out float radius,out int unusedSlot))return;
            TouchEditControl26 c=SelectedTouchEdit26();
            // The minimum scale keeps the control's touch reach (scaled radius plus 14) at least
            // 24u. With a radius of 40 and u=2 this is (48-14)/40=0.85. It is clamped to the
            // slider range and rounded up to the next 0.05.
            float min=Mathf.Clamp((24*touchUnit26-14f)/Mathf.Max(1f,radius),0.75f,1.6f);
            min=Mathf.Ceil(min*20f)/20f;
            // The scale is changed in place: the control keeps its current center.
            TouchLayout26.Set(touchSelected26,c.center,radius,Mathf.Clamp(scale,min,1.6f),touchWidth26,TouchControls.LayoutBounds26);
        }
        private string TouchEditCollision26()
        {
            // Controls are re-collected first, so the check sees the draft as it is now.
            TouchEditCollectControls26();
            for(int i=0;i<touchEditControls26.Count;i++)
                for(int j=i+1;j<touchEditControls26.Count;j++)
                {
                    TouchEditControl26 a=touchEditControls26[i],b=touchEditControls26[j];
                    // Pairs where both controls are still at their defaults are skipped, so only
                    // the player's changes can block a save. A pair collides when its centers are
                    // closer than the larger radius plus 8. Only the first collision found is
                    // reported.
                    if(!a.customized&&!b.customized)continue;
                    if(Vector2.Distance(a.center,b.center)<Mathf.Max(a.radius,b.radius)+8)
                        return Loc.T("Move these controls apart:")+" "+Loc.T(TouchEditName26(a.id))+" / "+Loc.T(TouchEditName26(b.id));
                }
            return null;
        }
        private string TouchEditName26(int id)
        {
            if(id==TouchJoystick26)return "Joystick";
            // When the control maps to an ability, the ability's name is shown. Slot 7 reads the
            // dock ability; other slots must lie within the player's ability array. Otherwise a
            // fixed label by button type is used.
            if(TouchEditDefault26(id,out Vector2 unused,out float unusedRadius,out int slot)&&Player.I)
            {
                Player p=Player.I;
                Ability a=slot==7?DockAbility(p,7):p.abilities!=null&&slot>=0&&slot<p.abilities.Length?p.abilities[slot]:null;
                if(a!=null)return a.name;
            }
            switch((TouchControls.B)id)
            {
                case TouchControls.B.Attack:return "Primary attack";
                case TouchControls.B.Rmb:return "Secondary skill";
                case TouchControls.B.Dash:return "Dash";
                case TouchControls.B.Q:return "Skill 1";
                case TouchControls.B.E:return "Skill 2";
                case TouchControls.B.R:return "Skill 3";
                case TouchControls.B.Ult:return "Ultimate";
                case TouchControls.B.Spell2:return "Extra spell";
                case TouchControls.B.Ex:return "EX";
                case TouchControls.B.Flask:return "Potion";
                case TouchControls.B.Relic:return "Relic";
                case TouchControls.B.Menu:return "Menu";
                case TouchControls.B.Bag:return "Inventory";
                case TouchControls.B.Chat:return "Chat";
                case TouchControls.B.Emote:return "Emote";
                case TouchControls.B.App:return "Install app";
                default:return "Control";
            }
        }
        /// <summary>
        /// The notice shows for five seconds of unscaled time, so pausing does not stretch it.
        /// </summary>
        private void TouchEditNotice26(string text)
        {
            touchEditMessage26=text;
            touchEditMessageUntil26=Time.unscaledTime+5;
        }
        private void DrawTouchLayoutEditor26(Player p)
        {
            if(!TouchLayout26.Editing)return;
            // The pointer is marked as over UI on every event, not only on repaint, so the game
            // ignores it while editing.
            MouseOverUI=true;
            if(Event.current.type!=EventType.Repaint)return;
            SetScale(720);
            // Geometry is recomputed on each repaint at the same 720 scale, so what is drawn lines
            // up with what the tick hit-tests.
            TouchEditMeasure26();
            TouchEditCollectControls26();
            TouchEditRects26();
            float u=touchUnit26;
            Rect(new Rect(0,0,VW,VH),new Color(0.025f,0.015f,0.045f,0.56f));
            Frame(TouchControls.LayoutBounds26,new Color(0.72f,0.54f,0.93f,0.5f),Mathf.Max(1,u));
            Color accent=Art.Hex("b58be9");
            foreach(TouchEditControl26 c in touchEditControls26)DrawTouchEditControl26(p,c,accent);
            if(touchToolsHidden26)
            {
                DrawTouchEditButton26(touchShow26,"Show tools",TouchEditAction26.ShowTools,true);
                return;
            }
            TouchEditPlate26(touchTop26,false);
            float titleW=touchHide26.x-touchTop26.x-16*u;
            // The title is drawn only when at least 190u remains to the left of the Hide button.
            if(titleW>=190*u)Text(new Rect(touchTop26.x+10*u,touchTop26.y,titleW,touchTop26.height),"Touch controls",Mathf.CeilToInt(16*u),Color.white,TextAnchor.MiddleLeft);
            bool fitted=TouchLayout26.MatchesViewport(touchWidth26);
            string collision=fitted?TouchEditCollision26():null;
            DrawTouchEditButton26(touchHide26,"Hide tools",TouchEditAction26.HideTools,true);
            DrawTouchEditButton26(touchResetAll26,"Reset all",TouchEditAction26.ResetAll,fitted);
            DrawTouchEditButton26(touchCancel26,"Cancel",TouchEditAction26.Cancel,true);
            // Save is enabled only when the width fits and nothing collides; Reset all only needs
            // the width to fit.
            DrawTouchEditButton26(touchSave26,"Save",TouchEditAction26.Save,fitted&&collision==null,true);
            // When the orientation differs from the draft's, the inspector is replaced by a
            // notice, matching hit-testing, which ignores inspector buttons in that state.
            if(!fitted)
            {
                Rect viewport=TouchControls.LayoutBounds26;
                Rect notice=new Rect(viewport.x+16*u,touchTop26.yMax+12*u,viewport.width-32*u,80*u);
                TouchEditPlate26(notice,true);
                TouchEditWrapped26(new Rect(notice.x+12*u,notice.y+8*u,notice.width-24*u,notice.height-16*u),
                    "Return to the original orientation to save. Your draft is still here.",16,Color.white);
                return;
            }
            TouchEditPlate26(touchInspector26,true);
            DrawTouchEditButton26(touchPrevious26,"<",TouchEditAction26.Previous,true);
            DrawTouchEditButton26(touchNext26,">",TouchEditAction26.Next,true);
            Rect name=new Rect(touchPrevious26.xMax+4*u,touchPrevious26.y,touchNext26.x-touchPrevious26.xMax-8*u,44*u);
            TouchEditWrapped26(name,TouchEditName26(touchSelected26),15,Color.white);
            DrawTouchEditButton26(touchMinus26,"-",TouchEditAction26.Smaller,true);
            DrawTouchEditButton26(touchPlus26,"+",TouchEditAction26.Larger,true);
            float scale=TouchLayout26.GetScale(touchSelected26,touchWidth26);
            Rect track=new Rect(touchSlider26.x,touchSlider26.center.y+6*u,touchSlider26.width,5*u);
            Rect(track,new Color(0.21f,0.16f,0.28f,1));
            // The fill and knob show the current scale across the 0.75 to 1.6 range: a scale of
            // 1.175 puts the knob halfway.
            float fraction=Mathf.InverseLerp(0.75f,1.6f,scale);
            Rect(new Rect(track.x,track.y,track.width*fraction,track.height),accent);
            Rect knob=new Rect(track.x+track.width*fraction-5*u,track.y-6*u,10*u,17*u);
            Rect(knob,Art.Hex("eee3fa"));
            Frame(knob,Art.Hex("7c6697"),Mathf.Max(1,u));
            Text(new Rect(touchSlider26.x,touchSlider26.y,touchSlider26.width,20*u),Mathf.RoundToInt(scale*100f)+"%",Mathf.CeilToInt(14*u),Color.white,TextAnchor.MiddleCenter);
            DrawTouchEditButton26(touchResetSelected26,"Reset this control",TouchEditAction26.ResetSelected,true);
            // Message priority is a collision first, then a notice still inside its five seconds,
            // then the default hint. A collision is drawn in orange.
            string message=collision??(Time.unscaledTime<touchEditMessageUntil26?touchEditMessage26:"Drag a control. Changes apply only when you save.");
            if(!string.IsNullOrEmpty(message))
            {
                Rect viewport=TouchControls.LayoutBounds26;
                // The message sits under the inspector but is clamped so it never runs past the
                // bottom of the viewport.
                Rect messageRect=new Rect(viewport.x+16*u,Mathf.Min(touchInspector26.yMax+8*u,viewport.yMax-44*u),viewport.width-32*u,44*u);
                TouchEditWrapped26(messageRect,message,12,collision==null?Art.Hex("d6c7e9"):Art.Hex("ffc085"));
            }
            // The reset prompt and its dimming are drawn last so they cover everything else.
            if(touchResetConfirm26)
            {
                Rect dim=new Rect(0,0,VW,VH);
                Rect(dim,new Color(0,0,0,0.62f));
                TouchEditPlate26(touchConfirm26,true);
                TouchEditWrapped26(new Rect(touchConfirm26.x+14*u,touchConfirm26.y+12*u,touchConfirm26.width-28*u,88*u),
                    "Restore all controls in this layout? You can still cancel before saving.",16,Color.white);
                DrawTouchEditButton26(touchConfirmNo26,"Keep editing",TouchEditAction26.DismissReset,true);
                DrawTouchEditButton26(touchConfirmYes26,"Restore",TouchEditAction26.ConfirmReset,true,true);
            }
        }
        private void TouchEditPlate26(Rect r,bool selected)
        {
            // The shadow is offset slightly right and down by unit-scaled amounts and drawn before
            // the plate.
            Rect shadow=new Rect(r.x+2*touchUnit26,r.y+3*touchUnit26,r.width,r.height);
            Rect(shadow,new Color(0,0,0,0.4f));
            Rect(r,new Color(0.065f,0.05f,0.095f,0.98f));
            Frame(r,selected?Art.Hex("b58be9"):Art.Hex("59416f"),Mathf.Max(1,touchUnit26));
        }
        private void DrawTouchEditButton26(Rect r,string label,TouchEditAction26 action,bool enabled,bool primary=false)
        {
            // A button looks pressed while a tap gesture that hit its action is still held; the
            // primary colour takes precedence over the pressed shade.
            bool pressed=touchOwns26&&touchGesture26==TouchEditGesture26.Tap&&touchAction26==action;
            Rect(r,enabled?(primary?Art.Hex("6b4093"):pressed?Art.Hex("433153"):Art.Hex("251d32")):new Color(.16f,.1f,.15f,1));
            Frame(r,enabled?(primary?Art.Hex("c79bf5"):Art.Hex("705b88")):Art.Hex("42394c"),Mathf.Max(1,touchUnit26));
            Rect content=new Rect(r.x+5*touchUnit26,r.y,r.width-10*touchUnit26,r.height);
            // Word wrap is turned off while the label size is fitted to the padded content area,
            // then restored to the shared style's previous setting after drawing.
            bool oldWrap=style.wordWrap;style.wordWrap=false;
            int size=Fitted(SafeText(Loc.T(label)),Mathf.CeilToInt(14*touchUnit26),content);
            Text(content,label,size,enabled?Color.white:Art.Hex("8a7e99"),TextAnchor.MiddleCenter);style.wordWrap=oldWrap;
        }
    }
}
