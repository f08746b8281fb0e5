/*
 * Reports a commit: done flag, stage, zone, failure text, saved count, and rollback failures and
 * note.
 */
namespace WeaponsOfMassDestruction
{
    public struct CommitResult
    {
        public bool Done;
        public string Stage;
        public string Zone;
        public string Failure;
        public int Saved;
        public int RollbackFailures;
        public string RollbackNote;
    }
}
