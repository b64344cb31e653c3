/*
 * Keeps a crash-safe record of a shop's rerolled apparel stock, along with the rules for
 * rerolling. PoliceApparelLedger writes each record through a temporary file, swaps it in with a
 * backup and reads it back; Recover later picks the copy that matches the save's hashes.
 * ApparelPersistenceState tracks a purchase still awaiting verified persistence and spaces its
 * retries. ApparelRerollGate serializes and rate-limits reroll requests, and PoliceApparelPolicy
 * holds the pure checks for price, distance, display placement and choice of a different cosmetic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace ItsThePolice
{
    public sealed class ApparelStockRecord
    {
        public string Slot; public int CosmeticId; public bool Purchased;
        public ApparelStockRecord Copy()
        { return new ApparelStockRecord { Slot = Slot, CosmeticId = CosmeticId, Purchased = Purchased }; }
    }
    /// <summary>
    /// Snapshot for one scope. NativeHash may be empty, LogicalHash must be a lowercase hex digest,
    /// and Revision orders competing copies in Recover.
    /// </summary>
    public sealed class ApparelSaveRecord
    {
        public string Scope; public string NativeHash; public string LogicalHash;
        public int Revision; public List<ApparelStockRecord> Stock = new List<ApparelStockRecord>();
    }
    public sealed class PoliceApparelLedger
    {
        const int Format = 1; readonly string root;
        public PoliceApparelLedger(string directory)
        { if (string.IsNullOrEmpty(directory)) throw new ArgumentException("Apparel companion directory is required."); root = Path.GetFullPath(directory); }
        public static string Hash(string value)
        { return HashBytes(Encoding.UTF8.GetBytes(value ?? "")); }
        public static string HashBytes(byte[] value)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// The file name is the first 32 hex characters of the scope's SHA-256, so any scope maps
        /// to a fixed-length name. Pending and committed copies differ only in extension.
        /// </summary>
        string PathFor(string scope, bool pending)
        { return Path.Combine(root, Hash(scope).Substring(0, 32) + (pending ? ".pending" : ".stock")); }
        /// <summary>
        /// Writes to a uniquely named temporary file flushed to disk before it replaces the target,
        /// so a crash leaves either the old file or the complete new one. File.Replace keeps the
        /// previous target as a .backup file.
        /// </summary>
        public void Write(ApparelSaveRecord value, bool pending)
        {
            Validate(value); Directory.CreateDirectory(root); var file = PathFor(value.Scope, pending);
            var temporary = Path.Combine(root, "write-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var writer = new BinaryWriter(stream, Encoding.UTF8))
                {
                    // ReadFile must read the fields in exactly this order; a null native hash is
                    // written as empty.
                    writer.Write(Format); writer.Write(value.Scope); writer.Write(value.NativeHash ?? "");
                    writer.Write(value.LogicalHash); writer.Write(value.Revision); writer.Write(value.Stock.Count);
                    foreach (var record in value.Stock)
                    { writer.Write(record.Slot); writer.Write(record.CosmeticId); writer.Write(record.Purchased); }
                    writer.Flush(); stream.Flush(true);
                }
                if (File.Exists(file)) File.Replace(temporary, file, file + ".backup");
                else File.Move(temporary, file);
                // Reads the swapped-in file back and compares every field, so a mismatched result
                // throws instead of returning normally.
                var check = Read(value.Scope, pending);
                if (check == null || check.LogicalHash != value.LogicalHash || check.NativeHash != (value.NativeHash ?? "")
                    || check.Revision != value.Revision || check.Stock.Count != value.Stock.Count)
                    throw new IOException("Apparel companion readback did not match.");
                for (var index = 0; index < value.Stock.Count; index++)
                    if (check.Stock[index].Slot != value.Stock[index].Slot
                        || check.Stock[index].CosmeticId != value.Stock[index].CosmeticId
                        || check.Stock[index].Purchased != value.Stock[index].Purchased)
                        throw new IOException("Apparel stock readback did not match.");
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        public ApparelSaveRecord Read(string scope, bool pending)
        { return ReadFile(scope, PathFor(scope, pending)); }
        /// <summary>
        /// Returns null only for an absent file; a present but malformed one throws. The scope
        /// comparison rejects a file whose truncated-hash name matches but belongs to another
        /// scope.
        /// </summary>
        static ApparelSaveRecord ReadFile(string scope, string file)
        {
            if (!File.Exists(file)) return null;
            using (var stream = File.OpenRead(file)) using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                if (stream.Length > 32768L || reader.ReadInt32() != Format) throw new InvalidDataException("Unsupported apparel companion file.");
                var value = new ApparelSaveRecord { Scope = reader.ReadString(), NativeHash = reader.ReadString(),
                    LogicalHash = reader.ReadString(), Revision = reader.ReadInt32() };
                var count = reader.ReadInt32(); if (count < 0 || count > PoliceApparelPolicy.MaximumStock) throw new InvalidDataException("Invalid apparel stock count.");
                for (var index = 0; index < count; index++) value.Stock.Add(new ApparelStockRecord
                { Slot = reader.ReadString(), CosmeticId = reader.ReadInt32(), Purchased = reader.ReadBoolean() });
                if (stream.Position != stream.Length || value.Scope != scope) throw new InvalidDataException("Invalid apparel companion scope.");
                Validate(value); return value;
            }
        }
        /// <summary>
        /// Tries the committed copy when both hashes match, then the pending copy, then the pending
        /// file's backup. Each fallback must match the logical hash and have a higher revision than
        /// the committed copy, and the result is null otherwise. Example: committed revision 4 with
        /// a stale native hash and pending revision 5 with a matching logical hash returns the
        /// pending copy.
        /// </summary>
        public ApparelSaveRecord Recover(string scope, string nativeHash, string logicalHash)
        {
            var pending = Read(scope, true); var swapped = Read(scope, false);
            if (swapped != null && swapped.NativeHash == nativeHash && swapped.LogicalHash == logicalHash) return swapped;
            if (pending != null && pending.LogicalHash == logicalHash && (swapped == null || pending.Revision > swapped.Revision)) return pending;
            var backup = ReadFile(scope, PathFor(scope, true) + ".backup");
            return backup != null && backup.LogicalHash == logicalHash && (swapped == null || backup.Revision > swapped.Revision) ? backup : null;
        }
        public static void Validate(ApparelSaveRecord value)
        {
            if (value == null || string.IsNullOrEmpty(value.Scope) || value.Scope.Length > 256 || value.Revision < 0
                || value.Stock == null || value.Stock.Count > PoliceApparelPolicy.MaximumStock || !Digest(value.LogicalHash)
                || !string.IsNullOrEmpty(value.NativeHash) && !Digest(value.NativeHash)) throw new InvalidDataException("Invalid apparel companion metadata.");
            var slots = new HashSet<string>(StringComparer.Ordinal);
            foreach (var record in value.Stock)
                if (record == null || string.IsNullOrEmpty(record.Slot) || record.Slot.Length > 96
                    || !slots.Add(record.Slot) || record.CosmeticId <= 0) throw new InvalidDataException("Invalid apparel stock record.");
        }
        /// <summary>
        /// Accepts exactly 64 lowercase hex characters, the form Hash produces; uppercase is
        /// rejected.
        /// </summary>
        static bool Digest(string value)
        { if (value == null || value.Length != 64) return false; foreach (var character in value)
            if (!(character >= '0' && character <= '9') && !(character >= 'a' && character <= 'f')) return false; return true; }
    }
    /// <summary>
    /// The unknown hold blocks retries and is cleared only by Reset.
    /// </summary>
    public sealed class ApparelPersistenceState
    {
        public const int MaximumRetries = 6;
        bool pending; bool unknown; int attempts; double next;
        public bool Held { get { return pending || unknown; } }
        public bool KnownPurchasePending { get { return pending; } }
        public bool UnknownHeld { get { return unknown; } }
        public int Attempts { get { return attempts; } }
        public void Reset(string currentScope)
        { scope = currentScope ?? ""; pending = unknown = false; attempts = 0; next = 0; }
        public void MarkKnownPurchase(string currentScope)
        {
            if (string.IsNullOrEmpty(currentScope) || currentScope != scope) throw new InvalidOperationException("Purchase persistence scope changed.");
            // Marking again while already pending keeps the current attempt count and backoff.
            if (!pending) { pending = true; attempts = 0; next = 0; }
        }
        public void HoldUnknown() { unknown = true; }
        /// <summary>
        /// The backoff doubles up to a cap of 30 in the units of now: attempts 1 to 5 wait 2, 4, 8,
        /// 16 and 30, and there is no seventh attempt.
        /// </summary>
        public bool BeginRetry(string currentScope, double now)
        { if (!pending || unknown || currentScope != scope || attempts >= MaximumRetries || double.IsNaN(now) || double.IsInfinity(now)
            || now < 0 || now < next) return false; attempts++; next = now + Math.Min(30, Math.Pow(2, attempts)); return true; }
        public bool Verified(string currentScope)
        { if (currentScope != scope || !pending) return false; pending = false; attempts = 0; next = 0; return true; }
        string scope = "";
    }
    public static class PoliceApparelPolicy
    {
        public const long RerollPrice = 2L; public const float RequestInterval = 1.0F; public const double MaximumDistance = 3.5;
        public const int MaximumStock = 64; public const int AddedDisplays = 4; public const int TotalFloorDisplays = 8;
        public const double LeftColumn = -6.595834; public const double RightColumn = -3.165834; public const double BackRow = 13.57583;
        public const double RowSpacing = 1.8; public const double PodiumRadius = 0.56;
        public const double MinimumX = -7.2; public const double MaximumX = -2.55; public const double MinimumZ = 7.6; public const double MaximumZ = 14.2;
        /// <summary>
        /// Odd slots go to the right column and even slots to the left, and each pair steps one row
        /// forward. Slot 3 is in the right column at z 13.57583 - 1.8 = 11.77583.
        /// </summary>
        public static float Column(int slot) { return (float)((slot & 1) != 0 ? RightColumn : LeftColumn); }
        public static float Row(int slot) { return (float)(BackRow - (slot / 2) * RowSpacing); }
        /// <summary>
        /// With the full 0.56 radius, slot 7 sits at z 8.17583, so its near edge at 7.61583 just
        /// clears MinimumZ 7.6.
        /// </summary>
        public static bool PlacementValid(int slot, double radius)
        {
            return slot >= 0 && slot < TotalFloorDisplays && Finite(radius) && radius > 0 && radius <= PodiumRadius
                && Column(slot) - radius >= MinimumX && Column(slot) + radius <= MaximumX
                && Row(slot) - radius >= MinimumZ && Row(slot) + radius <= MaximumZ;
        }
        public static bool IsEligible(bool ownedShopStock, bool serverSpawned, bool interactable, bool held, bool pocket, bool checkout, bool purchased)
        { return ownedShopStock && serverSpawned && interactable && !held && !pocket && !checkout && !purchased; }
        public static bool CanReroll(bool enabled, bool server, bool homeReady, bool senderOwned, bool unlocked, bool busy,
            long tickets, int stock, double distance, double now, double next)
        {
            return enabled && server && homeReady && senderOwned && unlocked && !busy && tickets >= RerollPrice
                && stock > 0 && stock <= MaximumStock && Finite(distance) && distance >= 0 && distance <= MaximumDistance
                && Finite(now) && Finite(next) && now >= 0 && next >= 0 && now >= next;
        }
        /// <summary>
        /// Only a drop of exactly the price passes: 10 to 8 passes, while 10 to 7 and 1 to -1 fail.
        /// </summary>
        public static bool ExactCharge(long before, long after)
        { return before >= RerollPrice && after >= 0 && before - after == RerollPrice; }
        public static bool ClientLayoutReady(bool hostReady, bool freshReadyView, bool home, uint currentRoot, uint receivedRoot)
        { return hostReady && freshReadyView && home && currentRoot != 0 && currentRoot == receivedRoot; }
        public static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Returns distinct positive ids in ascending order, limited to those isMod accepts when
        /// modOnly is set.
        /// </summary>
        public static int[] Pool(IList<int> all, Func<int, bool> isMod, bool modOnly)
        {
            if (all == null || isMod == null) return new int[0];
            var set = new SortedSet<int>();
            foreach (var id in all) if (id > 0 && (!modOnly || isMod(id))) set.Add(id);
            var result = new int[set.Count]; set.CopyTo(result, 0); return result;
        }
        /// <summary>
        /// Draws from one fewer index and steps past current's index. With pool {3,5,9} and current
        /// 5, Next(2) yields 0 or 1, and 1 becomes 2, giving 3 or 9. A current not in the pool
        /// draws from all entries, and a single-entry pool returns that entry.
        /// </summary>
        public static int Pick(int[] pool, int current, System.Random random)
        {
            if (pool == null || pool.Length == 0 || random == null) throw new InvalidOperationException("No apparel choices are available.");
            var currentIndex = Array.IndexOf(pool, current);
            if (pool.Length == 1) return pool[0];
            var candidate = random.Next(currentIndex < 0 ? pool.Length : pool.Length - 1);
            if (currentIndex >= 0 && candidate >= currentIndex) candidate++;
            return pool[candidate];
        }
    }
    /// <summary>
    /// Allows one request at a time, spaced at least RequestInterval apart. Exit releases the hold
    /// but keeps the next allowed time, while Reset clears both.
    /// </summary>
    public sealed class ApparelRerollGate
    {
        readonly object sync = new object(); bool held; double next;
        public bool TryEnter(double now)
        {
            lock (sync)
            {
                if (!PoliceApparelPolicy.Finite(now) || now < 0 || held || now < next) return false;
                held = true; next = now + PoliceApparelPolicy.RequestInterval; return true;
            }
        }
        public void Exit() { lock (sync) { held = false; } }
        public void Reset() { lock (sync) { held = false; next = 0; } }
    }

    public sealed class PoliceApparelButtonMarker : MonoBehaviour
    {
    }
}
