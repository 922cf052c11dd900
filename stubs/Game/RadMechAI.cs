// Stand-in for the game's Old Bird, RadMechAI, reduced to the plainest form that lets the squad
// run: it walks straight at stepMovementSpeed, chases the first player it sees, flies in state 2
// and fires a missile object. Not the game's code.
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class RadMechAI : EnemyAI
{
    private const float ChaseGiveUpTime = 6f;
    private const float TakeOffTime = 2f;
    private const float ClimbSpeed = 12f;
    private const float FlightSpeed = 12f;

    public float stepMovementSpeed;
    public float timeToTakeStep;
    public float timeBetweenSteps;
    public AISearchRoutine searchForPlayers = new AISearchRoutine();
    public Transform flyingModeEye;
    public Transform gunPoint;
    public Threat targetedThreat;
    public Transform focusedThreatTransform;
    public bool isAlerted;

    // read by name by SysaVex's RadMechInternals
#pragma warning disable CS0414
    private bool hasLOS;
    private float losTimer;
    private bool lostCreatureInChase;
    private bool inSky;
    private bool inFlyingMode;
    private bool changedDirectionInFlight;
    private Vector3 landingPosition;
#pragma warning restore CS0414

    private float takeOffStart;

    private void Update()
    {
        if (isEnemyDead)
        {
            return;
        }
        switch (currentBehaviourStateIndex)
        {
            case 0:
                LookForPlayers();
                WalkTo(destination);
                break;
            case 1:
                Chase();
                break;
            case 2:
                Fly();
                break;
        }
    }

    private void LookForPlayers()
    {
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player != null && player.isPlayerControlled && !player.isPlayerDead && CheckLineOfSightForPosition(player.transform.position))
            {
                SetTargetedThreat(player, player.transform.position, Vector3.Distance(eye.position, player.transform.position));
                focusedThreatTransform = player.transform;
                losTimer = 0f;
                lostCreatureInChase = false;
                SwitchToBehaviourState(1);
                return;
            }
        }
    }

    private void Chase()
    {
        Transform target = targetedThreat?.threatScript?.GetThreatTransform();
        hasLOS = target != null && !targetedThreat.threatScript.IsThreatDead() && CheckLineOfSightForPosition(target.position);
        if (hasLOS)
        {
            targetedThreat.lastSeenPosition = target.position;
            losTimer = 0f;
        }
        else if ((losTimer += Time.deltaTime) > ChaseGiveUpTime || targetedThreat == null)
        {
            lostCreatureInChase = true;
            SwitchToBehaviourState(0);
            return;
        }
        destination = targetedThreat.lastSeenPosition;
        WalkTo(destination);
    }

    private void WalkTo(Vector3 target)
    {
        Vector3 way = target - transform.position;
        way.y = 0f;
        if (way.sqrMagnitude > 0.01f)
        {
            transform.rotation = Quaternion.LookRotation(way);
        }
        transform.position = Vector3.MoveTowards(transform.position, target, stepMovementSpeed * Time.deltaTime);
    }

    // Takes off, climbs for a moment, then flies straight over to the landing position and lands there.
    private void Fly()
    {
        if (!inFlyingMode)
        {
            inFlyingMode = true;
            takeOffStart = Time.time;
            changedDirectionInFlight = false;
            // its own pick: the farthest outside node
            landingPosition = RoundManager.Instance.outsideAINodes.Select(node => node.transform.position)
                .DefaultIfEmpty(transform.position)
                .OrderByDescending(node => Vector3.Distance(node, transform.position)).First();
            return;
        }
        if (!inSky)
        {
            transform.position += Vector3.up * (ClimbSpeed * Time.deltaTime);
            inSky = Time.time - takeOffStart >= TakeOffTime;
            return;
        }
        Vector3 way = landingPosition - transform.position;
        way.y = 0f;
        if (way.magnitude <= FlightSpeed * Time.deltaTime)
        {
            transform.position = landingPosition;
            destination = landingPosition;
            inSky = false;
            inFlyingMode = false;
            SwitchToBehaviourState(0);
            return;
        }
        transform.rotation = Quaternion.LookRotation(way);
        transform.position += way.normalized * (FlightSpeed * Time.deltaTime);
    }

    public void ChangeFlightLandingPosition(Vector3 landingPos)
    {
        landingPosition = landingPos;
        changedDirectionInFlight = true;
    }

    public void SetTargetedThreat(IVisibleThreat threat, Vector3 lastSeenPosition, float distance)
    {
        targetedThreat = new Threat { threatScript = threat, lastSeenPosition = lastSeenPosition };
    }

    // The server set the target already; a client takes it from the reference.
    [ClientRpc]
    public void SetTargetToThreatClientRpc(NetworkObjectReference threatObject, Vector3 lastSeenPosition)
    {
        if (!IsServer && threatObject.TryGet(out NetworkObject networkObject))
        {
            SetTargetedThreat(networkObject.GetComponent<IVisibleThreat>(), lastSeenPosition, 0f);
            focusedThreatTransform = networkObject.transform;
            SwitchToBehaviourStateOnLocalClient(1);
        }
    }

    public void SetMechAlertedToThreat()
    {
        isAlerted = true;
    }

    [ClientRpc]
    public void SetMechAlertedClientRpc()
    {
        isAlerted = true;
    }

    // A missile object at the gun point, turned by the given angles.
    public void ShootGun(Vector3 startPos, Vector3 startRot)
    {
        // In this stub the missile is only a bare, named object that neither moves nor explodes,
        // unlike the game's Old Bird, whose fired missiles fly off and blow up.
        GameObject missile = new GameObject("RadMechMissile");
        missile.transform.position = startPos;
        missile.transform.rotation = Quaternion.Euler(startRot.x, startRot.y, startRot.z);
    }

    // The server fired already.
    [ClientRpc]
    public void ShootGunClientRpc(Vector3 startPos, Vector3 startRot)
    {
        if (!IsServer)
        {
            ShootGun(startPos, startRot);
        }
    }
}
