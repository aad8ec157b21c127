/*
 * Holds the shared loot pity counter in one static journal behind a thin facade; every member
 * forwards to SharedLootPityJournal, and SharedLootPitySave carries a captured checkpoint back to
 * AcknowledgeSave.
 */
namespace Jalsafen
{
    public readonly struct SharedLootPitySave
    {
        public readonly int revision, sequence;
        public readonly string receipt, epoch;
        /// <summary>
        /// Parameters map by position: checkpoint to revision, seal to receipt, personalEpoch to
        /// epoch and personalSequence to sequence.
        /// </summary>
        public SharedLootPitySave(int checkpoint, string seal, string personalEpoch, int personalSequence)
        {
            revision = checkpoint; receipt = seal; epoch = personalEpoch; sequence = personalSequence;
        }
    }

    public static class SharedLootPity
    {
        private static readonly SharedLootPityJournal journal = new SharedLootPityJournal();
        /// <summary>
        /// Setting Value goes through the journal's PersonalSet rather than a plain store.
        /// </summary>
        public static int Value { get { return journal.Value; } set { journal.PersonalSet(value); } }
        public static int Revision { get { return journal.Revision; } }
        public static string Receipt { get { return journal.Receipt; } }
        public static string Epoch { get { return journal.Epoch; } }
        public static int Sequence { get { return journal.Sequence; } }
        public static bool Blocked { get { return journal.Blocked; } }
        public static void Bind(int counter, int revision, string receipt, string epoch)
        {
            journal.Bind(counter, revision, receipt, epoch);
        }
        public static void Restore(int value) { journal.RestoreValue(value); }
        public static bool Accept(int counter, int revision, string receipt, string epoch, int sequence)
        {
            return journal.Accept(counter, revision, receipt, epoch, sequence);
        }
        public static bool AcknowledgeSave(int revision, string receipt, string epoch, int sequence)
        {
            return journal.AcknowledgeSave(revision, receipt, epoch, sequence);
        }
        public static SharedLootPitySave Capture() { return journal.Capture(); }
        /// <summary>
        /// Unpacks a checkpoint taken by Capture into the four-argument overload.
        /// </summary>
        public static bool AcknowledgeSave(SharedLootPitySave value)
        {
            return journal.AcknowledgeSave(value.revision, value.receipt, value.epoch, value.sequence);
        }
    }
}
