/*
 * Runs the wanted-state machine from timestamps the caller supplies. BeginDay opens a day. NPC
 * kills and gunshots start suspects and panic. Tick turns expired warnings into officer waves and
 * clears suspects who escaped or disconnected. Officer deaths, arrest, surrender and bribes end
 * incidents. Every public call that takes a time goes through AcceptTime, so time must not go
 * backwards. State changes are queued as PoliceEvent values for the host to collect with
 * DrainEvents. Randomness comes from xorshift streams seeded by hashing the day token, the
 * constructor seed, the player and the incident, so the same inputs replay the same waves, hits
 * and bribe outcomes.
 */
using System;
using System.Collections.Generic;

namespace ItsThePolice.Core
{
    public sealed class PoliceDirector
    {
        /// <summary>
        /// Size of a regular wave, and the divisor used to spread its officers' shots over one shot
        /// interval.
        /// </summary>
        public const int OfficersPerWave = 3;
        /// <summary>
        /// Once this many distinct NPC keys have been recorded for the day, further kills are
        /// ignored and do not even start panic.
        /// </summary>
        public const int MaximumNpcKeysPerDay = 512;
        /// <summary>
        /// Queue treats reaching this count as overflow and switches the director into the held
        /// state instead of dropping single events.
        /// </summary>
        public const int MaximumEvents = 512;
        /// <summary>
        /// Counts ledger players plus pending bribe plans for players not yet in the ledger.
        /// </summary>
        public const int MaximumLedgerPlayers = 64;
        private readonly PoliceOptions options;
        private readonly int seed;
        private readonly Dictionary<ulong, Suspect> suspects = new Dictionary<ulong, Suspect>();
        private readonly Dictionary<int, Officer> officers = new Dictionary<int, Officer>();
        /// <summary>
        /// Records NPC keys already reported today, so the same NPC reported twice counts once.
        /// Keys that differ only in letter case are distinct.
        /// </summary>
        private readonly HashSet<string> killedKeys = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<PoliceEvent> events = new List<PoliceEvent>();
        /// <summary>
        /// Null means no day is open, which makes Active false.
        /// </summary>
        private string dayToken;
        /// <summary>
        /// Ledger scope, which can outlive several day tokens: the ledger is cleared only when this
        /// key changes.
        /// </summary>
        private string financialDayKey;
        private readonly Dictionary<ulong, BribeLedgerRecord> ledger = new Dictionary<ulong, BribeLedgerRecord>();
        /// <summary>
        /// Holds at most one bribe plan per player between PrepareExit and CommitExit or
        /// CancelExit. While a plan is present, CanExit refuses that player.
        /// </summary>
        private readonly Dictionary<ulong, PoliceExitPlan> pendingExits = new Dictionary<ulong, PoliceExitPlan>();
        private long nextExitId;
        private int nextOfficerId;
        private int nextIncidentId;
        /// <summary>
        /// Latest accepted timestamp.
        /// </summary>
        private double lastTime;
        private double panicEndsAt;
        private bool panic;
        /// <summary>
        /// Set when the event queue overflows. It blocks almost all work until the next BeginDay.
        /// </summary>
        private bool held;

        public PoliceDirector(PoliceOptions options, int seed)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            this.options = options.CopyValidated();
            this.seed = seed;
        }

        public string DayToken { get { return dayToken ?? ""; } }
        public string FinancialDayKey { get { return financialDayKey ?? ""; } }
        public bool Active { get { return dayToken != null && !held; } }
        public bool Held { get { return held; } }
        public int WantedCount { get { return suspects.Count; } }
        public int OfficerCount { get { return officers.Count; } }
        public double PanicEndsAt { get { return panic ? panicEndsAt : 0; } }
        public bool PanicActive { get { return panic && Active; } }

        /// <summary>
        /// The financial key defaults to the day token. Repeating the current pair only advances
        /// time, and returns false if that time is earlier. A new pair clears every suspect and the
        /// kill list, but keeps the bribe ledger when only the day token changed: moving from
        /// ("d1", "m1") to ("d2", "m1") keeps bribes used under "m1". lastTime is set directly, so
        /// a new day may start earlier than the last accepted time.
        /// </summary>
        public bool BeginDay(string token, double now, string financialDayKey = null)
        {
            string moneyKey = financialDayKey ?? token;
            if (!ValidToken(token) || !ValidToken(moneyKey) || !ValidTime(now)) return false;
            if (dayToken == token && this.financialDayKey == moneyKey) return AcceptTime(now);
            // Runs before dayToken is replaced, so the clear events carry the old day's token.
            Cleanup(ClearReason.DayChanged);
            if (this.financialDayKey != moneyKey) { ledger.Clear(); this.financialDayKey = moneyKey; }
            dayToken = token;
            lastTime = now;
            killedKeys.Clear();
            held = false;
            return true;
        }

