// Stand-in for Unity's Netcode for GameObjects (Unity.Netcode) and Unity.Collections. Peers talk through
// one bus per process, kept in the AppDomain's data with only the runtime's own types, so games loaded
// in separate AssemblyLoadContexts, or a test, can be each other's peers. A message reaches its peer at
// the peer's next frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public sealed class FastBufferWriter : IDisposable
    {
        readonly byte[] buffer; int position;
        public FastBufferWriter(int size, Allocator allocator) { buffer = new byte[size]; }
        Span<byte> Take(int count)
        {
            if (position + count > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            position += count;
            return buffer.AsSpan(position - count, count);
        }
        public void WriteValueSafe<T>(in T value) where T : unmanaged => MemoryMarshal.Write(Take(Unsafe.SizeOf<T>()), in value);
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            WriteValueSafe((uint)s.Length);
            foreach (char c in s) if (oneByteChars) WriteValueSafe((byte)c); else WriteValueSafe(c);
        }
        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0) => value.AsSpan(offset, size < 0 ? value.Length : size).CopyTo(Take(size < 0 ? value.Length : size));
        public byte[] ToArray() => buffer.AsSpan(0, position).ToArray();
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        readonly byte[] data;
        public FastBufferReader(byte[] data) { this.data = data; }
        public int Length => data.Length;
        public int Position { get; private set; }
        public bool TryBeginRead(int bytes) => Position + bytes <= Length;
        ReadOnlySpan<byte> Take(int count)
        {
            if (Position + count > Length) throw new OverflowException("Reading past the end of the buffer");
            Position += count;
            return data.AsSpan(Position - count, count);
        }
        public void ReadValueSafe<T>(out T value) where T : unmanaged => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));
        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint length);
            var chars = new char[length];
            for (int i = 0; i < chars.Length; i++)
                if (oneByteChars) { ReadValueSafe(out byte b); chars[i] = (char)b; } else ReadValueSafe(out chars[i]);
            s = new string(chars);
        }
        public void ReadBytesSafe(ref byte[] value, int bytesToRead, int offset = 0) => Take(bytesToRead).CopyTo(value.AsSpan(offset));
    }

    public sealed class CustomMessagingManager
    {
        readonly NetworkManager manager;
        internal readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
        /// <summary>
        /// The delivery argument is ignored: every message arrives once and in order, whereas
        /// Netcode's unreliable modes may drop or reorder messages.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => manager.Send(clientId, messageName, messageStream.ToArray());
    }

    public sealed class NetworkClient { public ulong ClientId; }
    public sealed class NetworkSpawnManager { public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>(); }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        const string BusKey = "Unity.Netcode.Bus", Connect = "__connect", Spawn = "__spawn";
        static readonly List<GameObject> prefabs = new List<GameObject>();
        Dictionary<ulong, Queue<(ulong, string, byte[])>> bus;
        internal ulong nextObjectId = 1;

        public static NetworkManager Singleton { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new Dictionary<ulong, NetworkClient>();
        public IReadOnlyList<ulong> ConnectedClientsIds => ConnectedClients.Keys.ToList();

        public static void AddNetworkPrefab(GameObject prefab) => prefabs.Add(prefab);

        void Awake() => Singleton = this;

        /// <summary>Opens a new bus with this game as client 0.</summary>
        public bool StartHost()
        {
            bus = new Dictionary<ulong, Queue<(ulong, string, byte[])>> { [ServerClientId] = new Queue<(ulong, string, byte[])>() };
            AppDomain.CurrentDomain.SetData(BusKey, bus);
            Listen(true, ServerClientId);
            ConnectedClients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
            return true;
        }

        /// <summary>Joins the host's bus under the next free id.</summary>
        public bool StartClient()
        {
            bus = (Dictionary<ulong, Queue<(ulong, string, byte[])>>)AppDomain.CurrentDomain.GetData(BusKey);
            if (bus == null) return false;
            // The client picks its own id, the largest on the bus plus one, whereas in Netcode the
            // server assigns it; with only host 0 on the bus, the first client gets 1.
            ulong id = bus.Keys.Max() + 1;
            bus[id] = new Queue<(ulong, string, byte[])>();
            Listen(false, id);
            Send(ServerClientId, Connect, Array.Empty<byte>());
            return true;
        }

        void Listen(bool server, ulong id)
        {
            IsServer = server; LocalClientId = id; IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        public void Shutdown()
        {
            if (IsListening) bus.Remove(LocalClientId);
            IsListening = false;
            foreach (NetworkObject o in SpawnManager.SpawnedObjects.Values) o.IsSpawned = false;
            SpawnManager.SpawnedObjects.Clear(); ConnectedClients.Clear();
        }

        internal void Send(ulong clientId, string name, byte[] data)
        {
            if (IsListening && bus.TryGetValue(clientId, out var inbox)) inbox.Enqueue((LocalClientId, name, data));
        }

        internal void SendSpawn(NetworkObject o, ulong clientId)
        {
            using var s = new MemoryStream(); using var w = new BinaryWriter(s);
            w.Write(o.GlobalObjectIdHash); w.Write(o.NetworkObjectId); w.Write(o.OwnerClientId);
            Send(clientId, Spawn, s.ToArray());
        }

        void Update()
        {
            if (!IsListening || !bus.TryGetValue(LocalClientId, out var inbox)) return;
            while (IsListening && inbox.TryDequeue(out var message))
            {
                var (sender, name, data) = message;
                if (name == Connect && IsServer)
                {
                    ConnectedClients[sender] = new NetworkClient { ClientId = sender };
                    foreach (NetworkObject o in SpawnManager.SpawnedObjects.Values) SendSpawn(o, sender);
                }
                else if (name == Spawn && !IsServer) Materialize(new BinaryReader(new MemoryStream(data)));
                else if (CustomMessagingManager.handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(data));
            }
        }

        /// <summary>
        /// A spawn from the host takes the unspawned object in the scene with the same hash, or else makes
        /// one from the registered prefab with that hash.
        /// </summary>
        void Materialize(BinaryReader r)
        {
            uint hash = r.ReadUInt32(); ulong id = r.ReadUInt64(), owner = r.ReadUInt64();
            NetworkObject o = FindObjectsOfType<NetworkObject>().FirstOrDefault(n => !n.IsSpawned && n.GlobalObjectIdHash == hash);
            if (!o)
            {
                GameObject prefab = prefabs.LastOrDefault(p => p.GetComponent<NetworkObject>().GlobalObjectIdHash == hash);
                if (!prefab) return;
                GameObject copy = Instantiate(prefab); copy.SetActive(true);
                o = copy.GetComponent<NetworkObject>();
            }
            o.Register(this, id, owner);
        }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public uint GlobalObjectIdHash;
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; internal set; }

        /// <summary>
        /// destroyWithScene is ignored, and neither spawn method checks that this peer is the
        /// server, whereas Netcode throws on a client.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(NetworkManager.ServerClientId);
        /// <summary>Spawns on the host under a new id and sends the spawn to every client.</summary>
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            NetworkManager manager = NetworkManager.Singleton;
            Register(manager, manager.nextObjectId++, clientId);
            foreach (ulong client in manager.ConnectedClientsIds.Where(c => c != manager.LocalClientId)) manager.SendSpawn(this, client);
        }
        internal void Register(NetworkManager manager, ulong id, ulong owner)
        {
            NetworkObjectId = id; OwnerClientId = owner; IsSpawned = true;
            manager.SpawnManager.SpawnedObjects[id] = this;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public bool IsOwner => NetworkObject is NetworkObject o && o.IsSpawned && NetworkManager.Singleton && o.OwnerClientId == NetworkManager.Singleton.LocalClientId;
    }
}
