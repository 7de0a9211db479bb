/*
 * Checks that the game's own Player and InventoryGui methods count and spend items from nearby
 * chests. Covered are recipe and piece requirements, the order of payment, the leave-one rule, and
 * the requirement panel's text and colours. Each test starts with one player and chests placed at
 * given distances, then calls the methods as the game would.
 */
using TMPro;
using UnityEngine;
using Xunit;

namespace CraftFromContainersEvolved.Tests
{
    public class CraftTests : WorldTest
    {
        [Fact]
        public void Craft_RecipeTheInventoryCannotPay_IsCraftableWithAChestInRange()
        {
            Player player = SinglePlayer();
            player.GetInventory().AddItem(Wood(4));
            Recipe recipe = new Recipe { m_resources = Needs(WoodName, 10) };
            // Four in the inventory can't pay 10. Adding a chest with 6 makes 4 + 6 = 10.
            Assert.False(player.HaveRequirementItems(recipe, false, 1, 1));

            Chest(3f, Wood(6));
            Assert.True(player.HaveRequirementItems(recipe, false, 1, 1));
        }

        [Fact]
        public void Craft_CountsTheBestSingleQuality_NotASumOfQualities()
        {
            Player player = SinglePlayer();
            // Items are (name, amount, quality). Quality 1 gives 3 + 1 = 4 and quality 2 gives 3,
            // so the best single quality is 4. That fails a need of 5 and meets a need of 4,
            // whereas a sum of 7 would pass both.
            player.GetInventory().AddItem(Item(WoodName, 3, 1));
            Chest(3f, Item(WoodName, 3, 2), Item(WoodName, 1, 1));
            Piece.Requirement req = new Piece.Requirement { m_resItem = Resource(WoodName, 2), m_amount = 5 };
            Recipe recipe = new Recipe { m_resources = new[] { req } };

            Assert.False(player.HaveRequirementItems(recipe, false, 1, 1));
            req.m_amount = 4;
            Assert.True(player.HaveRequirementItems(recipe, false, 1, 1));
        }

        [Fact]
        public void Build_PieceBuildableFromAChest_UnlessItsStationIsOutOfRangeOrItsDlcMissing()
        {
            Player player = SinglePlayer();
            CraftingStation bench = Make("piece_workbench", 5f).AddComponent<CraftingStation>();
            bench.m_name = "$piece_workbench";
            Piece wall = Make("wood_wall", 0f).AddComponent<Piece>();
            wall.m_resources = Needs(WoodName, 4);
            wall.m_craftingStation = bench;
            Chest(3f, Wood(4));
            // The bench at distance 5 is in range and the wall's 4 wood come only from the chest.
            Assert.True(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));

            wall.m_dlc = "beta";
            // A piece with an uninstalled DLC can't be built until that DLC is listed as
            // installed.
            Assert.False(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
            DLCMan.instance.m_installedDLCs.Add("beta");
            Assert.True(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));

            bench.transform.position = new Vector3(50f, 0f, 0f);
            // With the bench moved to 50 the piece fails, yet NoBuildCost makes it buildable even
            // with the station out of range.
            Assert.False(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
            Assert.True(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
        }

        [Fact]
        public void Pay_InventoryFirst_ThenTheNearestChest_EachItemOnce()
        {
            Player player = SinglePlayer();
            player.GetInventory().AddItem(Wood(4));
            Container far = Chest(6f, Wood(20));
            Container near = Chest(2f, Wood(5));

            // Trace for a need of 10: the inventory gives 4, the nearer chest (distance 2) gives
            // all 5, and the far chest gives the last 1, leaving 19.
            player.ConsumeResources(Needs(WoodName, 10), 1, -1, 1);
            Assert.Equal(0, Count(player));
            Assert.Equal(0, Count(near));
            Assert.Equal(19, Count(far));

            // Paid by the inventory alone: the chests are not touched.
            player.GetInventory().AddItem(Wood(3));
            player.ConsumeResources(Needs(WoodName, 3), 1, -1, 1);
            Assert.Equal(0, Count(player));
            Assert.Equal(19, Count(far));
        }

        [Fact]
        public void Pay_WithLeaveOne_KeepsOneItemInEveryChestStack()
        {
            Player player = SinglePlayer();
            ModConfig.LeaveOne.Value = true;
            // With leave-one, nearest (3) can give 2 and next (5) can give 4, so 6 covers the need
            // of 4. Paying takes 2 from nearest, leaving 1, and 2 from next, leaving 3.
            Container next = Chest(6f, Wood(5));
            Container nearest = Chest(2f, Wood(3));
            Piece.Requirement[] cost = Needs(WoodName, 4);
            Assert.True(player.HaveRequirementItems(new Recipe { m_resources = cost }, false, 1, 1));

            player.ConsumeResources(cost, 1, -1, 1);
            Assert.Equal(1, Count(nearest));
            Assert.Equal(3, Count(next));
            // No "Could not consume" log entry means the check and the payment agree on the
            // leave-one amounts.
            Assert.DoesNotContain("Could not consume", Log.ToString());
        }

        [Fact]
        public void Panel_ShowsHaveOverNeed_WithChestItems_InItsColours()
        {
            Player player = SinglePlayer();
            player.GetInventory().AddItem(Wood(2));
            Chest(3f, Wood(5));
            Transform root = Make("req", 0f).transform;
            GameObject amount = Make("res_amount", 0f);
            amount.transform.parent = root;
            TMP_Text text = amount.AddComponent<TMP_Text>();
            Piece.Requirement req = Needs(WoodName, 4)[0];

            // The amount text is the TMP_Text on the child "res_amount". Have is 2 + 5 = 7. The
            // last argument multiplies the need: 4 gives 7/4, and at 2 the need is 8.
            // AvailableColor marks needs met with chest items; MissingColor marks needs not met.
            Assert.True(InventoryGui.SetupRequirement(root, req, player, true, 1, 1));
            Assert.Equal("7/4", text.text);
            Assert.Equal(ModConfig.AvailableColor, text.color);

            InventoryGui.SetupRequirement(root, req, player, true, 1, 2);
            Assert.Equal("7/8", text.text);
            Assert.Equal(ModConfig.MissingColor, text.color);

            req.m_amount = 2;
            InventoryGui.SetupRequirement(root, req, player, true, 1, 1);
            // Two in the inventory alone meet a need of 2, so the colour stays white.
            Assert.Equal(Color.white, text.color);

            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoCraftCost);
            // Under NoCraftCost the text still shows 7/10 (2 × 5), but the colour stays white.
            InventoryGui.SetupRequirement(root, req, player, true, 1, 5);
            Assert.Equal("7/10", text.text);
            Assert.Equal(Color.white, text.color);
        }
    }
}