        /// <summary>
        /// Leaves the ledger and financial key in place, so the ledger can still be exported or
        /// merged after the day ends.
        /// </summary>
        public bool EndDay(double now)
        {
            if (!AcceptTime(now)) return false;
            Cleanup(ClearReason.DayEnded);
            dayToken = null;
            killedKeys.Clear();
            return true;
        }

        /// <summary>
        /// The kill is recorded and panic starts before the held check. That check catches an
        /// overflow caused by the panic event itself. A player who is already wanted only has
        /// exposure refreshed, with no new warning. A new suspect is refused at MaximumSuspects,
        /// but the key stays recorded. Returns true only when the player is or becomes wanted.
        /// </summary>
        public bool OnNpcKilled(ulong player, string npcKey, double now)
        {
            if (!Active || player == 0 || !ValidNpcKey(npcKey) || !AcceptTime(now) ||
                killedKeys.Contains(npcKey) || killedKeys.Count >= MaximumNpcKeysPerDay) return false;
            killedKeys.Add(npcKey);
            SetPanic(now);
            if (held) return false;
            if (suspects.TryGetValue(player, out Suspect existing))
            {
                existing.LastExposedAt = now;
                return true;
            }
            if (suspects.Count >= options.MaximumSuspects || nextIncidentId == int.MaxValue) return false;
            Suspect suspect = new Suspect {
                Player = player,
                Incident = ++nextIncidentId,
                Warning = true,
                WarningEndsAt = now + options.WarningSeconds,
                LastExposedAt = now
            };
            // Salt 0 gives the reinforcement stream. Officer streams use the officer id as salt,
            // and ids start at 1, so the streams never share a seed by salt alone.
            suspect.WaveRandom = DeriveSeed(suspect.Player, suspect.Incident, 0);
            suspects.Add(player, suspect);
            Queue(new PoliceEvent {
                Type = PoliceEventType.Warning,
                DayToken = dayToken,
                Player = player,
                ExpiresAt = suspect.WarningEndsAt
            });
            return true;
        }

        /// <summary>
        /// Refreshes exposure only for a player who is already wanted and never creates a suspect.
        /// Returns false if the panic event pushed the director into the held state.
        /// </summary>
        public bool OnPlayerGunshot(ulong player, double now)
        {
            if (!Active || player == 0 || !AcceptTime(now)) return false;
            if (suspects.TryGetValue(player, out Suspect suspect)) suspect.LastExposedAt = now;
            SetPanic(now);
            return !held;
        }

        /// <summary>
        /// Each roster must hold at most six distinct nonzero ids, or the whole tick is refused
        /// before time advances. An empty connected roster clears every suspect as Disconnected.
        /// Suspects are visited in player-id order, so events come out in a fixed order.
        /// </summary>
        public bool Tick(double now, ulong[] connectedPlayers, ulong[] ownOfficerTargets)
        {
            if (!Active || !TryRoster(connectedPlayers, out HashSet<ulong> connected) ||
                !TryRoster(ownOfficerTargets, out HashSet<ulong> ownTargets) || !AcceptTime(now)) return false;
            foreach (Suspect suspect in OrderedSuspects())
            {
                // Clear or SpawnWave can overflow the queue during the loop. That wipes the
                // suspect table, so the rest of the snapshot array must not be used.
                if (held) break;
                if (!connected.Contains(suspect.Player))
                {
                    Clear(suspect, ClearReason.Disconnected);
                    continue;
                }
                // A listed player with live officers counts as exposed, which keeps pushing the
                // evasion deadline back.
                if (ownTargets.Contains(suspect.Player) && suspect.Officers.Count > 0) suspect.LastExposedAt = now;
                // With EvasionSeconds 30 and a last exposure at 100, a tick at 130 or later clears
                // the suspect as Escaped. External suspects and suspects still under warning never
                // escape here.
                if (options.EvasionEnabled && !suspect.External && !suspect.Warning &&
                    now >= suspect.LastExposedAt + options.EvasionSeconds) Clear(suspect, ClearReason.Escaped);
                else if (suspect.Warning && now >= suspect.WarningEndsAt) SpawnWave(suspect, now);
            }
            // Panic ends only here. SetPanic keeps moving panicEndsAt later while shots and kills
            // continue.
            if (panic && now >= panicEndsAt)
            {
                panic = false;
                Queue(new PoliceEvent { Type = PoliceEventType.PanicEnded, DayToken = dayToken });
            }
            return true;
        }

