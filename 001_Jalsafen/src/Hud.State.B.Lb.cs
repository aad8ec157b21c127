using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// The leaderboard ids the server keeps (Online.Submit / Online.FetchBoard), one tab each,
        /// in Online.BoardTitle's order. "daily" is the Daily Gauntlet, which has no today split.
        /// </summary>
        static readonly string[] lbBoards = { "level", "rares", "style", "daily", "bosses", "feats" };
    }
}
