/*
 * Runs one ATM robbery at a time within a day, driven only by times the caller supplies. A robbery
 * moves through these stages: a seeded three-wire puzzle, a preparation countdown, waves the
 * caller must acknowledge with officer ids, kill reports, and a two-step cash-out (prepare, then
 * commit or abort). Every change bumps one revision counter, which callers echo back as
 * expectedRevision so stale requests are rejected. Effects for the game are queued as events that
 * the caller drains. Timed transitions happen only inside Advance, which is reached through Tick
 * and the Try methods after AcceptTime has rejected any time earlier than the last one.
 */
using System;
using System.Collections.Generic;

namespace ItsThePolice.Core
{
    public sealed class AtmRobberySnapshot
    {
        public long SessionId; public long Revision;
        public string DayToken = ""; public string FinancialDayKey = "";
        public ulong Player; public string AtmKey = ""; public int Floor;
        public AtmRobberyPhase Phase;
        /// <summary>
        /// SocketLabels[s] is the wire that belongs in socket s. ConnectedSockets[w] is the socket
        /// chosen for wire w, or -1 while unconnected.
        /// </summary>
        public int[] SocketLabels = new int[0], ConnectedSockets = new int[0];
        public int WrongAttempts;
        public double PreparationRemaining, DefenseElapsed, StageRemaining;
        public int CashoutPercent, WaveId, WaveOfficerCount;
        public int[] LivingOfficerIds = new int[0];
        public bool SpawnRequested; public double NextWaveAt;
    }

    public sealed class AtmRobberyEvent
    {
        public AtmRobberyEventType Type;
        public long SessionId; public long Revision;
        public string DayToken; public ulong Player; public string AtmKey;
        public int Floor, WaveId, OfficerCount;
        public int[] OfficerIds = new int[0];
        public AtmRobberyCancelReason CancelReason;
    }

    /// <summary>
    /// Frozen copy of the session taken by TryPrepareCashout. CurrentPlan accepts only this exact
    /// instance while it is still pending.
    /// </summary>
    public sealed class AtmCashoutPlan
    {
        public readonly long Id, SessionId, Revision;
        public readonly ulong Player;
        public readonly string DayToken, FinancialDayKey, AtmKey;
        public readonly int Percent;
        internal AtmCashoutPlan(long id, AtmRobberySnapshot value, int percent)
        {
            Id = id; SessionId = value.SessionId; Revision = value.Revision;
            Player = value.Player; DayToken = value.DayToken; FinancialDayKey = value.FinancialDayKey;
            AtmKey = value.AtmKey; Percent = percent;
        }
    }

    /// <summary>
    /// One-minute ATM heist.  Three wires are connected once, then waves of
    /// five or seven officers must be acknowledged and fought.  Surviving the
    /// defense allows a cash-out of 15 or 25 percent.
    /// </summary>
    public sealed class AtmRobberyDirector
    {
        /// <summary>
        /// TryStart also uses MaximumAtmsPerDay as the limit on ATM key length, and MaximumEvents
        /// as the highest floor it accepts.
        /// </summary>
        public const int WireCount = 3, MaximumWrongAttempts = 6, MaximumAtmsPerDay = 256, MaximumEvents = 1024, MaximumWaves = 128;
        public const double PreparationSeconds = 10, FirstStageSeconds = 30, TotalDefenseSeconds = 60, WaveGapSeconds = 5;
        public const int NormalOfficers = 5, HighHeatOfficers = 7;
        private readonly int seed;
        private string dayToken, financialDayKey;
        private double lastTime;
        /// <summary>
        /// These counters are never reset, so session, plan and revision numbers stay unique across
        /// days. Session ids start at 1, which lets SameOwner treat 0 as no session.
        /// </summary>
        private long nextSession = 0, nextPlan = 0, revision = 0;
        /// <summary>
        /// defenseStartedAt is set when the first wave is acknowledged, not when preparation ends.
        /// </summary>
        private double preparationEndsAt, defenseStartedAt;
        private bool defenseStarted;
        private AtmCashoutPlan pendingPlan;
        /// <summary>
        /// Cleared only when BeginDay sees a new financial day key. A new day token with the same
        /// key keeps machines marked as used.
        /// </summary>
        private readonly HashSet<string> usedAtms = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// knownOfficers holds every id seen this session, so ids cannot be reused. livingOfficers
        /// holds only the current wave's survivors.
        /// </summary>
        private readonly HashSet<int> knownOfficers = new HashSet<int>(), livingOfficers = new HashSet<int>();
        private readonly List<AtmRobberyEvent> events = new List<AtmRobberyEvent>();
        private AtmRobberySnapshot state = new AtmRobberySnapshot();