        /// <summary>
        /// Removes the officer from both the global table and its suspect's list. When the last
        /// officer of a normal suspect dies, a roll from that suspect's stream decides the outcome.
        /// With ReinforcementChance .75, a roll of .6 spawns a new wave. A roll of .8, or reaching
        /// the wave cap, clears the suspect as WaveResolved. External incidents stay open for the
        /// caller to handle.
        /// </summary>
        public bool OnOfficerKilled(int officerId, double now)
        {
            if (!Active || officerId <= 0 || !officers.TryGetValue(officerId, out Officer officer) || !AcceptTime(now)) return false;
            officers.Remove(officerId);
            Suspect suspect = officer.Suspect;
            suspect.Officers.Remove(officerId);
            if (suspect.Officers.Count > 0 || suspect.External) return true;
            double roll = NextRandom(ref suspect.WaveRandom);
            if (suspect.Wave < options.MaximumWavesPerIncident && roll < options.ReinforcementChance)
                SpawnWave(suspect, now);
            else Clear(suspect, ClearReason.WaveResolved);
            return true;
        }

        /// <summary>
        /// Restarts the arrival grace and shot schedule of the current wave without spawning
        /// officers. At now 50, grace 4 and interval 2, grace ends at 54 and three officers are due
        /// at 54, 54.67 and 55.33. Positions in the officer list set the stagger, so survivors
        /// close the gaps left by dead officers.
        /// </summary>
        public bool DeferWaveArrival(ulong player, double now)
        {
            if (!Active || player == 0 || !suspects.TryGetValue(player, out Suspect suspect) ||
                suspect.Warning || suspect.Officers.Count == 0 || !AcceptTime(now)) return false;
            suspect.LastExposedAt = now;
            double grace = now + options.ArrivalGraceSeconds;
            suspect.ArrivalGraceEndsAt = grace;
            double firstShot = now + Math.Max(options.ArrivalGraceSeconds, options.ShotIntervalSeconds);
            suspect.NextOfficerShotAt = firstShot;
            for (int index = 0; index < suspect.Officers.Count; index++)
            {
                if (officers.TryGetValue(suspect.Officers[index], out Officer officer))
                    officer.NextShotAt = firstShot + index * options.ShotIntervalSeconds / WaveSize(suspect);
            }
            return true;
        }

        public bool OnArrested(ulong player, double now)
        {
            if (!Active || player == 0 || !suspects.TryGetValue(player, out Suspect suspect) || !AcceptTime(now)) return false;
            Clear(suspect, ClearReason.Arrested);
            return true;
        }

        /// <summary>
        /// The incident id must match, so a surrender request made for an earlier incident cannot
        /// clear a newer one. Surrender clears at once and creates no exit plan.
        /// </summary>
        public bool OnSurrenderQueued(ulong player, int incident, double now)
        {
            if (!Active || player == 0 || incident <= 0 ||
                !CanExit(player, PoliceActionKind.Surrender) ||
                !suspects.TryGetValue(player, out Suspect suspect) ||
                suspect.Incident != incident || !AcceptTime(now)) return false;
            Clear(suspect, ClearReason.Surrendered);
            return true;
        }

        public bool HasWanted(ulong player)
        {
            return Active && player != 0 && suspects.ContainsKey(player);
        }

        public double GetSurrenderFraction(ulong player)
        {
            return .1d;
        }

        /// <summary>
        /// Allows one bribe per player per financial day. For capacity, pending plans for players
        /// not yet in the ledger count as taken slots. With 63 ledger players and one such pending
        /// plan, another new player is refused.
        /// </summary>
        public bool CanBribe(ulong player)
        {
            return options.AllowBribe && HasWanted(player) && !IsExternalIncident(player) && !pendingExits.ContainsKey(player) &&
                   (!ledger.TryGetValue(player, out BribeLedgerRecord record) || !record.Used) &&
                   (ledger.ContainsKey(player) || ledger.Count + PendingNewBribes() < MaximumLedgerPlayers);
        }

