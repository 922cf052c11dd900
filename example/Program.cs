/*
 * Runs a scripted sequence of ten numbered stages against the Moon helpers and the Host loop,
 * printing what changed after each. Stages 2 and 3 work on LethalLevelLoader content and a Scene
 * Replacer asset. From stage 4 on, one moon and its spawned squad carry over, and Host.Run and
 * Moon.RunUntil advance a shared clock. Each stage starts from the state the one before it left
 * behind, so reordering or removing a stage changes what the later ones see.
 */
using System;
using System.Linq;
using LethalLevelLoader;
using SceneReplacer;
using Stubs;
using SysaVex;
using UnityEditor;
using UnityEngine;

namespace Example
{
    // Plays the host: BepInEx, LethalLevelLoader, the Unity editor and the game, job by job, and
    // prints what SysaVex did. Its own log lines show as [Info   :    SysaVex].
    internal static class Program
    {
        private static void Main()
        {
            // UnityEngine.Random is seeded with 1 before anything draws from it, so any later
            // draws follow the same sequence on every run.
            UnityEngine.Random.InitState(1);
            Console.WriteLine("== 1. BepInEx loads the plug-in");
            Moon.LoadPlugin();

            Console.WriteLine("\n== 2. LethalLevelLoader loads two moons and a Scene Replacer in a bundle");
            Moon.AddLevel("220 Assurance", "Level2Assurance");
            Moon.AddLevel("56 Vow", "Level3Vow");
            // Only QuameliaAssurance joins the known scene names; QuameliaVow, named by the second
            // replacement below, does not.
            PatchedContent.AllLevelSceneNames.Add("QuameliaAssurance");   // from the scene bundle
            new AssetBundle("quamelia.lethalbundle", false, Moon.ReplacerAsset("Quamelia Scene Replacer",
                new SceneReplacement { originalSceneName = "Level2Assurance", replacementSceneName = "QuameliaAssurance" },
                new SceneReplacement { originalSceneName = "Level3Vow", replacementSceneName = "QuameliaVow" }));
            new AssetBundle("quameliascenes.lethalbundle", true);
            // The two dumps bracket FinishLoading, which fires OnFinishedProcessing and then
            // onSetupComplete, so any difference in a level's sceneName or selections comes from
            // handlers on those events.
            PrintLevels("before");
            Moon.FinishLoading();
            PrintLevels("after");

            Console.WriteLine("\n== 3. The editor: a scene and a cube dropped on a Scene Replacer entry");
            // The entry fills both drop slots: a SceneAsset for the original, and a plain
            // GameObject, not a scene, for the replacement, with replacementSceneName typed in by
            // hand.
            SceneReplacement entry = new SceneReplacement
            {
                dropOriginalSceneHere = new SceneAsset { name = "Level2Assurance" },
                replacementSceneName = "MyAssurance",
                dropReplacementSceneHere = new GameObject("Cube"),
            };
            // Sends OnValidate to the asset, as the editor does after an edit; the print then
            // shows the resulting names and, through Box, whether each slot was emptied.
            Host.Validate(Moon.ReplacerAsset("New Scene Replacer", entry));
            Console.WriteLine($"original: '{entry.originalSceneName}' (box {Box(entry.dropOriginalSceneHere)}), " +
                $"replacement: '{entry.replacementSceneName}' (box {Box(entry.dropReplacementSceneHere)})");

            Console.WriteLine("\n== 4. The game spawns an Old Bird that carries Marching Birds");
            Moon moon = new Moon();
            // These bounds go on the prefab's component before the spawn, so the spawned copy
            // carries them; equal bounds leave no range between them.
            moon.SquadSettings.minTimeBetweenFlights = 10f;
            moon.SquadSettings.maxTimeBetweenFlights = 10f;
            RadMechAI first = moon.SpawnOldBird(Vector3.zero, 0f);
            // This is the spawned bird's own MarchingBirds, so later changes go through it rather
            // than through the prefab's.
            MarchingBirds squad = first.GetComponent<MarchingBirds>();
            Host.Run(1f);
            // Nests are read one second in and printed with their positions; after nine more
            // seconds, at about t=10, the birds and the remaining nest count are printed.
            Console.WriteLine($"t={Time.time:0.0}: {Moon.Nests.Length} nests behind it: " + string.Join(" ", Moon.Nests.Select(n => n.transform.position)));
            Host.Run(9f);
            PrintBirds();
            Console.WriteLine($"nests left: {Moon.Nests.Length}");

            Console.WriteLine("\n== 5. It forms a cube behind the giant leader and marches after it, turning as a block");
            Host.Run(10f);
            PrintBirds();
            Host.Run(4f);
            PrintBirds();

            Console.WriteLine("\n== 6. Group flights: the block lands around a far node; a player under the next one is dived on");
            // Waits (up to 250 s each) for any bird to enter state 2, then for every bird to be
            // back in state 0, so one full group flight ends before the print.
            Moon.RunUntil(() => Moon.AnyFlying);
            Moon.RunUntil(() => Moon.Birds.All(b => b.currentBehaviourStateIndex == 0));
            PrintBirds();
            Moon.RunUntil(() => Moon.AnyFlying);
            // On the next flight the player stands 20 m right of and 40 m ahead of the leader for
            // 3 s, then leaves; the offsets printed are each bird's position minus that spot.
            Vector3 divePoint = Moon.Ahead(Moon.Leader.transform, 20f, 40f);
            moon.Player.transform.position = divePoint;
            Host.Run(3f);
            Vector3 shed = new Vector3(170f, 0f, -170f);
            moon.Player.transform.position = shed;   // ducks into a shed before they land
            Moon.RunUntil(() => Moon.Birds.All(b => b.currentBehaviourStateIndex == 0));
            Console.WriteLine($"t={Time.time:0.0}: landed around the spot the player stood on: " +
                string.Join(" ", Moon.Birds.Select(b => b.transform.position - divePoint)));

            Console.WriteLine("\n== 7. The player walks up to the squad: the leader sees them and tells the others");
            squad.minTimeBetweenFlights = 60f;   // no more flights from here on
            squad.maxTimeBetweenFlights = 60f;
            // The shed collider appears only now, at the spot where the player already stood
            // during the flight.
            Moon.Shed(shed);
            Host.Run(6f);
            // At 55 m ahead the player is inside the 60 m sight range that
            // CheckLineOfSightForPosition uses by default.
            moon.Player.transform.position = Moon.Ahead(Moon.Leader.transform, 0f, 55f);
            Moon.RunUntil(() => Moon.Birds.Any(b => b.currentBehaviourStateIndex == 1));
            // The extra half second gives the alert time to reach the other birds before their
            // states, targets and alerted flags are printed.
            Host.Run(0.5f);
            foreach (RadMechAI bird in Moon.Birds)
            {
                Console.WriteLine($"{Name(bird)}: state {bird.currentBehaviourStateIndex}, target " +
                    $"{bird.targetedThreat.threatScript.GetThreatTransform().gameObject.name}, alerted {bird.isAlerted}");
            }

            Console.WriteLine("\n== 8. The player hides in the shed: the squad rampages, then regroups");
            // Back inside the shed, the walls now block sight; the run waits for the first
            // missile, then lets the rampage last rampageDuration seconds.
            moon.Player.transform.position = shed;
            Moon.RunUntil(() => Moon.Missiles.Length > 0);
            Host.Run(squad.rampageDuration);
            Console.WriteLine($"t={Time.time:0.0}: {Moon.Missiles.Length} rockets, pitched " +
                $"{Moon.Missiles.Min(m => m.transform.eulerAngles.x):0}-{Moon.Missiles.Max(m => m.transform.eulerAngles.x):0} degrees down");
            Host.Run(25f);
            PrintBirds();

            Console.WriteLine("\n== 9. A malfunction: a bird falls over, its legs running, and gets up");
            // A fall is detected only by an animator speed above 1, which is the condition the
            // waits below test.
            squad.fallChancePerMinute = 100f;
            Moon.RunUntil(() => Moon.Birds.Any(b => b.creatureAnimator.speed > 1f));
            RadMechAI fallen = Moon.Birds.First(b => b.creatureAnimator.speed > 1f);
            Host.Run(0.5f);
            PrintFall(fallen);
            // The recovery wait needs exact values, speed back to 1 and the model at height 0, so
            // it ends only when both are fully restored.
            Moon.RunUntil(() => fallen.creatureAnimator.speed == 1f && fallen.creatureAnimator.transform.localPosition.y == 0f);
            PrintFall(fallen);

            Console.WriteLine("\n== 10. The squad's own bird is destroyed: the others get their values back");
            Moon.RunUntil(() => Moon.Birds.Any(b => b.creatureAnimator.speed > 1f));
            Host.Run(0.5f);
            PrintFall(Moon.Birds.First(b => b.creatureAnimator.speed > 1f));
            // The squad's own bird is destroyed while another bird may still be mid-fall; the loop
            // then prints the survivors' search flag, step values, animator speed and tilt.
            UnityEngine.Object.Destroy(first.gameObject);
            foreach (RadMechAI bird in Moon.Birds)
            {
                Console.WriteLine($"{Name(bird)}: search in progress {bird.searchForPlayers.inProgress}, step speed {bird.stepMovementSpeed}, " +
                    $"time to take step {bird.timeToTakeStep}, animator speed {bird.creatureAnimator.speed}, " +
                    $"model tilt {bird.creatureAnimator.transform.localRotation.eulerAngles.z:0}");
            }
        }

