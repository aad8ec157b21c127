namespace Jalsafen
{
    /// <summary>Ability slots of Player.abilities that code names directly (Player.Request: 6 is
    /// the counter, bound to F).</summary>
    public static class SkillSlot
    {
        public const int Counter = 6;
    }
}