        public bool CanExit(ulong player, PoliceActionKind action)
        {
            return HasWanted(player) && !IsExternalIncident(player) && !pendingExits.ContainsKey(player) && ((action == PoliceActionKind.Surrender && options.AllowSurrender) ||
                   (action == PoliceActionKind.Bribe && CanBribe(player)));
        }

        /// <summary>
        /// Only bribes produce a plan, and the caller must already have checked that the player can
        /// pay. The outcome is fixed here, before any charge. The plan records the day token,
        /// financial key and incident, so CommitExit can reject it if any of them changed. Returns
        /// null when refused.
        /// </summary>
        public PoliceExitPlan PrepareExit(ulong player, PoliceActionKind action, bool costAffordable, double now)
        {
            if (action != PoliceActionKind.Bribe || !costAffordable || !CanExit(player, action) || nextExitId == long.MaxValue || !AcceptTime(now)) return null;
            Suspect suspect = suspects[player];
            bool success = BribeSucceeds(player);
            PoliceExitPlan plan = new PoliceExitPlan(++nextExitId, player, action, dayToken, financialDayKey, .1d, success, suspect.Incident);
            // Reserving the plan makes CanExit and CanBribe refuse this player until the plan is
            // committed, cancelled or dropped.
            pendingExits.Add(player, plan);
            return plan;
        }

        /// <summary>
        /// Expected order is PrepareExit, then the host's charge, then this call. An unconfirmed
        /// charge discards the plan. A stale day, key, incident or time returns false and leaves
        /// the plan in place. A failed bribe still uses up the player's bribe, keeps them wanted
        /// and restarts their evasion timer.
        /// </summary>
        public bool CommitExit(ulong player, long planId, bool nativeChargeConfirmed, double now)
        {
            if (player == 0 || planId <= 0 || !pendingExits.TryGetValue(player, out PoliceExitPlan plan) ||
                plan.Id != planId || plan.Action != PoliceActionKind.Bribe)
            {
                return false;
            }
            if (!nativeChargeConfirmed)
            {
                pendingExits.Remove(player);
                return false;
            }
            if (!Active || plan.DayToken != dayToken || plan.FinancialDayKey != financialDayKey ||
                !suspects.TryGetValue(player, out Suspect suspect) || plan.Incident != suspect.Incident || !AcceptTime(now))
            {
                return false;
            }
            pendingExits.Remove(player);
            if (plan.Action == PoliceActionKind.Bribe)
            {
                // The plan is already removed at this point. A player already marked as used
                // therefore gets no second outcome.
                if (ledger.TryGetValue(player, out BribeLedgerRecord record) && record.Used) return false;
                ledger[player] = new BribeLedgerRecord { Player = player, Used = true, Failed = !plan.Success };
                if (!plan.Success)
                {
                    suspect.LastExposedAt = now;
                    Queue(new PoliceEvent { Type = PoliceEventType.BribeFailed, DayToken = dayToken, Player = player });
                    return true;
                }
            }
            Clear(suspect, plan.Action == PoliceActionKind.Surrender ? ClearReason.Surrendered : ClearReason.Bribed);
            return true;
        }

        public bool CancelExit(ulong player, long planId)
        {
            if (player == 0 || planId <= 0 || !pendingExits.TryGetValue(player, out PoliceExitPlan plan) || plan.Id != planId) return false;
            pendingExits.Remove(player);
            return true;
        }

        /// <summary>
        /// Returns right after the nested call removes the plan, so the dictionary is never
        /// enumerated again after it changes.
        /// </summary>
        public bool CancelExit(long planId)
        {
            if (planId <= 0) return false;
            foreach (PoliceExitPlan plan in pendingExits.Values)
                if (plan.Id == planId) return CancelExit(plan.Player, planId);
            return false;
        }

        /// <summary>
        /// Returns copies sorted by player id, so callers cannot change the live ledger through
        /// them.
        /// </summary>
        public BribeLedgerRecord[] ExportLedger()
        {
            List<ulong> keys = new List<ulong>(ledger.Keys);
            keys.Sort();
            List<BribeLedgerRecord> records = new List<BribeLedgerRecord>();
            foreach (ulong key in keys) records.Add(new BribeLedgerRecord { Player = key, Used = ledger[key].Used, Failed = ledger[key].Failed });
            return records.ToArray();
        }

