/*
 * Drives a whole Old Bird squad from a single component. The server coroutine RunSquad spawns the
 * nests and hatches the birds. A tick every 0.2 seconds then runs a mode machine that steers each
 * SquadBird by overriding its RadMechAI destination, step timing and behaviour state. Only the
 * component that started the squad has a self bird to tick, so the copies on hatched birds and on
 * clients stay idle apart from their rpc handling. Client-side changes arrive as ClientRpcs that
 * wait in a retry queue until their target exists, and fall tilts are eased each frame in
 * LateUpdate. On destroy, the birds get their captured step values back and the models and
 * animators return to rest.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace SysaVex
{
    /// <summary>
    /// Old Birds that travel in a squad of their own kind instead of singly. Put this
    /// on the same prefab as an Old Bird's <see cref="RadMechAI"/> and each one spawns
    /// a squad when it appears:
    ///
    /// - <b>The spawn template:</b> the nest objects of the other birds (the type's
    ///   <c>EnemyType.nestSpawnPrefab</c>) appear in a triangle behind this bird. After
    ///   a hold the birds hatch out of those nests one at a time. The nests are removed
    ///   once hatching is done.
    /// - <b>Leader:</b> one of the first birds to hatch is a giant (its size is set by
    ///   <see cref="leaderSize"/> or rolled between the min and max sizes).
    /// - <b>Formation:</b> the squad walks into a CUBE block, with the leader in front
    ///   and the rest filling in behind it. The leader keeps wandering to random map
    ///   spots, and the block turns when it turns.
    /// - <b>Group flights:</b> the block takes off together and lands in its block
    ///   around the chosen spot. A bird that sees a player from the air makes the
    ///   whole squad dive on them.
    /// - <b>Shared sight:</b> if one bird targets a player, the whole squad finds out.
    ///   Flying birds land near the player, grounded ones are pointed at them, and they
    ///   can all go straight to alerted.
    /// - <b>Rampage:</b> if every bird has lost the player, the squad splits up, each
    ///   bird in its own direction, firing rockets at random places in front of it.
    ///   After a while the squad regroups into the cube.
    /// - <b>Rare malfunction:</b> now and then a bird falls over and lies on its side
    ///   while its legs run 10 times faster. Whether it keeps walking while fallen is
    ///   set by the <see cref="keepWalkingWhileFallen"/> checkbox.
    ///
    /// The server decides everything. Clients only apply the leader's scale and the
    /// fall tilt and animation.
    /// </summary>
    [AddComponentMenu("Raldazo/Marching Birds")]
    [DisallowMultipleComponent]
    public class MarchingBirds : NetworkBehaviour
    {
        /// <summary>
        /// Zero, or a birdEnemyName that matches no loaded type, leaves RunSquad with nothing to
        /// spawn: no nests, no hatching, and the squad is this bird alone, leading itself.
        /// </summary>
        [Header("Squad")]
        [Tooltip("How many Old Birds this one spawns. One of them becomes the giant leader " +
                 "that everyone (this bird included) follows.")]
        [Min(0f)] public int birdsToSpawn = 6;
        /// <summary>
        /// Compared ignoring case, and a type whose prefab lacks RadMechAI is skipped even when the
        /// name matches.
        /// </summary>
        [Tooltip("enemyName of the Old Bird type the squad is made of. RadMech is the normal " +
                 "vanilla Old Bird. Each one hatches out of that type's own nest object " +
                 "(RadMechNestSpawnObject for vanilla), the same way Old Birds spawn normally. " +
                 "Must be an Old Bird (RadMechAI) type.")]
        public string birdEnemyName = "RadMech";

        /// <summary>
        /// RollLeaderSize runs once per squad in RunSquad. The result scales both the giant's nest
        /// and the hatched giant, and LeaderGap widens the front gap with it. If Min is above Max
        /// the two are swapped, not rejected.
        /// </summary>
        [Header("Leader Size")]
        [Tooltip("On: the leader's size is rolled between Min and Max Leader Size every time. " +
                 "Off: the leader is always exactly Leader Size.")]
        public bool randomLeaderSize = true;
        [Tooltip("Smallest the leader can roll, when Random Leader Size is on. 1 = a normal Old Bird.")]
        [Min(0.1f)] public float minLeaderSize = 1.5f;
        [Tooltip("Biggest the leader can roll, when Random Leader Size is on.")]
        [Min(0.1f)] public float maxLeaderSize = 2f;
        [Tooltip("The leader's size when Random Leader Size is off.")]
        [Min(0.1f)] public float leaderSize = 1.75f;

        /// <summary>
        /// Each nest position is snapped to the navmesh within 8 units, and it falls back to this
        /// bird's own position when no navmesh point is found.
        /// </summary>
        [Header("Spawn Template (triangle of nests)")]
        [Tooltip("Distance between the nests in the spawn triangle. This bird is the tip; " +
                 "the nests fan out behind it.")]
        [Min(2f)] public float triangleSpacing = 10f;
        [Tooltip("Seconds the dormant nests sit in their triangle before the birds start " +
                 "hatching out of them.")]
        [Min(0f)] public float nestHoldTime = 3f;
        /// <summary>
        /// Each hatch also waits NestQueueSyncDelay (0.4 s) before spawning, so with the default
        /// 0.6 the birds appear about a second apart and six birds take about six seconds after the
        /// hold.
        /// </summary>
        [Tooltip("Seconds between one bird hatching and the next.")]
        [Min(0.3f)] public float timeBetweenHatches = 0.6f;
        /// <summary>
        /// Counted from the moment the squad enters FormingUp, so the hatching time is not part of
        /// it.
        /// </summary>
        [Tooltip("Longest the walk from the triangle into the cube may take. Marching " +
                 "starts after this even if someone is still out of place.")]
        [Min(1f)] public float maxFormUpTime = 30f;

        /// <summary>
        /// Also sets the front gap: LeaderGap is formationSpacing × (0.5 + 0.5 × leader size, at
        /// least 1). With 9 and a 1.75 leader, the first row sits 12.375 behind the leader.
        /// </summary>
        [Header("Cube Formation")]
        [Tooltip("Distance between birds in the cube formation. The leader walks in front " +
                 "of the block.")]
        [Min(2f)] public float formationSpacing = 9f;
        /// <summary>
        /// Applied once per 0.2-second tick, so 40 lets the block's heading move at most 8 degrees
        /// per tick toward the leader's heading.
        /// </summary>
        [Tooltip("Degrees per second the formation swings round when the leader turns. " +
                 "Lower = wider, smoother turns.")]
        [Min(1f)] public float formationTurnSpeed = 40f;
        /// <summary>
        /// Multiplies the leader's step speed captured at hatch, and only while marching; form-up,
        /// flights and rampage walk it at base speed.
        /// </summary>
        [Tooltip("The leader's walking speed compared to a normal Old Bird, so the block can " +
                 "keep up with it.")]
        [Range(0.2f, 1f)] public float leaderPace = 0.8f;
        /// <summary>
        /// Used for a follower more than 1.5 formation spacings from its slot while marching, and
        /// for every grounded bird that didn't take off and is walking to its landing spot.
        /// </summary>
        [Tooltip("Walking speed multiplier for a bird that has fallen out of its place in " +
                 "the block.")]
        [Min(1f)] public float catchUpSpeed = 1.5f;

        /// <summary>
        /// PickWaypoint only applies this distance to its first 9 of 12 tries; the last 3 accept
        /// any node the leader can path to.
        /// </summary>
        [Header("Marching Around The Map")]
        [Tooltip("The leader only picks map spots at least this far away to march to.")]
        [Min(5f)] public float minWaypointDistance = 40f;
        [Tooltip("If the leader hasn't reached its spot after this many seconds, it picks " +
                 "another one.")]
        [Min(5f)] public float waypointTimeout = 60f;

        /// <summary>
        /// Each gap between flights is rolled between the min and max, and if max is below min the
        /// min is used.
        /// </summary>
        [Header("Group Flights")]
        [Tooltip("Off: the squad only ever walks.")]
        public bool groupFlights = true;
        [Min(5f)] public float minTimeBetweenFlights = 45f;
        [Min(5f)] public float maxTimeBetweenFlights = 90f;
        /// <summary>
        /// TryPickFlightTarget applies this only to its first 12 of 15 tries.
        /// </summary>
        [Tooltip("The squad only flies to spots at least this far away.")]
        [Min(10f)] public float minFlightDistance = 60f;

        [Header("Shared Sight")]
        [Tooltip("On: every bird told about the player also goes straight to alerted " +
                 "(sirens, spotlight, shoots the moment it has a clear shot). Off: they " +
                 "head for the player but alert at the normal pace.")]
        public bool alertWholeSquad = true;
        /// <summary>
        /// Counted from the last tick on which any squad bird in targeting state, aimed at the
        /// shared threat, had line of sight. A shared threat that dies or is destroyed starts the
        /// rampage at once.
        /// </summary>
        [Tooltip("Seconds with no bird in the squad seeing the player before they give up " +
                 "and go on a rampage.")]
        [Min(0.5f)] public float loseSightTime = 4f;

        /// <summary>
        /// When it ends, EnterMarching takes the leader's current heading as the block's heading
        /// instead of keeping the old one.
        /// </summary>
        [Header("Rampage")]
        [Tooltip("How long the rampage lasts before the squad regroups into the cube.")]
        [Min(1f)] public float rampageDuration = 20f;
        /// <summary>
        /// Each target is looked up this far along the bird's rampage heading and snapped within 12
        /// units. A new one is picked on arriving within 5 units, or after 15 seconds.
        /// </summary>
        [Tooltip("How far each bird marches in its own direction before turning a little " +
                 "and carrying on.")]
        [Min(5f)] public float rampageWalkDistance = 45f;
        /// <summary>
        /// When max is below min, every gap uses min.
        /// </summary>
        [Min(0.1f)] public float minTimeBetweenRockets = 0.6f;
        [Min(0.1f)] public float maxTimeBetweenRockets = 2f;
        [Tooltip("How far left/right of where it's facing a rampage rocket can go, in " +
                 "degrees each side. 180 = any direction.")]
        [Range(0f, 180f)] public float rocketAimSpread = 50f;
        [Tooltip("Rockets are aimed this many degrees below level, at least. Negative " +
                 "aims upwards.")]
        [Range(-30f, 80f)] public float minRocketDownAngle = 5f;
        [Tooltip("...and at most this many degrees below level.")]
        [Range(-30f, 80f)] public float maxRocketDownAngle = 25f;

        /// <summary>
        /// Marching falls are rolled each tick, and only in Marching mode. Flight drops are rolled
        /// once per bird at take-off.
        /// </summary>
        [Header("Rare Malfunction (falls over)")]
        [Tooltip("Chance per bird, per minute of marching, that it falls over.")]
        [Range(0f, 100f)] public float fallChancePerMinute = 1f;
        [Tooltip("Chance per bird, per group flight, that it drops out of the sky and " +
                 "falls over where it lands.")]
        [Range(0f, 100f)] public float fallChancePerFlight = 3f;
        /// <summary>
        /// While fallen, the bird's time-to-take-step and step gap are divided by this too, so its
        /// footsteps keep pace with the sped-up legs.
        /// </summary>
        [Tooltip("How fast the walk animation plays while fallen. 10 = ten times speed.")]
        [Min(1f)] public float walkAnimationSpeed = 10f;
        [Min(0.5f)] public float minFallTime = 5f;
        [Min(0.5f)] public float maxFallTime = 8f;
        [Tooltip("On: a fallen bird keeps walking (and catching up) while its legs go " +
                 "10x. Off: it lies still.")]
        public bool keepWalkingWhileFallen;
        /// <summary>
        /// The side is picked at random for each fall. With 0, the animator still speeds up, but no
        /// tilt visual is ever created.
        /// </summary>
        [Tooltip("How far it tips onto its side, in degrees. 0 = it stays upright and just " +
                 "runs on the spot.")]
        [Range(0f, 90f)] public float fallTiltAngle = 80f;
        /// <summary>
        /// Scaled by how far the tilt has gone: at 80 of 90 degrees, 1.2 lifts the model 1.2 × 80 /
        /// 90 ≈ 1.07 units.
        /// </summary>
        [Tooltip("Lifts the model while it lies on its side so it doesn't sink into the " +
                 "ground. Raise it if a fallen bird clips into the floor, lower it if it " +
                 "floats.")]
        public float fallenHeightOffset = 1.2f;

        /// <summary>
        /// Degrees per second for the model's tilt. At 260, tipping 80 degrees takes about 0.31 s;
        /// getting up at 110 takes about 0.73 s.
        /// </summary>
        private const float FallOverSpeed = 260f;
        private const float GetUpSpeed = 110f;
        /// <summary>
        /// Seconds a queued client action keeps being retried. UpdateSquad also uses it as the gap
        /// between error log entries.
        /// </summary>
        private const float PendingActionTimeout = 10f;

        // main-thread visuals: models tipped over on their side (pivot is at their feet).
        private readonly Dictionary<RadMechAI, FallVisual> fallVisuals = new Dictionary<RadMechAI, FallVisual>();
        /// <summary>
        /// A scratch list, because fallVisuals can't be changed while it is being enumerated;
        /// entries are removed after the loop.
        /// </summary>
        private readonly List<RadMechAI> fallVisualsToRemove = new List<RadMechAI>();
        /// <summary>
        /// Every bird whose animator speed this component changed, so OnDestroy can set it back to
        /// 1 even when no tilt visual exists.
        /// </summary>
        private readonly HashSet<RadMechAI> spedUpBirds = new HashSet<RadMechAI>();

        /// <summary>
        /// Holds the rest pose, captured once when the visual is created. Later falls or get-ups on
        /// the same bird reuse the entry, so easing is always relative to the untilted pose and
        /// never to a half-tilted one.
        /// </summary>
        private class FallVisual
        {
            internal Transform Model;
            internal Quaternion RestRotation;
            internal Vector3 RestPosition;
            internal float TargetTilt;
            internal float CurrentTilt;
        }

        /// <summary>
        /// One queued client-side change. IsFall picks which group of fields TryRun uses, and
        /// GiveUpTime is set 10 s after the rpc arrived.
        /// </summary>
        private struct PendingClientAction
        {
            internal NetworkObjectReference Target;
            internal bool IsFall;                           // false = scale (on the bird's root), true = fall lie (on its model)
            internal Vector3 Scale;
            internal bool Fallen;
            internal float Tilt;
            internal float AnimationSpeed;
            internal float GiveUpTime;
        }

        // An rpc can reach a client before that client's copy of the object exists.
        // Anything that couldn't be applied yet waits here instead and is retried
        // every frame.
        private readonly List<PendingClientAction> pendingClientActions = new List<PendingClientAction>();

        /// <summary>
        /// Runs on every client, a host included, so the server's copy has the same scale written a
        /// second time. The rpc lives on the squad owner's component, so its copy on each client
        /// handles all of them.
        /// </summary>
        [ClientRpc]
        private void SetObjectScaleClientRpc(NetworkObjectReference target, Vector3 scale)
        {
            RunOrQueue(new PendingClientAction
            {
                Target = target,
                Scale = scale,
                GiveUpTime = Time.time + PendingActionTimeout,
            });
        }

        /// <summary>
        /// The signed tilt is chosen on the server, so every client tips the bird to the same side.
        /// With fallen true and a tilt of 0, only the legs speed up.
        /// </summary>
        [ClientRpc]
        private void SetBirdFallenClientRpc(NetworkObjectReference bird, bool fallen, float tilt, float animationSpeed)
        {
            RunOrQueue(new PendingClientAction
            {
                Target = bird,
                IsFall = true,
                Fallen = fallen,
                Tilt = tilt,
                AnimationSpeed = animationSpeed,
                GiveUpTime = Time.time + PendingActionTimeout,
            });
        }

        /// <summary>
        /// Anything that can be applied now is applied at once; only an unresolved target is
        /// queued.
        /// </summary>
        private void RunOrQueue(PendingClientAction action)
        {
            if (!TryRun(action))
            {
                pendingClientActions.Add(action);
            }
        }

        /// <summary>
        /// Returns false only while the reference can't be resolved. A fall aimed at an object
        /// without RadMechAI still counts as done, so it isn't retried.
        /// </summary>
        private bool TryRun(PendingClientAction action)
        {
            if (!action.Target.TryGet(out NetworkObject networkObject) || networkObject == null)
            {
                return false;
            }

            if (!action.IsFall)
            {
                networkObject.transform.localScale = action.Scale;
                return true;
            }

            RadMechAI ai = networkObject.GetComponent<RadMechAI>();
            if (ai != null)
            {
                ApplyFall(ai, action.Fallen, action.Tilt, action.AnimationSpeed);
            }

            return true;
        }

        /// <summary>
        /// Runs backwards so RemoveAt doesn't skip the next entry. An action leaves the queue once
        /// it is applied or once its 10 seconds are up.
        /// </summary>
        private void ProcessPendingClientActions()
        {
            for (int i = pendingClientActions.Count - 1; i >= 0; i--)
            {
                PendingClientAction action = pendingClientActions[i];
                if (TryRun(action) || Time.time > action.GiveUpTime)
                {
                    pendingClientActions.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Leaves everything as it is when the bird has no animator, since the tilted model is the
        /// animator's own transform. Otherwise it sets the leg speed for both falling and getting
        /// up, and records the tilt target that UpdateFallVisuals eases toward.
        /// </summary>
        private void ApplyFall(RadMechAI ai, bool fallen, float tilt, float animationSpeed)
        {
            Animator animator = ai.creatureAnimator;
            if (animator == null)
            {
                return;
            }

            animator.speed = fallen ? animationSpeed : 1f;
            if (fallen)
            {
                spedUpBirds.Add(ai);
            }
            else
            {
                spedUpBirds.Remove(ai);
            }

            if (!fallVisuals.TryGetValue(ai, out FallVisual visual))
            {
                if (!fallen || Mathf.Approximately(tilt, 0f))
                {
                    return;          // nothing to show, and nothing to undo either
                }
                Transform model = animator.transform;   // the mesh is the animator object, child of the bird
                visual = new FallVisual { Model = model, RestRotation = model.localRotation, RestPosition = model.localPosition };
                fallVisuals.Add(ai, visual);
            }
            // Getting up only sets the target to 0; UpdateFallVisuals eases back and then drops
            // the entry.
            visual.TargetTilt = fallen ? tilt : 0f;
        }

        /// <summary>
        /// Runs in LateUpdate, after Unity's animation step for the frame, and eases every tracked
        /// model toward its target tilt.
        /// </summary>
        private void UpdateFallVisuals()
        {
            if (fallVisuals.Count == 0)
            {
                return;
            }
            foreach (KeyValuePair<RadMechAI, FallVisual> pair in fallVisuals)
            {
                FallVisual visual = pair.Value;
                if (pair.Key == null || visual.Model == null)
                {
                    fallVisualsToRemove.Add(pair.Key);
                    continue;
                }
                // Compares magnitudes because the tilt is negative or positive depending on the
                // side. Moving away from upright uses the fast speed, and returning uses the slow
                // one.
                bool goingDown = Mathf.Abs(visual.TargetTilt) > Mathf.Abs(visual.CurrentTilt);
                visual.CurrentTilt = Mathf.MoveTowards(visual.CurrentTilt, visual.TargetTilt,
                    (goingDown ? FallOverSpeed : GetUpSpeed) * Time.deltaTime);
                // Rolls about the model's local Z on top of its rest rotation instead of replacing
                // that rotation.
                visual.Model.localRotation = visual.RestRotation * Quaternion.Euler(0f, 0f, visual.CurrentTilt);

                // the mesh's pivot is at its feet, so tilting it sinks its upper half
                // into the ground - lift it as far as the tilt reaches
                visual.Model.localPosition = visual.RestPosition
                    + Vector3.up * (fallenHeightOffset * Mathf.Abs(visual.CurrentTilt) / 90f);

                // The exact comparison works because MoveTowards lands exactly on its target. Once
                // upright, the rest pose is written back and the entry is queued for removal.
                if (visual.TargetTilt == 0f && visual.CurrentTilt == 0f)
                {
                    visual.Model.localRotation = visual.RestRotation;
                    visual.Model.localPosition = visual.RestPosition;
                    fallVisualsToRemove.Add(pair.Key);
                }
            }
            foreach (RadMechAI ai in fallVisualsToRemove)
            {
                fallVisuals.Remove(ai);
            }
            fallVisualsToRemove.Clear();
        }

        /// <summary>
        /// Puts every sped-up animator back to speed 1 and every tracked model back to its rest
        /// pose at once, with no easing.
        /// </summary>
        private void RestoreAllFallVisuals()
        {
            foreach (RadMechAI ai in spedUpBirds)
            {
                if (ai != null && ai.creatureAnimator != null)
                {
                    ai.creatureAnimator.speed = 1f;
                }
            }
            spedUpBirds.Clear();
            foreach (KeyValuePair<RadMechAI, FallVisual> pair in fallVisuals)
            {
                if (pair.Value.Model != null)
                {
                    pair.Value.Model.localRotation = pair.Value.RestRotation;
                    pair.Value.Model.localPosition = pair.Value.RestPosition;
                }
            }
            fallVisuals.Clear();
        }

        // ---- Squad (server only) ----

        private enum SquadMode { Hatching, FormingUp, Marching, Flying, Alert, Rampage }

        /// <summary>
        /// All squad decisions run five times a second, and per-tick amounts such as the turn step
        /// and the fall chance are scaled by this.
        /// </summary>
        private const float TickInterval = 0.2f;
        /// <summary>
        /// The step gap written back to a recovered bird in behaviour state 0; while fallen it is
        /// divided by walkAnimationSpeed.
        /// </summary>
        private const float VanillaRoamStepGap = 0.7f;
        /// <summary>
        /// The area mask passed to every landing-spot navmesh lookup; the other lookups pass -1.
        /// </summary>
        private const int LandingAreaMask = -353;
        /// <summary>
        /// Seconds waited between syncing the nest order and spawning the bird from that nest.
        /// </summary>
        private const float NestQueueSyncDelay = 0.4f;

        /// <summary>
        /// The squad owner sets this on each bird it hatches, right after the spawn call and before
        /// Unity calls that bird's Start, so hatched birds don't start squads of their own.
        /// </summary>
        internal bool spawnedBySquad;

        /// <summary>
        /// Every bird the squad steers, with this bird first and the others in hatch order. Dead
        /// birds are pruned each tick, and the order is kept.
        /// </summary>
        private readonly List<SquadBird> birds = new List<SquadBird>();
        /// <summary>
        /// Indexed like the spawn positions. An entry is null where the nest prefab was missing or
        /// unusable.
        /// </summary>
        private readonly List<NetworkObject> squadNests = new List<NetworkObject>();
        /// <summary>
        /// Set only by RunSquad on the server, and UpdateSquad does nothing while it is null, which
        /// keeps copies on hatched birds and clients idle.
        /// </summary>
        private SquadBird self;
        /// <summary>
        /// The current leader. EnsureLeader replaces it with the largest surviving bird once it
        /// dies.
        /// </summary>
        private SquadBird leader;
        /// <summary>
        /// The hatched bird scaled by giantSize. It stays set after death, so LeaderSize uses
        /// giantSize only while the leader is this same bird.
        /// </summary>
        private SquadBird giant;
        private float giantSize = 1f;
        private SquadMode mode;
        /// <summary>
        /// The start of the current mode, used for the form-up limit and the 90-second flight cap.
        /// </summary>
        private float modeStartTime;

        private float nextTickTime;
        private float nextErrorLogTime;

        // march
        private float formationYaw;
        /// <summary>
        /// The leader's form-up spot, one LeaderGap ahead of the spawn tip and snapped within 6
        /// units; the other birds' slots are laid around it.
        /// </summary>
        private Vector3 formUpAnchor;
        private bool hasWaypoint;
        private Vector3 waypoint;
        private float waypointDeadline;
        /// <summary>
        /// Set whenever the bird list or the leader changes; the next tick rebuilds every slot.
        /// </summary>
        private bool slotsDirty = true;

        // flights
        private float nextFlightTime;
        /// <summary>
        /// The heading from the leader to the landing target. Landing slots, dive slots and the
        /// block's heading after landing all use it.
        /// </summary>
        private float flightYaw;
        /// <summary>
        /// Limits the air dive to one per flight.
        /// </summary>
        private bool flightDivedOnPlayer;

        // sight
        private IVisibleThreat sharedThreat;
        /// <summary>
        /// The last place a squad bird saw the shared threat. Flying birds land around it, and
        /// pushed birds get it as the threat's last known position.
        /// </summary>
        private Vector3 sharedThreatPosition;
        private float lastSquadSightTime;

        // rampage
        private float rampageEndTime;

        /// <summary>
        /// Checks for the RadMechAI first; without one, nothing starts on any side.
        /// </summary>
        private void Start()
        {
            if (GetComponent<RadMechAI>() == null)
            {
                Debug.LogError($"[MarchingBirds] '{gameObject.name}' has no RadMechAI on the same GameObject - " +
                               "Marching Birds only works on an Old Bird.", this);
                return;
            }
            if (IsServer && !spawnedBySquad)
            {
                StartCoroutine(RunSquad());   // birds hatched by a squad don't start one of their own
            }
        }

        /// <summary>
        /// Pending client actions are retried every frame on every side. UpdateSquad throttles
        /// itself to ticks and returns at once where no squad runs.
        /// </summary>
        private void Update()
        {
            ProcessPendingClientActions();
            UpdateSquad();
        }

        private void LateUpdate()
        {
            UpdateFallVisuals();
        }

        /// <summary>
        /// Birds are handed back and visuals restored before the base class tears the network
        /// object down.
        /// </summary>
        public override void OnDestroy()
        {
            ReleaseSquad();
            RestoreAllFallVisuals();
            base.OnDestroy();
        }

        /// <summary>
        /// A server coroutine. It spawns dormant nests in a triangle behind this bird, waits,
        /// hatches a bird from each nest in turn, removes the leftovers, and then hands over to
        /// form-up unless the tick loop has already changed mode. The tick loop runs alongside it
        /// from the moment self is set.
        /// </summary>
        private IEnumerator RunSquad()
        {
            yield return null;   // one frame so the spawning parent finishes
            if (RoundManager.Instance == null)
            {
                yield break;
            }

            RadMechAI selfAi = GetComponent<RadMechAI>();
            self = new SquadBird(selfAi);
            birds.Add(self);
            // Setting self starts the tick loop. In Hatching mode it only holds hatched birds
            // still, but a spotted player can still switch it to Alert.
            SetMode(SquadMode.Hatching);

            EnemyType birdType = FindBirdType(birdEnemyName);
            // Without a matching type nothing is spawned, and the rest of the coroutine still
            // runs, leaving a one-bird squad.
            int toSpawn = birdType != null ? birdsToSpawn : 0;

            Vector3 tip = selfAi.transform.position;
            float yaw = selfAi.transform.eulerAngles.y;
            formationYaw = yaw;
            Quaternion facing = Quaternion.Euler(0f, yaw, 0f);
            // Used only for snapping the nest positions.
            int layermask = birdType != null ? RoundManager.Instance.GetLayermaskForEnemySizeLimit(birdType, false, -1) : -1;

            List<Vector3> offsets = BuildTriangleOffsets(toSpawn);
            List<Vector3> spawnPositions = new List<Vector3>(toSpawn);
            // Integer Random.Range excludes its maximum, so the giant is index 0 or 1, one of the
            // row-1 nests nearest the tip. With a single bird it is always 0.
            int giantIndex = toSpawn > 0 ? Random.Range(0, Mathf.Min(2, toSpawn)) : -1;
            giantSize = RollLeaderSize();

            for (int i = 0; i < toSpawn; i++)
            {
                // this bird is the tip; the others fan out behind it
                Vector3 desired = tip + facing * offsets[i];
                // Snapped within 8 units of the desired point. If no navmesh point is found, the
                // nest goes on the tip itself.
                Vector3 position = SnapToNavMesh(desired, 8f, tip, layermask);
                spawnPositions.Add(position);
                NetworkObject nest = SpawnNest(birdType, position, yaw);
                squadNests.Add(nest);
                if (nest != null && i == giantIndex)
                {
                    // The giant's nest gets the same size factor as the giant bird itself.
                    SetScaleEverywhere(nest, birdType.nestSpawnPrefab.transform.localScale * giantSize);
                }
            }

            // hold the dormant nests, then hatch the birds one at a time: each nest is
            // first moved to the front of the round's nest list and that order synced,
            // so the bird hatches out of it
            yield return new WaitForSeconds(nestHoldTime);
            for (int i = 0; i < toSpawn; i++)
            {
                if (!IsSpawned || RoundManager.Instance == null)   // this prefab or the round is gone
                {
                    yield break;
                }

                NetworkObject nest = squadNests[i];
                // A type without a nest prefab skips the queue step, and its bird is spawned
                // straight at the stored position.
                if (birdType.nestSpawnPrefab != null)
                {
                    if (nest == null)
                    {
                        continue;   // something already took this nest apart
                    }
                    QueueNestNext(nest);
                    // The nest is checked again after the wait because something may have
                    // destroyed it in the meantime; a missing nest skips that bird.
                    yield return new WaitForSeconds(NestQueueSyncDelay);
                    if (nest == null || RoundManager.Instance == null)
                    {
                        continue;
                    }
                }

                // Spawned through the round's own enemy spawn with the tip's yaw, so every bird
                // starts facing along the formation.
                NetworkObjectReference spawned = RoundManager.Instance.SpawnEnemyGameObject(
                    spawnPositions[i], yaw, -1, birdType);
                if (spawned.TryGet(out NetworkObject networkObject) && networkObject != null)
                {
                    MarchingBirds bird = networkObject.GetComponent<MarchingBirds>();
                    if (bird != null)
                    {
                        bird.spawnedBySquad = true;
                    }

                    RadMechAI ai = networkObject.GetComponent<RadMechAI>();
                    if (ai != null)
                    {
                        // Building the SquadBird here captures the bird's base step values before
                        // the squad changes any of them.
                        SquadBird squadBird = new SquadBird(ai);
                        birds.Add(squadBird);
                        slotsDirty = true;
                        if (i == giantIndex)
                        {
                            giant = squadBird;
                            leader = squadBird;
                            // Scaled from the prefab's scale, not the spawned object's, so the
                            // factor can't compound, and it is sent to every client too.
                            SetScaleEverywhere(networkObject, birdType.enemyPrefab.transform.localScale * giantSize);
                        }
                    }
                }

                yield return new WaitForSeconds(timeBetweenHatches);
            }
            // Nests left over, for example behind a bird that failed to spawn, are removed here.
            CleanUpLeftoverNests();

            Plugin.Log.LogInfo($"Marching Birds: '{gameObject.name}' hatched a squad of {birds.Count - 1} " +
                $"(leader size {giantSize:0.00}).");

            // After an alert during hatching the squad stays in Alert; it reaches Marching later
            // through the rampage instead of through form-up.
            if (mode == SquadMode.Hatching)
            {
                EnsureLeader();
                // Example: with spacing 9 and a 1.75 leader, the anchor lies 12.375 units ahead of
                // where this bird stood.
                formUpAnchor = SnapToNavMesh(tip + facing * Vector3.forward * LeaderGap(), 6f, tip, -1);
                SetMode(SquadMode.FormingUp);
            }
        }

        // Looks through every loaded EnemyType for an Old Bird with this enemyName.
        // One whose prefab is a registered network prefab is preferred; otherwise the
        // first match is used.
        private EnemyType FindBirdType(string enemyName)
        {
            // Types whose prefab lacks RadMechAI are skipped with a warning, even when the name
            // matches.
            EnemyType fallback = null;
            foreach (EnemyType candidate in Resources.FindObjectsOfTypeAll<EnemyType>())
            {
                if (candidate == null || candidate.enemyPrefab == null)
                {
                    continue;
                }
                if (!string.Equals(candidate.enemyName, enemyName, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (candidate.enemyPrefab.GetComponent<RadMechAI>() == null)
                {
                    Plugin.Log.LogWarning($"Marching Birds: '{candidate.enemyName}' isn't an Old Bird " +
                        $"(no RadMechAI on its prefab).");
                    continue;
                }
                if (IsNetworkPrefab(candidate.enemyPrefab))
                {
                    return candidate;
                }
                fallback ??= candidate;
            }
            if (fallback == null)
            {
                Plugin.Log.LogWarning($"Marching Birds: no Old Bird EnemyType named '{enemyName}' is loaded, " +
                    $"so '{gameObject.name}' spawned no squad. Vanilla Old Birds are 'RadMech'.");
            }
            return fallback;
        }

        /// <summary>
        /// Any exception while reading the prefab list, or a missing NetworkManager, counts as not
        /// registered.
        /// </summary>
        private static bool IsNetworkPrefab(GameObject prefab)
        {
            try
            {
                return NetworkManager.Singleton != null && NetworkManager.Singleton.NetworkConfig.Prefabs.Contains(prefab);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Min and Max are ordered before the roll, so swapped values still give a size between
        /// them.
        /// </summary>
        private float RollLeaderSize()
        {
            return randomLeaderSize
                ? Random.Range(Mathf.Min(minLeaderSize, maxLeaderSize), Mathf.Max(minLeaderSize, maxLeaderSize))
                : leaderSize;
        }

        // ---- Spawn template: a triangle of nests behind the tip ----
        // The tip is this bird itself; each row behind it holds one more nest than
        // the row before, until everyone has a nest.

        private List<Vector3> BuildTriangleOffsets(int count)
        {
            // Offsets are in the tip's local frame: x sideways, negative z behind. With 6 birds
            // and spacing 10: row 1 at x −5 and 5, z −10; row 2 at x −10, 0 and 10, z −20; row 3 a
            // single nest at x 0, z −30.
            List<Vector3> offsets = new List<Vector3>(count);
            int row = 1;
            while (offsets.Count < count)
            {
                int inRow = Mathf.Min(row + 1, count - offsets.Count);
                for (int i = 0; i < inRow; i++)
                {
                    offsets.Add(new Vector3((i - (inRow - 1) * 0.5f) * triangleSpacing, 0f, -row * triangleSpacing));
                }
                row++;
            }
            return offsets;
        }

        /// <summary>
        /// The nest instance is destroyed and null returned when it has no NetworkObject in its
        /// children or no EnemyAINestSpawnObject on its root. A usable nest is spawned as a network
        /// object with destroy-with-scene set.
        /// </summary>
        private static NetworkObject SpawnNest(EnemyType birdType, Vector3 position, float yaw)
        {
            if (birdType == null || birdType.nestSpawnPrefab == null)
            {
                return null;
            }
            GameObject nestObject = Object.Instantiate(birdType.nestSpawnPrefab, position, Quaternion.Euler(0f, yaw, 0f));
            NetworkObject networkObject = nestObject.GetComponentInChildren<NetworkObject>();
            if (networkObject == null || nestObject.GetComponent<EnemyAINestSpawnObject>() == null)
            {
                Plugin.Log.LogWarning($"Marching Birds: nest prefab '{birdType.nestSpawnPrefab.name}' has no " +
                    $"NetworkObject/EnemyAINestSpawnObject; spawning that bird without a nest.");
                Object.Destroy(nestObject);
                return null;
            }
            networkObject.Spawn(true);
            return networkObject;
        }

        // Moves the nest to the front of the round's nest list and syncs that order
        // to every client.
        private static void QueueNestNext(NetworkObject nest)
        {
            EnemyAINestSpawnObject spawnObject = nest.GetComponent<EnemyAINestSpawnObject>();
            List<EnemyAINestSpawnObject> list = RoundManager.Instance.enemyNestSpawnObjects;
            // drop entries whose nest is already gone
            list.RemoveAll(n => n == null);
            // Remove followed by Insert keeps the nest listed exactly once, whether or not it was
            // already in the list.
            list.Remove(spawnObject);
            list.Insert(0, spawnObject);

            // Only nests whose NetworkObject is spawned go into the synced array, so the synced
            // order can be shorter than the local list.
            List<NetworkObjectReference> order = new List<NetworkObjectReference>(list.Count);
            foreach (EnemyAINestSpawnObject entry in list)
            {
                NetworkObject networkObject = entry.GetComponentInChildren<NetworkObject>();
                if (networkObject != null && networkObject.IsSpawned)
                {
                    order.Add(networkObject);
                }
            }
            RoundManager.Instance.SyncNestSpawnObjectsOrderServerRpc(order.ToArray());
        }

        /// <summary>
        /// Takes each surviving squad nest out of the round's nest list and despawns it with
        /// destroy. The list step is skipped when the RoundManager is gone.
        /// </summary>
        private void CleanUpLeftoverNests()
        {
            foreach (NetworkObject nest in squadNests)
            {
                if (nest == null)
                {
                    continue;
                }
                RoundManager.Instance?.enemyNestSpawnObjects.Remove(nest.GetComponent<EnemyAINestSpawnObject>());
                if (nest.IsSpawned)
                {
                    nest.Despawn(true);
                }
            }
            squadNests.Clear();
        }

        /// <summary>
        /// Applied locally first so the server's copy changes at once, then sent to clients.
        /// </summary>
        private void SetScaleEverywhere(NetworkObject target, Vector3 scale)
        {
            target.transform.localScale = scale;
            SetObjectScaleClientRpc(target, scale);
        }

        // ---- Mode machine ----

        private void SetMode(SquadMode newMode)
        {
            // Every mode change resets modeStartTime.
            mode = newMode;
            modeStartTime = Time.time;
        }

        private void UpdateSquad()
        {
            // Returns while self is null, so only a squad owner on the server ever ticks.
            if (self == null || Time.time < nextTickTime)
            {
                return;
            }
            nextTickTime = Time.time + TickInterval;   // even on error - a broken bird must not retry every frame
            try
            {
                Tick();
            }
            catch (System.Exception e)
            {
                // at most one entry every 10 seconds
                if (Time.time > nextErrorLogTime)
                {
                    nextErrorLogTime = Time.time + PendingActionTimeout;
                    Plugin.Log.LogError($"Marching Birds: {e}");
                }
            }
        }

        /// <summary>
        /// The order matters. Dead birds are dropped before a leader is picked, slots are rebuilt
        /// for the new list, and falls are updated before movement so a fallen bird's step values
        /// are already set. A player being chased then switches any mode other than Alert to Alert.
        /// </summary>
        private void Tick()
        {
            PruneDeadBirds();
            // With every bird dead, this one included, nothing else runs.
            if (birds.Count == 0)
            {
                return;
            }
            EnsureLeader();
            if (slotsDirty)
            {
                AssignSlots();
            }
            UpdateFalls();

            if (mode != SquadMode.Alert && TryFindSpotter(out SquadBird spotter))
            {
                EnterAlert(spotter);
            }

            switch (mode)
            {
                // Hatched birds are held still through TakeControl so their own roaming doesn't
                // pull them off before form-up.
                case SquadMode.Hatching:
                    // birds that have already hatched wait where they are
                    foreach (SquadBird bird in birds)
                    {
                        if (bird.ReadyOnGround)
                        {
                            StandStill(bird);
                        }
                    }
                    break;
                case SquadMode.FormingUp:
                    TickFormingUp();
                    break;
                case SquadMode.Marching:
                    TickMarching();
                    break;
                case SquadMode.Flying:
                    TickFlying();
                    break;
                case SquadMode.Alert:
                    TickAlert();
                    break;
                case SquadMode.Rampage:
                    TickRampage();
                    break;
            }
        }

        /// <summary>
        /// Walks backwards so that RemoveAt doesn't skip an entry. Each removal marks the slots for
        /// a rebuild.
        /// </summary>
        private void PruneDeadBirds()
        {
            for (int i = birds.Count - 1; i >= 0; i--)
            {
                if (!birds[i].Alive)
                {
                    birds.RemoveAt(i);
                    slotsDirty = true;
                }
            }
        }

        /// <summary>
        /// A surviving leader is kept. Otherwise the bird with the largest world scale takes over,
        /// and ties keep the earliest bird in the list, so with everyone at scale 1 this squad's
        /// own bird, listed first, leads.
        /// </summary>
        private void EnsureLeader()
        {
            if (leader != null && leader.Alive && birds.Contains(leader))
            {
                return;
            }
            leader = null;
            foreach (SquadBird bird in birds)
            {
                if (leader == null || bird.Ai.transform.lossyScale.x > leader.Ai.transform.lossyScale.x)
                {
                    leader = bird;
                }
            }
            slotsDirty = true;
        }

        /// <summary>
        /// Drops back to 1 once leadership passes from the giant, which shrinks the front gap.
        /// </summary>
        private float LeaderSize => leader != null && leader == giant ? giantSize : 1f;

        /// <summary>
        /// Example: spacing 9 with a 1.75 leader gives 9 × (0.5 + 0.875) = 12.375. Any leader of
        /// size 1 or less gives exactly one spacing.
        /// </summary>
        private float LeaderGap()
        {
            return formationSpacing * (0.5f + 0.5f * Mathf.Max(1f, LeaderSize));
        }

        // Cube layout: the leader walks alone in front and the others fill a square
        // block behind it. Slots are handed out closest to the leader first.
        private void AssignSlots()
        {
            slotsDirty = false;
            List<SquadBird> others = new List<SquadBird>(birds.Count);
            // this bird takes the slot closest to the leader
            if (self != null && self != leader && birds.Contains(self))
            {
                others.Add(self);
            }
            foreach (SquadBird bird in birds)
            {
                if (bird != leader && bird != self)
                {
                    others.Add(bird);
                }
            }
            // The leader is left out of the block, so 7 birds give 6 slots.
            List<Vector3> offsets = BuildCubeOffsets(others.Count);
            for (int i = 0; i < others.Count; i++)
            {
                others[i].SlotOffset = offsets[i];
            }
            if (leader != null)
            {
                leader.SlotOffset = Vector3.zero;
            }
        }

        /// <summary>
        /// The block is about square: 6 followers give ceil(√6) = 3 per row. With spacing 9 and a
        /// gap of 12.375, row 0 sits at x −9, 0 and 9, z −12.375, and row 1 at the same x, z
        /// −21.375.
        /// </summary>
        private List<Vector3> BuildCubeOffsets(int count)
        {
            List<Vector3> offsets = new List<Vector3>(count);
            if (count == 0)
            {
                return offsets;
            }
            int inRow = Mathf.CeilToInt(Mathf.Sqrt(count));
            float gap = LeaderGap();
            int row = 0;
            while (offsets.Count < count)
            {
                int here = Mathf.Min(inRow, count - offsets.Count);
                for (int i = 0; i < here; i++)
                {
                    offsets.Add(new Vector3((i - (here - 1) * 0.5f) * formationSpacing, 0f, -(gap + row * formationSpacing)));
                }
                row++;
            }
            // Sorting by distance from the leader gives nearest-first order: (0, −12.375), then
            // (±9, −12.375), then (0, −21.375), and so on. This is why this bird's first place in
            // AssignSlots puts it at the front-row centre.
            offsets.Sort((a, b) => a.sqrMagnitude.CompareTo(b.sqrMagnitude));
            return offsets;
        }

        // Stops the bird's own roaming search and marks it as in progress, so the
        // bird doesn't start a new one of its own while the squad steers it.
        private static void TakeControl(SquadBird bird)
        {
            RadMechAI ai = bird.Ai;
            // The stop runs when a search coroutine is running or the flag is clear. Once the flag
            // is set and no coroutine runs, later calls do nothing.
            if (ai.searchCoroutine != null || !ai.searchForPlayers.inProgress)
            {
                ai.StopSearch(ai.searchForPlayers, false);
                ai.searchForPlayers.inProgress = true;
            }
        }

        /// <summary>
        /// Every squad-driven destination goes through TakeControl first, so the bird's own search
        /// can't overwrite it.
        /// </summary>
        private static void MoveTo(SquadBird bird, Vector3 position)
        {
            TakeControl(bird);
            bird.Ai.SetDestinationToPosition(position);
        }

        /// <summary>
        /// Steering to its own current position holds the bird where it is while keeping the squad
        /// in control of it.
        /// </summary>
        private static void StandStill(SquadBird bird)
        {
            MoveTo(bird, bird.Position);
        }

        /// <summary>
        /// Multiplies the base step speed captured at hatch, so repeated calls never compound. It
        /// is skipped while fallen because UpdateFalls sets the step speed then.
        /// </summary>
        private static void SetPace(SquadBird bird, float multiplier)
        {
            if (!bird.Fallen)
            {
                bird.Ai.stepMovementSpeed = bird.BaseStepMovementSpeed * multiplier;
            }
        }

        // Hand the birds back with sane values - RadMech's own search logic keeps
        // running from here on.
        private void ReleaseSquad()
        {
            // Runs in OnDestroy on every copy, but only the server's squad owner has birds listed.
            // The search flag is cleared only in the state TakeControl leaves behind.
            foreach (SquadBird bird in birds)
            {
                if (bird.Alive)
                {
                    RadMechAI ai = bird.Ai;
                    if (ai.searchCoroutine == null && ai.searchForPlayers.inProgress)
                    {
                        // let the bird start its own search again
                        ai.searchForPlayers.inProgress = false;
                    }
                    ai.stepMovementSpeed = bird.BaseStepMovementSpeed;
                    ai.timeToTakeStep = bird.BaseTimeToTakeStep;
                }
            }
            birds.Clear();
        }

        /// <summary>
        /// The round manager reports success through a flag read right after the call, not through
        /// the returned point.
        /// </summary>
        private static Vector3 SnapToNavMesh(Vector3 position, float radius, Vector3 fallback, int areaMask)
        {
            Vector3 snapped = RoundManager.Instance.GetNavMeshPosition(position, default, radius, areaMask);
            return RoundManager.Instance.GotNavMeshPositionResult ? snapped : fallback;
        }

        /// <summary>
        /// Ignores height, so slopes and stairs don't count against arrival and spacing checks.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// True when an upward 60-unit ray, starting 9.62 units above the position, hits nothing on
        /// the colliders, room and default mask. Take-off needs it for the leader and for each bird
        /// that flies.
        /// </summary>
        private static bool HasOpenSky(Vector3 position)
        {
            return !Physics.Raycast(position + Vector3.up * 9.62f, Vector3.up, 60f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// The bird's own AI nodes when it has any, otherwise the round's outside nodes.
        /// </summary>
        private static GameObject[] NodesFor(SquadBird bird)
        {
            GameObject[] nodes = bird.Ai.allAINodes;
            return nodes != null && nodes.Length > 0 ? nodes : RoundManager.Instance.outsideAINodes;
        }

        // ---- Forming up in the cube ----

        private void TickFormingUp()
        {
            // The leader walks to the anchor and the others to their slots around it, all facing
            // the tip's heading. A bird counts as settled within 3.5 flat units of its spot.
            Quaternion facing = Quaternion.Euler(0f, formationYaw, 0f);
            bool allSettled = true;
            foreach (SquadBird bird in birds)
            {
                // Birds still in their nest animation hold the squad back. Grounded birds in
                // another behaviour state are skipped without holding it back.
                if (!bird.ReadyOnGround)
                {
                    // a bird still climbing out of its nest holds the squad back
                    if (!bird.Ai.ventAnimationFinished)
                    {
                        allSettled = false;
                    }
                    continue;
                }
                // A fallen bird that can't walk neither moves nor blocks the start of the march.
                if (bird.Fallen && !keepWalkingWhileFallen)
                {
                    continue;          // it can't walk - the squad marches without it
                }
                Vector3 desired = bird == leader
                    ? formUpAnchor
                    : SnapToNavMesh(formUpAnchor + facing * bird.SlotOffset, 6f, formUpAnchor, -1);
                SetPace(bird, 1f);
                MoveTo(bird, desired);
                if (FlatDistance(bird.Position, desired) > 3.5f)
                {
                    allSettled = false;
                }
            }

            if (allSettled || Time.time - modeStartTime > maxFormUpTime)
            {
                // start marching along the tip's own facing
                EnterMarching(true);
            }
        }

        /// <summary>
        /// Clears flight, rampage and alert leftovers on every bird so the next modes start fresh,
        /// and schedules the first flight. Passing false takes the leader's current heading as the
        /// block's heading.
        /// </summary>
        private void EnterMarching(bool keepFormationYaw)
        {
            SetMode(SquadMode.Marching);
            hasWaypoint = false;
            sharedThreat = null;
            foreach (SquadBird bird in birds)
            {
                bird.ClearFlight();
                bird.HasRampageTarget = false;
                bird.DivertedToThreat = false;
            }
            if (!keepFormationYaw && leader != null)
            {
                formationYaw = leader.Ai.transform.eulerAngles.y;
            }
            nextFlightTime = Time.time + Random.Range(minTimeBetweenFlights, Mathf.Max(minTimeBetweenFlights, maxTimeBetweenFlights));
        }

        // ---- Marching: the leader wanders, the block follows in the cube ----

        private void TickMarching()
        {
            // the leader walks AND keeps turning - so does the block, so turns read as
            // the whole squad swinging together
            if (leader.ReadyOnGround)
            {
                // A fallen leader stops unless keepWalkingWhileFallen is set, but the block still
                // turns toward its heading and keeps its slots around it.
                if (!leader.Fallen || keepWalkingWhileFallen)
                {
                    // A new spot is picked on first use, within 8 flat units of arrival, or once
                    // waypointTimeout runs out.
                    if (!hasWaypoint || FlatDistance(leader.Position, waypoint) < 8f || Time.time > waypointDeadline)
                    {
                        PickWaypoint();
                    }
                    SetPace(leader, leaderPace);
                    MoveTo(leader, waypoint);
                }
            }

            // The block eases toward the leader's heading instead of snapping to it: at 40 degrees
            // per second, a 90-degree leader turn takes about 2.3 seconds to follow.
            formationYaw = Mathf.MoveTowardsAngle(formationYaw, leader.Ai.transform.eulerAngles.y,
                formationTurnSpeed * TickInterval);
            Quaternion facing = Quaternion.Euler(0f, formationYaw, 0f);

            foreach (SquadBird bird in birds)
            {
                if (bird == leader || !bird.ReadyOnGround)
                {
                    continue;
                }
                if (bird.Fallen && !keepWalkingWhileFallen)
                {
                    continue;          // stays where it fell - the block marches on around it
                }
                // Each slot is placed around the leader's live position in the block's eased
                // heading and snapped within 6 units, falling back to the leader's own spot.
                Vector3 desired = SnapToNavMesh(leader.Position + facing * bird.SlotOffset, 6f, leader.Position, -1);
                // Example: with spacing 9, a bird more than 13.5 flat units from its slot walks at
                // catchUpSpeed.
                bool lagging = FlatDistance(bird.Position, desired) > formationSpacing * 1.5f;
                SetPace(bird, lagging ? catchUpSpeed : 1f);
                MoveTo(bird, desired);
            }

            RollMarchingFalls();

            if (groupFlights && Time.time >= nextFlightTime)
            {
                TryStartGroupFlight();
            }
        }

        // Random map node the leader can path to, preferably at least
        // minWaypointDistance away.
        private void PickWaypoint()
        {
            // Up to 12 tries. The first 9 skip nodes nearer than minWaypointDistance, the last 3
            // accept any distance, and a node is taken only when the leader's destination call
            // accepts it. If all tries fail, a random node is used without a check, and with no
            // nodes at all the leader's current spot.
            GameObject[] nodes = NodesFor(leader);
            hasWaypoint = true;
            waypointDeadline = Time.time + waypointTimeout;
            if (nodes == null || nodes.Length == 0)
            {
                waypoint = leader.Position;
                return;
            }
            for (int attempt = 0; attempt < 12; attempt++)
            {
                GameObject node = nodes[Random.Range(0, nodes.Length)];
                if (node == null)
                {
                    continue;
                }
                Vector3 candidate = node.transform.position;
                if (attempt < 9 && FlatDistance(candidate, leader.Position) < minWaypointDistance)
                {
                    continue;
                }
                if (leader.Ai.SetDestinationToPosition(candidate, true))
                {
                    waypoint = candidate;
                    return;
                }
            }
            GameObject fallback = nodes[Random.Range(0, nodes.Length)];
            waypoint = fallback != null ? fallback.transform.position : leader.Position;
        }

        // ---- Whole-squad group flight ----

        private void TryStartGroupFlight()
        {
            // The normal interval is rolled first, then cut to 5 s if the leader can't take off or
            // 10 s if no landing spot is found, so a failed attempt retries soon.
            nextFlightTime = Time.time + Random.Range(minTimeBetweenFlights, Mathf.Max(minTimeBetweenFlights, maxTimeBetweenFlights));
            if (!leader.ReadyOnGround || leader.Fallen || !HasOpenSky(leader.Position))
            {
                nextFlightTime = Time.time + 5f;      // try again soon instead of a whole interval
                return;
            }
            if (!TryPickFlightTarget(out Vector3 target))
            {
                nextFlightTime = Time.time + 10f;
                return;
            }

            Vector3 towardsTarget = target - leader.Position;
            towardsTarget.y = 0f;
            // A target less than 1 unit away has no usable direction, so the current block heading
            // is kept.
            flightYaw = towardsTarget.sqrMagnitude > 1f
                ? Quaternion.LookRotation(towardsTarget).eulerAngles.y : formationYaw;
            flightDivedOnPlayer = false;

            Quaternion facing = Quaternion.Euler(0f, flightYaw, 0f);
            int airborne = 0;
            foreach (SquadBird bird in birds)
            {
                bird.ClearFlight();
                // Every bird gets a landing slot, even one that can't take off; that one walks
                // there during TickFlying.
                bird.Landing = bird == leader
                    ? target
                    : SnapToNavMesh(target + facing * bird.SlotOffset, 8f, target, LandingAreaMask);
                if (bird.ReadyOnGround && !bird.Fallen && HasOpenSky(bird.Position))
                {
                    bird.Flying = true;
                    // Example: at 3, each flying bird has a 3% chance to drop, 1.5 to 4 seconds
                    // after it first reaches the sky.
                    bird.DropDuringFlight = Random.Range(0f, 100f) < fallChancePerFlight;
                    bird.DropDelay = Random.Range(1.5f, 4f);
                    // Base step speed is restored so that leader pace or catch-up speed doesn't
                    // carry into the flight.
                    bird.Ai.stepMovementSpeed = bird.BaseStepMovementSpeed;
                    // Behaviour state 2 is the state this component treats as flying everywhere
                    // else.
                    bird.Ai.SwitchToBehaviourState(2);
                    airborne++;
                }
            }
            SetMode(SquadMode.Flying);
            Plugin.Log.LogInfo($"Marching Birds: squad taking off ({airborne} flying).");
        }

        /// <summary>
        /// Up to 15 tries. The first 12 need minFlightDistance, any node with something within 15
        /// units overhead is rejected, and the rest must snap to a landing navmesh point within 10
        /// units.
        /// </summary>
        private bool TryPickFlightTarget(out Vector3 target)
        {
            GameObject[] nodes = NodesFor(leader);
            target = Vector3.zero;
            if (nodes == null || nodes.Length == 0)
            {
                return false;
            }
            for (int attempt = 0; attempt < 15; attempt++)
            {
                GameObject node = nodes[Random.Range(0, nodes.Length)];
                if (node == null)
                {
                    continue;
                }
                Vector3 candidate = node.transform.position;
                if (attempt < 12 && FlatDistance(candidate, leader.Position) < minFlightDistance)
                {
                    continue;
                }
                if (Physics.Raycast(candidate, Vector3.up, 15f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                {
                    continue;          // something overhead - no landing there
                }
                Vector3 snapped = RoundManager.Instance.GetNavMeshPosition(candidate, default, 10f, LandingAreaMask);
                if (RoundManager.Instance.GotNavMeshPositionResult)
                {
                    target = snapped;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Grounded birds that didn't take off walk to their landing spots. Each flyer is
        /// redirected to its own landing on its first tick in the sky and can spot players on later
        /// ticks. The flight ends when no bird is in state 2 any more, or after 90 seconds.
        /// </summary>
        private void TickFlying()
        {
            bool anyoneAirborne = false;
            foreach (SquadBird bird in birds)
            {
                if (!bird.Flying)
                {
                    if (bird.ReadyOnGround && (!bird.Fallen || keepWalkingWhileFallen))
                    {
                        SetPace(bird, catchUpSpeed);
                        MoveTo(bird, bird.Landing);
                    }
                    continue;
                }

                // A bird that has left state 2 has landed, so it stops counting as airborne.
                if (bird.Ai.currentBehaviourStateIndex != 2)
                {
                    bird.Flying = false;   // back on the ground - walks the rest of the way
                    continue;
                }
                anyoneAirborne = true;

                // Redirects, spotting and drop timing all wait until the bird is actually in the
                // sky.
                if (!RadMechInternals.InSky(bird.Ai))
                {
                    continue;
                }
                if (bird.InSkySince < 0f)
                {
                    bird.InSkySince = Time.time;
                }
                if (!bird.Redirected)
                {
                    bird.Ai.ChangeFlightLandingPosition(bird.Landing);
                    bird.Redirected = true;
                }
                else if (!flightDivedOnPlayer && !bird.Dropped && TrySpotPlayerFromAir(bird, out Vector3 ground))
                {
                    DiveSquadAt(ground);
                }

                // chance to drop out of the sky and fall over where it lands
                if (bird.DropDuringFlight && !bird.Dropped && Time.time - bird.InSkySince > bird.DropDelay)
                {
                    DropOutOfSky(bird);
                }
            }

            if (!anyoneAirborne || Time.time - modeStartTime > 90f)
            {
                formationYaw = flightYaw;
                EnterMarching(true);   // the whole squad headed one way - the block keeps that direction
            }
        }

        /// <summary>
        /// Only controlled, living players are checked. A player counts when the bird's
        /// line-of-sight check from its flying eye passes, their visibility is at least 0.8, and
        /// ground lies within 7 units below them; that ground point becomes the dive target, and
        /// the first such player wins.
        /// </summary>
        private static bool TrySpotPlayerFromAir(SquadBird bird, out Vector3 ground)
        {
            ground = Vector3.zero;
            RadMechAI ai = bird.Ai;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                {
                    continue;
                }
                if (!ai.CheckLineOfSightForPosition(player.transform.position, 35f, 120, -1f, ai.flyingModeEye))
                {
                    continue;
                }
                if (((IVisibleThreat)player).GetVisibility() < 0.8f)
                {
                    continue;
                }
                if (Physics.Raycast(player.transform.position, Vector3.down, out RaycastHit hit, 7f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                {
                    ground = hit.point;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Slot offsets shrink to 0.6 for a tighter landing: (9, 0, −12.375) becomes (5.4, 0,
        /// −7.425). Flyers not yet in the sky get Redirected cleared, so TickFlying sends them to
        /// the new spot once they get there.
        /// </summary>
        private void DiveSquadAt(Vector3 point)
        {
            flightDivedOnPlayer = true;
            Quaternion facing = Quaternion.Euler(0f, flightYaw, 0f);
            foreach (SquadBird bird in birds)
            {
                if (!bird.Flying || bird.Dropped)
                {
                    continue;
                }
                bird.Landing = SnapToNavMesh(point + facing * (bird.SlotOffset * 0.6f), 8f, point, LandingAreaMask);
                if (RadMechInternals.InSky(bird.Ai))
                {
                    bird.Ai.ChangeFlightLandingPosition(bird.Landing);
                    bird.Redirected = true;
                }
                else
                {
                    bird.Redirected = false;
                }
            }
            Plugin.Log.LogInfo("Marching Birds: a bird spotted a player from the air - the squad is diving on them.");
        }

        /// <summary>
        /// Dropped is set before the checks, so a failed navmesh lookup is not retried and the bird
        /// lands where it was already headed. Otherwise it comes down straight below, and the real
        /// fall starts once it is grounded.
        /// </summary>
        private void DropOutOfSky(SquadBird bird)
        {
            bird.Dropped = true;
            Vector3 below = bird.Position;
            if (Physics.Raycast(bird.Position + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 300f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                below = hit.point;
            }
            Vector3 landing = RoundManager.Instance.GetNavMeshPosition(below, default, 8f, LandingAreaMask);
            if (!RoundManager.Instance.GotNavMeshPositionResult)
            {
                return;
            }
            bird.Landing = landing;
            bird.Ai.ChangeFlightLandingPosition(landing);
            bird.FallAfterLanding = true;
            // A tilt of 0 only speeds up the legs on clients while in the air; StartFall sends the
            // real tilt after landing.
            SetBirdFallenClientRpc(bird.Ai.NetworkObject, true, 0f, walkAnimationSpeed);
        }

        // ---- Rare malfunction ----

        private void RollMarchingFalls()
        {
            // The per-minute percent is spread over ticks. At 1%, each 0.2 s tick rolls 0.01 × 0.2
            // / 60 ≈ 0.0000333, and 300 ticks add up to about 1% a minute.
            if (fallChancePerMinute <= 0f)
            {
                return;
            }
            float chancePerTick = fallChancePerMinute / 100f * (TickInterval / 60f);
            foreach (SquadBird bird in birds)
            {
                if (!bird.Fallen && bird.ReadyOnGround && Random.value < chancePerTick)
                {
                    StartFall(bird);
                }
            }
        }

        /// <summary>
        /// FallAfterLanding is cleared first, even when the bird is already fallen or dead, so a
        /// pending landing fall never fires twice.
        /// </summary>
        private void StartFall(SquadBird bird)
        {
            bird.FallAfterLanding = false;
            if (bird.Fallen || !bird.Alive)
            {
                return;
            }
            bird.Fallen = true;
            bird.FallEndTime = Time.time + Random.Range(minFallTime, Mathf.Max(minFallTime, maxFallTime));
            // The sign picks which side it tips to; every client gets the same signed value.
            bird.FallTilt = fallTiltAngle * (Random.value < 0.5f ? -1f : 1f);
            SetBirdFallenClientRpc(bird.Ai.NetworkObject, true, bird.FallTilt, walkAnimationSpeed);
        }

        /// <summary>
        /// Starts pending landing falls, ends falls that have timed out or whose bird left
        /// behaviour state 0 (chasing or flying), and keeps the step timing of the rest sped up
        /// every tick.
        /// </summary>
        private void UpdateFalls()
        {
            foreach (SquadBird bird in birds)
            {
                if (bird.FallAfterLanding && !bird.Fallen && bird.ReadyOnGround)
                {
                    StartFall(bird);
                }
                if (!bird.Fallen)
                {
                    continue;
                }
                RadMechAI ai = bird.Ai;
                if (Time.time >= bird.FallEndTime || ai.currentBehaviourStateIndex != 0)
                {
                    EndFall(bird);
                    continue;
                }
                // Example: at 10, a base step time of 1 becomes 0.1 and the 0.7 step gap becomes
                // 0.07.
                ai.timeToTakeStep = bird.BaseTimeToTakeStep / walkAnimationSpeed;
                ai.timeBetweenSteps = VanillaRoamStepGap / walkAnimationSpeed;
                if (keepWalkingWhileFallen)
                {
                    ai.stepMovementSpeed = bird.BaseStepMovementSpeed;
                }
                else
                {
                    ai.stepMovementSpeed = 0f;
                    if (bird.ReadyOnGround)
                    {
                        StandStill(bird);
                    }
                }
            }
        }

        /// <summary>
        /// Restores the base step values and tells clients to stand the bird up. It does nothing
        /// for a bird that was neither fallen nor waiting to fall, which lets EnterAlert call it on
        /// every bird.
        /// </summary>
        private void EndFall(SquadBird bird)
        {
            bool wasFalling = bird.Fallen || bird.FallAfterLanding;
            bird.Fallen = false;
            bird.FallAfterLanding = false;
            if (!wasFalling || !bird.Alive)
            {
                return;
            }
            RadMechAI ai = bird.Ai;
            ai.timeToTakeStep = bird.BaseTimeToTakeStep;
            ai.stepMovementSpeed = bird.BaseStepMovementSpeed;
            if (ai.currentBehaviourStateIndex == 0)
            {
                // The step gap is reset only in state 0, so a bird already chasing or flying keeps
                // the gap its own state set.
                ai.timeBetweenSteps = VanillaRoamStepGap;
            }
            SetBirdFallenClientRpc(ai.NetworkObject, false, 0f, 1f);
        }

        // ---- Alert: a bird saw the player, the squad finds out and acts on it ----

        private static bool IsGone(IVisibleThreat threat)
        {
            // A destroyed Unity object compares equal to null through its overloaded operator even
            // though the reference isn't null, which the second check catches.
            if (threat == null)
            {
                return true;
            }
            if (threat is Object unityObject && unityObject == null)
            {
                return true;
            }
            return threat.IsThreatDead();
        }

        private static IVisibleThreat TargetOf(SquadBird bird)
        {
            // Null when the bird has no targeted threat record.
            return bird.Ai.targetedThreat == null ? null : bird.Ai.targetedThreat.threatScript;
        }

        // A bird chasing a player; one that can actually see them is preferred.
        private bool TryFindSpotter(out SquadBird spotter)
        {
            spotter = null;
            foreach (SquadBird bird in birds)
            {
                // State 1 is the targeting state; only live targets of player type count.
                if (bird.Ai.currentBehaviourStateIndex != 1)
                {
                    continue;
                }
                IVisibleThreat threat = TargetOf(bird);
                if (IsGone(threat) || threat.type != ThreatType.Player)
                {
                    continue;
                }
                if (RadMechInternals.HasLineOfSight(bird.Ai))
                {
                    spotter = bird;
                    return true;
                }
                if (spotter == null)
                {
                    spotter = bird;
                }
            }
            return spotter != null;
        }

        /// <summary>
        /// TryFindSpotter has already ruled out a gone threat, so reading its transform here is
        /// sound. EndFall brings every fallen bird up so the whole squad can respond.
        /// </summary>
        private void EnterAlert(SquadBird spotter)
        {
            sharedThreat = TargetOf(spotter);
            sharedThreatPosition = sharedThreat.GetThreatTransform().position;
            lastSquadSightTime = Time.time;
            foreach (SquadBird bird in birds)
            {
                bird.DivertedToThreat = false;
                EndFall(bird);
            }
            SetMode(SquadMode.Alert);
            Plugin.Log.LogInfo("Marching Birds: a bird spotted a player - the whole squad knows where they are.");
        }

        private void TickAlert()
        {
            // The shared target only switches to one a bird can see right now, so a squad chasing
            // one player isn't pulled away by a bird blindly targeting another.
            if (TryFindSpotter(out SquadBird spotter) && RadMechInternals.HasLineOfSight(spotter.Ai))
            {
                sharedThreat = TargetOf(spotter);
            }
            if (IsGone(sharedThreat))
            {
                EnterRampage();
                return;
            }

            Transform threatTransform = sharedThreat.GetThreatTransform();
            bool someoneSees = false;
            foreach (SquadBird bird in birds)
            {
                if (bird.Ai.currentBehaviourStateIndex == 1 && TargetOf(bird) == sharedThreat
                    && RadMechInternals.HasLineOfSight(bird.Ai))
                {
                    someoneSees = true;
                    break;
                }
            }
            if (someoneSees)
            {
                lastSquadSightTime = Time.time;
                sharedThreatPosition = threatTransform.position;
            }
            else if (Time.time - lastSquadSightTime > loseSightTime)
            {
                EnterRampage();
                return;
            }

            foreach (SquadBird bird in birds)
            {
                RadMechAI ai = bird.Ai;
                switch (ai.currentBehaviourStateIndex)
                {
                    case 2:
                        // flying: land somewhere near the player, once
                        if (!bird.DivertedToThreat && RadMechInternals.InSky(ai))
                        {
                            // Example: each flying bird lands 8 to 16 units from the last seen
                            // position, in a random direction.
                            Vector2 offset = Random.insideUnitCircle.normalized * Random.Range(8f, 16f);
                            Vector3 near = sharedThreatPosition + new Vector3(offset.x, 0f, offset.y);
                            ai.ChangeFlightLandingPosition(SnapToNavMesh(near, 8f, sharedThreatPosition, LandingAreaMask));
                            bird.DivertedToThreat = true;
                        }
                        break;
                    // A grounded, ready bird gets the shared threat pushed onto it and is switched
                    // to targeting.
                    case 0:
                        if (bird.ReadyOnGround)
                        {
                            PushThreat(bird, threatTransform);
                        }
                        break;
                    case 1:
                        // Birds in a special animation, such as grabbing, are left alone until it
                        // ends.
                        if (ai.inSpecialAnimation)
                        {
                            break;
                        }
                        if (TargetOf(bird) != sharedThreat)
                        {
                            PushThreat(bird, threatTransform);
                        }
                        else if (someoneSees && !RadMechInternals.HasLineOfSight(ai))
                        {
                            // a squadmate still sees them - keep this one chasing
                            ai.targetedThreat.lastSeenPosition = sharedThreatPosition;
                            RadMechInternals.KeepChasing(ai);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Skips any threat without a NetworkObject, since the client rpc needs one. Otherwise it
        /// sets the target and state on the server, then mirrors them to clients with the last seen
        /// position.
        /// </summary>
        private void PushThreat(SquadBird bird, Transform threatTransform)
        {
            NetworkObject threatObject = threatTransform.GetComponent<NetworkObject>();
            if (threatObject == null)
            {
                return;
            }
            RadMechAI ai = bird.Ai;
            ai.stepMovementSpeed = bird.BaseStepMovementSpeed;
            ai.SetTargetedThreat(sharedThreat, sharedThreatPosition, Vector3.Distance(ai.eye.position, threatTransform.position));
            ai.focusedThreatTransform = threatTransform;
            ai.SwitchToBehaviourStateOnLocalClient(1);
            ai.SetTargetToThreatClientRpc(threatObject, sharedThreatPosition);
            // Only birds not already alerted are alerted, so the sirens aren't retriggered every
            // tick.
            if (alertWholeSquad && !ai.isAlerted)
            {
                ai.SetMechAlertedToThreat();
                ai.SetMechAlertedClientRpc();
            }
        }

        // ---- Rampage: lost the player entirely ----

        private void EnterRampage()
        {
            // Each bird gets its own heading: with 6 birds they start 60 degrees apart from a
            // random base, ±15 degrees each, and the first rocket comes 0.2 to 1.5 seconds in.
            SetMode(SquadMode.Rampage);
            rampageEndTime = Time.time + rampageDuration;
            sharedThreat = null;
            float baseYaw = Random.Range(0f, 360f);
            for (int i = 0; i < birds.Count; i++)
            {
                SquadBird bird = birds[i];
                bird.DivertedToThreat = false;
                bird.HasRampageTarget = false;
                // spread the squad out, a direction each
                bird.RampageYaw = baseYaw + 360f * i / birds.Count + Random.Range(-15f, 15f);
                bird.NextRocketTime = Time.time + Random.Range(0.2f, 1.5f);
                // Targeting birds are switched back to state 0, the only state in which
                // ReadyOnGround lets the squad steer them.
                if (bird.Ai.currentBehaviourStateIndex == 1 && !bird.Ai.inSpecialAnimation)
                {
                    bird.Ai.SwitchToBehaviourState(0);
                }
            }
            Plugin.Log.LogInfo("Marching Birds: lost the player - rampage!");
        }

        private void TickRampage()
        {
            // Returns to marching with the leader's current heading as the block's heading.
            if (Time.time >= rampageEndTime)
            {
                EnterMarching(false);
                return;
            }

            foreach (SquadBird bird in birds)
            {
                if (!bird.ReadyOnGround || bird.Fallen)
                {
                    continue;
                }
                // A new target is picked when there is none, on arrival within 5 flat units, or
                // after 15 seconds.
                if (!bird.HasRampageTarget || FlatDistance(bird.Position, bird.RampageTarget) < 5f || Time.time > bird.RampageRepickTime)
                {
                    PickRampageTarget(bird);
                }
                SetPace(bird, 1f);
                MoveTo(bird, bird.RampageTarget);

                if (Time.time >= bird.NextRocketTime)
                {
                    FireRampageRocket(bird);
                    bird.NextRocketTime = Time.time + Random.Range(minTimeBetweenRockets, Mathf.Max(minTimeBetweenRockets, maxTimeBetweenRockets));
                }
            }
        }

        /// <summary>
        /// Looks up a navmesh point rampageWalkDistance ahead and falls back to the best node in
        /// that direction. The heading then drifts ±45 degrees, so each walk bends a little from
        /// the last.
        /// </summary>
        private void PickRampageTarget(SquadBird bird)
        {
            Vector3 forward = Quaternion.Euler(0f, bird.RampageYaw, 0f) * Vector3.forward;
            Vector3 desired = RoundManager.Instance.GetNavMeshPosition(
                bird.Position + forward * rampageWalkDistance, default, 12f, -1);
            if (!RoundManager.Instance.GotNavMeshPositionResult)
            {
                desired = BestNodeInDirection(bird, forward);
            }
            bird.RampageTarget = desired;
            bird.HasRampageTarget = true;
            bird.RampageRepickTime = Time.time + 15f;
            bird.RampageYaw += Random.Range(-45f, 45f);   // the next walk turns a bit each time
        }

        /// <summary>
        /// Picks the node at least 10 flat units away whose direction is closest to the given one.
        /// The dot product goes from 1 ahead to −1 behind, so any far-enough node can win, even one
        /// behind, and with none the bird's own position is returned.
        /// </summary>
        private static Vector3 BestNodeInDirection(SquadBird bird, Vector3 direction)
        {
            Vector3 best = bird.Position;
            float bestDot = float.MinValue;
            GameObject[] nodes = NodesFor(bird);
            if (nodes == null)
            {
                return best;
            }
            foreach (GameObject node in nodes)
            {
                if (node == null)
                {
                    continue;
                }
                Vector3 toNode = node.transform.position - bird.Position;
                toNode.y = 0f;
                if (toNode.magnitude < 10f)
                {
                    continue;
                }
                float dot = Vector3.Dot(direction, toNode.normalized);
                if (dot > bestDot)
                {
                    bestDot = dot;
                    best = node.transform.position;
                }
            }
            return best;
        }

        /// <summary>
        /// Euler X is pitch, so a positive down angle tips the shot below level. ShootGun fires on
        /// the server, and the client rpc sends clients the same start and rotation.
        /// </summary>
        private void FireRampageRocket(SquadBird bird)
        {
            RadMechAI ai = bird.Ai;
            if (ai.gunPoint == null)
            {
                return;
            }
            // Example: with a spread of 50, a bird facing 90 degrees fires anywhere from 40 to 140
            // degrees.
            float yaw = ai.transform.eulerAngles.y + Random.Range(-rocketAimSpread, rocketAimSpread);
            float down = Random.Range(Mathf.Min(minRocketDownAngle, maxRocketDownAngle), Mathf.Max(minRocketDownAngle, maxRocketDownAngle));
            Vector3 rotation = new Vector3(down, yaw, 0f);
            Vector3 start = ai.gunPoint.position;
            ai.ShootGun(start, rotation);
            ai.ShootGunClientRpc(start, rotation);
        }
    }
}
