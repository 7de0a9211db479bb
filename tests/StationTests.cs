/*
 * Checks that the smelter, cooking station, fireplace and turret fill themselves with one matching
 * item from a nearby chest when the player holds none. It also checks that this pull is skipped
 * when the option is off, the item type is ignored, the player carries the item, or the station is
 * full. Each test uses a single-player world with the player at the origin, the chest at x 3 and
 * the stations at x 1.
 */
using Xunit;

namespace CraftFromContainersEvolved.Tests
{
    public class StationTests : WorldTest
    {
        private const string Ore = "$item_copperore";

        [Fact]
        public void EachStation_TakesOneItemFromAChest_WhenThePlayerHoldsNone()
        {
            Player player = SinglePlayer();
            Container chest = Chest(3f, Item(Ore, 5), Wood(10), Item("$item_meat", 5), Item("$item_bolt", 5));
            // Wood fuels the smelter, cooking station and fireplace, so each of those fills takes
            // one wood from the chest.
            ItemDrop fuel = Resource(WoodName);

            Smelter smelter = Make("smelter", 1f).AddComponent<Smelter>();
            smelter.m_acceptedItems.Add(Ore);
            smelter.m_fuelItem = fuel;
            Assert.True(smelter.OnAddOre(player));
            Assert.True(smelter.OnAddFuel(player));
            Assert.Equal(1, smelter.GetQueueSize());
            Assert.Equal(4, Count(chest, Ore));

            CookingStation cooking = Make("cooking_station", 1f).AddComponent<CookingStation>();
            cooking.m_acceptedItems.Add("$item_meat");
            cooking.m_fuelItem = fuel;
            Assert.True(cooking.OnInteract(player));
            Assert.True(cooking.OnAddFuelSwitch(player));
            Assert.Equal("$item_meat", cooking.m_slots[0]);
            Assert.Equal(4, Count(chest, "$item_meat"));

            Fireplace fire = Make("fire_pit", 1f).AddComponent<Fireplace>();
            fire.m_fuelItem = fuel;
            // The fireplace keeps its fuel in its ZDO, so it needs a net view for the fuel to be
            // read back.
            fire.gameObject.AddComponent<ZNetView>().m_zdo = ZDOMan.instance.CreateNewZDO(fire.transform.position, 0);
            Assert.True(fire.Interact(player, false, false));
            Assert.Equal(1f, fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f));

            Turret turret = Make("piece_turret", 1f).AddComponent<Turret>();
            turret.m_acceptedItems.Add("$item_bolt");
            Assert.True(turret.UseItem(player));
            Assert.Equal(1, turret.GetAmmo());
            Assert.Equal(4, Count(chest, "$item_bolt"));

            // The chest started with 10 wood; the smelter, cooking station and fireplace each took
            // one, leaving 7. Nothing passed through the player's inventory.
            Assert.Equal(7, Count(chest));
            Assert.Empty(player.GetInventory().GetAllItems());
        }

        [Fact]
        public void Station_TakesNothingFromChests_WhenOffIgnoredAlreadyHeldOrFull()
        {
            Player player = SinglePlayer();
            Container chest = Chest(3f, Item(Ore, 5), Wood(5));
            Smelter smelter = Make("smelter", 1f).AddComponent<Smelter>();
            smelter.m_acceptedItems.Add(Ore);
            smelter.m_fuelItem = Resource(WoodName);
            // One ore fills the smelter, so after the player's own ore goes in, the next add finds
            // it full.
            smelter.m_maxOre = 1;

            ModConfig.PullOre.Value = false;
            Assert.False(smelter.OnAddOre(player));
            ModConfig.PullOre.Value = true;

            // The ignore list is comma-separated and names both the ore and the fuel, so neither
            // may be pulled.
            ModConfig.StationIgnoreTypes.Value = Ore + "," + WoodName;
            Assert.False(smelter.OnAddOre(player));
            Assert.False(smelter.OnAddFuel(player));
            ModConfig.StationIgnoreTypes.Value = "";

            // The player's own ore goes in; the chest keeps its five.
            player.GetInventory().AddItem(Item(Ore, 1));
            Assert.True(smelter.OnAddOre(player));

            // Full: nothing is pulled into the player's hands.
            Assert.False(smelter.OnAddOre(player));
            Assert.Equal(5, Count(chest, Ore));
            // Count defaults to wood, so this shows the five wood also stayed in the chest.
            Assert.Equal(5, Count(chest));
            Assert.Empty(player.GetInventory().GetAllItems());
        }
    }
}
