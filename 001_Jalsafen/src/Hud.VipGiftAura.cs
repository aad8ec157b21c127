/*
 * Draws three parts of the VIP screen with immediate-mode GUI calls: a two-panel gift flow, the
 * aura tab and the store grid. The gift panels share vipGiftStep (0 while the name is entered, 1
 * once a recipient is confirmed, 2 after the payment link is opened) and read StoreCatalog's
 * GiftUrl, GiftFriend and GiftError, which a lookup started by PrepareGift fills in. The aura tab
 * counts its fact pages through UxVtPackAuraFacts, which writes the page-start table
 * uxVtAuraFirst; UxVtAuraFacts reads that table later in the same draw, so packing must run first.
 * UxVtAuraActionNow turns account and campaign state into one action value, which
 * UxVtAuraActionRow draws and handles.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Scripting;

namespace Jalsafen
{
	public partial class Hud : MonoBehaviour
	{
		/// <summary>
		/// Recipient panel of the gift flow. At step 0 the name field can be edited. FIND starts a
		/// lookup, and the step moves to 1 once a gift URL comes back for that exact trimmed name.
		/// CHANGE returns to step 0. The lower panel shows the confirmed name, the failure reason
		/// or a hint.
		/// </summary>
		private void UxVtGiftRecipient(Rect r, bool compact)
		{
			UxDraw.Panel(r, UxVtBracket(compact));
			float ty = UxVtTitle(r, "RECIPIENT", compact);
			float pad = compact ? 10 : 12;
			// act is the height of both the field and the button. Outside compact mode it reuses
			// VipGlyphPitch07, which is also the name length cap below.
			float act = compact ? 28 : VipGlyphPitch07;

			// Field label under the panel title, input below.
			float rowY = ty + (compact ? 4 : 8);
			UxFont.Text(new Rect(r.x + pad, rowY, r.width - pad * 2, 16), "Recipient's account name", 13, UxTokens.Muted);
			rowY += compact ? 18 : 22;

			// Find/Change resolves the name to an account; committing the
			// field invalidates the locked step below.
			string findLabel = vipGiftStep > 0 ? "CHANGE" : (StoreCatalog.GiftAsking ? "..." : "FIND");
			float findSize = compact ? 1.25f : 1.5f;
			// The width comes from the wider of CHANGE and FIND, plus 28, with a floor of 76, so
			// the button keeps its size when the label flips between them.
			float findWidth = Mathf.Max(76, Mathf.Ceil(Mathf.Max(UxFont.DisplayWidth("CHANGE", findSize), UxFont.DisplayWidth("FIND", findSize))) + 28);
			Rect findRect = UxDraw.Snap(new Rect(r.xMax - pad - findWidth, rowY, findWidth, act));
			Rect fieldRect = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(r.x + pad, rowY, findRect.x - 8, rowY + act));
			// Only step 0 takes keyboard input. Later steps draw the stored name in the locked
			// field style (last argument true).
			if (vipGiftStep == 0)
			{
				string typed = vipFriend ?? "";
				// Poll updates typed from the mobile text buffer. A submit is recorded in
				// mobileEnter, and the FIND branch below clears it when a lookup starts.
				bool typing = MobileText.Poll("vipfriend", ref typed, out bool submitted);
				if (submitted)
				{
					mobileEnter = true;
				}
				// The name is cut to VipGlyphPitch07 characters, the same limit passed to
				// MobileText.Open.
				if (typed.Length > VipGlyphPitch07)
				{
					typed = typed.Substring(0, VipGlyphPitch07);
				}
				vipFriend = typed;
				UxVipTabsParts.Field(fieldRect, typed, typing ? "typing..." : "tap to type", typing, false);
				if (VipClick(UxMetrics.Hit(fieldRect)))
				{
					MobileText.Open("vipfriend", KindLabel(MobileText.Kind.Text), typed, MobileText.Kind.Text, VipGlyphPitch07);
				}
			}
			else
			{
				UxVipTabsParts.Field(fieldRect, vipFriend ?? "", "", false, true);
			}
			// FIND needs sign-in, store permission, an open catalog, review mode or an available
			// Store, at least two characters after trimming, and no lookup in progress. For
			// example, " a " trims to "a" and leaves the button disabled. CHANGE stays clickable
			// whenever the step is past 0.
			bool findEnabled = VipSignedIn && VipStoreAllowed && VipCatalogOpen && (VipReviewActive || Store.Available) && (vipFriend ?? "").Trim().Length >= 2 && !StoreCatalog.GiftAsking;
			if (UxVtButton(findRect, findLabel, UxDraw.Kind.Secondary, findEnabled || vipGiftStep > 0, findSize))
			{
				if (vipGiftStep > 0)
				{
					// GiftUrl is cleared together with the step. If it were kept, the auto-advance
					// check below would see a matching GiftFriend and move back to step 1 in the
					// same frame.
					vipGiftStep = 0;
					StoreCatalog.GiftUrl = null;
				}
				else
				{
					// Editing is stopped and the keyboard closed before the lookup, so the field
					// does not keep changing while PrepareGift works on the trimmed name.
					GUI.FocusControl(null);
					MobileText.Close();
					mobileEnter = false;
					StoreCatalog.PrepareGift((vipFriend ?? "").Trim());
				}
			}
			// The step advances only outside review mode, and only when the returned GiftFriend
			// matches the current trimmed name. If the user edits the name after a lookup, the
			// match fails and the step stays at 0.
			if (!VipReviewActive)
			{
				if ((vipGiftStep == 0) && VipCatalogOpen && !string.IsNullOrEmpty(StoreCatalog.GiftUrl) && StoreCatalog.GiftFriend == (vipFriend ?? "").Trim())
				{
					vipGiftStep = 1;
				}
			}

			// Resolved-account panel below: locked name with a check plate,
			// or a steel identity medallion with the status or failure reason.
			rowY = fieldRect.yMax + (compact ? 6 : 10);
			Rect panel = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(r.x + pad, rowY, r.xMax - pad, r.yMax - (compact ? 6 : 10)));
			bool resolved = vipGiftStep > 0 && VipSignedIn && VipStoreAllowed;
			// failed needs a non-empty GiftError at step 0 while signed in with store access. The
			// well is violet when resolved, red when failed and steel otherwise.
			bool failed = !resolved && VipSignedIn && VipStoreAllowed && !string.IsNullOrEmpty(StoreCatalog.GiftError) && vipGiftStep == 0;
			UxVipTabsParts.Well(panel, resolved ? UxTokens.Violet500 : (failed ? UxTokens.Danger : UxTokens.Steel), UxDraw.Hair);
			float med = compact ? 30 : 36;
			// The medallion is centred in short panels and pinned 10 px from the top in tall ones.
			// With med 36: a 50 px panel gives min(10, 7) = 7; a 100 px panel gives min(10, 32) =
			// 10.
			Rect medRect = UxDraw.Snap(new Rect(panel.x + 8, panel.y + Mathf.Min(10, (panel.height - med) / 2), med, med));
			if (resolved)
			{
				UxDraw.Plate(medRect, UxTokens.Violet500, UxTokens.Violet300, UxTokens.Violet700, UxTokens.VioletInk);
				UxVipTabsParts.Icon(medRect.center, "check", med * 0.55f);
			}
			else
			{
				UxVipTabsParts.Medallion(medRect);
				UxVipTabsParts.Icon(medRect.center, "person", med * 0.6f);
			}
			Rect desc = UnityEngine.Rect.MinMaxRect(medRect.xMax + 10, panel.y + 6, panel.xMax - 8, panel.yMax - 6);
			// lines is how many 13-size rows fit in the text area, never below 1. Both branches
			// below use it as their line limit.
			int lines = Mathf.Max(1, Mathf.FloorToInt(desc.height / UxVipTabsParts.Pitch(13)));
			if (resolved)
			{
				float pitch = UxVipTabsParts.Pitch(16);
				UxFont.Text(new Rect(desc.x, desc.y + 2, desc.width, pitch), Loc.Raw(vipFriend ?? ""), 16, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
				// The name takes the first row, so the note gets one line fewer, but still at
				// least one.
				UxVipTabsParts.Para(new Rect(desc.x, desc.y + 2 + pitch, desc.width, 0), "This account will receive 30 days of VIP.", 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, Mathf.Max(1, lines - 1));
			}
			else
			{
				// Message priority: purchases disallowed, then signed out, then the lookup error,
				// then the default hint.
				string idleMessage = !VipStoreAllowed ? "Purchases are unavailable in this app." : !VipSignedIn ? "Sign in to send a gift." : failed ? StoreCatalog.GiftError : "Find the recipient's account and confirm it before payment.";
				// Center the message on the medallion, never above the panel text area.
				int used = UxVipTabsParts.LineCount(idleMessage, desc.width, 13, false, lines);
				// The measured block is centred on the medallion's centre line. Its top is clamped
				// to desc.y, so a two-line message starts one pitch above the centre unless that
				// would pass the text area's top.
				float iy = Mathf.Max(desc.y, Mathf.Round(medRect.center.y - used * UxVipTabsParts.Pitch(13) / 2));
				UxVipTabsParts.Para(new Rect(desc.x, iy, desc.width, 0), idleMessage, 13, failed ? UxTokens.DangerHi : UxTokens.Ivory, TextAnchor.MiddleLeft, false, lines);
			}
		}

		/// <summary>
		/// Offer panel of the gift flow: a step indicator, a product card sized to the space left,
		/// and the bottom action button. The button signs the user in or opens the confirmed
		/// payment URL.
		/// </summary>
		private void UxVtGiftOffer(Rect r, bool compact)
		{
			UxDraw.Panel(r, UxVtBracket(compact));
			float ty = UxVtTitle(r, "VIP GIFT", compact);
			float pad = compact ? 10 : 12;
			float stepsH = compact ? 26 : 30;
			float stepPitch = compact ? 28 : VipGlyphPitch07;
			ty += compact ? 5 : 8;

			// The indicator takes the step clamped to 0..2, one position for each stage of
			// vipGiftStep.
			UxVipTabsParts.Steps(new Rect(r.x + pad, ty, r.width - pad * 2, stepsH), UxVtGiftSteps, Mathf.Clamp(vipGiftStep, 0, 2), compact ? 4 : 6);
			ty += stepsH + (compact ? 6 : 10);

			// The action row is anchored to the panel bottom. The card ends 22 px plus a margin
			// above the button's centre line.
			Rect action = new Rect(r.x + pad, r.yMax - (compact ? 6 : 10) - stepPitch, r.width - pad * 2, stepPitch);
			Rect card = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(r.x + pad, ty, r.xMax - pad, action.center.y - 22 - (compact ? 2 : 6)));
			UxVtCardLine(card, UxTokens.Selected, UxTokens.Violet300);
			// The price is empty when catalog data or its items are missing. UxPriceState then
			// maps the raw text to what is shown, and a null translation becomes "".
			string price = Loc.T(UxPriceState(StoreCatalog.Data != null && StoreCatalog.Data.items != null ? StoreCatalog.Price(StoreCatalog.Data.items.vip_gift) : "")) ?? "";
			// Cards at least 100 px tall stack the title, price and benefits vertically. Shorter
			// cards use a left text column with a right price column.
			if (card.height >= 100)
			{
				// Spacious card: product title, then a centered price and benefit block.
				float py = card.y + 10;
				float priceSize = 1.75f;
				float priceH = Mathf.Max(UxFont.DisplayHeight(priceSize), 14);
				UxVipTabsParts.Display(new Rect(card.x + 8, py, card.width - 16, priceH), "30 DAYS OF VIP", priceSize, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 1.5f);
				py += priceH;
				float afterH = card.yMax - 8 - py;
				// The price font is 30 when the space left is at least UxCdFeatureTilesH,
				// otherwise VipGlyphSize07.
				int pitchL = afterH >= UxCdFeatureTilesH ? 30 : VipGlyphSize07;
				float priceH2 = Mathf.Ceil(pitchL * 1.25f);
				float block = priceH2 + 2 + UxVipTabsParts.Pitch(13) * 2;
				// Center the price-plus-two-lines block vertically on the remaining space.
				float by = Mathf.Round(py + Mathf.Max(4, (afterH - block) / 2));
				UxFont.Text(new Rect(card.x + 8, by, card.width - 16, priceH2), Loc.Raw(price), pitchL, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 16);
				by += priceH2 + 2;
				UxFont.Text(new Rect(card.x + 8, by, card.width - 16, 16), "All VIP benefits for a friend's account.", 13, UxTokens.Muted, TextAnchor.MiddleCenter, false);
				UxFont.Text(new Rect(card.x + 8, by + UxVipTabsParts.Pitch(13), card.width - 16, 16), VipPaymentMethods, 13, UxTokens.Gold, TextAnchor.MiddleCenter, true);
			}
			else
			{
				// The price column fits the wider of the price at size 22 and the translated
				// payment methods at size 13, plus UxSdSep. It never takes more than 42% of the
				// card.
				float priceColW = Mathf.Min(card.width * 0.42f, Mathf.Ceil(Mathf.Max(UxFont.Width(price, 22, true), UxFont.Width(Loc.T(VipPaymentMethods) ?? "", 13, true))) + UxSdSep);

				// Product plus a single benefit line on the left; price columns
				// on the right.
				Rect left = UnityEngine.Rect.MinMaxRect(card.x + 10, card.y + 6, card.xMax - priceColW - 14, card.yMax - 6);
				float productH = Mathf.Max(UxFont.DisplayHeight(1.25f), 14);
				UxVipTabsParts.Display(new Rect(left.x, left.y, left.width, productH), "30 DAYS OF VIP", 1.25f, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 1.25f);
				// The benefit line gets as many rows as fit under the product title, never below
				// 1.
				int leftLines = Mathf.Max(1, Mathf.FloorToInt((left.height - productH - 3) / UxVipTabsParts.Pitch(13)));
				UxVipTabsParts.Para(new Rect(left.x, left.y + productH + 3, left.width, 0), "All VIP benefits for a friend's account.", 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, leftLines);
				Rect priceCol = UnityEngine.Rect.MinMaxRect(card.xMax - priceColW - 8, card.y + 4, card.xMax - 10, card.yMax - 4);
				// The price ends 4 px below the column's centre line, and the payment methods
				// start there, so the pair sits around the centre.
				float priceH = Mathf.Ceil(22 * 1.25f);
				UxFont.Text(new Rect(priceCol.x, priceCol.center.y - priceH + 4, priceCol.width, priceH), Loc.Raw(price), 22, UxTokens.Ivory, TextAnchor.MiddleRight, true, 16);
				UxFont.Text(new Rect(priceCol.x, priceCol.center.y + 4, priceCol.width, 16), VipPaymentMethods, 13, UxTokens.Gold, TextAnchor.MiddleRight, true);
			}

			// Two steps: confirm RECIPIENT, then PAY. Step two needs a
			// signed-in, catalog-open store with a confirmed recipient URL.
			bool payReady = vipGiftStep == 1 && VipSignedIn && VipStoreAllowed && VipCatalogOpen && (VipReviewActive || (!string.IsNullOrEmpty(StoreCatalog.GiftUrl) && StoreCatalog.GiftFriend == (vipFriend ?? "").Trim()));
			string action2 = VipGiftAction(payReady);
			// The button is enabled when payment is ready or the user is signed out, so a
			// signed-out user can always use it to sign in. It is drawn Primary only when signed
			// in.
			if (UxVtButton(action, action2, VipSignedIn ? UxDraw.Kind.Primary : UxDraw.Kind.Secondary, payReady || !VipSignedIn, compact ? 1.25f : 1.5f))
			{
				if (!VipSignedIn)
				{
					VipSignIn();
				}
				else
				{
					// GiftUrl is cleared right after opening, so the same URL is not reopened.
					// Step 2 then keeps payReady false and the indicator on its last stage.
					StoreCatalog.OpenUrl(StoreCatalog.GiftUrl);
					StoreCatalog.GiftUrl = null;
					vipGiftStep = 2;
					Sfx.Play("ui", 0.6f, 0.08f);
				}
			}
		}

		// Line card: fill, hairline frame and corner brackets.
		private static void UxVtCardLine(Rect r, Color fill, Color line)
		{
			UxDraw.Fill(r, fill);
			UxDraw.Frame(r, line, UxDraw.Hair);
			UxDraw.Brackets(r, 1);
		}

		// Action state for the aura action row: store, refresh or equip toggle.
		private UxVtAuraAction UxVtAuraActionNow()
		{
			// Every flag starts false. Branches that only set Label therefore yield a disabled
			// button that does nothing.
			var action = default(UxVtAuraAction);

			// Checks run in order and the first match returns: signed out, load error, not synced,
			// unknown phase, not owned, cannot equip, and finally the equip toggle.
			if (!Online.SignedIn)
			{
				action.Label = VipAuraCurrentPhase08() == AuraCampaignPhase08.Active ? "CHOOSE VIP" : "VIEW VIP BENEFITS";
				action.Store = true;
				action.Enabled = true;
				return action;
			}
			if (!string.IsNullOrEmpty(VipAuraAccount05.Error))
			{
				action.Label = "RETRY";
				action.Enabled = !VipAuraAccount05.Busy;
				action.Refresh = true;
				return action;
			}
			var current = VipAuraAccount05.Current;
			// Stale or missing account data shows a disabled SYNCHRONIZING label until the account
			// reports Fresh.
			if (!VipAuraAccount05.Fresh || current == null)
			{
				action.Label = "SYNCHRONIZING";
				return action;
			}
			var phase = VipAuraCampaignPhase08(current, true);
			// A signed request that never resolved the clock cannot label the window.
			if (phase == AuraCampaignPhase08.Unknown)
			{
				action.Label = "SYNCHRONIZING";
				return action;
			}
			if (!current.owned)
			{
				// Already acquired but not owned afterwards: retryable.
				if (current.acquiredAtMs > 0)
				{
					action.Label = "RETRY";
					action.Enabled = !VipAuraAccount05.Busy;
					action.Refresh = true;
					return action;
				}
				// The campaign closed after a request started: say the offer ended, not that it has not started.
				if (phase == AuraCampaignPhase08.Closed)
				{
					action.Label = "CAMPAIGN ENDED";
					return action;
				}
				// The reason strings are compared exactly. Any value not listed here falls through
				// to the VIEW VIP PLANS store link.
				var reason = VipAuraAccount05.AcquisitionReason(current);
				// Supported non-acquisition answers say what actually happened.
				if (reason == "not_started")
				{
					action.Label = "NOT STARTED";
					return action;
				}
				if (reason == "closed")
				{
					action.Label = "CAMPAIGN ENDED";
					return action;
				}
				if (reason == "unverified" || reason == "eligible")
				{
					action.Label = reason == "eligible" ? "SYNC AURA" : "RETRY";
					action.Enabled = !VipAuraAccount05.Busy;
					action.Refresh = true;
					return action;
				}
				action.Label = "VIEW VIP PLANS";
				action.Store = true;
				action.Enabled = true;
				return action;
			}
			if (!current.canEquip)
			{
				// While the campaign runs the store is offered; afterwards only a refresh remains.
				if (phase == AuraCampaignPhase08.Closed)
				{
					action.Label = "RETRY";
					action.Enabled = !VipAuraAccount05.Busy;
					action.Refresh = true;
				}
				else
				{
					action.Label = "CHOOSE VIP";
					action.Enabled = action.Store = true;
				}
				return action;
			}
			action.Toggle = true;
			action.Equipped = current.equipped;
			// canEquip is already known true at this point, so Enabled effectively depends only on
			// Busy.
			action.Enabled = current.canEquip && !VipAuraAccount05.Busy;
			return action;
		}

		/// <summary>
		/// Aura tab: a live showcase on the left. On the right, a title row with a pager, then
		/// either the progress page or a fact page, then the action row.
		/// </summary>
		private void UxVtAura(Rect page, bool compact)
		{
			VipAuraViewOpened05();
			// The example index is clamped to 0..2 to match the three example cells and the
			// indexes used with VipAuraExampleKills.
			vipAuraExample = Mathf.Clamp(vipAuraExample, 0, 2);

			float gap = compact ? 6 : 8;
			Rect showcase = UxDraw.Snap(new Rect(page.x, page.y, Mathf.Round(page.width * (compact ? 0.30f : 0.36f)), page.height));
			Rect facts = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(showcase.xMax + gap, page.y, page.xMax, page.yMax));

			// Live showcase of the aura.
			UxDraw.Panel(showcase, UxVtBracket(compact));
			float inset = compact ? 6 : 10;
			VipAuraShowcase(new Rect(showcase.x + inset, showcase.y + inset, showcase.width - inset * 2, showcase.height - inset * 2));

			UxDraw.Panel(facts, UxVtBracket(compact));
			float pad = compact ? 10 : 12;
			float badgeSize = compact ? 30 : 36;
			float actionSize = compact ? 28 : 30;
			Rect actionRow = new Rect(facts.x + pad, facts.yMax - (compact ? 6 : 10) - actionSize, facts.width - pad * 2, actionSize);

			float titleBottom = facts.y + badgeSize + 2;
			// The same content rect is passed to the packer and to both page drawers, so the page
			// breaks match what is drawn.
			Rect progress = UnityEngine.Rect.MinMaxRect(facts.x + pad, titleBottom + (compact ? 4 : 6), facts.xMax - pad, actionRow.center.y - 22 - (compact ? 2 : 4));
			// One progress page plus the fact pages. The page index is clamped so it stays in
			// range if the pages shrink after a resize.
			uxVtAuraPages = 1 + UxVtPackAuraFacts(progress.width, progress.height);
			uxVtAuraPage = Mathf.Clamp(uxVtAuraPage, 0, uxVtAuraPages - 1);

			// Progress page before the facts: the paginator shares the title row
			// on the right.
			float arrow = compact ? VipGlyphSize07 : 28;
			float pagerW = UxVipTabsParts.PagerWidth(arrow);
			Rect head = new Rect(facts.x + pad, facts.y + 2, facts.width - pad * 2, badgeSize);
			float badgeGlyph = compact ? 1.5f : 2;
			float titleSize = compact ? 1 : 1.25f;

			// The badge is drawn by our renderer.
			Vector2 gem = UxDraw.PixelsSize("gem", titleSize);
			UxDraw.Pixels(head.x, head.center.y - gem.y / 2, "gem", titleSize);
			UxVipTabsParts.Display(UnityEngine.Rect.MinMaxRect(head.x + gem.x + 6, head.y, head.xMax - pagerW - 8, head.yMax), "VIP AURA", badgeGlyph, UxTokens.Ivory, TextAnchor.MiddleLeft, true, badgeGlyph);
			UxDraw.HLine(facts.x + pad, facts.xMax - pad, titleBottom, UxTokens.Steel);
			// The pager updates uxVtAuraPage by reference before the branch below reads it, so a
			// click changes the page in the same frame.
			UxVtPager(new Rect(head.xMax - pagerW, head.center.y - arrow / 2, pagerW, arrow), ref uxVtAuraPage, uxVtAuraPages);
			if (uxVtAuraPage == 0)
			{
				UxVtAuraProgress(progress, compact);
			}
			else
			{
				// Fact pages start at tab page 1, so the packer's page index is uxVtAuraPage - 1.
				UxVtAuraFacts(progress, uxVtAuraPage - 1);
			}

			UxVtAuraActionRow(actionRow, compact);
		}

		// Kill count when owned, otherwise the status line; then the fixed ladder and examples.
		private void UxVtAuraProgress(Rect c, bool compact)
		{
			var account = VipAuraAccount05.Current;
			// The kill counter is shown only for a signed-in, fresh, error-free account that owns
			// the aura. Every other case shows the status line.
			bool accountAura = Online.SignedIn && VipAuraAccount05.Fresh && string.IsNullOrEmpty(VipAuraAccount05.Error) && account != null && account.owned;
			// N0 formats with the grouping of the chosen culture: 20000 becomes "20,000" in en-US
			// and "20.000" in pt-BR.
			var culture = System.Globalization.CultureInfo.GetCultureInfo(Loc.Pt ? "pt-BR" : "en-US");
			float row = compact ? 22 : 30;
			float y = c.y;
			if (accountAura)
			{
				int kSize = compact ? 18 : VipGlyphSize07;
				int tSize = compact ? 13 : 15;
				string label = Loc.T("Kills");
				string count = account.accountKills.ToString("N0", culture);
				string total = " / " + 20000.ToString("N0", culture);
				float labelW = UxFont.Width(label, 13);
				float countW = UxFont.Width(count, kSize, true);
				float totalW = UxFont.Width(total, tSize, true);
				// Inline: the number is anchored by its baseline to the targets label, total deliberately smaller.
				float x = c.x;
				UxFont.Text(new Rect(x, y, labelW + 2, row), Loc.Raw(label), 13, UxTokens.Muted);
				float nx = x + labelW + 8;
				UxFont.Text(new Rect(nx, y, countW + 2, row), Loc.Raw(count), kSize, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
				// The smaller total is shifted down by 0.36 of the size difference. In compact
				// mode that is (18 - 13) * 0.36 = 1.8, rounded to 2 px.
				float baseline = Mathf.Round((kSize - tSize) * 0.36f);
				UxFont.Text(new Rect(nx + countW, y + baseline, totalW + 2, row), Loc.Raw(total), tSize, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
				// The label priority is equipped, then equippable, then frozen, then VIP required.
				// Only the frozen state adds the PERMANENT suffix.
				string proud = Loc.T(account.equipped ? "EQUIPPED" : account.canEquip ? "UNEQUIPPED" : account.frozen ? "Your aura is currently unavailable." : "VIP REQUIRED") + (account.frozen ? "  -  " + Loc.T("PERMANENT") : "");
				Color proudTone = account.equipped ? UxTokens.Success : account.canEquip ? UxTokens.Muted : UxTokens.Gold;
				float proudX = nx + countW + totalW + 16;
				// The status is skipped unless more than 40 px remain to the right of the counter.
				if (c.xMax - proudX > 40)
				{
					UxFont.Text(UnityEngine.Rect.MinMaxRect(proudX, y, c.xMax, y + row), Loc.Raw(proud), 13, proudTone, TextAnchor.MiddleRight, true);
				}
				y += row + (compact ? 3 : 6);
			}
			else
			{
				int lines0 = compact ? 1 : 2;
				float gateH = UxVipTabsParts.Pitch(13) * lines0;
				int st = UxVipTabsParts.LineCount(VipAuraStatusLine05(true), c.width, 13, false, lines0);
				// The status text is centred vertically in a band of max(row, gateH), using the
				// measured line count.
				UxVipTabsParts.Para(new Rect(c.x, y + Mathf.Round((Mathf.Max(row, gateH) - st * UxVipTabsParts.Pitch(13)) / 2), c.width, 0), VipAuraStatusLine05(true), 13, UxTokens.Violet300, TextAnchor.MiddleLeft, false, lines0);
				y += Mathf.Max(row, gateH) + (compact ? 3 : 6);
			}

			// Ladder: a thick nodal bar above three kill examples.
			float barH = compact ? 10 : 12;
			// The bar fills in proportion to kills out of 20000, clamped to 0..1. For example,
			// 5000 kills fills a quarter. It is empty without an owned aura.
			float progressFraction = accountAura && account != null ? Mathf.Clamp01(account.accountKills / 20000f) : 0f;
			UxVipTabsParts.Track(new Rect(c.x + 6, y, c.width - UxSdSep, barH), progressFraction, UxVtAuraNodes, compact ? 1.25f : 1.5f);
			y += barH + (compact ? 5 : 8);
			// The desktop adds the gesture row when the space below the ladder is generous.
			bool hasGestures = !compact && c.yMax - y >= 92;
			// With the gesture row, the example cells stop 22 px above the bottom to leave room
			// for its text.
			float gestY = hasGestures ? c.yMax - 22f : c.yMax;
			float gap = compact ? 6 : 8;
			// Three equal cells share the width left after two gaps.
			float cellW = (c.width - gap * 2) / 3;
			for (int e = 0; e < 3; e++)
			{
				Rect cell = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(c.x + e * (cellW + gap), y, c.x + e * (cellW + gap) + cellW, gestY));
				UxVtAuraExample(cell, e);
			}
			if (hasGestures)
			{
				UxFont.Text(new Rect(c.x, gestY + 6, c.width, 16), "Combos intensify the ethereal glow.", 13, UxTokens.Muted, TextAnchor.MiddleCenter, false);
			}
		}

		// Selectable example: glow stage and kill count.
		private void UxVtAuraExample(Rect r, int example)
		{
			bool selected = vipAuraExample == example;
			UxVtCardLine(r, selected ? UxTokens.Selected : UxTokens.Navy800, selected ? UxTokens.Gold : UxTokens.Steel);
			var culture = System.Globalization.CultureInfo.GetCultureInfo(Loc.Pt ? "pt-BR" : "en-US");
			string count = VipAuraExampleKills[example].ToString("N0", culture);
			// The translated "{0} kills" pattern has its placeholder removed, leaving only the
			// noun for the compact layout.
			string noun = Loc.T("{0} kills").Replace("{0}", "").Trim();
			// Cells at least 72 px tall stack the stage above the label. Shorter cells put a
			// square stage beside the count.
			if (r.height >= 72)
			{
				// Vertical option: stage above the kill label.
				Rect stage = new Rect(r.x + 6, r.y + 5, r.width - UxSdSep, r.height - 5 - 22);
				if (VipAuraStageVisible(stage))
				{
					VipAuraStage(stage, VipAuraExampleGold(example));
				}
				UxFont.Text(new Rect(r.x + 4, r.yMax - 21, r.width - 8, UxPauseSessionTitle), VipAuraKillLabel(example), 13, selected ? UxTokens.Gold : UxTokens.Ivory, TextAnchor.MiddleCenter, true);
			}
			else
			{
				// Compact fallback: square stage beside a stacked count and noun.
				float side = r.height - 6;
				Rect stage = new Rect(r.x + 3, r.y + 3, side, side);
				if (VipAuraStageVisible(stage))
				{
					VipAuraStage(stage, VipAuraExampleGold(example));
				}
				Rect right = UnityEngine.Rect.MinMaxRect(stage.xMax + 2, r.y, r.xMax - 4, r.yMax);
				UxFont.Text(new Rect(right.x, right.center.y - 17, right.width, 17), Loc.Raw(count), 14, selected ? UxTokens.Gold : UxTokens.Ivory, TextAnchor.MiddleCenter, true);
				UxFont.Text(new Rect(right.x, right.center.y, right.width, 16), Loc.Raw(noun), 13, UxTokens.Muted, TextAnchor.MiddleCenter, false);
			}
			// The click is handled after drawing, so the new selection's highlight shows from the
			// next frame.
			if (VipClick(r))
			{
				vipAuraExample = example;
			}
		}

		// Fact content (icon, text, accent tone) per slot; height measured with
		// the exact same wrap mode as the column, so pagination cannot drift.
		private void UxVtAuraFact(int i, out string icon, out string text, out Color tone)
		{
			var phase = VipAuraCurrentPhase08();
			tone = UxTokens.Ivory;
			switch (i)
			{
			case 0:
				icon = "flame"; text = phase == AuraCampaignPhase08.Closed ? "Appearance locked on January 3." : "Evolve until January 3."; break;
			case 1:
				icon = "crown"; text = "20,000 kills: full gold"; break;
			case 2:
				icon = "burst"; text = "Combos intensify the ethereal glow."; break;
			case 3:
				icon = "rune"; text = "Equippable. Cannot be dropped."; break;
			case 4:
				icon = "node-gold"; text = VipAuraDeadline08(phase); tone = UxTokens.Gold; break;
			case 5:
				icon = "bullet"; text = VipAuraPermanenceFor10(VipAuraAccount05.Current, VipAuraAccount05.Fresh && string.IsNullOrEmpty(VipAuraAccount05.Error), phase); tone = UxTokens.Muted; break;
			default:
				icon = "gem"; text = UxDeskReaperDaysLong; break;
			}
		}

		private float UxVtAuraFactHeight(int i, float width)
		{
			UxVtAuraFact(i, out string _, out string text, out Color _);
			// The wrap width and the 3-line cap match UxVtAuraFacts: the icon indent of
			// MobileTrackDivider is removed from the width, and the +5 equals the spacing added
			// after each drawn fact.
			return UxVipTabsParts.LineCount(text, width - MobileTrackDivider, 13, false, 3) * UxVipTabsParts.Pitch(13) + 5;
		}

		// Fact pagination, cached for up to 30 frames while the page geometry and language hold.
		private int UxVtPackAuraFacts(float width, float height)
		{
			int w = Mathf.RoundToInt(width);
			int h = Mathf.RoundToInt(height);
			// The cache key is the rounded size, the language and an age under 30 frames. A hit
			// copies the saved page starts back into uxVtAuraFirst, so the table matches the
			// cached page count.
			if (w == uxVtAuraPackW && h == uxVtAuraPackH && uxVtAuraPackPt == Loc.Pt && UnityEngine.Time.frameCount - uxVtAuraPackFrame < 30)
			{
				System.Array.Copy(uxVtAuraPackFirst, uxVtAuraFirst, Mathf.Min(uxVtAuraPackFirst.Length, uxVtAuraFirst.Length));
				return uxVtAuraPackResult;
			}
			uxVtAuraPackW = w;
			uxVtAuraPackH = h;
			uxVtAuraPackPt = Loc.Pt;
			uxVtAuraPackFrame = UnityEngine.Time.frameCount;
			uxVtAuraPackResult = UxVtPackAuraFactsBalanced(width, height);
			System.Array.Copy(uxVtAuraFirst, uxVtAuraPackFirst, Mathf.Min(uxVtAuraPackFirst.Length, uxVtAuraFirst.Length));
			return uxVtAuraPackResult;
		}

		// Keeps the first-fit page count but lowers the per-page limit so the pages even out.
		private int UxVtPackAuraFactsBalanced(float width, float height)
		{
			// A first-fit pass with the full height fixes the number of pages. Later passes try to
			// spread the facts evenly without adding a page.
			int pages = UxVtPackAuraFactsUnder(width, height, height);
			if (pages <= 1)
			{
				return pages;
			}
			float total = 0;
			for (int i = 0; i < 7; i++)
			{
				total += UxVtAuraFactHeight(i, width);
			}
			// The limit starts at the average height per page and grows by 4 px until the packing
			// fits in that many pages. Example: 300 px of facts over 2 pages starts at 150, then
			// tries 154, 158 and so on.
			for (float limit = total / pages; limit < height; limit += 4)
			{
				int balanced = UxVtPackAuraFactsUnder(width, limit, height);
				if (balanced <= pages)
				{
					return balanced;
				}
			}
			// Packing again with the full height also rewrites uxVtAuraFirst, because each pass
			// overwrites that table and it must match the count returned.
			return UxVtPackAuraFactsUnder(width, height, height);
		}

		/// <summary>
		/// First-fit packing that writes the index of each page's first fact into uxVtAuraFirst. A
		/// break happens only when the page already holds a fact, so a fact taller than the limit
		/// sits alone on its page.
		/// </summary>
		private int UxVtPackAuraFactsUnder(float width, float limit, float height)
		{
			int pages = 1;
			float y = 0;
			uxVtAuraFirst[0] = 0;
			for (int i = 0; i < 7; i++)
			{
				float h = UxVtAuraFactHeight(i, width);
				// The -5 drops the spacing after what would be the last fact on the page. Once the
				// table is full, no more breaks are made and the remaining facts pile onto the
				// last page.
				if (y > 0 && ((y + h - 5) > limit || (y + h - 5) > height) && pages < uxVtAuraFirst.Length)
				{
					uxVtAuraFirst[pages++] = i;
					y = 0;
				}
				y += h;
			}
			return pages;
		}

		private void UxVtAuraFacts(Rect c, int factPage)
		{
			// The page index is clamped to the last fact page, pages - 2. The last page runs to
			// fact 7, the end of the slot list.
			int first = uxVtAuraFirst[Mathf.Clamp(factPage, 0, uxVtAuraPages - 2)];
			int last = factPage + 1 < uxVtAuraPages - 1 ? uxVtAuraFirst[factPage + 1] : 7;
			float y = c.y;
			for (int i = first; i < last; i++)
			{
				UxVtAuraFact(i, out string icon, out string text, out Color tone);
				// The bullet and gold-node markers draw at 9 px and the other icons at 16, each
				// centred on the first text line.
				UxVipTabsParts.Icon(new Vector2(c.x + 9, y + UxVipTabsParts.Pitch(13) / 2), icon, icon == "bullet" || icon == "node-gold" ? 9 : 16);
				// Para returns the height it used. Adding 5 matches the per-fact spacing that
				// UxVtAuraFactHeight counted. Only fact 4, the gold one, is drawn bold.
				y += UxVipTabsParts.Para(new Rect(c.x + MobileTrackDivider, y, c.width - MobileTrackDivider, 0), text, 13, tone, TextAnchor.MiddleLeft, i == 4, 3) + 5;
			}
		}

		// Equip toggle when owned, otherwise an action button; on the progress page the deadline fills the room to the left.
		private void UxVtAuraActionRow(Rect row, bool compact)
		{
			var action = UxVtAuraActionNow();
			float actionSize = compact ? 1.25f : 1.5f;
			Rect button;
			if (action.Toggle)
			{
				float w = UxVipTabsParts.SwitchWidth(row.height, "On", "Off");
				button = UxDraw.Snap(new Rect(row.xMax - w, row.y, w, row.height));
				string back = Loc.T("Equip aura");
				// The label width is capped to the room left of the switch, so a long translation
				// is clipped instead of covering the row start.
				float labelW = Mathf.Min(UxFont.Width(back, compact ? 13 : 15, true) + 4, button.x - 10 - row.x);
				UxFont.Text(new Rect(button.x - 10 - labelW, row.y, labelW, row.height), Loc.Raw(back), compact ? 13 : 15, UxTokens.Ivory, TextAnchor.MiddleRight, true);
				Rect hover = UxMetrics.Hit(button);
				UxVipTabsParts.Switch(button, action.Equipped, UxVipState(hover, action.Enabled), "On", "Off");
				if (action.Enabled && VipClick(hover))
				{
					VipAuraAccount05.Equip(!action.Equipped);
				}
				// button.x is moved past the label, so the deadline check below treats the label
				// and the switch together as taken space.
				button.x -= labelW + 10;
			}
			else
			{
				// Wide enough for both the display label and its translation.
				float actionWidth = Mathf.Clamp(Mathf.Ceil(Mathf.Max(UxFont.DisplayWidth(action.Label, actionSize), UxFont.Width(Loc.T(action.Label) ?? "", 13, true))) + 32, 140, row.width);
				button = UxDraw.Snap(new Rect(row.xMax - actionWidth, row.y, actionWidth, row.height));
				if (UxVtButton(button, action.Label, action.Store ? UxDraw.Kind.Primary : UxDraw.Kind.Secondary, action.Enabled, actionSize))
				{
					// Refresh is checked before Store. An action with neither flag, such as
					// SYNCHRONIZING, does nothing when pressed.
					if (action.Refresh)
					{
						VipAuraAccount05.Refresh();
					}
					else if (action.Store)
					{
						VipTab(0);
					}
				}
			}
			if (uxVtAuraPage == 0)
			{
				string deadline = Loc.T(VipAuraDeadline08(VipAuraCurrentPhase08())) ?? "";
				float available = button.x - UxSdSep - row.x;
				// Drop the deadline rather than clipping it when the toggle or Store action leaves too little room.
				if (available > 60 && UxFont.Width(deadline, 13, true) <= available)
				{
					UxFont.Text(new Rect(row.x, row.y, available, row.height), Loc.Raw(deadline), 13, UxTokens.Gold, TextAnchor.MiddleLeft, true);
				}
			}
		}

		/// <summary>
		/// Store page: a hero panel on the left and a 2×2 grid of four cards. i % 2 picks the
		/// column and i / 2 the row.
		/// </summary>
		private void UxVipStore(Rect page, bool compact)
		{
			float gap = compact ? 6 : 8;
			Rect hero = UxDraw.Snap(new Rect(page.x, page.y, Mathf.Round(page.width * (compact ? 0.3f : 0.38f)), page.height));
			Rect grid = UnityEngine.Rect.MinMaxRect(hero.xMax + gap + (compact ? 0 : 2), page.y, page.xMax, page.yMax);
			float cw = (grid.width - gap) / 2;
			float ch = (grid.height - gap) / 2;
			UxVipHeroPanel(hero, compact);
			for (int i = 0; i < 4; i++)
			{
				// Whole cells (floor/ceil) keep the row pitch exact without overlap.
				Rect r = UxDraw.Snap(new Rect(grid.x + i % 2 * (cw + gap), grid.y + i / 2 * (ch + gap), cw, ch));
				UxVipCard(r, i, compact);
			}
		}
	}
}
