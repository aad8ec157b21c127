/*
 * Draws the mobile battle-pass pages with immediate-mode GUI: the status and action of a reward
 * cell, reward art, the missions tab, and the outfit showcase that both the reader page and the
 * shop use. Each draw method is called once per GUI event. Layout is rebuilt on every call, input
 * is handled on mouse events, and painting happens on Repaint. The methods share Hud fields.
 * Mission scope, per-scope scroll offsets and the drag flags carry the missions list across
 * frames. passSetIndex, passSets, passShopPage and the lazily created passSetPreviewStage tie the
 * set showcase to the shop flow.
 */
using System;
using UnityEngine;

namespace Jalsafen {
  public partial class Hud : MonoBehaviour {
    // Mobile Renascence pass pages.
    private PassMobileDetailAction PassMobileRewardOperation(BattlePassClient.State state, bool premium,
        BattlePassClient.Reward reward, out string status, out string action) {
      // Fills the status and action texts for the reward at passLevel and returns which action the
      // cell offers. action starts empty, so any branch that sets no text shows no button. The
      // checks run in priority order: unlocked or claimed states first, then payments and pending
      // deliveries, and finally the locked cases that fall through to the missions tail.
      action = "";
      if (premium) {
        // A premium reward is unlocked only when premium is owned and passLevel is at or below
        // premiumLevel. For example, premiumLevel 7 unlocks levels 1 to 7. Only pieces and
        // cosmetics lead to the wardrobe.
        if (battlePass.Premium && passLevel <= state.premiumLevel) {
          status = PassText("Liberado", "Unlocked");
          if (reward.kind != "piece" && reward.kind != "cosmetic")
            return PassMobileDetailAction.None;
          action = PassText("Ver no inventário", "View in inventory");
          return PassMobileDetailAction.Wardrobe;
        }
        // A checkout in flight takes priority over the "requires premium" state, so the player is
        // sent to the pending payment rather than offered another purchase.
        if (PassShopAvailable && battlePass.PendingCheckout != null) {
          status = PassText("Pagamento pendente", "Payment pending");
          action = PassText("Ver pagamento", "View payment");
          return PassMobileDetailAction.Checkout;
        }
        // Without premium, the returned value decides whether the collection opens. It is
        // Collection only while the shop is available and the season is active, even though the
        // action text is always filled in here.
        if (!battlePass.Premium) {
          status = PassText("Requer Premium", "Requires Premium");
          action = PassText("Escolher set", "Choose set");
          return PassShopAvailable && battlePass.SeasonActive
            ? PassMobileDetailAction.Collection : PassMobileDetailAction.None;
        }
        // Premium is owned but premiumLevel is still below passLevel. The method falls through to
        // the missions tail at the end.
        status = PassText("Nível Premium bloqueado", "Premium level locked");
      } else {
        // On the free track a claimed reward is checked first. XP rewards can then offer the
        // boost, and cosmetics can open the wardrobe.
        if (battlePass.HasClaimed(passLevel)) {
          status = PassText("Resgatado", "Collected");
          if (reward.kind == "xp" && battlePass.CanActivateBoost) {
            action = PassText("Ativar impulso", "Activate boost");
            return PassMobileDetailAction.UseBoost;
          }
          if (reward.kind == "cosmetic") {
            action = PassText("Ver no inventário", "View in inventory");
            return PassMobileDetailAction.Wardrobe;
          }
          return PassMobileDetailAction.None;
        }
        var pending = battlePass.PendingFor(passLevel);
        // A delivery pending for another character blocks the cell. No action is offered, not even
        // missions, because this return skips the tail.
        if (pending != null && pending.charId != state.charId) {
          status = PassText("Resgate vinculado a outro herói",
                            "Claim tied to another hero");
          return PassMobileDetailAction.None;
        }
        // A level can be claimed once earned while the claim window is open. A pending delivery
        // can still be resumed after the window closes. Example: earnedLevel 10, passLevel 8,
        // ClaimsOpen false and a pending entry give "Delivery pending" with "Resume delivery".
        if (passLevel <= state.earnedLevel && (battlePass.ClaimsOpen || pending != null)) {
          status = pending == null
            ? PassText("Disponível", "Available")
            : PassText("Entrega pendente", "Delivery pending");
          action = pending != null
            ? PassText("Retomar entrega", "Resume delivery")
            : reward.kind == "chest"
              ? PassText("Abrir baú", "Open chest")
              : PassText("Resgatar", "Collect");
          return PassMobileDetailAction.Claim;
        }
        // Two locked states are told apart here: a level that was earned but whose claim window
        // has closed, and a level not yet reached.
        status = passLevel <= state.earnedLevel
          ? PassText("Prazo de resgate encerrado", "Claim period ended")
          : PassText("Nível grátis bloqueado", "Free level locked");
      }
      // Every locked case reaches this point. While the season runs it points to missions as the
      // way to gain levels; otherwise no action is shown.
      if (!battlePass.SeasonActive) return PassMobileDetailAction.None;
      action = PassText("Ver missões", "View missions");
      return PassMobileDetailAction.Missions;
    }

