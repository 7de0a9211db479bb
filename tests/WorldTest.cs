/*
 * Base class for the plug-in's tests: it stands up the game's singletons, the plug-in and test
 * objects, and tears them down after each test. The static constructor moves the process into a
 * fresh temporary folder, so the relative config path is written there. Each constructor captures
 * console output in Log and moves every clock forward. Dispose destroys every object made through
 * Make and the loader, nulls the static instances and deletes the config file. Tests call Load
 * before StartWorld, then build players and chests with the helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CraftFromContainersEvolved;
using UnityEngine;
using Xunit;

// The plug-in keeps static state, as it does in the one game process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CraftFromContainersEvolved.Tests
{
    /// <summary>
    /// Plays the host around each test, in the game's order: the loader adds the plug-in, then a
    /// world starts; afterwards the world and the plug-in are torn down.
    /// </summary>
    public abstract class WorldTest : IDisposable
    {
        /// <summary>
        /// The local player's id; chests from the short Chest overload name it as creator, so they
        /// belong to that player.
        /// </summary>
        protected const long PlayerId = 1001L;
        protected const string WoodName = "$item_wood";
        protected const string ConfigPath = "BepInEx/config/CraftFromContainersEvolved.cfg";
        /// <summary>
        /// Prefab hash under which NetChest registers its chest in the scene.
        /// </summary>
        private const int ChestPrefab = 7001;

        /// <summary>
        /// Receives everything written to the console during a test; the tests search it for
        /// plug-in log lines.
        /// </summary>
        protected readonly StringWriter Log = new StringWriter();
        private readonly TextWriter m_console = Console.Out;
        private readonly List<GameObject> m_objects = new List<GameObject>();
        protected GameObject Loader;

        static WorldTest()
        {
            // A GUID-named folder per test process keeps the config files of separate runs apart.
            string folder = Path.Combine(Path.GetTempPath(), "cfce-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
        }

        protected WorldTest()
        {
            Console.SetOut(Log);
            // Cooldowns of earlier tests have passed.
            Time.time += 100f;
            // Each clock is advanced because the audit throttles on realtimeSinceStartup and the
            // client message on time.
            Time.unscaledTime += 100f;
            Time.realtimeSinceStartup += 100f;
            // The scanner is invalidated here and again in Dispose, so no test starts with scanner
            // state left by another.
            ContainerScanner.Invalidate();
        }

        public void Dispose()
        {
            // Every object from Make is destroyed, along with the loader that holds the plug-in
            // component.
            foreach (GameObject go in m_objects)
                UnityEngine.Object.Destroy(go);
            if (Loader != null)
                UnityEngine.Object.Destroy(Loader);
            Player.m_localPlayer = null;
            // The constructors in StartWorld install these instances, so nulling them lets the
            // next test start with fresh ones.
            ZNet.instance = null;
            ZRoutedRpc.instance = null;
            ZDOMan.instance = null;
            ZNetScene.instance = null;
            PolicyState.Server = null;
            ContainerScanner.Invalidate();
            // A test that never loads the plug-in leaves no config folder behind.
            if (File.Exists(ConfigPath))
                File.Delete(ConfigPath);
            Console.SetOut(m_console);
        }

        protected void Load()
        {
            // Kept in Loader so Dispose can destroy it together with the plug-in.
            Loader = new GameObject("BepInEx_Manager");
            Loader.AddComponent<CraftFromContainersEvolvedPlugin>();
        }

        /// <summary>This peer's world: a server (dedicated or not) or a client.</summary>
        protected void StartWorld(bool server, bool dedicated, long session = 1L)
        {
            // The constructed objects are not stored here; the code reaches each one through its
            // static instance, which Dispose clears.
            new ZDOMan(session);
            new ZNet(server, dedicated);
            new ZRoutedRpc();
            new ZNetScene();
            new ZoneSystem();
            new DLCMan();
            // A dedicated server has no local player, so its profile carries id 0; otherwise the
            // profile matches PlayerId.
            new Game(new PlayerProfile { m_playerID = dedicated ? 0L : PlayerId });
        }

        /// <summary>The plug-in loaded, a single-player world started and the local player spawned at the origin.</summary>
        protected Player SinglePlayer()
        {
            Load();
            StartWorld(true, false);
            return Spawn();
        }

        protected Player Spawn()
        {
            Player player = Make("Player", 0f).AddComponent<Player>();
            // Gives the spawned player the id that default chests name as creator.
            player.m_playerID = PlayerId;
            player.OnSpawned();
            return player;
        }

        protected GameObject Make(string name, float x)
        {
            GameObject go = new GameObject(name);
            go.transform.position = new Vector3(x, 0f, 0f);
            m_objects.Add(go);
            return go;
        }

        protected Container Chest(float x, params ItemDrop.ItemData[] items) => Chest("piece_chest_wood(Clone)", x, PlayerId, items);

        protected Container Chest(string name, float x, long creator, params ItemDrop.ItemData[] items)
        {
            GameObject go = Make(name, x);
            // An offline chest has no ZDO, so its creator comes only from the Piece.
            go.AddComponent<Piece>().m_creator = creator;
            Container chest = go.AddComponent<Container>();
            foreach (ItemDrop.ItemData item in items)
                chest.GetInventory().AddItem(item);
            return chest;
        }

        /// <summary>A chest with a ZDO holding its creator, whose prefab the scene knows.</summary>
        protected Container NetChest(long creator)
        {
            // At x 2, the position the guard's log lines report as (2.00, 0.00, 0.00).
            GameObject go = Make("piece_chest_wood(Clone)", 2f);
            Container chest = go.AddComponent<Container>();
            ZNetView view = go.AddComponent<ZNetView>();
            view.m_zdo = ZDOMan.instance.CreateNewZDO(go.transform.position, ChestPrefab);
            view.m_zdo.Set(ZDOVars.s_creator, creator);
            ZNetScene.instance.m_namedPrefabs[ChestPrefab] = go;
            return chest;
        }

        /// <summary>A connected peer whose character is a Player with its own id.</summary>
        protected ZNetPeer Connect(long uid, long playerId, string name)
        {
            GameObject go = Make(name, 0f);
            go.AddComponent<Player>().m_playerID = playerId;
            ZNetView view = go.AddComponent<ZNetView>();
            view.m_zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
            // The character id points at the player's ZDO, so ZNetScene.FindInstance can reach the
            // Player from the peer.
            ZNetPeer peer = new ZNetPeer { m_uid = uid, m_characterID = view.m_zdo.m_uid, m_playerName = name };
            ZNet.instance.GetPeers().Add(peer);
            return peer;
        }

        /// <summary>
        /// Only the shared name, stack and quality are set; quality defaults to 1.
        /// </summary>
        protected static ItemDrop.ItemData Item(string name, int stack, int quality = 1) =>
            new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = name }, m_stack = stack, m_quality = quality };

        protected static ItemDrop.ItemData Wood(int stack) => Item(WoodName, stack);

        protected ItemDrop Resource(string name, int maxQuality = 1)
        {
            ItemDrop drop = Make(name, 0f).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_maxQuality = maxQuality;
            return drop;
        }

        protected Piece.Requirement[] Needs(string name, int amount) =>
            new[] { new Piece.Requirement { m_resItem = Resource(name), m_amount = amount } };

        /// <summary>
        /// Counts default to wood, the item most tests move.
        /// </summary>
        protected static int Count(Container chest, string name = WoodName) => chest.GetInventory().CountItems(name);
        protected static int Count(Player player, string name = WoodName) => player.GetInventory().CountItems(name);
    }
}
