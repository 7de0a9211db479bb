using System.IO;
using UnityEngine;
using Xunit;

namespace CraftFromContainersEvolved.Tests
{
    public class LoadTests : WorldTest
    {
        [Fact]
        public void Load_BindsConfigFromFile_PatchesGame_AndUnloadLeavesVanilla()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[General]\nContainerRange = 25\n");

            Player player = SinglePlayer();

            Assert.Equal(25f, ModConfig.ContainerRange.Value);
            Assert.Contains("LeaveOne = False", File.ReadAllText(ConfigPath));
            Assert.Contains("[Info: Craft From Containers Evolved] Server enforcement targets resolved: 13/13.", Log.ToString());
            Assert.Contains("Craft From Containers Evolved 1.1.1 loaded.", Log.ToString());

            Chest(20f, Wood(10));
            Recipe recipe = new Recipe { m_resources = Needs(WoodName, 5) };
            Assert.True(player.HaveRequirementItems(recipe, false, 1, 1));

            Object.Destroy(Loader);
            Assert.False(player.HaveRequirementItems(recipe, false, 1, 1));
        }
    }
}