    /// <summary>
    /// Chooses the set index used to preview rewards. The order is: the player's own class set, if
    /// premium is not owned or that set is owned; then the selected passSetIndex clamped to 0 to 4;
    /// then the first owned set; and finally the selected index again. A null player or a class not
    /// in PassSetClasses gives -1 and skips the first step.
    /// </summary>
    int PassRewardSet(Player player) {
      int sameClass = player ? Array.IndexOf(PassSetClasses, player.cls) : -1;
      if (sameClass >= 0 && (!battlePass.Premium || battlePass.HasSet(PassSetKeys[sameClass])))
        return sameClass;
      int selected = Mathf.Clamp(passSetIndex, 0, 4);
      if (!battlePass.Premium || battlePass.HasSet(PassSetKeys[selected])) return selected;
      // Example: with premium, class set 2 not owned, passSetIndex 3 not owned and set 1 owned,
      // FindIndex returns 1.
      int owned = Array.FindIndex(PassSetKeys, battlePass.HasSet);
      return owned >= 0 ? owned : selected;
    }

    void DrawPassMobileRewardArt(Rect area, BattlePassClient.Reward reward, int previewSet,
        Color accent, bool portrait) {
      // Only chests with a rarity from 1 to Legendary are tinted, blending 55% toward the rarity
      // colour. Other values are never cast to Rarity.
      if (reward.kind == "chest" && reward.rarity >= 1 && reward.rarity <= (int)Rarity.Legendary)
        accent = Color.Lerp(accent, Loot.RarityColor((Rarity)reward.rarity), 0.55f);
      MobilePassPanel(area, Color.Lerp(MobileInk, accent, NpcPromptOutTime), Color.Lerp(MobileInk, accent, NpcPromptDotStep), 7);
      Rect art = PassInset(area, 3);
      // A piece in portrait layout shows the whole set art, with a small slot glyph in the
      // bottom-left corner. The glyph side is capped by UxHdAccount and by 55% of the art height.
      if (portrait && reward.kind == "piece") {
        DrawPassSetArt(art, previewSet);
        float side = Mathf.Min(UxHdAccount, art.height * 0.55f);
        Rect glyph = new Rect(art.x + 3, art.yMax - side - 3, side, side);
        Rect(glyph, MobileInk);
        DrawPassRewardIcon(PassInset(glyph, 2), reward.slot, 2);
        return;
      }
      // Any other reward gets a centred square icon no larger than 105. For example, a 200×150 art
      // rect gives a 105 square centred in it.
      float size = Mathf.Min(Mathf.Min(art.width, art.height), 105f);
      Rect icon = new Rect(art.center.x - size * .5f, art.center.y - size * .5f, size, size);
      // A cosmetic needs a slot to use the skin icon. Other rewards use the slot as the icon key,
      // or the kind when the slot is null.
      if (reward.kind == "cosmetic" && !string.IsNullOrEmpty(reward.slot))
        DrawPassSkinIcon(icon, reward.slot, reward.id);
      else
        DrawPassRewardIcon(icon, reward.slot ?? reward.kind, reward.rarity);
    }

    /// <summary>
    /// Stacks, from top to bottom: the period tabs, the summary row with an optional boost panel,
    /// and the scrolling mission viewport. The method stops early when there is no state or when a
    /// row of MobileTouch height no longer fits.
    /// </summary>
    void DrawMobilePassMissions(Rect area, bool compact) {
      var state = battlePass.Current;
      if (state == null || area.height < MobileTouch || area.width < 140) return;
      DrawMobilePassMissionPeriods(new Rect(area.x, area.y, area.width, MobileTouch));
      float below = area.y + MobileTouch + 5;
      if (area.yMax - below < MobileTouch) return;
      // The weekly chapter strip is drawn only when chapters exist. Otherwise the weekly scope
      // uses the plain summary panel.
      bool weekly = passMissionScope == PassMissionScope.Weekly && state.chapters?.Length > 0;
      bool showBoost = battlePass.BoostActive || battlePass.CanActivateBoost;
      // The boost panel is 27% of the width, clamped to 98 to 166. It moves to its own row below
      // the summary when the area is narrower than 405 (weekly, which has the chapter strip) or
      // 275. Example: width 360 in daily scope keeps it inline, 97.2 is clamped to 98, and the
      // summary gets 360 − 98 − 6 = 256.
      float boostWidth = showBoost ? Mathf.Clamp(area.width * .27f, 98f, 166f) : 0f;
      bool boostBelow = showBoost && area.width < (weekly ? 405f : 275f);
      float summaryWidth = boostBelow || !showBoost ? area.width : area.width - boostWidth - 6;
      var summary = new Rect(area.x, below, summaryWidth, MobileTouch);
      // A daily limit of zero or less from the state falls back to 2.
      int limit = state.dailyLimit > 0 ? state.dailyLimit : 2;
      BattlePassClient.Chapter chapter = null;
      if (weekly) chapter = DrawPassChapter(summary, MobileTouch);
      else DrawMobilePassMissionSummary(summary, state, limit);
      if (showBoost && !boostBelow)
        DrawMobilePassMissionBoost(new Rect(area.xMax - boostWidth, below, boostWidth, MobileTouch), state);
      // Each stacked row advances the cursor by a fixed 53.
      below += 53f;
      // The boost row is added only when a full MobileTouch height still fits below the summary.
      if (boostBelow && area.yMax - below >= MobileTouch) {
        DrawMobilePassMissionBoost(new Rect(area.x, below, area.width, MobileTouch), state);
        below += 53f;
      }
      var viewport = new Rect(area.x, below, area.width, area.yMax - below);
      if (viewport.height <= 0f) return;
      // The daily limit only greys out cards in the daily scope.
      bool dailyLimitReached = passMissionScope == PassMissionScope.Daily && state.dailyCompleted >= limit;
      DrawMobilePassMissionContent(viewport, compact || area.height < 240f, state, chapter, dailyLimitReached);
    }

