/*
 * Drives the sign-in gate's text screens and the in-game prompt that asks a guest to protect their
 * hero. Sign-up and recovery each validate input locally and call an Online endpoint. On success
 * they store the email, set codeFor ("signup" or "reset"), clear gateCode, start the resend timer
 * and switch screens; GateCode then reads codeFor to decide which endpoint finishes the flow.
 * Shared Hud fields (gateName, gateEmail, gateCode, gateMsg, gateFocus, showPass, protWas,
 * protOpen) carry state between frames and screens, and Online callbacks write into them later.
 * The gateFocus flag is one-shot: whichever screen draws next consumes it to place keyboard focus.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Jalsafen
{
	/// <summary>
	/// Create hero / Forgot password / Google sign-in. The code screen has a real text
	/// field for its digits (clean text entry, the way games ask for one) - the
	/// lit boxes under it mirror what was typed instead of catching stray keys.
	/// </summary>
	public partial class Hud
	{
		/// <summary>
		/// Draws one immediate-mode frame of the sign-up form; enter is true when Enter was pressed
		/// this frame and acts like the send button once every check passes.
		/// </summary>
		void GateSignup(Rect r, float x, float w, bool enter)
		{
			GateHeading(r, 22, "FORGE YOUR HERO", 2.4f);
			Text(new Rect(r.x, r.y + 50, r.width, 22), "One email keeps your hero safe. We'll send a 6-digit code.", 15, GDim, TextAnchor.MiddleCenter);
			float y = r.y + 84;
			Text(new Rect(x, y, w, 18), "HERO NAME", 12, GDim, TextAnchor.UpperLeft);
			GUI.SetNextControlName("sname");
			string prevName = gateName;
			// prevName is captured before the field so that any edit, typed or from the dice
			// button, restarts the availability check below.
			gateName = TF(new Rect(x, y + 20, w - 60, 44), gateName, 16, MobileText.Kind.Text, "sname", false);
			var dice = new Rect(x + w - 52, y + 20, 52, 44);
			if (gate03Style) Gate03Outline(dice, new Color(0.73f, 0.52f, 1f, 0.5f), 1);
			if (Button(dice, "?", 22)) gateName = RandomName();
			string nm = (gateName ?? "").Trim();
			// Any change to the trimmed name drops the last lookup and schedules a new one 0.3 s
			// later, so lookups are debounced while typing. For example, typing at t = 10.0 means
			// no request goes out before t = 10.3.
			if (nm != (prevName ?? "").Trim()) { nameLook = null; nameChecked = ""; nameCheckAt = Time.unscaledTime + 0.3f; }
			// Fires at most once per scheduled time: nameCheckAt is set to -1 right away, and a
			// lookup only starts for a name that passes IsName and has not already been answered.
			if (IsName(nm) && nameChecked != nm && nameCheckAt > 0 && Time.unscaledTime > nameCheckAt)
			{
				nameCheckAt = -1;
				string asked = nm;
				// The reply is stored only if the field still holds the name that was asked about,
				// so a slow answer for an older name can't mark the current one as free.
				Online.LookupId(asked, l => { if ((gateName ?? "").Trim() == asked) { nameLook = l; nameChecked = asked; } });
			}
			// The name counts as usable only with a finished lookup that says valid and not
			// existing; while the lookup is pending, nameLook is null and sign-up stays disabled.
			bool nameOk = IsName(nm) && nameLook != null && nameLook.valid && !nameLook.exists;
			// The checks run in order: empty shows nothing, then local format, then pending
			// lookup, then the server verdicts. "checking..." is the only neutral hint; it is
			// drawn dim, and the rest are mint when free or red otherwise.
			string nameHint = nm.Length == 0 ? "" : !IsName(nm) ? "3-16 letters, numbers or _" :
				nameLook == null ? "checking..." : !nameLook.valid ? "not allowed" : nameLook.exists ? "taken" : "free!";
			Text(new Rect(x, y, w, 18), nameHint, 13, nameOk ? GMint : nameHint == "checking..." ? GDim : GRed, TextAnchor.UpperRight);
			y += 76;
			Text(new Rect(x, y, w, 18), "EMAIL", 12, GDim, TextAnchor.UpperLeft);
			GUI.SetNextControlName("semail");
			gateEmail = TF(new Rect(x, y + 20, w, 44), gateEmail, 254, MobileText.Kind.Email, "semail", false, "Email");
			string em = (gateEmail ?? "").Trim();
			bool emailOk = IsMail(em);
			if (em.Length > 0 && !emailOk)
				Text(new Rect(x, y, w, 18), "that email looks incomplete", 13, GRed, TextAnchor.UpperRight);
			y += 76;
			Text(new Rect(x, y, w, 18), "PASSWORD  (8+ characters)", 12, GDim, TextAnchor.UpperLeft);
			signupPass = PassInput(new Rect(x, y + 20, w, 44), signupPass, "spass");
			int len = (signupPass ?? "").Length;
			PassMeter(new Rect(x, y + 72, w, 8), len);
			// Focus goes to the first empty field among name and email, otherwise to the password.
			// It is placed after all three fields are declared so the named control exists this
			// frame.
			if (gateFocus) { GUI.FocusControl(nm.Length == 0 ? "sname" : em.Length == 0 ? "semail" : "spass"); gateFocus = false; }
			y += 88;
			Text(new Rect(x, y, w, 18), "CONFIRM PASSWORD", 12, GDim, TextAnchor.UpperLeft);
			MatchLabel(new Rect(x, y, w, 18), signupPass, signupPass2);
			signupPass2 = PassInput(new Rect(x, y + 20, w, 44), signupPass2, "spass2");
			y += 76;
			Text(new Rect(x, y, w, 22), gateMsg, 15, gateMsgBad ? GRed : GMint, TextAnchor.UpperLeft);
			// The confirm field must equal the password exactly, and Online.Busy blocks a second
			// request while one is in flight.
			bool canGo = nameOk && emailOk && len >= 8 && signupPass == signupPass2 && !Online.Busy;
			if (Button(new Rect(x, y + 28, w, 52), Online.Busy ? "SENDING YOUR CODE..." : "SEND MY CODE", 18, canGo) || enter && canGo)
			{
				// The trimmed email is copied into a local so the callback falls back to the
				// address that was actually sent, even if the field changes before the reply.
				string em2 = em;
				Online.Call("/api/auth/signup", new Online.Body { username = nm, email = em2, password = signupPass }, res =>
				{
					// A verify reply moves to the code screen with codeFor = "signup". The
					// server's email is preferred when it returns one, so the code screen shows
					// the address the code went to.
					if (res.verify) { gateEmail = string.IsNullOrEmpty(res.email) ? em2 : res.email; codeFor = "signup"; gateCode = ""; codeSentAt = Time.unscaledTime; GateGo(3); }
					else GateSay(res.detail ?? "Could not forge the hero - try again.", true);
				});
			}
			if (Button(new Rect(x, y + 90, 120, 28), "< back", 13)) GateGo(0);
		}

		/// <summary>
		/// Code entry for both sign-up verification and password reset, chosen by codeFor; the
		/// reset variant adds new-password fields and calls a different endpoint.
		/// </summary>
		void GateCode(Rect r, float x, float w, bool enter)
		{
			bool reset = codeFor == "reset";
			GateHeading(r, 22, reset ? "RECOVER YOUR HERO" : "CHECK YOUR INBOX", 2.4f);
			Text(new Rect(r.x, r.y + 48, r.width, 20), "We sent a 6-digit code to", 15, GDim, TextAnchor.MiddleCenter);
			Text(new Rect(r.x, r.y + 68, r.width, 22), gateEmail, 17, GCyan, TextAnchor.MiddleCenter);
			float y = r.y + 104;
			// On touch in the alternate style, the boxes shrink to leave 30 px each side: a 400 px
			// wide panel gives 340 instead of 412.
			float boxesW = gate03Style && TouchControls.Active ? Mathf.Min(412, r.width - 60) : 412;
			// In sign-up mode CodeBoxes takes focus itself; in reset mode it is focused just
			// after. gateFocus is then cleared whichever path ran.
			gateCode = CodeBoxes(new Rect(r.center.x - boxesW * 0.5f, y, boxesW, 66), gateCode, "gcode", gateFocus && !reset);
			if (reset && gateFocus) GUI.FocusControl("gcode");
			gateFocus = false;
			y += 84;
			if (reset)
			{
				Text(new Rect(x, y, w, 18), "NEW PASSWORD  (8+ characters)", 12, GDim, TextAnchor.UpperLeft);
				resetPass = PassInput(new Rect(x, y + 20, w, 44), resetPass, "rpass");
				PassMeter(new Rect(x, y + 72, w, 8), (resetPass ?? "").Length);
				y += 88;
				Text(new Rect(x, y, w, 18), "CONFIRM NEW PASSWORD", 12, GDim, TextAnchor.UpperLeft);
				MatchLabel(new Rect(x, y, w, 18), resetPass, resetPass2);
				resetPass2 = PassInput(new Rect(x, y + 20, w, 44), resetPass2, "rpass2");
				y += 80;
			}
			Text(new Rect(x, y, w, 22), gateMsg, 15, gateMsgBad ? GRed : GMint, TextAnchor.MiddleCenter);
			bool full = gateCode.Length == 6;
			// For reset, the code must be full and the new password must be at least 8 characters
			// and match its confirmation; verify only needs the six digits.
			bool canDo = full && !Online.Busy && (!reset || resetPass != null && resetPass.Length >= 8 && resetPass == resetPass2);
			// finishing the 6-digit code submits without a second button press
			bool auto = GUI.enabled && !reset && full && gateCode != lastAutoCode && !Online.Busy;
			if ((Button(new Rect(x, y + 28, w, 52), Online.Busy ? "CHECKING..." : reset ? "SET NEW PASSWORD & ENTER" : "VERIFY & ENTER", 18, canDo)
				|| enter && canDo) || auto)
			{
				// Recorded before the call so the next frame already sees this code as sent.
				lastAutoCode = gateCode;
				if (reset)
					Online.Call("/api/auth/reset", new Online.Body { id = gateRecover, code = gateCode, password = resetPass }, res =>
					{ if (string.IsNullOrEmpty(res.token)) { GateSay(res.detail ?? "Wrong code.", true); gateCode = ""; } });
				else
					Online.Call("/api/auth/verify", new Online.Body { email = gateEmail, code = gateCode }, res =>
					{ if (string.IsNullOrEmpty(res.token)) { GateSay(res.detail ?? "Wrong code.", true); gateCode = ""; gateFocus = true; } });
			}
			if (Button(new Rect(x, y + 92, 170, 28), reset ? "< back" : "< change email", 13)) GateGo(reset ? 4 : 2);
			// Resend is locked for 30 s after the last send: sent at 100.0 and now 112.4 gives
			// 17.6, shown as "18s".
			float wait = 30f - (Time.unscaledTime - codeSentAt);
			float resendY = y + (gate03Style && TouchControls.Active ? 128 : 96);
			if (wait > 0) Text(new Rect(x + w - 260, resendY, 260, 22), "no email? check spam - resend in " + Mathf.CeilToInt(wait) + "s", 13, GDim, TextAnchor.UpperRight);
			else if (Button(new Rect(x + w - 180, resendY - 4, 180, 28), "resend code", 13, !Online.Busy))
			{
				// The timer restarts before the request returns, so the button can't be pressed
				// repeatedly while waiting.
				codeSentAt = Time.unscaledTime;
				if (reset)
					Online.Call("/api/auth/forgot", new Online.Body { id = gateRecover }, res => GateSay(res.ok ? "A new code is on its way." : res.detail, !res.ok));
				else
					Online.Call("/api/auth/resend", new Online.Body { email = gateEmail, purpose = "signup" }, res => GateSay(res.ok ? "A new code is on its way." : res.detail, !res.ok));
			}
		}

		/// <summary>
		/// Starts password recovery from either a hero name or an email; the server resolves which
		/// address gets the code.
		/// </summary>
		void GateRecover(Rect r, float x, float w, bool enter)
		{
			GateHeading(r, 22, "RECOVER YOUR HERO", 2.4f);
			Text(new Rect(r.x, r.y + 50, r.width, 22), "Hero name or email - a code goes to the email on file.", 15, GDim, TextAnchor.MiddleCenter);
			float y = r.y + 86;
			GUI.SetNextControlName("grec");
			gateRecover = TF(new Rect(x, y, w, 46), gateRecover, 64, MobileText.Kind.Email, "grec", false);
			if (gateFocus) { GUI.FocusControl("grec"); gateFocus = false; }
			string rid = (gateRecover ?? "").Trim();
			Text(new Rect(x, y + 56, w, 22), gateMsg, 15, gateMsgBad ? GRed : GMint, TextAnchor.UpperLeft);
			// rid must pass either the name rule or the email rule; anything else keeps the button
			// disabled.
			bool canGo = (IsName(rid) || IsMail(rid)) && !Online.Busy;
			if (Button(new Rect(x, y + 90, w, 52), Online.Busy ? "SENDING..." : "SEND RECOVERY CODE", 18, canGo)
				|| enter && canGo)
			{
				Online.Call("/api/auth/forgot", new Online.Body { id = rid }, res =>
				{
					// On success it primes the code screen for reset and clears any earlier
					// new-password entries. If the server returns no email, the typed identifier
					// is shown in its place.
					if (res.ok) { gateRecover = rid; gateEmail = string.IsNullOrEmpty(res.email) ? rid : res.email; codeFor = "reset"; gateCode = ""; resetPass = ""; resetPass2 = ""; codeSentAt = Time.unscaledTime; GateGo(3); }
					else GateSay(res.detail ?? "Could not send the code.", true);
				});
			}
			// Back goes to a different screen depending on whether gateExists is true.
			if (Button(new Rect(x, y + 154, 120, 28), "< back", 13)) GateGo(gateExists == true ? 1 : 0);
		}

		/// <summary>
		/// Waiting screen while the Google popup is open; it takes no input besides reopening the
		/// popup or cancelling.
		/// </summary>
		void GateGoogle(Rect r, float x, float w)
		{
			float tt = Time.unscaledTime;
			GateHeading(r, 24, "FINISH IN THE GOOGLE WINDOW", 2.2f);
			const int n = 8;
			// Eight dots circle a 26 px radius, turning at 3 rad/s. Each dot's life phase advances
			// at 0.48 per second and fades it from cyan toward purple while its alpha falls from 1
			// to 0.35.
			for (int i = 0; i < n; i++)
			{
				float a = i / (float)n * Mathf.PI * 2 + tt * 3f;
				float life = Mathf.Repeat(i / (float)n - tt * 0.48f, 1f);
				Color c = Color.Lerp(GCyan, Art.Hex("b77bff"), life);
				c.a = 0.35f + 0.65f * (1f - life);
				Rect(new Rect(Mathf.Round(r.center.x + Mathf.Cos(a) * 26 - 4), Mathf.Round(r.y + 96 + Mathf.Sin(a) * 26 - 4), 8, 8), c);
			}
			Text(new Rect(r.x, r.y + 140, r.width, 22), "Choose your Google account in the popup.", 15, GDim, TextAnchor.MiddleCenter);
			Text(new Rect(r.x, r.y + 162, r.width, 22), "This screen continues on its own.", 15, GDim, TextAnchor.MiddleCenter);
			if (Online.PopupBlocked())
				Text(new Rect(r.x, r.y + 188, r.width, 22), "Your browser blocked the popup - try again below.", 15, GRed, TextAnchor.MiddleCenter);
			if (GoogleButton(new Rect(x, r.y + 214, w, 46), "Open the Google window again")) Online.ArmGoogle(false);
			// Cancelling tells Online to drop the pending Google flow before leaving the screen.
			if (Button(new Rect(r.xMax - 170, r.y + 274, 140, 28), "< cancel", 13)) { Online.CancelGoogle(); GateGo(0); }
		}

		/// <summary>Google-branded sign-in button - dark on purpose, GIS-style.</summary>
		bool GoogleButton(Rect r, string label)
		{
			if (gate03Style) return Gate03GoogleButton(r, label);
			// Hover and press states come from the shared mouse position and GameInput.LMB, not
			// from GUI.Button.
			bool hov = r.Contains(mouse);
			bool down = hov && GameInput.LMB;
			Rect(new Rect(r.x + 2, r.y + 3, r.width, r.height), new Color(0, 0, 0, 0.35f));
			Rect(r, down ? Art.Hex("1b1b1d") : hov ? Art.Hex("2a2a2e") : Art.Hex("131314"));
			Frame(r, hov ? Art.Hex("e3e3e3") : Art.Hex("8e918f"), hov ? 2 : 1);
			float px = 3, gx = r.x + 16, gy = Mathf.Round(r.center.y - 15);
			// Icon pixels are drawn from the gIcon character grid at 3 px per cell; '.' is skipped
			// and each other letter picks one fill colour.
			for (int row = 0; row < gIcon.Length; row++)
				for (int col = 0; col < gIcon[row].Length; col++)
				{
					char ch = gIcon[row][col];
					if (ch == '.') continue;
					Rect(new Rect(gx + col * px, gy + row * px, px, px),
						ch == 'R' ? Art.Hex("ea4335") : ch == 'Y' ? Art.Hex("fbbc05") : ch == 'G' ? Art.Hex("34a853") : Art.Hex("4285f4"));
				}
			Text(new Rect(r.x + 36, r.y + (down ? 1 : 0), r.width - 36, r.height), label, r.height > 44 ? 17 : 15, hov ? Color.white : Art.Hex("e3e3e3"), TextAnchor.MiddleCenter);
			// Consumes the shared click flag so other controls checked later in the same frame
			// don't also react to it.
			if (hov && clicked && clickButton == 0)
			{
				clicked = false;
				Sfx.Play("ui", 0.6f, 0.08f);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Password field with a SHOW/HIDE toggle. showPass is one shared field, so toggling it
		/// reveals or hides every password input on the gate together.
		/// </summary>
		string PassInput(Rect r, string val, string ctrl)
		{
			if (gate03Style && TouchControls.Active) r.height = Mathf.Max(r.height, 54);
			GUI.SetNextControlName(ctrl);
			float eyeW = gate03Style ? 96f : 66f;
			// The text field gets the width left after the toggle button and an 8 px gap.
			var field = new Rect(r.x, r.y, r.width - eyeW - 8, r.height);
			val = TF(field, val, 128, MobileText.Kind.Password, ctrl, !showPass);
			var eye = new Rect(r.xMax - eyeW, r.y, eyeW, r.height);
			if (gate03Style) Gate03Outline(eye, new Color(0.73f, 0.52f, 1f, 0.5f), 1);
			if (Button(eye, showPass ? "HIDE" : "SHOW", 12)) showPass = !showPass;
			return val;
		}

		void MatchLabel(Rect r, string a, string b)
		{
			// Nothing is shown until the confirmation field has text.
			if (string.IsNullOrEmpty(b)) return;
			bool same = a == b;
			Text(r, same ? "passwords match" : "doesn't match yet", 13, same ? GMint : GRed, TextAnchor.UpperRight);
		}

		void PassMeter(Rect r, int len)
		{
			// Eight cells with 6 px gaps split the width: 400 px gives (400 − 42) / 8 = 44.75 px
			// per cell. Cells up to len are lit, cyan below 8 characters and mint at 8 or more.
			float cell = (r.width - 7 * 6) / 8;
			for (int i = 0; i < 8; i++)
				Rect(new Rect(r.x + i * (cell + 6), r.y, cell, r.height), i < len ? (len >= 8 ? GMint : GCyan) : Art.Hex("221e31"));
		}

		/// <summary>Code digits - desktop types into a hidden TextField over the boxes;
		/// touch opens the on-screen keyboard and the boxes mirror what it returns.</summary>
		string CodeBoxes(Rect area, string code, string ctrl, bool focus)
		{
			if (gate03Style) gate03CodeRect = Gate03CurrentRect(area);
			code = code ?? "";
			// Six boxes with 10 px gaps and an extra 14 px between the third and fourth: a 412 px
			// area gives (412 − 50 − 14) / 6 = 58 px boxes, and the last box ends exactly at 412.
			float gap = 10, wide = 14, boxW = (area.width - gap * 5 - wide) / 6;
			float t = Time.unscaledTime;
			bool hot = GUI.GetNameOfFocusedControl() == ctrl;
			for (int i = 0; i < 6; i++)
			{
				float x = area.x + i * (boxW + gap) + (i >= 3 ? wide : 0);
				var rr = new Rect(x, area.y, boxW, area.height);
				// The cursor box is the one after the last digit, and it only shows while this
				// control has focus.
				bool filled = i < code.Length, cur = hot && i == code.Length;
				Rect(new Rect(rr.x + 2, rr.y + 3, rr.width, rr.height), new Color(0, 0, 0, 0.35f));
				Rect(rr, Art.Hex("0b0a13"));
				Color edge = filled ? GCyan : cur ? Color.Lerp(Art.Hex("b77bff"), Color.white, 0.5f + 0.5f * Mathf.Sin(t * 8)) : Art.Hex("2c2740");
				Frame(rr, edge, 2);
				Rect(new Rect(rr.x + 2, rr.y + 2, rr.width - 4, 3), i < 3 ? GGold : Art.Hex("b77bff"));
				if (filled)
				{
					float cx = rr.center.x, cy = rr.y + rr.height / 2 - 14;
					char dch = code[i];
					PixelFont.Draw(cx, cy, dch.ToString(), 4, Color.white, true, true, true);
				}
				else if (cur && Mathf.Repeat(t, 1f) < 0.55f)
					Rect(new Rect(rr.center.x - 10, rr.yMax - 16, 20, 4), Art.Hex("efe7d6"));
			}
			// desktop field: clear ghost over the boxes so physical typing still works without mobile
			if (ghostStyle == null)
			{
				// Built once and reused: a style with no background and clear text, so the real
				// TextField below is invisible and only the boxes show its contents.
				ghostStyle = new GUIStyle { border = new RectOffset(), padding = new RectOffset() };
				foreach (var ss in new[] { ghostStyle.normal, ghostStyle.hover, ghostStyle.focused, ghostStyle.active, ghostStyle.onNormal, ghostStyle.onHover, ghostStyle.onFocused, ghostStyle.onActive })
				{
					ss.background = null;
					ss.textColor = Color.clear;
				}
			}
			// On touch, the digits come from the on-screen keyboard via MobileText. A tap inside
			// the area opens it with a 6-character Code keyboard, and the click is consumed.
			if (TouchControls.Active)
			{
				// Poll updates code in place; a confirm on the keyboard sets mobileEnter.
				if (MobileText.Poll(ctrl, ref code, out bool entered) && entered) mobileEnter = true;
				if (GUI.enabled && clicked && clickButton == 0 && area.Contains(mouse))
				{
					clicked = false;
					MobileText.Open(ctrl, gate03Style ? Loc.T("6-digit code") : "6-digit code", code, MobileText.Kind.Code, 6);
				}
				var tbuf = new StringBuilder(6);
				foreach (char tc in code ?? "")
					if (tc >= '0' && tc <= '9' && tbuf.Length < 6) tbuf.Append(tc);
				return tbuf.ToString();
			}
			// The skin's cursor and selection colours are global, so they are cleared only around
			// this one TextField and restored right after.
			Color cursor = GUI.skin.settings.cursorColor, sel = GUI.skin.settings.selectionColor;
			GUI.skin.settings.cursorColor = Color.clear;
			GUI.skin.settings.selectionColor = Color.clear;
			GUI.SetNextControlName(ctrl);
			// Up to 12 characters are accepted, then reduced to the first six digits. For example,
			// pasting "12-34 56" yields "123456".
			string next = GUI.TextField(area, code, 12, ghostStyle);
			GUI.skin.settings.cursorColor = cursor;
			GUI.skin.settings.selectionColor = sel;
			if (focus) GUI.FocusControl(ctrl);
			var buf = new StringBuilder(6);
			foreach (char ch in next ?? "")
				if (ch >= '0' && ch <= '9' && buf.Length < 6) buf.Append(ch);
			return buf.ToString();
		}

		// "Protect your hero": a guest links an email or Google account so the hero can be recovered.
		bool EmailProtectionCovered08 =>
			SocialMenuVisible || ActivitiesInputBlocking || BattlePassInputBlocking || vipOpen || VipNewsInputBlocking
			|| StreamEntryInputBlocking || PauseInputBlocking || Game.Paused || settingsOpen || NpcModalVisible
			|| invOpen || talentsOpen || featsOpen || elementalsOpen || discordOpen || lbOpen || mapOpen || helpOpen
			|| notesOpen || devOpen || chatOpen || mobileChatSheet || Boons.Choosing || Game.Traveling
			|| Game.PendingMigration || Online.SeatLost || AppUpdate.Required;

		/// <summary>
		/// Static so it can be asked without a Hud reference; it reads the instance I. The link UI
		/// counts as active during class choice even if something covers it.
		/// </summary>
		static bool EmailLinkInputActive08 =>
			protOpen && I != null && (Game.ChoosingClass || !I.EmailProtectionCovered08);

		void DismissCoveredEmail08()
		{
			// Closes the open link UI when something covers it, except during class choice,
			// matching EmailLinkInputActive08.
			if (protOpen && !Game.ChoosingClass && EmailProtectionCovered08) CloseEmailLinkUi08();
		}

		void CloseEmailLinkUi08()
		{
			protOpen = false;
			protFocus = false;
			// The keyboard is closed only when it belongs to one of the link fields, so an
			// unrelated open keyboard is left alone.
			if (MobileText.IsOpen("pemail") || MobileText.IsOpen("ppass") || MobileText.IsOpen("pcode"))
				MobileText.Close();
			// Holds primary input and touch-panel closing until release, so the tap that closed
			// the UI doesn't carry into gameplay.
			GameInput.SuppressPrimaryUntilRelease();
			TouchControls.CancelGameplayTouches();
			TouchControls.HoldPanelCloseUntilRelease();
		}

		/// <summary>A pixel shield - 'W' cells are white highlights, 'D' cells the darker shade.</summary>
		void Shield(float x, float y, float s, Color main)
		{
			// The darker shade is 45% of the main colour's RGB with the same alpha, so it fades
			// along with main.
			var shade = new Color(main.r * 0.45f, main.g * 0.45f, main.b * 0.45f, main.a);
			for (int row = 0; row < shieldIcon.Length; row++)
				for (int col = 0; col < shieldIcon[row].Length; col++)
				{
					char ch = shieldIcon[row][col];
					if (ch == '.') continue;
					Rect(new Rect(x + col * s, y + row * s, s, s), ch == 'W' ? new Color(1, 1, 1, main.a) : ch == 'D' ? shade : main);
				}
		}

		/// <summary>
		/// Bottom card that invites linking an email or Google account, then briefly confirms once
		/// the account is protected.
		/// </summary>
		void DrawProtectCard()
		{
			if (Online.Account == null) return;
			var panel = new Rect(VW / 2 - 400, 792, 800, 92);

			if (Online.Protected)
			{
				// protWas marks that the invite was drawn earlier, so the sound and timestamp fire
				// once on the change to protected.
				if (protWas) // it just finished - a glowing shield, then the HUD hands the spot back
				{
					protWas = false;
					protOpen = false;
					protDoneT = Time.unscaledTime;
					Sfx.Play("levelup", 0.5f, 0.08f);
				}
				float age = Time.unscaledTime - protDoneT;
				// The confirmation lasts 5 s and fades over its last second: at age 4.5 the alpha
				// is 0.5. It is also hidden while csCreateSlot is 0 or more.
				if (age > 5 || csCreateSlot >= 0) return;
				float a = Mathf.Clamp01(5 - age);
				Panel(panel, 0.95f * a);
				Color sc = GMint; sc.a = a;
				Shield(panel.x + 24, panel.y + 26, 5, sc);
				Text(new Rect(panel.x + 92, panel.y + 16, 600, 26), "HERO PROTECTED", 20, sc, TextAnchor.UpperLeft);
				Color dc = GDim; dc.a = a;
				Text(new Rect(panel.x + 92, panel.y + 48, 640, 22), "Lose your password one day? Your email or Google brings you back.", 14, dc, TextAnchor.UpperLeft);
				return;
			}

			bool hasMail = Online.Config.email, hasGoogle = Online.Config.google;
			// No card is drawn if the user dismissed it, csCreateSlot is 0 or more, or the server
			// offers neither method.
			if (protDismissed || csCreateSlot >= 0 || (!hasMail && !hasGoogle)) return;
			protWas = true;
			if (hasGoogle) Online.PrepareGoogleLink(); // the popup must not open after a delay
			float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3);
			Frame(new Rect(panel.x - 4, panel.y - 4, panel.width + 8, panel.height + 8),
				new Color(1f, 0.83f, 0.29f, 0.15f + 0.30f * pulse), 2);
			Panel(panel, 0.95f);
			Shield(panel.x + 24, panel.y + 26, 5, GGold);
			// the buttons depend on which connections the server has configured
			float btnW = (hasGoogle ? 150 : 0) + (hasMail ? 160 : 0) + (hasGoogle && hasMail ? 12 : 0);
			float tw = panel.xMax - 56 - btnW - 16 - (panel.x + 92);
			string sub = Online.GoogleLinking ? "Finish in the Google window..." : "Lost your password? This brings you back.";
			style.fontSize = 14;
			// The subtitle drops from 14 to 12 pt when its translated text wouldn't fit in that
			// width.
			int subSize = style.CalcSize(new GUIContent(Loc.T(sub))).x <= tw ? 14 : 12;
			Text(new Rect(panel.x + 92, panel.y + 16, tw, 26), "PROTECT YOUR HERO", 20, GGold, TextAnchor.UpperLeft);
			Text(new Rect(panel.x + 92, panel.y + 48, tw, 22), sub, subSize, GDim, TextAnchor.UpperLeft);
			float bx = panel.xMax - 56;
			if (hasGoogle)
			{
				bx -= 150;
				// The button is drawn before the link is ready but only arms the popup once
				// GoogleLinkReady is true.
				if (GoogleButton(new Rect(bx, panel.y + 26, 150, 40), Online.GoogleLinkReady ? "Google" : "...") && Online.GoogleLinkReady)
					Online.ArmGoogle(true);
				bx -= 12;
			}
			if (hasMail)
			{
				bx -= 160;
				if (Button(new Rect(bx, panel.y + 26, 160, 40), "LINK EMAIL", 15))
				{
					// Opening the email flow resets its step, message and password and asks for
					// focus on the first field.
					protOpen = true; protStep = 0; protMsg = ""; protBad = false; protPass = ""; protFocus = true;
				}
			}
			if (CloseX(panel)) protDismissed = true;
		}

		/// <summary>
		/// Small in-game prompt; returns false whenever it has nothing to show, otherwise whatever
		/// DrawProtectAction10 returns.
		/// </summary>
		bool DrawProtectPill(Player p)
		{
			if (EmailProtectionCovered08) return false;
			Online.UserDto account = Online.Account;
			// Shares protWas with DrawProtectCard: if the account became protected while the
			// prompt had been shown, a banner and sound announce it once.
			if (Online.Protected && protWas && Online.SignedIn) // the email landed in another tab
			{
				protWas = false;
				protOpen = false;
				ProgressBanner("HERO PROTECTED", string.IsNullOrEmpty(account?.email) ? "Your account can now be recovered" : "Your email now guards your account",
					GMint, null);
				Sfx.Play("levelup", 0.5f, 0.08f);
			}
			// Shown only to a living, signed-in, unprotected player when the server offers email
			// linking; protWas is set so the change to protected is caught later.
			if (!Online.SignedIn || account == null || Online.Protected || !Online.Config.email || p.dead) return false;
			protWas = true;
			return DrawProtectAction10();
		}
	}
}
