// Stand-in for Unity's UNET high-level API (UnityEngine.Networking), RoR2.Networking and R2API.Networking:
// one process is the server and its own local client; messages reach the local side's handlers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace UnityEngine.Networking
{
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    [Serializable]
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        readonly uint value;
        public NetworkInstanceId(uint value) { this.value = value; }
        public uint Value => value;
        public bool IsEmpty() => value == 0;
        public static NetworkInstanceId Invalid = new NetworkInstanceId(uint.MaxValue);
        public static NetworkInstanceId Zero = new NetworkInstanceId(0);
        public bool Equals(NetworkInstanceId other) => value == other.value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && other.value == value;
        public override int GetHashCode() => (int)value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.value == b.value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.value != b.value;
        public override string ToString() => value.ToString();
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        NetworkInstanceId id;
        public bool localPlayerAuthority;
        public NetworkInstanceId netId => id;
        public bool isServer { get; internal set; }
        public bool isClient { get; internal set; }
        public NetworkConnection clientAuthorityOwner { get; private set; }
        // Authority: an owning connection (all connections are local here), or the server when the object is not player-driven.
        public bool hasAuthority => clientAuthorityOwner != null || (NetworkServer.active && !localPlayerAuthority);

        internal void Spawned(NetworkInstanceId assigned, NetworkConnection owner)
        {
            id = assigned; isServer = true; isClient = NetworkClient.active; clientAuthorityOwner = owner;
            NetworkBehaviour[] behaviours = GetComponents<NetworkBehaviour>();
            foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStartServer();
            if (isClient) foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStartClient();
            if (hasAuthority) foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStartAuthority();
        }

        internal void Unspawned() { NetworkServer.Forget(this); isServer = false; isClient = false; clientAuthorityOwner = null; id = default; }

        void OnDestroy() { if (!id.IsEmpty()) NetworkServer.Forget(this); }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity identity;
        public NetworkIdentity netIdentity => identity ? identity : (identity = GetComponent<NetworkIdentity>());
        public bool localPlayerAuthority => netIdentity && netIdentity.localPlayerAuthority;
        public NetworkInstanceId netId => netIdentity ? netIdentity.netId : NetworkInstanceId.Zero;
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStartAuthority() { }
    }

    public class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public int channelId;
    }

    public class NetworkConnection
    {
        public int connectionId;
        public bool isReady;
        /// <summary>
        /// A plain NetworkConnection never sends and returns false in this stub, while UNET's sends
        /// through its transport.
        /// </summary>
        public virtual bool SendByChannel(short msgType, MessageBase msg, int channelId) => false;
        public override string ToString() => "connection(" + connectionId + ")";
    }

    // Server-side end of the host's own client: sends serialize a framed message and reach the local client's handlers.
    sealed class ULocalConnectionToClient : NetworkConnection
    {
        internal NetworkClient client;
        public override bool SendByChannel(short msgType, MessageBase msg, int channelId)
        {
            NetworkWriter writer = new NetworkWriter();
            writer.StartMessage(msgType); msg.Serialize(writer); writer.FinishMessage();
            return client != null && client.InvokeBytes(writer.AsArray(), channelId);
        }
    }

    // Client-side end of the local connection: sends reach the server's handlers with a reader at position 0.
    sealed class ULocalConnectionToServer : NetworkConnection
    {
        public override bool SendByChannel(short msgType, MessageBase msg, int channelId)
            => NetworkServer.InvokeHandlerOnServer(msgType, msg, channelId);
    }

    public class NetworkClient
    {
        static readonly List<NetworkClient> clients = new List<NetworkClient>();
        public static bool active => clients.Count > 0;
        public Dictionary<short, NetworkMessageDelegate> handlers { get; } = new Dictionary<short, NetworkMessageDelegate>();
        public NetworkConnection connection { get; internal set; }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) { handlers[msgType] = handler; }
        public void UnregisterHandler(short msgType) { handlers.Remove(msgType); }

        internal static void Add(NetworkClient client) { clients.Add(client); }

        internal bool InvokeBytes(byte[] buffer, int channelId)
        {
            NetworkReader reader = new NetworkReader(buffer);
            reader.ReadUInt16();
            short msgType = reader.ReadInt16();
            if (!handlers.TryGetValue(msgType, out NetworkMessageDelegate handler)) return false;
            handler(new NetworkMessage { msgType = msgType, conn = connection, reader = reader, channelId = channelId });
            return true;
        }
    }

    public static class NetworkServer
    {
        static readonly Dictionary<NetworkInstanceId, NetworkIdentity> objects = new Dictionary<NetworkInstanceId, NetworkIdentity>();
        static readonly List<NetworkConnection> connectionList = new List<NetworkConnection>();
        static readonly List<NetworkConnection> localConnectionList = new List<NetworkConnection>();
        static uint nextId = 1;
        public static bool active { get; private set; }
        public static bool localClientActive => localConnectionList.Count > 0;
        public static Dictionary<short, NetworkMessageDelegate> handlers { get; } = new Dictionary<short, NetworkMessageDelegate>();
        public static ReadOnlyCollection<NetworkConnection> localConnections => localConnectionList.AsReadOnly();

        /// <summary>
        /// The port is ignored and Listen always succeeds here, while UNET opens a socket on it and
        /// returns false when that fails.
        /// </summary>
        public static bool Listen(int serverPort = 7777) { active = true; return true; }

        // Connects the host's own client: a server-side and a client-side local connection, both ready.
        internal static NetworkClient ConnectLocalClient()
        {
            NetworkClient client = new NetworkClient();
            ULocalConnectionToClient toClient = new ULocalConnectionToClient { client = client, connectionId = 0, isReady = true };
            client.connection = new ULocalConnectionToServer { connectionId = 0, isReady = true };
            connectionList.Add(toClient); localConnectionList.Add(toClient);
            NetworkClient.Add(client);
            ClientScene.readyConnection = client.connection; ClientScene.ready = true;
            return client;
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) { handlers[msgType] = handler; }
        public static void UnregisterHandler(short msgType) { handlers.Remove(msgType); }

        internal static bool InvokeHandlerOnServer(short msgType, MessageBase msg, int channelId)
        {
            if (!active || localConnectionList.Count == 0 || !handlers.TryGetValue(msgType, out NetworkMessageDelegate handler)) return false;
            NetworkWriter writer = new NetworkWriter();
            msg.Serialize(writer);
            handler(new NetworkMessage { msgType = msgType, conn = localConnectionList[0], reader = new NetworkReader(writer), channelId = channelId });
            return true;
        }

        /// <summary>
        /// contextObj is ignored here and every ready connection gets the message, while UNET sends
        /// only to that object's observers when it has a NetworkIdentity.
        /// </summary>
        public static bool SendByChannelToReady(GameObject contextObj, short msgType, MessageBase msg, int channelId)
        {
            bool sent = true;
            foreach (NetworkConnection conn in connectionList.ToArray())
                if (conn.isReady) sent &= conn.SendByChannel(msgType, msg, channelId);
            return sent;
        }

        public static void Spawn(GameObject obj) { SpawnObject(obj, null); }
        public static bool SpawnWithClientAuthority(GameObject obj, NetworkConnection conn) => conn != null && SpawnObject(obj, conn);

        static bool SpawnObject(GameObject obj, NetworkConnection owner)
        {
            if (!active) throw new InvalidOperationException("SpawnObject for " + obj + ", NetworkServer is not active. Cannot spawn objects without an active server.");
            NetworkIdentity identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (!identity) { Console.WriteLine("SpawnObject " + obj + " has no NetworkIdentity. Please add a NetworkIdentity to " + obj); return false; }
            if (!identity.netId.IsEmpty() && objects.TryGetValue(identity.netId, out NetworkIdentity known) && known == identity) return true;
            NetworkInstanceId id = new NetworkInstanceId(nextId++);
            objects[id] = identity;
            identity.Spawned(id, owner);
            return true;
        }

        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity) identity.Unspawned();
            Object.Destroy(obj);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId)
            => objects.TryGetValue(netId, out NetworkIdentity identity) && identity && identity.netId == netId ? identity.gameObject : null;

        internal static void Forget(NetworkIdentity identity)
        {
            if (objects.TryGetValue(identity.netId, out NetworkIdentity known) && ReferenceEquals(known, identity)) objects.Remove(identity.netId);
        }
    }

    public static class ClientScene
    {
        public static NetworkConnection readyConnection { get; internal set; }
        public static bool ready { get; internal set; }
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkClient.active ? NetworkServer.FindLocalObject(netId) : null;
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public NetworkClient client;
        public bool isNetworkActive;

        // Starts the server and connects the host's own client, as UNET's StartHost does.
        public NetworkClient StartHost()
        {
            if (isNetworkActive) return client;
            singleton = this;
            DontDestroyOnLoad(gameObject);
            OnStartHost();
            NetworkServer.Listen();
            isNetworkActive = true;
            OnStartServer();
            client = NetworkServer.ConnectLocalClient();
            OnStartClient(client);
            return client;
        }

        public virtual void OnStartHost() { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient(NetworkClient client) { }
    }

    public class NetworkWriter
    {
        byte[] buffer = new byte[64];
        int position;

        public byte[] ToArray() { byte[] copy = new byte[position]; Buffer.BlockCopy(buffer, 0, copy, 0, position); return copy; }
        public byte[] AsArray() => buffer;
        public void SeekZero() { position = 0; }

        void Reserve(int count)
        {
            int length = buffer.Length;
            while (position + count >= length) length = (int)Math.Ceiling(length * 1.5f);
            if (length != buffer.Length) Array.Resize(ref buffer, length);
        }

        void Put(ulong value, int bytes)
        {
            Reserve(bytes);
            for (int i = 0; i < bytes; i++) buffer[position++] = (byte)(value >> (8 * i));
        }

        public void StartMessage(short msgType) { SeekZero(); Put(0, 2); Write(msgType); }
        public void FinishMessage()
        {
            ushort size = (ushort)(position - 4);
            buffer[0] = (byte)size; buffer[1] = (byte)(size >> 8);
        }

        public void Write(byte value) { Put(value, 1); }
        public void Write(bool value) { Put(value ? 1u : 0u, 1); }
        public void Write(short value) { Put((ushort)value, 2); }
        public void Write(ushort value) { Put(value, 2); }
        public void Write(uint value) { Put(value, 4); }
        public void Write(float value) { Put((uint)BitConverter.SingleToInt32Bits(value), 4); }

        public void Write(string value)
        {
            if (value == null) { Write((ushort)0); return; }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            if (bytes.Length >= 32768) throw new IndexOutOfRangeException("Serialize(string) too long: " + bytes.Length);
            Write((ushort)bytes.Length); Write(bytes, 0, bytes.Length);
        }

        public void Write(byte[] buffer, int count) { Write(buffer, 0, count); }
        public void Write(byte[] source, int offset, int count)
        {
            if (count > ushort.MaxValue) throw new ArgumentException("NetworkWriter Write: buffer is too large (" + count + ") bytes.");
            Reserve(count); Buffer.BlockCopy(source, offset, buffer, position, count); position += count;
        }

        public void WritePackedUInt32(uint value)
        {
            if (value <= 240) { Write((byte)value); return; }
            if (value <= 2287) { Write((byte)((value - 240) / 256 + 241)); Write((byte)((value - 240) % 256)); return; }
            if (value <= 67823) { Write((byte)249); Write((byte)((value - 2288) / 256)); Write((byte)((value - 2288) % 256)); return; }
            if (value <= 16777215) { Write((byte)250); Put(value, 3); return; }
            Write((byte)251); Put(value, 4);
        }

        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        public void Write(NetworkInstanceId value) { WritePackedUInt32(value.Value); }
    }

    public class NetworkReader
    {
        readonly byte[] buffer;
        uint position;

        public NetworkReader() : this(new byte[1024]) { }
        public NetworkReader(byte[] buffer) { this.buffer = buffer; }
        public NetworkReader(NetworkWriter writer) : this(writer.AsArray()) { }

        public uint Position => position;
        public int Length => buffer.Length;
        public void SeekZero() { position = 0; }

        ulong Take(int bytes)
        {
            if (position + (ulong)bytes > (ulong)buffer.Length) throw new IndexOutOfRangeException("NetworkReader: read of " + bytes + " bytes out of range at " + position + " of " + buffer.Length);
            ulong value = 0;
            for (int i = 0; i < bytes; i++) value |= (ulong)buffer[position++] << (8 * i);
            return value;
        }

        public byte ReadByte() => (byte)Take(1);
        public bool ReadBoolean() => Take(1) == 1;
        public short ReadInt16() => (short)Take(2);
        public ushort ReadUInt16() => (ushort)Take(2);
        public uint ReadUInt32() => (uint)Take(4);
        public float ReadSingle() => BitConverter.Int32BitsToSingle((int)Take(4));

        public byte[] ReadBytes(int count)
        {
            if (count < 0 || position + (ulong)count > (ulong)buffer.Length) throw new IndexOutOfRangeException("NetworkReader ReadBytes " + count + " out of range at " + position + " of " + buffer.Length);
            byte[] bytes = new byte[count];
            Buffer.BlockCopy(buffer, (int)position, bytes, 0, count);
            position += (uint)count;
            return bytes;
        }

        public uint ReadPackedUInt32()
        {
            byte a0 = ReadByte();
            if (a0 < 241) return a0;
            byte a1 = ReadByte();
            if (a0 <= 248) return (uint)(240 + 256 * (a0 - 241) + a1);
            byte a2 = ReadByte();
            if (a0 == 249) return (uint)(2288 + 256 * a1 + a2);
            byte a3 = ReadByte();
            if (a0 == 250) return a1 + ((uint)a2 << 8) + ((uint)a3 << 16);
            byte a4 = ReadByte();
            return a1 + ((uint)a2 << 8) + ((uint)a3 << 16) + ((uint)a4 << 24);
        }

        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
    }
}

namespace RoR2.Networking
{
    public class NetworkManagerSystem : NetworkManager
    {
        public static new NetworkManagerSystem singleton => NetworkManager.singleton as NetworkManagerSystem;
        public static event Action onStartServerGlobal;
        /// <summary>
        /// This stub raises only the start events. The stop and disconnect events never fire,
        /// unlike in the game.
        /// </summary>
        public static event Action onStopServerGlobal;
        public static event Action<NetworkClient> onStartClientGlobal;
        public static event Action onStopClientGlobal;
        public static event Action<NetworkConnection> onServerDisconnectGlobal;
        public double serverFixedTime => Time.fixedTimeAsDouble;

        public override void OnStartServer() { onStartServerGlobal?.Invoke(); }
        public override void OnStartClient(NetworkClient client) { onStartClientGlobal?.Invoke(client); }
    }

    public struct QosChannelIndex
    {
        public int intVal;
        public static QosChannelIndex defaultReliable = new QosChannelIndex { intVal = 0 };
        public static QosChannelIndex defaultUnreliable = new QosChannelIndex { intVal = 1 };
    }
}

namespace R2API.Networking.Interfaces
{
    public interface INetMessage { }
}
