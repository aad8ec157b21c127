using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Review fixture for the chat panel: while active, the panel reads chat09Fixture and
        /// chat09Draft instead of Net.Chat and the live draft; while it is being drawn, input,
        /// focus and fading are left out. Both are off in play.
        /// </summary>
        bool chat09FixtureActive;
        bool chat09DrawingFixture;
        readonly List<Net.ChatLine> chat09Fixture = new List<Net.ChatLine>();
    }
}