    /// <summary>
    /// Draws one button per scroll slot. Index i serves as both the PassMissionScope value and the
    /// scroll slot. Subtracting 10 accounts for the two 5 px gaps. Example: width 310 gives three
    /// 100-wide buttons at x 0, 105 and 210. Switching scope clears any mission drag, so a drag
    /// does not carry into another list.
    /// </summary>
    void DrawMobilePassMissionPeriods(Rect area) {
      float gap = 5f;
      float width = (area.width - 10f) / 3f;
      for (int i = 0; i < passMissionScroll.Length; i++) {
        var scope = (PassMissionScope)i;
        string text = scope == PassMissionScope.Weekly ? PassText("Semana", "Weekly")
          : scope == PassMissionScope.Daily ? PassText("Hoje", "Today")
          : PassText("Temporada", "Season");
        var button = new Rect(area.x + i * (width + gap), area.y, width, area.height);
        if (MobilePassButton(button, text, scope == passMissionScope, true, false)) {
          passMissionScope = scope;
          passMissionDragging = false;
        }
      }
    }

    /// <summary>
    /// Picks the title and note for the current scope. Daily shows scored missions out of the
    /// limit, plus the reset note while the season runs. Season shows the deadline when endsAt is
    /// set. Anything else gets the weekly title. With no note the title fills the panel; otherwise
    /// there are two stacked lines.
    /// </summary>
    void DrawMobilePassMissionSummary(Rect area, BattlePassClient.State state, int dailyLimit) {
      string title, note;
      if (passMissionScope == PassMissionScope.Daily) {
        title = string.Format(
          PassText("{0}/{1} missões pontuadas", "{0}/{1} missions scored"),
          state.dailyCompleted, dailyLimit);
        note = battlePass.SeasonActive
          ? PassText("Reinicia às 00:00 UTC", "Resets at 00:00 UTC") : "";
      } else if (passMissionScope == PassMissionScope.Season && state.endsAt > 0) {
        title = battlePass.SeasonActive
          ? PassText("Prazo das missões", "Mission deadline")
          : PassText("Missões encerradas", "Missions closed");
        note = PassDate(state.endsAt);
      } else {
        title = PassText("Missões semanais", "Weekly missions");
        note = "";
      }
      MobilePassPanel(area, MobileMissionQuiet, MobileMissionEdge);
      if (string.IsNullOrEmpty(note)) {
        PassLabel(PassInset(area, 9), title, 16, MobileLight, true,
                  TextAnchor.MiddleLeft);
        return;
      }
      PassLabel(new Rect(area.x + 10, area.y + 2, area.width - 20, 22), title, 16,
                MobileLight, true, TextAnchor.MiddleLeft);
      PassLabel(new Rect(area.x + 10, area.y + 24, area.width - 20, 16), note, 12,
                MobileMuted, false, TextAnchor.MiddleLeft);
    }

    /// <summary>
    /// When the boost is active it shows a countdown. Milliseconds left are clamped at 0 and
    /// rounded up to whole seconds. Example: 3,725,400 ms becomes 3726 s, shown as "1:02:06". Under
    /// an hour the format is "m:ss". When inactive it shows the charge count with a singular or
    /// plural word.
    /// </summary>
    void DrawMobilePassMissionBoost(Rect area, BattlePassClient.State state) {
      bool active = battlePass.BoostActive;
      MobilePassPanel(area, MobileMissionForge, MobileAmber);
      string text = active ? PassText("+10% XP ativo", "+10% XP active")
        : PassText("Ativar +10% XP", "Activate +10% XP");
      string sub;
      if (active) {
        var left = TimeSpan.FromSeconds(Math.Ceiling(Math.Max(0, state.boostUntil - battlePass.Now) / 1000.0));
        sub = left.TotalHours >= 1
          ? $"{(int)left.TotalHours}:{left.Minutes:00}:{left.Seconds:00}"
          : $"{left.Minutes}:{left.Seconds:00}";
      } else sub = GroupedCount(state.xpCharges)
          + (state.xpCharges == 1 ? PassText(" carga", " charge") : PassText(" cargas", " charges"));
      PassLabel(new Rect(area.x + 5, area.y + 3, area.width - 10, 21), text, 15,
                MobileAmber, true, TextAnchor.MiddleCenter);
      PassLabel(new Rect(area.x + 5, area.y + 25, area.width - 10, UxDeskReadPx), sub, 12,
                MobileLight, false, TextAnchor.MiddleCenter);
      // A click activates the boost only while no request is busy and no choice is pending.
      if (!active && !battlePass.Busy && battlePass.PendingChoice == null && PassClick(area))
        battlePass.ActivateBoost();
    }

