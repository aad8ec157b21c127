using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// The stream entry's three steps, in the order of their art (connect chain, broadcast
        /// signal, game control). The mobile bodies fit one short line.
        /// </summary>
        static readonly string[] StreamEntryStepTitles01 = { "Connect", "Go live", "Play" };
        static readonly string[] StreamEntryStepBodies01 =
        {
            "Link your Twitch or Kick channel below.",
            "Start streaming DrariRa on that channel.",
            "Play while you are live to earn the streamer bonuses."
        };
        static readonly string[] StreamEntryMobileStepBodies01 = { "Link a channel.", "Stream DrariRa.", "Earn bonuses." };

        /// <summary>
        /// The stream totem's detail lines, each following the number it describes:
        /// "+5% XP from every kill", "Mythic drop chance x1.10 (a 10% chance becomes 11%)".
        /// </summary>
        const string StreamTotemXpPhrase = "% XP from every kill";
        const string StreamTotemMythicPhrase = "Mythic drop chance x";
        const string StreamTotemActivePhrase = "Active while you are live on stream.";
    }
}
