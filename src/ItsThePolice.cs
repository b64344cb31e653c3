/*
 * Prices and settles a wanted player's two ways out, surrender for bail and a once-a-day bribe
 * from the shared balance, and routes native game hooks to the active police plugin. Quote fills
 * the view with costs and a hashed offer key, and Resolve later checks the client's returned key
 * against the same inputs before acting. For a bribe, Resolve writes a pending claim to the JSON
 * ledger on disk before debiting, judges the debit by comparing balances bit for bit, and then
 * clears the claim or leaves it and faults. BindDay runs first in both methods, so the director's
 * entitlements come from the file for the current day key. The Harmony patches use a thread-static
 * PoliceCommandScope to tie each gun command to the connection that sent it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Mirror;
using UnityEngine;
using ChaosNight;
using ItsThePolice.Core;
using Newtonsoft.Json;
using System.Globalization;

namespace ItsThePolice
{
    /// <summary>
    /// Keeps one cached ledger per instance: document is the last state that was loaded or fully
    /// written. While faulted or paying is set, or the loaded day is blocked, Available turns every
    /// financial action away.
    /// </summary>
    internal sealed class PoliceFinance
    {
        /// <summary>
        /// Save throws when a new day would pass this count; it does not drop older days.
        /// </summary>
        private const int MaximumDays = 512;
        /// <summary>
        /// Limits both the file size read by Load and the serialized text written by Save.
        /// </summary>
        private const int MaximumFileBytes = 256 * 1024;
        /// <summary>
        /// No byte-order mark is written, and invalid bytes throw on decode instead of being
        /// replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Read by reflection; if the field is not found, NativeMenuOpen reports a menu as open and
        /// Resolve rejects every payment.
        /// </summary>
        private static readonly FieldInfo EscapeOpen = AccessTools.Field(typeof(EscapeMenu), "_isOpen");
        /// <summary>
        /// Unknown JSON members throw during Load, so a file with extra fields is rejected rather
        /// than read in part.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None, MissingMemberHandling = MissingMemberHandling.Error, MaxDepth = 10
        };
        /// <summary>
        /// Load accepts only Version 1.
        /// </summary>
        private sealed class Ledger { public int Version = 1; public List<Day> Days = new List<Day>(); }
        /// <summary>
        /// One entry per day key; a non-null Pending marks a payment whose outcome was never
        /// settled, and BindDay holds that day.
        /// </summary>
        private sealed class Day
        {
            public string Key;
            public long Updated;
            public Claim Pending;
            public BribeLedgerRecord[] Records = new BribeLedgerRecord[0];
        }
        /// <summary>
        /// Written before the debit so the intended charge survives a failed or ambiguous payment;
        /// Action holds the byte value of the kind, and Load accepts only 1 or 2.
        /// </summary>
        private sealed class Claim
        {
            public ulong Player;
            public int Action;
            public long Request;
            public bool Success;
            public string Quote;
            public string Cost;
            public string Before;
            public string Expected;
        }
        private readonly PoliceDirector director;
        private readonly ChaosBridge bridge;
        private readonly string path;
        private readonly Action<string> log;
        private Ledger document;
        private bool loaded;
        /// <summary>
        /// Set only by Fault and never cleared in this class, so actions stay held for the rest of
        /// the instance's life.
        /// </summary>
        private bool faulted;
        /// <summary>
        /// True from the claim write through the final receipt inside Resolve, making Available
        /// false during that window.
        /// </summary>
        private bool paying;
        private string loadedDay = "";
        /// <summary>
        /// Equal to loadedDay when the day has a pending claim; Available then reports false for
        /// the whole day.
        /// </summary>
        private string blockedDay = "";

        internal bool AllowSurrender = true;
        internal bool AllowBribe = true;
        /// <summary>
        /// Status text that Fault and the payment paths overwrite and usually also log.
        /// </summary>
        internal string Note = "";
        /// <summary>
        /// Reset at the start of every Resolve and set again on each failure path, so callers can
        /// read it after a false return.
        /// </summary>
        internal string FailureHint = "";

        internal PoliceFinance(PoliceDirector core, ChaosBridge source, string receiptPath, Action<string> logger)
        {
            // The receipt path is made absolute once, so the temporary, .previous and final files
            // all sit in the same folder.
            director = core; bridge = source; path = Path.GetFullPath(receiptPath); log = logger;
        }
        /// <summary>
        /// Example: loadedDay "d7" with blockedDay "d7" gives false; with blockedDay "" it gives
        /// true; with no day loaded it depends only on faulted and paying.
        /// </summary>
        internal bool Available { get { return !faulted && !paying && (loadedDay.Length == 0 || loadedDay != blockedDay); } }

        internal void BindDay()
        {
            var key = bridge.FinancialDayKey;
            // An empty key, an already-bound day or a faulted state skips all work, so the file is
            // read at most once for each day change.
            if (key.Length == 0 || key == loadedDay || faulted) return;
            try
            {
                Load();
                var record = FindDay(key);
                // A day with no record imports nothing; a rejected import throws and lands in
                // Fault, so actions stay held.
                if (record != null && !director.ImportLedger(key, record.Records)) throw new InvalidDataException("Police daily ledger cannot be restored.");
                loadedDay = key;
                // A leftover claim is never retried; the day is held instead, and a later day key
                // unblocks because blockedDay is reset.
                if (record != null && record.Pending != null)
                {
                    blockedDay = key;
                    Note = "A previous police payment has an unresolved claim. Financial actions are held for this day; no charge will be retried.";
                    if (log != null) log(Note);
                }
                else
                {
                    blockedDay = "";
                    Note = "";
                }
            }
            catch (Exception ex) { Fault(ex.GetBaseException().Message); }
        }

        internal void Quote(ulong player, WantedView wanted)
        {
            BindDay();
            // These defaults stay in the view when the early return below fires.
            wanted.SurrenderUnavailable = "Waiting for the original starting-cash snapshot.";
            wanted.BribeUnavailable = "Waiting for a daily target.";
            var manager = ChaosBridge.Manager;
            var money = MoneyManager.Instance;
            wanted.SurrenderPercent = 10;
            wanted.BribeUsed = WasBribeUsed(player);
            wanted.BribeFailed = WasBribeFailed(player);
            if (manager == null || money == null || !ValidMoney(manager.currentQuota) || manager.currentQuota <= BigNumber.Zero) return;
            // 10% of the current target: a quota of $5,000 gives a $500 bribe. The surrender cost
            // is the bail text from the bridge, trimmed to 64 characters.
            var cost = Cost(manager.currentQuota, 0.1);
            var bail = bridge.BailQuote(player);
            wanted.SurrenderCost = PoliceNetwork.CleanUiText(bail, 64);
            wanted.BribeCost = Format(cost);
            // Resolve rebuilds this key from the same inputs, so any change between offer and
            // acceptance makes it reject.
            wanted.ActionQuote = QuoteKey(player, manager.currentQuota, wanted.SurrenderPercent, wanted.BribeUsed);
            wanted.CanSurrender = Available && AllowSurrender && director.CanExit(player, PoliceActionKind.Surrender) && !string.IsNullOrEmpty(bail);
            wanted.CanBribe = Available && AllowBribe && director.CanExit(player, PoliceActionKind.Bribe) && CanPay(money.balance, cost);
            // The first matching reason wins: host disabled, then payments held, then missing bail
            // text.
            wanted.SurrenderUnavailable = wanted.CanSurrender ? "" : (!AllowSurrender ? "Disabled by the host." : (!Available ? "Payments held; ask the host to check the log." : "Original starting-cash snapshot is unavailable."));
            wanted.BribeUnavailable = Unavailable(wanted.CanBribe, AllowBribe, wanted.BribeUsed, money.balance, cost);
            // Overrides both reasons but leaves CanSurrender and CanBribe as they were computed.
            if (director.IsExternalIncident(player)) wanted.SurrenderUnavailable = wanted.BribeUnavailable = "ATM robbery active. Cash out or keep fighting.";
        }

        /// <summary>
        /// Reasons are checked in a fixed order: host switch, used bribe, held payments, funds,
        /// then a generic retry message.
        /// </summary>
        private string Unavailable(bool allowed, bool hostEnabled, bool used, BigNumber bank, BigNumber cost)
        {
            if (allowed) return "";
            if (!hostEnabled) return "Disabled by the host.";
            if (used) return "Your one bribe for today has been used.";
            if (!Available) return "Payments held; ask the host to check the log.";
            if (!CanPay(bank, cost)) return "Not enough shared cash for this fee.";
            return "Waiting for the host; release the key and try again.";
        }

        /// <summary>
        /// Runs on the server and returns true only when bail was queued or a bribe debit was
        /// confirmed; success then tells an accepted bribe from a paid but rejected one. Every
        /// false return leaves FailureHint set.
        /// </summary>
        internal bool Resolve(NetworkConnectionToClient sender, PoliceActionKind kind, long request, string quote, out bool success, out string paid)
        {
            success = false; paid = "";
            FailureHint = "Request unavailable. Release the key and check the updated options.";
            BindDay();
            ulong player;
            // Any kind other than Surrender or Bribe fails here through the ternary, as does a
            // request id of zero or less.
            if (!Available || !NetworkServer.active || !bridge.Allowed || !bridge.DayActive || ChaosBridge.ElevatorBusy
                || !bridge.Player(sender, out player) || request <= 0L || !director.CanExit(player, kind)
                || (kind == PoliceActionKind.Surrender ? !AllowSurrender : (kind != PoliceActionKind.Bribe || !AllowBribe)))
            {
                if (!Available) FailureHint = "Payments held; ask the host to check the log.";
                return false;
            }
            var profile = sender.identity.GetComponent<PlayerProfile>();
            var interact = sender.identity.GetComponent<PlayerInteract>();
            var controller = sender.identity.GetComponent<PlayerController>();
            var gameManager = ChaosBridge.Manager;
            var money = MoneyManager.Instance;
            // The sender's profile must carry the same player id the bridge resolved; the message
            // below is shared by all of these checks, not only the menu check.
            if (profile == null || !profile.isServer || profile.steamId != player || interact == null || controller == null
                || !controller.isServer || !controller.hasBody || controller.IsLocked || !controller.gameObject.activeInHierarchy || NativeMenuOpen()
                || gameManager == null || money == null || !money.isServer || !ValidMoney(gameManager.currentQuota)
                || gameManager.currentQuota <= BigNumber.Zero)
            {
                FailureHint = "Close the game menu before accepting a fee. No cash taken.";
                return false;
            }
            // Must match the SurrenderPercent that Quote puts into the key, or no offer would ever
            // verify.
            const int percentValue = 10;
            if (quote != QuoteKey(player, gameManager.currentQuota, percentValue, WasBribeUsed(player)))
            {
                FailureHint = "The offer changed. Release the key and hold again. No cash taken.";
                return false;
            }
            // Surrender takes no cash here and writes no ledger entry; the bridge queues bail
            // against the player's current incident.
            if (kind == PoliceActionKind.Surrender)
            {
                var amountText = bridge.BailQuote(player);
                var incident = Incident(player);
                // An incident of 0 means the player is not among the director's suspects.
                if (string.IsNullOrEmpty(amountText) || incident <= 0 || !bridge.QueueBail(player, incident, "Surrender"))
                {
                    FailureHint = "The host could not queue bail. No new fee charged.";
                    return false;
                }
                director.OnSurrenderQueued(player, incident, Time.time);
                success = true; paid = amountText; FailureHint = "";
                Note = "Bail queued: " + paid + " from the day's original starting cash. The crew returns to bed.";
                if (log != null) log(Note);
                return true;
            }
            var expected = Cost(gameManager.currentQuota, 0.1);
            var before = money.balance;
            if (!CanPay(before, expected)) { FailureHint = "Not enough shared cash. No cash taken."; return false; }

            // A null plan returns false with the generic hint set at the top of the method.
            var plan = director.PrepareExit(player, kind, true, Time.time);
            if (plan == null) return false;
            // Snapshot of entitlements before the charge, written back if the game rejects the
            // debit.
            var prior = director.ExportLedger();
            var after = before - expected;
            paying = true;
            try
            {
                // Marks the bribe as used before any money moves, with Failed set when the plan
                // does not succeed, so a claim left on disk already records the entitlement.
                var reserved = kind == PoliceActionKind.Bribe ? Reserve(prior, player, !plan.Success) : prior;
                // If this write throws, no debit has happened yet; the catch below cancels the
                // plan and faults.
                Save(loadedDay, reserved, new Claim
                {
                    Player = player, Action = (byte)kind, Request = request, Success = plan.Success,
                    Quote = quote, Cost = Fingerprint(expected), Before = Fingerprint(before), Expected = Fingerprint(after)
                });
                Exception debitError = null;
                // A debit exception is kept, not rethrown; what happened is read from the balance
                // that follows.
                try { money.TryChangeBalance(-expected, profile, ChangeType.Buying); }
                catch (Exception debit) { debitError = debit.GetBaseException(); }
                var residual = money.balance;
                // A balance unchanged bit for bit counts as a rejection: the plan is cancelled and
                // the day is rewritten with prior records and no claim.
                if (Same(residual, before))
                {
                    director.CancelExit(player, plan.Id);
                    Save(loadedDay, prior, null);
                    Note = "The native game rejected the police payment. No cash was taken.";
                    FailureHint = "The game rejected the payment. No cash taken.";
                    if (log != null && debitError != null) log(Note + " " + debitError.Message);
                    return false;
                }
                // The balance moved, but not by exactly the expected amount: the claim on disk
                // stays, and the fault holds all further actions.
                if (!Same(residual, after))
                {
                    // The exact native bank changed by neither expected value. Preserve the claim;
                    // do not inspect, revert, copy, or cancel the ambiguous native debit.
                    director.CancelExit(player, plan.Id);
                    // Keeps the director's in-memory entitlements in line with the reserved
                    // records already on disk.
                    director.ImportLedger(loadedDay, reserved);
                    Fault("A police debit changed the bank unexpectedly. Its claim is preserved; no automatic retry or refund.");
                    FailureHint = "Payment held. Do not retry; ask the host to check the log.";
                    return false;
                }
                if (!director.CommitExit(player, plan.Id, true, Time.time))
                {
                    director.ImportLedger(loadedDay, reserved);
                    Fault("A confirmed police payment could not resolve its incident. Its claim is preserved.");
                    FailureHint = "Payment held. Do not retry; ask the host to check the log.";
                    return false;
                }
                // A rejected bribe still returns true, because the cash was taken and the
                // entitlement is spent.
                success = plan.Success; paid = Format(expected); FailureHint = "";
                Note = success ? "Bribe paid " + paid + ". Police dismissed." : "Bribe paid " + paid + " and rejected. Bail remains 10% of original starting cash.";
                // Clears the claim; if this write fails the method still returns true, since the
                // money has moved, but the fault holds later actions.
                try { Save(loadedDay, director.ExportLedger(), null); }
                catch (Exception receiptError) { Fault("Police payment committed, but its final receipt could not be written: " + receiptError.GetBaseException().Message); }
                if (log != null) log(Note + (debitError == null ? "" : " Native callback failed after the exact debit: " + debitError.Message));
                return true;
            }
            catch (Exception ex)
            {
                // Reached by any exception the branches above let through, including a failed
                // claim write before the debit.
                director.CancelExit(player, plan.Id);
                Fault("Police payment held: " + ex.GetBaseException().Message);
                FailureHint = "Payment held. Do not retry; ask the host to check the log.";
                return false;
            }
            finally { paying = false; }
        }

        /// <summary>
        /// Runs once; loaded is set only after every check passes, and a missing file yields an
        /// empty ledger.
        /// </summary>
        private void Load()
        {
            if (loaded) return;
            document = new Ledger();
            if (File.Exists(path))
            {
                var info = new FileInfo(path);
                // The size check comes before reading, so an oversized file is never parsed.
                if (info.Length > MaximumFileBytes) throw new InvalidDataException("Police ledger is too large.");
                document = JsonConvert.DeserializeObject<Ledger>(File.ReadAllText(path, Utf8), Json);
                if (document == null || document.Version != 1 || document.Days == null || document.Days.Count > MaximumDays) throw new InvalidDataException("Invalid police ledger.");
                var days = new HashSet<string>(StringComparer.Ordinal);
                foreach (var record in document.Days)
                {
                    // Day keys must be non-empty, at most 128 characters and unique under ordinal
                    // comparison; each day holds at most 64 records.
                    if (record == null || string.IsNullOrEmpty(record.Key) || record.Key.Length > 128 || !days.Add(record.Key) || record.Records == null || record.Records.Length > 64)
                        throw new InvalidDataException("Invalid police daily receipt.");
                    var players = new HashSet<ulong>();
                    foreach (var entitlement in record.Records)
                    {
                        // Each player appears once per day with a non-zero id, and a record marked
                        // Failed must also be marked Used.
                        if (entitlement == null || entitlement.Player == 0UL || !players.Add(entitlement.Player) || (entitlement.Failed && !entitlement.Used))
                            throw new InvalidDataException("Invalid bribe receipt.");
                    }
                    // Action must be 1 or 2; the 64-character limit fits the 32-character quote
                    // key, and 96 fits the fingerprint strings.
                    if (record.Pending != null && (record.Pending.Player == 0UL || record.Pending.Request <= 0L || record.Pending.Action < 1 || record.Pending.Action > 2
                        || !Bounded(record.Pending.Quote, 64) || !Bounded(record.Pending.Cost, 96) || !Bounded(record.Pending.Before, 96) || !Bounded(record.Pending.Expected, 96)))
                        throw new InvalidDataException("Invalid police payment claim.");
                }
            }
            loaded = true;
        }

        private void Save(string key, BribeLedgerRecord[] records, Claim claim)
        {
            Load();
            // Works on a deep copy made by a JSON round trip, so document stays unchanged if any
            // later step throws.
            var next = JsonConvert.DeserializeObject<Ledger>(JsonConvert.SerializeObject(document, Json), Json);
            var day = next.Days.Find(item => item.Key == key);
            if (day == null)
            {
                if (next.Days.Count >= MaximumDays) throw new InvalidDataException("Police daily receipt capacity reached. Financial actions are held instead of forgetting a paid or unresolved bribe.");
                day = new Day { Key = key };
                next.Days.Add(day);
            }
            day.Updated = DateTime.UtcNow.Ticks; day.Records = records; day.Pending = claim;
            // A day with no records and no claim is removed, so days without entitlements do not
            // count toward MaximumDays.
            if (records.Length == 0 && claim == null) next.Days.Remove(day);
            var text = JsonConvert.SerializeObject(next, Formatting.Indented, Json);
            if (Utf8.GetByteCount(text) > MaximumFileBytes) throw new InvalidDataException("Police ledger exceeds its storage bound.");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A random name per write; CreateNew throws instead of reusing an existing file.
            var temporary = path + ".pending-" + Guid.NewGuid().ToString("N");
            var bytes = Utf8.GetBytes(text);
            // WriteThrough and Flush(true) push the bytes through to disk before the staged text
            // is read back.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
            }
            if (File.ReadAllText(temporary, Utf8) != text) throw new IOException("Police ledger staging parity failed.");
            // An existing ledger is swapped in with File.Replace, which keeps the old one as
            // .previous; the first write is a plain move.
            if (File.Exists(path)) File.Replace(temporary, path, path + ".previous", true); else File.Move(temporary, path);
            // The in-memory document advances only after the final file reads back exactly as
            // written.
            if (File.ReadAllText(path, Utf8) != text) throw new IOException("Police ledger readback parity failed.");
            document = next;
        }

        private Day FindDay(string key) { return document.Days.Find(item => item.Key == key); }

        /// <summary>
        /// The first record for the player decides; a player with no record counts as not used.
        /// </summary>
        private bool WasBribeUsed(ulong player)
        {
            foreach (var item in director.ExportLedger()) if (item.Player == player) return item.Used;
            return false;
        }

        private bool WasBribeFailed(ulong player)
        {
            foreach (var item in director.ExportLedger()) if (item.Player == player) return item.Failed;
            return false;
        }

        private static bool NativeMenuOpen()
        {
            if (EscapeOpen == null) return true;
            foreach (var menu in Resources.FindObjectsOfTypeAll<EscapeMenu>())
                if (menu != null && (bool)EscapeOpen.GetValue(menu)) return true;
            return false;
        }

        /// <summary>
        /// Returns 0 for a player who is not a suspect; the surrender path treats 0 as a failure.
        /// </summary>
        private int Incident(ulong player)
        {
            foreach (var suspect in director.GetSuspects()) if (suspect.Player == player) return suspect.Incident;
            return 0;
        }

        /// <summary>
        /// Replaces any earlier record for the player instead of adding a second one, in line with
        /// the one-per-player check in Load.
        /// </summary>
        private static BribeLedgerRecord[] Reserve(BribeLedgerRecord[] prior, ulong player, bool failed)
        {
            var result = new List<BribeLedgerRecord>();
            foreach (var item in prior) if (item.Player != player) result.Add(item);
            result.Add(new BribeLedgerRecord { Player = player, Used = true, Failed = failed });
            if (result.Count > 64) throw new InvalidDataException("Police daily entitlement limit reached.");
            return result.ToArray();
        }

        /// <summary>
        /// Joins day key, day token, incident, player id, target fingerprint, percent, used flag
        /// and bail text with "/", hashes the result with SHA-256 and keeps the first 32 lowercase
        /// hex characters, which is 16 bytes.
        /// </summary>
        private string QuoteKey(ulong player, BigNumber target, int percent, bool used)
        {
            var incident = 0; foreach (var item in director.GetSuspects()) if (item.Player == player) { incident = item.Incident; break; }
            var source = bridge.FinancialDayKey + "/" + bridge.DayToken + "/" + incident + "/" + player.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "/" + Fingerprint(target) + "/" + percent + "/" + used + "/" + bridge.BailQuote(player);
            using (var hash = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Utf8.GetBytes(source))).Replace("-", "").ToLowerInvariant().Substring(0, 32);
        }

        private static bool Bounded(string value, int limit) { return !string.IsNullOrEmpty(value) && value.Length <= limit; }
        /// <summary>
        /// Example: mantissa 1.5 with exponent 3 gives "3ff8000000000000:3", the raw double bits
        /// followed by the exponent.
        /// </summary>
        private static string Fingerprint(BigNumber value) { return BitConverter.DoubleToInt64Bits(value.Mantissa).ToString("x16", System.Globalization.CultureInfo.InvariantCulture) + ":" + value.Exponent.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Compares raw bits rather than numeric value, so equal-looking amounts with different
        /// encodings count as different.
        /// </summary>
        private static bool Same(BigNumber a, BigNumber b) { return BitConverter.DoubleToInt64Bits(a.Mantissa) == BitConverter.DoubleToInt64Bits(b.Mantissa) && a.Exponent == b.Exponent; }
        private static bool ValidMoney(BigNumber value) { return !double.IsNaN(value.Mantissa) && !double.IsInfinity(value.Mantissa) && value.Exponent >= -1000000L && value.Exponent <= 1000000L; }
        /// <summary>
        /// Example: when the cost is too small to change the bank at its precision, bank minus cost
        /// equals bank, and the payment is refused.
        /// </summary>
        private static bool CanPay(BigNumber bank, BigNumber cost) { return ValidMoney(bank) && ValidMoney(cost) && cost > BigNumber.Zero && bank >= cost && !Same(bank - cost, bank); }
        /// <summary>
        /// 0.1 divides by 10 and 0.5 by 2; any other fraction divides by 4. Example: a target of
        /// $8,000 at 0.1 gives $800.
        /// </summary>
        private static BigNumber Cost(BigNumber target, double fraction) { return target / (fraction == 0.1 ? 10 : (fraction == 0.5 ? 2 : 4)); }
        private static string Format(BigNumber value)
        {
            var text = MoneyFormatter.FormatWithDollar(value, false);
            // Past 64 characters, a short scientific form is used: mantissa 1.23456 with exponent
            // 300 gives "$1.235e300".
            return text.Length <= 64 ? text : "$" + value.Mantissa.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "e" + value.Exponent.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        private void Fault(string message) { faulted = true; Note = message; if (log != null) log(message); }
    }
    internal sealed class PoliceCommandScope
    {
        /// <summary>
        /// Thread-static and restored by NativePoliceSender's finalizer, so the gun patches see
        /// only the command currently being invoked on this thread.
        /// </summary>
        [ThreadStatic] internal static PoliceCommandScope Current;
        internal QuotaGun Gun;
        internal NetworkConnectionToClient Sender;
    }

    [HarmonyPatch(typeof(UICursorSimple), "Update")]
    [HarmonyAfter(ChaosBridge.BaseGuid)]
    internal static class PoliceOwnedCursorUpdate
    {
        /// <summary>
        /// Returning false skips the native Update when the plugin reports that it kept the cursor.
        /// </summary>
        static bool Prefix(UICursorSimple __instance)
        {
            var plugin = PolicePlugin.Active;
            return plugin == null || !plugin.MaintainOwnedCursor(__instance);
        }
    }

    [HarmonyPatch]
    internal static class ConfirmedChaosMurder
    {
        private static MethodBase TargetMethod() { return ChaosBridge.ConfirmedMurderMethod; }

        /// <summary>
        /// Reacts only when the bridge confirms the call as a civilian kill and provides the sender
        /// and key.
        /// </summary>
        private static void Postfix(object __instance, object __0)
        {
            NetworkConnectionToClient sender; string key;
            var plugin = PolicePlugin.Active;
            if (plugin != null && plugin.CanReact && ChaosBridge.ConfirmedCivilian(__instance, __0, out sender, out key))
                plugin.React(delegate { plugin.Runtime.CivilianKilled(sender, key); });
        }
    }

    [HarmonyPatch]
    internal static class NativePoliceSender
    {
        /// <summary>
        /// The previous scope goes into __state so that nested or recursive invocations can restore
        /// it.
        /// </summary>
        private static void Prefix(NetworkBehaviour __0, NetworkConnectionToClient __2, out PoliceCommandScope __state)
        {
            __state = PoliceCommandScope.Current;
            PoliceCommandScope.Current = new PoliceCommandScope { Gun = __0 as QuotaGun, Sender = __2 };
        }

        /// <summary>
        /// Restores the scope even when the command throws, and returns the exception unchanged so
        /// it still propagates.
        /// </summary>
        private static Exception Finalizer(Exception __exception, PoliceCommandScope __state)
        {
            PoliceCommandScope.Current = __state;
            return __exception;
        }

        /// <summary>
        /// A missing method throws, so the patch fails as a whole rather than hooking only one of
        /// the two commands.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var names = new[] { "InvokeUserCode_CmdShootNpc__NPC__Vector3__Vector3", "InvokeUserCode_CmdPlayShootEffects__Vector3" };
            for (var index = 0; index < names.Length; index++)
            {
                var name = names[index];
                var method = AccessTools.Method(typeof(QuotaGun), name);
                if (method == null) throw new MissingMethodException(name);
                yield return method;
            }
        }
    }

    [HarmonyPatch(typeof(QuotaGun), "UserCode_CmdShootNpc__NPC__Vector3__Vector3")]
    [HarmonyBefore(ChaosBridge.BaseGuid)]
    [HarmonyAfter("co.quasaza.gwyf.chaosnight.gun-reload")]
    internal static class PoliceGunTarget
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(QuotaGun __instance, NPC __0, Vector3 __1, Vector3 __2)
        {
            if (!PoliceRuntime.IsGuard(__0)) return true;
            if (!ChaosGunReload.NativeShotAllowed(__instance)) return false;
            var plugin = PolicePlugin.Active;
            var scope = PoliceCommandScope.Current;
            if (plugin == null || !plugin.CanReact || scope == null || !ReferenceEquals(scope.Gun, __instance)) return false;
            plugin.React(delegate { plugin.Runtime.ShootGuard(__instance, __0, __1, __2, scope.Sender); });
            return false;
        }
    }

    [HarmonyPatch(typeof(QuotaGun), "UserCode_CmdPlayShootEffects__Vector3")]
    internal static class PolicePlayerShot
    {
        /// <summary>
        /// Runs after the native effects and only inside a command scope for the same gun.
        /// </summary>
        static void Postfix(QuotaGun __instance)
        {
            var plugin = PolicePlugin.Active; var scope = PoliceCommandScope.Current;
            if (plugin != null && plugin.CanReact && scope != null && ReferenceEquals(scope.Gun, __instance) && ChaosGunReload.NativeShotAllowed(__instance))
                plugin.React(delegate { plugin.Runtime.PlayerShot(__instance, scope.Sender); });
        }
    }

    [HarmonyPatch(typeof(NPCController), "RegisterNPC")]
    internal static class PoliceExcludeOrdinaryAi
    {
        /// <summary>
        /// Guards and panic-controlled NPCs are left out of ordinary NPC registration.
        /// </summary>
        static bool Prefix(NPC __0) { return !PoliceRuntime.IsGuard(__0) && !PolicePanic.Controlled(__0); }
    }

    [HarmonyPatch(typeof(NPCSpawner), "DestroyAllNPCs")]
    internal static class PoliceNativeFloorCleanup
    {
        /// <summary>
        /// Runs before the native cleanup, so the runtime is told while the NPCs still exist.
        /// </summary>
        static void Prefix()
        {
            var plugin = PolicePlugin.Active;
            if (plugin != null && plugin.CanReact) plugin.React(delegate { plugin.Runtime.NativeNpcsClearing(); });
        }
    }

    [HarmonyPatch(typeof(NPC), "set_State")]
    internal static class PoliceCorpseStaysDead
    {
        /// <summary>
        /// Once a marker is Dead, every state change except to Dead is blocked; instances without a
        /// marker are unaffected.
        /// </summary>
        static bool Prefix(NPC __instance, NPC.NPCState __0)
        {
            var marker = __instance == null ? null : __instance.GetComponent<PoliceMarker>();
            return marker == null || !marker.Dead || __0 == NPC.NPCState.Dead;
        }
    }
}

/*
 * Defines the synced police state that other code reads, a pure screen layout routine, a
 * volume-settings reader and a retry helper. Arrange places three panels in a fixed order: first
 * the wanted warning, then the toast, then the choice panel. Each panel it places is added to the
 * blocker list, so later panels steer around earlier ones. Both audio gain properties share one
 * cache of slider levels, which is refreshed at most every 0.25 s of unscaled time.
 * PoliceChoiceLeaseRecovery keeps calling its callback each frame and removes itself once the
 * callback reports success.
 */

