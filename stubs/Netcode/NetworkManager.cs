// Stand-in for Netcode for GameObjects: NetworkManager (server and client roles, approval, spawning, variable and RPC delivery, time) and its small companions.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public uint TickRate = 30;
        public bool EnableSceneManagement = true;
        public bool ConnectionApproval;
        public ushort ProtocolVersion;
        public byte[] ConnectionData = Array.Empty<byte>();
    }

    public class NetworkClient
    {
        public ulong ClientId { get; internal set; }
        public NetworkObject PlayerObject { get; internal set; }
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject>.ValueCollection SpawnedObjectsList => SpawnedObjects.Values;
        internal readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public struct NetworkTime
    {
        /// <summary>
        /// Only Time is kept in this stub; Netcode's NetworkTime also carries the tick, the tick
        /// rate and fixed-time values.
        /// </summary>
        public double Time { get; }
        internal NetworkTime(double time) { Time = time; }
    }

    // Messages are processed on the main thread in Update; sockets are read by background threads.
    [DefaultExecutionOrder(-1000)]
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        private enum Msg : byte { Hello = 1, Approved, Refused, Synced, Spawn, Despawn, Variable, Rpc, Time, Ping }

        public sealed class ConnectionApprovalRequest { public byte[] Payload; public ulong ClientNetworkId; }
        /// <summary>
        /// Pending and CreatePlayerObject are never read in this stub, so the callback must decide
        /// at once and approval spawns no player object; in Netcode for GameObjects a pending
        /// response waits until it is resolved, and CreatePlayerObject spawns the player prefab.
        /// </summary>
        public sealed class ConnectionApprovalResponse { public bool Approved, CreatePlayerObject, Pending; public string Reason; }

        internal static readonly List<NetworkManager> Active = new List<NetworkManager>();
        /// <summary>
        /// Singleton is internal in this stub and is the first live manager in Active; in Netcode
        /// for GameObjects it is a public static property.
        /// </summary>
        internal static NetworkManager Singleton => Active.Find(m => m);

        public NetworkConfig NetworkConfig { get; set; } = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback { get; set; }
        public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        public string DisconnectReason { get; private set; } = "";
        public IReadOnlyList<ulong> ConnectedClientsIds => connected;
        public NetworkClient LocalClient { get; } = new NetworkClient();
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public NetworkTime ServerTime => new NetworkTime(IsServer ? Time.unscaledTime - timeOrigin
            : IsClient ? syncedServer + (Time.unscaledTime - syncedLocal) : 0d);

        private readonly List<GameObject> prefabs = new List<GameObject>();
        private readonly List<ulong> connected = new List<ulong>();
        private readonly ConcurrentDictionary<ulong, Link> links = new ConcurrentDictionary<ulong, Link>();
        private ConcurrentQueue<(Link, byte[])> inbox;
        private volatile int generation;
        private volatile Link server;
        private TcpListener listener;
        private long clientIds;
        private ulong objectIds;
        private double timeOrigin, syncedServer, syncedLocal, nextTick;

        private UnityTransport Transport => NetworkConfig?.NetworkTransport as UnityTransport;
        internal ulong NextObjectId() => ++objectIds;

        private void Awake() => Active.Add(this);

        public void AddNetworkPrefab(GameObject prefab)
        {
            NetworkObject item = prefab ? prefab.GetComponent<NetworkObject>() : null;
            if (!item) { Debug.LogError("AddNetworkPrefab: the prefab has no NetworkObject"); return; }
            // This stub replaces a zero GlobalObjectIdHash with a hash of the prefab name, which
            // Hash never lets be zero, so prefabs are matched across peers by name; in Netcode the
            // hash is generated in the editor.
            if (item.GlobalObjectIdHash == 0) item.GlobalObjectIdHash = Hash(prefab.name);
            if (!prefabs.Contains(prefab)) prefabs.Add(prefab);
        }

        private static uint Hash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            return h == 0 ? 1 : h;
        }

        public bool StartServer()
        {
            UnityTransport transport = Transport;
            if (IsListening || !transport) return false;
            TcpListener opened;
            try { opened = transport.Listen(); }
            catch (SocketException e) { Debug.LogError("Server failed to bind: " + e.Message); return false; }
            Begin();
            listener = opened;
            IsServer = true;
            timeOrigin = Time.unscaledTime;
            var queue = inbox;
            int session = generation;
            new Thread(() =>
            {
                try
                {
                    while (session == generation)
                    {
                        TcpClient tcp = opened.AcceptTcpClient();
                        ulong id = (ulong)Interlocked.Increment(ref clientIds);
                        (links[id] = new Link(id, tcp)).Start(queue);
                        if (session != generation) links[id].Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true, Name = "Netcode accept" }.Start();
            return true;
        }

        public bool StartClient()
        {
            UnityTransport transport = Transport;
            IPAddress ip = transport ? transport.Target() : null;
            // Start fails with a logged error when the transport's Target gives no address, and
            // the message limits it to loopback; UnityTransport in Netcode also connects to remote
            // hosts.
            if (IsListening || ip == null) { if (ip == null) Debug.LogError("This Netcode stand-in connects to loopback addresses only"); return false; }
            Begin();
            IsClient = true;
            int session = generation;
            var queue = inbox;
            byte[] hello = Frame(Msg.Hello, w =>
            {
                byte[] data = NetworkConfig.ConnectionData ?? Array.Empty<byte>();
                w.Write(data.Length); w.Write(data); w.Write(NetworkConfig.ProtocolVersion);
            });
            new Thread(() =>
            {
                TcpClient tcp = transport.Connect(ip, () => session != generation);
                if (tcp == null) { queue.Enqueue((null, null)); return; }
                if (session != generation) { tcp.Close(); return; }
                var link = server = new Link(ServerClientId, tcp);
                link.Send(hello);
                link.Start(queue);
            }) { IsBackground = true, Name = "Netcode connect" }.Start();
            return true;
        }

        private void Begin()
        {
            generation++;
            inbox = new ConcurrentQueue<(Link, byte[])>();
            IsListening = true;
            DisconnectReason = "";
            LocalClientId = ServerClientId;
            LocalClient.ClientId = ServerClientId;
            clientIds = 0;
            nextTick = 0;
        }

        /// <summary>
        /// This stub closes every link and despawns objects at once, and ShutdownInProgress is true
        /// only during this call; in Netcode the shutdown is carried out later, and the flag stays
        /// set until then.
        /// </summary>
        public void Shutdown()
        {
            if (!IsListening || ShutdownInProgress) return;
            ShutdownInProgress = true;
            try { Close(); }
            finally { ShutdownInProgress = false; }
        }

        // Closes every socket and destroys the spawned objects here.
        private void Close()
        {
            generation++;
            inbox = null;
            try { listener?.Stop(); } catch (Exception) { }
            listener = null;
            foreach (Link link in links.Values) link.Close();
            links.Clear();
            server?.Close();
            server = null;
            foreach (NetworkObject item in SpawnManager.SpawnedObjectsList.ToArray()) Despawn(item, true);
            connected.Clear();
            LocalClient.PlayerObject = null;
            IsServer = IsClient = IsConnectedClient = IsListening = false;
        }

        private void OnDestroy()
        {
            if (IsListening) Close();
            Active.Remove(this);
        }

        private void Update()
        {
            int session = generation;
            var queue = inbox;
            while (queue != null && session == generation && queue.TryDequeue(out var item))
            {
                try { Handle(item.Item1, item.Item2); }
                catch (Exception e) { Debug.LogError("Netcode message failed: " + e); }
            }
            if (!IsListening) return;
            long now = Environment.TickCount64;
            int timeout = Math.Max(1000, Transport ? Transport.DisconnectTimeoutMS : 30000);
            if (IsServer)
            {
                if (Time.unscaledTime >= nextTick)
                {
                    nextTick = Time.unscaledTime + 1d / Math.Max(1u, NetworkConfig.TickRate);
                    Broadcast(Frame(Msg.Time, w => w.Write(ServerTime.Time)));
                }
                foreach (Link link in links.Values) if (now - link.LastHeard > timeout) link.Close();
            }
            else if (server != null)
            {
                if (now - server.LastSent > 1000) server.Send(Frame(Msg.Ping, w => { }));
                if (now - server.LastHeard > timeout) server.Close();
            }
        }

        private void Handle(Link link, byte[] data)
        {
            if (data == null)
            {
                if (IsServer) { Lost(link); return; }
                if (!IsClient) return;
                OnClientDisconnectCallback?.Invoke(LocalClientId);
                if (IsListening) Close();
                return;
            }
            var r = new BinaryReader(new MemoryStream(data));
            var type = (Msg)r.ReadByte();
            if (IsServer)
            {
                if (type == Msg.Hello) Approve(link, r);
                else if (type == Msg.Rpc && link.Approved) ReceiveRpc(r, link.Id);
                return;
            }
            switch (type)
            {
                case Msg.Approved: LocalClientId = LocalClient.ClientId = r.ReadUInt64(); Sync(r.ReadDouble()); break;
                case Msg.Refused: DisconnectReason = r.ReadString(); break;
                case Msg.Synced:
                    IsConnectedClient = true;
                    if (!connected.Contains(LocalClientId)) connected.Add(LocalClientId);
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    break;
                case Msg.Spawn: ReceiveSpawn(r); break;
                case Msg.Despawn: if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out NetworkObject gone)) Despawn(gone, true); break;
                case Msg.Variable:
                    if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out NetworkObject owner))
                    {
                        int behaviour = r.ReadUInt16(), index = r.ReadUInt16();
                        owner.Behaviours[behaviour].Variables[index].Read(r, true);
                    }
                    break;
                case Msg.Rpc: ReceiveRpc(r, ServerClientId); break;
                case Msg.Time: Sync(r.ReadDouble()); break;
            }
        }

        private void Sync(double serverTime) { syncedServer = serverTime; syncedLocal = Time.unscaledTime; }

        private void Approve(Link link, BinaryReader r)
        {
            byte[] payload = r.ReadBytes(r.ReadInt32());
            ushort protocol = r.ReadUInt16();
            if (link.Approved || link.Closing) return;
            var request = new ConnectionApprovalRequest { Payload = payload, ClientNetworkId = link.Id };
            var response = new ConnectionApprovalResponse { Approved = true, Reason = "" };
            // Only ProtocolVersion is checked in this stub; Netcode compares a hash of the network
            // configuration, which also covers other settings such as the tick rate.
            if (protocol != NetworkConfig.ProtocolVersion) { response.Approved = false; response.Reason = "NetworkConfig mismatch"; }
            else if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                response.Approved = false;
                ConnectionApprovalCallback(request, response);
            }
            if (!response.Approved)
            {
                link.Send(Frame(Msg.Refused, w => w.Write(response.Reason ?? "")));
                link.Finish();
                return;
            }
            link.Approved = true;
            link.Send(Frame(Msg.Approved, w => { w.Write(link.Id); w.Write(ServerTime.Time); }));
            foreach (NetworkObject item in SpawnManager.SpawnedObjectsList) link.Send(SpawnFrame(item));
            link.Send(Frame(Msg.Synced, w => { }));
            connected.Add(link.Id);
            OnClientConnectedCallback?.Invoke(link.Id);
        }

        private void Lost(Link link)
        {
            links.TryRemove(link.Id, out _);
            link.Close();
            if (!link.Approved) return;
            link.Approved = false;
            connected.Remove(link.Id);
            OnClientDisconnectCallback?.Invoke(link.Id);
            foreach (NetworkObject item in SpawnManager.SpawnedObjectsList.ToArray())
                if (item.OwnerClientId == link.Id) Despawn(item, true);
        }

        private void Broadcast(byte[] frame)
        {
            foreach (Link link in links.Values) if (link.Approved) link.Send(frame);
        }

        private static byte[] Frame(Msg type, Action<BinaryWriter> body)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write((byte)type);
            body(w);
            w.Flush();
            return stream.ToArray();
        }

        private byte[] SpawnFrame(NetworkObject item) => Frame(Msg.Spawn, w =>
        {
            w.Write(item.NetworkObjectId); w.Write(item.GlobalObjectIdHash); w.Write(item.OwnerClientId); w.Write(item.IsPlayerObject);
            Codec.Write(w, typeof(Vector3), item.transform.position);
            Codec.Write(w, typeof(Quaternion), item.transform.rotation);
            foreach (NetworkBehaviour b in item.Behaviours) foreach (NetworkVariableBase v in b.Variables) v.Write(w);
        });

        internal void SpawnLocal(NetworkObject item, ulong id, ulong owner, bool player)
        {
            if (item.IsSpawned) return;
            item.Prepare(this, id, owner, player);
            item.IsSpawned = true;
            SpawnManager.SpawnedObjects[id] = item;
            if (player && owner == LocalClientId && !IsServer) LocalClient.PlayerObject = item;
            if (IsServer) Broadcast(SpawnFrame(item));
            foreach (NetworkBehaviour b in item.Behaviours)
            {
                try { b.OnNetworkSpawn(); }
                catch (Exception e) { Debug.LogError(e.ToString()); }
            }
        }

        private void ReceiveSpawn(BinaryReader r)
        {
            ulong id = r.ReadUInt64();
            uint hash = r.ReadUInt32();
            ulong owner = r.ReadUInt64();
            bool player = r.ReadBoolean();
            var position = (Vector3)Codec.Read(r, typeof(Vector3));
            var rotation = (Quaternion)Codec.Read(r, typeof(Quaternion));
            GameObject prefab = prefabs.Find(p => p && p.GetComponent<NetworkObject>().GlobalObjectIdHash == hash);
            if (!prefab) { Debug.LogError("Spawn of an unregistered network prefab " + hash); return; }
            GameObject copy = Instantiate(prefab);
            copy.transform.SetPositionAndRotation(position, rotation);
            NetworkObject item = copy.GetComponent<NetworkObject>();
            item.Prepare(this, id, owner, player);
            foreach (NetworkBehaviour b in item.Behaviours) foreach (NetworkVariableBase v in b.Variables) v.Read(r, false);
            SpawnLocal(item, id, owner, player);
        }

        internal void Despawn(NetworkObject item, bool destroy)
        {
            if (!item.IsSpawned) return;
            foreach (NetworkBehaviour b in item.Behaviours)
            {
                try { if (b) b.OnNetworkDespawn(); }
                catch (Exception e) { Debug.LogError(e.ToString()); }
            }
            item.IsSpawned = false;
            SpawnManager.SpawnedObjects.Remove(item.NetworkObjectId);
            if (LocalClient.PlayerObject == item) LocalClient.PlayerObject = null;
            if (IsServer) Broadcast(Frame(Msg.Despawn, w => w.Write(item.NetworkObjectId)));
            if (destroy && item) Destroy(item.gameObject);
        }

        internal void SendVariable(NetworkVariableBase variable)
        {
            if (!IsServer) return;
            NetworkObject item = variable.Behaviour.NetworkObject;
            Broadcast(Frame(Msg.Variable, w =>
            {
                w.Write(item.NetworkObjectId); w.Write((ushort)Array.IndexOf(item.Behaviours, variable.Behaviour)); w.Write((ushort)variable.Index);
                variable.Write(w);
            }));
        }

        private static byte[] RpcFrame(NetworkBehaviour b, RpcMethod rpc, object[] args) => Frame(Msg.Rpc, w =>
        {
            w.Write(b.NetworkObject.NetworkObjectId); w.Write((ushort)Array.IndexOf(b.NetworkObject.Behaviours, b)); w.Write(rpc.Method.Name);
            for (int i = 0; i < args.Length; i++) Codec.Write(w, rpc.Parameters[i], args[i]);
        });

        // Delivers an RPC to the peers its SendTo names; runs it here when this peer is one of them.
        internal void RouteRpc(NetworkBehaviour b, RpcMethod rpc, object[] args)
        {
            SendTo to = rpc.Attribute.Target;
            ulong owner = b.NetworkObject.OwnerClientId;
            if (!IsServer && to == SendTo.Server)
            {
                if (rpc.Attribute.RequireOwnership && owner != LocalClientId)
                    Debug.LogError("Only the owner can invoke " + rpc.Method.Name);
                else server?.Send(RpcFrame(b, rpc, args));
                return;
            }
            bool local = to == SendTo.Server || (to == SendTo.Owner && owner == LocalClientId)
                         || (to == SendTo.NotOwner && owner != LocalClientId) || (to == SendTo.NotServer && !IsServer);
            if (IsServer)
            {
                byte[] frame = null;
                foreach (Link link in links.Values)
                {
                    bool target = to == SendTo.Owner ? link.Id == owner : to == SendTo.NotOwner ? link.Id != owner : to != SendTo.Server;
                    if (link.Approved && target) link.Send(frame ??= RpcFrame(b, rpc, args));
                }
            }
            if (local) b.Execute(rpc, args);
        }

        private void ReceiveRpc(BinaryReader r, ulong sender)
        {
            if (!SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out NetworkObject item)) return;
            int index = r.ReadUInt16();
            string name = r.ReadString();
            if (index >= item.Behaviours.Length) return;
            NetworkBehaviour b = item.Behaviours[index];
            RpcMethod rpc = RpcMethod.Find(b.GetType(), name);
            if (rpc == null) return;
            if (IsServer && (rpc.Attribute.Target != SendTo.Server || rpc.Attribute.RequireOwnership && item.OwnerClientId != sender))
            {
                Debug.LogWarning("Dropped " + name + " from client " + sender + " (not its owner or not a server RPC)");
                return;
            }
            var args = new object[rpc.Parameters.Length];
            for (int i = 0; i < args.Length; i++) args[i] = Codec.Read(r, rpc.Parameters[i]);
            b.Execute(rpc, args);
        }
    }
}
