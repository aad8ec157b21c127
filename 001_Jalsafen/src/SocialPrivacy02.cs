namespace Jalsafen
{
    /// <summary>
    /// The privacy page's fixed tables (social 02): its three sections and the icon of each of
    /// the four switches, in the order SocialPrivacyValue02 reads them (inspect, friend requests,
    /// party invites, presence). Icon keys are SocialArt02 keys that SocialArt01 also holds, so
    /// the fallback art has them too.
    /// </summary>
    public static class SocialPrivacy02
    {
        public static readonly string[] SocialPrivacySections02 = { "Preferences", "Blocked players", "Muted players" };
        public static readonly string[] SocialPrivacyArt02 = { "inspect", "friend", "social", "live" };
    }
}