    /// <summary>
    /// Rebuilds passMissionRows on every call, sizes the content, applies scrolling, draws cards
    /// inside a clipped group, and then paints a scrollbar.
    /// </summary>
    void DrawMobilePassMissionContent(Rect viewport, bool compact,
        BattlePassClient.State state, BattlePassClient.Chapter chapter,
        bool dailyLimitReached) {
      passMissionRows.Clear();
      string notice = "";
      // When the selected chapter is not the current one, a notice replaces the list and the rows
      // stay empty.
      if (chapter != null && chapter.number != state.chapter) {
        notice = !chapter.unlocked
          ? PassText("As missões ficam disponíveis na abertura do capítulo.",
                     "Missions become available when the chapter opens.")
          : battlePass.SeasonActive
            ? PassText("Ative o capítulo para ver suas missões.", "Activate the chapter to view its missions.")
            : PassText("A temporada de missões encerrou.", "The mission season has ended.");
      } else {
        // Missions are filtered by scope. A mission with an empty scope counts as daily. A target
        // of zero or less is skipped, which also keeps the card's progress division away from
        // zero.
        string scope = passMissionScope == PassMissionScope.Weekly ? "weekly"
          : passMissionScope == PassMissionScope.Season ? "season" : "daily";
        foreach (var mission in state.missions ?? Array.Empty<BattlePassClient.Mission>())
          if (mission != null && mission.target > 0
              && (mission.scope == scope
                  || (scope == "daily" && string.IsNullOrEmpty(mission.scope))))
            passMissionRows.Add(mission);
        if (passMissionRows.Count == 0)
          notice = PassText("Nenhuma missão neste período.", "No missions in this period.");
      }
      // Column count depends on width: 3 from 890, 2 from 530, otherwise 1.
      int columns = viewport.width >= 890f ? 3 : viewport.width >= 530f ? 2 : 1;
      float rowHeight = compact ? 80f : 88f, gap = 6f;
      // Uses ceiling division. For example, 5 missions in 2 columns give 3 rows.
      int rows = (passMissionRows.Count + columns - 1) / columns;
      // The pending-points banner is 41 tall on viewports narrower than 410, where its text wraps
      // to two lines, and 27 otherwise.
      float pendingHeight = state.pendingPoints > 0
        ? (viewport.width < 410f ? 41f : 27f) : 0f;
      float noticeHeight = pendingHeight > 0f ? pendingHeight + gap : 0f;
      // Example: 3 rows, not compact, give 3 × 88 + 2 × 6 = 276. An empty list reserves 44 for the
      // notice.
      float content = rows == 0 ? 44f : rows * rowHeight + (rows - 1) * gap;
      // Each scope keeps its own offset in passMissionScroll. Only y is used, and x is stored as
      // 0.
      int age = (int)passMissionScope;
      float maxScroll = Mathf.Max(0f, noticeHeight + content - viewport.height);
      float scroll = MobilePassMissionScroll(viewport, maxScroll, passMissionScroll[age].y);
      passMissionScroll[age] = new Vector2(0f, scroll);
      // 9 is reserved on the right for the scrollbar only when the content scrolls.
      float width = viewport.width - (maxScroll > 0f ? 9f : 0f);
      // Inside the group, coordinates are relative to the viewport and clipped to it. The finally
      // block keeps BeginGroup and EndGroup paired even if drawing throws.
      GUI.BeginGroup(viewport);
      try {
        float y = -scroll;
        if (pendingHeight > 0f) {
          var pending = new Rect(0, y, width, pendingHeight);
          MobilePassPanel(pending, MobileMissionForge, MobileMissionEdge, 6);
          string line = string.Format(PassText("{0} pts pendentes", "{0} pts pending"),
                                      GroupedCount(state.pendingPoints));
          // A future chapter release is appended on a new line when the banner is two lines tall,
          // or after a separator on one line.
          if (state.nextChapterAt > battlePass.Now)
            line += (pendingHeight > 27f ? "\n" : " · ")
              + PassText("Próxima liberação ", "Next release ") + PassDate(state.nextChapterAt);
          PassLabel(PassInset(pending, 6), line, 13, MobileAmber, false,
                    TextAnchor.MiddleLeft, pendingHeight > 27f);
          y += pendingHeight + gap;
        }
        if (rows == 0) {
          PassLabel(new Rect(8, y, width - 16, 44), notice, 14, MobileMuted,
                    false, TextAnchor.MiddleLeft, true);
        } else {
          float cardWidth = (width - gap * (columns - 1)) / columns;
          for (int i = 0; i < passMissionRows.Count; i++) {
            // Card i sits in column i % columns and row i / columns. For example, i = 4 with 2
            // columns lands in column 0, row 2.
            var card = new Rect((i % columns) * (cardWidth + gap),
                                y + (i / columns) * (rowHeight + gap), cardWidth, rowHeight);
            // Cards entirely above or below the viewport are skipped, in group coordinates.
            if (card.yMax <= 0 || card.y >= viewport.height) continue;
            DrawMobilePassMissionCard(card, passMissionRows[i], dailyLimitReached, compact);
          }
        }
      } finally { GUI.EndGroup(); }
      // The scrollbar is painted only on Repaint. The handle length is viewport² / total height,
      // clamped to between 8 and the viewport height. Example: viewport 200 and total 400 give a
      // 100 handle, placed by scroll / maxScroll along the spare track.
      if (maxScroll > 0f && Event.current.type == EventType.Repaint) {
        float handle = Mathf.Min(viewport.height, Mathf.Max(8f, viewport.height * viewport.height / (noticeHeight + content)));
        var track = new Rect(viewport.xMax - 3f, viewport.y, 2f, viewport.height);
        Rect(track, MobileMissionTrack);
        Rect(new Rect(track.x, track.y + (track.height - handle) * scroll / maxScroll, track.width, handle), MobileViolet);
      }
    }