namespace ItsThePolice
{
    /// <summary>
    /// Snapshot of the whole police state; array and string fields start non-null, so a freshly
    /// constructed view can be iterated without null checks.
    /// </summary>
    [Serializable]
    internal sealed class PoliceView
    {
        public bool Ready;
        public bool Enabled;
        public bool Panic;
        public bool ApparelShopLayoutReady;
        public uint ApparelShopRootNetId;
        public string Status;
        public WantedView[] Wanted = Array.Empty<WantedView>();
        public GuardView[] Guards = Array.Empty<GuardView>();
        public string CorpseScope = "";
        public CorpseView[] Corpses = Array.Empty<CorpseView>();
        public int[] PurchasedCosmetics = Array.Empty<int>();
        public ulong RecentClearPlayer;
        public float RecentClearSeconds;
        public string RecentClearReason = "";
        public RecentClearView[] RecentClears = Array.Empty<RecentClearView>();
        public PoliceAtmView Atm = new PoliceAtmView();
        public string[] UsedAtms = Array.Empty<string>();
    }

    /// <summary>
    /// One entry of PoliceView.RecentClears, with the same three values as the single
    /// RecentClearPlayer/Seconds/Reason fields.
    /// </summary>
    internal sealed class RecentClearView
    {
        public ulong Player;
        public float Seconds;
        public string Reason = "";
    }

