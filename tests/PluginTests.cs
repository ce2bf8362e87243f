/*
 * Loads the plug-in through the BepInEx and game stubs and checks the ghost rotation and the
 * printed messages. xUnit builds a new class instance for each test, so the constructor gives
 * every test a fresh local player holding a hammer, a closed piece menu and captured console
 * output, and Dispose unloads the plug-in. The static fields, Console.Out and the cfg file on disk
 * are still shared between tests, which is why parallel runs are turned off. Frames sent before
 * Load see only the game's own rotation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdvancedHammerRotation.Tests
{
    // Drives the plug-in as the example does: loaded, then frames of input through a local Player.
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// This is the same relative path that the BaseUnityPlugin stub builds from the GUID, so
        /// the text written by Load is what Awake reads.
        /// </summary>
        private const string ConfigPath = "BepInEx/config/" + AdvancedHammerRotationPlugin.PluginGuid + ".cfg";
        private const string Identity = "(0.00000, 0.00000, 0.00000, 1.00000)";
        /// <summary>
        /// A 22.5° turn about Y: (0, sin 11.25°, 0, cos 11.25°) = (0, 0.19509, 0, 0.98079).
        /// </summary>
        private const string YStep = "(0.00000, 0.19509, 0.00000, 0.98079)";

        /// <summary>
        /// The stub logger and the stub MessageHud both write with Console.WriteLine, so this
        /// collects log lines and HUD messages alike.
        /// </summary>
        private readonly StringWriter _console = new StringWriter();
        private readonly Player _player = new Player { m_rightItem = Tool("hammer") };
        private AdvancedHammerRotationPlugin _plugin;

        public PluginTests()
        {
            Console.SetOut(_console);
            MessageHud.instance = new MessageHud();
            Hud.instance = new Hud { m_buildHud = new GameObject(), m_pieceSelectionWindow = new GameObject() };
            Hud.instance.m_pieceSelectionWindow.SetActive(false);
            Player.m_localPlayer = _player;
        }

        public void Dispose()
        {
            _plugin?.SendMessage("OnDestroy");
        }

        private static ItemDrop.ItemData Tool(string name)
        {
            return new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name } };
        }

        // Loads with this cfg text, then resets the plug-in's static state with Shift+G.
        private void Load(string config = "")
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText(ConfigPath, config);
            _plugin = new AdvancedHammerRotationPlugin();
            _plugin.SendMessage("Awake");
            Frame("G LeftShift");
            // The empty frame lets go of G and Shift before the test's first frame, and clearing
            // the buffer drops the reset message that Load's Shift+G printed.
            Frame("");
            _console.GetStringBuilder().Clear();
        }

        // One frame of the wheel and keys held; returns the ghost's rotation.
        private string Frame(string keys, float wheel = 0f, Player player = null)
        {
            player ??= _player;
            // Keys are KeyCode names separated by spaces; an empty string holds no key, and an
            // unknown name throws.
            Input.SetFrame(wheel, keys.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Enum.Parse<KeyCode>));
            player.SendMessage("Update");
            return player.m_ghostRotation.ToString();
        }

        [Fact]
        public void LoadReplacesTheGameRotationAndWritesTheSettings()
        {
            // The game stub turns the ghost on its own. After Load the player's counter still
            // stands at one step, yet the ghost reads the identity, so the plug-in's rotation has
            // replaced the game's.
            Assert.Equal(YStep, Frame("", 1f));
            Load();
            Assert.Equal(Identity, Frame(""));
            Assert.Equal(
                "Enable Cultivator Rotation = False|Cycle Axis = G|Reset Rotation = G + LeftShift|"
                + "Alternate Rotation Key = LeftShift|Rotation Step = 22.5|Alternate Rotation Step = 90",
                string.Join("|", File.ReadLines(ConfigPath).Where(l => l.Contains(" = "))));
        }

        [Fact]
        public void WheelTurnsAboutTheWorldAxesInOrder()
        {
            Load();
            Assert.Equal(YStep, Frame("", 1f));
            Frame("G");
            // The Y step followed by the X step gives the X step times the Y step: w = 0.98079² =
            // 0.96194, x = y = 0.98079 × 0.19509 = 0.19134, z = 0.19509² = 0.03806. The reverse
            // product would give z = −0.03806.
            Assert.Equal("(0.19134, 0.19134, 0.03806, 0.96194)", Frame("", 1f));
        }

        [Fact]
        public void AlternateKeyUsesTheAlternateStep()
        {
            Load();
            // A wheel of −1 with the alternate key gives −90° about Y: sin(−45°) = −0.70711 and
            // cos 45° = 0.70711.
            Assert.Equal("(0.00000, -0.70711, 0.00000, 0.70711)", Frame("LeftShift", -1f));
        }

        [Fact]
        public void CycleKeyGoesYXZY()
        {
            Load();
            // The empty frames let go of G, so each of the three presses cycles once and the axis
            // comes back to Y after Z.
            foreach (string keys in new[] { "G", "", "G", "", "G" })
            {
                Frame(keys);
            }

            Assert.Equal("[TopLeft] Rotation Axis: X\n[TopLeft] Rotation Axis: Z\n[TopLeft] Rotation Axis: Y\n", _console.ToString());
        }

        [Fact]
        public void ShiftGResetsRotationAndAxis()
        {
            Load();
            Frame("", 1f);
            Assert.Equal(YStep, Frame("G"));
            Frame("");
            _console.GetStringBuilder().Clear();
            // G is held here together with LeftShift, yet only the reset message is printed and
            // the axis does not cycle.
            Assert.Equal(Identity, Frame("G LeftShift"));
            Assert.Equal("[TopLeft] Rotation Reset - Axis: Y\n", _console.ToString());
            Frame("");
            Assert.Equal(YStep, Frame("", 1f));
        }

        [Fact]
        public void CultivatorTurnsOnlyWhenTheSettingAllows()
        {
            Load();
            _player.m_rightItem = Tool("cultivator");
            // With the setting off, the cultivator gets the game's own step; the plug-in's
            // rotation, seen once the hammer is back, stays at the identity.
            Assert.Equal(YStep, Frame("", 1f));
            Frame("G");
            _player.m_rightItem = Tool("hammer");
            Assert.Equal(Identity, Frame(""));
            _plugin.SendMessage("OnDestroy");

            // The lowercase "true" is accepted because the stub converts bool text with
            // Convert.ChangeType, which ignores case.
            Load("[Tools]\nEnable Cultivator Rotation = true");
            _player.m_rightItem = Tool("cultivator");
            Frame("G");
            Assert.Equal("(0.19509, 0.00000, 0.00000, 0.98079)", Frame("", 1f));
        }

        [Fact]
        public void InputIsIgnoredOutsideTheLocalPlayersPlacement()
        {
            Load();
            Hud.instance.m_pieceSelectionWindow.SetActive(true);
            Frame("G");
            Frame("", 1f);
            Hud.instance.m_pieceSelectionWindow.SetActive(false);
            // This calls the game's UpdatePlacement directly with takeInput false. Like the menu
            // frames, the other player and the empty hand below, it must leave the local ghost
            // unturned.
            AccessTools.Method(typeof(Player), "UpdatePlacement").Invoke(_player, new object[] { false, 0f });
            Assert.Equal(Identity, Frame("", 1f, new Player { m_rightItem = Tool("hammer") }));
            // With no item in the right hand, InPlaceMode in the game stub is false.
            _player.m_rightItem = null;
            Frame("", 1f);
            _player.m_rightItem = Tool("hammer");
            Assert.Equal(Identity, Frame(""));
            // No axis message was printed, so the G pressed while the menu was open was ignored.
            Assert.Equal("", _console.ToString());
        }

        [Fact]
        public void StepIsReadFromTheConfigFile()
        {
            Load("[Rotation]\nRotation Step = 45");
            // A 45° step gives (0, sin 22.5°, 0, cos 22.5°) = (0, 0.38268, 0, 0.92388).
            Assert.Equal("(0.00000, 0.38268, 0.00000, 0.92388)", Frame("", 1f));
        }

        [Fact]
        public void UnloadGivesTheGhostBackToTheGame()
        {
            Load();
            Frame("G");
            _plugin.SendMessage("OnDestroy");
            // The game's counter is still at zero, so after unloading, its own 22.5° step shows
            // again.
            Assert.Equal(YStep, Frame("", 1f));
        }

        [Fact]
        public void TranspilerWithoutAnEulerCallLeavesTheCodeAndLogsAnError()
        {
            Load();
            var code = new[] { new CodeInstruction(OpCodes.Ret) };
            var transpiler = typeof(AdvancedHammerRotationPlugin).GetNestedType("Player_UpdatePlacementGhost_Patch", BindingFlags.NonPublic)
                .GetMethod("Transpiler", BindingFlags.NonPublic | BindingFlags.Static);
            // The private nested transpiler is reached by reflection, and it must hand back a
            // sequence with no Euler call unchanged.
            Assert.Equal(code, (IEnumerable<CodeInstruction>)transpiler.Invoke(null, new object[] { code }));
            Assert.Contains("[Error  :Advanced Hammer Rotation] Could not locate", _console.ToString());
        }
    }
}
