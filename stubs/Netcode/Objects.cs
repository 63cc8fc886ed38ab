// Stand-in for Netcode for GameObjects: NetworkObject, NetworkBehaviour and the [Rpc] attribute with its runtime (calls come from the IL weaver's prologue).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Only four of Netcode's SendTo targets exist in this stub; the library also offers others,
    /// such as Everyone and Me.
    /// </summary>
    public enum SendTo { Owner, NotOwner, Server, NotServer }
    public enum RpcDelivery { Reliable, Unreliable }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public SendTo Target { get; }
        public RpcDelivery Delivery = RpcDelivery.Reliable;
        public bool RequireOwnership;
        public RpcAttribute(SendTo target) { Target = target; }
    }

    public class NetworkObject : MonoBehaviour
    {
        [SerializeField] internal uint GlobalObjectIdHash;
        internal NetworkManager Manager;
        internal ulong NetworkObjectId;
        internal bool IsSpawned, IsPlayerObject;
        internal ulong OwnerClientId;
        internal NetworkBehaviour[] Behaviours = Array.Empty<NetworkBehaviour>();

        // Server: spawns this instance of a registered prefab on every peer, owned by (and the player object of) clientId.
        public void SpawnAsPlayerObject(ulong clientId)
        {
            NetworkManager manager = NetworkManager.Active.Find(m => m && m.IsServer);
            // Without a listening server, this stub logs an error and returns. Netcode instead
            // throws an exception when the spawn is asked for on a peer that is not the server or
            // is not listening.
            if (!manager) { Debug.LogError("SpawnAsPlayerObject needs a listening server"); return; }
            manager.SpawnLocal(this, manager.NextObjectId(), clientId, true);
        }

        internal void Prepare(NetworkManager manager, ulong id, ulong owner, bool player)
        {
            Manager = manager; NetworkObjectId = id; OwnerClientId = owner; IsPlayerObject = player;
            Behaviours = GetComponentsInChildren<NetworkBehaviour>(true);
            foreach (NetworkBehaviour b in Behaviours) { b.NetworkObject = this; b.Variables = NetworkVariableBase.Collect(b); }
        }

        private void OnDestroy()
        {
            if (IsSpawned && Manager) Manager.Despawn(this, false);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        internal NetworkObject NetworkObject;
        internal List<NetworkVariableBase> Variables = new List<NetworkVariableBase>();
        private bool rpcExecuting;

        public NetworkManager NetworkManager => NetworkObject && NetworkObject.Manager ? NetworkObject.Manager : NetworkManager.Singleton;
        public bool IsServer => NetworkManager && NetworkManager.IsServer;
        public bool IsClient => NetworkManager && NetworkManager.IsClient;
        public bool IsSpawned => NetworkObject && NetworkObject.IsSpawned;
        public bool IsOwner => IsSpawned && NetworkObject.OwnerClientId == NetworkManager.LocalClientId;
        public ulong OwnerClientId => NetworkObject ? NetworkObject.OwnerClientId : 0;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }

        // Woven prologue: true (once) while the runtime delivers this behaviour's RPC, so its body runs.
        protected bool __RpcExecuting()
        {
            bool executing = rpcExecuting;
            rpcExecuting = false;
            return executing;
        }

        // Woven prologue: sends the call to the targets of its [Rpc] attribute instead of running it here.
        protected void __SendRpc(string method, object[] args)
        {
            RpcMethod rpc = RpcMethod.Find(GetType(), method);
            if (rpc == null || !IsSpawned || !NetworkObject.Manager.IsListening)
            {
                Debug.LogWarning("RPC " + method + " called on an object that is not spawned; dropped");
                return;
            }
            NetworkObject.Manager.RouteRpc(this, rpc, args);
        }

        internal void Execute(RpcMethod rpc, object[] args)
        {
            rpcExecuting = true;
            try { rpc.Method.Invoke(this, args); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException?.ToString()); }
            finally { rpcExecuting = false; }
        }
    }

    internal sealed class RpcMethod
    {
        public MethodInfo Method;
        public RpcAttribute Attribute;
        public Type[] Parameters;
        private static readonly Dictionary<(Type, string), RpcMethod> cache = new Dictionary<(Type, string), RpcMethod>();

        public static RpcMethod Find(Type type, string name)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, name), out RpcMethod found)) return found;
                for (Type t = type; t != null && found == null; t = t.BaseType)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.Name == name && m.GetCustomAttribute<RpcAttribute>() is RpcAttribute a)
                        { found = new RpcMethod { Method = m, Attribute = a, Parameters = Array.ConvertAll(m.GetParameters(), p => p.ParameterType) }; break; }
                return cache[(type, name)] = found;
            }
        }
    }
}
