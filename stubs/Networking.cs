// Stand-in for UNet (UnityEngine.Networking): a listen server and its host's local client in one
// process. Messages are written to bytes and read back by the receiver's handler on the next frame.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public uint Value { get; }
        public NetworkInstanceId(uint value) { Value = value; }
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId id && id == this;
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public sealed class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(NetworkInstanceId value) => writer.Write(value.Value);
        public void Write(uint value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public sealed class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(reader.ReadUInt32());
        public uint ReadUInt32() => reader.ReadUInt32();
        public int ReadInt32() => reader.ReadInt32();
        public float ReadSingle() => reader.ReadSingle();
        public bool ReadBoolean() => reader.ReadBoolean();
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    public sealed class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public T ReadMessage<T>() where T : MessageBase, new()
        {
            var message = new T();
            message.Deserialize(reader);
            return message;
        }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    /// <summary>One end of a link: the server holds one for each client.</summary>
    public class NetworkConnection
    {
        internal NetworkClient client;
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        static uint next = 1;
        static readonly Dictionary<NetworkInstanceId, GameObject> spawned = new Dictionary<NetworkInstanceId, GameObject>();
        public NetworkInstanceId netId { get; private set; }
        /// <summary>The client that holds authority over this object; none leaves it to the server.</summary>
        public NetworkConnection clientAuthorityOwner;
        /// <summary>
        /// The id is given as soon as the object wakes, unlike UNet, where netId stays empty until
        /// the server spawns the object.
        /// </summary>
        void Awake() { netId = new NetworkInstanceId(next++); spawned[netId] = gameObject; }
        void OnDestroy() { spawned.Remove(netId); }
        internal static GameObject Find(NetworkInstanceId id) => spawned.TryGetValue(id, out var go) ? go : null;
        public bool hasEffectiveAuthority => clientAuthorityOwner == null ? NetworkServer.active :
            NetworkManager.singleton && NetworkManager.singleton.client != null && NetworkManager.singleton.client.connection == clientAuthorityOwner;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId => GetComponent<NetworkIdentity>() is NetworkIdentity id && id ? id.netId : default;
        public bool hasEffectiveAuthority => GetComponent<NetworkIdentity>() is NetworkIdentity id && id ? id.hasEffectiveAuthority : NetworkServer.active;
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkIdentity.Find(netId);
    }

    public sealed class NetworkClient
    {
        internal readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        public NetworkConnection connection { get; }
        public NetworkClient() { connection = new NetworkConnection { client = this }; }
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        /// <summary>Sends to the server, which reads it on the next frame.</summary>
        public bool Send(short msgType, MessageBase msg)
        {
            NetworkServer.Queue(() => NetworkServer.handlers.TryGetValue(msgType, out var h) ? h : null, msgType, connection, msg);
            return true;
        }
    }

    public static class NetworkServer
    {
        internal static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        internal static readonly List<NetworkConnection> connections = new List<NetworkConnection>();
        static List<Action> inbox = new List<Action>();
        public static bool active { get; internal set; }
        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        /// <summary>
        /// The message goes to every connection's handler on the next Deliver, and true comes back
        /// whatever happens.
        /// </summary>
        public static bool SendToAll(short msgType, MessageBase msg)
        {
            foreach (var conn in connections)
            {
                var client = conn.client;
                Queue(() => client.handlers.TryGetValue(msgType, out var h) ? h : null, msgType, conn, msg);
            }
            return true;
        }
        /// <summary>
        /// Only the local copy is destroyed. UNet's NetworkServer.Destroy also tells the clients to
        /// remove their copies.
        /// </summary>
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
        internal static void Queue(Func<NetworkMessageDelegate> handler, short msgType, NetworkConnection conn, MessageBase msg)
        {
            var writer = new NetworkWriter();
            msg.Serialize(writer);
            var bytes = writer.ToArray();
            inbox.Add(() => handler()?.Invoke(new NetworkMessage { msgType = msgType, conn = conn, reader = new NetworkReader(bytes) }));
        }
        internal static void Deliver()
        {
            var arrived = inbox;
            inbox = new List<Action>();
            foreach (var message in arrived) message();
        }
        internal static void Reset()
        {
            active = false;
            handlers.Clear();
            connections.Clear();
            inbox.Clear();
        }
    }

    /// <summary>Starts the listen server and the host's local client.</summary>
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public NetworkClient client;
        public NetworkClient StartHost()
        {
            NetworkServer.Reset();
            NetworkServer.active = true;
            singleton = this;
            client = new NetworkClient();
            NetworkServer.connections.Add(client.connection);
            return client;
        }
        void OnDestroy()
        {
            if (singleton != this) return;
            NetworkServer.Reset();
            singleton = null;
        }
    }
}