        public AtmRobberyDirector(int seed) { this.seed = seed; }
        public string DayToken { get { return dayToken ?? ""; } }
        public string FinancialDayKey { get { return financialDayKey ?? ""; } }
        public bool Active { get { return dayToken != null && IsInProgress(state.Phase); } }
        public int UsedAtmCount { get { return usedAtms.Count; } }

        /// <summary>
        /// The financial key defaults to the token. After EndDay, an earlier time is accepted and
        /// replaces lastTime.
        /// </summary>
        public bool BeginDay(string token, double now, string financialDayKey = null)
        {
            string banking = financialDayKey ?? token;
            if (!ValidText(token, 128) || !ValidText(banking, 128) || !ValidTime(now)) return false;
            // Repeating the same day only advances the clock, leaving any robbery untouched.
            if (dayToken == token && this.financialDayKey == banking) return AcceptTime(now);
            if (dayToken != null && now < lastTime) return false;
            if (IsInProgress(state.Phase)) CancelInternal(AtmRobberyCancelReason.DayChanged);
            if (this.financialDayKey != banking) usedAtms.Clear();
            dayToken = token; this.financialDayKey = banking; lastTime = now; state = new AtmRobberySnapshot();
            pendingPlan = null; livingOfficers.Clear(); knownOfficers.Clear(); defenseStarted = false;
            return true;
        }

        /// <summary>
        /// The cancelled state stays in place, so later snapshots show Cancelled until the next
        /// BeginDay or TryStart.
        /// </summary>
        public bool EndDay(double now)
        {
            if (dayToken == null || !AcceptTime(now)) return false;
            if (IsInProgress(state.Phase)) CancelInternal(AtmRobberyCancelReason.DayEnded);
            dayToken = null;
            return true;
        }

        /// Durable used-machine key, independent of all interruption reasons.
        public bool WasAtmUsed(string atmKey) { return atmKey != null && usedAtms.Contains(atmKey); }

        /// <summary>
        /// Also refuses while more than 896 undrained events are queued, which leaves room for the
        /// events a session queues.
        /// </summary>
        public bool TryStart(ulong player, string atmKey, int floor, double now)
        {
            if (dayToken == null || IsInProgress(state.Phase) || player == 0 || !ValidText(atmKey, MaximumAtmsPerDay)
                || floor < 0 || floor > MaximumEvents || usedAtms.Contains(atmKey) || usedAtms.Count >= MaximumAtmsPerDay
                || nextSession == long.MaxValue || events.Count > MaximumEvents - 128 || !AcceptTime(now)) return false;
            // Initializers run in order, so MakePuzzle sees the session id that was just
            // incremented.
            state = new AtmRobberySnapshot { SessionId = ++nextSession, Player = player, AtmKey = atmKey, Floor = floor,
                Phase = AtmRobberyPhase.Puzzle, DayToken = dayToken, FinancialDayKey = financialDayKey,
                SocketLabels = MakePuzzle(atmKey, player, nextSession), ConnectedSockets = new int[] { -1, -1, -1 } };
            preparationEndsAt = 0; defenseStartedAt = 0; defenseStarted = false; pendingPlan = null;
            livingOfficers.Clear(); knownOfficers.Clear();
            Changed(); Queue(AtmRobberyEventType.PuzzleStarted, AtmRobberyCancelReason.None);
            return true;
        }

