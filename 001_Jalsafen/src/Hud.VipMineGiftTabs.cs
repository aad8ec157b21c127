/*
 * Draws the VIP screens with Unity's immediate-mode GUI, so every method here runs on each GUI
 * event and rebuilds its layout from the current state. The "mine" tab shows VIP status, expiry
 * and progress toward 90 days, and picks its purchase buttons from sign-in and subscription state.
 * The gift tab runs a three-step flow held in vipGiftStep: 0 while a name is typed and searched, 1
 * once StoreCatalog reports a gift URL for that same trimmed name, and 2 after the payment URL is
 * opened. Hero and aura previews come from stage components that are added to this GameObject on
 * first use and asked each frame for a render sized in pixels. Icons use glyph art when it exists
 * and otherwise cached 12x12 textures built from character grids.
 */
using System;
using System.Globalization;
using R = UnityEngine.Rect;
using UnityEngine;

namespace Jalsafen {
	public partial class Hud : MonoBehaviour {
		/// <summary>
		/// Unlike VipHero, this never creates vipStage, so the portrait appears only after some
		/// other call has built the stage. With no sub line, the main text gets the full 96px
		/// height; otherwise it gets 50px and sub is placed beneath it at +64.
		/// </summary>
		private void VipPortraitRow(R r, int cls, string line, string sub) {
			R a = new R(r.x, r.y + 6, 94, 104);
			ClassSelectionArt03.DrawPanel(a, false);
			Texture p = vipStage ? vipStage.Portrait(cls) : null;
			// Text begins 18px right of the 94px portrait: for r.x = 0 and r.width = 600, a.xMax =
			// 94, tx = 112 and tw = 488.
			if (p) GUI.DrawTexture(Inset03(a, 4), p, ScaleMode.ScaleAndCrop, true); float tx = a.xMax + 18, tw = r.xMax - tx;
			VipText(new R(tx, r.y + 10, tw, sub == null ? 96 : 50), line, 19, VIvory, false, TextAnchor.MiddleLeft, true, true);
			if (sub != null) VipText(new R(tx, r.y + 64, tw, 44), sub, 15, VMuted, false, TextAnchor.UpperLeft, true);
		}

