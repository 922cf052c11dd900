// Stand-in for the game's RoundManager: the moon's AI nodes and nests, the navmesh lookup and
// enemy spawning, in their plainest form. Not the game's code.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public GameObject[] outsideAINodes = new GameObject[0];
    public List<EnemyAINestSpawnObject> enemyNestSpawnObjects = new List<EnemyAINestSpawnObject>();
    public bool GotNavMeshPositionResult;

    private void Awake()
    {
        Instance = this;
    }

    // The navmesh is the tops of the colliders: the one straight below the point, within the radius.
    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        GotNavMeshPositionResult = Physics.Raycast(pos, Vector3.down, out RaycastHit hit, sampleRadius, -1, QueryTriggerInteraction.Ignore);
        return GotNavMeshPositionResult ? hit.point : pos;
    }

    public int GetLayermaskForEnemySizeLimit(EnemyType enemyType, bool insideFactory, int defaultMask) => -1;

    // Copies the type's prefab there and spawns it. A type with nests hatches out of the first nest
    // in the list, which is used up.
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (enemyType.nestSpawnPrefab != null && enemyNestSpawnObjects.Count > 0)
        {
            EnemyAINestSpawnObject nest = enemyNestSpawnObjects[0];
            enemyNestSpawnObjects.RemoveAt(0);
            nest.GetComponentInChildren<NetworkObject>().Despawn(true);
        }
        GameObject enemy = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        NetworkObject networkObject = enemy.GetComponentInChildren<NetworkObject>();
        networkObject.Spawn(true);
        return networkObject;
    }

    [ServerRpc]
    public void SyncNestSpawnObjectsOrderServerRpc(NetworkObjectReference[] nestObjects)
    {
        enemyNestSpawnObjects.Clear();
        foreach (NetworkObjectReference reference in nestObjects)
        {
            if (reference.TryGet(out NetworkObject nest))
            {
                enemyNestSpawnObjects.Add(nest.GetComponent<EnemyAINestSpawnObject>());
            }
        }
    }
}
