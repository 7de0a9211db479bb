// The host's part, as BepInEx and the game play it, and no more: load the plug-in, start a
// single-player world, spawn the player, then craft with a chest nearby.
using System;
using CraftFromContainersEvolved;
using UnityEngine;

// 1. The loader adds the plug-in to a GameObject before any world exists; its config is
//    BepInEx/config/CraftFromContainersEvolved.cfg under the working folder.
new GameObject("BepInEx_Manager").AddComponent<CraftFromContainersEvolvedPlugin>();

// 2. A single-player world: this process is a server that is not dedicated.
const long playerId = 1001L;
new ZDOMan(1L);
new ZNet(true, false);
new ZRoutedRpc();
new ZNetScene();
new ZoneSystem();
new DLCMan();
new Game(new PlayerProfile { m_playerID = playerId });
Player player = new GameObject("Player").AddComponent<Player>();
player.m_playerID = playerId;
player.m_playerName = "Example";
player.OnSpawned();
Time.RunFrame(1f / 60f);

// 3. A wood chest the player built 3 m away holds 20 Wood; the player holds 4; the recipe needs 10.
ItemDrop wood = new GameObject("Wood").AddComponent<ItemDrop>();
wood.m_itemData.m_shared.m_name = "$item_wood";
GameObject chestObject = new GameObject("piece_chest_wood(Clone)");
chestObject.transform.position = new Vector3(3f, 0f, 0f);
chestObject.AddComponent<Piece>().m_creator = playerId;
Container chest = chestObject.AddComponent<Container>();
chest.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = wood.m_itemData.m_shared, m_stack = 20 });
player.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = wood.m_itemData.m_shared, m_stack = 4 });
Recipe recipe = new Recipe { m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 10 } } };

Console.WriteLine("Before: player Wood " + player.GetInventory().CountItems("$item_wood") + ", chest Wood " + chest.GetInventory().CountItems("$item_wood"));
bool craftable = player.HaveRequirementItems(recipe, false, 1, 1);
Console.WriteLine("Recipe needs 10 Wood; craftable: " + craftable);
if (craftable)
    player.ConsumeResources(recipe.m_resources, 1, -1, 1);
Console.WriteLine("After:  player Wood " + player.GetInventory().CountItems("$item_wood") + ", chest Wood " + chest.GetInventory().CountItems("$item_wood"));
