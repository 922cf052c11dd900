using System.Linq;
using GameNetcodeStuff;
using LethalLevelLoader;
using SceneReplacer;
using Stubs;
using SysaVex;
using Unity.Netcode;
using UnityEngine;

namespace Example
{
    // The host's part: BepInEx loading the plug-in, LethalLevelLoader's content and events, and the
    // game's moon with an Old Bird prefab carrying MarchingBirds.
    internal class Moon
    {
        internal readonly RoundManager RoundManager;
        internal readonly PlayerControllerB Player;
        internal readonly EnemyType BirdType;
        // the prefab's own MarchingBirds: set its fields before a bird spawns
        internal readonly MarchingBirds SquadSettings;

        // BepInEx adds the plug-in to a GameObject at game start.
        internal static void LoadPlugin()
        {
            new GameObject("BepInEx_Manager").AddComponent<SysaVex.Plugin>();
        }

        // A moon LLL knows, on the scenes its bundles bring.
        internal static ExtendedLevel AddLevel(string planetName, params string[] scenes)
        {
            ExtendedLevel level = new ExtendedLevel { SelectableLevel = new SelectableLevel { PlanetName = planetName, sceneName = scenes[0] } };
            level.SceneSelections.AddRange(scenes.Select(scene => new StringWithRarity { Name = scene }));
            PatchedContent.ExtendedLevels.Add(level);
            PatchedContent.AllLevelSceneNames.AddRange(scenes);
            return level;
        }

        internal static SceneReplacerAsset ReplacerAsset(string name, params SceneReplacement[] replacements)
        {
            SceneReplacerAsset asset = new SceneReplacerAsset { name = name };
            asset.replacements.AddRange(replacements);
            return asset;
        }

        // LLL has processed the bundles, then finishes its setup.
        internal static void FinishLoading()
        {
            LethalBundleManager.OnFinishedProcessing.Invoke();
            LethalLevelLoader.Plugin.onSetupComplete?.Invoke();
        }

        // A host's network, flat ground with outside AI nodes 60 m apart, a player far off, and the
        // Old Bird type with its nest, both registered as network prefabs.
        internal Moon()
        {
            new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();

            GameObject ground = new GameObject("Ground");
            ground.AddComponent<BoxCollider>();
            ground.transform.position = new Vector3(0f, -1f, 0f);
            ground.transform.localScale = new Vector3(400f, 2f, 400f);

            GameObject systems = new GameObject("Systems");
            systems.AddComponent<StartOfRound>().collidersAndRoomMaskAndDefault = 1;   // the Default layer
            RoundManager = systems.AddComponent<RoundManager>();
            RoundManager.outsideAINodes = Enumerable.Range(0, 25)
                .Select(i => Child(null, "OutsideAINode", new Vector3((i % 5 - 2) * 60f, 0f, (i / 5 - 2) * 60f)).gameObject)
                .ToArray();

            GameObject player = new GameObject("Player");
            player.transform.position = new Vector3(0f, 0f, 1000f);
            Player = player.AddComponent<PlayerControllerB>();
            Player.isPlayerControlled = true;
            player.AddComponent<NetworkObject>().Spawn();
            StartOfRound.Instance.allPlayerScripts = new[] { Player };

            GameObject bird = new GameObject("RadMech");
            bird.AddComponent<NetworkObject>();
            RadMechAI ai = bird.AddComponent<RadMechAI>();
            ai.stepMovementSpeed = 5f;
            ai.timeToTakeStep = 0.5f;
            ai.timeBetweenSteps = 0.7f;
            ai.eye = Child(bird, "Eye", new Vector3(0f, 8f, 1f));
            ai.flyingModeEye = Child(bird, "FlyingModeEye", new Vector3(0f, 6f, 2f));
            ai.gunPoint = Child(bird, "GunPoint", new Vector3(1.5f, 6f, 2f));
            ai.creatureAnimator = Child(bird, "MeshContainer", Vector3.zero).gameObject.AddComponent<Animator>();
            SquadSettings = bird.AddComponent<MarchingBirds>();

            GameObject nest = new GameObject("RadMechNestSpawnObject");
            nest.AddComponent<NetworkObject>();
            nest.AddComponent<EnemyAINestSpawnObject>();

            BirdType = new EnemyType { name = "RadMech", enemyName = "RadMech", enemyPrefab = Host.MarkAsPrefab(bird), nestSpawnPrefab = Host.MarkAsPrefab(nest) };
            NetworkManager.Singleton.AddNetworkPrefab(bird);
            NetworkManager.Singleton.AddNetworkPrefab(nest);
        }

        // The game spawns an enemy.
        internal RadMechAI SpawnOldBird(Vector3 position, float yaw)
        {
            RoundManager.SpawnEnemyGameObject(position, yaw, -1, BirdType).TryGet(out NetworkObject bird);
            return bird.GetComponent<RadMechAI>();
        }

        // A spot by a transform, in its own heading: x to its right, z ahead.
        internal static Vector3 Ahead(Transform transform, float x, float z)
        {
            return transform.position + Quaternion.Euler(0f, transform.eulerAngles.y, 0f) * new Vector3(x, 0f, z);
        }

        internal static RadMechAI[] Birds => Resources.FindObjectsOfTypeAll<RadMechAI>().Where(bird => bird.IsSpawned).ToArray();

        internal static RadMechAI Leader => Birds.OrderByDescending(bird => bird.transform.localScale.x).First();

        internal static bool AnyFlying => Birds.Any(bird => bird.currentBehaviourStateIndex == 2);

        // The other birds as seen from the leader, which faces +z here.
        internal static Vector3[] FromLeader()
        {
            RadMechAI leader = Leader;
            Quaternion toLeader = Quaternion.Euler(0f, -leader.transform.eulerAngles.y, 0f);
            return Birds.Where(bird => bird != leader).Select(bird => toLeader * (bird.transform.position - leader.transform.position)).ToArray();
        }

        // Frames until done, for at most that many seconds; says whether it got done.
        internal static bool RunUntil(System.Func<bool> done, float seconds = 250f)
        {
            for (float end = Time.time + seconds; !done() && Time.time < end;)
            {
                Host.Step();
            }
            return done();
        }

        // A shed the player can hide in: its walls block every bird's sight.
        internal static void Shed(Vector3 position)
        {
            GameObject shed = new GameObject("Shed");
            shed.AddComponent<BoxCollider>();
            shed.transform.position = position;
            shed.transform.localScale = new Vector3(6f, 6f, 6f);
        }

        internal static GameObject[] Missiles => Resources.FindObjectsOfTypeAll<GameObject>().Where(o => o.name == "RadMechMissile").ToArray();

        internal static EnemyAINestSpawnObject[] Nests =>
            Resources.FindObjectsOfTypeAll<EnemyAINestSpawnObject>().Where(nest => nest.GetComponent<NetworkObject>().IsSpawned).ToArray();

        internal static Transform Child(GameObject parent, string name, Vector3 localPosition)
        {
            Transform child = new GameObject(name).transform;
            child.parent = parent?.transform;
            child.localPosition = localPosition;
            return child;
        }
    }
}