        /// <summary>
        /// Merges saved records for the same financial day, or adopts that day if none is set yet.
        /// All records are validated before anything changes. Null entries, zero ids, duplicates
        /// and a Failed record without Used reject the whole import. Capacity counts existing,
        /// imported and pending-bribe players together. Unused records are skipped. Flags are
        /// combined with OR, so an import can mark a bribe as used but never clear one.
        /// </summary>
        public bool ImportLedger(string moneyDay, BribeLedgerRecord[] records)
        {
            if (!ValidToken(moneyDay) || records == null || records.Length > MaximumLedgerPlayers ||
                (financialDayKey != null && financialDayKey != moneyDay)) return false;
            HashSet<ulong> seen = new HashSet<ulong>();
            HashSet<ulong> used = new HashSet<ulong>(ledger.Keys);
            foreach (BribeLedgerRecord record in records)
            {
                if (record == null || record.Player == 0 || !seen.Add(record.Player) || (record.Failed && !record.Used)) return false;
                if (record.Used) used.Add(record.Player);
            }
            foreach (PoliceExitPlan plan in pendingExits.Values)
                if (plan.Action == PoliceActionKind.Bribe) used.Add(plan.Player);
            if (used.Count > MaximumLedgerPlayers) return false;
            financialDayKey = moneyDay;
            foreach (BribeLedgerRecord record in records)
            {
                if (!record.Used) continue;
                if (!ledger.TryGetValue(record.Player, out BribeLedgerRecord current))
                    ledger.Add(record.Player, new BribeLedgerRecord { Player = record.Player, Used = true, Failed = record.Failed });
                else { current.Used |= record.Used; current.Failed |= record.Failed; }
                // Drops any pending plan for a player the import marks as used, so that player
                // cannot commit a second bribe.
                pendingExits.Remove(record.Player);
            }
            return true;
        }

        private int PendingNewBribes()
        {
            int count = 0;
            foreach (PoliceExitPlan plan in pendingExits.Values)
                if (plan.Action == PoliceActionKind.Bribe && !ledger.ContainsKey(plan.Player)) count++;
            return count;
        }

        /// <summary>
        /// Gives a 50% chance. The seed comes from the financial key rather than the day token, so
        /// a day-token change within the same financial day does not change the result.
        /// </summary>
        private bool BribeSucceeds(ulong player)
        {
            uint state = DeriveSeed(financialDayKey, player, 0, 0x42524942);
            return NextRandom(ref state) < .5d;
        }

        /// <summary>
        /// Returns Fired false when any gate fails: line of sight, warning, arrival grace, the
        /// officer's own cooldown, or the suspect-wide next-shot time. Player is filled even then.
        /// With interval 2 and three officers, a shot at 60 sets this officer's next shot to 62 and
        /// the wave's to 60.67. The hit roll uses this officer's own stream.
        /// </summary>
        public OfficerShotResult TryOfficerFire(
            int officerId, double now, bool hasLineOfSight, BodyParts availableParts)
        {
            OfficerShotResult result = new OfficerShotResult { OfficerId = officerId };
            if (!Active || officerId <= 0 || !officers.TryGetValue(officerId, out Officer officer) || !AcceptTime(now)) return result;
            result.Player = officer.Suspect.Player;
            if (!hasLineOfSight || officer.Suspect.Warning || now < officer.Suspect.ArrivalGraceEndsAt ||
                now < officer.NextShotAt || now < officer.Suspect.NextOfficerShotAt) return result;
            officer.Suspect.LastExposedAt = now;
            officer.NextShotAt = now + options.ShotIntervalSeconds;
            officer.Suspect.NextOfficerShotAt = now + options.ShotIntervalSeconds / WaveSize(officer.Suspect);
            result.Fired = true;
            SetPanic(now);
            // SetPanic may have overflowed the queue. In that case the shot is withdrawn.
            if (held) { result.Fired = false; return result; }
            result.Hit = NextRandom(ref officer.ShotRandom) < options.ShotAccuracy;
            if (result.Hit) result.Zone = NextInjury(officer.Suspect, availableParts);
            return result;
        }

        /// <summary>
        /// Hands over all queued events and empties the queue. If 512 events stay undrained, the
        /// director is forced into the held state.
        /// </summary>
        public PoliceEvent[] DrainEvents()
        {
            PoliceEvent[] result = events.ToArray();
            events.Clear();
            return result;
        }

