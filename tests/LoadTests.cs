/*
 * Tests the plug-in's load and unload and its live settings. Values are read from the config file,
 * the game methods are patched and unpatched, and the colour strings and the station-ignore list
 * are parsed again as soon as they change.
 */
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
            // The file is written before SinglePlayer. The assertions below expect the plug-in to
            // have read ContainerRange 25 by then and to have written missing keys such as
            // LeaveOne back to the file.
            File.WriteAllText(ConfigPath, "[General]\nContainerRange = 25\n");

            Player player = SinglePlayer();

            Assert.Equal(25f, ModConfig.ContainerRange.Value);
            Assert.Contains("LeaveOne = False", File.ReadAllText(ConfigPath));
            Assert.Contains("[Info: Craft From Containers Evolved] Server enforcement targets resolved: 13/13.", Log.ToString());
            Assert.Contains("Craft From Containers Evolved 1.1.1 loaded.", Log.ToString());

            // A chest at 20 counts only because the range read from the file is 25.
            Chest(20f, Wood(10));
            Recipe recipe = new Recipe { m_resources = Needs(WoodName, 5) };
            Assert.True(player.HaveRequirementItems(recipe, false, 1, 1));

            // Destroying the Loader unloads the plug-in. The same recipe then fails, so the chest
            // no longer counts.
            Object.Destroy(Loader);
            Assert.False(player.HaveRequirementItems(recipe, false, 1, 1));
        }

        [Fact]
        public void Settings_ChangedWhileRunning_ApplyAtOnce()
        {
            Load();

            ModConfig.ContainerAvailableColor.Value = "#00FF00";
            Assert.Equal(new Color(0f, 1f, 0f, 1f), ModConfig.AvailableColor);
            // A hex value without '#' still parses (alpha 0x80 = 128/255), while "red" is rejected
            // and gives (1, 0.25, 0.25).
            ModConfig.InsufficientColor.Value = "0000FF80";
            Assert.Equal(new Color(0f, 0f, 1f, 128f / 255f), ModConfig.MissingColor);
            ModConfig.InsufficientColor.Value = "red";
            Assert.Equal(new Color(1f, 0.25f, 0.25f, 1f), ModConfig.MissingColor);

            // The list is split on commas, trimmed and matched without regard to case. Empty
            // entries never match an empty name, and an empty list ignores nothing.
            ModConfig.StationIgnoreTypes.Value = "a,,b ";
            Assert.True(ModConfig.IsStationTypeIgnored("A"));
            Assert.True(ModConfig.IsStationTypeIgnored("b"));
            Assert.False(ModConfig.IsStationTypeIgnored(""));
            ModConfig.StationIgnoreTypes.Value = "";
            Assert.False(ModConfig.IsStationTypeIgnored("a"));
        }
    }
}
