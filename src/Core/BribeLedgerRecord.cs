/*
 * Holds a player id with two outcome flags for the bribe ledger.
 */
namespace ItsThePolice.Core
{
    /// <summary>
    /// One player's entry in the bribe ledger.
    /// </summary>
    public sealed class BribeLedgerRecord
    {
        public ulong Player;
        public bool Used;
        public bool Failed;
    }
}
