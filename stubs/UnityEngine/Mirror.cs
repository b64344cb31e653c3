// Stand-in for Mirror networking. Messages really are written to bytes with the installed
// Writer<T> and read back with Reader<T> on delivery: the host's own client gets them at once,
// a guest connection keeps them in its Inbox for the example host to read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage { }
    public static class Writer<T> { public static Action<NetworkWriter, T> write; }
    public static class Reader<T> { public static Func<NetworkReader, T> read; }
    public delegate void NetworkMessageDelegate(NetworkConnection conn, NetworkReader reader, int channelId);

    public static class NetworkMessages
    {
        public static ushort GetId<T>() where T : struct, NetworkMessage { ushort h = 0; foreach (char c in typeof(T).FullName) h = (ushort)(h * 31 + c); return h; }
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream(); readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream); }
        public void WriteByte(byte v) => w.Write(v);
        public void WriteBool(bool v) => w.Write(v);
        public void WriteInt(int v) => w.Write(v);
        public void WriteUInt(uint v) => w.Write(v);
        public void WriteLong(long v) => w.Write(v);
        public void WriteULong(ulong v) => w.Write(v);
        public void WriteBytes(byte[] bytes, int offset, int count) => w.Write(bytes, offset, count);
        public void WriteVector3(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        readonly BinaryReader r; readonly long length;
        public NetworkReader(byte[] bytes) { r = new BinaryReader(new MemoryStream(bytes)); length = bytes.Length; }
        public int Remaining => (int)(length - r.BaseStream.Position);
        public byte ReadByte() => r.ReadByte();
        public bool ReadBool() => r.ReadBoolean();
        public int ReadInt() => r.ReadInt32();
        public uint ReadUInt() => r.ReadUInt32();
        public long ReadLong() => r.ReadInt64();
        public ulong ReadULong() => r.ReadUInt64();
        public byte[] ReadBytes(int count) { if (count > Remaining) throw new EndOfStreamException(); return r.ReadBytes(count); }
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }

    public abstract class NetworkConnection
    {
        static int nextId;
        public int connectionId { get; } = nextId++;
        /// <summary>
        /// Both flags start true here, unlike Mirror, where a new connection is neither
        /// authenticated nor ready until the handshake sets them.
        /// </summary>
        public bool isAuthenticated { get; set; } = true;
        public bool isReady { get; set; } = true;
        public NetworkIdentity identity { get; set; }
        /// <summary>
        /// channelId is ignored by both connection types and handlers always get channel 0, unlike
        /// Mirror, which sends on the chosen transport channel.
        /// </summary>
        public abstract void Send<T>(T message, int channelId = 0) where T : struct, NetworkMessage;
        internal static byte[] Pack<T>(T message) where T : struct, NetworkMessage
        {
            if (Writer<T>.write == null) throw new InvalidOperationException("No writer for " + typeof(T).Name);
            var writer = new NetworkWriter(); Writer<T>.write(writer, message); return writer.ToArray();
        }
        internal static void Deliver(Dictionary<ushort, NetworkMessageDelegate> table, ushort id, NetworkConnection from, byte[] bytes)
        {
            if (table.TryGetValue(id, out var handler)) handler(from, new NetworkReader(bytes), 0);
        }
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        /// <summary>Stand-in only: messages sent to a remote guest, for the host program to read.</summary>
        public readonly List<(ushort Id, byte[] Bytes)> Inbox = new List<(ushort, byte[])>();
        public override void Send<T>(T message, int channelId = 0)
        {
            var bytes = Pack(message);
            if (ReferenceEquals(this, NetworkServer.localConnection)) Deliver(NetworkClient.handlers, NetworkMessages.GetId<T>(), NetworkClient.connection, bytes);
            else Inbox.Add((NetworkMessages.GetId<T>(), bytes));
        }
        /// <summary>Stand-in only: a message from this guest reaches the server's handlers.</summary>
        public void Receive<T>(T message) where T : struct, NetworkMessage { if (isAuthenticated) Deliver(NetworkServer.handlers, NetworkMessages.GetId<T>(), this, Pack(message)); }
    }

    public class NetworkConnectionToServer : NetworkConnection
    {
        public override void Send<T>(T message, int channelId = 0) => Deliver(NetworkServer.handlers, NetworkMessages.GetId<T>(), NetworkServer.localConnection, Pack(message));
    }

    public static class NetworkServer
    {
        public static bool active;
        public static NetworkConnectionToClient localConnection;
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        internal static readonly Dictionary<ushort, NetworkMessageDelegate> handlers = new Dictionary<ushort, NetworkMessageDelegate>();
        static uint nextNetId = 1;
        /// <summary>
        /// A message needing authentication from an unauthenticated connection is dropped silently
        /// here, unlike Mirror, which disconnects the sender.
        /// </summary>
        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
            => handlers[NetworkMessages.GetId<T>()] = (conn, reader, channel) => { if (requireAuthentication && !conn.isAuthenticated) return; handler((NetworkConnectionToClient)conn, Reader<T>.read(reader)); };
        public static void UnregisterHandler<T>() where T : struct, NetworkMessage => handlers.Remove(NetworkMessages.GetId<T>());
        /// <summary>
        /// No spawn message is sent and the server need not be active; the identity is only
        /// numbered and put straight into both the server and client spawned tables, unlike Mirror,
        /// which spawns on clients through messages.
        /// </summary>
        public static void Spawn(GameObject obj, NetworkConnection owner = null)
        {
            var identity = obj.GetComponent<NetworkIdentity>(); if (identity == null) throw new InvalidOperationException("Spawn needs a NetworkIdentity.");
            identity.netId = nextNetId++; identity.isServer = true; identity.connectionToClient = owner as NetworkConnectionToClient;
            spawned[identity.netId] = identity; NetworkClient.spawned[identity.netId] = identity;
        }
        public static void Destroy(GameObject obj)
        {
            var identity = obj.GetComponent<NetworkIdentity>(); if (identity != null) { spawned.Remove(identity.netId); NetworkClient.spawned.Remove(identity.netId); }
            UnityEngine.Object.Destroy(obj);
        }
        /// <summary>Stand-in only: starts a host (server and its own client) on this machine.</summary>
        public static void StartHost()
        {
            active = true; localConnection = new NetworkConnectionToClient(); connections[localConnection.connectionId] = localConnection;
            NetworkClient.active = NetworkClient.isConnected = NetworkClient.ready = true; NetworkClient.connection = new NetworkConnectionToServer();
        }
    }

    public static class NetworkClient
    {
        public static bool active, isConnected, ready;
        public static NetworkConnectionToServer connection;
        public static NetworkIdentity localPlayer;
        public static readonly Dictionary<uint, GameObject> prefabs = new Dictionary<uint, GameObject>();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        internal static readonly Dictionary<ushort, NetworkMessageDelegate> handlers = new Dictionary<ushort, NetworkMessageDelegate>();
        /// <summary>
        /// requireAuthentication is ignored here, unlike Mirror, whose client also checks that the
        /// connection is authenticated.
        /// </summary>
        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
            => handlers[NetworkMessages.GetId<T>()] = (conn, reader, channel) => handler(Reader<T>.read(reader));
        public static void UnregisterHandler<T>() where T : struct, NetworkMessage => handlers.Remove(NetworkMessages.GetId<T>());
        public static void Send<T>(T message, int channelId = 0) where T : struct, NetworkMessage { if (connection == null) throw new InvalidOperationException("Not connected."); connection.Send(message, channelId); }
        static readonly Dictionary<uint, Func<Vector3, uint, GameObject>> spawnHandlers = new Dictionary<uint, Func<Vector3, uint, GameObject>>();
        static readonly Dictionary<uint, Action<GameObject>> unspawnHandlers = new Dictionary<uint, Action<GameObject>>();
        public static void RegisterPrefab(GameObject prefab, uint newAssetId) => prefabs[newAssetId] = prefab;
        public static void RegisterPrefab(GameObject prefab) { var id = prefab.GetComponent<NetworkIdentity>(); if (id != null) prefabs[id.assetId] = prefab; }
        public static void UnregisterPrefab(GameObject prefab) { var id = prefab.GetComponent<NetworkIdentity>(); if (id != null) prefabs.Remove(id.assetId); }
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        static uint nextAsset = 1000;
        public uint netId { get; internal set; }
        /// <summary>
        /// Each new identity takes the next number from 1000, unlike Mirror, which derives assetId
        /// from the prefab asset.
        /// </summary>
        public uint assetId { get; set; } = nextAsset++;
        public ulong sceneId { get; set; }
        public bool isServer { get; internal set; }
        public bool isLocalPlayer => ReferenceEquals(NetworkClient.localPlayer, this);
        public NetworkConnectionToClient connectionToClient { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public uint netId => netIdentity != null ? netIdentity.netId : 0;
        /// <summary>
        /// Follows the server's active flag for any component, spawned or not, unlike Mirror, where
        /// isServer comes from the object's own identity.
        /// </summary>
        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.active;
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
        public NetworkConnectionToClient connectionToClient => netIdentity?.connectionToClient;
    }

    /// <summary>
    /// A plain list whose changes are never sent to clients, unlike Mirror's SyncList.
    /// </summary>
    public class SyncList<T> : List<T> { }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public virtual void OnClientConnect() { }
    }
}