    [Serializable]
    internal sealed class WantedView
    {
        public ulong Player;
        public string Name;
        public bool Warning, SpawnWaiting, CanSurrender, CanBribe, BribeUsed, BribeFailed;
        public float Arrival, ArrivalGrace, Evasion;
        public int Wave;
        public string ActionQuote = "";
        public string SurrenderCost = "";
        public string BribeCost = "";
        public string SurrenderUnavailable = "";
        public string BribeUnavailable = "";
        /// <summary>
        /// Defaults to 10 when the snapshot does not set it.
        /// </summary>
        public int SurrenderPercent = 10;
        public long ActionFeedbackSequence;
        public string ActionFeedback = "";
    }

    [Serializable]
    internal sealed class GuardView
    {
        public int Id;
        public uint NetId;
        public ulong Target;
        public bool Dead;
        public float Yaw;
    }

    [Serializable]
    internal sealed class CorpseView
    {
        public uint NetId;
        public float SecondsRemaining;
    }

    internal static class PoliceHudLayout
    {
        /// <summary>
        /// Sizes in pixels at scale 1; Arrange multiplies them by the clamped scale, and
        /// non-expanded warnings use 360×76 instead of WarningWidth×WarningHeight.
        /// </summary>
        internal const double WarningWidth = 420.0, WarningHeight = 160.0,
            CompactWarningHeight = 88.0, ChoiceWidth = 520.0, MinimumChoiceHeight = 420.0;