        /// <summary>
        /// Every change, including a wrong attempt, bumps the revision, so the caller must take a
        /// fresh snapshot before each try.
        /// </summary>
        public bool TryConnectWire(long sessionId, ulong player, int wire, int socket, long expectedRevision, double now)
        {
            if (!SameOwner(sessionId, player) || state.Phase != AtmRobberyPhase.Puzzle || expectedRevision != state.Revision
                || wire < 0 || wire >= WireCount || socket < 0 || socket >= WireCount || state.ConnectedSockets[wire] != -1 || !AcceptTime(now)) return false;
            // Reusing an occupied socket is rejected without counting as a wrong attempt.
            foreach (int existing in state.ConnectedSockets) if (existing == socket) return false;
            if (state.SocketLabels[socket] != wire) {
                ++state.WrongAttempts; Changed();
                // The sixth wrong attempt cancels the robbery with PuzzleFailed.
                if (state.WrongAttempts >= MaximumWrongAttempts) CancelInternal(AtmRobberyCancelReason.PuzzleFailed);
                return false;
            }
            state.ConnectedSockets[wire] = socket; Changed();
            foreach (int connected in state.ConnectedSockets) if (connected == -1) return true;
            // The machine is marked used only once all three wires are in place. A puzzle that
            // fails or is cancelled leaves the ATM available.
            usedAtms.Add(state.AtmKey);
            // For example, finishing at 100 means the first wave is requested at the first Advance
            // at or after 110.
            state.Phase = AtmRobberyPhase.Preparation; preparationEndsAt = now + PreparationSeconds;
            Changed(); Queue(AtmRobberyEventType.PreparationStarted, AtmRobberyCancelReason.None);
            return true;
        }

        public bool Tick(double now)
        {
            if (dayToken == null || !AcceptTime(now)) return false;
            Advance(now); return true;
        }

        /// <summary>
        /// Reads only and never calls AcceptTime or Advance. An invalid or earlier time falls back
        /// to lastTime, and the stored phase may lag until the next Tick.
        /// </summary>
        public AtmRobberySnapshot Snapshot(double now)
        {
            double clock = ValidTime(now) && now >= lastTime ? now : lastTime;
            int[] living = new int[livingOfficers.Count]; livingOfficers.CopyTo(living); Array.Sort(living);
            double elapsed = DefenseElapsed(clock);
            return new AtmRobberySnapshot { SessionId = state.SessionId, Revision = state.Revision,
                DayToken = state.DayToken, FinancialDayKey = state.FinancialDayKey, Player = state.Player, AtmKey = state.AtmKey, Floor = state.Floor,
                Phase = state.Phase, SocketLabels = (int[])state.SocketLabels.Clone(), ConnectedSockets = (int[])state.ConnectedSockets.Clone(),
                WrongAttempts = state.WrongAttempts,
                PreparationRemaining = state.Phase == AtmRobberyPhase.Preparation ? Math.Max(0, preparationEndsAt - clock) : 0,
                DefenseElapsed = elapsed,
                StageRemaining = state.Phase == AtmRobberyPhase.Defense ? Math.Max(0, FirstStageSeconds - elapsed)
                               : state.Phase == AtmRobberyPhase.HighHeat ? Math.Max(0, TotalDefenseSeconds - elapsed) : 0,
                CashoutPercent = CashoutPercent(), WaveId = state.WaveId, WaveOfficerCount = state.WaveOfficerCount,
                LivingOfficerIds = living, SpawnRequested = state.SpawnRequested, NextWaveAt = state.NextWaveAt };
        }

        /// <summary>
        /// Inputs are checked before Advance and the phase again after it, because Advance may end
        /// the defense or cancel while catching up.
        /// </summary>
        public bool TryAcknowledgeWave(long sessionId, int waveId, int[] officerIds, double now)
        {
            if (dayToken == null || state.SessionId != sessionId || !state.SpawnRequested || state.WaveId != waveId
                || !IsFightingOrAwaiting(state.Phase) || !ValidOfficerGroup(officerIds, state.WaveOfficerCount) || !AcceptTime(now)) return false;
            Advance(now);
            if (!state.SpawnRequested || !IsFightingOrAwaiting(state.Phase)) return false;
            foreach (int id in officerIds) { knownOfficers.Add(id); livingOfficers.Add(id); }
            state.SpawnRequested = false; state.NextWaveAt = 0;
            // Only the first acknowledged wave starts the defense clock, so time spent waiting for
            // the first spawn does not count.
            if (!defenseStarted) { defenseStarted = true; defenseStartedAt = now; state.Phase = AtmRobberyPhase.Defense; }
            Changed(); return true;
        }

