// Stand-in for the networking library (Unity.Netcode, and Allocator of Unity.Collections): a host
// and its clients over TCP on 127.0.0.1, named messages, spawned objects, byte buffers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;
    using Object = UnityEngine.Object;

    public enum NetworkDelivery { Unreliable, Reliable, ReliableSequenced }

    // A class, so copies share one buffer.
    public class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _ms = new();
        private readonly BinaryWriter _w;
        private readonly int _max;

        /// <summary>
        /// Size and allocator are ignored and the buffer grows as it is written. With the default
        /// maxSize of -1 it never overflows, whereas Netcode's writer then cannot grow past size.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _w = new BinaryWriter(_ms);
            _max = maxSize;
        }

        public int Length => (int)_ms.Length;
        public byte[] ToArray() => _ms.ToArray();
        /// <summary>
        /// Frees nothing, unlike Netcode's writer, which releases native memory here.
        /// </summary>
        public void Dispose() { }

        private BinaryWriter Room(int n) => _max >= 0 && Length + n > _max ? throw new OverflowException() : _w;

        public void WriteValueSafe(in ulong value) => Room(8).Write(value);
        public void WriteValueSafe(in uint value) => Room(4).Write(value);
        public void WriteValueSafe(in bool value) => Room(1).Write(value);
        public void WriteValueSafe(in float value) => Room(4).Write(value);
        public void WriteValueSafe(in int value) => Room(4).Write(value);
        public void WriteValueSafe(in byte value) => Room(1).Write(value);

        public void WriteValueSafe(in Vector3 value)
        {
            Room(12).Write(value.x);
            _w.Write(value.y);
            _w.Write(value.z);
        }
    }

    public class FastBufferReader
    {
        private readonly BinaryReader _r;

        public FastBufferReader(byte[] data) => _r = new BinaryReader(new MemoryStream(data));

        /// <summary>
        /// Reading past the end throws EndOfStreamException here, where Netcode's reader throws
        /// OverflowException.
        /// </summary>
        public void ReadValueSafe(out ulong value) => value = _r.ReadUInt64();
        public void ReadValueSafe(out uint value) => value = _r.ReadUInt32();
        public void ReadValueSafe(out bool value) => value = _r.ReadBoolean();
        public void ReadValueSafe(out float value) => value = _r.ReadSingle();
        public void ReadValueSafe(out int value) => value = _r.ReadInt32();
        public void ReadValueSafe(out byte value) => value = _r.ReadByte();
        public void ReadValueSafe(out Vector3 value) => value = new Vector3(_r.ReadSingle(), _r.ReadSingle(), _r.ReadSingle());
    }

    // A frame: message name, sender id, body length, body.
    public static class NetworkWire
    {
        public static void Write(Stream s, string name, ulong sender, byte[] body)
        {
            lock (s)
            {
                var w = new BinaryWriter(s);
                w.Write(name);
                w.Write(sender);
                w.Write(body.Length);
                w.Write(body);
                w.Flush();
            }
        }

        // Null at the end of the stream.
        public static (string Name, ulong Sender, byte[] Body)? Read(Stream s)
        {
            var r = new BinaryReader(s);
            try
            {
                string name = r.ReadString();
                ulong sender = r.ReadUInt64();
                int n = r.ReadInt32();
                byte[] body = r.ReadBytes(n);
                return body.Length < n ? null : (name, sender, body);
            }
            catch (EndOfStreamException) { return null; }
        }
    }

    public class NetworkPrefab { public GameObject Prefab; }
    public class NetworkPrefabs { public List<NetworkPrefab> Prefabs = new(); }
    public class NetworkConfig { public NetworkPrefabs Prefabs = new(); }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _m;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();

        internal CustomMessagingManager(NetworkManager m) => _m = m;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => _handlers[name] = handler;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        /// <summary>
        /// Delivery is ignored. Every message goes in order over the one TCP stream to that peer.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer,
            NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) => _m.Send(name, clientId, writer.ToArray());

        internal void Receive(string name, ulong sender, byte[] body)
        {
            if (_handlers.TryGetValue(name, out var h)) h(sender, new FastBufferReader(body));
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public int Port = 7777; // 0 picks a free one; StartHost writes back the bound one
        public NetworkConfig NetworkConfig = new();
        public bool IsServer { get; private set; }
        public bool IsClient => IsListening;
        public bool IsHost => IsServer;
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>
        /// A client sees its own id and the host's here, while Netcode allows this list only on the
        /// server.
        /// </summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => _ids;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new();

        private readonly List<ulong> _ids = new();
        private readonly Dictionary<ulong, TcpClient> _peers = new();
        private readonly List<Thread> _threads = new();
        private readonly ConcurrentQueue<TcpClient> _accepted = new();
        // From reader threads; a null name means that peer's connection closed.
        private readonly ConcurrentQueue<(ulong Peer, string Name, ulong Sender, byte[] Body)> _inbox = new();
        private TcpListener _listener;
        private ulong _nextClientId;
        internal ulong NextObjectId;

        private void Awake() => Singleton = this;

        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Prefabs.Add(new NetworkPrefab { Prefab = prefab });

        public bool StartHost()
        {
            if (IsListening) return false;
            var listener = _listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Begin(true, ServerClientId);
            _nextClientId = NextObjectId = 1;
            Run(() => { while (true) _accepted.Enqueue(listener.AcceptTcpClient()); });
            return true;
        }

        public bool StartClient()
        {
            if (IsListening) return false;
            var tcp = new TcpClient();
            try
            {
                // This blocks until the host answers with the id and returns false on failure.
                // Netcode's StartClient returns at once and connects later.
                tcp.Connect(IPAddress.Loopback, Port);
                var f = NetworkWire.Read(tcp.GetStream());
                if (f?.Name != "__id") throw new IOException("no client id");
                Begin(false, BitConverter.ToUInt64(f.Value.Body, 0));
            }
            catch (Exception e)
            {
                tcp.Close();
                Debug.LogWarning($"[Netcode] can't join port {Port}: {e.Message}");
                return false;
            }
            AddPeer(ServerClientId, tcp);
            return true;
        }

        private void Begin(bool server, ulong id)
        {
            IsServer = server;
            IsListening = true;
            LocalClientId = id;
            _ids.Add(id);
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        public void Shutdown()
        {
            IsListening = IsServer = false;
            _listener?.Stop();
            _listener = null;
            foreach (var tcp in _peers.Values) Close(tcp);
            foreach (var t in _threads) t.Join(1000);
            while (_accepted.TryDequeue(out var tcp)) tcp.Close();
            while (_inbox.TryDequeue(out _)) { }
            _threads.Clear();
            _peers.Clear();
            _ids.Clear();
            foreach (var o in SpawnManager.SpawnedObjects.Values) o.IsSpawned = false;
            SpawnManager.SpawnedObjects.Clear();
            CustomMessagingManager = null;
            LocalClientId = 0;
        }

        private static void Close(TcpClient tcp)
        {
            try { tcp.Client.Shutdown(SocketShutdown.Both); }
            catch (Exception) { }
            tcp.Close();
        }

        private void Run(Action body)
        {
            var t = new Thread(() => { try { body(); } catch (Exception) { } }) { IsBackground = true };
            _threads.Add(t);
            t.Start();
        }

        private void AddPeer(ulong id, TcpClient tcp)
        {
            _peers[id] = tcp;
            _ids.Add(id);
            tcp.NoDelay = true;
            var s = tcp.GetStream();
            Run(() =>
            {
                try
                {
                    for (var f = NetworkWire.Read(s); f != null; f = NetworkWire.Read(s))
                        _inbox.Enqueue((id, f.Value.Name, f.Value.Sender, f.Value.Body));
                }
                finally { _inbox.Enqueue((id, null, 0, null)); }
            });
        }

        // Game thread: takes new connections, then handles what the reader threads queued.
        private void Update()
        {
            while (IsServer && _accepted.TryDequeue(out var tcp)) Accept(tcp);
            while (IsListening && _inbox.TryDequeue(out var m))
            {
                if (!_peers.TryGetValue(m.Peer, out var tcp)) continue;
                if (m.Name == null && !IsServer) Shutdown();
                else if (m.Name == null) { _peers.Remove(m.Peer); _ids.Remove(m.Peer); Close(tcp); }
                else if (m.Name.StartsWith("__")) { if (!IsServer) Internal(m.Name, new FastBufferReader(m.Body)); }
                else CustomMessagingManager.Receive(m.Name, m.Sender, m.Body);
            }
        }

        // Host: a new client gets its id, then every spawned object.
        private void Accept(TcpClient tcp)
        {
            // No connect or disconnect callback is raised anywhere here, unlike Netcode's
            // OnClientConnectedCallback and OnClientDisconnectCallback.
            ulong id = _nextClientId++;
            AddPeer(id, tcp);
            Send("__id", id, BitConverter.GetBytes(id));
            foreach (var o in SpawnManager.SpawnedObjects.Values) Send("__spawn", id, o.SpawnBody());
        }

        // Own id and unknown ids are dropped; a client knows only the host.
        internal void Send(string name, ulong to, byte[] body)
        {
            if (!IsListening || to == LocalClientId || !_peers.TryGetValue(to, out var tcp)) return;
            try { NetworkWire.Write(tcp.GetStream(), name, LocalClientId, body); }
            catch (Exception) { Close(tcp); } // its reader then reports it closed
        }

        internal void SendAll(string name, byte[] body)
        {
            foreach (ulong id in _ids) Send(name, id, body);
        }

        // Client: "__spawn" (hash, id, owner, position) and "__despawn" (id) from the host.
        private void Internal(string name, FastBufferReader r)
        {
            if (name == "__despawn")
            {
                r.ReadValueSafe(out ulong gone);
                if (SpawnManager.SpawnedObjects.TryGetValue(gone, out var known)) known.Unspawn(true);
                return;
            }
            if (name != "__spawn") return;
            r.ReadValueSafe(out uint hash);
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out ulong owner);
            r.ReadValueSafe(out Vector3 position);
            var prefab = NetworkConfig.Prefabs.Prefabs.Find(p => p.Prefab != null && p.Prefab.GetComponent<NetworkObject>()?.GlobalObjectIdHash == hash);
            if (prefab == null) { Debug.LogWarning($"[Netcode] no prefab with hash {hash} for object {id}"); return; }
            // Only the position is carried. Rotation starts at identity, and no scale, parent or
            // network variables are synced as Netcode does.
            var o = Object.Instantiate(prefab.Prefab, position, Quaternion.identity).GetComponent<NetworkObject>();
            o.NetworkObjectId = id;
            o.OwnerClientId = owner;
            o.IsSpawned = true;
            SpawnManager.SpawnedObjects[id] = o;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        internal uint GlobalObjectIdHash;
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }

        private static NetworkManager Server()
        {
            var m = NetworkManager.Singleton;
            // Netcode throws NotServerException in this case; this throws
            // InvalidOperationException.
            return m != null && m.IsServer ? m : throw new InvalidOperationException("only the server spawns and despawns");
        }

        public void Spawn(bool destroyWithScene = false)
        {
            // Spawning an object that is already spawned just gives it a fresh id and re-announces
            // it, while Netcode throws SpawnStateException.
            var m = Server();
            NetworkObjectId = m.NextObjectId++;
            OwnerClientId = NetworkManager.ServerClientId;
            IsSpawned = true;
            m.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            // No OnNetworkSpawn is called on the object's behaviours, unlike Netcode.
            m.SendAll("__spawn", SpawnBody());
        }

        public void Despawn(bool destroy = true)
        {
            Server();
            if (IsSpawned) Unspawn(destroy);
        }

        // Unregisters; the server also tells its clients.
        internal void Unspawn(bool destroy)
        {
            var m = NetworkManager.Singleton;
            IsSpawned = false;
            if (m.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var known) && ReferenceEquals(known, this))
                m.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (m.IsServer) m.SendAll("__despawn", BitConverter.GetBytes(NetworkObjectId));
            if (destroy) Destroy(gameObject);
        }

        internal byte[] SpawnBody()
        {
            var w = new FastBufferWriter(32, Allocator.Temp);
            w.WriteValueSafe(GlobalObjectIdHash);
            w.WriteValueSafe(NetworkObjectId);
            w.WriteValueSafe(OwnerClientId);
            w.WriteValueSafe(transform.position);
            return w.ToArray();
        }

        private void OnDestroy()
        {
            if (IsSpawned && NetworkManager.Singleton != null) Unspawn(false);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        private static NetworkManager M => NetworkManager.Singleton;

        public bool IsServer => M != null && M.IsServer;
        public bool IsHost => M != null && M.IsHost;
        public bool IsOwner => M != null && M.IsListening && NetworkObject != null && NetworkObject.OwnerClientId == M.LocalClientId;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        public virtual void OnDestroy() { }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; set; }

        /// <summary>
        /// Netcode throws ArgumentNullException for null and ArgumentException for an unspawned
        /// object. Here null throws NullReferenceException, and an unspawned object gives whatever
        /// id it last held.
        /// </summary>
        public NetworkObjectReference(NetworkObject networkObject) => NetworkObjectId = networkObject.NetworkObjectId;

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        public bool TryGet(out NetworkObject networkObject)
        {
            networkObject = null;
            var m = NetworkManager.Singleton;
            return m != null && m.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject) && networkObject != null;
        }
    }
}