        /// <summary>
        /// Rounds up to whole seconds, with negative elapsed treated as 0: remaining 12.3 and
        /// elapsed 2 give ceil(10.3) = "11s", and remaining 5 with elapsed 5 gives "ARRIVING"; NaN
        /// or infinite input also yields "ARRIVING".
        /// </summary>
        internal static string Countdown(double remaining, double elapsed)
        {
            if (!Finite(remaining) || !Finite(elapsed)) return "ARRIVING";
            double seconds = Math.Max(0.0, Math.Ceiling(remaining - Math.Max(0.0, elapsed)));
            return seconds <= 0.0 ? "ARRIVING" :
                seconds.ToString("0", CultureInfo.InvariantCulture) + "s";
        }

        /// <summary>
        /// Screen rectangle whose Y grows downward from the top edge, as Arrange assumes when it
        /// puts the warning at "top" and a blocker at height - nativeHeight.
        /// </summary>
        internal struct Box
        {
            internal double X, Y, Width, Height;
            internal Box(double x, double y, double width, double height)
            {
                X = x; Y = y; Width = width; Height = height;
            }
        }

        /// <summary>
        /// Box values only matter when the matching Visible flag is true; Choices stays all-zero
        /// and ChoiceScale stays 0 when no choice space is found.
        /// </summary>
        internal sealed class Result
        {
            internal double Scale, ChoiceScale;
            internal Box Wanted, Choices, Toast;
            internal bool ChoicesVisible, WantedVisible, ToastVisible,
                CompactWarning;
        }

