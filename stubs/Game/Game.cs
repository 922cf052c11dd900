// Stand-ins for Lethal Company's own classes (Assembly-CSharp) that SysaVex uses, in their
// plainest form: no pathfinding, animation or sound. Not the game's code.
using System;
using Unity.Netcode;
using UnityEngine;

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public GameObject nestSpawnPrefab;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string sceneName;
}

public class EnemyAINestSpawnObject : MonoBehaviour
{
}

[Serializable]
public class AISearchRoutine
{
    public bool inProgress;
}

public enum ThreatType
{
    Player,
}

public interface IVisibleThreat
{
    ThreatType type { get; }

    Transform GetThreatTransform();

    float GetVisibility();

    bool IsThreatDead();
}

public class Threat
{
    public IVisibleThreat threatScript;
    public Vector3 lastSeenPosition;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public GameNetcodeStuff.PlayerControllerB[] allPlayerScripts = new GameNetcodeStuff.PlayerControllerB[0];
    public int collidersAndRoomMaskAndDefault;

    private void Awake()
    {
        Instance = this;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IVisibleThreat
    {
        public bool isPlayerControlled;
        public bool isPlayerDead;

        ThreatType IVisibleThreat.type => ThreatType.Player;

        Transform IVisibleThreat.GetThreatTransform() => transform;

        float IVisibleThreat.GetVisibility() => 1f;

        bool IVisibleThreat.IsThreatDead() => isPlayerDead;
    }
}
