namespace Jalsafen
{
    /// <summary>
    /// Whether the VIP-aura entry news may open for the current player: it needs an identity,
    /// a known entitlement that is not paid VIP, evidence about the campaign, an active
    /// campaign, and it opens at most once per run of the game (ResetExecution starts a run).
    /// </summary>
    public sealed class AuraEntryNewsPolicy05
    {
        public enum Decision
        {
            Ready,
            NoIdentity,
            EntitlementUnknown,
            PaidVip,
            NoEvidence,
            Inactive,
            AlreadyShown
        }

        bool shownThisRun;

        /// <summary>The checks run in order and the first that fails names the decision.</summary>
        public Decision Evaluate(bool hasIdentity, bool entitlementKnown, bool paidVip, bool hasEvidence, bool active)
        {
            if (!hasIdentity) return Decision.NoIdentity;
            if (!entitlementKnown) return Decision.EntitlementUnknown;
            if (paidVip) return Decision.PaidVip;
            if (!hasEvidence) return Decision.NoEvidence;
            if (!active) return Decision.Inactive;
            return shownThisRun ? Decision.AlreadyShown : Decision.Ready;
        }

        /// <summary>The news opened; later evaluations in this run answer AlreadyShown.</summary>
        public void MarkShown() { shownThisRun = true; }

        /// <summary>A new run of the game: the news may open again.</summary>
        public void ResetExecution() { shownThisRun = false; }
    }
}
