/*
 * Draws the HUD's battle pass screens with Unity's immediate-mode GUI. These are the reward action
 * strip for the selected level, the mission list with its scope tabs, chapter navigation, boost
 * button and touch scrolling, the two-item chest choice modal, and the footer of the season set
 * collection. Each draw method reads the shared battlePass client state and HUD fields such as
 * passLevel, passMissionScope and passMissionScroll, and sends actions back through calls like
 * Claim, Choose or SelectChapter. All text goes through PassLabel, which paints only on Repaint
 * and shrinks the font to fit. All buttons go through PassClick, which clears the shared clicked
 * flag, so one press fires at most one of these buttons.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud
    {
        /// <summary>
        /// Draws the row for the reward at passLevel on the free or premium track, chosen by
        /// passPremiumRow, with an action button on the right taking at most 164 px or 42% of the
        /// width.
        /// </summary>
        void DrawPassRewardAction(Rect area)
        {
            var state = battlePass.Current;
            var milestone = PassRewardAt(passLevel);
            // A milestone with no reward on the chosen track, or a reward without a kind, draws
            // nothing at all.
            var reward = passPremiumRow ? milestone?.premium : milestone?.free; if (string.IsNullOrEmpty(reward?.kind)) return;
            var actionWidth = Mathf.Min(164f, area.width * .42f);
            var button = new Rect(area.xMax - actionWidth, area.y + 2f, actionWidth, 44f);
            // The text column starts 42 px in and stops 6 px before the button, which is where the
            // 48 px subtraction comes from.
            var textWidth = button.x - area.x - 48f; Rect(area, PassSelection); DrawPassRewardIcon(new Rect(area.x + 5f, area.y + 6f, 33f, 33f), reward.slot ?? reward.kind, reward.rarity);
            PassLabel(new Rect(area.x + 42f, area.y + 2f, textWidth, 22f), $"{PassRewardName(reward)} · {PassText("Nível", "Level")} {passLevel}", 15, PassIvory, true);
            // The universal cape bonus replaces the usual per-kind detail line with its own text.
            var detail = reward.bonus?.id == "universal:cape" ? PassText("Inclui a Capa da Forja para qualquer classe", "Includes the Forge Cape for every class") : PassRewardDetail(reward);
            PassLabel(new Rect(area.x + 42f, area.y + 24f, textWidth, 20f), detail, 12, PassMuted);
            if (passPremiumRow)
            {
                if (battlePass.Premium)
                {
                    // On the premium track a level counts as unlocked once premiumLevel reaches
                    // it; there is no claim step here.
                    var unlocked = state.premiumLevel >= passLevel;
                    // Only unlocked piece and cosmetic rewards can be viewed in the inventory;
                    // other unlocked kinds just show "Unlocked" on a disabled button.
                    var owned = unlocked && (reward.kind == "piece" || reward.kind == "cosmetic");
                    var label = owned ? PassText("Ver no inventário", "View in inventory") : unlocked ? PassText("Liberado", "Unlocked") : PassText("Avance no passe", "Advance your pass");
                    // Passing owned for both primary and enabled means the button can only fire
                    // when there is an inventory entry to open.
                    if (PassButton(button, label, owned, owned)) { OpenPassRewardInventory(reward, PassRewardSet(Player.I)); return; }
                }
                else if (PassButton(button, PassText("Escolher set", "Choose set"), true)) { SelectPassTab(PassTab.Sets); return; }
            }
            else
            {
                var claimed = battlePass.HasClaimed(passLevel);
                // Claimed cosmetics skip the claim logic and offer the inventory view instead,
                // then return.
                if (claimed && reward.kind == "cosmetic") { if (PassButton(button, PassText("Ver no inventário", "View in inventory"), true, true)) OpenPassRewardInventory(reward, PassRewardSet(Player.I)); return; }
                var pending = battlePass.PendingFor(passLevel);
                // A pending delivery that belongs to a different character than the current one
                // blocks claiming here.
                var foreign = pending != null && pending.charId != state.charId;
                // Claiming needs an unclaimed level within earnedLevel and no foreign pending
                // delivery. It also needs claims still open, or an existing pending delivery to
                // resume. For example, passLevel 5 with earnedLevel 4 is never claimable and shows
                // "Locked".
                var claimable = !claimed && !foreign && passLevel <= state.earnedLevel && (battlePass.ClaimsOpen || pending != null);
                // The button is also disabled while the client is busy, so repeat requests can't
                // start mid-call.
                var enabled = claimable && !battlePass.Busy;
                // Label priority is claimed, then another hero, then claimable, then locked; a
                // claimable level with a pending entry reads "Resume" rather than "Collect".
                var label = claimed ? PassText("Resgatado", "Collected") : foreign ? PassText("Outro herói", "Another hero") : claimable ? pending == null ? PassText("Resgatar", "Collect") : PassText("Retomar", "Resume") : PassText("Bloqueado", "Locked");
                if (PassButton(button, label, enabled, enabled)) battlePass.Claim(passLevel);
            }
        }

        /// <summary>
        /// Lays out the missions tab top to bottom. It draws the scope tabs, the chapter navigator
        /// on the weekly scope, then the summary line with an optional boost button, and uses
        /// whatever height remains for the scrolling mission list.
        /// </summary>
        void DrawPassMissions(Rect area)
        {
            var state = battlePass.Current;
            // rawType still reports MouseUp after another control has used the event, so a touch
            // drag always ends on release.
            if (Event.current.rawType == EventType.MouseUp) passMissionDragging = false;
            DrawPassMissionScopes(new Rect(area.x, area.y, area.width, 44f));
            var y = area.y + 48f;
            BattlePassClient.Chapter chapter = null;
            // The chapter navigator appears only on the weekly scope, and only when the state
            // lists chapters. Its return value decides below whether missions are shown.
            if (passMissionScope == PassMissionScope.Weekly && state.chapters?.Length > 0) { chapter = DrawPassChapter(new Rect(area.x, y, area.width, 44f)); y += 48f; }
            var boosting = battlePass.BoostActive; var canBoost = battlePass.CanActivateBoost;
            var showBoost = boosting || canBoost; var boostWidth = showBoost ? Mathf.Min(220f, area.width * .41f) : 0f;
            // The summary grows to 44 px to match the boost button when it is shown. A missing or
            // non-positive dailyLimit from the server is treated as 2.
            var summaryHeight = showBoost ? 44f : 38f; var dailyLimit = state.dailyLimit > 0 ? state.dailyLimit : 2;
            DrawPassMissionSummary(new Rect(area.x + 4f, y, area.width - 8f - boostWidth, summaryHeight), state, dailyLimit);
            if (showBoost)
            {
                var label = boosting ? PassText("Bônus de XP ativo", "XP boost active") : string.Format(PassText("Ativar +10% XP · {0}", "Activate +10% XP · {0}"), state.xpCharges);
                // The button is painted as primary while no boost runs, and is enabled only when a
                // boost can be activated and no request is in flight.
                if (PassButton(new Rect(area.xMax - boostWidth, y, boostWidth, 44f), label, !boosting, canBoost && !battlePass.Busy)) battlePass.ActivateBoost();
            }
            y += summaryHeight + 4f;
            var list = new Rect(area.x, y, area.width, Mathf.Max(0f, area.yMax - y));
            // Nothing is drawn below the summary when the area leaves no room for the list.
            if (list.height <= 0f) return;
            // When the navigator shows a chapter other than the active one, its missions are
            // hidden. The hint to activate it appears only if that chapter is unlocked and the
            // season is active.
            if (chapter != null && chapter.number != state.chapter)
            {
                if (chapter.unlocked && battlePass.SeasonActive) PassLabel(new Rect(list.x + 4f, list.y, list.width - 8f, Mathf.Min(40f, list.height)), PassText("Ative o capítulo para ver suas missões.", "Activate the chapter to view its missions."), 14, PassMuted, wrap: true);
                return;
            }
            // passMissionRows is rebuilt on every call, so it always reflects the current scope
            // and state.
            passMissionRows.Clear();
            var scope = passMissionScope == PassMissionScope.Weekly ? "weekly" : passMissionScope == PassMissionScope.Season ? "season" : "daily";
            // Missions with no scope count as daily. Missions whose target is not positive, and
            // null entries, are dropped, which keeps the progress ratio in DrawPassMissionRow from
            // dividing by zero.
            foreach (var mission in state.missions ?? Array.Empty<BattlePassClient.Mission>()) if (mission?.target > 0 && (mission.scope == scope || (scope == "daily" && string.IsNullOrEmpty(mission.scope)))) passMissionRows.Add(mission);
            if (passMissionRows.Count == 0) { PassLabel(new Rect(list.x + 4f, list.y, list.width - 8f, Mathf.Min(40f, list.height)), PassText("Nenhuma missão disponível neste período.", "No missions are available for this period."), 14, PassMuted, wrap: true); return; }
            // The daily-limit flag only matters on the daily scope, once dailyCompleted reaches
            // dailyLimit.
            DrawPassMissionRows(list, passMissionScope == PassMissionScope.Daily && state.dailyCompleted >= dailyLimit);
        }

        /// <summary>
        /// Draws three equal scope tabs. Picking one changes passMissionScope and cancels any drag
        /// in progress.
        /// </summary>
        void DrawPassMissionScopes(Rect area)
        {
            // Three widths plus two 4 px gaps fill the area. For example, an area 308 px wide
            // gives 100 px tabs at offsets 0, 104 and 208.
            var width = (area.width - 8f) / 3f;
            for (var index = 0; index < 3; index++)
            {
                // Tab positions come straight from the enum's integer values 0 to 2, the same
                // index used for passMissionScroll.
                var scope = (PassMissionScope)index;
                var label = scope == PassMissionScope.Weekly ? PassText("Semana", "Weekly") : scope == PassMissionScope.Daily ? PassText("Hoje", "Today") : PassText("Temporada", "Season");
                var button = new Rect(area.x + index * (width + 4f), area.y, width, area.height);
                if (PassButton(button, label, scope == passMissionScope, true)) { passMissionScope = scope; passMissionDragging = false; }
            }
        }

        /// <summary>
        /// Builds two text lines for the current scope: a title and a hint, or the daily count with
        /// the reset time.
        /// </summary>
        void DrawPassMissionSummary(Rect area, BattlePassClient.State state, int dailyLimit)
        {
            // Below 245 px the summary switches to shorter daily text and a smaller title font.
            var compact = area.width < 245f; string line1, line2;
            switch (passMissionScope)
            {
                case PassMissionScope.Weekly: line1 = PassText("Missões semanais", "Weekly missions"); line2 = PassText("Capítulos liberados continuam disponíveis.", "Unlocked chapters stay available."); break;
                case PassMissionScope.Season: line1 = PassText("Missões da temporada", "Season missions"); line2 = PassText("Até ", "Until ") + PassDate(state.endsAt); break;
                default: line1 = string.Format(compact ? PassText("{0}/{1} hoje", "{0}/{1} today") : PassText("{0}/{1} missões pontuadas hoje", "{0}/{1} missions scored today"), state.dailyCompleted, dailyLimit); line2 = PassText("Reinicia às 00:00 UTC.", "Resets at 00:00 UTC."); break;
            }
            if (state.pendingPoints > 0)
            {
                var pending = string.Format(PassText("{0} pts pendentes", "{0} pts pending"), GroupedCount(state.pendingPoints));
                // In compact mode on weekly or season scope, the pending points replace the title;
                // otherwise they are appended after a separator.
                line1 = compact && passMissionScope != PassMissionScope.Daily ? pending : line1 + " · " + pending;
                // A future chapter release time, shown only while points are pending, overrides
                // the second line.
                if (state.nextChapterAt > battlePass.Now) line2 = PassText("Liberação em ", "Next release ") + PassDate(state.nextChapterAt);
            }
            PassLabel(new Rect(area.x, area.y, area.width, 19f), line1, compact ? 12 : 14, PassIvory, true);
            PassLabel(new Rect(area.x, area.y + 18f, area.width, area.height - 18f), line2, 12, PassMuted, wrap: true);
        }

        /// <summary>
        /// Draws the filtered missions in a scroll view with a separate scroll position for each
        /// scope. On touch screens it adds drag-to-scroll.
        /// </summary>
        void DrawPassMissionRows(Rect viewport, bool dailyLimitReached)
        {
            var index = (int)passMissionScope;
            var viewportHeight = viewport.height;
            var height = passMissionRows.Count * 68f;
            // The scroll range is the content height minus the viewport, or zero when everything
            // fits. For example, 5 rows are 340 px, so a 200 px viewport can scroll 140 px.
            var maximum = Mathf.Max(0f, height - viewportHeight);
            var position = passMissionScroll[index];
            var input = Event.current;
            // Touch dragging is handled only when touch controls are active and there is something
            // to scroll.
            if (TouchControls.Active && maximum > 0f)
            {
                if (input.type == EventType.MouseDown && input.button == 0 && viewport.Contains(mouse)) passMissionDragging = true;
                else if (input.type == EventType.MouseDrag && passMissionDragging)
                {
                    // Subtracting the delta moves the content with the finger: dragging upward
                    // raises the scroll offset.
                    position.y -= input.delta.y;
                    // Clearing clicked stops the press that started the drag from also firing a
                    // row or button click.
                    clicked = false;
                    input.Use();
                }
            }
            // Clamping after the drag keeps the stored offset inside 0 to maximum even when the
            // list shrinks.
            position.y = Mathf.Clamp(position.y, 0f, maximum);
            // When scrolling is possible, the content width leaves room for the vertical
            // scrollbar, at least 16 px. The height is never less than the viewport.
            var content = new Rect(0f, 0f, viewport.width - (maximum > 0f ? Mathf.Max(16f, GUI.skin.verticalScrollbar.fixedWidth + 2f) : 0f), Mathf.Max(viewportHeight, height));
            // BeginScrollView returns the position after any scrollbar input, and it is stored
            // back so it persists across frames.
            passMissionScroll[index] = GUI.BeginScrollView(viewport, position, content, false, maximum > 0f, GUIStyle.none, GUI.skin.verticalScrollbar);
            // Rows sit 68 px apart but are 64 px tall, which leaves a 4 px gap. The finally block
            // keeps EndScrollView paired with BeginScrollView even if a row throws.
            try { for (var row = 0; row < passMissionRows.Count; row++) DrawPassMissionRow(new Rect(0f, row * 68f, content.width, 64f), passMissionRows[row], dailyLimitReached); }
            finally { GUI.EndScrollView(); }
        }

        /// <summary>
        /// Draws one mission card: title, count, progress bar, points and status.
        /// </summary>
        void DrawPassMissionRow(Rect area, BattlePassClient.Mission mission, bool dailyLimitReached)
        {
            var complete = mission.claimed || mission.count >= mission.target;
            // Progress is clamped to 0..target, so the count and bar never overshoot. Target is
            // positive here because DrawPassMissions filters the rows.
            var progress = Mathf.Clamp(mission.count, 0, mission.target);
            var points = Mathf.Min(108f, area.width * .3f); Rect(area, PassSurface);
            // Portuguese uses the server title as is; otherwise PassMissionName picks the English
            // text.
            PassLabel(new Rect(area.x + 8f, area.y + 2f, area.width - points - 16f, 37f), Loc.Pt ? mission.title : PassMissionName(mission), 15, PassIvory, true, wrap: true);
            PassLabel(new Rect(area.x + 8f, area.y + 39f, 77f, 22f), $"{GroupedCount(progress)} / {GroupedCount(mission.target)}", 12, complete ? PassGood : PassMuted);
            PassBar(new Rect(area.x + 87f, area.y + 48f, Mathf.Max(12f, area.width - points - 101f), 5f), progress / (float)mission.target);
            PassLabel(new Rect(area.xMax - points - 6f, area.y + 5f, points, 20f), $"+{GroupedCount(mission.points)} pts", 14, complete ? PassGood : PassGold, true, TextAnchor.MiddleRight);
            // Status priority is complete, then daily limit reached, then in progress.
            var status = complete ? PassText("Concluída", "Complete") : dailyLimitReached ? PassText("Limite diário", "Daily limit") : PassText("Em curso", "In progress");
            PassLabel(new Rect(area.xMax - points - 6f, area.y + 39f, points, 20f), status, 12, complete ? PassGood : PassMuted, false, TextAnchor.MiddleRight);
        }

        /// <summary>
        /// Draws the chapter navigator with arrows, title and status, plus an Activate button when
        /// allowed. It returns the chapter being viewed, or null.
        /// </summary>
        BattlePassClient.Chapter DrawPassChapter(Rect nav, float hitSize = 44f)
        {
            var state = battlePass.Current;
            var chapters = state.chapters; if (chapters == null || chapters.Length == 0) return null;
            // This is the index of the last unlocked chapter, used as the default view when
            // neither a preview nor an active chapter is set.
            var visibleIndex = Array.FindLastIndex(chapters, row => row != null && row.unlocked);
            // A positive passChapterPreview means the player has browsed away from the active
            // chapter.
            var view = passChapterPreview > 0 ? passChapterPreview : state.chapter;
            if (view <= 0) view = visibleIndex >= 0 ? chapters[visibleIndex].number : 1;
            // If the viewed number isn't in the array, FindIndex returns -1 and the max clamps it
            // to the first chapter.
            var currentIndex = Mathf.Max(0, Array.FindIndex(chapters, row => row != null && row.number == view));
            var selectedIndex = currentIndex;
            // The arrows are disabled at either end, so selectedIndex stays inside the array.
            // Because PassClick clears clicked, only one arrow can fire per press.
            if (PassButton(new Rect(nav.x, nav.y, hitSize, hitSize), "‹", false, currentIndex > 0)) selectedIndex--;
            if (PassButton(new Rect(nav.xMax - hitSize, nav.y, hitSize, hitSize), "›", false, currentIndex < chapters.Length - 1)) selectedIndex++;
            var chapter = chapters[selectedIndex]; if (chapter == null) return null;
            // Moving to another chapter records it as the preview and resets the scroll position
            // stored at index 1.
            if (selectedIndex != currentIndex) { passChapterPreview = chapter.number; passMissionScroll[1] = Vector2.zero; }
            // Activate is offered only for an unlocked chapter that is neither selected nor
            // active, and only while the season runs.
            var show = !(chapter.selected || chapter.number == state.chapter) && chapter.unlocked && battlePass.SeasonActive;
            // The Activate button takes at most 108 px or 42% of the space between the arrows; the
            // text area shrinks by that width.
            var activateWidth = show ? Mathf.Min(108f, (nav.width - hitSize * 2f - 8f) * .42f) : 0f;
            var text = new Rect(nav.x + hitSize + 6f, nav.y, nav.width - hitSize * 2f - 12f - activateWidth, nav.height);
            var title = string.Format(PassText("Capítulo {0}/{1}", "Chapter {0}/{1}"), chapter.number, chapters.Length);
            var status = chapter.unlocked ? GroupedCount(chapter.points) + " pts" : PassText("Abre em ", "Opens ") + PassDate(chapter.unlocksAt);
            PassLabel(new Rect(text.x, text.y, text.width, 24f), title, 16, PassIvory, true, TextAnchor.MiddleCenter);
            PassLabel(new Rect(text.x, text.y + 23f, text.width, 20f), status, 12, PassMuted, false, TextAnchor.MiddleCenter);
            if (show && PassButton(new Rect(nav.xMax - hitSize - 4f - activateWidth, nav.y, activateWidth, hitSize), PassText("Ativar", "Activate"), true, !battlePass.Busy)) battlePass.SelectChapter(chapter.number);
            return chapter;
        }

        /// <summary>
        /// Picks an English mission title. It prefers the server's titleEn, then built-in text for
        /// known ids, and falls back to the server title.
        /// </summary>
        string PassMissionName(BattlePassClient.Mission row)
        {
            if (!string.IsNullOrEmpty(row.titleEn)) return row.titleEn;
            switch (row.id) { case "kills": return "Defeat monsters in your level range"; case "elites": return "Defeat elites in your level range"; case "bounty": return "Complete a map contract"; case "rift": return "Complete a Rift"; case "event": return "Complete a map event"; case "gear": return "Find equipment"; default: return row.title; }
        }

        /// <summary>
        /// Draws the modal for choosing one of a chest's items. It dims the window, centres a panel
        /// of at most 510 by 204 px, and shows one card per item.
        /// </summary>
        void DrawPassChestChoice(Rect window)
        {
            var choice = battlePass.PendingChoice;
            const float vipSecurityModalWidth = 510f;
            const float vipSecurityModalClientHeight = 204f;
            var width = Mathf.Min(vipSecurityModalWidth, window.width - 28f);
            var height = Mathf.Min(vipSecurityModalClientHeight, window.height - 16f);
            // The panel is centred on the window and capped at 28 px narrower and 16 px shorter
            // than it.
            var modal = new Rect(window.center.x - width * .5f, window.center.y - height * .5f, width, height);
            Rect(window, new Color(.02f, .015f, .045f, .82f)); Rect(modal, PassPanel); VipSkin09(modal, "frame-gold-border");
            PassLabel(new Rect(modal.x + 14f, modal.y + 4f, modal.width - 70f, 44f), PassText("Escolha o item do baú", "Choose one chest item"), 18, PassIvory, true);
            if (PassCloseButton(new Rect(modal.xMax - 49f, modal.y + 4f, 44f, 44f))) battlePass.CloseChoice();
            // At most two item cards are drawn, whatever the length of items.
            for (var index = 0; index < Mathf.Min(2, choice.items.Length); index++)
            {
                // Each card is half of the width left after margins and the gap. For example, a
                // 510 px modal gives cards 240.5 px wide, the second one starting 249.5 px to the
                // right of the first.
                var item = choice.items[index]; var card = new Rect(modal.x + 10f + index * (((modal.width - 29f) * .5f) + 9f), modal.y + 51f, (modal.width - 29f) * .5f, modal.height - 61f);
                Rect(card, PassSurface); VipSkin09(card, "plan-normal");
                var look = item == null ? null : CharSave.UnpackLook(item);
                var name = string.IsNullOrEmpty(item?.n) ? PassText("Equipamento", "Equipment") : Loc.T(item.n);
                PassLabel(new Rect(card.x + 7f, card.y + 3f, card.width - 14f, 28f), name, 15, PassIvory, true, TextAnchor.MiddleCenter, true);
                PassLabel(new Rect(card.x + 7f, card.y + 32f, card.width - 14f, 16f), PassText("Nível", "Level") + " " + (item != null ? item.ilvl : 0), 13, PassGold, false, TextAnchor.MiddleCenter);
                // Up to two stat lines from the unpacked item are shown, 15 px apart.
                if (look != null && look.stats.Count > 0) for (var stat = 0; stat < Mathf.Min(2, look.stats.Count); stat++) PassLabel(new Rect(card.x + 6f, card.y + 50f + 15 * stat, card.width - 12f, 15f), ItemTooltipData01.Format(look.stats[stat]), 12, PassMuted, false, TextAnchor.MiddleCenter);
                var chosen = choice.selected == index;
                // Once an item is selected, that card offers to resume delivery, and the other
                // reads "Not chosen".
                var actionLabel = chosen ? PassText("Retomar entrega", "Resume delivery") : choice.selected >= 0 ? PassText("Não escolhido", "Not chosen") : PassText("Receber", "Take item");
                // A card can act only when it has an item, no request is in flight, and either
                // nothing is chosen yet or it is the chosen card. Choosing is therefore a one-time
                // decision.
                if (PassButton(new Rect(card.x + 4f, card.yMax - MobileTouch, card.width - 8f, 44f), actionLabel, true, item != null && !battlePass.Busy && (choice.selected < 0 || chosen))) battlePass.Choose(index);
            }
        }

        /// <summary>
        /// Names a reward. Portuguese uses the server name when present; otherwise English text is
        /// built from the kind. A null reward gives an empty string.
        /// </summary>
        string PassRewardName(BattlePassClient.Reward reward)
        {
            if (reward == null) return "";
            if (Loc.Pt && !string.IsNullOrEmpty(reward.name)) return reward.name;
            switch (reward.kind)
            {
                case "gold": return GroupedCount(reward.amount) + " gold";
                case "xp": case "xp_boost": return "XP boost";
                case "drop": case "drop_boost": return "Equipment boost";
                // Rarity 3, 2 and 1 map to Legendary, Rare and Magic; any other value gives a
                // plain equipment chest.
                case "chest": return (reward.rarity == 3 ? "Legendary" : reward.rarity == 2 ? "Rare" : reward.rarity == 1 ? "Magic" : "Equipment") + " chest";
                case "skin": case "piece": return PassSlotName(reward.slot);
                default: return reward.name ?? "";
            }
        }

        string PassRewardDetail(BattlePassClient.Reward reward)
        {
            // A null reward or an unknown kind falls through to the season cosmetic text.
            switch (reward?.kind)
            {
                case "gold": return PassText("Ouro para o herói atual", "Gold for your current hero");
                case "chest": return PassText("Escolha um de dois itens da sua classe", "Choose one of two items for your class");
                case "xp": case "xp_boost": return PassText("Ative o bônus de XP em Missões", "Activate the XP boost in Missions");
                case "drop": case "drop_boost": return PassText("Carga de bônus de equipamento", "Equipment boost charge");
                case "skin": case "piece": return PassText("Visual para cada set adquirido", "Appearance for each purchased set");
                default: return PassText("Cosmético de temporada", "Season cosmetic");
            }
        }

        /// <summary>
        /// Chooses the status line. A known error code has its own message, any other non-null code
        /// gets a generic retry message, and with no error it reports payment waiting or the season
        /// timing.
        /// </summary>
        string PassStatus()
        {
            switch (battlePass.Error)
            {
                case "bag_full": return PassText("Mochila cheia. Sua recompensa está guardada.", "Bag full. Your reward is saved.");
                case "boost_already_active": return PassText("Já há um bônus de XP ativo nesta conta.", "This account already has an active XP boost.");
                case "choice_already_confirmed": return PassText("Escolha confirmada. Retome a entrega.", "Choice confirmed. Resume delivery.");
                case "price_changed": case "quote_expired": return PassText("Atualize a cotação para continuar.", "Refresh the quote to continue.");
                case "checkout_paused": return PassText("As compras do passe estão temporariamente pausadas.", "Battle Pass purchases are temporarily paused.");
                case "wrong_recipient": return PassText("Abra este baú com o herói que escolheu os itens.", "Open this chest with the hero who revealed its items.");
                case "checkout_in_progress": return PassText("Já há um pagamento pendente para a conta.", "Your account already has a pending checkout.");
                case "reward_sync_required": case "save_failed": return PassText("Sincronizando o herói. Reabra para tentar novamente.", "Syncing your hero. Reopen to try again.");
                case null: break;
                default: return PassText("Não foi possível concluir. Tente de novo.", "Could not complete the request. Try again.");
            }
            if (battlePass.WaitingForPayment) return PassText("Aguardando confirmação do pagamento", "Waiting for payment confirmation");
            // After the season start, the text depends on whether claims are still open, showing
            // the claim deadline if so.
            if (battlePass.Now >= battlePass.Current.startsAt) return battlePass.ClaimsOpen ? PassText("Resgate os prêmios até ", "Collect rewards by ") + PassDate(battlePass.Current.claimsEndAt) + "." : PassText("Temporada encerrada. Seus cosméticos continuam na mochila.", "Season ended. Your cosmetics stay in your skins inventory.");
            return PassText("A temporada ainda não começou.", "The season hasn't started yet.");
        }

        /// <summary>
        /// Formats a Unix millisecond timestamp as UTC. It uses invariant culture, so the English
        /// month names are fixed. Zero or negative values give an empty string, which PassLabel
        /// then skips.
        /// </summary>
        string PassDate(long timestamp)
        {
            if (timestamp <= 0) return "";
            var value = DateTimeOffset.FromUnixTimeMilliseconds(timestamp).UtcDateTime; return value.ToString(Loc.Pt ? "dd/MM HH:mm 'UTC'" : "MMM d HH:mm 'UTC'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Paints a label with one of three lazily loaded fonts and shrinks the font size until the
        /// text fits the area.
        /// </summary>
        void PassLabel(Rect area, string value, int size, Color color, bool bold = false, TextAnchor align = TextAnchor.MiddleLeft, bool wrap = false)
        {
            // Drawing happens only during Repaint, so the text fitting runs once per frame. Empty
            // text or an empty area draws nothing.
            if (area.width <= 0 || area.height <= 0 || string.IsNullOrEmpty(value) || Event.current.type != EventType.Repaint) return;
            // The flag is set before loading, so fonts are loaded once even if a load returns
            // null.
            if (!passFontsLoaded) { passFontsLoaded = true;
                passRegularFont = Resources.Load<Font>("JalsafenArt/BattlePass/Barlow-Regular"); passBoldFont = Resources.Load<Font>("JalsafenArt/BattlePass/Barlow-Bold"); passHeadingFont = Resources.Load<Font>("JalsafenArt/BattlePass/BarlowCondensed-Bold"); }
            var skin = VipGameStyle09(size, false, value, wrap, align);
            // Bold text at size 19 or above uses the condensed heading font.
            var font = bold ? size >= 19 ? passHeadingFont : passBoldFont : passRegularFont;
            // If any character other than newline is missing from the chosen font, it is dropped.
            // A null font also ends this loop.
            for (var index = 0; font && index < value.Length; index++) if (value[index] != '\n' && !font.HasCharacter(value[index])) { font = null; break; }
            // Without a loaded font, the fallback font is used, with FontStyle.Bold standing in
            // for the bold face.
            skin.font = font ? font : vipArtFinancialFallback09; skin.fontStyle = font ? FontStyle.Normal : (bold ? FontStyle.Bold : FontStyle.Normal); skin.normal.textColor = color;
            if (!wrap)
            {
                var text = new GUIContent(value);
                // Each pass lowers fontSize by one while the single-line text is still wider than
                // the area, and stops at 10.
                for (var candidate = size; candidate > 10 && skin.CalcSize(text).x > area.width; candidate--)
                    skin.fontSize = candidate - 1;
            }
            else
            {
                var text = new GUIContent(value);
                // When wrapping, the fit is by height at the area's width, again stopping at size
                // 10.
                for (var candidate = size; candidate > 10 && skin.CalcHeight(text, area.width) > area.height; candidate--)
                    skin.fontSize = candidate - 1;
            }
            GUI.Label(area, value, skin);
        }

        /// <summary>
        /// Draws a skinned button with its label. It returns true only when it is enabled and
        /// clicked this frame.
        /// </summary>
        bool PassButton(Rect area, string label, bool primary = false, bool enabled = true)
        {
            // The skin name gets a suffix: disabled wins over hover, and hover follows the mouse
            // position.
            var state = (!enabled) ? ".disabled" : (area.Contains(mouse) ? ".hover" : "");
            var skin = (primary ? "button-primary" : "button-secondary") + state;
            // Buttons narrower than 74 px use size 12 text. The label wraps only when it contains
            // a line break.
            VipSkin09(area, skin); PassLabel(PassInset(area, 4f), label, area.width < 74f ? 12 : 15, enabled ? PassIvory : PassMuted, true, TextAnchor.MiddleCenter, !string.IsNullOrEmpty(label) && label.IndexOf('\n') >= 0);
            // A disabled button returns without calling PassClick, so the click stays available to
            // other controls.
            return enabled && PassClick(area);
        }
        bool PassCloseButton(Rect area) { VipSkin09(area, "close"); PassLabel(new Rect(area.x, area.y - 1f, area.width, area.height), "×", 27, PassIvory, true, TextAnchor.MiddleCenter); return PassClick(area); }
        /// <summary>
        /// The click counts only for the left button, inside the area and with GUI enabled.
        /// Clearing clicked makes one press trigger one control.
        /// </summary>
        bool PassClick(Rect area) { if (!GUI.enabled || !clicked || clickButton != 0 || !area.Contains(mouse)) return false; clicked = false; return true; }

        void PassBar(Rect area, float ratio)
        {
            Rect(area, PassSelection);
            // The ratio is clamped to 0..1, so the fill never leaves the bar.
            Rect(new Rect(area.x, area.y, area.width * Mathf.Clamp01(ratio), area.height), PassGold);
        }

        Texture2D PassArt(string name) { return PassTexture("JalsafenArt/BattlePass/" + name); }
        Texture2D PassTexture(string path)
        {
            // Failed loads are cached as null too, so a missing texture isn't looked up again
            // every frame.
            if (!passArt.TryGetValue(path, out var texture)) { texture = Resources.Load<Texture2D>(path); passArt[path] = texture; }
            return texture;
        }
        static Rect PassInset(Rect r, float p) { return new Rect(r.x + p, r.y + p, r.width - p * 2, r.height - p * 2); }
        /// <summary>
        /// Draws a texture cropped to fill the area without stretching. It trims the wider or the
        /// taller axis of uv, and centerY sets where the vertical trim is taken.
        /// </summary>
        static void PassCrop(Rect area, Texture texture, Rect uv, float centerY)
        {
            if (!texture || Event.current.type != EventType.Repaint || area.width <= 0 || area.height <= 0) return;
            var target = area.width / area.height;
            var source = texture.width * uv.width / (texture.height * uv.height);
            // For example, a 200 by 100 texture with full uv has source aspect 2. A square area
            // has target 1, so the width becomes 0.5, centred at x 0.25.
            if (target < source) { var width = uv.width * target / source; uv.x += (uv.width - width) * .5f; uv.width = width; }
            else { var height = uv.height * source / target; uv.y += (uv.height - height) * centerY; uv.height = height; }
            GUI.DrawTextureWithTexCoords(area, texture, uv, true);
        }
        /// <summary>
        /// The store-link check is read once and cached in passExternalCheckout.
        /// </summary>
        bool PassExternalCheckout { get { passExternalCheckout ??= Entitlements.CanLinkToStore; return passExternalCheckout.Value; } }

        /// <summary>
        /// Draws the set collection: a header, the set cards, and a footer whose action views an
        /// owned set or starts buying the selected one.
        /// </summary>
        void DrawPassSets(Rect area)
        {
            var header = new Rect(area.x, area.y, area.width, 34f);
            PassLabel(PassInset(header, 3f), PassText("Coleção da temporada", "Season collection"), 22, PassIvory, true);
            // The footer is at most 53 px or 40% of the area, and the card stage takes the rest,
            // never less than 1 px.
            var footerHeight = Mathf.Min(53f, area.height * .4f);
            var stage = new Rect(area.x, header.yMax + 1f, area.width, Mathf.Max(1f, area.height - 36f - footerHeight));
            DrawPassSetCards(stage, false);
            var footer = new Rect(area.x, area.yMax - footerHeight, area.width, footerHeight); Rect(footer, PassSelection);
            var actionWidth = Mathf.Min(165f, footer.width * .4f);
            var actionArea = new Rect(footer.xMax - actionWidth - 2f, footer.y + (footer.height - 44f) * .5f, actionWidth, 44f);
            var owned = battlePass.HasSet(PassSetKeys[passSetIndex]);
            var note = owned ? PassText("Suas peças ficam na mochila de skins.", "Your pieces are in the skins inventory.") : PassText("O capacete chega primeiro. As demais peças são liberadas ao avançar.", "Unlock the helm first, then earn each piece as you advance.");
            PassLabel(new Rect(footer.x + 8f, footer.y + 3f, actionArea.x - footer.x - 14f, footer.height - 6f), note, 14, PassIvory, wrap: true);
            // The button is enabled when the set is owned, or when external checkout is available
            // while the season is active.
            if (PassButton(actionArea, owned ? PassText("Ver no inventário", "View in inventory") : PassText("Escolher set", "Choose set"), true, owned || (PassExternalCheckout && battlePass.SeasonActive)))
            {
                if (owned) OpenPassSetInventory(passSetIndex);
                else
                {
                    // The quote is reset only when Add reports that this set's key was newly added
                    // to passSets.
                    if (passSets.Add(PassSetKeys[passSetIndex])) battlePass.ResetQuote();
                    // The shop opens on its first page.
                    passShopPage = 0; SelectPassTab(PassTab.Shop);
                }
            }
        }
    }
}