		private void VipMineTab() {
			// m is null when catalog data has not loaded; the lines below then show "-" or 0
			// instead of reading it.
			var m = StoreCatalog.Data != null ? StoreCatalog.Data.me : null;
			R panel = R(96, 176, 480, 684); VipCard(panel, false);
			VipText(new R(panel.x + 32, panel.y + 24, panel.width - 64, 36), "MY VIP", 24, VIvory, true, TextAnchor.MiddleCenter);
			// The status turns green only while VIP is active with no subscription payment
			// pending; any other state uses gold.
			VipText(new R(panel.x + 24, panel.y + 66, panel.width - 48, 28), VipStatusText, 18, VipActive && !VipSubscriptionPaymentPending ? Art.Hex("8affc0") : VGold, false, TextAnchor.MiddleCenter, false, true);
			VipHero(new R(panel.x + 32, panel.y + 100, panel.width - 64, 270), 4);
			// vipUntil holds Unix milliseconds and is shown in local time, day-first when Loc.Pt
			// is set and month-first otherwise; it stays "-" unless the player is signed in, VIP
			// is active and the timestamp is positive.
			string until = VipSignedIn && VipActive && m != null && m.vipUntil > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(m.vipUntil).ToLocalTime().ToString(Loc.Pt ? "dd/MM/yyyy" : "MM/dd/yyyy") : "-";
			VipText(new R(panel.x + 32, panel.y + 384, panel.width - 64, 26), Loc.Raw(string.Format(Loc.T("Valid until: {0}"), until)), 17, VMuted, false, TextAnchor.MiddleCenter);
			// Negative day counts are clamped to 0, and signed-out players always count as 0.
			int days = VipSignedIn && m != null ? Mathf.Max(0, StoreCatalog.VipDays) : 0;
			VipText(new R(panel.x + 32, panel.y + 416, panel.width - 64, 26), Loc.Raw(string.Format(Loc.T("VIP days: {0} / 90"), VipSignedIn && m != null ? days.ToString() : "-")), 19, VIvory, false, TextAnchor.MiddleCenter, false, true);
			// Fill width is width * clamp01(days / 90) times VipTabProgress(0.8f): 45 days on a
			// 416px bar gives 208px before that factor, and anything past 90 days fills the bar.
			R progress = new R(panel.x + 32, panel.y + 454, panel.width - 64, 10); VR(progress, Art.Hex("29304a")); VR(new R(progress.x, progress.y, progress.width * Mathf.Clamp01(days / 90f) * VipTabProgress(0.8f), progress.height), VViolet);
			string status = VipPortalMessage;
			// A non-empty portal message takes priority and is drawn in gold; otherwise the text
			// depends on whether VipForever is set.
			VipText(new R(panel.x + 32, panel.y + 480, panel.width - 64, 52), status.Length > 0 ? status : VipForever ? "The Soulreaper is yours forever." : "90 accumulated VIP days unlock the Soulreaper permanently. The days do not need to be consecutive.", 16, status.Length > 0 ? VGold : VMuted, false, TextAnchor.UpperCenter, true);
			// The secondary button sits 16px under the primary, so the pair ends 28px above the
			// panel bottom.
			R primary = new R(panel.x + 32, panel.yMax - 148, panel.width - 64, 52), secondary = new R(primary.x, primary.yMax + 16, primary.width, 52);
			// There are three layouts: signed out shows sign-in plus a link to tab 0, a subscriber
			// where the store is allowed gets the portal button plus the 30-day pass, and everyone
			// else gets subscribe or renew plus the pass.
			if (!VipSignedIn) { if (VipButton(primary, "SIGN IN", true)) VipSignIn(); if (VipButton(secondary, "SEE OPTIONS", false)) VipTab(0); }
			else if (VipSubscribed && VipStoreAllowed) { VipPortalButton(primary, true); VipBuyButton(secondary, "vip_pass", "BUY 30 DAYS", false); }
			else {
				VipBuyButton(primary, "vip_month", VipActive ? "RENEW EVERY MONTH" : "SUBSCRIBE TO VIP", false);
				VipBuyButton(secondary, "vip_pass", "BUY 30 DAYS", false);
			}
			R panoply = R(600, 176, 976, 684);
			ClassSelectionArt03.DrawPanel(panoply, true);
			VipText(new R(panoply.x + 32, panoply.y + 24, panoply.width - 64, 42), "WHEN VIP ENDS", 24, VInk, true, TextAnchor.MiddleLeft);
			VR(new R(panoply.x + 32, panoply.y + 84, panoply.width - 64, 1), Art.Hex("b39a72"));
			// labels, details and icons are parallel arrays read by the same index, and the loop
			// below runs over exactly five rows.
			string[] labels = { "Extra inventory pages", "Heroes in slots 5-8", "Taoists you have already created", "Soulreaper without permanent ownership", "Other VIP visual effects become inactive" };
			string[] details = { "Withdraw items only. Nothing is lost.", "Stay safely stored until you renew VIP.", "Remain playable below level 50. Extra slots still require VIP.", "Progress cannot be saved until you renew VIP or buy the class. Your hero is kept.", "Your saved equipment sets are preserved. After January 3, your earned aura remains usable without VIP." };
			string[] icons = { "chest", "people", "taoist", "reaper", "armor" };
			for (int i = 0; i < 5; i++) {
				R mark = new R(panoply.x + 32, panoply.y + 104 + i * 94, panoply.width - 64, 94);
				R badge = new R(mark.x, mark.center.y - 32, 64, 64);
				ClassSelectionArt03.DrawPanel(badge, false);
				// Rows 2 and 3 show class portraits 3 and 4 in place of an icon and use no icons
				// entry.
				if (i == 2 || i == 3) {
					Texture p = vipStage ? vipStage.Portrait(i == 2 ? 3 : 4) : null;
					if (p) GUI.DrawTexture(Inset03(badge, 4), p, ScaleMode.ScaleAndCrop, true);
				} else VipIcon(Inset03(badge, 10), icons[i]);
				// The 28px label, a 4px gap and the measured detail text are centred as one block
				// in the 94px row: for a 40px detail, top = center - 36.
				float tx = badge.xMax + 20, tw = mark.xMax - tx, detailHeight = VipMeasure(details[i], tw, 17), top = mark.center.y - (32 + detailHeight) * 0.5f;
				VipText(new R(tx, top, tw, 28), labels[i], 20, VInk, false, TextAnchor.MiddleLeft, false, true);
				VipText(new R(tx, top + 32, tw, detailHeight), details[i], 17, Art.Hex("514459"), false, TextAnchor.UpperLeft, true);
				// Each row but the last gets a faint divider along its bottom edge.
				if (i < 4) VR(new R(tx, mark.yMax - 1, tw, 1), new Color(0.62f, 0.51f, 0.37f, 0.25f));
			}
			R treasure = new R(panoply.x + 32, panoply.yMax - 94, panoply.width - 64, 62);
			VR(treasure, Art.Hex("ead8b4"));
			// The text is 252px narrower than the strip, which leaves room for the 204px button
			// placed 220px from its right edge.
			VipText(new R(treasure.x + 16, treasure.y + 8, treasure.width - 252, treasure.height - 16), "Permanent Soulreaper access does not unlock the four extra hero slots. Those require VIP.", 16, VInk, false, TextAnchor.MiddleLeft, true);
			if (VipButton(new R(treasure.xMax - 220, treasure.y + 7, 204, 48), "SEE OPTIONS", true)) VipTab(0);
		}
		/// <summary>
		/// Left column shows the hero and perk tiles. Right column lays out the gift steps,
		/// recipient lookup, status, terms and the final payment action.
		/// </summary>
		private void VipGiftTab() {
			R panel = R(96, 176, 480, 684); VipCard(panel, false);
			VipHero(new R(panel.x + 32, panel.y + 24, panel.width - 64, 390), 3);
			VipText(new R(panel.x + 32, panel.y + 438, panel.width - 64, 32), "VIP PERKS", 20, VIvory, true);
			VR(new R(panel.x + 32, panel.y + 486, panel.width - 64, 1), new Color(0.64f, 0.54f, 0.85f, 0.24f));
			// Tile width is (panel.width - 88) / 3, where 88 covers two 32px margins and two 12px
			// gaps.
			for (int i = 0; i < 3; i++) { float w = (panel.width - 88) / 3; VipBenefitTile(new R(panel.x + 32 + i * (w + 12), panel.y + 508, w, 144), i); }
			R ledger = R(600, 176, 976, 684);
			ClassSelectionArt03.DrawPanel(ledger, true);
			VipText(new R(ledger.x + 32, ledger.y + 24, ledger.width - 64, 42), "VIP GIFT", 24, VInk, true, TextAnchor.MiddleLeft);
			VipText(new R(ledger.x + 32, ledger.y + 72, ledger.width - 64, 28), "Give VIP to another account and play together in DrariRa.", 18, Art.Hex("514459"), false, TextAnchor.MiddleLeft);
			string[] steps = { "Recipient", "Confirm account", "Payment" };
			float sw = (ledger.width - 88) / 3;
			for (int i = 0; i < 3; i++) {
				// A step is highlighted when vipGiftStep >= i, so step 0 is always lit and the
				// highlight fills in as the flow advances.
				R step = new R(ledger.x + 32 + i * (sw + 12), ledger.y + 120, sw, 44); bool active = vipGiftStep >= i;
				VR(step, active ? Art.Hex("45246b") : Art.Hex("e8d8b8"));
				VipText(new R(step.x + 12, step.y, 30, step.height), (i + 1).ToString(), 17, active ? VIvory : VInk, true);
				VipText(new R(step.x + 52, step.y, step.width - 64, step.height), steps[i], 18, active ? VIvory : VInk, false, TextAnchor.MiddleLeft, false, true);
			}
			VipIcon(new R(ledger.x + 32, ledger.y + 192, 56, 56), "gift");
			VipText(new R(ledger.x + 108, ledger.y + 188, ledger.width - 140, 30), "30 DAYS OF VIP", 21, VInk, true, TextAnchor.MiddleLeft);
			VipText(new R(ledger.x + 108, ledger.y + 224, ledger.width - 140, 26), "All VIP benefits for a friend's account.", 18, VInk, false, TextAnchor.MiddleLeft);
			VipText(new R(ledger.x + 32, ledger.y + 278, ledger.width - 64, 26), "Recipient's account name", 18, VInk, false, TextAnchor.MiddleLeft, false, true);
			R fieldPanel = new R(ledger.x + 32, ledger.y + 314, ledger.width - 256, 56), find = new R(fieldPanel.xMax + 16, fieldPanel.y, 176, 56);
			// The name can be edited only at step 0; later steps draw it read-only so the
			// confirmed recipient cannot change under a pending URL.
			if (vipGiftStep == 0) vipFriend = VipTextField(fieldPanel, vipFriend, 32, "vipfriend");
			else {
				VR(fieldPanel, VIvory); VF(fieldPanel, Art.Hex("b39a72"), 1); VipText(Inset03(fieldPanel, 16, 2), Loc.Raw(vipFriend), 20, VInk, false, TextAnchor.MiddleLeft);
			}
			// Searching needs store access, sign-in, an open catalog, either review mode or an
			// available store, and at least two non-space characters.
			bool canSearch = VipStoreAllowed && VipSignedIn && VipCatalogOpen && (VipReviewActive || Store.Available) && (vipFriend ?? "").Trim().Length >= 2;
			// The button shows "..." while a lookup is in flight. Because && binds tighter than
			// ||, it is enabled when a search is allowed and idle, or whenever step > 0, where it
			// acts as CHANGE.
			if (VipButton(find, vipGiftStep == 0 ? (StoreCatalog.GiftAsking ? "..." : "FIND") : "CHANGE", true, canSearch && !StoreCatalog.GiftAsking || vipGiftStep > 0)) {
				// Clearing GiftUrl here stops the advance check below from putting the flow
				// straight back into step 1 on the same frame.
				if (vipGiftStep > 0) { vipGiftStep = 0; StoreCatalog.GiftUrl = null; }
				else { GUI.FocusControl(null); MobileText.Close(); StoreCatalog.PrepareGift(vipFriend.Trim()); }
			}
			// Outside review mode the flow moves to step 1 only when the returned friend equals
			// the current trimmed name, so editing the name after a lookup stops it from
			// advancing.
			if (!VipReviewActive && VipCatalogOpen && vipGiftStep == 0 && StoreCatalog.GiftUrl != null && StoreCatalog.GiftFriend == vipFriend.Trim()) vipGiftStep = 1;
			R status = new R(ledger.x + 32, ledger.y + 390, ledger.width - 64, 86); VR(status, Art.Hex("eee0c6"));
			VipIcon(new R(status.x + 16, status.center.y - 24, 48, 48), vipGiftStep > 0 ? "crown" : "people");
			// Messages are chosen in order: store blocked, signed out, a lookup error while still
			// at step 0, a confirmed account, and finally the default prompt.
			string resultLine = !VipStoreAllowed ? "Purchases are unavailable in this app." : !VipSignedIn ? "Sign in to send a gift." : !string.IsNullOrEmpty(StoreCatalog.GiftError) && vipGiftStep == 0 ? StoreCatalog.GiftError : vipGiftStep > 0 ? Loc.Raw(string.Format(Loc.T("Account found: {0}. This account will receive 30 days of VIP."), vipFriend)) : "Find the recipient's account and confirm it before payment.";
			VipText(new R(status.x + 92, status.y + 12, status.width - 116, status.height - 24), resultLine, 18, VInk, false, TextAnchor.MiddleLeft, true);
			// The terms strip is split into three equal columns, with dividers drawn later at 1/3
			// and 2/3 of its width.
			R terms = new R(ledger.x + 32, ledger.y + 496, ledger.width - 64, 64); VR(terms, Art.Hex("e7d4af")); float tw = terms.width / 3;
			// Without catalog items the price is empty and the column shows "-".
			string gp = StoreCatalog.Data != null && StoreCatalog.Data.items != null ? StoreCatalog.Price(StoreCatalog.Data.items.vip_gift) : "";
			VipText(new R(terms.x + 16, terms.y, tw - 32, terms.height), "30 days for another account", 17, VInk, false, TextAnchor.MiddleCenter, true); VipText(new R(terms.x + tw + 16, terms.y, tw - 32, terms.height), VipPaymentMethods, 17, VInk, false, TextAnchor.MiddleCenter);
			VipText(new R(terms.x + tw * 2 + 16, terms.y, tw - 32, terms.height), gp.Length > 0 ? Loc.Raw(gp) : "-", 22, VInk, false, TextAnchor.MiddleCenter, false, true);
			for (int i = 1; i < 3; i++) VR(new R(terms.x + tw * i, terms.y + 16, 1, terms.height - 32), new Color(0.62f, 0.51f, 0.37f, 0.35f));
			R back = new R(ledger.x + 32, ledger.yMax - 92, 224, 60);
			if (VipButton(back, "BACK", false)) {
				// Leaving resets the flow to step 0 and, outside review mode, drops any prepared
				// gift URL before switching to tab 0.
				vipGiftStep = 0; if (!VipReviewActive) StoreCatalog.GiftUrl = null; VipTab(0);
			}
			R mainAction = new R(back.xMax + 16, back.y, ledger.xMax - 32 - back.xMax - 16, 60);
			// Payment is offered only at step 1 and, outside review mode, only while the prepared
			// URL still belongs to the name in the field.
			var giftApprovalReady = vipGiftStep == 1 && VipSignedIn && VipStoreAllowed && VipCatalogOpen && (VipReviewActive || (StoreCatalog.GiftUrl != null && StoreCatalog.GiftFriend == (vipFriend ?? "").Trim()));
			var needsSignProcessing = !VipSignedIn;
			var action = VipGiftAction(giftApprovalReady);
			// A signed-out player can still press the button, which leads to sign-in; otherwise
			// the URL is opened once, cleared, and the flow moves to step 2.
			if (VipButton(mainAction, action, true, giftApprovalReady || needsSignProcessing)) {
				if (needsSignProcessing) {
					VipSignIn();
				}
				else {
					StoreCatalog.OpenUrl(StoreCatalog.GiftUrl);
					StoreCatalog.GiftUrl = null;
					vipGiftStep = 2;
					Sfx.Play("ui", 0.6f, 0.08f);
				}
			}
		}
		private void VipHero(R r, int cls) {
			R local = r;
			// Offsetting by vipDrawOffset moves the rect into the same space as vipClip, so heroes
			// scrolled out of view are skipped and no render is requested for them.
			local.position += vipDrawOffset;
			if (vipInsideScroll && !vipClip.Overlaps(local)) return;
			if (!vipStage) vipStage = gameObject.AddComponent<ClassSelectionStage03>();
			// The render is requested at physical pixel size (rect size times ui, rounded up),
			// which keeps it sharp under UI scaling.
			vipStage.Request(cls, Mathf.CeilToInt(r.width * ui), Mathf.CeilToInt(r.height * ui));
			// The ground point defaults to 5% above the rect's bottom centre until the stage is
			// ready. After that it follows FeetViewport, whose y is measured upward and so is
			// subtracted from yMax.
			Vector2 ground = new Vector2(r.center.x, r.yMax - r.height * 0.05f);
			if (vipStage.Ready) {
				Vector2 feet = vipStage.FeetViewport;
				ground = new Vector2(r.x + feet.x * r.width, r.yMax - feet.y * r.height);
			}
			VipGroundCircle(ground, Mathf.Min(r.width * 0.78f, r.height * 0.62f));
			// p swings between 0 and 1, pulsing the two backdrop ellipses in alpha from 0.022 to
			// 0.034.
			float p = (Mathf.Sin(VipClock * 1.6f) + 1) * 0.5f;
			if (discTex == null) discTex = CircleTex(false);
			for (int i = 0; i < 2; i++) {
				// The two ellipses are 0.7w x 0.8h and 0.5w x 0.6h, each lifted so that most of it
				// sits above the ground line.
				float w = r.width * (0.7f - i * 0.2f), h = r.height * (0.8f - i * 0.2f);
				DrawEllipse(new R(r.center.x - w / 2, ground.y - h * 0.92f, w, h), discTex, new Color(0.55f, 0.32f, 1f, 0.022f + 0.012f * p));
			}
			Texture hero = vipStage.Hero;
			if (hero) GUI.DrawTexture(r, hero, ScaleMode.ScaleToFit, true);
			DrawClass03Fx(r, cls, 99);
		}
		private void VipGroundCircle(Vector2 at, float width) {
			// Drawing happens only during Repaint, so layout and input events pass through
			// untouched.
			if (Event.current.type != EventType.Repaint) return;
			// Inside a scroll view the circle is drawn flat and unrotated, with no change to
			// GUI.matrix.
			if (vipInsideScroll) {
				Color current = GUI.color;
				Rect field = new R(at.x - width * 0.5f, at.y - width * 0.13f, width, width * 0.26f);
				GUI.color = new Color(VGold.r, VGold.g, VGold.b, current.a * 0.85f); GUI.DrawTexture(field, SoulCircleArt.OuterSmall);
				GUI.color = new Color(0.75f, 0.55f, 1f, current.a * 0.85f); GUI.DrawTexture(field, SoulCircleArt.InnerSmall);
				GUI.color = current; return;
			}
			// The spin advances in 1.5-degree steps, 15 steps per VipClock unit, which gives a
			// stepped rather than smooth rotation.
			float spin = Mathf.Floor(VipClock * 15) * 1.5f;
			Matrix4x4 baseMatrix = GUI.matrix; Color baseColor = GUI.color;
			for (int i = 0; i < 2; i++) {
				Texture tex = i == 0 ? SoulCircleArt.OuterSmall : SoulCircleArt.InnerSmall;
				// Each layer is moved to the ground point, squashed to 26% height so it reads as a
				// floor ellipse, then rotated; the inner layer turns the other way at 1.5x speed.
				GUI.matrix = baseMatrix * Matrix4x4.TRS(new Vector3(at.x, at.y, 0), Quaternion.identity, new Vector3(1, 0.26f, 1)) * Matrix4x4.Rotate(Quaternion.Euler(0, 0, i == 0 ? spin : -spin * 1.5f));
				GUI.color = i == 0 ? new Color(VGold.r, VGold.g, VGold.b, baseColor.a * 0.95f) : new Color(0.75f, 0.55f, 1f, baseColor.a * 0.9f);
				GUI.DrawTexture(new Rect(-width / 2, -width / 2, width, width), tex);
			}
			// Restoring the matrix and colour keeps the transform and tint from leaking into later
			// GUI drawing.
			GUI.matrix = baseMatrix; GUI.color = baseColor;
		}
		private void VipCard(R r, bool hover, float phase = 0f) {
			// The card is a shadow shifted 4px down, a fill, a frame and corner ticks, all
			// brighter when hover is true.
			VR(new R(r.x, r.y + 4, r.width, r.height), new Color(0, 0, 0, 0.18f)); VR(r, hover ? Art.Hex("1d2142") : Art.Hex("151a33")); VF(r, Art.Hex("49445f")); VipCornerAccents04(r, new Color(VGold.r, VGold.g, VGold.b, hover ? 1.0f : 0.45f));
		}
		private void VipCornerAccents04(R r, Color color) {
			// right and bottom are the last pixel column and row inside the 3px inset, so every
			// stroke stays inside: for x = 0 and width = 100, left = 3 and right = 96.
			float left = r.x + 3, top = r.y + 3, right = r.xMax - 3 - 1, bottom = r.yMax - 3 - 1;
			VR(new R(left, top, 8, 1), color);
			VR(new R(left, top, 1, 8), color);
			VR(new R(right - 8 + 1, top, 8, 1), color);
			VR(new R(right, top, 1, 8), color);
			VR(new R(left, bottom, 8, 1), color);
			VR(new R(left, bottom - 8 + 1, 1, 8), color);
			VR(new R(right - 8 + 1, bottom, 8, 1), color);
			VR(new R(right, bottom - 8 + 1, 1, 8), color);
		}
		private void VipMotes(R r, float a) {
			// Time is quantized to 1/12 steps, so the motes move in discrete frames.
			if (Event.current.type != EventType.Repaint) return; float time = Mathf.Floor(VipClock * 12) / 12;
			// Each of the 14 motes has a fixed x and its own speed, both derived from seed. y =
			// yMax - t*height, so it climbs as t grows, and its alpha sin(t*pi) peaks at 0.28*a
			// midway. Every third mote is gold, and sizes alternate between 3 and 4 px.
			for (int i = 0; i < 14; i++) { float seed = i * 0.618f, t = Frac03(time * (0.03f + Frac03(seed * 3) * 0.03f) + seed); float x = r.x + r.width * Frac03(seed * 7.1f), y = r.yMax - t * r.height; Color mote = i % 3 == 0 ? new Color(0.95f, 0.8f, 0.45f) : new Color(0.7f, 0.5f, 1f); mote.a = Mathf.Sin(t * Mathf.PI) * 0.28f * a; VR(new R(Mathf.Round(x), Mathf.Round(y), 3 + i % 2, 3 + i % 2), mote); }
		}