    /// <summary>
    /// Applies this event's drag or wheel input to the scroll offset and returns it clamped to 0 to
    /// maxScroll. A drag ends on any raw MouseUp, when the GUI is disabled, when a choice is
    /// pending, or when nothing can scroll.
    /// </summary>
    float MobilePassMissionScroll(Rect viewport, float maxScroll, float scroll) {
      var e = Event.current;
      if (e.rawType == EventType.MouseUp || !GUI.enabled
          || battlePass.PendingChoice != null || maxScroll <= 0f) passMissionDragging = false;
      if (!GUI.enabled || battlePass.PendingChoice != null
          || maxScroll <= 0f) return Mathf.Clamp(scroll, 0f, maxScroll);
      bool inside = viewport.Contains(e.mousePosition);
      // A left press starts a drag only inside the viewport and records its y. Dragging moves the
      // content against the pointer by lastY − currentY and clears clicked, so a drag does not
      // also count as a tap. The wheel scrolls 23 per unit of delta.
      if (e.type == EventType.MouseDown && e.button == 0) {
        passMissionDragging = inside; mobileMissionDragY = e.mousePosition.y;
      } else if (e.type == EventType.MouseDrag && passMissionDragging) {
        scroll += mobileMissionDragY - e.mousePosition.y;
        mobileMissionDragY = e.mousePosition.y; clicked = false; e.Use();
      } else if (e.type == EventType.ScrollWheel && inside) {
        scroll += e.delta.y * 23f; e.Use();
      }
      return Mathf.Clamp(scroll, 0f, maxScroll);
    }

    void DrawMobilePassMissionCard(Rect area, BattlePassClient.Mission mission,
        bool dailyLimitReached, bool compact) {
      // A card is complete when it is claimed or its count has reached the target. The count is
      // clamped for the text and the bar. The accent is PassGood when complete, muted at the daily
      // limit, and violet otherwise.
      bool complete = mission.claimed || mission.count >= mission.target;
      int count = Mathf.Clamp(mission.count, 0, mission.target);
      var accent = complete ? PassGood : dailyLimitReached ? MobileMuted : MobileViolet;
      MobilePassPanel(area, complete ? MobileMissionComplete : MobileMissionCard,
                      complete ? MobileMissionCompleteEdge : MobileMissionEdge);
      float portraitSide = compact ? 57f : 64f;
      // Cards narrower than 200 shrink the portrait by 13.
      if (area.width < 200f) portraitSide -= 13f;
      var portrait = new Rect(area.x + 8, area.center.y - portraitSide * .5f,
                              portraitSide, portraitSide);
      // A portrait index of -1 uses the framed gold icon instead of mission art.
      int art = MobilePassMissionPortrait(mission.id);
      if (art >= 0) ActivitiesMissionArt.Draw(portrait, art, complete);
      else {
        MobilePassPanel(portrait, MobileMissionForge, MobileMissionEdge, 6);
        DrawPassRewardIcon(PassInset(portrait, 4), "gold", 2);
      }
      float textX = portrait.xMax + 8, textWidth = area.xMax - textX - 10;
      // Portuguese shows the mission's own title; other languages use PassMissionName.
      PassLabel(new Rect(textX, area.y + 4, textWidth, compact ? VipGlyphPitch07 : 37f),
                Loc.Pt ? mission.title : PassMissionName(mission), compact ? 15 : 17,
                MobileLight, true, TextAnchor.MiddleLeft, true);
      string status = complete ? PassText("Concluída", "Complete")
        : dailyLimitReached ? PassText("Limite diário", "Daily limit") : "";
      // statusWidth is the width of the points label. It is 72 at most, and 45% of the text width
      // when a status is shown. The status text takes the rest of the line, right-aligned.
      float statusWidth = Mathf.Min(72f, string.IsNullOrEmpty(status) ? textWidth : textWidth * .45f);
      float lineY = area.yMax - 24;
      PassLabel(new Rect(textX, lineY - 17, statusWidth, 16), "+" + GroupedCount(mission.points) + " pts",
                13, complete ? PassGood : MobileAmber, true, TextAnchor.MiddleLeft);
      PassLabel(new Rect(textX + statusWidth + 3, lineY - 17, textWidth - statusWidth - 3, 16),
                status, 12, accent, false, TextAnchor.MiddleRight);
      PassLabel(new Rect(textX, lineY, textWidth, UxDeskReadPx), GroupedCount(count) + " / "
        + GroupedCount(mission.target), 12, complete ? PassGood : MobileMuted,
        false, TextAnchor.MiddleRight);
      var track = new Rect(textX, area.yMax - 7, textWidth, 3);
      Rect(track, MobileMissionTrack);
      // The fill width is track width × count / target. The clamped count keeps it within the
      // track. For example, 3 of 5 on a 150 track fills 90.
      Rect(new Rect(track.x, track.y, track.width * count / mission.target, track.height),
           accent);
    }