        /// <summary>
        /// The index is recomputed from Moon.Birds on every call, so a bird keeps its number only
        /// while the set and order of spawned birds stay the same.
        /// </summary>
        private static string Name(RadMechAI bird) => $"bird {Array.IndexOf(Moon.Birds, bird)}";

        private static void PrintFall(RadMechAI bird)
        {
            Transform model = bird.creatureAnimator.transform;
            Console.WriteLine($"t={Time.time:0.0}: {Name(bird)}: animator speed {bird.creatureAnimator.speed}, model tilt " +
                $"{model.localRotation.eulerAngles.z:0}, lifted {model.localPosition.y:0.00}, step speed {bird.stepMovementSpeed}");
        }

        private static void PrintBirds()
        {
            // The leader is the bird with the largest x scale; the others are printed as offsets
            // in its frame, with +z ahead of it.
            RadMechAI leader = Moon.Leader;
            Console.WriteLine($"t={Time.time:0.0}: leader at {leader.transform.position} facing {leader.transform.eulerAngles.y:0}, " +
                $"size {leader.transform.localScale.x:0.00}; the others from it: {string.Join(" ", Moon.FromLeader())}");
        }

        /// <summary>
        /// A null slot, meaning one that OnValidate cleared, reads "emptied".
        /// </summary>
        private static string Box(UnityEngine.Object slot) => slot == null ? "emptied" : "still full";

        private static void PrintLevels(string when)
        {
            foreach (ExtendedLevel level in PatchedContent.ExtendedLevels)
            {
                Console.WriteLine($"{when}: {level.SelectableLevel.PlanetName}: sceneName {level.SelectableLevel.sceneName}, " +
                    $"selections {string.Join(", ", level.SceneSelections.Select(s => s.Name))}");
            }
        }
    }
}
