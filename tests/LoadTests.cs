/*
 * Checks plugin start-up and the per-level haunt check. Boot starts the plugin, and the tests read
 * the log, the settings file at ConfigPath, and the static prefabs and clips on PennywisePlugin.
 * Settings writes lines into the settings file before Boot, which drives the preset resets, the
 * clamping and the chance rules. Tests that move or add files in PluginFolder undo the change in
 * finally, so later tests see the normal folder.
 */
using System.IO;
using System.Linq;
using FenraLin;
using PennywiseExample;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Xunit;

namespace Pennywise.Tests
{
    // J1 plug-in load, J2 settings file, J3 level haunt check.
    public class LoadTests : Game
    {
        [Fact]
        public void PluginLoadsSettingsPrefabsClipsAndRouter()
        {
            var plugin = Boot();
            Assert.True(File.Exists(ConfigPath));
            Assert.Contains("Loaded 'scary' bundle.", Log);
            Assert.Contains("Pennywise Enhanced 2.0.2 loaded. SpawnChance=0.3, Difficulty=1", Log);
            // Both prefabs come with a disabled NavMeshAgent of radius 0.25 and height 1.8, plus a
            // PennywiseController.
            foreach (var prefab in new[] { PennywisePlugin.BalloonPrefab, PennywisePlugin.PennywisePrefab })
            {
                var agent = prefab.GetComponent<NavMeshAgent>();
                Assert.False(agent.enabled);
                Assert.Equal((0.25f, 1.8f), (agent.radius, agent.height));
                Assert.NotNull(prefab.GetComponent<PennywiseController>());
            }
            var source = PennywisePlugin.PennywisePrefab.GetComponent<AudioSource>();
            // The monster's voice source loops and is fully 3D (spatialBlend 1).
            Assert.True(source.loop && source.spatialBlend == 1f);
            Assert.NotNull(PennywisePlugin.PennywisePrefab.GetComponent<PennywiseAppearance>());
            Assert.Equal("attack.ogg", PennywisePlugin.AttackClip.name);
            Assert.Equal(new[] { "penny1.ogg", "penny2.ogg" }, PennywisePlugin.StalkClips.Select(c => c.name));
            Assert.Contains("Loaded 2 stalk sounds, voice clips: whisper=2, child=1, laugh=1, ambient=1, dance=1.", Log);

            // Entering a level creates the event router and the Deadlights instance, and the
            // plugin object survives the scene change.
            Host.EnterLevel("Manor", 2, 1);
            Assert.NotNull(Object.FindObjectOfType<PennywiseEventRouter>());
            Assert.True(DeadlightsEffect.Instance);
            Assert.True(plugin);
        }

        [Fact]
        public void ALevelLoadingWhileTheClipsAreReadCutsNoneOff()
        {
            Unload();
            Engine.Reset();
            // Adds the plugin by hand just before a level scene loads, so clip reading overlaps
            // the scene load; the clip counts must still match a normal boot.
            new GameObject("BepInEx_Manager").AddComponent<PennywisePlugin>();
            SceneManager.LoadScene("Level - Manor");
            Host.Frames(1f);
            Assert.Contains("Loaded 2 stalk sounds, voice clips: whisper=2, child=1, laugh=1, ambient=1, dance=1.", Log);
        }

        [Fact]
        public void UnreadableClipIsLoggedAndSkipped()
        {
            string broken = Path.Combine(PluginFolder, "whisper9.ogg");
            // A text file named like a whisper clip cannot be decoded. The load must log it and
            // keep the count at 2.
            File.WriteAllText(broken, "not a vorbis file");
            try { Boot(); }
            finally { File.Delete(broken); }
            Assert.Contains("Failed to load audio '" + broken + "'", Log);
            Assert.Contains("whisper=2,", Log);
        }

        [Fact]
        public void MissingBundleLogsAnErrorAndEveryLevelHasNoPrefabs()
        {
            string bundle = Path.Combine(PluginFolder, "scary");
            // Renaming the bundle hides it from the plugin. SpawnChance = 1 then makes the level
            // try to spawn without prefabs.
            File.Move(bundle, bundle + ".away");
            try { Settings("SpawnChance = 1"); Boot(); }
            finally { File.Move(bundle + ".away", bundle); }
            Assert.Contains("[Error:Pennywise Enhanced] AssetBundle 'scary' not found next to the plugin DLL.", Log);
            Host.EnterLevel("Manor", 1, 1);
            Host.Frames(4f);
            Assert.Contains("Prefabs missing", Log);
        }

        [Fact]
        public void NewSettingsFileIsResetOnceAndEditsSurvive()
        {
            Boot();
            string text = File.ReadAllText(ConfigPath);
            Assert.Contains("PresetVersion = 2", text);
            Assert.Contains("## Шанс появления Пеннивайза на уровне [0..1]. 0 = мод выключен.", text);
            // The freshly written file holds preset version 2, the descriptions and the default
            // 0.3 under its range note. The exact text, including the \n line break, is checked.
            Assert.Contains("# Acceptable value range: From 0 to 1\nSpawnChance = 0.3", text);
            // An edit made after the first reset is kept on the next boot.
            File.WriteAllText(ConfigPath, text.Replace("SpawnChance = 0.3", "SpawnChance = 0.8"));
            Boot();
            Assert.Contains("SpawnChance=0.8,", Log);
        }

        [Fact]
        public void OlderPresetIsResetAndOutOfRangeValuesClamped()
        {
            // An older PresetVersion makes the file reset, which throws away the 0.8.
            Settings("PresetVersion = 1", "SpawnChance = 0.8");
            Boot();
            Assert.Contains("SpawnChance=0.3,", Log);
            Assert.Contains("PresetVersion = 2", File.ReadAllText(ConfigPath));

            // Out-of-range values are clamped: 5 becomes 1, 10 becomes 4 and -3 becomes 0.
            Settings("SpawnChance = 5", "DifficultyMultiplier = 10", "VoicesPerQuietPeriod = -3");
            Boot();
            Assert.Contains("SpawnChance=1, Difficulty=4", Log);
            Assert.Equal(0, PennywiseConfig.VoicesPerQuietPeriod.Value);
        }

        [Theory]
        [InlineData("1", "Manor", "False", "Pennywise chosen for this level")]
        [InlineData("0", "Manor", "False", "Haunt check: not chosen on this level")]
        [InlineData("1", "Lobby", "False", "gave up waiting")]
        [InlineData("1", "Shop", "False", "gave up waiting")]
        [InlineData("1", "Shop", "True", "Pennywise chosen for this level")]
        public void LevelCheckRollsOnceOnRealLevelsOnly(string chance, string level, string allowInShop, string outcome)
        {
            Settings("SpawnChance = " + chance, "AllowInShop = " + allowInShop);
            Boot();
            Host.EnterLevel(level, 2, 1);
            // 31 seconds covers the wait before giving up in the Lobby, and in the Shop unless
            // AllowInShop is set. The logged scene name is "Level - " plus the level, and shop
            // prints as C#'s True or False.
            Host.Frames(31f);
            Assert.Contains(outcome, Log);
            Assert.Contains($"Haunt check: scene 'Level - {level}', shop={level == "Shop"}", Log);
        }

        [Fact]
        public void MainMenuIsNotHaunted()
        {
            Settings("SpawnChance = 1");
            Boot();
            SceneManager.LoadScene("Main Menu");
            // Builds a demo level inside the Main Menu scene, so players exist but the haunt must
            // still give up.
            DemoLevel.Build(1, 1);
            Host.Frames(31f);
            Assert.Contains("gave up waiting", Log);
        }
    }
}
