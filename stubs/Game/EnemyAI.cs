// Stand-in for the game's EnemyAI base class: the fields and plain methods SysaVex calls. Not the
// game's code.
using Unity.Netcode;
using UnityEngine;

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public bool inSpecialAnimation;
    public bool ventAnimationFinished;
    public int currentBehaviourStateIndex;
    public GameObject[] allAINodes;
    public Transform eye;
    public Animator creatureAnimator;
    public Coroutine searchCoroutine;
    public Vector3 destination;

    // Out of its spawn at once, standing where it was put.
    public virtual void Start()
    {
        ventAnimationFinished = true;
        destination = transform.position;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        search.inProgress = false;
        searchCoroutine = null;
    }

    // With checkForPath, a point with no navmesh below it can't be reached.
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath)
        {
            RoundManager.Instance.GetNavMeshPosition(position);
            if (!RoundManager.Instance.GotNavMeshPositionResult)
            {
                return false;
            }
        }
        destination = position;
        return true;
    }

    // The host is server and client at once.
    public void SwitchToBehaviourState(int stateIndex)
    {
        SwitchToBehaviourStateOnLocalClient(stateIndex);
    }

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
    }

    // Within range of the eye, and no collider in between. The ray stops just short of the point,
    // which may stand on a floor.
    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f,
        Transform overrideEye = null)
    {
        Vector3 from = (overrideEye != null ? overrideEye : eye).position;
        float distance = Vector3.Distance(from, objectPosition);
        return distance <= range && !Physics.Raycast(from, objectPosition - from, distance - 0.05f,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }
}