        public SuspectSnapshot[] GetSuspects()
        {
            List<SuspectSnapshot> result = new List<SuspectSnapshot>();
            foreach (Suspect suspect in OrderedSuspects())
                result.Add(new SuspectSnapshot {
                    Player = suspect.Player,
                    Incident = suspect.Incident,
                    Warning = suspect.Warning,
                    Wave = suspect.Wave,
                    LivingOfficers = suspect.Officers.Count,
                    WarningEndsAt = suspect.WarningEndsAt,
                    ArrivalGraceEndsAt = suspect.ArrivalGraceEndsAt,
                    EvasionEndsAt = options.EvasionEnabled && !suspect.External ? suspect.LastExposedAt + options.EvasionSeconds : 0,
                    InjuryStage = suspect.InjuryStage
                });
            return result.ToArray();
        }

        public OfficerSnapshot[] GetOfficers()
        {
            List<int> identities = new List<int>(officers.Keys);
            identities.Sort();
            List<OfficerSnapshot> result = new List<OfficerSnapshot>();
            foreach (int id in identities)
            {
                Officer officer = officers[id];
                result.Add(new OfficerSnapshot {
                    Id = id,
                    Player = officer.Suspect.Player,
                    Wave = officer.Suspect.Wave,
                    NextShotAt = Math.Max(officer.NextShotAt, officer.Suspect.NextOfficerShotAt),
                    ArrivalGraceEndsAt = officer.Suspect.ArrivalGraceEndsAt
                });
            }
            return result.ToArray();
        }

        private void SpawnWave(Suspect current, double now) { SpawnWave(current, now, OfficersPerWave); }

        /// <summary>
        /// Replaces any current incident for the player with an external one. It starts with no
        /// warning and no officers. Officers appear only through QueueExternalWave, and the
        /// incident skips evasion and automatic reinforcement.
        /// </summary>
        public bool BeginExternalIncident(ulong player, double now)
        {
            if (!Active || player == 0 || !AcceptTime(now) || nextIncidentId == int.MaxValue) return false;
            if (suspects.TryGetValue(player, out Suspect previous)) Clear(previous, ClearReason.WaveResolved);
            if (suspects.Count >= options.MaximumSuspects) return false;
            Suspect suspect = new Suspect {
                Player = player,
                Incident = ++nextIncidentId,
                External = true,
                Warning = false,
                ExternalWaveSize = AtmRobberyDirector.NormalOfficers,
                LastExposedAt = now
            };
            suspect.WaveRandom = DeriveSeed(player, suspect.Incident, 0);
            suspects.Add(player, suspect);
            return true;
        }

        public bool IsExternalIncident(ulong player)
        {
            return Active && suspects.TryGetValue(player, out Suspect suspect) && suspect.External;
        }

        /// <summary>
        /// Accepts only sizes 5 or 7, and only after the previous external wave is gone and while
        /// under the wave cap. Returns the new officer ids, or an empty array when refused.
        /// </summary>
        public int[] QueueExternalWave(ulong player, int count, double now)
        {
            if (!Active || (count != AtmRobberyDirector.NormalOfficers && count != AtmRobberyDirector.HighHeatOfficers) || !AcceptTime(now) ||
                !suspects.TryGetValue(player, out Suspect suspect) || !suspect.External ||
                suspect.Officers.Count != 0 || suspect.Wave >= options.MaximumWavesPerIncident)
                return new int[0];
            suspect.ExternalWaveSize = count;
            SpawnWave(suspect, now, count);
            return suspect.Officers.ToArray();
        }

        public bool ClearExternalIncident(ulong player, double now)
        {
            if (!Active || !AcceptTime(now) || !suspects.TryGetValue(player, out Suspect suspect) || !suspect.External) return false;
            Clear(suspect, ClearReason.WaveResolved);
            return true;
        }

        /// <summary>
        /// Used as a divisor when spreading shots. For external incidents it never drops below 5.
        /// </summary>
        private static int WaveSize(Suspect current)
        {
            return current.External ? Math.Max(AtmRobberyDirector.NormalOfficers, current.ExternalWaveSize) : OfficersPerWave;
        }

