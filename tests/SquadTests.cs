/*
 * Simulates Old Bird squads on a stub host. Each test loads the plugin and spawns one bird, whose
 * MarchingBirds settings drive hatching, formation, group flights, falls and rampages. Simulated
 * time is advanced with Host.Run or Host.Step, and the tests check positions, behaviour states,
 * animator speed and the console log. The constructor turns off group flights and both fall
 * chances, so each test enables only what it checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Example;
using Stubs;
using SysaVex;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SquadTests : World
    {
        private readonly Moon moon;
        private readonly MarchingBirds settings;

        public SquadTests()
        {
            Moon.LoadPlugin();
            moon = new Moon();
            settings = moon.SquadSettings;
            settings.groupFlights = false;
            settings.fallChancePerMinute = 0f;
            settings.fallChancePerFlight = 0f;
        }

        /// <summary>
        /// Spawns the first bird at the origin and waits 11 s; the first test shows six nests after
        /// 1 s and their hatchlings by 11 s. Returns the bird that laid the nests.
        /// </summary>
        private RadMechAI Hatch()
        {
            RadMechAI first = moon.SpawnOldBird(Vector3.zero, 0f);
            Host.Run(11f);
            return first;
        }

        /// <summary>
        /// Fails with 'timed out' if the condition is still false after the given simulated
        /// seconds, 60 by default.
        /// </summary>
        private static void RunUntil(Func<bool> done, float seconds = 60f)
        {
            Assert.True(Moon.RunUntil(done, seconds), "timed out");
        }

        // How far the bird's model is tipped onto its side, either side.
        private static float Tilt(RadMechAI bird) => Math.Abs((bird.creatureAnimator.transform.localRotation.eulerAngles.z + 180f) % 360f - 180f);

        /// <summary>
        /// Counts literal matches; escaping keeps text such as '(7 flying)' from being read as a
        /// regex group.
        /// </summary>
        private static int Count(string log, string line) => Regex.Matches(log, Regex.Escape(line)).Count;

        // The followers as seen from the leader, in formation spacings: x across, rows back from the leader's gap.
        private HashSet<(int, int)> Block()
        {
            // The leader's gap grows with its scale: at spacing 4 and scale 3 it is 4*(0.5+1.5)=8,
            // so a follower at z=-8 falls in row 0 and one at z=-12 in row -1.
            float gap = settings.formationSpacing * (0.5f + 0.5f * Moon.Leader.transform.localScale.x);
            return Moon.FromLeader()
                .Select(o => ((int)Math.Round(o.x / settings.formationSpacing), (int)Math.Round((o.z + gap) / settings.formationSpacing)))
                .ToHashSet();
        }

        /// <summary>
        /// Three across and two rows deep: six cells with x from -1 to 1 in rows 0 and -1.
        /// </summary>
        private static readonly HashSet<(int, int)> Cube = new HashSet<(int, int)> { (-1, 0), (0, 0), (1, 0), (-1, -1), (0, -1), (1, -1) };

        [Fact]
        public void HatchesASquadWithAGiantLeaderOutOfATriangleOfNests()
        {
            RadMechAI first = moon.SpawnOldBird(Vector3.zero, 0f);
            Host.Run(1f);
            // After one second there are six nests, all at least 10 m behind the spawn point along
            // z.
            Assert.Equal(6, Moon.Nests.Length);
            Assert.All(Moon.Nests, nest => Assert.True(nest.transform.position.z <= -10f));

            Host.Run(10f);

            RadMechAI[] hatched = Moon.Birds.Where(b => b != first).ToArray();
            Assert.Equal(6, hatched.Length);
            Assert.All(hatched, bird => Assert.True(bird.GetComponent<MarchingBirds>().spawnedBySquad));
            // Exactly one bird, the leader, is scaled above 1, and its scale stays within the
            // configured leader size range.
            Assert.Single(Moon.Birds, bird => bird.transform.localScale.x > 1f);
            Assert.InRange(Moon.Leader.transform.localScale.x, settings.minLeaderSize, settings.maxLeaderSize);
            Assert.Empty(Moon.Nests);
            // Counted rather than just found, so a second hatch message would fail the test.
            Assert.Equal(1, Count(Log.ToString(), "hatched a squad of 6"));
        }

        [Fact]
        public void AnUnknownBirdNameHatchesNothing()
        {
            settings.birdEnemyName = "RadMechh";
            Hatch();

            Assert.Single(Moon.Birds);
            Assert.Empty(Moon.Nests);
            Assert.Contains("no Old Bird EnemyType named 'RadMechh' is loaded", Log.ToString());
        }

        [Fact]
        public void FormsTheCubeBehindTheLeaderAndMarchesToItsWaypoint()
        {
            Hatch();
            RunUntil(() => Block().SetEquals(Cube));

            Vector3 start = Moon.Leader.transform.position;
            Vector3 waypoint = Moon.Leader.destination;
            // The leader's destination must be one of the round's outside AI nodes.
            Assert.Contains(moon.RoundManager.outsideAINodes, node => node.transform.position.Equals(waypoint));
            Host.Run(5f);
            // After 5 s it must be at least 15 m closer, with the cube still intact.
            Assert.True(Vector3.Distance(Moon.Leader.transform.position, waypoint) < Vector3.Distance(start, waypoint) - 15f);
            Assert.Equal(Cube, Block());
        }

        [Fact]
        public void FliesTogetherLandsAsABlockAndMarchesOn()
        {
            settings.groupFlights = true;
            settings.minTimeBetweenFlights = 5f;
            settings.maxTimeBetweenFlights = 5f;
            Hatch();
            // With flights every 5 s, all seven birds must be in behaviour state 2 together once
            // any bird flies.
            RunUntil(() => Moon.AnyFlying);
            Assert.All(Moon.Birds, bird => Assert.Equal(2, bird.currentBehaviourStateIndex));
            Assert.Contains("squad taking off (7 flying)", Log.ToString());

            RunUntil(() => Moon.Birds.All(b => b.currentBehaviourStateIndex == 0));
            // After landing, the leader stands within 0.1 m of an outside AI node and the
            // followers are back in the cube.
            Assert.Contains(moon.RoundManager.outsideAINodes, node => Vector3.Distance(node.transform.position, Moon.Leader.transform.position) < 0.1f);
            Assert.Equal(Cube, Block());

            RunUntil(() => Moon.AnyFlying);
            // A second take-off shows the squad marches on and flies again.
            Assert.Equal(2, Count(Log.ToString(), "squad taking off"));
        }

        [Fact]
        public void APlayerSeenFromTheAirIsDivedOn()
        {
            settings.groupFlights = true;
            Hatch();
            RunUntil(() => Moon.AnyFlying, 120f);
            Vector3 player = Moon.Ahead(Moon.Leader.transform, 30f, 30f);
            moon.Player.transform.position = player;

            // The dive has ended once no bird is left in state 2; every bird must then be within
            // 20 m of the player.
            RunUntil(() => Moon.Birds.All(b => b.currentBehaviourStateIndex != 2));

            Assert.Contains("spotted a player from the air", Log.ToString());
            Assert.All(Moon.Birds, bird => Assert.True(Vector3.Distance(bird.transform.position, player) < 20f));
        }

        [Fact]
        public void ABirdMayDropOutOfTheSkyAndFallOverWhereItLands()
        {
            settings.groupFlights = true;
            settings.fallChancePerFlight = 100f;
            Hatch();
            RunUntil(() => Moon.AnyFlying, 120f);
            Host.Run(2.5f);
            // At 2.5 s into the flight no bird has dropped yet: every animator still runs at speed
            // 1.
            Assert.All(Moon.Birds, bird => Assert.Equal(1f, bird.creatureAnimator.speed));

            // where each bird was and was headed, up to the frame one drops
            Dictionary<RadMechAI, (Vector3 position, Vector3 landing)> flying = null;
            RunUntil(() =>
            {
                bool anyDropped = Moon.Birds.Any(b => b.creatureAnimator.speed > 1f);
                // A new snapshot is taken on each check until a drop is seen; that last check
                // keeps the old one, so the dictionary holds the step before the drop.
                flying = anyDropped ? flying : Moon.Birds.ToDictionary(b => b, b => (b.transform.position, RadMechInternals.LandingPosition(b)));
                return anyDropped;
            });
            RadMechAI dropped = Moon.Birds.First(b => b.creatureAnimator.speed > 1f);
            Vector3 droppedAt = flying[dropped].position;
            // The bird dropped from above 20 m and must land straight below that point, within 1
            // m, and more than 5 m from its planned landing.
            Assert.True(droppedAt.y > 20f);
            Assert.True(Vector3.Distance(dropped.transform.position, new Vector3(droppedAt.x, 0f, droppedAt.z)) < 1f);
            Assert.True(Vector3.Distance(dropped.transform.position, flying[dropped].landing) > 5f);

            RunUntil(() => dropped.currentBehaviourStateIndex == 0);
            Host.Run(0.5f);
            Assert.Equal(settings.walkAnimationSpeed, dropped.creatureAnimator.speed);
            // Once landed, it walks at the walk animation speed and lies tilted by the fall angle,
            // to one decimal place.
            Assert.Equal(settings.fallTiltAngle, Tilt(dropped), 1);
        }

        // The player steps out 55 m ahead of the marching leader: only the leader sees them.
        private void PlayerAheadOfTheLeader()
        {
            moon.Player.transform.position = Moon.Ahead(Moon.Leader.transform, 0f, 55f);
            // Waits for the leader to enter state 1, then 0.3 s more before the caller checks the
            // followers.
            RunUntil(() => Moon.Leader.currentBehaviourStateIndex == 1);
            Host.Run(0.3f);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ABirdThatSeesThePlayerTellsTheSquad(bool alertWholeSquad)
        {
            settings.alertWholeSquad = alertWholeSquad;
            Hatch();
            RunUntil(() => Block().SetEquals(Cube));
            RadMechAI flyer = Moon.Birds.First(b => b != Moon.Leader);
            flyer.SwitchToBehaviourState(2);   // an Old Bird takes off by itself now and then
            // Waits until the flyer is in the sky, so the test covers a bird that is told about
            // the player in mid-flight.
            RunUntil(() => RadMechInternals.InSky(flyer));

            PlayerAheadOfTheLeader();

            RadMechAI[] told = Moon.Birds.Where(b => b != Moon.Leader && b != flyer).ToArray();
            // Every other follower targets the player; isAlerted follows the alertWholeSquad
            // setting in both cases.
            Assert.All(told, bird => Assert.Same(moon.Player, bird.targetedThreat.threatScript));
            Assert.All(told, bird => Assert.Equal(alertWholeSquad, bird.isAlerted));
            // The flyer's landing spot, flattened to ground level, must fall 1 to 24 m from the
            // player.
            Vector3 landing = RadMechInternals.LandingPosition(flyer) - moon.Player.transform.position;
            landing.y = 0f;
            Assert.InRange(landing.magnitude, 1f, 24f);

            // the leader still sees the player; a bird that doesn't keeps chasing where they are now
            RadMechAI blind = told.First(b => !RadMechInternals.HasLineOfSight(b));
            moon.Player.transform.position += new Vector3(3f, 0f, 0f);
            Host.Run(0.3f);
            // The blind follower stays in state 1. Its last-seen position follows the player's 3 m
            // move, even though it has no line of sight.
            Assert.Equal(1, blind.currentBehaviourStateIndex);
            Assert.False(RadMechInternals.HasLineOfSight(blind));
            Assert.Equal(moon.Player.transform.position, blind.targetedThreat.lastSeenPosition);
        }

        [Fact]
        public void LosingThePlayerStartsARampageOfRocketsThenTheSquadMarchesAgain()
        {
            settings.groupFlights = true;
            settings.minTimeBetweenFlights = 60f;
            settings.maxTimeBetweenFlights = 60f;
            Hatch();
            RunUntil(() => Block().SetEquals(Cube));
            PlayerAheadOfTheLeader();

            // the player goes into a shed, out of every bird's sight
            moon.Player.transform.position += new Vector3(0f, 0f, 20f);
            Moon.Shed(moon.Player.transform.position);
            float hidden = Time.time;
            RunUntil(() => Log.ToString().Contains("rampage!"));
            // The rampage must not begin until loseSightTime has passed since the player hid.
            Assert.True(Time.time - hidden >= settings.loseSightTime);

            // each rocket leaves a bird's gun point within the aim spread and the down angles
            float end = Time.time + settings.rampageDuration + 0.1f;
            int rockets = 0;
            // Gun points and headings are recorded before and after each step, because a rocket
            // may start from either. Only rockets new since the last step are checked.
            while (Time.time < end)
            {
                var before = Moon.Birds.Select(b => (b.gunPoint.position, b.transform.eulerAngles.y)).ToList();
                Host.Step();
                var after = Moon.Birds.Select(b => (b.gunPoint.position, b.transform.eulerAngles.y)).ToList();
                foreach (GameObject rocket in Moon.Missiles.Skip(rockets))
                {
                    var gun = before.Concat(after).First(g => Vector3.Distance(g.position, rocket.transform.position) < 1e-3f);
                    Vector3 angles = rocket.transform.eulerAngles;
                    // Yaw difference wrapped into -180..180: bird heading 350 and rocket 10 give
                    // (10-350+540)%360-180=20, which must be within the aim spread.
                    Assert.InRange(Math.Abs((angles.y - gun.y + 540f) % 360f - 180f), 0f, settings.rocketAimSpread + 0.01f);
                    Assert.InRange(angles.x, settings.minRocketDownAngle - 0.01f, settings.maxRocketDownAngle + 0.01f);
                }
                rockets = Moon.Missiles.Length;
            }
            Assert.True(rockets > 10);

            RunUntil(() => Moon.AnyFlying, 70f);
            // With flights 60 s apart, the squad takes off again after the rampage without firing
            // another rocket.
            Assert.Equal(rockets, Moon.Missiles.Length);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AFallenBirdRunsItsLegsLiesOnItsSideAndGetsUp(bool keepWalkingWhileFallen)
        {
            settings.fallChancePerMinute = 100f;
            settings.keepWalkingWhileFallen = keepWalkingWhileFallen;
            Hatch();
            RunUntil(() => Moon.Birds.Any(b => b.creatureAnimator.speed > 1f), 120f);
            RadMechAI fallen = Moon.Birds.First(b => b.creatureAnimator.speed > 1f);
            Transform model = fallen.creatureAnimator.transform;
            Host.Run(0.5f);

            Assert.Equal(settings.walkAnimationSpeed, fallen.creatureAnimator.speed);
            Assert.Equal(settings.fallTiltAngle, Tilt(fallen), 1);
            // The model is lowered in proportion to its tilt: offset times tilt over 90, so a 45
            // degree tilt gives half the fallenHeightOffset.
            Assert.Equal(settings.fallenHeightOffset * settings.fallTiltAngle / 90f, model.localPosition.y, 2);
            Vector3 lying = fallen.transform.position;
            Host.Run(1f);
            // A fallen bird moves more than 1 m in a second only when keepWalkingWhileFallen is
            // set.
            Assert.Equal(keepWalkingWhileFallen, Vector3.Distance(lying, fallen.transform.position) > 1f);

            // It must get up within maxFallTime plus one second, with animator speed, model height
            // and tilt restored and a positive step speed.
            RunUntil(() => fallen.creatureAnimator.speed == 1f && model.localPosition.y == 0f, settings.maxFallTime + 1f);
            Assert.Equal(0f, Tilt(fallen));
            Assert.True(fallen.stepMovementSpeed > 0f);
        }

        [Fact]
        public void DestroyingTheSquadsBirdHandsEveryBirdBack()
        {
            settings.fallChancePerMinute = 100f;
            RadMechAI first = Hatch();
            RunUntil(() => Moon.Birds.Any(b => b != first && b.creatureAnimator.speed > 1f), 120f);
            Host.Run(0.5f);
            // At least one follower is lying tilted when the first bird is destroyed, so the
            // hand-back must also undo a fall.
            Assert.Contains(Moon.Birds, bird => Tilt(bird) > 1f);

            UnityEngine.Object.Destroy(first.gameObject);

            // Only the six hatched birds remain. Each must show no player search in progress, step
            // speed 5, 0.5 s per step, animator speed 1 and an upright model at its local origin.
            Assert.Equal(6, Moon.Birds.Length);
            Assert.All(Moon.Birds, bird =>
            {
                Assert.False(bird.searchForPlayers.inProgress);
                Assert.Equal(5f, bird.stepMovementSpeed);
                Assert.Equal(0.5f, bird.timeToTakeStep);
                Assert.Equal(1f, bird.creatureAnimator.speed);
                Assert.Equal(0f, Tilt(bird));
                Assert.Equal(Vector3.zero, bird.creatureAnimator.transform.localPosition);
            });
        }

        [Fact]
        public void AFallForABirdNotSpawnedYetWaitsForItButNotForever()
        {
            MarchingBirds squad = moon.SpawnOldBird(Vector3.zero, 0f).GetComponent<MarchingBirds>();
            // The fall rpc is non-public, so it is invoked by reflection. The last argument is the
            // animator speed that the soon bird later shows.
            MethodInfo fallRpc = typeof(MarchingBirds).GetMethod("SetBirdFallenClientRpc", BindingFlags.Instance | BindingFlags.NonPublic);
            NetworkObject soon = UnityEngine.Object.Instantiate(moon.BirdType.enemyPrefab, Vector3.zero, default).GetComponent<NetworkObject>();
            NetworkObject late = UnityEngine.Object.Instantiate(moon.BirdType.enemyPrefab, Vector3.zero, default).GetComponent<NetworkObject>();
            // as a client's netcode delivers the server's rpc before its copy of the bird exists
            fallRpc.Invoke(squad, new object[] { (NetworkObjectReference)soon, true, 80f, 10f });
            fallRpc.Invoke(squad, new object[] { (NetworkObjectReference)late, true, 80f, 10f });
            Host.Step();
            // A bird that has not spawned yet is left unchanged.
            Assert.Equal(1f, soon.GetComponent<RadMechAI>().creatureAnimator.speed);

            soon.Spawn();
            Host.Step();
            // Once it spawns, the held fall is applied on the next step.
            Assert.Equal(10f, soon.GetComponent<RadMechAI>().creatureAnimator.speed);

            // Waiting 11 s before the second spawn shows that a held fall expires: late keeps
            // animator speed 1.
            Host.Run(11f);
            late.Spawn();
            Host.Step();
            Assert.Equal(1f, late.GetComponent<RadMechAI>().creatureAnimator.speed);
        }
    }
}