        public bool TryOfficerKilled(long sessionId, int officerId, double now)
        {
            if (dayToken == null || state.SessionId != sessionId || !IsFighting(state.Phase) || !livingOfficers.Contains(officerId) || !AcceptTime(now)) return false;
            Advance(now);
            if (!IsFighting(state.Phase)) return false;
            livingOfficers.Remove(officerId); Changed();
            // Killing the last officer schedules the next wave. A kill at 220 lets Advance request
            // one at 225 or later.
            if (livingOfficers.Count == 0) state.NextWaveAt = now + WaveGapSeconds;
            return true;
        }

        /// <summary>
        /// A pending plan blocks a second one until it is committed or aborted.
        /// </summary>
        public bool TryPrepareCashout(long sessionId, ulong player, long expectedRevision, double now, out AtmCashoutPlan plan)
        {
            plan = null;
            if (!SameOwner(sessionId, player) || !IsCashoutPhase(state.Phase) || expectedRevision != state.Revision || pendingPlan != null
                || nextPlan == long.MaxValue || !AcceptTime(now)) return false;
            Advance(now);
            // If Advance moved HighHeat to PaymentReady, the revision changed, so the caller must
            // retry with the new one and gets 25 instead of 15.
            if (expectedRevision != state.Revision || !IsCashoutPhase(state.Phase)) return false;
            int percent = CashoutPercent();
            if (percent != 15 && percent != 25) return false;
            // CashoutPending is not a fighting phase, so Advance makes no timed transitions or
            // wave requests while a plan waits.
            state.Phase = AtmRobberyPhase.CashoutPending; Changed();
            pendingPlan = new AtmCashoutPlan(++nextPlan, state, percent); plan = pendingPlan; return true;
        }

        public bool CommitCashout(AtmCashoutPlan plan, double now)
        {
            if (!CurrentPlan(plan) || !AcceptTime(now)) return false;
            pendingPlan = null; state.Phase = AtmRobberyPhase.Completed;
            state.SpawnRequested = false; state.NextWaveAt = 0; Changed();
            // ClearPolice is queued before the living set is cleared, so it carries the surviving
            // officer ids while Completed carries none. CancelInternal keeps the same order.
            Queue(AtmRobberyEventType.ClearPolice, AtmRobberyCancelReason.None);
            livingOfficers.Clear(); Queue(AtmRobberyEventType.Completed, AtmRobberyCancelReason.None);
            return true;
        }

        public bool AbortCashout(AtmCashoutPlan plan, double now)
        {
            if (!CurrentPlan(plan) || !AcceptTime(now)) return false;
            pendingPlan = null;
            // Plans come only from HighHeat or PaymentReady. An abort goes back to HighHeat unless
            // the full 60 seconds have passed by now.
            state.Phase = DefenseElapsed(now) >= TotalDefenseSeconds ? AtmRobberyPhase.PaymentReady : AtmRobberyPhase.HighHeat;
            Changed();
            if (state.Phase == AtmRobberyPhase.PaymentReady) {
                state.SpawnRequested = false; state.NextWaveAt = 0;
                Queue(AtmRobberyEventType.PaymentReady, AtmRobberyCancelReason.None);
            }
            return true;
        }

        /// Cancels only the robbery owned by the given player.
        /// Cancel(reason) cancels whatever robbery is in progress.
        public bool CancelPlayer(ulong player, AtmRobberyCancelReason reason, double now)
        {
            return player != 0 && state.Player == player && Cancel(reason, now);
        }

        public bool Cancel(AtmRobberyCancelReason reason, double now)
        {
            // Only reasons whose values lie between PlayerLeft and Held are accepted from callers.
            if (dayToken == null || !IsInProgress(state.Phase) || !ValidCancelReason(reason) || !AcceptTime(now)) return false;
            CancelInternal(reason); return true;
        }

        public AtmRobberyEvent[] DrainEvents()
        {
            // Returns the queued events in order and empties the queue. Callers should drain it
            // regularly, because TryStart and Queue both act on its size.
            AtmRobberyEvent[] result = events.ToArray(); events.Clear(); return result;
        }

