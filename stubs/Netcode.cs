// Stand-in for Unity's Netcode for GameObjects (Unity.Netcode). There is one process and no
// network: an Rpc method runs where it is called.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public NetworkPrefabHandler PrefabHandler { get; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSingleton() => Singleton = this;

        public bool StartHost() => IsServer = IsListening = true;
    }

    public class NetworkPrefabHandler
    {
        /// <summary>The registered prefabs, by their GlobalObjectIdHash.</summary>
        public readonly Dictionary<uint, GameObject> prefabs = new();
        public void AddNetworkPrefab(GameObject prefab) => prefabs[prefab.GetComponent<NetworkObject>().Hash] = prefab;
    }

    public class NetworkObject : MonoBehaviour
    {
        private uint GlobalObjectIdHash;
        internal uint Hash => GlobalObjectIdHash;
        public bool IsSpawned { get; private set; }
        /// <summary>
        /// Spawn only sets the flag here, with no server check, unlike Netcode for GameObjects,
        /// which throws when spawning off the server.
        /// </summary>
        public void Spawn() => IsSpawned = true;
        public void Despawn() => Destroy(gameObject);
    }

    public struct NetworkObjectReference
    {
        NetworkObject networkObject;
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new() { networkObject = networkObject };

        public bool TryGet(out NetworkObject networkObject)
        {
            networkObject = this.networkObject;
            return networkObject != null;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public virtual void OnDestroy() { }
    }

    public enum SendTo { Server, ClientsAndHost }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target) { }
        public bool RequireOwnership { get; set; }
    }
}