    /// <summary>
    /// Maps mission ids to mission-art indices. season_goblin returns -1 to get the fallback icon.
    /// Unknown ids use 1.
    /// </summary>
    static int MobilePassMissionPortrait(string id) {
      switch (id) {
        case "season_goblin": return -1;
        case "weekly_elites": case "elites": case "weekly_rares": return 2;
        case "bounty": case "weekly_contracts": return 3;
        case "weekly_rifts": case "season_rifts": case "rift": return 4;
        case "weekly_events": case "event": return 5;
        case "gear": case "weekly_gear": return 6;
        default: return 1;
      }
    }

    /// <summary>
    /// Ends any rotation drag and puts the preview stage to sleep if it exists.
    /// </summary>
    void StopPassSetShowcase() {
      passSetShowcaseDrag = false;
      if (passSetPreviewStage) passSetPreviewStage.Sleep();
    }

    void DrawPassRewardAtmosphere(Rect area) {
      PaintPassSetEnvironment(area, 0.66f);
    }

    /// <summary>
    /// Shows the selected set's model above a 50-high caption, with its name and a button to the
    /// Sets tab. In modal mode the model takes no input and the button is not drawn.
    /// </summary>
    void DrawPassFeaturedHero(Rect area, bool modal) {
      int featured = Mathf.Clamp(passSetIndex, 0, 4);
      float captionHeight = 50f;
      var modelArea = new Rect(area.x - 2, area.y - 2, area.width + 4,
                               Mathf.Max(1f, area.height - captionHeight));
      DrawPassLiveSet(modelArea, modelArea, featured, !modal);
      var name = new Rect(area.x, area.yMax - captionHeight - 21, area.width, 24);
      PassLabel(name, PassSetName(featured), 20, MobileLight, true, TextAnchor.MiddleCenter);
      var button = new Rect(area.x + 1, area.yMax - MobileTouch,
                            Mathf.Min(area.width - 2, 180f), MobileTouch);
      // Centres the button horizontally after its width is capped at 180.
      button.center = new Vector2(area.center.x, button.center.y);
      if (!modal && MobilePassButton(button, PassText("Ver trajes", "View outfits"), true))
        SelectPassTab(PassTab.Sets);
    }

    void DrawPassMobileCollection(Rect area, bool narrow) {
      DrawPassSetShowcase(area, false);
    }

    /// <summary>
    /// Shop page 1 stops the showcase before handing the area to DrawPassShop. Otherwise the shop
    /// state is normalised and the showcase is drawn in shop mode.
    /// </summary>
    void DrawPassMobileShop(Rect area, bool narrow) {
      if (passShopPage == 1) { // Advance All shares the desktop's existing flow/copy
        StopPassSetShowcase();
        DrawPassShop(area, narrow);
        return;
      }
      NormalizePassShop();
      DrawPassSetShowcase(area, true);
    }

