/*
 * Draws the name plate shown above a hero in the HUD and works out the leaderboard rank it shows.
 * RefreshHeroPlateRanks fetches the all-time "level" board at most once a minute, or sooner after
 * Online.LastPost grows, and caches it for the signed-in account. HeroPlateRank prefers a rank
 * supplied by the room and otherwise uses that cache while it is under 90 seconds old.
 * OwnHeroPlateRank passes in the local player's server rank when it applies. DrawHeroPlate lays
 * out an optional rank badge, the name, the level and an optional VIP tag, tinted by class, and
 * returns the plate's rect.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        void RefreshHeroPlateRanks()
        {
            // No fetching in local art review or validation mode, or when there is no Online
            // instance.
            if (Online.LocalArtReview || ArtAssets.ValidationMode || !Online.I) return;
            string account = Online.SignedIn ? Online.UserName ?? "" : "";
            // On an account change the old board is dropped and heroRankRequest is bumped, so a
            // callback still pending for the previous account fails its request check. Setting
            // heroRankNext to 0 lets a fetch start at once.
            if (heroRankAccount != account)
            {
                heroRankAccount = account;
                heroRankBoard = null;
                heroRankLoading = false;
                heroRankNext = 0f;
                heroRankAt = -999f;
                heroRankRequest++;
            }
            // A fetch starts only when none is pending and either the 60-second window has passed
            // or a newer post has happened since the last fetch.
            if (heroRankLoading || (Time.unscaledTime < heroRankNext && Online.LastPost <= heroRankSeenPost)) return;
            // Inside an IMGUI pass only the Repaint event may start a fetch. Outside OnGUI,
            // Event.current is null and the code goes on.
            if (Event.current != null && Event.current.type != EventType.Repaint) return;
            heroRankLoading = true;
            heroRankNext = Time.unscaledTime + 60f;
            heroRankSeenPost = Online.LastPost;
            // Each fetch gets a new id, and only the callback holding the latest id is applied.
            int request = ++heroRankRequest;
            Online.FetchBoard("level", false, board =>
            {
                // Unity's bool check on `this` is false once the HUD is destroyed, so late
                // callbacks do nothing.
                if (!this || request != heroRankRequest) return;
                heroRankLoading = false;
                string current = Online.SignedIn ? Online.UserName ?? "" : "";
                // The board belongs to an account that is no longer signed in, so it is discarded.
                // The account-change reset then allows a new fetch.
                if (current != account) return;
                // Only an error-free all-time "level" board is kept. Otherwise the cache is
                // cleared and heroRankAt is set to -999 so the board reads as stale.
                bool usable = board != null && board.board == "level" && board.period == "all"
                    && string.IsNullOrEmpty(board.error);
                heroRankBoard = usable ? board : null;
                heroRankAt = usable ? Time.unscaledTime : -999f;
            });
        }

        internal int OwnHeroPlateRank()
        {
            string account = Online.UserName;
            if (!Online.SignedIn || string.IsNullOrEmpty(account)) return 0;
            // The server rank is used only while connected and only for the same account, compared
            // without case. Otherwise 0 sends HeroPlateRank to the fetched board.
            bool ownServerRank = Net.Connected
                && string.Equals(Net.MyLeaderboardAccount, account, StringComparison.OrdinalIgnoreCase);
            return HeroPlateRank(account,
                ownServerRank ? Net.MyLeaderboardRank : 0,
                true);
        }

        /// <summary>
        /// 0 means no rank, which makes DrawHeroPlate leave out the rank badge.
        /// </summary>
        int HeroPlateRank(string account, int roomRank, bool self = false)
        {
            if (self && !Online.SignedIn) return 0;
            // A positive room rank wins over the cached board.
            if (roomRank > 0) return roomRank;
            string current = Online.SignedIn ? Online.UserName ?? "" : "";
            // The cache counts only if it was fetched for the current account.
            if (!string.Equals(heroRankAccount, current, StringComparison.OrdinalIgnoreCase)) return 0;
            // A board fetched at t=100 serves ranks through t=190 and is ignored after that.
            if (string.IsNullOrEmpty(account) || heroRankBoard == null
                || Time.unscaledTime - heroRankAt > 90f) return 0;
            // For the local player, the board's "me" entry is checked before the top rows.
            var rank = heroRankBoard.me;
            if (self && rank != null && rank.rank > 0
                && string.Equals(rank.name, account, StringComparison.OrdinalIgnoreCase))
                return rank.rank;
            // Otherwise the top rows are scanned for a case-insensitive name match with a positive
            // rank.
            if (heroRankBoard.top != null)
                foreach (var row in heroRankBoard.top)
                    if (row != null && row.rank > 0
                        && string.Equals(row.name, account, StringComparison.OrdinalIgnoreCase)) return row.rank;
            return 0;
        }

        static Color HeroPlateAccent(PlayerClass cls)
        {
            switch (cls)
            {
                case PlayerClass.Awakened: return Art.Hex("ff8a6c");
                case PlayerClass.Soulreaper: return Art.Hex("8fe8d2");
                case PlayerClass.Duelist: return Art.Hex("b6a0e0");
                case PlayerClass.Warrior: return Art.Hex("e2ad79");
                case PlayerClass.Ranger: return Art.Hex("85c992");
                default: return Art.Hex("e5cb8b");
            }
        }

        Vector2 HeroPlateAnchor(Vector3 origin, HumanoidRig rig)
        {
            // The anchor sits 2.55 units above origin, and its x follows the rig's head when there
            // is one.
            Vector2 p = ToGUI(origin + Vector3.up * 2.55f);
            if (rig && rig.head) p.x = ToGUI(rig.head.position).x;
            return p;
        }

        Rect DrawHeroPlate(Vector2 at, string hero, int level, PlayerClass cls, float alpha, int rank,
            bool self = false, bool vip = false, bool raw = false)
        {
            // Raw applies only to a supplied name. When the class name stands in, raw is dropped.
            if (string.IsNullOrWhiteSpace(hero)) raw = false;
            hero = SafeText(string.IsNullOrWhiteSpace(hero) ? cls.ToString() : hero)
                .Trim().Replace('\n', ' ').Replace('\r', ' ');
            // Names over 16 characters become 15 characters plus ".". A 20-character name comes
            // out as 16.
            if (hero.Length > 16) hero = hero.Substring(0, 15) + ".";
            string name = hero.ToUpperInvariant();
            string levelText = "LV " + Mathf.Max(1, level);
            if (raw) name = Loc.Raw(name);
            float nameSize = PixelFont.Width(name, 1.5f);
            float levelSize = PixelFont.Width(levelText, 1.25f);
            string rankText = rank > 0 ? "RANK " + rank : "";
            float rankBoxW = rank > 0 ? PixelFont.Width(rankText, 1.25f) + 21f : 0f;
            float rankGap = rank > 0 ? rankBoxW + 7f : 0f;
            // The name is centred on at.x. The rank badge widens the box to the left by rankGap,
            // so the name stays centred whether or not there is a rank.
            float x = Mathf.Round(at.x - nameSize * .5f);
            // The 30 pixels of padding are 8 before the first element, 10 between name and level,
            // and 12 at the right end.
            float w = nameSize + levelSize + rankGap + 30f;
            Rect box = new Rect(x - rankGap - 8f, Mathf.Round(at.y - 23f), w, 23f);
            Color accent = HeroPlateAccent(cls);
            Color back = new Color(0.025f, 0.03f, 0.045f, .78f * alpha);
            // The two overlapping fills leave 2-pixel notched corners.
            Rect(new Rect(box.x + 2, box.y, box.width - 4, box.height), back);
            Rect(new Rect(box.x, box.y + 2, box.width, box.height - 4), back);
            Rect(new Rect(box.x + 2, box.y, box.width - 4, 1), new Color(accent.r, accent.g, accent.b, .45f * alpha));
            Rect(new Rect(box.x + 2, box.yMax - 1, box.width - 4, 1), new Color(0, 0, 0, .6f * alpha));
            Rect(new Rect(box.x, box.y + 3, 2, box.height - 6), new Color(accent.r, accent.g, accent.b, .8f * alpha));
            float lx = box.x + 8f;
            if (rank > 0)
            {
                // Ranks 1, 2 and 3 get gold, silver and bronze tints, and every other rank gets
                // blue.
                Color medal = rank == 1 ? Art.Hex("f6d372") : rank == 2 ? Art.Hex("d4deeb")
                    : rank == 3 ? Art.Hex("daa271") : Art.Hex("9fc4ff");
                medal.a = alpha;
                Rect rankBox = new Rect(lx - 4, box.y + 3, rankBoxW, box.height - 6);
                Rect(rankBox, new Color(medal.r * .2f, medal.g * .2f, medal.b * .2f, .92f * alpha));
                Rect(new Rect(rankBox.x, rankBox.y, rankBox.width, 1), new Color(medal.r, medal.g, medal.b, .7f * alpha));
                Rect(new Rect(rankBox.x, rankBox.yMax - 1, rankBox.width, 1), new Color(medal.r, medal.g, medal.b, .3f * alpha));
                float ix = rankBox.x + 3f;
                // Ranks 1–3 get a ribboned medal icon, and other ranks get a different icon drawn
                // in the same tint.
                if (rank <= 3)
                {
                    Rect(new Rect(ix + 2, box.y + 4, 2, 5), new Color(.7f, .22f, .23f, alpha));
                    Rect(new Rect(ix + 5, box.y + 4, 2, 5), new Color(.22f, .34f, .66f, alpha));
                    Rect(new Rect(ix + 1, box.y + 9, 7, 7), new Color(0, 0, 0, alpha));
                    Rect(new Rect(ix + 2, box.y + 8, 5, 9), medal);
                    Rect(new Rect(ix, box.y + 10, 9, 5), medal);
                    Rect(new Rect(ix + 2, box.y + 10, 2, 2), new Color(1, 1, 1, .8f * alpha));
                }
                else
                {
                    Rect(new Rect(ix + 1, box.y + 6, 7, 4), medal);
                    Rect(new Rect(ix + 2, box.y + 10, 5, 2), medal);
                    Rect(new Rect(ix, box.y + 7, 1, 2), medal);
                    Rect(new Rect(ix + 8, box.y + 7, 1, 2), medal);
                    Rect(new Rect(ix + 4, box.y + 12, 1, 2), medal);
                    Rect(new Rect(ix + 2, box.y + 14, 5, 2), medal);
                    Rect(new Rect(ix + 2, box.y + 7, 1, 2), new Color(1, 1, 1, .75f * alpha));
                }
                PixelFont.Draw(ix + 13f, box.y + 7f, rankText, 1.25f, medal, false, true, true);
                lx = box.x + 8f + rankGap;
            }
            // The local player's name is lightened from the class accent so it stands out.
            Color heroC = self ? Color.Lerp(accent, Color.white, .6f) : Art.Hex("f0eadd");
            heroC.a = alpha;
            PixelFont.Draw(lx, box.y + 6f, name, 1.5f, heroC, false, true, true);
            lx += nameSize + 10f;
            PixelFont.Draw(lx, box.y + 7f, levelText, 1.25f, new Color(accent.r, accent.g, accent.b, alpha),
                false, true, true);
            if (vip)
            {
                float badgeW = PixelFont.Width("VIP", 1.4f) + 10f;
                // The VIP badge overhangs the plate's top-right corner by 4 pixels to the right
                // and 10 pixels up.
                Rect badge = new Rect(Mathf.Round(box.xMax - badgeW + 4f), box.y - 10f, badgeW, 14f);
                Rect(badge, new Color(.29f, .17f, .52f, .95f * alpha));
                Rect(new Rect(badge.x, badge.y, badge.width, 1), new Color(.95f, .8f, .45f, alpha));
                PixelFont.Draw(badge.center.x, badge.y + 3f, "VIP", 1.4f,
                    new Color(.98f, .88f, .55f, alpha), true, true, true);
            }
            // The returned rect covers the plate only and leaves out the VIP badge overhang.
            return box;
        }
    }
}
