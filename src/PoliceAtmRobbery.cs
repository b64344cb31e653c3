/*
 * Runs ATM robberies on both host and client. On the host, HostTick and OnRequest check the
 * player, the ATM and the day before driving the director state machine. ProcessEvents then acts
 * on the director's queued events: it reserves ATMs in a JSON ledger, asks the police runtime for
 * waves and triggers payment. Pay writes a pending claim to disk before crediting the wallet, and
 * clears it only after a native save is read back and matches. On clients, Present and
 * LocalInteract turn the replicated view into world display and requests, and SetModal swaps the
 * input layer and cursor for the puzzle. BindDay must load the ledger before Used, EnsureDay or
 * Pay can rely on loadedDay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;
using ItsThePolice.Core;
using Mirror;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ItsThePolice {
    /// <summary>
    /// Owns one director, one placement helper and one world display for its lifetime, and keeps
    /// the ATM bindings that Discover rebuilds. Dispose unsubscribes from the network and tears
    /// these down.
    /// </summary>
    internal sealed class PoliceAtmRobbery : IDisposable {
        /// <summary>
        /// The constructor throws if any of these seven reflected fields is null, so later GetValue
        /// calls assume they resolved. NativeSaveDirectoryGetter is not in that check;
        /// ResolveNativeSavePath checks it just before a credit.
        /// </summary>
        static readonly FieldInfo InteractCamera = AccessTools.Field(typeof(PlayerInteract), "_cam");
        static readonly FieldInfo InteractRange = AccessTools.Field(typeof(PlayerInteract), "raycastDistance");
        static readonly FieldInfo InteractRadius = AccessTools.Field(typeof(PlayerInteract), "raycastRadius");
        static readonly FieldInfo InteractMask = AccessTools.Field(typeof(PlayerInteract), "raycastLayer");
        static readonly FieldInfo InteractLocked = AccessTools.Field(typeof(PlayerInteract), "_isLocked");
        static readonly FieldInfo EscapeOpen = AccessTools.Field(typeof(EscapeMenu), "_isOpen");
        static readonly FieldInfo Transitioning = AccessTools.Field(typeof(GameManager), "_isTransitioning");
        static readonly MethodInfo NativeSaveDirectoryGetter =
            AccessTools.PropertyGetter(typeof(SaveManager), "SaveDirectoryPath");
        /// <summary>
        /// No byte-order mark is written, and invalid UTF-8 throws on decode, so a corrupt journal
        /// makes Load fail and BindDay turn that failure into a hold.
        /// </summary>
        static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
        /// <summary>
        /// Type names are never read or written, and an unknown JSON member is an error rather than
        /// being dropped, so a journal with extra fields refuses to load.
        /// </summary>
        static readonly JsonSerializerSettings Json = new JsonSerializerSettings {
            TypeNameHandling = TypeNameHandling.None,
            MissingMemberHandling = MissingMemberHandling.Error,
            MaxDepth = 10
        };

        /// <summary>
        /// Root of the on-disk journal. ValidateLedger accepts only Version 1 with at most 512
        /// days.
        /// </summary>
        sealed class Ledger {
            public int Version = 1;
            public List<Day> Days = new List<Day>();
        }

        /// <summary>
        /// One entry per financial day key. Used holds up to 64 distinct 64-character lowercase hex
        /// ATM keys reserved that day, and Pending is a claim not yet resolved.
        /// </summary>
        sealed class Day {
            public string Key;
            public List<string> Used = new List<string>();
            public Claim Pending;
        }

        /// <summary>
        /// Written before a wallet credit and cleared only once the credit and the native save are
        /// confirmed. Money values are stored as Fingerprint text so they can be compared bit for
        /// bit. Percent must be 15 or 25, and Atm must also appear in the day's Used list.
        /// </summary>
        sealed class Claim {
            public string Atm;
            public ulong Player;
            public int Percent;
            public long Incident;
            public long Plan;
            public string Before;
            public string Expected;
            public string Amount;
            public string Observed;
        }

        readonly ChaosBridge bridge;
        readonly PoliceRuntime runtime;
        readonly PoliceNetwork network;
        readonly AtmRobberyDirector director;
        readonly string path;
        readonly Action<string> log;
        readonly PoliceAtmPlacement placement;
        /// <summary>
        /// Null until Load first runs; after a successful Load the same object is kept and saved
        /// for the rest of this instance.
        /// </summary>
        Ledger ledger;
        /// <summary>
        /// Maps a hashed ATM key to its live scene objects, using ordinal comparison like the
        /// ledger's sets.
        /// </summary>
        readonly Dictionary<string,PoliceAtmBinding> atms =
            new Dictionary<string,PoliceAtmBinding>(StringComparer.Ordinal);
        readonly PoliceAtmWorldDisplay world = new PoliceAtmWorldDisplay();
        /// <summary>
        /// Quota captured when a robbery starts. Payouts and the 15%/25% labels are computed from
        /// this value, not from the quota at cashout time.
        /// </summary>
        BigNumber target;
        /// <summary>
        /// Unscaled-time deadline that limits Discover to one scan per second.
        /// </summary>
        float nextDiscover;
        /// <summary>
        /// Time the current localView object arrived. Present passes its age, clamped to 0 to 0.5
        /// seconds, to the world display.
        /// </summary>
        float receivedAt;
        PoliceAtmView localView;
        /// <summary>
        /// Financial day key whose ledger entry is bound; it stays empty until BindDay succeeds.
        /// </summary>
        string loadedDay = "";
        /// <summary>
        /// A non-empty value blocks new starts and payouts, and makes HostTick cancel any active
        /// robbery with reason Held.
        /// </summary>
        string heldReason = "";
        bool disposed;
        bool loaded;
        /// <summary>
        /// Set only inside Pay's credit block. While it is set, OnRequest ignores all requests and
        /// View reports CanCashout as false.
        /// </summary>
        bool paying;
        /// <summary>
        /// True while this instance has switched input to the popup layer. The three fields below
        /// hold the layer and cursor state that SetModal(false) restores.
        /// </summary>
        bool modal;
        InputLayer previousLayer = InputLayer.Game;
        bool previousLocked;
        bool previousVisible;
        CursorManager cursor;
        /// <summary>
        /// Client-side copy of the used ATM keys from replicated state. Present also adds the
        /// current key of any ATM whose legacy key is listed.
        /// </summary>
        readonly HashSet<string> localUsed = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Exposes whether this instance currently holds the popup layer it set up in
        /// SetModal(true).
        /// </summary>
        internal bool ModalOwned { get { return modal; } }

        /// <summary>
        /// Exposes NativeTakeover to callers: true while an escape menu, the elevator, a bridge
        /// overlay or a scene transition is active.
        /// </summary>
        internal bool NativeInputTakeover { get { return NativeTakeover(); } }

        /// <summary>
        /// True only while this instance holds the popup layer, still has the same CursorManager it
        /// stored, and no native takeover is active.
        /// </summary>
        internal bool OwnsPuzzleCursor {
            get {
                return modal &&
                    InputEvents.ActiveLayer == InputLayer.Popup &&
                    cursor != null &&
                    cursor == CursorManager.Instance &&
                    !NativeTakeover();
            }
        }

        /// <summary>
        /// Requires focus, running time and no native takeover. After that it accepts either of two
        /// states: this instance already owns a popup with an unlocked, visible cursor, or it owns
        /// nothing and the game is in the Game layer with the cursor locked, which is the state
        /// SetModal(true) needs.
        /// </summary>
        internal bool CanPresentPuzzle {
            get {
                if (disposed || !Application.isFocused ||
                    Time.timeScale <= 0f || NativeMenuOpen() ||
                    NativeTakeover()) {
                    return false;
                }
                return (modal && InputEvents.ActiveLayer == InputLayer.Popup &&
                        cursor != null && cursor == CursorManager.Instance &&
                        !cursor.IsCursorLocked && cursor.IsCursorVisible) ||
                       (!modal && InputEvents.ActiveLayer == InputLayer.Game &&
                        Cursor.lockState == CursorLockMode.Locked &&
                        CursorManager.Instance != null);
            }
        }

        /// <summary>
        /// Forwards the director's Active flag.
        /// </summary>
        internal bool Active { get { return director.Active; } }
        /// <summary>
        /// True in the Defense and HighHeat phases of the director's snapshot taken at the current
        /// time.
        /// </summary>
        internal bool Fighting {
            get {
                var phase = director.Snapshot(Time.time).Phase;
                return phase == AtmRobberyPhase.Defense ||
                    phase == AtmRobberyPhase.HighHeat;
            }
        }

        /// <summary>
        /// Resolves the journal path to an absolute path and seeds the director from the tick
        /// count. It throws before subscribing if the reflected interaction fields are missing, so
        /// a failed construction never leaves a handler attached.
        /// </summary>
        internal PoliceAtmRobbery(ChaosBridge source, PoliceRuntime police,
            PoliceNetwork net, string receiptPath, Action<string> logger) {
            bridge = source; runtime = police; network = net;
            path = Path.GetFullPath(receiptPath); log = logger;
            placement = new PoliceAtmPlacement(logger);
            director = new AtmRobberyDirector(Environment.TickCount ^ 0x41544d);
            if (InteractCamera == null || InteractRange == null ||
                InteractRadius == null || InteractMask == null ||
                InteractLocked == null || EscapeOpen == null ||
                Transitioning == null) {
                throw new InvalidOperationException("The verified native ATM interaction API is unavailable.");
            }
            // Dispose removes this subscription.
            network.AtmRequested += OnRequest;
        }

        /// <summary>
        /// Every condition the host needs before running robberies. Pay and the PaymentReady event
        /// check it again because it can change between frames.
        /// </summary>
        bool HostReady {
            get {
                return !disposed && NetworkServer.active && runtime.Running &&
                    network.Ready && bridge.Allowed && bridge.DayActive &&
                    !ChaosBridge.ElevatorBusy &&
                    SceneManager.GetActiveScene().name == "CasinoScene";
            }
        }

        /// <summary>
        /// Per-frame host loop. When the host is not ready it cancels any active robbery but still
        /// drains events, so queued police clears run. Otherwise it binds the ledger day, rescans
        /// ATMs, realigns the director's day and checks the owner before ticking the director.
        /// </summary>
        internal void HostTick() {
            if (disposed || !NetworkServer.active) return;
            if (!HostReady) {
                if (director.Active) {
                    director.Cancel(AtmRobberyCancelReason.Unavailable, Time.time);
                }
                ProcessEvents();
                return;
            }
            // BindDay must run before anything that touches the ledger; Discover refreshes the
            // bindings that the checks below look up.
            BindDay(); Discover();
            // A changed day token or financial key restarts the director's day. The events that
            // produces are drained at once so police clears are not left queued.
            if (director.DayToken != bridge.DayToken ||
                director.FinancialDayKey != bridge.FinancialDayKey) {
                director.BeginDay(bridge.DayToken, Time.time,
                    bridge.FinancialDayKey); ProcessEvents();
            }
            var s = director.Snapshot(Time.time);
            if (director.Active) {
                // Checks are ordered, and only the first failure cancels: a missing connection
                // gives Disconnected, a dead or mismatched player gives Death, and a vanished ATM,
                // an unavailable ATM or a changed floor gives DayChanged.
                var connection = bridge.Connection(s.Player);
                if (connection == null) director.Cancel(AtmRobberyCancelReason.Disconnected, Time.time);
                else if (!Living(connection, s.Player)) director.Cancel(AtmRobberyCancelReason.Death, Time.time);
                else {
                    PoliceAtmBinding binding;
                    if (!atms.TryGetValue(s.AtmKey, out binding) || !Available(binding) ||
                        binding.Floor.floorIndex != s.Floor) director.Cancel(AtmRobberyCancelReason.DayChanged, Time.time);
                    else if (s.Phase == AtmRobberyPhase.Puzzle &&
                        !TargetOwned(connection, binding)) director.Cancel(AtmRobberyCancelReason.Unavailable, Time.time);
                }
            }
            // A hold raised this frame, or earlier, cancels with reason Held after the other
            // checks.
            if (!string.IsNullOrEmpty(heldReason) && director.Active) {
                director.Cancel(AtmRobberyCancelReason.Held, Time.time);
            }
            // Ticks the director before draining, so phase changes from this tick are handled in
            // the same frame.
            director.Tick(Time.time); ProcessEvents();
        }

        /// <summary>
        /// Runs once per new non-empty day key. On success it records the key and replaces
        /// heldReason: an unresolved pending claim holds the whole day, and a day without one
        /// clears any earlier hold. If loading throws, loadedDay is not updated, so the next call
        /// tries again and holds again.
        /// </summary>
        void BindDay() {
            var key = bridge.FinancialDayKey;
            if (key.Length == 0 || key == loadedDay) return;
            try { Load(); loadedDay = key; var day = FindDay(key); heldReason = day != null && day.Pending != null ? "A prior ATM payment is unresolved. No payment will be retried." : ""; }
            catch (Exception ex) { Hold("ATM ledger held: " + ex.GetBaseException().Message); }
        }

        /// <summary>
        /// Returns a copy of the bound day's Used list, or an empty array when no ledger or day
        /// entry exists.
        /// </summary>
        internal string[] UsedAtms {
            get { var day = ledger == null ? null : FindDay(loadedDay); return day == null ? new string[0] : day.Used.ToArray(); }
        }

        /// <summary>
        /// Builds the replicated view from one director snapshot taken at the current time, so
        /// every field describes the same moment.
        /// </summary>
        internal PoliceAtmView View() {
            var s = director.Snapshot(Time.time);
            int mask = 0;
            PoliceAtmBinding atm;
            // CanBank is offered only when the ATM binding has a DebtBagMachine; fixture bindings
            // added by Discover never do.
            bool hasBank = atms.TryGetValue(s.AtmKey, out atm) && atm.Bank != null;

            // Which sockets are already wired — one bit per socket.
            for (int i = 0; i < s.ConnectedSockets.Length; i++) {
                // Example: ConnectedSockets {2, -1, 0} sets bits 0 and 2, giving ConnectedMask 5.
                if (s.ConnectedSockets[i] >= 0) mask |= 1 << i;
            }

            // CanCashout also requires the director to report a cashout percent of 15 or 25.
            // Payout labels are empty when the captured target is invalid or not positive. A held
            // reason replaces the phase text.
            return new PoliceAtmView {
                Session = s.SessionId, Revision = s.Revision, Owner = s.Player,
                AtmKey = s.AtmKey, Floor = s.Floor, Phase = s.Phase, Active = director.Active,
                CanCashout = director.Active && !paying && heldReason.Length == 0 &&
                    (s.CashoutPercent == 15 || s.CashoutPercent == 25),
                CanBank = director.Active &&
                    s.Phase == AtmRobberyPhase.Puzzle && hasBank,
                Seconds = (float)(s.Phase == AtmRobberyPhase.Preparation
                    ? s.PreparationRemaining : s.StageRemaining),
                OfficerCount = s.WaveOfficerCount,
                ConnectedMask = mask,
                SocketLabels = s.SocketLabels,
                ConnectedSockets = s.ConnectedSockets,
                Payout15 = ValidMoney(target) && target > BigNumber.Zero ?
                    Format(Percentage(target, 15)) : "",
                Payout25 = ValidMoney(target) && target > BigNumber.Zero ?
                    Format(Percentage(target, 25)) : "",
                Status = PoliceNetwork.CleanUiText(heldReason.Length > 0 ? heldReason : Status(s), 240),
                LayoutScope = placement.Scope,
                Placements = placement.Poses
            };
        }

        /// <summary>
        /// Maps a phase to player-facing text; any phase not listed gets the idle prompt.
        /// </summary>
        static string Status(AtmRobberySnapshot s) {
            if (s.Phase == AtmRobberyPhase.Puzzle)
                return "Match the three wire labels to begin.";
            if (s.Phase == AtmRobberyPhase.Preparation)
                return "Get ready. Police arrive when the countdown ends.";
            if (s.Phase == AtmRobberyPhase.AwaitingFirstWave)
                return "Police are entering through the elevator.";
            if (s.Phase == AtmRobberyPhase.Defense)
                return "Defend for 30 seconds to unlock 15%.";
            if (s.Phase == AtmRobberyPhase.HighHeat)
                return "Cash out 15% now, or survive the countdown for 25%.";
            if (s.Phase == AtmRobberyPhase.PaymentReady ||
                s.Phase == AtmRobberyPhase.CashoutPending)
                return "Claiming the 25% payout. Further waves are stopped.";
            if (s.Phase == AtmRobberyPhase.Completed) return "ATM paid. Wanted cleared.";
            if (s.Phase == AtmRobberyPhase.Cancelled) return "Robbery ended. No payout.";
            return "Press E at an ATM to begin a robbery.";
        }

        /// <summary>
        /// Client update from replicated state. Placement gets the ATM state only when ready;
        /// otherwise it gets null.
        /// </summary>
        internal void Present(PoliceView state, bool ready) {
            if (disposed) return;
            placement.Apply(!ready || state == null ? null : state.Atm);
            Discover(); localUsed.Clear();
            // localUsed is rebuilt from scratch each call, so keys the host no longer reports
            // disappear.
            if (state != null && state.UsedAtms != null) foreach (var key in state.UsedAtms) localUsed.Add(key);
            foreach (var atm in atms.Values) {
                // An ATM recorded under its older sibling-index key still counts as used under its
                // current key.
                if (atm.LegacyKey != null && localUsed.Contains(atm.LegacyKey)) {
                    localUsed.Add(atm.Key);
                }
            }
            // receivedAt is reset only when the view object itself changes, so the age grows
            // between updates.
            if (!ReferenceEquals(localView, state == null ? null : state.Atm)) { localView = state == null ? null : state.Atm; receivedAt = Time.time; }
            world.Present(atms.Values, localView, new List<string>(localUsed).ToArray(), ready, Mathf.Clamp(Time.time - receivedAt, 0f, .5f));
        }

        /// <summary>
        /// Local interact hook; it returns false when the press does not concern a robbery. It
        /// requires the local player's own body, Game layer, a locked cursor, focus, running time
        /// and an allowed active day.
        /// </summary>
        internal bool LocalInteract(PlayerInteract player, bool pressed) {
            var controller = player == null ? null : player.GetComponent<PlayerController>();
            if (!pressed || disposed || !network.Ready || NetworkClient.localPlayer == null ||
                player == null || player.netIdentity != NetworkClient.localPlayer ||
                controller == null || !controller.hasBody ||
                controller.IsLocked || NativeTakeover() ||
                InputEvents.ActiveLayer != InputLayer.Game ||
                Cursor.lockState != CursorLockMode.Locked ||
                !Application.isFocused || Time.timeScale <= 0f ||
                !bridge.Allowed || !bridge.DayActive) return false;
            Discover(); PoliceAtmBinding binding;
            if (!Target(player, out binding)) return false;
            // On a used ATM with no robbery running, the result is true only when the ATM has no
            // bank machine.
            if (localUsed.Contains(binding.Key) &&
                (localView == null || !localView.Active)) {
                return binding.Bank == null;
            }
            // While any robbery is active, a press on an ATM returns true. It sends a cashout only
            // when the local player owns the robbery, is aiming at the robbery's ATM, and
            // CanCashout is set.
            if (localView != null && localView.Active) {
                if (localView.Owner == ChaosBridge.LocalPlayer() &&
                    localView.AtmKey == binding.Key && localView.CanCashout) RequestCashout();
                return true;
            }
            // A start carries zero for session, revision, wire and socket, because the host
            // handles Start before it matches the session.
            network.Atm(PoliceAtmAction.Start, binding.Key, 0, 0, 0, 0); return true;
        }

        internal void RequestConnect(int wire, int socket) {
            Request(PoliceAtmAction.Wire, wire, socket);
        }

        internal void RequestCashout() { Request(PoliceAtmAction.Cashout, 0, 0); }
        internal void RequestBank() { Request(PoliceAtmAction.Bank, 0, 0); }
        internal void RequestCancel() { Request(PoliceAtmAction.Cancel, 0, 0); }

        /// <summary>
        /// Only the owner of an active view sends. The view's session and revision go with the
        /// request, and the host drops it if either no longer matches.
        /// </summary>
        void Request(PoliceAtmAction kind, int wire, int socket) {
            if (localView == null || !localView.Active ||
                localView.Owner != ChaosBridge.LocalPlayer()) return;
            network.Atm(kind, localView.AtmKey, localView.Session,
                localView.Revision, wire, socket);
        }

        /// <summary>
        /// Host handler for client ATM requests; it ignores everything while a payment is in
        /// progress. The sender must map to a living player, and the named ATM must exist and be
        /// available.
        /// </summary>
        void OnRequest(NetworkConnectionToClient sender, PoliceAtmRequest request) {
            if (!HostReady || paying) return;
            BindDay(); Discover();
            ulong id;
            PoliceAtmBinding binding;
            if (!bridge.Player(sender, out id) || !Living(sender, id) ||
                !atms.TryGetValue(request.AtmKey, out binding) || !Available(binding)) return;
            if (request.Kind == PoliceAtmAction.Start) {
                var manager = ChaosBridge.Manager;
                // A start is rejected when held, when a robbery is already active, when this ATM
                // is used today under either key, when the player is not aiming at it, or when the
                // quota is missing, invalid or not positive.
                if (heldReason.Length > 0 || director.Active || Used(binding.Key) ||
                    !TargetOwned(sender, binding) ||
                    manager == null || !ValidMoney(manager.currentQuota) ||
                    manager.currentQuota <= BigNumber.Zero) {
                    return;
                }
                // The quota is captured before TryStart, and BeginDay aligns the director's day so
                // TryStart sees the current day.
                target = manager.currentQuota;
                director.BeginDay(bridge.DayToken, Time.time,
                    bridge.FinancialDayKey);
                if (!director.TryStart(id, binding.Key, binding.Floor.floorIndex, Time.time)) return;
                ProcessEvents(); network.Broadcast(); return;
            }
            // Every other request must match the active robbery's player, session, revision, ATM,
            // day token and financial key exactly; a stale revision is dropped.
            var snapshot = director.Snapshot(Time.time);
            if (!director.Active || snapshot.Player != id ||
                snapshot.SessionId != request.Incident ||
                snapshot.Revision != request.Revision ||
                snapshot.AtmKey != request.AtmKey ||
                snapshot.DayToken != bridge.DayToken ||
                snapshot.FinancialDayKey != bridge.FinancialDayKey) return;
            // Cashout is not limited to a phase here; Pay and the director's TryPrepareCashout
            // decide whether it proceeds.
            if (request.Kind == PoliceAtmAction.Cashout) {
                Pay(sender, snapshot, request.Revision); ProcessEvents(); network.Broadcast(); return;
            }
            // Cancel is honoured only during Puzzle; in later phases it is ignored.
            if (request.Kind == PoliceAtmAction.Cancel &&
                snapshot.Phase == AtmRobberyPhase.Puzzle) {
                director.Cancel(AtmRobberyCancelReason.Unavailable, Time.time);
                ProcessEvents(); network.Broadcast(); return;
            }
            // Wiring and banking both need the Puzzle phase and a clear aim at the ATM.
            if (snapshot.Phase != AtmRobberyPhase.Puzzle ||
                !TargetOwned(sender, binding)) return;
            if (request.Kind == PoliceAtmAction.Wire) {
                director.TryConnectWire(snapshot.SessionId, id, request.Wire,
                    request.Socket, request.Revision, Time.time);
            } else if (request.Kind == PoliceAtmAction.Bank) {
                var interact = sender.identity.GetComponent<PlayerInteract>();
                director.Cancel(AtmRobberyCancelReason.Unavailable, Time.time);
                if (binding.Bank != null && binding.Bank.IsInteractable &&
                    binding.Bank.MeetRequirements) {
                    binding.Bank.ServerOnInteract(interact);
                }
            }
            ProcessEvents(); network.Broadcast();
        }

        /// <summary>
        /// Drains the director's queued events in order and acts on each one.
        /// </summary>
        void ProcessEvents() {
            foreach (var ev in director.DrainEvents()) {
                if (ev.Type == AtmRobberyEventType.PreparationStarted) {
                    // The ATM is marked used and the journal saved before police begin. If the
                    // save fails, the robbery is held and cancelled, and no incident starts.
                    try { var day = EnsureDay(loadedDay); if (!day.Used.Contains(ev.AtmKey)) day.Used.Add(ev.AtmKey); Save(); }
                    catch (Exception ex) { Hold("ATM attempt could not be reserved: " + ex.GetBaseException().Message); director.Cancel(AtmRobberyCancelReason.Held, Time.time); continue; }
                    if (!runtime.BeginAtmIncident(ev.Player)) {
                        director.Cancel(AtmRobberyCancelReason.Held, Time.time);
                    }
                } else if (ev.Type == AtmRobberyEventType.SpawnWave) {
                    var s = director.Snapshot(Time.time);
                    if (director.Active && s.SessionId == ev.SessionId &&
                        s.WaveId == ev.WaveId && s.SpawnRequested &&
                        runtime.RequestAtmWave(ev.Player, ev.OfficerCount).Length != ev.OfficerCount) {
                        director.Cancel(AtmRobberyCancelReason.Held, Time.time);
                    }
                } else if (ev.Type == AtmRobberyEventType.PaymentReady) {
                    var s = director.Snapshot(Time.time);
                    var connection = bridge.Connection(s.Player);
                    if (connection != null && HostReady) Pay(connection, s, s.Revision);
                } else if (ev.Type == AtmRobberyEventType.ClearPolice) {
                    runtime.ClearAtmIncident(ev.Player);
                }
            }
            // Cancels issued inside the first loop queue new events; this second pass runs only
            // their police clears.
            foreach (var ev in director.DrainEvents()) {
                if (ev.Type == AtmRobberyEventType.ClearPolice) runtime.ClearAtmIncident(ev.Player);
            }
        }

        /// <summary>
        /// Host callback with the spawned officer ids for the current wave. If the director rejects
        /// the acknowledgement, the robbery is cancelled.
        /// </summary>
        internal void WaveSpawned(ulong player, int[] ids) {
            var s = director.Snapshot(Time.time);
            if (director.Active && s.Player == player && s.SpawnRequested &&
                !director.TryAcknowledgeWave(s.SessionId, s.WaveId, ids,
                    Time.time)) {
                director.Cancel(AtmRobberyCancelReason.Held, Time.time);
            }
        }
        /// <summary>
        /// Kills count only while a robbery is active and only when they belong to its owner.
        /// </summary>
        internal void OfficerKilled(ulong player, int id) {
            var s = director.Snapshot(Time.time);
            if (director.Active && s.Player == player) {
                director.TryOfficerKilled(s.SessionId, id, Time.time);
            }
        }
        /// <summary>
        /// An arrest is treated like a death, and the resulting events are drained at once.
        /// </summary>
        internal void OwnerArrested(ulong player) {
            director.CancelPlayer(player, AtmRobberyCancelReason.Death, Time.time);
            ProcessEvents();
        }
        /// <summary>
        /// Ends the director's day, runs the resulting police clears, and releases the puzzle
        /// popup.
        /// </summary>
        internal void EndDay() {
            if (disposed) return;
            director.EndDay(Time.time); ProcessEvents(); SetModal(false);
        }

        /// <summary>
        /// Pays the cashout. The guards require a ready host, no hold, a living owner matching the
        /// snapshot, the current day, a server wallet, a valid positive target, and a save name
        /// that is a plain file name of at most 128 characters, because it becomes part of a file
        /// path.
        /// </summary>
        void Pay(NetworkConnectionToClient sender, AtmRobberySnapshot s, long revision) {
            ulong identity;
            var wallet = MoneyManager.Instance;
            var save = ChaosBridge.CurrentNativeSaveData;
            if (!HostReady || heldReason.Length > 0 || paying ||
                !bridge.Player(sender, out identity) ||
                !Living(sender, identity) || s.Player != identity ||
                s.DayToken != bridge.DayToken ||
                s.FinancialDayKey != bridge.FinancialDayKey ||
                wallet == null || !wallet.isServer ||
                !ValidMoney(target) || target <= BigNumber.Zero ||
                save == null || string.IsNullOrEmpty(save.saveName) ||
                save.saveName.Length > 128 ||
                Path.GetFileName(save.saveName) != save.saveName) return;
            AtmCashoutPlan plan;
            // The director picks the percent and a plan id. If it refuses, nothing has changed
            // yet.
            if (!director.TryPrepareCashout(s.SessionId, identity, revision,
                Time.time, out plan)) return;
            // Example: a target of 2000 at 25% gives 500; with a balance of 300 the expected
            // balance is 800.
            var percentage = Percentage(target, plan.Percent);
            var before = wallet.balance;
            var expected = before + percentage;
            if (!ValidMoney(before) || !ValidMoney(percentage) ||
                !ValidMoney(expected) || percentage <= BigNumber.Zero ||
                expected > BigNumber.MaxValue || Same(before, expected)) {
                director.AbortCashout(plan, Time.time);
                Hold("ATM payout is outside the native wallet's exact capacity.");
                return;
            }
            var playerProfile = sender.identity.GetComponent<PlayerProfile>();
            paying = true;
            try {
                var saveManager = ChaosBridge.NativeSaveManager;
                var fileSlot = save.saveName;
                var nativeJsonPath = ResolveNativeSavePath(saveManager, fileSlot);
                // ResolveNativeSavePath and EnsureDay can throw here, before any claim or credit
                // exists; the catch then only holds and cancels.
                var ledgerDay = EnsureDay(loadedDay);
                if (ledgerDay.Pending != null) {
                    throw new InvalidDataException("An ATM credit is already unresolved.");
                }
                // The claim records exact fingerprints of before, expected and amount, so a later
                // run can tell what this credit was supposed to do.
                ledgerDay.Pending = new Claim {
                    Atm = plan.AtmKey, Player = identity, Percent = plan.Percent,
                    Incident = plan.SessionId, Plan = plan.Id,
                    Before = Fingerprint(before), Expected = Fingerprint(expected),
                    Amount = Fingerprint(percentage)
                };
                // The claim reaches disk before the wallet is touched. If this Save throws, no
                // credit happens.
                Save();

                bool callbackResult = false;
                Exception callbackFailure = null;
                // An exception from the wallet is kept, not rethrown, because the balance is
                // checked next to decide what actually happened.
                try { callbackResult = wallet.TryChangeBalance(
                    percentage, playerProfile, ChangeType.Gambling);
                } catch (Exception ex) { callbackFailure = ex.GetBaseException(); }
                var after = wallet.balance;
                ledgerDay.Pending.Observed = Fingerprint(after);
                // An unchanged balance means no credit took place, so the claim is removed and the
                // plan aborted. The hold still stops later payouts for this day.
                if (Same(after, before)) {
                    ledgerDay.Pending = null; Save();
                    director.AbortCashout(plan, Time.time);
                    Hold("The native wallet rejected the ATM credit. No payout was repeated.");
                    return;
                }
                // A changed but unexpected balance, or a false result without an exception, keeps
                // the claim on disk with Observed filled in, and then holds the day.
                if (!ValidMoney(after) || !Same(after, expected) ||
                    (!callbackResult && callbackFailure == null)) {
                    Save();
                    Hold("An ATM credit changed the wallet unexpectedly. Its claim is retained; no automatic retry.");
                    director.Cancel(AtmRobberyCancelReason.Held, Time.time);
                    return;
                }

                // Persist through native code and confirm the write by readback.
                saveManager.SaveGame();
                var readback = ChaosBridge.CurrentNativeSaveData;
                if (readback == null || readback.saveName != fileSlot ||
                    !Same(readback.GetMoney(), wallet.balance)) {
                    throw new IOException("The native save did not capture the current wallet and selected slot.");
                }
                // The file must exist, be at most 4 MiB, and match the readback's JsonUtility text
                // exactly; any difference throws and leaves the claim on disk.
                var file = new FileInfo(nativeJsonPath);
                if (!file.Exists || file.Length > 4194304 ||
                    File.ReadAllText(nativeJsonPath) !=
                        JsonUtility.ToJson(readback, true)) {
                    throw new IOException("The native ATM payout save could not be confirmed by readback.");
                }
                // The director commits the incident only after the save is confirmed.
                if (!director.CommitCashout(plan, Time.time)) {
                    throw new InvalidOperationException("A confirmed ATM credit could not commit its incident.");
                }
                // This is the only path that clears a claim after a credit. A wallet exception
                // raised despite an exact credit is only logged.
                ledgerDay.Pending = null; Save();
                if (log != null) {
                    log("ATM paid " + Format(percentage) + " (" + plan.Percent + "% daily target)." +
                        (callbackFailure == null ? "" : " Native callback failed after confirmed credit: " + callbackFailure.Message));
                }
            } catch (Exception ex) {
                // Any failure in the block holds the day and cancels. Pending stays as last saved,
                // so once written the claim survives for BindDay to find on a later run.
                Hold("ATM payout held with its claim preserved: " + ex.GetBaseException().Message);
                director.Cancel(AtmRobberyCancelReason.Held, Time.time);
            } finally {
                // Cleared on every exit so requests are accepted again.
                paying = false;
            }
        }

        /// <summary>
        /// Reads the game's save directory through its reflected property getter. The getter must
        /// be an instance getter returning an absolute, existing directory. Returns the path of the
        /// save name plus ".json" in that directory.
        /// </summary>
        static string ResolveNativeSavePath(SaveManager save, string saveName) {
            if (save == null || NativeSaveDirectoryGetter == null ||
                NativeSaveDirectoryGetter.IsStatic ||
                NativeSaveDirectoryGetter.ReturnType != typeof(string)) {
                throw new InvalidOperationException("The native save directory is unavailable before ATM credit.");
            }
            string directory = NativeSaveDirectoryGetter.Invoke(
                save, null) as string;
            if (string.IsNullOrWhiteSpace(directory) ||
                !Path.IsPathRooted(directory)) {
                throw new IOException("The native save directory must be an absolute path.");
            }
            directory = Path.GetFullPath(directory);
            if (!Directory.Exists(directory)) {
                throw new DirectoryNotFoundException("The native save directory is missing before ATM credit.");
            }
            return Path.Combine(directory, saveName + ".json");
        }

        /// <summary>
        /// True when the bound day lists the ATM under its current key or its legacy key; false
        /// when no day entry exists.
        /// </summary>
        bool Used(string key) {
            var day = FindDay(loadedDay);
            PoliceAtmBinding binding;
            return day != null && (day.Used.Contains(key) ||
                (atms.TryGetValue(key, out binding) && binding.LegacyKey != null &&
                    day.Used.Contains(binding.LegacyKey)));
        }
        /// <summary>
        /// Loads the journal once. A missing file gives an empty ledger, and a file over 512 KiB is
        /// rejected. A JSON null deserializes to null and fails validation. loaded is set only
        /// after validation passes.
        /// </summary>
        void Load() {
            if (loaded) return;
            ledger = new Ledger();
            if (File.Exists(path)) {
                var bytes = File.ReadAllBytes(path);
                if (bytes.Length > 512 * 1024)
                    throw new InvalidDataException("ATM journal size is invalid.");
                ledger = JsonConvert.DeserializeObject<Ledger>(Utf8.GetString(bytes), Json);
            }
            ValidateLedger(ledger);
            loaded = true;
        }

        /// <summary>
        /// Enforces the journal's limits. It runs on load and before every save, so Save refuses to
        /// write a ledger that breaks them, such as a 65th used ATM or a 513th day. Day keys must
        /// be unique; used keys must be unique lowercase 64-character hex; a claim must name a used
        /// ATM with valid fields.
        /// </summary>
        static void ValidateLedger(Ledger value) {
            if (value == null || value.Version != 1 || value.Days == null ||
                value.Days.Count > 512)
                throw new InvalidDataException("ATM journal schema is invalid.");
            var days = new HashSet<string>(StringComparer.Ordinal);
            foreach (var day in value.Days) {
                if (day == null || string.IsNullOrEmpty(day.Key) ||
                    day.Key.Length > 128 || !days.Add(day.Key) ||
                    day.Used == null || day.Used.Count > 64)
                    throw new InvalidDataException("ATM journal day is invalid.");
                var used = new HashSet<string>(StringComparer.Ordinal);
                foreach (var key in day.Used) {
                    if (!HexKey(key) || !used.Add(key))
                        throw new InvalidDataException("ATM journal identity is invalid.");
                }
                if (day.Pending != null && (!HexKey(day.Pending.Atm) ||
                    !day.Used.Contains(day.Pending.Atm) || day.Pending.Player == 0 ||
                    (day.Pending.Percent != 15 && day.Pending.Percent != 25) ||
                    day.Pending.Incident <= 0 || day.Pending.Plan <= 0 ||
                    !FingerprintText(day.Pending.Before) ||
                    !FingerprintText(day.Pending.Expected) ||
                    !FingerprintText(day.Pending.Amount) ||
                    (day.Pending.Observed != null && !FingerprintText(day.Pending.Observed))))
                    throw new InvalidDataException("ATM claim is invalid.");
            }
        }


        /// <summary>
        /// Linear scan by exact key; returns null when nothing is loaded or no day matches.
        /// </summary>
        Day FindDay(string key) {
            if (ledger != null) foreach (var day in ledger.Days) if (day.Key == key) return day;
            return null;
        }

        /// <summary>
        /// Returns the existing day or appends a new one. It throws when the ledger is unloaded,
        /// already holds 512 days, or the key is empty, for example before BindDay has succeeded.
        /// </summary>
        Day EnsureDay(string key) {
            var existing = FindDay(key); if (existing != null) return existing;
            if (ledger == null || ledger.Days.Count >= 512 || string.IsNullOrEmpty(key))
                throw new InvalidDataException("ATM journal capacity unavailable.");
            existing = new Day { Key = key }; ledger.Days.Add(existing); return existing;
        }

        /// <summary>
        /// Validates and serializes the ledger, caps it at 512 KiB, and writes it to a uniquely
        /// named temporary file. The data is flushed to disk before the temporary file replaces the
        /// journal, so the journal is never written in place. The finally block removes a temporary
        /// file left behind by a failure.
        /// </summary>
        void Save() {
            ValidateLedger(ledger);
            var bytes = Utf8.GetBytes(JsonConvert.SerializeObject(ledger, Json));
            if (bytes.Length > 512 * 1024) throw new InvalidDataException("ATM journal exceeds its bounded capacity.");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    output.Write(bytes, 0, bytes.Length); output.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            } finally {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Stores the reason, cleaned and limited to 240 characters, as the hold, and logs it.
        /// BindDay clears it when a new day binds without a pending claim.
        /// </summary>
        void Hold(string reason) {
            heldReason = PoliceNetwork.CleanUiText(reason, 240);
            if (log != null) log(heldReason);
        }

        /// <summary>
        /// Accepts the Fingerprint format: 16 hex digits, a colon, then a decimal exponent within
        /// ±1,000,000, with a total length of 18 to 64. For example, a mantissa of 1.0 and an
        /// exponent of 2 give "3ff0000000000000:2".
        /// </summary>
        static bool FingerprintText(string text) {
            if (string.IsNullOrEmpty(text) || text.Length > 64 ||
                text.Length < 18 || text[16] != ':') return false;
            long mantissa, exponent;
            return long.TryParse(text.Substring(0, 16), NumberStyles.HexNumber,
                       CultureInfo.InvariantCulture, out mantissa) &&
                long.TryParse(text.Substring(17), NumberStyles.Integer,
                       CultureInfo.InvariantCulture, out exponent) &&
                exponent >= -1000000 && exponent <= 1000000;
        }

        /// <summary>
        /// Accepts exactly the form Key produces: 64 lowercase hex characters from a SHA-256 hash.
        /// </summary>
        static bool HexKey(string value) {
            if (value == null || value.Length != 64) return false;
            foreach (char c in value)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        /// <summary>
        /// Encodes the mantissa's raw double bits as 16 lowercase hex digits, followed by the
        /// exponent, so equal text means bit-identical values.
        /// </summary>
        static string Fingerprint(BigNumber value) {
            return BitConverter.DoubleToInt64Bits(value.Mantissa)
                .ToString("x16", CultureInfo.InvariantCulture) + ":" +
                value.Exponent.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Compares bit patterns, not numbers, so 0.0 and -0.0 differ. This matches how Fingerprint
        /// records values in claims.
        /// </summary>
        static bool Same(BigNumber a, BigNumber b) {
            return BitConverter.DoubleToInt64Bits(a.Mantissa) ==
                   BitConverter.DoubleToInt64Bits(b.Mantissa) &&
                   a.Exponent == b.Exponent;
        }

        /// <summary>
        /// Requires a finite mantissa and an exponent within the same ±1,000,000 range that
        /// FingerprintText accepts.
        /// </summary>
        static bool ValidMoney(BigNumber value) {
            return !double.IsNaN(value.Mantissa) && !double.IsInfinity(value.Mantissa) &&
                value.Exponent >= -1000000 && value.Exponent <= 1000000;
        }

        /// <summary>
        /// Multiplies before dividing; for example, 15% of 1000 is 15000 / 100 = 150.
        /// </summary>
        static BigNumber Percentage(BigNumber value, int percent) {
            return (value * percent) / 100;
        }

        /// <summary>
        /// Formats with a dollar sign and limits the text to 64 characters for display and logs.
        /// </summary>
        static string Format(BigNumber value) {
            return PoliceNetwork.CleanUiText(MoneyFormatter.FormatWithDollar(value, false), 64);
        }

        /// <summary>
        /// Rebuilds ATM bindings at most once per unscaled second. Outside the casino scene it
        /// clears them all. Inside, it first drops bindings whose transform is destroyed or has
        /// left the active scene.
        /// </summary>
        void Discover() {
            if (Time.unscaledTime < nextDiscover) return;
            nextDiscover = Time.unscaledTime + 1f;
            var active = SceneManager.GetActiveScene();
            if (active.name != "CasinoScene") { placement.Tick(atms.Values, true); atms.Clear(); return; }
            foreach (var key in new List<string>(atms.Keys)) {
                if (atms[key].Transform == null || atms[key].Transform.gameObject.scene != active) atms.Remove(key);
            }
            // FindObjectsOfTypeAll also returns inactive objects and assets; the scene check drops
            // assets, and Available later rejects inactive ones.
            var colliders = Resources.FindObjectsOfTypeAll<MeshCollider>();
            foreach (var collider in colliders) {
                if (collider == null || collider.gameObject.scene != active || collider.isTrigger) continue;
                var transform = collider.transform; var name = transform.name;
                // Only solid colliders on objects named SM_Prop_ATM_01 or "SM_Prop_ATM_01 (n)",
                // under a CasinoFloor, with the expected convex mesh, count as native ATMs.
                if (name != "SM_Prop_ATM_01" && !name.StartsWith("SM_Prop_ATM_01 (", StringComparison.Ordinal)) continue;
                var floor = transform.GetComponentInParent<CasinoFloor>();
                var filter = transform.GetComponent<MeshFilter>();
                if (floor == null || filter == null || filter.sharedMesh == null || collider.sharedMesh == null ||
                    collider.sharedMesh.name != "SM_Prop_ATM_01_Convex") continue;
                var key = Key(transform, floor.floorIndex, false);
                PoliceAtmBinding existing;
                // If two different transforms hash to the same key, they would share one ledger
                // entry; instead the system holds and the second is skipped.
                if (atms.TryGetValue(key, out existing) && existing.Transform != transform) {
                    Hold("The native ATM identity is ambiguous.");
                    continue;
                }
                atms[key] = new PoliceAtmBinding {
                    Key = key, LegacyKey = Key(transform, floor.floorIndex, true),
                    Transform = transform, Collider = collider,
                    Floor = floor, Bank = transform.GetComponentInParent<DebtBagMachine>()
                };
            }
            // Placement fixtures are applied after native ATMs, so a ready fixture can replace a
            // native binding with the same key. A fixture that is not ready removes its key.
            // Fixture bindings have no legacy key and no bank.
            placement.Tick(atms.Values, HostReady);
            foreach (var fixture in placement.Fixtures) {
                if (fixture != null && fixture.Ready && fixture.Floor != null &&
                    fixture.Body != null && fixture.Body.enabled) {
                    atms[fixture.Key] = new PoliceAtmBinding {
                        Key = fixture.Key, Transform = fixture.transform,
                        Collider = fixture.Body, Floor = fixture.Floor
                    };
                } else if (fixture != null) {
                    atms.Remove(fixture.Key);
                }
            }
        }

        /// <summary>
        /// Hashes the path from the scene root down to the ATM, with the floor index, into a
        /// lowercase SHA-256 hex key.
        /// </summary>
        static string Key(Transform t, int floor, bool legacy) {
            var segments = new List<string>();
            for (var current = t; current != null; current = current.parent) {
                int sibling = current.GetSiblingIndex();
                // The current key counts only earlier siblings, or earlier scene roots, with the
                // same name. The legacy key uses the raw sibling index. For children [Lamp, ATM,
                // Lamp, ATM], the second ATM gets #1 now and #3 in legacy mode, so adding
                // differently named objects does not change the current key.
                if (!legacy) {
                    sibling = 0;
                    if (current.parent != null) {
                        for (int i = 0; i < current.GetSiblingIndex(); i++) {
                            if (current.parent.GetChild(i).name == current.name) sibling++;
                        }
                    } else {
                        var scene = current.gameObject.scene;
                        foreach (var root in scene.GetRootGameObjects()) {
                            if (root.transform == current) break;
                            if (root.name == current.name) sibling++;
                        }
                    }
                }
                segments.Insert(0, current.name + "#" + sibling.ToString(CultureInfo.InvariantCulture));
            }
            // Example input: "CasinoScene/2/Root#0/SM_Prop_ATM_01#1", which is hashed into 64 hex
            // characters.
            var text = "CasinoScene/" + floor.ToString(CultureInfo.InvariantCulture) + "/" + string.Join("/", segments.ToArray());
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Utf8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// A binding is usable when its transform and enabled collider exist and are active, its
        /// floor is active and is the placement's active floor, any fixture on it is ready, a
        /// GameManager exists, and it lies in the active scene.
        /// </summary>
        static bool Available(PoliceAtmBinding binding) {
            var manager = ChaosBridge.Manager;
            var fixture = binding == null || binding.Transform == null ? null :
                binding.Transform.GetComponent<PoliceAtmFixture>();
            return binding != null && binding.Transform != null &&
                binding.Collider != null && binding.Collider.enabled &&
                binding.Transform.gameObject.activeInHierarchy &&
                binding.Floor != null && binding.Floor.gameObject.activeInHierarchy &&
                (fixture == null || fixture.Ready) &&
                manager != null && binding.Floor == PoliceAtmPlacement.ActiveFloor(
                    SceneManager.GetActiveScene()) &&
                binding.Transform.gameObject.scene == SceneManager.GetActiveScene();
        }

        /// <summary>
        /// Server-side aim check. The sender's head must be within interact reach of the collider's
        /// nearest point; reach is compared on squared distance.
        /// </summary>
        bool TargetOwned(NetworkConnectionToClient sender,
            PoliceAtmBinding binding) {
            var interact = sender == null || sender.identity == null ? null :
                sender.identity.GetComponent<PlayerInteract>();
            var controller = interact == null ? null : interact.GetComponent<PlayerController>();
            if (interact == null || controller == null || controller.IsLocked ||
                controller.head == null || !Available(binding)) return false;
            var head = controller.head.transform.position;
            var point = binding.Collider.ClosestPoint(head);
            float distance = Vector3.Distance(head, point);
            if (!PoliceAtmPlacementPolicy.WithinReach(distance * distance,
                    (float)InteractRange.GetValue(interact))) return false;
            // A ray from the head toward the collider's bounds centre, extended 0.1 past it, hits
            // all layers and ignores triggers. The first hit that is not the player or the held
            // item must be this ATM.
            var hits = Physics.RaycastAll(head, (binding.Collider.bounds.center - head).normalized,
                Vector3.Distance(head, binding.Collider.bounds.center) + 0.1f,
                ~0, QueryTriggerInteraction.Ignore);
            return FirstAtmHit(interact, hits, binding);
        }

        /// <summary>
        /// Client-side aim check, using the camera for the local player and the head otherwise.
        /// Range is the interact distance plus 0.35, clamped to 0.5 to 4, so 3 becomes 3.35 and 5
        /// becomes 4. Radius is clamped to 0.025 to 0.35.
        /// </summary>
        bool Target(PlayerInteract player, out PoliceAtmBinding binding) {
            binding = null;
            if (player == null || player.netIdentity == null) return false;
            var controller = player.GetComponent<PlayerController>();
            if (controller == null || controller.head == null) return false;
            var camera = InteractCamera.GetValue(player) as Camera;
            var origin = player.isLocalPlayer && camera != null ?
                camera.transform : controller.head.transform;
            float range = Mathf.Clamp((float)InteractRange.GetValue(player) + .35f, .5f, PoliceAtmPlacementPolicy.MaximumReach);
            float radius = Mathf.Clamp((float)InteractRadius.GetValue(player), .025f, .35f);
            int mask = (int)(LayerMask)InteractMask.GetValue(player);
            var hits = Physics.SphereCastAll(origin.position, radius,
                origin.forward, range, mask, QueryTriggerInteraction.Ignore);
            // More than 64 hits are rejected instead of being searched.
            if (hits.Length > 64) return false;
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            // Only the nearest hit that is not ignored is examined; if it is not an available ATM
            // or its bank machine, the result is false rather than a later hit.
            foreach (var hit in hits) {
                if (IgnoreHit(player, hit.collider)) continue;
                foreach (var atm in atms.Values) {
                    if (!Available(atm)) continue;
                    if (hit.collider.transform == atm.Transform ||
                        hit.collider.transform.IsChildOf(atm.Transform) ||
                        (atm.Bank != null && hit.collider.GetComponentInParent<DebtBagMachine>() == atm.Bank)) {
                        binding = atm; return true;
                    }
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Ignores null colliders, anything in the player's own hierarchy, and the item the player
        /// is holding along with its children.
        /// </summary>
        static bool IgnoreHit(PlayerInteract player, Collider collider) {
            if (collider == null || collider.transform.IsChildOf(player.transform)) return true;
            var inventory = player.GetComponent<PlayerInventory>();
            var held = inventory == null ? null : inventory.holdingItem;
            return held != null && (collider.transform == held.transform || collider.transform.IsChildOf(held.transform));
        }

        /// <summary>
        /// Same nearest-hit rule as Target, checked against one known binding; it also matches the
        /// binding's collider directly.
        /// </summary>
        static bool FirstAtmHit(PlayerInteract player, RaycastHit[] hits, PoliceAtmBinding binding) {
            if (hits.Length > 64) return false;
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in hits) {
                if (IgnoreHit(player, hit.collider)) continue;
                return hit.collider == binding.Collider || hit.collider.transform == binding.Transform ||
                    hit.collider.transform.IsChildOf(binding.Transform) ||
                    (binding.Bank != null && hit.collider.GetComponentInParent<DebtBagMachine>() == binding.Bank);
            }
            return false;
        }

        /// <summary>
        /// True only when the connection is authenticated and ready, and its identity carries a
        /// server-side profile whose steamId equals the player. The controller must have a body and
        /// be active in the casino scene. Connection and identity must point at each other, and the
        /// identity must be the object registered under its netId in the server's spawned table.
        /// </summary>
        static bool Living(NetworkConnectionToClient connection, ulong player) {
            if (connection == null || connection.identity == null ||
                !connection.isAuthenticated || !connection.isReady) return false;
            var profile = connection.identity.GetComponent<PlayerProfile>();
            var controller = connection.identity.GetComponent<PlayerController>();
            if (profile == null || !profile.isServer || profile.steamId != player ||
                controller == null || !controller.hasBody ||
                !controller.isServer ||
                !controller.gameObject.activeInHierarchy ||
                SceneManager.GetActiveScene().name != "CasinoScene" ||
                controller.netIdentity != connection.identity ||
                connection.identity.connectionToClient != connection ||
                !NetworkServer.spawned.TryGetValue(connection.identity.netId,
                    out NetworkIdentity registered)) return false;
            return ReferenceEquals(registered, connection.identity);
        }


        /// <summary>
        /// Enabling is allowed only from the Game layer with a locked cursor and no escape menu
        /// open, so the saved layer is always Game. Movement and aim are zeroed and held buttons
        /// released before the popup takes over, so the character does not keep acting under it.
        /// </summary>
        internal void SetModal(bool wanted) {
            if (wanted) {
                if (modal) return;
                if (InputEvents.ActiveLayer != InputLayer.Game ||
                    Cursor.lockState != CursorLockMode.Locked ||
                    NativeMenuOpen()) return;
                // Without a CursorManager nothing changes and modal stays false.
                cursor = CursorManager.Instance;
                if (cursor == null) return;
                previousLayer = InputEvents.ActiveLayer;
                previousLocked = cursor.IsCursorLocked;
                previousVisible = cursor.IsCursorVisible;
                if (InputEvents.OnMoveEvent != null) InputEvents.OnMoveEvent(Vector2.zero);
                if (InputEvents.OnAimEvent != null) InputEvents.OnAimEvent(Vector2.zero);
                if (InputEvents.IsInteractPressed) InputEvents.UpdateInteract(false);
                if (InputEvents.IsUseItemPressed) InputEvents.UpdateUseItem(false);
                if (InputEvents.IsThrowItemPressed) InputEvents.UpdateThrowItem(false);
                if (InputEvents.IsZoomPressed) InputEvents.UpdateZoom(false);
                if (InputEvents.IsJumpPressed) InputEvents.UpdateJump(false);
                if (InputEvents.IsCrouchPressed) InputEvents.UpdateCrouch(false);
                if (InputEvents.IsSprintPressed) InputEvents.UpdateSprint(false);
                if (InputEvents.IsEmoteWheelPressed) InputEvents.UpdateEmoteWheel(false);
                InputEvents.ActiveLayer = InputLayer.Popup;
                cursor.LockCursor(false);
                cursor.ShowCursor(true);
                modal = true;
            } else {
                if (!modal) return;
                // While a native takeover is active, release is refused and modal stays true;
                // Dispose handles that case.
                if (NativeTakeover()) return;
                // The layer is restored only if nothing else has changed it away from Popup.
                if (InputEvents.ActiveLayer == InputLayer.Popup) {
                    InputEvents.ActiveLayer = previousLayer;
                }
                // The cursor is restored only if it is still the unlocked, visible state this
                // instance set on the same manager, so a cursor changed by other code is left
                // alone.
                if (cursor != null && cursor == CursorManager.Instance &&
                    Cursor.lockState == CursorLockMode.None && Cursor.visible &&
                    !cursor.IsCursorLocked && cursor.IsCursorVisible) {
                    cursor.LockCursor(previousLocked);
                    cursor.ShowCursor(previousVisible);
                }
                modal = false; cursor = null;
            }
        }

        /// <summary>
        /// Input belongs to the game while an escape menu is open, the elevator is busy, a bridge
        /// overlay blocks input, or the GameManager's private transition flag is set.
        /// </summary>
        bool NativeTakeover() {
            var manager = ChaosBridge.Manager;
            return NativeMenuOpen() || ChaosBridge.ElevatorBusy || bridge.OverlayBlocksInput ||
                (manager != null && (bool)Transitioning.GetValue(manager));
        }

        /// <summary>
        /// Scans every EscapeMenu, including inactive ones, and reads its private open flag.
        /// </summary>
        static bool NativeMenuOpen() {
            foreach (var menu in Resources.FindObjectsOfTypeAll<EscapeMenu>()) {
                if (menu != null && (bool)EscapeOpen.GetValue(menu)) return true;
            }
            return false;
        }

        /// <summary>
        /// Tries a normal release first. If a native takeover kept the popup, the saved layer and
        /// cursor state pass to a recovery object that survives scene loads, along with
        /// NativeTakeover so it can wait for the takeover to end. After that the request handler is
        /// detached, the director's day is ended with its police clears run, and the display and
        /// placement are shut down.
        /// </summary>
        public void Dispose() {
            if (disposed) return;
            SetModal(false);
            if (modal) {
                var go = new GameObject("Police ATM cursor restoration");
                UnityEngine.Object.DontDestroyOnLoad(go);
                var recovery = go.AddComponent<PoliceAtmCursorRecovery>();
                recovery.Bind(cursor, previousLayer, previousLocked, previousVisible, NativeTakeover);
                modal = false; cursor = null;
            }
            disposed = true;
            network.AtmRequested -= OnRequest;
            director.EndDay(Time.time); ProcessEvents(); world.Dispose(); placement.Dispose(); atms.Clear();
        }
    }
}
