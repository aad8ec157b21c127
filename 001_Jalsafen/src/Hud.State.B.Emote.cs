using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// The five emotes, by id (keys 1 to 5): the waving hand, the "GG" with confetti, the
        /// exclamation mark, the heart and the arrow. Names are drawn in the pixel font, colours
        /// are each emote art's main colour, verbs finish the chat line "You ..." / "Name ...".
        /// </summary>
        public static readonly string[] EmoteNames = { "WAVE", "GG", "ALERT", "LOVE", "GO" };
        static readonly string[] EmoteHex = { "ffd98a", "8affc0", "ff5a5a", "ff4d7a", "6ff3ff" };
        static readonly string[] EmoteVerbs = { "waves hello.", "says good game!", "calls for attention!", "sends some love.", "says let's go!" };
        static readonly string[] EmoteVerbsYou = { "wave hello.", "say good game!", "call for attention!", "send some love.", "say let's go!" };
        static readonly GameInput.K[] EmoteKeys = { GameInput.K.N1, GameInput.K.N2, GameInput.K.N3, GameInput.K.N4, GameInput.K.N5 };
    }
}