        /// <summary>
        /// If the new ids would pass int.MaxValue, the suspect is cleared with reason Held instead.
        /// At now 10, grace 4 and interval 2, grace ends at 14 and three officers are due at 14,
        /// 14.67 and 15.33. A wave of seven is spaced 2/7 ≈ 0.29 s apart.
        /// </summary>
        private void SpawnWave(Suspect current, double now, int count)
        {
            if (held) return;
            if (nextOfficerId > int.MaxValue - count) { Clear(current, ClearReason.Held); return; }
            current.Warning = false;
            current.Wave += 1;
            current.LastExposedAt = now;
            current.ArrivalGraceEndsAt = now + options.ArrivalGraceSeconds;
            // Keeps the first shot from coming before grace ends or sooner than one normal
            // interval.
            double firstShot = now + Math.Max(options.ArrivalGraceSeconds, options.ShotIntervalSeconds);
            current.NextOfficerShotAt = firstShot;
            int[] ids = new int[count];
            for (int index = 0; index < count; index++)
            {
                int identity = ++nextOfficerId;
                Officer officer = new Officer {
                    Id = identity,
                    Suspect = current,
                    NextShotAt = firstShot + index * options.ShotIntervalSeconds / count,
                    ShotRandom = DeriveSeed(current.Player, current.Incident, identity)
                };
                officers.Add(identity, officer);
                current.Officers.Add(identity);
                ids[index] = identity;
            }
            Queue(new PoliceEvent { Type = PoliceEventType.SpawnWave, DayToken = dayToken, Player = current.Player, Wave = current.Wave, OfficerIds = ids });
            // Uses a separate copy of the id array, so a consumer that changes one event's ids
            // does not alter the other event.
            Queue(new PoliceEvent { Type = PoliceEventType.WaveArrived, DayToken = dayToken, Player = current.Player, Wave = current.Wave,
                OfficerIds = (int[])ids.Clone(), ExpiresAt = current.ArrivalGraceEndsAt });
        }

        /// <summary>
        /// DespawnWave is queued only when officers existed, and WantedCleared is queued for every
        /// suspect. Any pending exit plan is dropped, so it cannot be committed after the incident
        /// ends.
        /// </summary>
        private void Clear(Suspect current, ClearReason reason)
        {
            if (current.Officers.Count > 0)
            {
                int[] ids = current.Officers.ToArray();
                foreach (int id in ids) officers.Remove(id);
                Queue(new PoliceEvent { Type = PoliceEventType.DespawnWave, DayToken = dayToken, Player = current.Player,
                    Wave = current.Wave, OfficerIds = ids, Reason = reason });
            }
            current.Officers.Clear();
            suspects.Remove(current.Player);
            pendingExits.Remove(current.Player);
            Queue(new PoliceEvent { Type = PoliceEventType.WantedCleared, DayToken = dayToken, Player = current.Player,
                Wave = current.Wave, Reason = reason });
        }

        private void Cleanup(ClearReason reason)
        {
            foreach (Suspect suspect in OrderedSuspects()) Clear(suspect, reason);
            officers.Clear();
            pendingExits.Clear();
            if (panic)
            {
                panic = false;
                Queue(new PoliceEvent { Type = PoliceEventType.PanicEnded, DayToken = dayToken });
            }
            panicEndsAt = 0;
        }

        /// <summary>
        /// Each call moves the end to now plus PanicSeconds. PanicStarted is queued only when panic
        /// goes from off to on.
        /// </summary>
        private void SetPanic(double now)
        {
            panicEndsAt = now + options.PanicSeconds;
            if (!panic)
            {
                panic = true;
                Queue(new PoliceEvent { Type = PoliceEventType.PanicStarted, DayToken = dayToken, ExpiresAt = panicEndsAt });
            }
        }

        /// <summary>
        /// On overflow, all suspects, officers, plans, panic and queued events are wiped. One
        /// WantedCleared event with reason Held and no player replaces them.
        /// </summary>
        private void Queue(PoliceEvent value)
        {
            if (held) return;
            if (events.Count >= MaximumEvents)
            {
                held = true;
                suspects.Clear();
                officers.Clear();
                pendingExits.Clear();
                panic = false;
                events.Clear();
                events.Add(new PoliceEvent {
                    Type = PoliceEventType.WantedCleared,
                    DayToken = dayToken,
                    Reason = ClearReason.Held
                });
                return;
            }
            events.Add(value);
        }

        /// <summary>
        /// Returns a sorted copy, so callers may clear suspects while iterating and events follow
        /// player-id order.
        /// </summary>
        private Suspect[] OrderedSuspects()
        {
            List<ulong> keys = new List<ulong>(suspects.Keys);
            keys.Sort();
            List<Suspect> result = new List<Suspect>();
            foreach (ulong key in keys) result.Add(suspects[key]);
            return result.ToArray();
        }