    // The reader and shop share the exact cinematic.
    void DrawPassSetShowcase(Rect area, bool shop) {
      // Areas under 240×100 draw nothing. The layout is narrow below 500 wide, or in the shop when
      // under 164 high.
      if (area.width < 240 || area.height < 100) return;
      bool narrow = area.width < 500 || (shop && area.height < 164);
      PaintPassSetEnvironment(area, 0.28f);
      // The call-to-action slot is 50% of the width when narrow and 37% otherwise, capped at 218.
      float cta = Mathf.Min(218, area.width * (narrow ? .5f : .37f));
      float actionY = area.yMax - MobileTouch;
      // Narrow layouts lift the set tabs above the action row at full width. Wide layouts place
      // them on the bottom row, left of the call-to-action slot.
      var tabs = new Rect(area.x + 2, actionY - (narrow ? UxTabsButtonH : 0f),
                          narrow ? area.width - 4 : area.width - cta - 10f,
                          MobileTouch);
      DrawPassSetSelector(tabs);
      int index = Mathf.Clamp(passSetIndex, 0, 4);
      string set = PassSetKeys[index];
      bool owned = battlePass.HasSet(set), cart = passSets.Contains(set);
      bool purchase = battlePass.SeasonActive && PassShopAvailable;
      // A checkout counts as pending when its id is non-empty. Add and remove buttons are offered
      // only in the shop, for unowned sets, with no checkout pending.
      bool pending = !string.IsNullOrEmpty(battlePass.Current.pendingCheckout?.id);
      bool selectable = shop && !owned && !pending;
      var accent = PassSetAccents[index];
      float tabsY = tabs.y - 4;
      // Less than 185 of height above the tabs switches the set name to the smaller font and
      // height.
      bool nameBelowModel = tabsY - area.y < 185f;
      float captionX = area.x + Mathf.Clamp(area.width * .025f, 4f, MobileTrackDivider);
      float captionWidth = area.width * (narrow ? .44f : .32f);
      var modelArea = new Rect(area.x + area.width * (narrow ? .37f : NpcPromptDotStep),
                               area.y - 6, area.width * (narrow ? .63f : .53f),
                               Mathf.Max(1f, tabsY - area.y + UxSdSep));
      var dragArea = new Rect(modelArea.x + modelArea.width * NpcPromptOutTime,
                              modelArea.y + 62, modelArea.width * .76f,
                              Mathf.Max(0f, modelArea.height - UxSdBar));
      DrawPassLiveSet(modelArea, dragArea, index,
                      battlePass.PendingChoice == null);
      // The name block is placed proportionally within the free height and clamped to 5 to 54
      // below the top.
      float nameY = area.y + Mathf.Clamp((tabsY - area.y - 115f) * NpcPromptDotStep, 5f, 54f);
      PassLabel(new Rect(captionX, nameY, captionWidth, 21), PassClassName(index), 16,
                accent, true, TextAnchor.MiddleLeft);
      int nameSize = narrow || nameBelowModel ? 30 : 43;
      float actionTop = tabsY - MobileTouch - 2f;
      // In wide shop mode the price line must end above the add/remove button. Otherwise it may
      // reach the tabs.
      float priceTop = selectable && !narrow ? actionTop - 2f : tabsY;
      float nameHeight = Mathf.Min(narrow || nameBelowModel ? 46f : 64f,
                                   Mathf.Max(0f, priceTop - nameY - 22f));
      var name = new Rect(captionX, nameY + 22, captionWidth, nameHeight);
      // Draws the name twice: a dark copy offset by 1 and 2 acts as a shadow under the light text.
      PassLabel(new Rect(name.x + 1, name.y + 2, name.width, name.height),
                PassSetName(index), nameSize,
                new Color(.06f, .02f, NpcPromptOutTime, .9f), true, TextAnchor.UpperLeft, true);
      PassLabel(name, PassSetName(index), nameSize, MobileLight, true,
                TextAnchor.UpperLeft, true);
      float priceY = name.yMax + 2f;
      // The price line is drawn only when its 19 of height fits above priceTop.
      if (priceY + 19 <= priceTop) {
        string value = owned ? PassText("Na sua coleção", "In your collection")
          : cart && shop ? PassText("Selecionado para compra", "Selected for purchase")
          : PassText("Prévia do traje completo", "Full outfit preview");
        if (selectable) {
          // Without premium, the first set in the cart, or any set when the cart is empty, is
          // priced as "base" with premium included. Other sets use "extra". When no display price
          // is found, the descriptive text stays.
          bool starter = !battlePass.Premium
            && (passSets.Count == 0 || FirstPendingSet() == set);
          string price = battlePass.FindPrice(starter ? "base" : "extra")?.displayPrice;
          if (!string.IsNullOrEmpty(price))
            value = price + " · " + (starter
              ? PassText("Premium com traje", "Premium with outfit")
              : PassText("Traje adicional", "Additional outfit"));
        }
        PassLabel(new Rect(captionX, priceY, captionWidth, 19), value, 13, accent,
                  true, TextAnchor.MiddleLeft);
      }
      if (shop) {
        // "Advance levels" appears only when levels remain on the track in use, a purchase is
        // possible, no checkout is pending, and either premium is owned or a set is in the cart.
        // Example: PassMaxLevel 50 with premiumLevel 50 hides it.
        if (PassMaxLevel - (battlePass.Premium ? battlePass.Current.premiumLevel
              : battlePass.Current.earnedLevel) > 0 && purchase && !pending
            && (battlePass.Premium || passSets.Count > 0)) {
          float width = narrow ? 94 : 155;
          var allButton = new Rect(area.xMax - width, area.y + 6, width, MobileTouch);
          if (MobilePassButton(allButton, PassText("Avançar níveis", "Advance levels"),
                               false, !battlePass.Busy, false))
            passShopPage = 1;
        }
        // The add/remove toggle sits under the caption in wide layouts and on the bottom-left of
        // the action row in narrow ones.
        if (selectable && !narrow) {
          var action = new Rect(captionX, actionTop,
                                Mathf.Min(captionWidth, 153), MobileTouch);
          if (MobilePassButton(action, cart ? PassText("Remover traje", "Remove outfit")
                                           : PassText("Adicionar traje", "Add outfit"), false,
                               purchase && !battlePass.Busy, !cart)) {
            TogglePassSet(set);
          }
        } else if (selectable && narrow) {
          var add = new Rect(area.x + 2, actionY,
                             Mathf.Min(144, area.width - cta - UxHdAccount), MobileTouch);
          if (MobilePassButton(add, cart ? PassText("Remover", "Remove")
                                         : PassText("Adicionar", "Add"), false,
                               purchase && !battlePass.Busy, !cart)) {
            TogglePassSet(set);
          }
        }
        // The shop branch ends with the checkout footer in the call-to-action slot and returns
        // before the reader button is drawn.
        var footer = new Rect(area.xMax - cta, actionY, cta, MobileTouch);
        DrawPassCheckoutFooter(footer, showSelection: true, mobile: true);
        return;
      }
      // The reader button opens the inventory for an owned set. Otherwise it moves to shop page 0.
      // A quote reset happens only when no checkout is pending and Add reports the set as newly
      // added.
      var reader = new Rect(area.xMax - cta - 1, actionY, cta, MobileTouch);
      string readerLabel = owned ? PassText("Ver no inventário", "View in inventory")
        : pending ? PassText("Ver pagamento", "View payment")
        : PassText("Escolher traje", "Choose outfit");
      // The button is enabled when the set is owned, or when a purchase is possible and nothing is
      // busy.
      if (MobilePassButton(reader, readerLabel, true,
                           owned || purchase && !battlePass.Busy,
                           !owned)) {
        if (owned) { OpenPassSetInventory(index); return; }
        if (!pending && passSets.Add(set)) battlePass.ResetQuote();
        passShopPage = 0;
        SelectPassTab(PassTab.Shop);
      }
    }