        /// <summary>
        /// Strict comparisons mean boxes that only share an edge do not overlap: (0,0,10,10) and
        /// (10,0,10,10) return false.
        /// </summary>
        internal static bool Overlaps(Box a, Box b) =>
            a.X < b.X + b.Width && a.X + a.Width > b.X &&
            a.Y < b.Y + b.Height && a.Y + a.Height > b.Y;

        /// <summary>
        /// Returns null for a non-finite or non-positive screen size; otherwise it always returns a
        /// Result, with panels that do not fit marked invisible rather than clipped.
        /// </summary>
        internal static Result Arrange(double width, double height, Box safe,
            double requestedScale, double choiceHeight, double nativeTopBottom,
            bool wantedVisible, Box[] foreign,
            bool expandedWarning = false, bool toastVisible = false,
            double toastHeight = 80.0)
        {
            if (!Finite(width) || !Finite(height) || width <= 0.0 || height <= 0.0)
                return null;
            // Clamps the scale to 0.85–1.25, so a request of 2.0 becomes 1.25, and NaN falls back
            // to 1.0.
            double scale = Finite(requestedScale) ?
                Math.Max(0.85, Math.Min(1.25, requestedScale)) : 1.0;
            // An invalid safe area is replaced by the full screen; the next four lines then clamp
            // the safe area inside the screen.
            if (!Finite(safe.X) || !Finite(safe.Y) || !Finite(safe.Width) ||
                !Finite(safe.Height) || safe.Width <= 0.0 || safe.Height <= 0.0)
                safe = new Box(0.0, 0.0, width, height);
            safe.X = Math.Max(0.0, Math.Min(width, safe.X));
            safe.Y = Math.Max(0.0, Math.Min(height, safe.Y));
            safe.Width = Math.Min(safe.Width, width - safe.X);
            safe.Height = Math.Min(safe.Height, height - safe.Y);
            // Factor relative to 1920×1080 using the tighter axis: 2560×1080 gives min(1.333, 1) =
            // 1.
            double relativeScale = Math.Min(width / 1920.0, height / 1080.0);
            // A negative or non-finite bottom edge for the game's top display falls back to 120 px
            // scaled.
            double nativeBottom = Finite(nativeTopBottom) && nativeTopBottom >= 0.0 ?
                nativeTopBottom : 120.0 * relativeScale;
            // The first panel row sits 12 px below whichever is lower, the safe-area top or that
            // display's bottom.
            double top = Math.Max(safe.Y + 12.0, nativeBottom + 12.0);
            var result = new Result { Scale = scale };
            double nativeHeight = 168.0 * relativeScale;
            // Fixed regions kept free: a 220-wide bottom-right block, a 360×210 top-right block, a
            // left band from 1.1% to 17.8% of the width, and the crosshair.
            var blockers = new List<Box> {
                new Box(width - 220.0 * relativeScale,
                    height - nativeHeight, 220.0 * relativeScale, nativeHeight),
                new Box(width - 360.0 * relativeScale, 0,
                    360.0 * relativeScale, 210.0 * relativeScale),
                new Box(width * 0.011, height * 0.304, width * 0.167,
                    height * 0.464),
                // The Unity crosshair is centered at 960×540 in its 1920×1080
                // canvas and is fixed at 56×56, independent of aspect ratio.
                new Box(width / 2.0 - 28.0, height / 2.0 - 28.0, 56.0, 56.0),
            };
            // Foreign boxes with zero or negative size are ignored.
            if (foreign != null)
                foreach (Box box in foreign)
                    if (box.Width > 0.0 && box.Height > 0.0) blockers.Add(box);
            double warningWidth = (expandedWarning ?
                WarningWidth : 360.0) * scale;
            double warningHeight = (expandedWarning ?
                WarningHeight : 76.0) * scale;
            // The warning starts centred horizontally in the safe area on the top row.
            var desired = new Box(safe.X + (safe.Width - warningWidth) / 2.0,
                top, warningWidth, warningHeight);
            result.Wanted = desired;
            result.WantedVisible = wantedVisible;
            if (result.WantedVisible) {
                // Tries the centred spot first, then spots just left and right of each blocker it
                // hits; the first clear candidate wins.
                var candidates = StatusCandidates(desired, blockers, safe);
                result.WantedVisible = Pick(candidates, blockers, safe, out desired);
                // A full-size warning is preferred inside the safe area. Never
                // clip it, and only fall back to the compact variant when row
                // placement itself cannot fit.
                if (!result.WantedVisible && expandedWarning) {
                    // result.Wanted still holds the centred box here, so the compact retry starts
                    // from the centre; CompactWarning is set even if this retry also fails.
                    desired = new Box(result.Wanted.X, top, warningWidth,
                        CompactWarningHeight * scale);
                    result.WantedVisible = Pick(StatusCandidates(desired,
                        blockers, safe), blockers, safe, out desired);
                    result.CompactWarning = true;
                }
                // The placed warning becomes a blocker so the toast avoids it.
                if (result.WantedVisible) {
                    result.Wanted = desired;
                    blockers.Add(desired);
                }
            }
            // Toast height is at least 64 before scaling (50 at scale 1 becomes 64); NaN falls
            // back to 80.
            double toast = Math.Max(64.0,
                Finite(toastHeight) ? toastHeight : 80.0) * scale;
            double toastWidth = Math.Min(ChoiceWidth * scale, safe.Width - 32.0);
            // Goes 8×scale below the warning if that is shown, otherwise at least 32% of the way
            // down the safe area.
            var toastBase = new Box(safe.X + (safe.Width - toastWidth) / 2.0,
                result.WantedVisible ? top + result.Wanted.Height + 8.0 * scale :
                    Math.Max(top, safe.Y + safe.Height * 0.32),
                toastWidth, toast);
            result.Toast = toastBase;
            result.ToastVisible = toastVisible;
            if (result.ToastVisible) {
                var candidates = StatusCandidates(toastBase, blockers, safe);
                // Adds extra toast positions hugging the left and right safe edges on the top row.
                candidates.Add(new Box(safe.X + 8.0, top,
                    toastBase.Width, toastBase.Height));
                candidates.Add(new Box(safe.X + safe.Width - 8.0 - toastBase.Width,
                    top, toastBase.Width, toastBase.Height));
                result.ToastVisible = Pick(candidates, blockers, safe,
                    out toastBase);
                if (result.ToastVisible) {
                    result.Toast = toastBase;
                    blockers.Add(toastBase);
                }
            }
            // The choice panel is never sized for less than 420 px of height before scaling.
            double choiceBase = Math.Max(MinimumChoiceHeight,
                Finite(choiceHeight) ? choiceHeight : MinimumChoiceHeight);
            double bottom = Math.Min(safe.Y + safe.Height - 12.0,
                height - nativeHeight - 12.0);
            double right = safe.X + safe.Width - 12.0;
            // The choice panel stays 40 px right of the screen centre and clear of the left band
            // (0.011 + 0.167 = 0.178) plus any shown warning or toast width.
            double left = Math.Max(safe.X + 12.0, width / 2.0 + 40.0);
            if (result.WantedVisible)
                left = Math.Max(left, width * 0.178 + result.Wanted.Width + 24.0);
            if (result.ToastVisible)
                left = Math.Max(left, width * 0.178 + result.Toast.Width + 24.0);
            // Blockers wholly left of this x or right of the right margin cannot touch the panel
            // and are skipped.
            double available = Math.Max(left, right - ChoiceWidth * scale);
            // Start from the largest clear vertical allocation, then split
            // around every existing HUD component.
            double fitTop = Math.Max(safe.Y + 12.0, 210.0 * relativeScale + 12.0),
                fitBottom = bottom;
            // Only Y and Height of these segments are used; X and Width stay 0.
            var clear = new List<Box> { new Box(0.0, fitTop, 0.0, fitBottom - fitTop) };
            foreach (Box blocker in blockers) {
                // The placed warning and toast are left out here; overlaps with them are resolved
                // afterwards by moving them.
                if (result.WantedVisible && Same(blocker, result.Wanted)) continue;
                if (result.ToastVisible && Same(blocker, result.Toast)) continue;
                if (blocker.X + blocker.Width <= available ||
                    blocker.X >= right) continue;
                var split = new List<Box>();
                foreach (Box segment in clear) {
                    double end = segment.Y + segment.Height;
                    // Each blocker cuts a segment with 10 px margins: segment 200–900 and blocker
                    // 400–500 leave 200–390 and 510–900.
                    if (blocker.Y >= end || blocker.Y + blocker.Height <= segment.Y) {
                        split.Add(segment);
                        continue;
                    }
                    if (blocker.Y - 10.0 > segment.Y)
                        split.Add(new Box(0.0, segment.Y, 0.0,
                            blocker.Y - 10.0 - segment.Y));
                    if (blocker.Y + blocker.Height + 10.0 < end)
                        split.Add(new Box(0.0, blocker.Y + blocker.Height + 10.0,
                            0.0, end - blocker.Y - blocker.Height - 10.0));
                }
                clear = split;
            }
            // Keeps the tallest segment; on a tie the earlier one wins.
            double best = 0.0;
            foreach (Box segment in clear)
                if (segment.Height > best) {
                    best = segment.Height;
                    fitTop = segment.Y;
                    fitBottom = segment.Y + segment.Height;
                }
            // No free height means the choices stay hidden.
            if (best <= 0.0) return result;
            double fitVertical = fitBottom - fitTop;
            // Scale is the smallest of the base scale, the width fit and the height fit. For
            // example, right - left = 400 gives 0.769, and 600 free rows against a base of 420
            // give 1.43, so 0.769 wins: the panel is 400×323, right-aligned and centred vertically
            // in the segment.
            if (fitVertical > 32.0 && right - left > 32.0) {
                result.ChoiceScale = Math.Min(scale,
                    Math.Min((right - left) / ChoiceWidth,
                        fitVertical / choiceBase));
                double choiceWidth = ChoiceWidth * result.ChoiceScale;
                double choiceAllocation = choiceBase * result.ChoiceScale;
                double choiceY = fitTop +
                    (fitVertical - choiceAllocation) * 0.5;
                result.Choices = new Box(right - choiceWidth, choiceY,
                    choiceWidth, choiceAllocation);
                result.ChoicesVisible = true;
                // The warning moves to the left of the choices on the same row; if that spot is
                // blocked, the choices are hidden instead.
                if (result.WantedVisible && Overlaps(result.Choices, result.Wanted)) {
                    var moved = new Box(result.Choices.X - result.Wanted.Width - 12.0,
                        result.Wanted.Y, result.Wanted.Width, result.Wanted.Height);
                    if (ClearMoved(moved, blockers, safe, result.Wanted)) {
                        blockers[blockers.IndexOf(result.Wanted)] = moved;
                        result.Wanted = moved;
                    } else
                        result.ChoicesVisible = false;
                }
                if (result.ToastVisible && Overlaps(result.Choices, result.Toast)) {
                    var moved = new Box(result.Choices.X - result.Toast.Width - 12.0,
                        result.Toast.Y, result.Toast.Width, result.Toast.Height);
                    // The toast tries its own row first and then y = height / 2 + 40; if both
                    // fail, the choices are hidden.
                    if (!ClearMoved(moved, blockers, safe, result.Toast))
                        moved.Y = height / 2.0 + 40.0;
                    if (ClearMoved(moved, blockers, safe, result.Toast))
                        result.Toast = moved;
                    else
                        result.ChoicesVisible = false;
                }
            }
            return result;
        }