        /// <summary>
        /// Walks left eye, mouth, right eye, body, skipping unavailable parts and advancing the
        /// stage each step. With stage 0 and only Mouth and Body available, the first hit gives
        /// Mouth at stage 2. The next gives Body at stage 4, and later hits give None.
        /// </summary>
        private static DamageZone NextInjury(Suspect current, BodyParts available)
        {
            while (current.InjuryStage < InjuryParts.Length)
            {
                int index = current.InjuryStage++;
                if ((available & InjuryParts[index]) != 0) return InjuryZones[index];
            }
            return DamageZone.None;
        }

        private uint DeriveSeed(ulong player, int incident, int salt)
        {
            return DeriveSeed(dayToken, player, incident, salt);
        }

        /// <summary>
        /// FNV-1a-style hash over the token characters, the seed, both halves of the player id, the
        /// incident and the salt. A zero result is replaced because an xorshift state of zero stays
        /// zero forever.
        /// </summary>
        private uint DeriveSeed(string token, ulong player, int incident, int salt)
        {
            uint result = 2166136261;
            foreach (char character in token) result = (result ^ character) * 16777619;
            result = (result ^ (uint)seed) * 16777619;
            result = (result ^ (uint)player) * 16777619;
            result = (result ^ (uint)(player >> 32)) * 16777619;
            result = (result ^ (uint)incident) * 16777619;
            result = (result ^ (uint)salt) * 16777619;
            return result == 0 ? 2654435769 : result;
        }

        /// <summary>
        /// Xorshift32 step. Dividing by 2^32 maps the state into [0, 1), so the result never
        /// reaches 1.
        /// </summary>
        private static double NextRandom(ref uint state)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return state / (uint.MaxValue + 1.0d);
        }

        /// <summary>
        /// An equal time is accepted. A rejected time leaves lastTime unchanged. Most callers test
        /// this last, so earlier failed checks do not advance the clock.
        /// </summary>
        private bool AcceptTime(double now)
        {
            if (!ValidTime(now) || now < lastTime) return false;
            lastTime = now;
            return true;
        }

        private static bool ValidTime(double now)
        {
            return !double.IsNaN(now) && !double.IsInfinity(now) && now >= 0 && now <= 1.0E12d;
        }

        private static bool ValidToken(string token)
        {
            return ValidText(token, 128);
        }

        private static bool ValidNpcKey(string key)
        {
            return ValidText(key, 96);
        }

        /// <summary>
        /// Refuses null, blank or too-long text, and any control or surrogate character, which
        /// rules out characters outside the Basic Multilingual Plane.
        /// </summary>
        private static bool ValidText(string value, int limit)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > limit) return false;
            foreach (char character in value) if (char.IsControl(character) || char.IsSurrogate(character)) return false;
            return true;
        }

        /// <summary>
        /// Allows at most six ids. Zero or a repeated id fails the whole roster.
        /// </summary>
        private static bool TryRoster(ulong[] values, out HashSet<ulong> result)
        {
            result = new HashSet<ulong>();
            if (values == null || values.Length > 6) return false;
            foreach (ulong value in values)
                if (value == 0 || !result.Add(value)) return false;
            return true;
        }

        /// <summary>
        /// InjuryZones below must stay in the same order as this array, because NextInjury pairs
        /// them by index.
        /// </summary>
        private static readonly BodyParts[] InjuryParts = {
            BodyParts.LeftEye, BodyParts.Mouth, BodyParts.RightEye, BodyParts.Body
        };
        private static readonly DamageZone[] InjuryZones = {
            DamageZone.LeftEye, DamageZone.Mouth, DamageZone.RightEye, DamageZone.Body
        };

        private sealed class Suspect
        {
            public ulong Player;
            public int Incident;
            public int Wave;
            public int InjuryStage;
            public bool External;
            public int ExternalWaveSize;
            public double WarningEndsAt;
            public double ArrivalGraceEndsAt;
            /// <summary>
            /// Wave-wide shot gate, which spreads the officers' shots across each interval.
            /// </summary>
            public double NextOfficerShotAt;
            /// <summary>
            /// Base time for the evasion deadline.
            /// </summary>
            public double LastExposedAt;
            public bool Warning;
            public uint WaveRandom;
            /// <summary>
            /// Officer ids in spawn order. Their positions set the shot stagger.
            /// </summary>
            public readonly List<int> Officers = new List<int>();
        }

        private sealed class Officer
        {
            public int Id;
            public Suspect Suspect;
            public double NextShotAt;
            /// <summary>
            /// This officer's own random stream for hit rolls.
            /// </summary>
            public uint ShotRandom;
        }
    }
}