        private void Advance(double now)
        {
            // When preparation ends, the first wave is requested with five officers, since the
            // phase is not yet HighHeat.
            if (state.Phase == AtmRobberyPhase.Preparation && now >= preparationEndsAt) { state.Phase = AtmRobberyPhase.AwaitingFirstWave; Changed(); RequestWave(); }
            if (!IsFighting(state.Phase)) return;
            double elapsed = DefenseElapsed(now);
            // The total is checked before the stage, so a long gap jumps straight to PaymentReady
            // without HeatIncreased. With a start at 200, a tick at 265 clamps elapsed to 60.
            if (elapsed >= TotalDefenseSeconds) {
                state.Phase = AtmRobberyPhase.PaymentReady; state.SpawnRequested = false; state.NextWaveAt = 0;
                Changed(); Queue(AtmRobberyEventType.PaymentReady, AtmRobberyCancelReason.None);
                return;
            }
            if (state.Phase == AtmRobberyPhase.Defense && elapsed >= FirstStageSeconds) {
                state.Phase = AtmRobberyPhase.HighHeat; Changed(); Queue(AtmRobberyEventType.HeatIncreased, AtmRobberyCancelReason.None);
            }
            // A NextWaveAt of 0 means no wave is scheduled. The next wave comes only after every
            // officer is dead and the gap has passed.
            if (!state.SpawnRequested && livingOfficers.Count == 0 && state.NextWaveAt > 0 && now >= state.NextWaveAt) RequestWave();
        }

        private void RequestWave()
        {
            // Past 128 waves, the robbery is cancelled with Held instead of spawning more.
            if (state.WaveId >= MaximumWaves) { CancelInternal(AtmRobberyCancelReason.Held); return; }
            // The size follows the phase at request time: 7 in HighHeat, otherwise 5.
            ++state.WaveId; state.WaveOfficerCount = state.Phase == AtmRobberyPhase.HighHeat ? HighHeatOfficers : NormalOfficers;
            state.SpawnRequested = true; state.NextWaveAt = 0; Changed();
            Queue(AtmRobberyEventType.SpawnWave, AtmRobberyCancelReason.None);
        }

        private void CancelInternal(AtmRobberyCancelReason reason)
        {
            pendingPlan = null; state.Phase = AtmRobberyPhase.Cancelled;
            state.SpawnRequested = false; state.NextWaveAt = 0; Changed();
            Queue(AtmRobberyEventType.ClearPolice, reason);
            livingOfficers.Clear(); Queue(AtmRobberyEventType.Cancelled, reason);
        }