        /// <summary>
        /// Candidates keep the desired Y and follow blocker order, left side before right side;
        /// duplicate boxes are possible.
        /// </summary>
        private static List<Box> StatusCandidates(Box desired, List<Box> blockers,
            Box safe)
        {
            var candidates = new List<Box> { desired };
            foreach (Box blocker in blockers)
                if (Overlaps(desired, blocker)) {
                    candidates.Add(new Box(blocker.X - 12.0 - desired.Width,
                        desired.Y, desired.Width, desired.Height));
                    candidates.Add(new Box(blocker.X + blocker.Width + 12.0,
                        desired.Y, desired.Width, desired.Height));
                }
            return candidates;
        }

        /// <summary>
        /// Picks the first clear candidate in list order; on failure, chosen is an all-zero box.
        /// </summary>
        private static bool Pick(List<Box> candidates, List<Box> blockers, Box safe,
            out Box chosen)
        {
            foreach (Box candidate in candidates)
                if (Clear(candidate, blockers, safe)) { chosen = candidate; return true; }
            chosen = new Box(); return false;
        }

        /// <summary>
        /// Needs an 8 px inset from every safe edge; any overlap rejects the box, including a box
        /// identical to an existing blocker.
        /// </summary>
        private static bool Clear(Box candidate, List<Box> blockers, Box safe)
        {
            if (candidate.X < safe.X + 8.0 || candidate.Y < safe.Y + 8.0 ||
                candidate.X + candidate.Width > safe.X + safe.Width - 8.0 ||
                candidate.Y + candidate.Height > safe.Y + safe.Height - 8.0)
                return false;
            foreach (Box blocker in blockers)
                if (Overlaps(candidate, blocker)) return false;
            return true;
        }

