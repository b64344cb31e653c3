/*
 * Keeps one host in charge of police pursuit state and relays it over Mirror to at most six
 * guests. On construction it installs its own reader and writer for eight message types. Tick is
 * called repeatedly: it tracks the host or guest role, registers handlers and drops vanished
 * peers; as host it broadcasts a JSON snapshot four times a second, and as a pure guest it sends a
 * version hello every two seconds. Guests send purchase, surrender/bribe and ATM requests, each
 * tagged with the host's announced session and a rising sequence; the host checks them,
 * rate-limits them and passes them to callbacks, then pushes bullets, receipts and presentation
 * cues back under one shared sequence counter. An ownership conflict holds the link for the
 * instance's life, while a host callback fault holds it until a later good state build or a role
 * change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Mirror;
using Newtonsoft.Json;
using UnityEngine;

namespace ItsThePolice
{
    /// <summary>
    /// Owns one session identity as host and tracks the host's session as guest; every outgoing
    /// message carries a session and a sequence, and each receiver drops anything whose session
    /// differs or whose sequence is not above the last one it accepted for that kind.
    /// </summary>
    internal sealed class PoliceNetwork : IDisposable
    {
        /// <summary>
        /// Byte cap for the JSON state payload, enforced when building and when reading: 64 * 1024
        /// = 65536 UTF-8 bytes.
        /// </summary>
        const int MaximumBytes = 64 * 1024;
        /// <summary>
        /// Cap on tracked guest peers in OnHello, and on the total server connection count, local
        /// connection included, that Ready will tolerate.
        /// </summary>
        const int MaximumPeers = 6;
        /// <summary>
        /// Minimum seconds between accepted purchases and between surrender/bribe requests, applied
        /// per guest on the host and to the local caller.
        /// </summary>
        const double PurchaseInterval = 0.75;
        /// <summary>
        /// Seconds a guest stays fresh after its last accepted state; the host allows four times
        /// this (12 s) since a peer's last hello.
        /// </summary>
        const double StateTimeout = 3.0;
        /// <summary>
        /// No byte-order mark, and throwOnInvalidBytes is true, so decoding in ReadText throws on
        /// malformed UTF-8 instead of substituting characters.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Reflection handles to Mirror's static handler dictionaries; if either is null,
        /// HandlerTable returns null and handler registration sets conflict.
        /// </summary>
        static readonly FieldInfo ServerTableField =
            typeof(NetworkServer).GetField("handlers",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        static readonly FieldInfo ClientTableField =
            typeof(NetworkClient).GetField("handlers",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Plain JSON for the state payload. Type names are never written or honored and $-metadata
        /// is ignored, so the payload cannot pick which CLR type gets built. Nesting is capped at
        /// 12 levels and unknown members are skipped.
        /// </summary>
        static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            MaxDepth = 12,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };
        /// <summary>
        /// Optional; Report does nothing when it is null. The other four constructor callbacks are
        /// required.
        /// </summary>
        readonly Action<string> log;
        /// <summary>
        /// Host-side source of the snapshot that Broadcast serializes.
        /// </summary>
        readonly Func<PoliceView> view;
        /// <summary>
        /// Guest-side sink for each snapshot that passed Validate.
        /// </summary>
        readonly Action<PoliceView> received;
        /// <summary>
        /// Called on the host when it fires a shot and on a guest for each accepted bullet, so both
        /// sides show the same shot.
        /// </summary>
        readonly Action<PoliceBullet> bullet;
        /// <summary>
        /// Receives accepted purchases; for the host's own Buy, the connection is
        /// NetworkServer.localConnection.
        /// </summary>
        readonly Action<NetworkConnectionToClient, int> purchase;
        /// <summary>
        /// Backing field for HostAction; InvokeAction reads it once into a local, so an unsubscribe
        /// during the call cannot null it mid-invoke.
        /// </summary>
        Action<NetworkConnectionToClient, Core.PoliceActionKind, long, string> hostAction;
        readonly Func<double> clock;
        /// <summary>
        /// Guests keyed by connectionId; an entry counts only while its Connection is the very
        /// object Mirror still holds under that id.
        /// </summary>
        readonly Dictionary<int, Peer> peers = new Dictionary<int, Peer>();
        /// <summary>
        /// Handler delegates this instance put into Mirror's tables, kept so that conflict checks
        /// and Dispose can compare them by reference.
        /// </summary>
        readonly Dictionary<ushort, Delegate> serverHandlers = new Dictionary<ushort, Delegate>();
        readonly Dictionary<ushort, Delegate> clientHandlers = new Dictionary<ushort, Delegate>();
        /// <summary>
        /// Holds exactly eight entries when every Install succeeded; Dispose empties it.
        /// </summary>
        readonly List<IOwnedSerializer> serializers = new List<IOwnedSerializer>();
        /// <summary>
        /// Report keys already logged, so each problem is written only once.
        /// </summary>
        readonly HashSet<string> reported = new HashSet<string>();
        /// <summary>
        /// Host session id: a GUID in N format, which is 32 lowercase hex digits, the exact shape
        /// ValidSession demands. Tick renews it whenever the host role or the local connection
        /// changes.
        /// </summary>
        string session = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Guest copy of the host session, learned only from a validated state message; it is null
        /// until then, which keeps FreshGuest false.
        /// </summary>
        string receivedSession;
        /// <summary>
        /// Host counter shared by state, bullets, receipts and presentations, so each kind's
        /// sequences rise but skip the numbers used by the other kinds.
        /// </summary>
        long sequence;
        /// <summary>
        /// Guest's last accepted sequence per incoming kind; -1 means none yet, so any positive
        /// sequence passes.
        /// </summary>
        long receivedSequence = -1;
        long bulletSequence = -1;
        /// <summary>
        /// Guest outgoing counters, pre-incremented so the first request sent carries 1.
        /// </summary>
        long purchaseSequence;
        long actionSequence;
        long receiptSequence = -1;
        long presentationSequence = -1;
        /// <summary>
        /// Time of the last accepted state; negative infinity makes freshness checks fail until the
        /// first state arrives.
        /// </summary>
        double lastStateAt = double.NegativeInfinity;
        /// <summary>
        /// Earliest times at which the next hello, state broadcast, purchase or exit request may go
        /// out.
        /// </summary>
        double nextHello;
        double nextState;
        double nextBuy;
        double nextAction;
        bool disposed;
        /// <summary>
        /// Set when a serializer, message id or handler slot belongs to someone else; nothing in
        /// this class clears it, so it holds networking for the life of the instance.
        /// </summary>
        bool conflict;
        /// <summary>
        /// Role seen on the previous Tick; Ready refuses host mode until Tick has recorded it.
        /// </summary>
        bool wasServer;
        /// <summary>
        /// Set when a host callback or a state build throws; cleared by the next good build in
        /// Broadcast or by a role change in Tick.
        /// </summary>
        bool hostFault;
        /// <summary>
        /// Local host connection seen on the last Tick; a different object means a new hosting run.
        /// </summary>
        NetworkConnectionToClient hostConnection;
        /// <summary>
        /// Guest connection seen on the last Tick; a different object triggers ResetGuest.
        /// </summary>
        NetworkConnectionToServer clientConnection;
        /// <summary>
        /// Copied from the host's Ready flag in each accepted state, and cleared on timeout, on
        /// disconnect or on any guest-side failure.
        /// </summary>
        internal bool GuestReady;

        /// <summary>
        /// Raised on the host for each accepted surrender or bribe request, including the host's
        /// own Resolve, with the requester's connection, the kind, the request sequence and the
        /// quote.
        /// </summary>
        internal event Action<NetworkConnectionToClient, Core.PoliceActionKind, long, string>
            HostAction
        {
            // Compare-and-swap loop: it rebuilds the combined delegate and retries if another
            // thread replaced hostAction between the read and the swap, so no subscription is
            // lost.
            add
            {
                Action<NetworkConnectionToClient, Core.PoliceActionKind, long, string> original;
                Action<NetworkConnectionToClient, Core.PoliceActionKind, long, string> combined;
                do
                {
                    original = hostAction;
                    combined = (Action<NetworkConnectionToClient, Core.PoliceActionKind, long, string>)
                        Delegate.Combine(original, value);
                }
                while (Interlocked.CompareExchange(
                    ref hostAction, combined, original) != original);
            }
            // Same retry loop as add, removing the delegate instead.
            remove
            {
                Action<NetworkConnectionToClient, Core.PoliceActionKind, long, string> original;
                Action<NetworkConnectionToClient, Core.PoliceActionKind, long, string> removed;
                do
                {
                    original = hostAction;
                    removed = (Action<NetworkConnectionToClient, Core.PoliceActionKind, long, string>)
                        Delegate.Remove(original, value);
                }
                while (Interlocked.CompareExchange(
                    ref hostAction, removed, original) != original);
            }
        }

        /// <summary>
        /// Backing fields for the three events below, updated with the same compare-and-swap
        /// pattern as HostAction.
        /// </summary>
        Action<PoliceResolutionReceipt> resolutionReceived;
        Action<PolicePresentation> presentationReceived;
        Action<NetworkConnectionToClient, PoliceAtmRequest> atmRequested;
        /// <summary>
        /// ATM requests have their own counter and 0.15 s limit, independent of purchases and exit
        /// requests.
        /// </summary>
        long atmSequence;
        double nextAtm;

        /// <summary>
        /// Raised on the host when it issues a receipt, and on a guest for each accepted receipt.
        /// </summary>
        internal event Action<PoliceResolutionReceipt> ResolutionReceived
        {
            add
            {
                Action<PoliceResolutionReceipt> original;
                Action<PoliceResolutionReceipt> combined;
                do
                {
                    original = resolutionReceived;
                    combined = (Action<PoliceResolutionReceipt>)Delegate.Combine(original, value);
                }
                while (Interlocked.CompareExchange(ref resolutionReceived, combined, original)
                    != original);
            }
            remove
            {
                Action<PoliceResolutionReceipt> original;
                Action<PoliceResolutionReceipt> removed;
                do
                {
                    original = resolutionReceived;
                    removed = (Action<PoliceResolutionReceipt>)Delegate.Remove(original, value);
                }
                while (Interlocked.CompareExchange(ref resolutionReceived, removed, original)
                    != original);
            }
        }

        /// <summary>
        /// Raised on the host when it emits a cue, and on a guest for each accepted cue.
        /// </summary>
        internal event Action<PolicePresentation> PresentationReceived
        {
            add
            {
                Action<PolicePresentation> original;
                Action<PolicePresentation> combined;
                do
                {
                    original = presentationReceived;
                    combined = (Action<PolicePresentation>)Delegate.Combine(original, value);
                }
                while (Interlocked.CompareExchange(ref presentationReceived, combined, original)
                    != original);
            }
            remove
            {
                Action<PolicePresentation> original;
                Action<PolicePresentation> removed;
                do
                {
                    original = presentationReceived;
                    removed = (Action<PolicePresentation>)Delegate.Remove(original, value);
                }
                while (Interlocked.CompareExchange(ref presentationReceived, removed, original)
                    != original);
            }
        }

        /// <summary>
        /// Raised on the host for each accepted ATM request, including the host's own Atm calls,
        /// which pass the local connection.
        /// </summary>
        internal event Action<NetworkConnectionToClient, PoliceAtmRequest> AtmRequested
        {
            add
            {
                Action<NetworkConnectionToClient, PoliceAtmRequest> o, n;
                do { o = atmRequested; n = (Action<NetworkConnectionToClient, PoliceAtmRequest>)Delegate.Combine(o, value); }
                while (Interlocked.CompareExchange(ref atmRequested, n, o) != o);
            }
            remove
            {
                Action<NetworkConnectionToClient, PoliceAtmRequest> o, n;
                do { o = atmRequested; n = (Action<NetworkConnectionToClient, PoliceAtmRequest>)Delegate.Remove(o, value); }
                while (Interlocked.CompareExchange(ref atmRequested, n, o) != o);
            }
        }

        /// <summary>
        /// Installs serializers at once, so a second instance built while the first still owns the
        /// slots ends up in conflict.
        /// </summary>
        internal PoliceNetwork(Func<PoliceView> make, Action<PoliceView> receive,
            Action<PoliceBullet> showBullet, Action<NetworkConnectionToClient, int> buy,
            Action<string> logger, Func<double> readTime = null)
        {
            // Throws for any missing callback except the logger; the reported parameter name is
            // always callback.
            if (make == null || receive == null || showBullet == null || buy == null)
                throw new ArgumentNullException("callback");
            view = make;
            received = receive;
            bullet = showBullet;
            purchase = buy;
            log = logger;
            // Without a supplied clock it uses Unity's unscaled time, which keeps advancing when
            // the game's time scale is changed or set to zero.
            clock = readTime ?? (() => (double)Time.unscaledTime);
            SetSerializers();
        }

        double Now { get { return clock(); } }
        /// <summary>
        /// True only when this side may send or accept police traffic right now. As guest it means
        /// recent state from the host; as host it means every connected client has completed a
        /// matching hello.
        /// </summary>
        internal bool Ready
        {
            get
            {
                // Serializer ownership is rechecked on every read, so other code replacing a
                // reader or writer drops Ready and sets conflict.
                if (disposed || conflict || hostFault || !OwnsSerializers()) return false;
                double now = Now;
                // Guest branch: freshness also requires that the connection is the one ResetGuest
                // last recorded.
                if (!NetworkServer.active)
                    return FreshGuest(NetworkClient.isConnected, NetworkClient.ready,
                        NetworkClient.connection != null && NetworkClient.connection.isAuthenticated,
                        clientConnection != null && ReferenceEquals(clientConnection,
                            NetworkClient.connection), now);
                // Host branch waits for Tick to record the role and local connection, and refuses
                // once more clients are connected than the cap.
                if (!wasServer || NetworkServer.localConnection == null
                    || !ReferenceEquals(hostConnection, NetworkServer.localConnection)
                    || NetworkServer.connections.Count > MaximumPeers || !FiniteTime(now))
                    return false;
                NetworkConnectionToClient local = NetworkServer.localConnection;
                if (!LocalHostReady(local != null, local != null && local.isAuthenticated,
                    local != null && local.isReady, local != null && local.identity != null,
                    LiveConnection(local)))
                    return false;
                // Every connection must be authenticated, ready and spawned. One lagging client
                // makes the whole host not Ready, which stops shots, receipts, cues and request
                // handling for everyone.
                foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
                {
                    if (connection == null || !connection.isAuthenticated || !connection.isReady
                        || connection.identity == null)
                        return false;
                    if (ReferenceEquals(connection, NetworkServer.localConnection)) continue;
                    Peer peer;
                    // A remote client also needs an accepted peer whose last hello is neither in
                    // the future nor older than 12 s; guests resend every 2 s, so several missed
                    // hellos fit inside that window.
                    if (!peers.TryGetValue(connection.connectionId, out peer)
                        || !ReferenceEquals(peer.Connection, connection) || !peer.Accepted
                        || now < peer.HelloAt || now - peer.HelloAt > StateTimeout * 4)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// now &gt;= lastStateAt also rejects a clock that moved backwards. Example: with the last
        /// state at 10.0, now 12.9 is fresh and now 13.1 is stale.
        /// </summary>
        bool FreshGuest(bool connected, bool ready, bool authenticated, bool current,
            double now)
        {
            return !disposed && !conflict && connected && ready && authenticated && current
                && GuestReady && ValidSession(receivedSession) && FiniteTime(now)
                && now >= lastStateAt && now - lastStateAt <= StateTimeout;
        }

        /// <summary>
        /// Readiness gate for the local host connection, fed by Ready.
        /// </summary>
        static bool LocalHostReady(bool exists, bool authenticated, bool ready,
            bool identity, bool live)
        {
            return exists && authenticated && ready && identity && live;
        }

        /// <summary>
        /// Installs all eight serializers in a fixed order; if any Install finds an occupied slot,
        /// the list ends up with fewer than eight entries and OwnsSerializers stays false.
        /// </summary>
        void SetSerializers()
        {
            Install<PoliceHello>(WriteHello, ReadHello);
            Install<PoliceStateMessage>(WriteState, ReadState);
            Install<PolicePurchase>(WritePurchase, ReadPurchase);
            Install<PoliceBullet>(WriteBullet, ReadBullet);
            Install<PoliceExitRequest>(WriteExitRequest, ReadExitRequest);
            Install<PoliceResolutionReceipt>(WriteReceipt, ReadReceipt);
            Install<PolicePresentation>(WritePresentation, ReadPresentation);
            Install<PoliceAtmRequest>(WriteAtm, ReadAtm);
            // The eight message types need eight distinct ids; a set smaller than eight means two
            // types share an id, and their handlers would collide.
            HashSet<ushort> ids = new HashSet<ushort>
            {
                NetworkMessages.GetId<PoliceHello>(), NetworkMessages.GetId<PoliceStateMessage>(),
                NetworkMessages.GetId<PolicePurchase>(), NetworkMessages.GetId<PoliceBullet>(),
                NetworkMessages.GetId<PoliceExitRequest>(), NetworkMessages.GetId<PoliceResolutionReceipt>(),
                NetworkMessages.GetId<PolicePresentation>(), NetworkMessages.GetId<PoliceAtmRequest>()
            };
            if (ids.Count != 8) conflict = true;
            if (conflict) Report("serializer-conflict", "Police networking is held because a serializer/message ID is already owned.");
        }

        /// <summary>
        /// Claims Mirror's static Writer&lt;T&gt; and Reader&lt;T&gt; slots only when both are
        /// empty; if either is already set, nothing is installed for T and conflict is raised.
        /// </summary>
        void Install<T>(Action<NetworkWriter, T> write, Func<NetworkReader, T> read)
            where T : struct, NetworkMessage
        {
            if (Writer<T>.write != null || Reader<T>.read != null)
            {
                conflict = true;
                return;
            }
            serializers.Add(new OwnedSerializer<T>(write, read));
        }

        /// <summary>
        /// Also reached from Ready and Tick, so a later takeover of any slot is caught on the next
        /// call and sets conflict for good.
        /// </summary>
        bool OwnsSerializers()
        {
            if (serializers.Count != 8) return false;
            foreach (IOwnedSerializer serializer in serializers)
                if (!serializer.Owned) { conflict = true; return false; }
            return true;
        }

        /// <summary>
        /// Registers a host handler only when Mirror has none for the message id. An existing entry
        /// is accepted only if it is the exact delegate recorded earlier; otherwise it belongs to
        /// someone else and conflict is set.
        /// </summary>
        void ServerHandler<T>(Action<NetworkConnectionToClient, T> action)
            where T : struct, NetworkMessage
        {
            Dictionary<ushort, NetworkMessageDelegate> table = HandlerTable(true);
            if (table == null) { conflict = true; return; }
            ushort id = NetworkMessages.GetId<T>();
            NetworkMessageDelegate handler;
            if (table.TryGetValue(id, out handler))
            {
                Delegate owner;
                if (!serverHandlers.TryGetValue(id, out owner)
                    || !ReferenceEquals(handler, owner)) conflict = true;
                return;
            }
            // requireAuthentication is true, so Mirror itself refuses the message from an
            // unauthenticated connection before the handler's own checks run.
            NetworkServer.RegisterHandler(action, true);
            // Records the wrapper that Mirror stored rather than action, because that wrapper is
            // what later reference comparisons and removal see.
            serverHandlers[id] = table[id];
        }

        /// <summary>
        /// Client-side twin of ServerHandler, with the same ownership rule.
        /// </summary>
        void ClientHandler<T>(Action<T> action) where T : struct, NetworkMessage
        {
            Dictionary<ushort, NetworkMessageDelegate> table = HandlerTable(false);
            if (table == null) { conflict = true; return; }
            ushort id = NetworkMessages.GetId<T>();
            NetworkMessageDelegate handler;
            if (table.TryGetValue(id, out handler))
            {
                Delegate owner;
                if (!clientHandlers.TryGetValue(id, out owner)
                    || !ReferenceEquals(handler, owner)) conflict = true;
                return;
            }
            NetworkClient.RegisterHandler(action, true);
            clientHandlers[id] = table[id];
        }

        /// <summary>
        /// Reads Mirror's private static handler map by reflection; returns null if the field is
        /// missing or has another type.
        /// </summary>
        static Dictionary<ushort, NetworkMessageDelegate> HandlerTable(bool server)
        {
            FieldInfo field = server ? ServerTableField : ClientTableField;
            return field == null
                ? null
                : field.GetValue(null) as Dictionary<ushort, NetworkMessageDelegate>;
        }

        /// <summary>
        /// Removes an entry only if it is still the delegate this instance registered, so a handler
        /// another owner installed later is left in place.
        /// </summary>
        static void RemoveHandlerIfOwned(Dictionary<ushort, NetworkMessageDelegate> table,
            ushort id, Delegate owned)
        {
            NetworkMessageDelegate current;
            if (table != null && owned != null && table.TryGetValue(id, out current)
                && ReferenceEquals(current, owned)) table.Remove(id);
        }

        /// <summary>
        /// Meant to be called repeatedly. Order matters: the role check and guest reset run first,
        /// so handler checks, peer pruning, broadcast and hello all see the current session and
        /// connection.
        /// </summary>
        internal void Tick()
        {
            if (disposed) return;
            double now = Now;
            // A bad clock or lost serializer ownership holds everything, including the guest flag.
            if (!FiniteTime(now) || !OwnsSerializers())
            {
                GuestReady = false;
                return;
            }
            // Switching between host and guest, or getting a new local host connection, starts a
            // fresh session: peers must hello again, and guests that see a new session reset their
            // counters in ReceiveState.
            if (NetworkServer.active != wasServer
                || !ReferenceEquals(hostConnection, NetworkServer.localConnection))
            {
                peers.Clear();
                session = Guid.NewGuid().ToString("N");
                sequence = actionSequence = atmSequence = 0;
                nextState = nextAction = nextAtm = 0;
                hostFault = false;
                wasServer = NetworkServer.active;
                hostConnection = NetworkServer.localConnection;
            }
            // The connection is taken only while connected, so a leftover object after a
            // disconnect counts as no connection.
            NetworkConnectionToServer connection = NetworkClient.isConnected
                ? NetworkClient.connection : null;
            // Any change of client connection, including to null, wipes the guest-side session,
            // sequences and timers.
            if (!ReferenceEquals(clientConnection, connection)) ResetGuest(connection);
            // Readiness drops as soon as the connection falters or no state has arrived for over 3
            // s, without waiting for the next message.
            if (!NetworkClient.isConnected || !NetworkClient.ready || connection == null
                || !connection.isAuthenticated || now < lastStateAt || now - lastStateAt > StateTimeout)
                GuestReady = false;
            if (NetworkServer.active)
            {
                // Registration repeats on every call; after the first time it only checks that the
                // handlers are still the ones recorded.
                ServerHandler<PoliceHello>(OnHello);
                ServerHandler<PolicePurchase>(OnPurchase);
                ServerHandler<PoliceExitRequest>(OnExitRequest);
                ServerHandler<PoliceAtmRequest>(OnAtm);
                // Peers whose id is gone from Mirror, or now maps to a different connection
                // object, are dropped, so a reused id must say hello afresh.
                List<int> stale = new List<int>();
                foreach (KeyValuePair<int, Peer> entry in peers)
                {
                    NetworkConnectionToClient current;
                    if (!NetworkServer.connections.TryGetValue(entry.Key, out current)
                        || !ReferenceEquals(current, entry.Value.Connection)) stale.Add(entry.Key);
                }
                foreach (int id in stale) peers.Remove(id);
                // State goes out at most every 0.25 s: at now = 10.1 with nextState at 10.0 it
                // sends, and the next send waits until 10.35.
                if (now >= nextState) { nextState = now + 0.25; Broadcast(); }
            }
            // On a host that is also a client these handlers are registered too, but the Receive
            // methods ignore the messages because host is true.
            if (NetworkClient.active)
            {
                ClientHandler<PoliceStateMessage>(OnState);
                ClientHandler<PoliceBullet>(OnBullet);
                ClientHandler<PoliceResolutionReceipt>(OnReceipt);
                ClientHandler<PolicePresentation>(OnPresentation);
                // Only a pure guest says hello, every 2 s while connected, ready and
                // authenticated; the host's OnHello also refuses its own local connection.
                if (!NetworkServer.active && !conflict && NetworkClient.isConnected
                    && NetworkClient.ready && connection != null && connection.isAuthenticated
                    && now >= nextHello)
                {
                    nextHello = now + 2.0;
                    try
                    {
                        // Both strings must equal the pair VersionsMatch checks on the host, or
                        // the peer is recorded but not accepted.
                        NetworkClient.Send(new PoliceHello { Version = PolicePlugin.Version,
                            BaseVersion = ChaosBridge.BaseVersion }, 0);
                    }
                    catch (Exception error) { GuestReady = false; ReportError("hello-send", error); }
                }
            }
        }

        /// <summary>
        /// Forgets everything learned from the previous host (session, per-kind sequences, send
        /// counters and timers), so the next host's state starts clean.
        /// </summary>
        void ResetGuest(NetworkConnectionToServer connection)
        {
            clientConnection = connection;
            receivedSession = null;
            receivedSequence = bulletSequence = receiptSequence = presentationSequence = -1;
            GuestReady = false;
            nextHello = nextBuy = nextAction = nextAtm = 0;
            purchaseSequence = actionSequence = atmSequence = 0;
            lastStateAt = double.NegativeInfinity;
        }

        /// <summary>
        /// True when Mirror still maps this connection's id to this same object; a reconnect that
        /// reuses the id yields a new object and fails the test.
        /// </summary>
        static bool LiveConnection(NetworkConnectionToClient connection)
        {
            NetworkConnectionToClient current;
            return connection != null && NetworkServer.connections.TryGetValue(
                connection.connectionId, out current) && ReferenceEquals(current, connection);
        }

        /// <summary>
        /// Host side of the handshake: creates or refreshes the peer record and sets Accepted from
        /// the version pair.
        /// </summary>
        void OnHello(NetworkConnectionToClient connection, PoliceHello message)
        {
            if (disposed || conflict || !NetworkServer.active || connection == null
                || !connection.isAuthenticated || !connection.isReady
                || ReferenceEquals(connection, NetworkServer.localConnection)
                || !LiveConnection(connection)) return;
            double now = Now;
            if (!FiniteTime(now)) return;
            Peer peer;
            // A connection that replaced an old one under the same id gets a new Peer, dropping
            // the old sequences and rate timers.
            if (!peers.TryGetValue(connection.connectionId, out peer)
                || !ReferenceEquals(peer.Connection, connection))
            {
                // New peers beyond six are ignored, so their hellos never make them Accepted.
                if (peers.Count >= MaximumPeers) return;
                peer = new Peer { Connection = connection };
                peers[connection.connectionId] = peer;
            }
            // Hellos are honored at most once a second per peer; ignored ones do not refresh
            // HelloAt.
            if (now < peer.NextHello) return;
            peer.NextHello = now + 1.0;
            // A mismatched pair leaves the peer present but not Accepted, so it receives no state,
            // and Ready stays false while it remains connected.
            peer.Accepted = VersionsMatch(message);
            peer.HelloAt = now;
        }

        static bool VersionsMatch(PoliceHello message)
        {
            return message.Version == PolicePlugin.Version
                && message.BaseVersion == ChaosBridge.BaseVersion;
        }

        /// <summary>
        /// Host handler for guest purchases: connection checks, then an accepted peer, then the
        /// session, sequence and rate rules, before the purchase callback runs.
        /// </summary>
        void OnPurchase(NetworkConnectionToClient connection, PolicePurchase message)
        {
            if (!NetworkServer.active || !Ready || connection == null
                || !connection.isAuthenticated || !connection.isReady
                || connection.identity == null || ReferenceEquals(connection, NetworkServer.localConnection)
                || !LiveConnection(connection)) return;
            Peer peer;
            if (!peers.TryGetValue(connection.connectionId, out peer)
                || !ReferenceEquals(peer.Connection, connection) || !peer.Accepted) return;
            if (!AcceptPurchase(message, session, Now, ref peer.Purchase, ref peer.NextPurchase))
                return;
            InvokePurchase(connection, message.Cosmetic);
        }

        /// <summary>
        /// Example: last is 3 and next is 10.5. Sequence 4 at 10.2 sets last to 4 but returns
        /// false, so a resend of 4 is refused as old; sequence 5 at 10.6 passes and sets next to
        /// 11.35. Because last is recorded before the rate check, a throttled request is spent, not
        /// queued.
        /// </summary>
        static bool AcceptPurchase(PolicePurchase message, string expectedSession, double now,
            ref long last, ref double next)
        {
            // The session must be the host's current one, so requests built against an earlier
            // hosting run are dropped.
            if (!ValidCosmetic(message.Cosmetic) || !ValidSession(message.Session)
                || message.Session != expectedSession || message.Sequence <= last
                || message.Sequence <= 0 || !FiniteTime(now)) return false;
            last = message.Sequence;
            if (now < next) return false;
            next = now + PurchaseInterval;
            return true;
        }

        /// <summary>
        /// A throwing purchase callback sets hostFault, which keeps Ready false until a later
        /// Broadcast builds a valid state.
        /// </summary>
        void InvokePurchase(NetworkConnectionToClient connection, int cosmetic)
        {
            try { purchase(connection, cosmetic); }
            catch (Exception error) { hostFault = true; ReportError("purchase-callback", error); }
        }

        /// <summary>
        /// Entry point for the local player. As host it calls the purchase callback directly with
        /// the local connection; as guest it sends a request tagged with the host session and the
        /// next purchase sequence.
        /// </summary>
        internal void Buy(int cosmetic)
        {
            if (!ValidCosmetic(cosmetic) || !Ready) return;
            double now = Now;
            if (!FiniteTime(now) || now < nextBuy) return;
            if (NetworkServer.active)
            {
                nextBuy = now + PurchaseInterval;
                InvokePurchase(NetworkServer.localConnection, cosmetic);
                return;
            }
            // At long.MaxValue purchases stop instead of wrapping to a negative sequence the host
            // would reject.
            if (purchaseSequence == long.MaxValue || !ValidSession(receivedSession)) return;
            // The timer advances before sending, so even a failed send waits out the 0.75 s
            // interval.
            nextBuy = now + PurchaseInterval;
            try
            {
                NetworkClient.Send(new PolicePurchase
                {
                    Session = receivedSession, Cosmetic = cosmetic,
                    Sequence = ++purchaseSequence
                }, 0);
            }
            catch (Exception error) { GuestReady = false; ReportError("purchase-send", error); }
        }

        /// <summary>
        /// Host handler for surrender and bribe requests; the same gatekeeping as OnPurchase, with
        /// its own sequence and timer on the peer.
        /// </summary>
        void OnExitRequest(NetworkConnectionToClient connection, PoliceExitRequest message)
        {
            if (!NetworkServer.active || !Ready || connection == null
                || !connection.isAuthenticated || !connection.isReady
                || connection.identity == null || ReferenceEquals(connection, NetworkServer.localConnection)
                || !LiveConnection(connection)) return;
            Peer peer;
            if (!peers.TryGetValue(connection.connectionId, out peer)
                || !ReferenceEquals(peer.Connection, connection) || !peer.Accepted) return;
            if (!AcceptExitRequest(message, session, Now, ref peer.Action, ref peer.NextAction))
                return;
            InvokeAction(connection, message.Kind, message.Sequence, message.Quote);
        }

        /// <summary>
        /// Same spend-then-throttle order as AcceptPurchase; ValidExitRequest already demands a
        /// positive sequence, a surrender or bribe kind and a 32-hex quote.
        /// </summary>
        static bool AcceptExitRequest(PoliceExitRequest message, string expectedSession,
            double now, ref long last, ref double next)
        {
            if (!ValidExitRequest(message) || message.Session != expectedSession
                || message.Sequence <= last || !FiniteTime(now)) return false;
            last = message.Sequence;
            if (now < next) return false;
            next = now + PurchaseInterval;
            return true;
        }

        /// <summary>
        /// Passes the guest's own request sequence along so a later Receipt can echo it back; a
        /// throwing subscriber sets hostFault.
        /// </summary>
        void InvokeAction(NetworkConnectionToClient connection, Core.PoliceActionKind kind,
            long requestSequence, string quote)
        {
            try
            {
                Action<NetworkConnectionToClient, Core.PoliceActionKind, long, string> action =
                    hostAction;
                if (action != null) action(connection, kind, requestSequence, quote);
            }
            catch (Exception error)
            {
                hostFault = true;
                ReportError("action-callback", error);
            }
        }

        /// <summary>
        /// Local surrender or bribe using the quote from the wanted record. The action timer is set
        /// before the role split, so a guest that has no session yet still waits 0.75 s before it
        /// can try again.
        /// </summary>
        internal void Resolve(Core.PoliceActionKind kind, string quote)
        {
            if (!ValidAction(kind) || !ValidSession(quote) || !Ready || actionSequence == long.MaxValue)
                return;
            double now = Now;
            if (!FiniteTime(now) || now < nextAction) return;
            nextAction = now + PurchaseInterval;
            if (NetworkServer.active)
            {
                // The host numbers its own requests from the same actionSequence a guest would
                // use; Tick resets it on a role change.
                InvokeAction(NetworkServer.localConnection, kind, ++actionSequence, quote);
                return;
            }
            if (!ValidSession(receivedSession)) return;
            try
            {
                NetworkClient.Send(new PoliceExitRequest
                {
                    Session = receivedSession, Kind = kind, Sequence = ++actionSequence,
                    Quote = quote
                }, 0);
            }
            catch (Exception error) { GuestReady = false; ReportError("action-send", error); }
        }

        /// <summary>
        /// Builds one snapshot and sends it to each accepted, ready, live peer. It can also be
        /// called directly; it returns early unless this side is an active host that holds all
        /// serializers.
        /// </summary>
        internal void Broadcast()
        {
            if (!NetworkServer.active || disposed || conflict || !OwnsSerializers()) return;
            PoliceStateMessage message;
            try
            {
                // Throwing here takes the state-build failure path, which sets hostFault and logs
                // once.
                if (sequence == long.MaxValue)
                    throw new InvalidDataException("Police state sequence is exhausted.");
                PoliceView state = view();
                // The host checks its own snapshot with the rules guests apply, so a state guests
                // would reject is never sent.
                Validate(state);
                // Clearing hostFault before reading Ready lets a good build lift an earlier
                // callback fault in the same call; the Ready value stamped into the payload is
                // what guests copy into GuestReady.
                hostFault = false;
                state.Ready = Ready;
                // A payload over 65536 UTF-8 bytes throws, and the whole broadcast is skipped this
                // round.
                string payload = Small(JsonConvert.SerializeObject(state, Json), MaximumBytes);
                message = new PoliceStateMessage { Session = session, Sequence = ++sequence,
                    Payload = payload };
            }
            catch (Exception error) { hostFault = true; ReportError("state-build", error); return; }
            // A send failure un-accepts only that peer; it gets nothing more until a later hello
            // sets Accepted again.
            foreach (Peer peer in peers.Values)
                if (peer.Accepted && peer.Connection.isAuthenticated && peer.Connection.isReady
                    && LiveConnection(peer.Connection))
                {
                    try { peer.Connection.Send(message); }
                    catch (Exception error) { peer.Accepted = false; ReportError("state-send", error); }
                }
        }

        /// <summary>
        /// Mirror entry point; it samples the live connection facts and the clock and hands them to
        /// ReceiveState.
        /// </summary>
        void OnState(PoliceStateMessage message)
        {
            ReceiveState(message, NetworkServer.active, NetworkClient.isConnected,
                NetworkClient.ready, NetworkClient.connection != null
                    && NetworkClient.connection.isAuthenticated,
                clientConnection != null && ReferenceEquals(clientConnection,
                    NetworkClient.connection), Now);
        }

        /// <summary>
        /// Returns whether the state was applied. Identity is checked first, the payload is parsed
        /// and validated next, and only then are the session and counters committed, so a malformed
        /// message changes nothing except clearing GuestReady.
        /// </summary>
        bool ReceiveState(PoliceStateMessage message, bool host, bool connected, bool ready,
            bool authenticated, bool current, double now)
        {
            // A host ignores state messages; only a connected, ready, authenticated guest on its
            // recorded connection proceeds.
            if (disposed || conflict || host || !connected || !ready || !authenticated
                || !current || !FiniteTime(now)) return false;
            try
            {
                if (message.Sequence < 1 || !ValidSession(message.Session))
                    throw new InvalidDataException("Invalid police state identity.");
                // A different session means a new host run, so the sequence check is skipped; its
                // first message at 1 is accepted even after high numbers from the old run.
                bool newSession = receivedSession != message.Session;
                if (!newSession && message.Sequence <= receivedSequence) return false;
                PoliceView state = JsonConvert.DeserializeObject<PoliceView>(
                    Small(message.Payload, MaximumBytes), Json);
                Validate(state);
                // The bullet, receipt and cue counters restart, and outgoing requests start again
                // at 1 under the new session.
                if (newSession)
                {
                    receivedSession = message.Session;
                    bulletSequence = receiptSequence = presentationSequence = -1;
                    purchaseSequence = actionSequence = atmSequence = 0;
                    nextBuy = nextAction = nextAtm = 0;
                }
                receivedSequence = message.Sequence;
                lastStateAt = now;
                // This flag is the host's own view of whether it will act on requests.
                GuestReady = state.Ready;
                try { received(state); return true; }
                catch (Exception error) { GuestReady = false; ReportError("state-callback", error); return false; }
            }
            catch (Exception error) { GuestReady = false; ReportError("state-read", error); return false; }
        }

        /// <summary>
        /// Host only: shows the shot locally first, then relays it to peers; a failing local
        /// callback skips the relay and sets hostFault.
        /// </summary>
        internal void Shot(uint officer, Vector3 start, Vector3 end)
        {
            if (!NetworkServer.active || !Ready || sequence == long.MaxValue
                || !ValidBullet(officer, start, end)) return;
            // Takes the next number from the shared counter; because of the checks above, an
            // invalid shot uses none.
            PoliceBullet message = new PoliceBullet { Session = session, Sequence = ++sequence,
                Officer = officer, Start = start, End = end };
            try { bullet(message); }
            catch (Exception error) { hostFault = true; ReportError("bullet-callback", error); return; }
            foreach (Peer peer in peers.Values)
                if (peer.Accepted && peer.Connection.isAuthenticated && peer.Connection.isReady
                    && LiveConnection(peer.Connection))
                {
                    try { peer.Connection.Send(message); }
                    catch (Exception error) { peer.Accepted = false; ReportError("bullet-send", error); }
                }
        }

        void OnBullet(PoliceBullet message)
        {
            ReceiveBullet(message, NetworkServer.active, NetworkClient.isConnected,
                NetworkClient.ready, NetworkClient.connection != null
                    && NetworkClient.connection.isAuthenticated,
                clientConnection != null && ReferenceEquals(clientConnection,
                    NetworkClient.connection), Now);
        }

        /// <summary>
        /// Bullets need a fresh guest, the current host session and a sequence above the last
        /// bullet. The counter is committed before the callback, so a throwing callback does not
        /// let the same bullet be replayed.
        /// </summary>
        bool ReceiveBullet(PoliceBullet message, bool host, bool connected, bool ready,
            bool authenticated, bool current, double now)
        {
            if (host || !FreshGuest(connected, ready, authenticated, current, now)
                || message.Session != receivedSession || message.Sequence <= bulletSequence
                || message.Sequence <= 0 || !ValidBullet(message.Officer, message.Start, message.End))
                return false;
            bulletSequence = message.Sequence;
            try { bullet(message); return true; }
            catch (Exception error) { GuestReady = false; ReportError("bullet-callback", error); return false; }
        }

        /// <summary>
        /// Host reply to a resolved request, addressed by player id and echoing the requester's
        /// sequence; actualPaidText becomes Amount, which must be 1 to 64 UTF-8 bytes of non-blank
        /// text.
        /// </summary>
        internal void Receipt(ulong player, Core.PoliceActionKind kind, long requestSequence,
            bool success, string actualPaidText)
        {
            PoliceResolutionReceipt message = new PoliceResolutionReceipt { Session = session,
                Player = player, Kind = kind, RequestSequence = requestSequence,
                Success = success, Amount = actualPaidText };
            // The message is filled before the gate, but sequence advances only once the message
            // validates, so a rejected receipt, such as a failed surrender, leaves no gap.
            if (!NetworkServer.active || !Ready || sequence == long.MaxValue) return;
            message.Sequence = sequence + 1;
            if (!ValidReceipt(message)) return;
            sequence = message.Sequence;
            try
            {
                Action<PoliceResolutionReceipt> handler = resolutionReceived;
                if (handler != null) handler(message);
            }
            catch (Exception error) { hostFault = true; ReportError("receipt-callback", error); return; }
            // Sent to every accepted peer, not only the requester; each guest gets it with its
            // Player field.
            SendPresentationMessage(message, "receipt-send");
        }

        void OnReceipt(PoliceResolutionReceipt message)
        {
            ReceiveReceipt(message, NetworkServer.active, NetworkClient.isConnected,
                NetworkClient.ready, NetworkClient.connection != null
                    && NetworkClient.connection.isAuthenticated,
                clientConnection != null && ReferenceEquals(clientConnection,
                    NetworkClient.connection), Now);
        }

        /// <summary>
        /// Same guest gate as bullets, with its own counter; the host's local handler already ran
        /// in Receipt, and on a host this path returns false.
        /// </summary>
        bool ReceiveReceipt(PoliceResolutionReceipt message, bool host, bool connected,
            bool ready, bool authenticated, bool current, double now)
        {
            if (host || !FreshGuest(connected, ready, authenticated, current, now)
                || message.Session != receivedSession
                || message.Sequence <= receiptSequence || !ValidReceipt(message)) return false;
            receiptSequence = message.Sequence;
            try
            {
                Action<PoliceResolutionReceipt> handler = resolutionReceived;
                if (handler != null) handler(message);
                return true;
            }
            catch (Exception error) { GuestReady = false; ReportError("receipt-callback", error); return false; }
        }

        /// <summary>
        /// The taunt phrase must be 0-7; point and direction stay zero, as ValidPresentation
        /// requires.
        /// </summary>
        internal void Taunt(uint officer, int phrase)
        {
            EmitPresentation(new PolicePresentation { Officer = officer,
                Kind = PolicePresentationKind.Taunt, Phrase = phrase });
        }
        /// <summary>
        /// Direction must be close to unit length; see ValidPresentation.
        /// </summary>
        internal void Hurt(uint officer, Vector3 point, Vector3 direction)
        {
            EmitPresentation(new PolicePresentation { Officer = officer,
                Kind = PolicePresentationKind.Hurt, Point = point, Direction = direction });
        }
        /// <summary>
        /// radioId must be 0-3, or the cue is dropped without using a sequence number.
        /// </summary>
        internal void Radio(uint officer, int radioId)
        {
            EmitPresentation(new PolicePresentation {
                Officer = officer,
                Kind = PolicePresentationKind.Radio,
                Phrase = radioId });
        }
        /// <summary>
        /// grace seconds are clamped to 0-60 and carried in Phrase as milliseconds: 2.5 becomes
        /// 2500, 75 becomes 60000 and -1 becomes 0. Direction stays zero.
        /// </summary>
        internal void Arrival(uint officer, Vector3 point, float grace)
        {
            EmitPresentation(new PolicePresentation { Officer = officer,
                Kind = PolicePresentationKind.Arrival, Point = point,
                Phrase = (int)Math.Round(Mathf.Clamp(grace, 0f, 60f) * 1000f) });
        }

        /// <summary>
        /// Shared host path for all four cue kinds: stamp the session and next sequence, validate,
        /// commit, raise the local event, then relay.
        /// </summary>
        void EmitPresentation(PolicePresentation message)
        {
            // At long.MaxValue all further cues, receipts and shots stop instead of wrapping.
            if (!NetworkServer.active || !Ready || sequence == long.MaxValue) return;
            message.Session = session;
            message.Sequence = sequence + 1;
            if (!ValidPresentation(message)) return;
            sequence = message.Sequence;
            try
            {
                Action<PolicePresentation> handler = presentationReceived;
                if (handler != null) handler(message);
            }
            catch (Exception error) { hostFault = true; ReportError("presentation-callback", error); return; }
            SendPresentationMessage(message, "presentation-send");
        }

        /// <summary>
        /// Generic relay used for receipts and cues; a send failure un-accepts only that peer.
        /// </summary>
        void SendPresentationMessage<T>(T message, string errorKey)
            where T : struct, NetworkMessage
        {
            foreach (Peer peer in peers.Values)
                if (peer.Accepted && peer.Connection.isAuthenticated && peer.Connection.isReady
                    && LiveConnection(peer.Connection))
                {
                    try { peer.Connection.Send(message); }
                    catch (Exception error) { peer.Accepted = false; ReportError(errorKey, error); }
                }
        }

        void OnPresentation(PolicePresentation message)
        {
            ReceivePresentation(message, NetworkServer.active, NetworkClient.isConnected,
                NetworkClient.ready, NetworkClient.connection != null
                    && NetworkClient.connection.isAuthenticated,
                clientConnection != null && ReferenceEquals(clientConnection,
                    NetworkClient.connection), Now);
        }

        /// <summary>
        /// Same gate as bullets and receipts, with its own presentation counter.
        /// </summary>
        bool ReceivePresentation(PolicePresentation message, bool host, bool connected,
            bool ready, bool authenticated, bool current, double now)
        {
            if (host || !FreshGuest(connected, ready, authenticated, current, now)
                || message.Session != receivedSession
                || message.Sequence <= presentationSequence || !ValidPresentation(message))
                return false;
            presentationSequence = message.Sequence;
            try
            {
                Action<PolicePresentation> handler = presentationReceived;
                if (handler != null) handler(message);
                return true;
            }
            catch (Exception error) { GuestReady = false; ReportError("presentation-callback", error); return false; }
        }
        /// <summary>
        /// Accepts ids 740001-740004 and 740101-740162, 66 ids in all, which matches the cap of 66
        /// purchased cosmetics in Validate.
        /// </summary>
        static bool ValidCosmetic(int id)
        {
            return PoliceCosmetics.IsPoliceId(id) || BonusCosmeticCatalog.IsBonusId(id);
        }
        /// <summary>
        /// Exactly 64 lowercase hex characters; uppercase is refused.
        /// </summary>
        static bool ValidAtmKey(string key)
        {
            if (key == null || key.Length != 64) return false;
            foreach (char c in key) if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f')) return false;
            return true;
        }
        /// <summary>
        /// Start must carry no incident, revision, wire or socket. Every later step needs a nonzero
        /// incident and revision; Wire takes wire and socket each in 0-2, and Cashout, Cancel and
        /// Bank need both to be zero. Any other kind value is refused.
        /// </summary>
        static bool ValidAtmRequest(PoliceAtmRequest message)
        {
            if (!ValidSession(message.Session) || message.Sequence <= 0 || !ValidAtmKey(message.AtmKey)
                || message.Incident < 0 || message.Revision < 0) return false;
            if (message.Kind == PoliceAtmAction.Start)
                return message.Incident == 0 && message.Revision == 0 && message.Wire == 0 && message.Socket == 0;
            if (message.Incident == 0 || message.Revision == 0) return false;
            if (message.Kind == PoliceAtmAction.Wire)
                return message.Wire >= 0 && message.Wire < Core.AtmRobberyDirector.WireCount && message.Socket >= 0 && message.Socket < Core.AtmRobberyDirector.WireCount;
            return (message.Kind == PoliceAtmAction.Cashout || message.Kind == PoliceAtmAction.Cancel
                || message.Kind == PoliceAtmAction.Bank) && message.Wire == 0 && message.Socket == 0;
        }
        /// <summary>
        /// ATM requests are accepted at most every 0.15 s per peer, with the same
        /// spend-before-throttle order as purchases.
        /// </summary>
        static bool AcceptAtmRequest(PoliceAtmRequest message, string expected, double now,
            ref long last, ref double next)
        {
            if (!ValidAtmRequest(message) || message.Session != expected || message.Sequence <= last
                || !FiniteTime(now)) return false;
            last = message.Sequence;
            if (now < next) return false;
            next = now + 0.15;
            return true;
        }
        /// <summary>
        /// Host handler for guest ATM requests, gated like purchases and exit requests.
        /// </summary>
        void OnAtm(NetworkConnectionToClient connection, PoliceAtmRequest message)
        {
            if (!NetworkServer.active || !Ready || connection == null || !connection.isAuthenticated
                || !connection.isReady || connection.identity == null || ReferenceEquals(connection,
                NetworkServer.localConnection) || !LiveConnection(connection)) return;
            Peer peer;
            if (!peers.TryGetValue(connection.connectionId, out peer) || !ReferenceEquals(
                peer.Connection, connection) || !peer.Accepted) return;
            if (AcceptAtmRequest(message, session, Now, ref peer.Atm, ref peer.NextAtm))
                InvokeAtm(connection, message);
        }
        /// <summary>
        /// A throwing subscriber sets hostFault.
        /// </summary>
        void InvokeAtm(NetworkConnectionToClient sender, PoliceAtmRequest request)
        {
            try
            {
                Action<NetworkConnectionToClient, PoliceAtmRequest> handler = atmRequested;
                if (handler != null) handler(sender, request);
            }
            catch (Exception error) { hostFault = true; ReportError("atm-callback", error); }
        }
        /// <summary>
        /// Local ATM step. The request is built and validated before any counter moves, so an
        /// invalid key or a step with missing incident data costs nothing; as host it runs locally
        /// with the local connection, and as guest it is sent to the server.
        /// </summary>
        internal void Atm(PoliceAtmAction kind, string key, long incident, long revision,
            int wire = 0, int socket = 0)
        {
            if (!Ready || atmSequence == long.MaxValue) return;
            double now = Now;
            if (!FiniteTime(now) || now < nextAtm) return;
            PoliceAtmRequest message = new PoliceAtmRequest
            {
                Session = NetworkServer.active ? session : receivedSession, Sequence = atmSequence + 1,
                Kind = kind, AtmKey = key, Incident = incident, Revision = revision,
                Wire = wire, Socket = socket
            };
            // On a guest that has no host session yet, Session is null and validation fails here.
            if (!ValidAtmRequest(message)) return;
            atmSequence = message.Sequence;
            nextAtm = now + 0.15;
            if (NetworkServer.active) { InvokeAtm(NetworkServer.localConnection, message); return; }
            try { NetworkClient.Send(message, 0); }
            catch (Exception error) { GuestReady = false; ReportError("atm-send", error); }
        }

        /// <summary>
        /// Only surrender and bribe count as actions; any other kind value, including one cast from
        /// a received byte, is refused.
        /// </summary>
        static bool ValidAction(Core.PoliceActionKind kind)
        {
            return kind == Core.PoliceActionKind.Surrender || kind == Core.PoliceActionKind.Bribe;
        }

        static bool ValidExitRequest(PoliceExitRequest message)
        {
            return ValidSession(message.Session) && message.Sequence > 0
                && ValidAction(message.Kind) && ValidSession(message.Quote);
        }

        /// <summary>
        /// The length in chars is a cheap first bound, because each char takes at least one UTF-8
        /// byte. Control and surrogate chars are refused, so text outside the Basic Multilingual
        /// Plane never passes.
        /// </summary>
        static bool ValidUiText(string text, int bytes)
        {
            if (text == null || text.Length > bytes) return false;
            foreach (char c in text) if (char.IsControl(c) || char.IsSurrogate(c)) return false;
            return Utf8.GetByteCount(text) <= bytes;
        }

        // Presentation copy is bounded after UTF-8 conversion; this function
        // cannot create Unity markup or split a surrogate pair.
        internal static string CleanUiText(string text, int bytes)
        {
            // Example with bytes 3: a<b>é keeps a and b for 2 bytes; é then needs 2 more, which
            // exceeds 3 and stops the loop, giving ab. Null or empty input gives an empty string.
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder output = new StringBuilder();
            int used = 0;
            foreach (char c in text)
            {
                if (char.IsControl(c) || char.IsSurrogate(c) || c == '<' || c == '>') continue;
                int charBytes = Utf8.GetByteCount(c.ToString());
                if (used + charBytes > bytes) break;
                output.Append(c);
                used += charBytes;
            }
            return output.ToString();
        }

        /// <summary>
        /// A surrender receipt must report success, while a failed bribe may be sent; player 0 and
        /// a blank amount are refused.
        /// </summary>
        static bool ValidReceipt(PoliceResolutionReceipt message)
        {
            return ValidSession(message.Session) && message.Sequence > 0
                && message.Player != 0
                && message.RequestSequence > 0 && ValidAction(message.Kind)
                && !(message.Kind == Core.PoliceActionKind.Surrender && !message.Success)
                && !string.IsNullOrWhiteSpace(message.Amount)
                && ValidUiText(message.Amount, 64);
        }

        /// <summary>
        /// Finite and within 100000 units on every axis.
        /// </summary>
        static bool BoundedPoint(Vector3 point)
        {
            return Finite(point) && Math.Abs(point.x) <= 100000
                && Math.Abs(point.y) <= 100000 && Math.Abs(point.z) <= 100000;
        }

        /// <summary>
        /// Common rules come first: session, positive sequence, nonzero officer, bounded point and
        /// finite direction. Then per kind: Arrival needs 0-60000 in Phrase and a zero direction;
        /// Taunt 0-7 and Radio 0-3 need a zero point and direction; Hurt needs Phrase 0 and a
        /// direction of length 0.9-1.1. Any other kind fails.
        /// </summary>
        static bool ValidPresentation(PolicePresentation message)
        {
            if (!ValidSession(message.Session) || message.Sequence <= 0
                || message.Officer == 0 || !BoundedPoint(message.Point)
                || !Finite(message.Direction)) return false;
            if (message.Kind == PolicePresentationKind.Arrival)
                return message.Phrase >= 0 && message.Phrase <= 60000
                    && message.Direction.sqrMagnitude == 0f;
            if (message.Kind == PolicePresentationKind.Taunt
                || message.Kind == PolicePresentationKind.Radio)
                return message.Phrase >= 0
                    && message.Phrase < (message.Kind == PolicePresentationKind.Taunt ? PoliceSpeech.PhraseCount : PoliceSpeech.RadioPhraseCount)
                    && message.Point.x == 0f && message.Point.y == 0f && message.Point.z == 0f
                    && message.Direction.x == 0f && message.Direction.y == 0f
                    && message.Direction.z == 0f;
            // Squared length in double: a direction of (0, 0, 1) gives 1.0 and passes, while (0,
            // 0, 0.5) gives 0.25 and fails the 0.81 floor.
            double direction = (double)message.Direction.x * message.Direction.x
                + (double)message.Direction.y * message.Direction.y
                + (double)message.Direction.z * message.Direction.z;
            return message.Kind == PolicePresentationKind.Hurt && message.Phrase == 0
                && direction >= 0.81 && direction <= 1.21;
        }

        /// <summary>
        /// Exactly 32 lowercase hex digits, the shape of a GUID in N format; used for sessions and
        /// for action quotes.
        /// </summary>
        static bool ValidSession(string value)
        {
            if (value == null || value.Length != 32) return false;
            foreach (char c in value)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        /// <summary>
        /// Rejects NaN, infinities and negative times.
        /// </summary>
        static bool FiniteTime(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0.0;
        }

        /// <summary>
        /// Both ends must lie within 100000 on each axis and at most 100 units apart.
        /// </summary>
        static bool ValidBullet(uint officer, Vector3 start, Vector3 end)
        {
            if (officer == 0 || !Finite(start) || !Finite(end) || Math.Abs(start.x) > 100000
                || Math.Abs(start.y) > 100000 || Math.Abs(start.z) > 100000
                || Math.Abs(end.x) > 100000 || Math.Abs(end.y) > 100000
                || Math.Abs(end.z) > 100000) return false;
            // Differences are taken in double. Example: start (0, 0, 0) and end (60, 80, 0) give
            // 3600 + 6400 = 10000, which passes; end (60, 80, 1) gives 10001, which fails.
            double x = (double)start.x - end.x, y = (double)start.y - end.y, z = (double)start.z - end.z;
            return x * x + y * y + z * z <= 10000.0;
        }

        /// <summary>
        /// Throws InvalidDataException on the first broken rule. The host runs it before sending
        /// and guests run it before applying, so both sides enforce one schema.
        /// </summary>
        static void Validate(PoliceView state)
        {
            // The ATM view must pass its own validator, and at most 64 distinct valid keys may be
            // listed as used.
            if (state == null || state.Atm == null || !PoliceAtmView.Valid(state.Atm)
                || state.UsedAtms == null || state.UsedAtms.Length > 64)
                throw new InvalidDataException("Invalid ATM state.");
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (string key in state.UsedAtms)
                if (!ValidAtmKey(key) || !keys.Add(key))
                    throw new InvalidDataException("Invalid ATM entitlement.");
            // Collections must be present and bounded, and Status stays within 240 bytes. A corpse
            // list needs a scope, and a ready apparel-shop layout needs a root net id. The recent
            // clear reason is empty or one of the listed labels, a non-empty reason needs a
            // player, and its timer stays within 0-10 s.
            if (state == null || state.Wanted == null || state.Wanted.Length > 6
                || state.Guards == null || state.Guards.Length > Core.CorpseClock.MaximumGuards
                || state.Corpses == null || state.Corpses.Length > Core.CorpseClock.MaximumCivilians
                || !ValidUiText(state.CorpseScope, 128)
                || state.Corpses.Length > 0 && string.IsNullOrEmpty(state.CorpseScope)
                || state.ApparelShopLayoutReady && state.ApparelShopRootNetId == 0
                || !ValidUiText(state.Status, 240)
                || state.PurchasedCosmetics == null || state.PurchasedCosmetics.Length > PoliceCosmetics.CatalogCapacity
                || state.RecentClearReason == null || state.RecentClearReason.Length > 32
                || float.IsNaN(state.RecentClearSeconds)
                || float.IsInfinity(state.RecentClearSeconds)
                || state.RecentClearSeconds < 0f || state.RecentClearSeconds > 10f
                || state.RecentClearReason != ""
                    && state.RecentClearReason != "ARRESTED"
                    && state.RecentClearReason != "ESCAPED"
                    && state.RecentClearReason != "PURSUIT ENDED"
                    && state.RecentClearReason != "SURRENDERED"
                    && state.RecentClearReason != "BRIBE ACCEPTED"
                    && state.RecentClearReason != "BRIBE FAILED"
                    && state.RecentClearReason != "POLICE DEFEATED"
                || state.RecentClearReason != "" && state.RecentClearPlayer == 0)
                throw new InvalidDataException("Invalid police state.");
            if (state.RecentClears == null || state.RecentClears.Length > PoliceClearNoticeBook.Maximum)
                throw new InvalidDataException("Invalid police clear notices.");
            // One clear notice per player, with reasons checked by PoliceClearNoticeBook and
            // timers within 0-4 s.
            HashSet<ulong> cleared = new HashSet<ulong>();
            foreach (RecentClearView notice in state.RecentClears)
                if (notice == null || notice.Player == 0 || !cleared.Add(notice.Player)
                    || !PoliceClearNoticeBook.IsReason(notice.Reason)
                    || float.IsNaN(notice.Seconds) || float.IsInfinity(notice.Seconds)
                    || notice.Seconds < 0f || notice.Seconds > PoliceClearNoticeBook.Lifetime)
                    throw new InvalidDataException("Invalid police clear notice.");
            // Duplicate ids are refused as well as unknown ones.
            HashSet<int> catalog = new HashSet<int>();
            foreach (int id in state.PurchasedCosmetics)
                if (!ValidCosmetic(id) || !catalog.Add(id))
                    throw new InvalidDataException("Invalid police cosmetic unlock.");
            // wanted collects player ids so guards can be checked against them; actors collects
            // guard net ids so corpses cannot reuse one.
            HashSet<ulong> wanted = new HashSet<ulong>();
            HashSet<uint> actors = new HashSet<uint>();
            HashSet<int> guardIds = new HashSet<int>();
            foreach (WantedView record in state.Wanted)
            {
                // Each wanted player appears once, with a bounded name and timers (arrival and
                // grace 0-60 s, evasion 0-600 s, wave 0-256). An offered surrender or bribe needs
                // a valid quote, non-blank cost text and an empty unavailable reason. A bribe
                // cannot be offered once used and can only have failed if used; the surrender
                // percent must be 10, and feedback text needs a positive feedback sequence.
                if (record == null || record.Player == 0 || !wanted.Add(record.Player)
                    || !ValidUiText(record.Name, 64)
                    || float.IsNaN(record.Arrival) || float.IsInfinity(record.Arrival)
                    || record.Arrival < 0f || record.Arrival > 60f
                    || float.IsNaN(record.ArrivalGrace) || float.IsInfinity(record.ArrivalGrace)
                    || record.ArrivalGrace < 0f
                    || record.ArrivalGrace > 60f
                    || float.IsNaN(record.Evasion) || float.IsInfinity(record.Evasion)
                    || record.Evasion < 0f
                    || record.Evasion > 600f
                    || record.Wave < 0 || record.Wave > 256
                    || !ValidUiText(record.ActionQuote, 64)
                    || !ValidUiText(record.SurrenderCost, 64)
                    || !ValidUiText(record.BribeCost, 64)
                    || record.ActionQuote != "" && !ValidSession(record.ActionQuote)
                    || (record.CanBribe || record.CanSurrender) && !ValidSession(record.ActionQuote)
                    || record.CanBribe && (record.BribeUsed || string.IsNullOrWhiteSpace(record.BribeCost))
                    || record.CanSurrender && string.IsNullOrWhiteSpace(record.SurrenderCost)
                    || record.SurrenderPercent != 10
                    || record.BribeFailed && !record.BribeUsed
                    || !ValidUiText(record.SurrenderUnavailable, 96)
                    || !ValidUiText(record.BribeUnavailable, 96)
                    || !ValidUiText(record.ActionFeedback, 96)
                    || record.CanSurrender && record.SurrenderUnavailable != ""
                    || record.CanBribe && record.BribeUnavailable != ""
                    || record.ActionFeedbackSequence < 0
                    || record.ActionFeedback != "" && record.ActionFeedbackSequence == 0)
                    throw new InvalidDataException("Invalid wanted record.");
            }
            // Guard ids and net ids are unique; a living guard must target a listed wanted player,
            // while a dead one may keep any nonzero target.
            foreach (GuardView guard in state.Guards)
                if (guard == null || guard.Id <= 0 || guard.NetId == 0 || guard.Target == 0
                    || !actors.Add(guard.NetId) || !guardIds.Add(guard.Id)
                    || float.IsNaN(guard.Yaw) || float.IsInfinity(guard.Yaw)
                    || guard.Yaw < -360f || guard.Yaw > 360f
                    || !guard.Dead && !wanted.Contains(guard.Target))
                    throw new InvalidDataException("Invalid police officer.");
            HashSet<uint> corpseActors = new HashSet<uint>();
            // Corpse net ids are unique and never shared with a guard, with 0-20 s remaining.
            foreach (CorpseView corpse in state.Corpses)
                if (corpse == null || corpse.NetId == 0 || !corpseActors.Add(corpse.NetId)
                    || actors.Contains(corpse.NetId) || float.IsNaN(corpse.SecondsRemaining)
                    || float.IsInfinity(corpse.SecondsRemaining) || corpse.SecondsRemaining < 0
                    || corpse.SecondsRemaining > Core.CorpseClock.Lifetime)
                    throw new InvalidDataException("Invalid civilian corpse.");
        }

        /// <summary>
        /// False if any component is NaN or infinite.
        /// </summary>
        internal static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x)
                && !float.IsNaN(v.y) && !float.IsInfinity(v.y)
                && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        }
        /// <summary>
        /// Throws on null as well as on oversize, so writers never emit a missing string.
        /// </summary>
        static string Small(string text, int bytes)
        {
            if (text == null || Utf8.GetByteCount(text) > bytes)
                throw new InvalidDataException("Police message exceeds its UTF-8 limit.");
            return text;
        }
        /// <summary>
        /// The length prefix is the UTF-8 byte count, matching the byte limit ReadText checks.
        /// </summary>
        static void WriteText(NetworkWriter writer, string value, int limit)
        {
            byte[] bytes = Utf8.GetBytes(Small(value, limit));
            writer.WriteInt(bytes.Length);
            writer.WriteBytes(bytes, 0, bytes.Length);
        }
        /// <summary>
        /// Checks the claimed length against both the limit and the bytes actually left before
        /// reading, so a bad count cannot demand a huge or out-of-range read; malformed UTF-8
        /// throws through Utf8.
        /// </summary>
        static string ReadText(NetworkReader reader, int limit)
        {
            int count = reader.ReadInt();
            if (count < 0 || count > limit || count > reader.Remaining)
                throw new InvalidDataException("Police string length exceeds bounds.");
            return Utf8.GetString(reader.ReadBytes(count));
        }
        /// <summary>
        /// Each version string is limited to 24 bytes; OnHello compares them through VersionsMatch.
        /// </summary>
        static void WriteHello(NetworkWriter writer, PoliceHello value)
        {
            WriteText(writer, value.Version, 24); WriteText(writer, value.BaseVersion, 24);
        }
        static PoliceHello ReadHello(NetworkReader reader)
        {
            return new PoliceHello { Version = ReadText(reader, 24),
                BaseVersion = ReadText(reader, 24) };
        }
        /// <summary>
        /// Writers validate before writing and readers validate after reading, so an ill-formed
        /// request throws on either side instead of reaching a handler.
        /// </summary>
        static void WriteAtm(NetworkWriter writer, PoliceAtmRequest value)
        {
            if (!ValidAtmRequest(value)) throw new InvalidDataException("Invalid ATM request.");
            WriteText(writer, value.Session, 32); writer.WriteLong(value.Sequence); writer.WriteByte((byte)value.Kind);
            WriteText(writer, value.AtmKey, 64); writer.WriteLong(value.Incident); writer.WriteLong(value.Revision);
            writer.WriteInt(value.Wire); writer.WriteInt(value.Socket);
        }
        /// <summary>
        /// Field order must match WriteAtm exactly: session, sequence, kind byte, key, incident,
        /// revision, wire, socket.
        /// </summary>
        static PoliceAtmRequest ReadAtm(NetworkReader reader)
        {
            PoliceAtmRequest value = new PoliceAtmRequest { Session = ReadText(reader, 32),
                Sequence = reader.ReadLong(), Kind = (PoliceAtmAction)reader.ReadByte(),
                AtmKey = ReadText(reader, 64), Incident = reader.ReadLong(), Revision = reader.ReadLong(),
                Wire = reader.ReadInt(), Socket = reader.ReadInt() };
            if (!ValidAtmRequest(value)) throw new InvalidDataException("Invalid ATM request.");
            return value;
        }

        /// <summary>
        /// The payload may use up to MaximumBytes; ReceiveState parses and checks its JSON later.
        /// </summary>
        static void WriteState(NetworkWriter writer, PoliceStateMessage value)
        {
            // Like bullet/purchase, state validates the exact bounded identity it writes.
            if (!ValidSession(value.Session) || value.Sequence <= 0)
                throw new InvalidDataException("Invalid police state identity.");
            WriteText(writer, value.Session, 32);
            writer.WriteLong(value.Sequence);
            WriteText(writer, value.Payload, MaximumBytes);
        }
        /// <summary>
        /// Checks identity only; the payload stays a string until ReceiveState parses and validates
        /// it.
        /// </summary>
        static PoliceStateMessage ReadState(NetworkReader reader)
        {
            PoliceStateMessage value = new PoliceStateMessage { Session = ReadText(reader, 32),
                Sequence = reader.ReadLong(), Payload = ReadText(reader, MaximumBytes) };
            if (!ValidSession(value.Session) || value.Sequence <= 0)
                throw new InvalidDataException("Invalid police state identity.");
            return value;
        }
        /// <summary>
        /// Order: session, cosmetic, sequence; ReadPurchase reads them back in the same order.
        /// </summary>
        static void WritePurchase(NetworkWriter writer, PolicePurchase value)
        {
            if (!ValidSession(value.Session) || value.Sequence <= 0
                || !ValidCosmetic(value.Cosmetic))
                throw new InvalidDataException("Invalid police purchase.");
            WriteText(writer, value.Session, 32); writer.WriteInt(value.Cosmetic);
            writer.WriteLong(value.Sequence);
        }
        static PolicePurchase ReadPurchase(NetworkReader reader)
        {
            PolicePurchase value = new PolicePurchase { Session = ReadText(reader, 32),
                Cosmetic = reader.ReadInt(), Sequence = reader.ReadLong() };
            if (!ValidSession(value.Session) || value.Sequence <= 0 || !ValidCosmetic(value.Cosmetic))
                throw new InvalidDataException("Invalid police purchase.");
            return value;
        }

        /// <summary>
        /// Order: session, sequence, start, end, officer.
        /// </summary>
        static void WriteBullet(NetworkWriter writer, PoliceBullet value)
        {
            if (!ValidSession(value.Session) || value.Sequence <= 0
                || !ValidBullet(value.Officer, value.Start, value.End))
                throw new InvalidDataException("Invalid police bullet.");
            WriteText(writer, value.Session, 32); writer.WriteLong(value.Sequence);
            writer.WriteVector3(value.Start); writer.WriteVector3(value.End);
            writer.WriteUInt(value.Officer);
        }
        static PoliceBullet ReadBullet(NetworkReader reader)
        {
            PoliceBullet value = new PoliceBullet { Session = ReadText(reader, 32),
                Sequence = reader.ReadLong(), Start = reader.ReadVector3(),
                End = reader.ReadVector3(), Officer = reader.ReadUInt() };
            if (!ValidSession(value.Session) || value.Sequence <= 0 || !ValidBullet(value.Officer, value.Start, value.End))
                throw new InvalidDataException("Invalid police bullet.");
            return value;
        }

        /// <summary>
        /// The kind goes out as a single byte, and the quote is capped at 64 bytes on the wire
        /// although ValidExitRequest already holds it to 32 hex chars.
        /// </summary>
        static void WriteExitRequest(NetworkWriter writer, PoliceExitRequest value)
        {
            if (!ValidExitRequest(value))
                throw new InvalidDataException("Invalid police action request.");
            WriteText(writer, value.Session, 32);
            writer.WriteLong(value.Sequence);
            writer.WriteByte((byte)value.Kind);
            WriteText(writer, value.Quote, 64);
        }

        /// <summary>
        /// Any kind byte other than surrender or bribe is refused by ValidAction in the check
        /// below.
        /// </summary>
        static PoliceExitRequest ReadExitRequest(NetworkReader reader)
        {
            PoliceExitRequest value = new PoliceExitRequest
            {
                Session = ReadText(reader, 32), Sequence = reader.ReadLong(),
                Kind = (Core.PoliceActionKind)reader.ReadByte(),
                Quote = ReadText(reader, 64)
            };
            if (!ValidExitRequest(value))
                throw new InvalidDataException("Invalid police action request.");
            return value;
        }

        /// <summary>
        /// Order: session, sequence, player, kind byte, request sequence, success flag, amount.
        /// </summary>
        static void WriteReceipt(NetworkWriter writer, PoliceResolutionReceipt value)
        {
            if (!ValidReceipt(value)) throw new InvalidDataException("Invalid police resolution receipt.");
            WriteText(writer, value.Session, 32); writer.WriteLong(value.Sequence);
            writer.WriteULong(value.Player); writer.WriteByte((byte)value.Kind);
            writer.WriteLong(value.RequestSequence); writer.WriteBool(value.Success);
            WriteText(writer, value.Amount, 64);
        }

        static PoliceResolutionReceipt ReadReceipt(NetworkReader reader)
        {
            PoliceResolutionReceipt value = new PoliceResolutionReceipt
            {
                Session = ReadText(reader, 32), Sequence = reader.ReadLong(), Player = reader.ReadULong(),
                Kind = (Core.PoliceActionKind)reader.ReadByte(),
                RequestSequence = reader.ReadLong(), Success = reader.ReadBool(),
                Amount = ReadText(reader, 64)
            };
            if (!ValidReceipt(value)) throw new InvalidDataException("Invalid police resolution receipt.");
            return value;
        }

        /// <summary>
        /// Order: session, sequence, officer, kind byte, phrase, point, direction.
        /// </summary>
        static void WritePresentation(NetworkWriter writer, PolicePresentation value)
        {
            if (!ValidPresentation(value)) throw new InvalidDataException("Invalid police presentation.");
            WriteText(writer, value.Session, 32); writer.WriteLong(value.Sequence); writer.WriteUInt(value.Officer);
            writer.WriteByte((byte)value.Kind); writer.WriteInt(value.Phrase);
            writer.WriteVector3(value.Point); writer.WriteVector3(value.Direction);
        }

        static PolicePresentation ReadPresentation(NetworkReader reader)
        {
            PolicePresentation value = new PolicePresentation
            {
                Session = ReadText(reader, 32), Sequence = reader.ReadLong(), Officer = reader.ReadUInt(),
                Kind = (PolicePresentationKind)reader.ReadByte(), Phrase = reader.ReadInt(),
                Point = reader.ReadVector3(), Direction = reader.ReadVector3()
            };
            if (!ValidPresentation(value)) throw new InvalidDataException("Invalid police presentation.");
            return value;
        }

        /// <summary>
        /// Logs only the exception's type name, keyed by where it happened.
        /// </summary>
        void ReportError(string key, Exception error)
        {
            Report(key, "Police networking held after " + key + ": "
                + error.GetType().Name);
        }
        void Report(string key, string text)
        {
            // At most 16 distinct keys are ever logged, each once; a throwing logger is swallowed
            // so reporting cannot raise a second failure.
            if (log != null && reported.Count < 16 && reported.Add(key))
            {
                try { log(text); } catch { }
            }
        }

        /// <summary>
        /// Idempotent. Removes only the handlers and serializers this instance still owns, leaving
        /// later registrations by other code intact; afterwards OwnsSerializers is false, so Tick,
        /// Ready and Broadcast do nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            peers.Clear();
            GuestReady = false;
            foreach (KeyValuePair<ushort, Delegate> handler in serverHandlers)
                RemoveHandlerIfOwned(HandlerTable(true), handler.Key, handler.Value);
            foreach (KeyValuePair<ushort, Delegate> handler in clientHandlers)
                RemoveHandlerIfOwned(HandlerTable(false), handler.Key, handler.Value);
            foreach (IOwnedSerializer serializer in serializers) serializer.Dispose();
            serializers.Clear();
        }

        /// <summary>
        /// Host-side record of one guest connection: the handshake result and its time, plus, for
        /// each request kind, the last accepted sequence and the earliest time the next one may be
        /// accepted.
        /// </summary>
        sealed class Peer
        {
            public NetworkConnectionToClient Connection;
            /// <summary>
            /// Set by a matching hello; cleared by a mismatched hello or when a send to this peer
            /// throws.
            /// </summary>
            public bool Accepted;
            public double HelloAt;
            public double NextHello;
            public double NextPurchase;
            public double NextAction;
            public long Purchase;
            public long Action;
            public long Atm;
            public double NextAtm;
        }

        /// <summary>
        /// Lets the class check and release serializers for different message types through one
        /// list.
        /// </summary>
        interface IOwnedSerializer : IDisposable
        {
            bool Owned { get; }
        }

        /// <summary>
        /// Holds Mirror's static reader and writer slots for T and remembers what was there before.
        /// </summary>
        sealed class OwnedSerializer<T> : IOwnedSerializer where T : struct, NetworkMessage
        {
            readonly Action<NetworkWriter, T> writer;
            readonly Action<NetworkWriter, T> previousWriter;
            readonly Func<NetworkReader, T> reader;
            readonly Func<NetworkReader, T> previousReader;
            /// <summary>
            /// Saves the previous occupants and installs the new pair at once; Install constructs
            /// this only when both slots were empty.
            /// </summary>
            public OwnedSerializer(Action<NetworkWriter, T> write, Func<NetworkReader, T> read)
            {
                previousWriter = Writer<T>.write;
                previousReader = Reader<T>.read;
                writer = write;
                reader = read;
                Writer<T>.write = writer;
                Reader<T>.read = reader;
            }
            /// <summary>
            /// True only while both slots still hold this instance's delegates.
            /// </summary>
            public bool Owned
            {
                get
                {
                    return ReferenceEquals(Writer<T>.write, writer)
                        && ReferenceEquals(Reader<T>.read, reader);
                }
            }
            /// <summary>
            /// Each slot is restored only if it still holds this instance's delegate, so a
            /// replacement installed by someone else is not undone.
            /// </summary>
            public void Dispose()
            {
                if (ReferenceEquals(Writer<T>.write, writer)) Writer<T>.write = previousWriter;
                if (ReferenceEquals(Reader<T>.read, reader)) Reader<T>.read = previousReader;
            }
        }
    }
}