        private bool SameOwner(long sessionId, ulong player) { return dayToken != null && sessionId > 0 && state.SessionId == sessionId && player != 0 && state.Player == player; }
        private bool CurrentPlan(AtmCashoutPlan plan) { return plan != null && object.ReferenceEquals(plan, pendingPlan) && dayToken != null
            && state.Phase == AtmRobberyPhase.CashoutPending && plan.SessionId == state.SessionId && plan.DayToken == dayToken && plan.FinancialDayKey == financialDayKey; }
        private int CashoutPercent() { return state.Phase == AtmRobberyPhase.HighHeat ? 15 : state.Phase == AtmRobberyPhase.PaymentReady ? 25 : 0; }
        /// <summary>
        /// Clamped to 0–60 and 0 before the first acknowledged wave, so a past or far-future time
        /// cannot give negative or overlong values.
        /// </summary>
        private double DefenseElapsed(double now) { return defenseStarted ? Math.Min(TotalDefenseSeconds, Math.Max(0, now - defenseStartedAt)) : 0; }
        private bool ValidOfficerGroup(int[] ids, int count)
        {
            // A group is accepted only while no officer is alive, with exactly the requested 5 to
            // 7 ids, each positive, unique and never seen before in this session.
            if (ids == null || ids.Length != count || count < NormalOfficers || count > HighHeatOfficers || livingOfficers.Count != 0) return false;
            HashSet<int> batch = new HashSet<int>(); foreach (int id in ids) if (id <= 0 || knownOfficers.Contains(id) || !batch.Add(id)) return false;
            return true;
        }
        private void Changed() { state.Revision = ++revision; }
        private void Queue(AtmRobberyEventType type, AtmRobberyCancelReason reason)
        {
            if (events.Count >= MaximumEvents) {
                // On overflow the queue is dropped, the robbery is cancelled and
                // a single clear-police event is queued instead.
                state.Phase = AtmRobberyPhase.Cancelled; state.SpawnRequested = false; state.NextWaveAt = 0;
                pendingPlan = null; livingOfficers.Clear(); events.Clear(); Changed();
                type = AtmRobberyEventType.ClearPolice; reason = AtmRobberyCancelReason.Held;
            }
            // Each event records the living ids, sorted, at the moment it is queued.
            int[] living = new int[livingOfficers.Count]; livingOfficers.CopyTo(living); Array.Sort(living);
            events.Add(new AtmRobberyEvent { Type = type, SessionId = state.SessionId, Revision = state.Revision,
                DayToken = state.DayToken, Player = state.Player, AtmKey = state.AtmKey, Floor = state.Floor,
                WaveId = state.WaveId, OfficerCount = state.WaveOfficerCount, OfficerIds = living, CancelReason = reason }); }
        /// <summary>
        /// Builds a 32-bit FNV-1a hash of the financial key and ATM key, then folds in the seed and
        /// both halves of the player and session. The result seeds an xorshift generator that
        /// shuffles the labels.
        /// </summary>
        private int[] MakePuzzle(string key, ulong player, long session)
        {
            uint hash = 2166136261U;
            string text = financialDayKey + "|" + key;
            for (int i = 0; i < text.Length; ++i) { hash ^= text[i]; hash *= 16777619U; }
            hash ^= unchecked((uint)seed); hash *= 16777619U; hash ^= unchecked((uint)player); hash *= 16777619U; hash ^= unchecked((uint)(player >> 32)); hash *= 16777619U;
            hash ^= unchecked((uint)session); hash *= 16777619U; hash ^= unchecked((uint)(session >> 32)); hash *= 16777619U;
            // Xorshift maps zero to zero, so a zero hash is replaced by a nonzero constant.
            if (hash == 0) hash = 0x9E3779B9U;
            int[] labels = new int[] { 0, 1, 2 };
            // Fisher–Yates: i=2 swaps with an index in 0..2, then i=1 with 0..1. This gives one of
            // the six orders, and the same inputs always give the same order.
            for (int i = labels.Length - 1; i > 0; --i) {
                hash ^= hash << 13; hash ^= hash >> 17; hash ^= hash << 5;
                int swap = (int)(hash % (uint)(i + 1)), old = labels[i];
                labels[i] = labels[swap]; labels[swap] = old;
            }
            return labels;
        }
        /// <summary>
        /// An equal time is accepted, so several calls may share one timestamp.
        /// </summary>
        private bool AcceptTime(double now)
        {
            if (!ValidTime(now) || now < lastTime) return false;
            lastTime = now; return true;
        }
        private static bool ValidTime(double now) { return !double.IsNaN(now) && !double.IsInfinity(now) && now >= 0 && now <= 1000000000000; }
        private static bool ValidText(string value, int limit)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > limit) return false;
            // Control characters and surrogates are rejected, which excludes any character outside
            // the Basic Multilingual Plane.
            foreach (char c in value) if (char.IsControl(c) || char.IsSurrogate(c)) return false;
            return true;
        }
        /// <summary>
        /// Relies on the enum declaring every in-progress phase between Puzzle and CashoutPending.
        /// </summary>
        private static bool IsInProgress(AtmRobberyPhase phase) { return phase >= AtmRobberyPhase.Puzzle && phase <= AtmRobberyPhase.CashoutPending; }
        private static bool IsFighting(AtmRobberyPhase phase) { return phase == AtmRobberyPhase.Defense || phase == AtmRobberyPhase.HighHeat; }
        private static bool IsFightingOrAwaiting(AtmRobberyPhase phase) { return IsFighting(phase) || phase == AtmRobberyPhase.AwaitingFirstWave; }
        private static bool IsCashoutPhase(AtmRobberyPhase phase) { return phase == AtmRobberyPhase.HighHeat || phase == AtmRobberyPhase.PaymentReady; }
        private static bool ValidCancelReason(AtmRobberyCancelReason reason) { return reason >= AtmRobberyCancelReason.PlayerLeft && reason <= AtmRobberyCancelReason.Held; }
    }
}