        private static bool Finite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);

        private static bool Same(Box a, Box b) =>
            a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;

        /// <summary>
        /// Same test as Clear, but it skips blockers equal to the original, since the panel being
        /// moved is itself in the blocker list.
        /// </summary>
        private static bool ClearMoved(Box moved, List<Box> blockers, Box safe,
            Box original)
        {
            if (moved.X < safe.X + 8.0 || moved.Y < safe.Y + 8.0 ||
                moved.X + moved.Width > safe.X + safe.Width - 8.0 ||
                moved.Y + moved.Height > safe.Y + safe.Height - 8.0)
                return false;
            foreach (Box blocker in blockers)
                if (!Same(blocker, original) && Overlaps(moved, blocker))
                    return false;
            return true;
        }
    }

    /// <summary>
    /// Turns the game's master, music and effects slider values into gains for the add-on's own
    /// sounds.
    /// </summary>
    internal static class PoliceNativeAudio
    {
        /// <summary>
        /// Cached once a load succeeds; a null result is retried on each later read.
        /// </summary>
        private static SoundSettings settings;
        private static float nextRead;
        private static float master, music, effects;
        internal static float MusicGain {
            get { Read(); return PoliceAudioGain.Combined(master, music, 1f); }
        }
        internal static float EffectsGain {
            get { Read(); return PoliceAudioGain.Combined(master, effects, 1f); }
        }
        private static void Read()
        {
            // Unscaled time keeps the 0.25 s refresh running even when the game's time scale is 0.
            float now = Time.unscaledTime;
            if (now < nextRead) return;
            nextRead = now + 0.25f;
            try {
                if (settings == null)
                    settings = Resources.Load<SoundSettings>("SoundSettings");
                // A missing settings asset turns every gain level to 0.
                master = settings == null ? 0f : Slider(settings.masterVol);
                music = settings == null ? 0f : Slider(settings.musicVol);
                effects = settings == null ? 0f : Slider(settings.sFXVol);
            } catch { master = music = effects = 0f; }
        }
        private static float Slider(SliderSettingItem slider)
        {
            if (slider == null) return 0f;
            // A range with a negative minimum and a maximum at or below zero, such as -80 to 0, is
            // read as decibels; any other range is normalised.
            return slider.min < 0f && slider.max <= 0f ?
                PoliceAudioGain.Decibels(slider.value, slider.min,
                    slider.max) :
                PoliceAudioGain.Normalize(slider.value, slider.min,
                    slider.max);
        }
        /// <summary>
        /// Clears the cache so the next gain read reloads the settings right away.
        /// </summary>
        internal static void Reset()
        {
            settings = null; nextRead = 0f;
            master = music = effects = 0f;
        }
    }

    /// <summary>
    /// Each frame it calls TryRelease and destroys its own GameObject once the callback returns
    /// true or when no callback is set.
    /// </summary>
    internal sealed class PoliceChoiceLeaseRecovery : MonoBehaviour
    {
        internal Func<bool> TryRelease;
        private void Update()
        {
            if (TryRelease == null || TryRelease())
                UnityEngine.Object.Destroy(gameObject);
        }
    }
}
