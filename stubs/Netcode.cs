// Stand-in for Unity Netcode for GameObjects. The example runs as host (server and client at
// once) and no netcode patcher is served here, so an rpc runs its body here at once.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class ClientRpcAttribute : Attribute
    {
    }

    public class ServerRpcAttribute : Attribute
    {
    }

    public class NetworkManager : MonoBehaviour
    {
        internal readonly Dictionary<ulong, NetworkObject> spawned = new Dictionary<ulong, NetworkObject>();

        public NetworkConfig NetworkConfig = new NetworkConfig();

        public static NetworkManager Singleton { get; private set; }

        internal bool IsServer { get; private set; }

        private void Awake()
        {
            Singleton = this;
        }

        public bool StartHost()
        {
            IsServer = true;
            return true;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            NetworkConfig.Prefabs.prefabs.Add(prefab);
        }
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public class NetworkPrefabs
    {
        internal readonly List<GameObject> prefabs = new List<GameObject>();

        public bool Contains(GameObject prefab) => prefabs.Contains(prefab);
    }

    public class NetworkObject : MonoBehaviour
    {
        private static ulong lastId;
        internal readonly ulong id = ++lastId;

        public bool IsSpawned { get; private set; }

        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager.Singleton.spawned[id] = this;
            IsSpawned = true;
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager.Singleton.spawned.Remove(id);
            IsSpawned = false;
            if (destroy)
            {
                Destroy(gameObject);
            }
        }
    }

    // Names a network object by id; it resolves only while that object is spawned.
    public struct NetworkObjectReference
    {
        private ulong id;

        public static implicit operator NetworkObjectReference(NetworkObject networkObject)
        {
            return new NetworkObjectReference { id = networkObject.id };
        }

        public bool TryGet(out NetworkObject networkObject)
        {
            networkObject = null;
            return NetworkManager.Singleton != null && NetworkManager.Singleton.spawned.TryGetValue(id, out networkObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();

        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;

        // A spawned object on a running server (the host is one).
        public bool IsServer => IsSpawned && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        public virtual void OnDestroy()
        {
        }
    }
}