    /// <summary>
    /// Paints the showcase backdrop across the full VW width, down to the bottom of VH. A base fill
    /// comes first, then stage art with a fallback texture, then an overlay whose alpha is the
    /// darkness argument. On Repaint only, it adds a 72-high shade at the bottom, sampled with the
    /// texture flipped vertically, and then restores GUI.color.
    /// </summary>
    void PaintPassSetEnvironment(Rect area, float darkness) {
      var stage = new Rect(0, area.y - 4, VW, Mathf.Max(area.height + 4, VH - area.y + 4));
      Rect(stage, Art.Hex("14102c"));
      var atmosphere = PassArt("mobile-forge-stage");
      PassCrop(stage, atmosphere ? atmosphere : PassArt("mobile-forge"),
               new Rect(0, 0, 1, 1), 0.32f);
      Rect(stage, new Color(.06f, .025f, .17f, darkness));
      if (Event.current.type != EventType.Repaint) return;
      var hearth = new Rect(stage.x, stage.yMax - 72, stage.width, 72);
      var oldColor = GUI.color;
      GUI.color = new Color(.035f, .015f, .08f, .85f);
      GUI.DrawTextureWithTexCoords(hearth, MobilePassLight(), new Rect(0, 1, 1, -1), true);
      GUI.color = oldColor;
    }

    /// <summary>
    /// Handles rotation input first and then draws the model only on Repaint. Areas smaller than
    /// UxHdAccount wide or 36 high do nothing.
    /// </summary>
    void DrawPassLiveSet(Rect area, Rect dragArea, int index, bool input) {
      if (area.width < UxHdAccount || area.height < 36) return;
      var e = Event.current;
      if (!input) passSetShowcaseDrag = false;
      else if (e.type == EventType.MouseDown && e.button == 0) {
        // A left press inside dragArea starts rotating, consumes the event and clears clicked so
        // the press does not trigger buttons. Each drag step rotates by 0.85 × the horizontal
        // mouse movement. MouseUp or leaving the window ends the drag, and only a MouseUp that
        // ended a drag is consumed.
        passSetShowcaseDrag = dragArea.Contains(mouse);
        if (passSetShowcaseDrag) { passSetShowcaseLastX = mouse.x; clicked = false; e.Use(); }
      } else if (e.type == EventType.MouseDrag && passSetShowcaseDrag) {
        if (passSetPreviewStage) passSetPreviewStage.Rotate((mouse.x - passSetShowcaseLastX) * .85f);
        passSetShowcaseLastX = mouse.x; e.Use();
      } else if (e.rawType == EventType.MouseUp || e.type == EventType.MouseLeaveWindow) {
        if (passSetShowcaseDrag && e.type == EventType.MouseUp) e.Use();
        passSetShowcaseDrag = false;
      }
      if (e.type != EventType.Repaint) return;
      // The preview stage is added to this GameObject on the first repaint that needs it.
      if (!passSetPreviewStage)
        passSetPreviewStage = gameObject.AddComponent<SeasonSetPreviewStage>();
      // The model is requested at the area size times ui. Until it is ready, a loading label is
      // shown.
      var model = passSetPreviewStage.Request(PassSetClasses[index], area.size * ui);
      if (!model) {
        PassLabel(area, PassText("Preparando traje…", "Loading outfit…"), 15,
                  MobileMuted, false, TextAnchor.MiddleCenter);
        return;
      }
      var accent = PassSetAccents[index];
      // A dark halo and a wider accent-tinted halo form a shadow under the model's base before the
      // model is drawn scaled to fit.
      var shadow = new Rect(area.x + area.width * .23f,
                            area.y + area.height * .82f,
                            area.width * .54f, Mathf.Max(UxSdSep, area.height * .13f));
      MobilePassTint(shadow, MobilePassHalo(), new Color(.025f, .012f, .06f, .84f));
      MobilePassTint(new Rect(shadow.x - 9, shadow.y + 4, shadow.width + UxPauseSessionTitle, shadow.height),
                     MobilePassHalo(), new Color(accent.r, accent.g, accent.b, .28f));
      GUI.DrawTexture(area, model, ScaleMode.ScaleToFit, true);
    }
  }
}
