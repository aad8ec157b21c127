using UnityEngine;

namespace Jalsafen
{
    // Gate 03 widgets: the login card's text, buttons, fields and the first step, in the warm
    // chamfered style of Hud.InventoryWindow.cs. Hover and press ease through gate03Motion.
    public partial class Hud : MonoBehaviour
    {
        GUIStyle gate03TextStyle;
        GUIStyle gate03FieldStyle;
        /// <summary>Screen pixels of the code boxes, as last drawn in the Gate 03 style.</summary>
        Rect gate03CodeRect;

        /// <summary>A label in the Gate 03 style. translate is off for text the player typed
        /// (a hero name); labels go through the dictionary like Text does.</summary>
        void Gate03Text(Rect r, string s, float size, Color c, TextAnchor a, bool translate)
        {
            // Labels draw only on Repaint, like Text.
            if (Event.current != null && Event.current.type != EventType.Repaint) return;
            if (string.IsNullOrEmpty(s) || r.width <= 0f || r.height <= 0f) return;
            string shown = SafeText(translate ? Loc.T(s) : s);
            gate03TextStyle ??= new GUIStyle(GUI.skin.label)
            {
                richText = false, clipping = TextClipping.Clip, padding = new RectOffset()
            };
            var content = new GUIContent(shown);
            gate03TextStyle.alignment = a;
            gate03TextStyle.fontSize = Mathf.Max(1, Mathf.RoundToInt(size));
            // A rect under two lines high holds one line: the size shrinks until it fits, down to
            // 10. Taller rects wrap.
            gate03TextStyle.wordWrap = r.height >= size * 2.4f;
            if (!gate03TextStyle.wordWrap)
                while (gate03TextStyle.fontSize > 10 && gate03TextStyle.CalcSize(content).x > r.width)
                    gate03TextStyle.fontSize--;
            gate03TextStyle.normal.textColor = new Color(0f, 0f, 0f, c.a * 0.45f);
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), content, gate03TextStyle);
            gate03TextStyle.normal.textColor = c;
            GUI.Label(r, content, gate03TextStyle);
        }

        /// <summary>kind 0 is the dark framed button, 1 the primary plate, 2 the ivory Google
        /// button; Gate24Button draws all three in this style.</summary>
        bool Gate03Button(Rect r, string label, int size, bool enabled, int kind = 0)
        {
            return Gate24Button(r, label, size, enabled, kind);
        }

        bool Gate03GoogleButton(Rect r, string label)
        {
            return Gate24Button(r, label, r.height > 44f ? 17 : 16, true, 2);
        }

        /// <summary>The glass input: the IMGUI field on desktop, a tap-to-type field fed by the
        /// on-screen keyboard on touch (as TF). The control is named id so callers can focus it.</summary>
        string Gate03Field(Rect r, string val, int max, MobileText.Kind kind, string id, bool masked, string label, string placeholder = null)
        {
            val = val ?? "";
            bool touch = TouchControls.Active;
            bool active = touch ? MobileText.IsOpen(id) : GUI.GetNameOfFocusedControl() == id;
            if (Event.current.type == EventType.Repaint)
            {
                if (Gate03Art.input) Gate03Surface(r, Gate03Art.input, Mathf.Min(18f, r.height * .35f));
                else Rect(r, new Color(.035f, .04f, .09f, .88f));
                Gate03Outline(r, active ? new Color(.76f, .6f, 1f, .95f) : new Color(.91f, .86f, .75f, GUI.enabled ? .45f : .2f), active ? 2f : 1f);
            }
            var inner = new Rect(r.x + UxSdSep, r.y + 2f, r.width - UxSdSep * 2f, r.height - 4f);
            int textSize = Mathf.Clamp(Mathf.RoundToInt(r.height * .38f), 14, 20);
            if (!touch)
            {
                gate03FieldStyle ??= new GUIStyle(GUI.skin.textField)
                {
                    richText = false, wordWrap = false, clipping = TextClipping.Clip,
                    alignment = TextAnchor.MiddleLeft, padding = new RectOffset(), border = new RectOffset()
                };
                // The glass underneath is the background, so every state is left clear.
                foreach (GUIStyleState st in new[] { gate03FieldStyle.normal, gate03FieldStyle.hover,
                         gate03FieldStyle.active, gate03FieldStyle.focused })
                {
                    st.background = null;
                    st.textColor = Gate03Ivory;
                }
                gate03FieldStyle.fontSize = textSize;
                GUI.SetNextControlName(id);
                val = masked ? GUI.PasswordField(inner, val, '*', max, gate03FieldStyle)
                             : GUI.TextField(inner, val, max, gate03FieldStyle);
                if (val.Length == 0 && placeholder != null)
                    Gate03Text(inner, placeholder, textSize, GDim, TextAnchor.MiddleLeft, true);
                return val;
            }
            // Touch: the keyboard's text is polled every frame and cut to max, as in TF.
            MobileText.Poll(id, ref val, out bool enter);
            if (enter) mobileEnter = true;
            if (val.Length > max) val = val.Substring(0, max);
            string shown = masked ? new string('*', val.Length) : val;
            if (shown.Length > 0) Gate03Text(inner, shown, textSize, Gate03Ivory, TextAnchor.MiddleLeft, false);
            else if (placeholder != null) Gate03Text(inner, placeholder, textSize, GDim, TextAnchor.MiddleLeft, true);
            // The tap is consumed, so no control drawn later this frame reacts to it.
            if (GUI.enabled && clicked && clickButton == 0 && r.Contains(mouse))
            {
                clicked = false;
                MobileText.Open(id, label ?? KindLabel(kind), val, kind, max);
            }
            return val;
        }

        /// <summary>The rect in screen pixels through the current GUI matrix.</summary>
        Rect Gate03CurrentRect(Rect r)
        {
            Vector3 a = GUI.matrix.MultiplyPoint(new Vector3(r.xMin, r.yMin, 0f));
            Vector3 b = GUI.matrix.MultiplyPoint(new Vector3(r.xMax, r.yMax, 0f));
            return UnityEngine.Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        /// <summary>The hover/press state of one control, eased once per frame: hover over 0.12 s,
        /// press over 0.06 s; reduced motion snaps.</summary>
        Gate03Motion Gate03Animate(int key, bool hot, bool pressed)
        {
            if (!gate03Motion.TryGetValue(key, out Gate03Motion motion))
            {
                motion = new Gate03Motion { time = Time.unscaledTime };
                gate03Motion[key] = motion;
            }
            // OnGUI runs several events a frame; only the first one of a frame advances the state.
            if (motion.frame == Time.frameCount) return motion;
            float dt = Mathf.Clamp(Time.unscaledTime - motion.time, 0f, .1f);
            motion.frame = Time.frameCount;
            motion.time = Time.unscaledTime;
            bool snap = UxMotion.Reduced || PauseReducedMotion;
            motion.hover = snap ? (hot ? 1f : 0f) : Mathf.MoveTowards(motion.hover, hot ? 1f : 0f, dt / .12f);
            motion.press = snap ? (pressed ? 1f : 0f) : Mathf.MoveTowards(motion.press, pressed ? 1f : 0f, dt / .06f);
            return motion;
        }

        /// <summary>Step 0 in the Gate 03 style: Google, or a hero name or email that is looked up
        /// and then continues to the password, sign-up or Google step (as GateWho).</summary>
        void GateWho03(Rect r, bool enter, bool google)
        {
            float x = r.x + UxHdAccount, w = r.width - 60f;
            GateHeading(r, 22f, "WHO ENTERS THE RIFT?", 2.4f);
            Gate03Text(new Rect(r.x + 20f, r.y + 44f, r.width - 40f, 22f), "Your hero name or email. New here? Forge a hero in a minute.", 15, GDim, TextAnchor.MiddleCenter, true);
            float top = r.y + UxCdFeatureTilesH;
            if (google)
            {
                if (GoogleButton(new Rect(x, top, w, 50f), "Continue with Google"))
                {
                    Online.ArmGoogle(false);
                    GateGo(5);
                    return;
                }
                top += 62f;
                Color line = new Color(.91f, .86f, .75f, .3f);
                Rect(new Rect(x, top + 10f, w / 2f - MobileTrackDivider, 1f), line);
                Rect(new Rect(x + w / 2f + MobileTrackDivider, top + 10f, w / 2f - MobileTrackDivider, 1f), line);
                Gate03Text(new Rect(x, top, w, 20f), "or", 14, GDim, TextAnchor.MiddleCenter, true);
                top += 24f;
            }
            string before = gateId;
            gateId = TF(new Rect(x, top, w - 60, 46), gateId, 64, MobileText.Kind.Email, "gid", false, null);
            var dice = new Rect(x + w - UxTabsButtonH, top, UxTabsButtonH, 46);
            Gate03Outline(dice, new Color(0.73f, 0.52f, 1f, 0.5f), 1);
            if (Button(dice, "?", 22, true)) gateId = RandomName();
            if (gateFocus)
            {
                GUI.FocusControl("gid");
                gateFocus = false;
            }
            GateIdentityPoll(before);
            GateIdentityState(google, out string st, out Color sc, out string btn, out bool ok, out bool nativeGoogleOnly);
            Gate03Text(new Rect(x, top + 54, w, nativeGoogleOnly ? 40 : VipGlyphSize07), st, nativeGoogleOnly ? 14 : 16, sc, TextAnchor.UpperLeft, true);
            if (Gate03Button(new Rect(x, top + (nativeGoogleOnly ? 102 : 88), w, UxTabsButtonH), btn, 18, ok, 1) || enter && ok)
                GateIdentityAdvance(nativeGoogleOnly);
        }
    }
}