		/// <summary>
		/// Running at subsystem registration destroys the static icon cache and empties it at the
		/// start of each play session, even when static fields survive between sessions.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetVipIconTextures() {
			foreach (var texture in VipIconTextures.Values) if (texture) Destroy(texture); VipIconTextures.Clear();
		}

		private void VipIcon(R r, string id, bool glow = false) {
			if (Event.current.type != EventType.Repaint) return;
			R local = r; local.position += vipDrawOffset;
			if (vipInsideScroll && !vipClip.Overlaps(local)) return;
			// cell is a whole pixel count whenever possible, so the 12-cell grid scales by
			// integers: a 56px rect gives cell 4 and a 48px icon. Rects under 12px fall back to a
			// fractional cell.
			float cell = Mathf.Floor(Mathf.Min(r.width, r.height) / 12f); if (cell < 1) cell = Mathf.Min(r.width, r.height) / 12f;
			float originX = Mathf.Round(r.center.x - cell * 6), originY = Mathf.Round(r.center.y - cell * 6);
			if (glow) { float p = (Mathf.Sin(VipClock * 2.2f) + 1) * 0.5f; VR(new R(originX - cell, originY - cell, cell * 14, cell * 14), new Color(0.6f, 0.4f, 1f, 0.06f + 0.06f * p)); }
			Texture2D ornament = VipGlyphArt27.Get(id);
			// Glyph art takes precedence and fills the full square of the smaller side; grid icons
			// are used only when no glyph exists.
			if (ornament) { float dimension = Mathf.Min(r.width, r.height); GUI.DrawTexture(new R(Mathf.Round(r.center.x - dimension * 0.5f), Mathf.Round(r.center.y - dimension * 0.5f), dimension, dimension), ornament); return; }
			if (!VipIcons.TryGetValue(id, out string[] grid)) return;
			// Textures are cached by id and rebuilt if the cached one has been destroyed.
			if (!VipIconTextures.TryGetValue(id, out Texture2D tex) || !tex) {
				tex = new Texture2D(12, 12, TextureFormat.RGBA32, false) { name = "VIP " + id, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
				Color[] pixels = new Color[144];
				// Grid row 0 is the top line, but Texture2D row 0 is the bottom, hence 11 - row.
				// Characters with no VipInk entry leave the default transparent colour.
				for (int row = 0; row < 12; row++) for (int col = 0; col < 12; col++) if (VipInk.TryGetValue(grid[row][col], out Color c)) pixels[(11 - row) * 12 + col] = c;
				// Apply(false, true) skips mipmaps and releases the CPU copy, so the texture
				// cannot be read back afterwards.
				tex.SetPixels(pixels); tex.Apply(false, true); VipIconTextures[id] = tex;
			}
			GUI.DrawTexture(new R(originX, originY, cell * 12, cell * 12), tex);
		}

		private void VipAuraStage(Rect drawRect, float goldMix, bool animated = true) {
			if (!vipAuraStage03) vipAuraStage03 = gameObject.AddComponent<VipAuraPreviewStage03>();
			vipAuraStage03.Request(Mathf.CeilToInt(drawRect.width * ui), Mathf.CeilToInt(drawRect.height * ui), goldMix, animated);
			// Static previews use one of three thumbnails chosen by gold mix: under 0.1 gives 0,
			// under 0.9 gives 1, and the rest gives 2. A mix of 0.5 selects thumbnail 1.
			Texture tex = animated ? vipAuraStage03.Showcase : vipAuraStage03.Thumbnail(goldMix < 0.1f ? 0 : goldMix < 0.9f ? 1 : 2);
			if (tex) GUI.DrawTexture(drawRect, tex, ScaleMode.ScaleToFit, true);
		}

		private static float VipAuraExampleGold(int example) {
			// The index is clamped to 0..2, and kills are divided by 20000 and squared, so 10000
			// kills gives a mix of 0.25.
			float mix = VipAuraExampleKills[Mathf.Clamp(example, 0, 2)] / 20000f;
			return mix * mix;
		}
		private static string VipAuraKillLabel(int example) {
			// N0 groups digits by culture: 12345 becomes "12.345" under pt-BR and "12,345" under
			// en-US.
			CultureInfo culture = CultureInfo.GetCultureInfo(Loc.Pt ? "pt-BR" : "en-US");
			return Loc.Raw(string.Format(Loc.T("{0} kills"), VipAuraExampleKills[Mathf.Clamp(example, 0, 2)].ToString("N0", culture)));
		}

		private void VipAuraOpenTab() {
			VipTab(4);
		}
		private void VipAuraChooseVip(Rect r) {
			// When the account action handles this frame, the VIP button is not drawn.
			if (VipAuraAccountAction05(r)) return;
			if (VipButton(r, VipAuraCurrentPhase08() == AuraCampaignPhase08.Active ? "CHOOSE VIP" : "VIEW VIP BENEFITS", true)) VipTab(0);
		}
		private void VipAuraStoreCallout(Rect r) {
			VR(r, Art.Hex("251c3b")); VF(r, Art.Hex("49445f"));
			VipIcon(new Rect(r.x + 16, r.center.y - 16, 32, 32), "flame");
			// The text width leaves room for the 176px button and its margins on the right.
			float x = r.x + 60, width = r.width - 176 - 92;
			VipText(new Rect(x, r.y + 12, width, 24), "VIP AURA", 14, VIvory, true, TextAnchor.MiddleLeft);
			VipText(new Rect(x, r.y + 40, width, r.height - 52), VipAuraStoreMessage08(VipAuraCurrentPhase08()), 14, VLilac, false, TextAnchor.UpperLeft, true);
			if (VipAuraSecondaryAction04(new Rect(r.xMax - 176 - 16, r.center.y - 22, 176, 44), "VIEW AURA")) VipAuraOpenTab();
		}
		private bool VipAuraSecondaryAction04(Rect r, string label) {
			// Colours brighten when VipPointVisible reports the rect visible; the click result is
			// returned to the caller.
			bool visible = VipPointVisible(r);
			VR(r, visible ? Art.Hex("28233f") : Art.Hex("171a30"));
			VF(r, new Color(VLilac.r, VLilac.g, VLilac.b, visible ? 0.9f : 0.55f));
			VipCornerAccents04(r, new Color(VLilac.r, VLilac.g, VLilac.b, visible ? 1.0f : 0.65f));
			VipText(Inset03(r, 16, 0), label, 14, VIvory, true);
			return VipClick(r);
		}
		private void VipAuraExampleCard(Rect r, int example, bool compact) {
			VipCard(r, r.Contains(mouse), example);
			if (vipAuraExample == example) VipCornerAccents04(r, VGold);
			// The art leaves 88px at the bottom for the 44px kill button and its padding.
			Rect art = new Rect(r.x + 16, r.y + 16, r.width - 32, r.height - 88);
			if (VipAuraStageVisible(art)) VipAuraStage(art, VipAuraExampleGold(example), false);
			// Either the kill button or a click anywhere on the card selects this example, and the
			// selected card gets gold corners.
			if (VipButton(new Rect(r.x + 16, r.yMax - 60, r.width - 32, 44), VipAuraKillLabel(example), true)) vipAuraExample = example;
			if (VipClick(r)) vipAuraExample = example;
		}
	}
}
