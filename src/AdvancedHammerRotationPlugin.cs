/*
 * Lets the build tool's placement ghost be rotated about the X, Y or Z axis instead of only the
 * vertical one. Awake binds the config entries and applies the two nested Harmony patches. Each
 * frame, a postfix on Player.UpdatePlacement reads the reset key, the axis key and the scroll
 * wheel for the local player and updates a static axis and quaternion. A transpiler on
 * Player.UpdatePlacementGhost redirects the game's Euler call that builds the rotation from
 * m_placeRotation to GetPlacementRotation, which returns that quaternion. Because the state is
 * static, the input patch and the rewritten game method share it without further wiring.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AdvancedHammerRotation
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class AdvancedHammerRotationPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "jalbetra.valheim.advancedhammerrotation";
        public const string PluginName = "Advanced Hammer Rotation";
        public const string PluginVersion = "1.0.1";

        private Harmony _harmony;

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<bool> EnableCultivatorRotation;

        internal static ConfigEntry<KeyboardShortcut> CycleAxisKey;
        internal static ConfigEntry<KeyboardShortcut> ResetRotationKey;
        internal static ConfigEntry<float> RotationStep;

        internal static ConfigEntry<KeyboardShortcut> AlternateRotationKey;
        internal static ConfigEntry<float> AlternateRotationStep;

        /// <summary>
        /// The numeric values are not read anywhere; CycleAxis and Rotate compare the enum members
        /// directly.
        /// </summary>
        private enum RotationAxis
        {
            Y = 0,
            X = 1,
            Z = 2
        }

        /// <summary>
        /// Written only by CycleAxis, ResetRotation and Rotate, and read by GetPlacementRotation,
        /// so the rotation carries over between placed pieces until it is reset.
        /// </summary>
        private static RotationAxis _currentAxis = RotationAxis.Y;
        private static Quaternion _placementRotation = Quaternion.identity;

        /// <summary>
        /// If the field is not found this stays null, and IsCultivator then returns false, which
        /// leaves rotation enabled.
        /// </summary>
        private static readonly FieldInfo RightItemField = AccessTools.Field(typeof(Humanoid), "m_rightItem");

        private static bool IsCultivator(Player player)
        {
            if (player == null || RightItemField == null)
            {
                return false;
            }

            // The held item is identified by its shared name token rather than by type.
            var item = RightItemField.GetValue(player) as ItemDrop.ItemData;

            return item != null
                   && item.m_shared != null
                   && item.m_shared.m_name == "$item_cultivator";
        }

        private static bool RotationEnabledForCurrentTool(Player player)
        {
            // Rotation applies to every tool except the cultivator, which needs the config option
            // turned on.
            return !IsCultivator(player) || EnableCultivatorRotation.Value;
        }

        private void Awake()
        {
            Log = Logger;

            EnableCultivatorRotation = Config.Bind(
                "Tools",
                "Enable Cultivator Rotation",
                false,
                "Allows axis rotation while using the cultivator.");

            CycleAxisKey = Config.Bind(
                "Controls",
                "Cycle Axis",
                new KeyboardShortcut(KeyCode.G),
                "Cycles the building rotation axis: Y -> X -> Z -> Y.");

            ResetRotationKey = Config.Bind(
                "Controls",
                "Reset Rotation",
                new KeyboardShortcut(KeyCode.G, KeyCode.LeftShift),
                "Resets the placement rotation.");

            RotationStep = Config.Bind(
                "Rotation",
                "Rotation Step",
                22.5f,
                "Degrees rotated per mouse wheel step. 22.5 is vanilla (11.25 is half).");

            AlternateRotationKey = Config.Bind(
                "Controls",
                "Alternate Rotation Key",
                new KeyboardShortcut(KeyCode.LeftShift),
                "Hold this key while rotating to use the alternate rotation step.");

            AlternateRotationStep = Config.Bind(
                "Rotation",
                "Alternate Rotation Step",
                90.0f,
                "Degrees rotated per mouse wheel step while holding the alternate rotation key.");

            // The GUID is used as the Harmony id so that OnDestroy can remove exactly these
            // patches.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();

            Logger.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        private void OnDestroy()
        {
            // The null check covers the case where Awake did not get as far as creating the
            // Harmony instance.
            _harmony?.UnpatchSelf();
        }

        private static void CycleAxis()
        {
            _currentAxis =
                _currentAxis == RotationAxis.Y ? RotationAxis.X
                : _currentAxis == RotationAxis.X ? RotationAxis.Z
                : RotationAxis.Y;

            ShowMessage($"Rotation Axis: {_currentAxis}");
        }

        private static void ResetRotation()
        {
            _placementRotation = Quaternion.identity;
            _currentAxis = RotationAxis.Y;
            ShowMessage("Rotation Reset - Axis: Y");
        }

        private static void Rotate(int direction)
        {
            if (direction == 0)
            {
                return;
            }

            // With the defaults, one scroll notch turns 22.5 degrees, or 90 degrees while Left
            // Shift is held.
            float step = AlternateRotationKey.Value.IsPressed()
                ? AlternateRotationStep.Value
                : RotationStep.Value;

            float rotationAmount = direction * step;

            var axis =
                _currentAxis == RotationAxis.X ? Vector3.right
                : _currentAxis == RotationAxis.Z ? Vector3.forward
                : Vector3.up;

            // Multiplying the new turn on the left applies it after the existing rotation about a
            // world axis. For example, after a 90 degree yaw, a step on X still tilts the piece
            // about world right, not about its own turned side.
            _placementRotation = Quaternion.AngleAxis(rotationAmount, axis) * _placementRotation;
        }

        private static void ShowMessage(string message)
        {
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, message, 0, null, false, true);
            }
        }

        /// <summary>
        /// Takes the same three floats as Quaternion.Euler so the call can be swapped in the IL
        /// without changing the values on the stack. The game's angles are used only when a
        /// cultivator is held with its option off; with no local player, the custom rotation is
        /// returned.
        /// </summary>
        private static Quaternion GetPlacementRotation(float x, float y, float z)
        {
            Player player = Player.m_localPlayer;
            if (player != null && !RotationEnabledForCurrentTool(player))
            {
                return Quaternion.Euler(x, y, z);
            }

            return _placementRotation;
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacement", typeof(bool), typeof(float))]
        private static class Player_UpdatePlacement_Patch
        {
            private static void Postfix(Player __instance, bool takeInput, float dt)
            {
                // Only the local player's input drives the shared rotation; other players' updates
                // would otherwise change it too.
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }

                if (!takeInput)
                {
                    return;
                }

                if (!__instance.InPlaceMode())
                {
                    return;
                }

                if (!RotationEnabledForCurrentTool(__instance))
                {
                    return;
                }

                // Skips input while the piece selection window is open, so scrolling through that
                // window does not rotate the ghost.
                if (Hud.instance != null
                    && Hud.instance.m_buildHud != null
                    && Hud.instance.m_buildHud.activeSelf
                    && Hud.instance.m_pieceSelectionWindow != null
                    && Hud.instance.m_pieceSelectionWindow.activeSelf)
                {
                    return;
                }

                // The reset is checked first and returns, so a frame where both the reset and
                // cycle shortcuts register only performs the reset.
                if (ResetRotationKey.Value.IsDown())
                {
                    ResetRotation();
                    return;
                }

                if (CycleAxisKey.Value.IsDown())
                {
                    CycleAxis();
                    return;
                }

                // Sign turns any wheel amount into -1, 0 or 1, so each frame applies at most one
                // step whatever the scroll speed.
                int scrollDirection = System.Math.Sign(Input.GetAxis("Mouse ScrollWheel"));
                if (scrollDirection != 0)
                {
                    Rotate(scrollDirection);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class Player_UpdatePlacementGhost_Patch
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var codes = new List<CodeInstruction>(instructions);

                var eulerMethod = AccessTools.Method(
                    typeof(Quaternion),
                    nameof(Quaternion.Euler),
                    new[] { typeof(float), typeof(float), typeof(float) });

                var replacementMethod = AccessTools.Method(
                    typeof(AdvancedHammerRotationPlugin),
                    nameof(GetPlacementRotation));

                var placeRotationField = AccessTools.Field(typeof(Player), "m_placeRotation");

                bool patched = false;

                // Only the first Euler call that passes the m_placeRotation test is replaced; the
                // break below stops the scan.
                for (int i = 0; i < codes.Count; i++)
                {
                    if (!codes[i].Calls(eulerMethod))
                    {
                        continue;
                    }

                    bool usesPlaceRotation = false;

                    // Looks back up to 12 instructions for any use of m_placeRotation, clamped at
                    // the start of the method, to pick out the Euler call fed by the player's
                    // placement angle.
                    for (int j = System.Math.Max(0, i - 12); j < i; j++)
                    {
                        var field = codes[j].operand as FieldInfo;
                        if (field != null && field == placeRotationField)
                        {
                            usesPlaceRotation = true;
                            break;
                        }
                    }

                    if (!usesPlaceRotation)
                    {
                        continue;
                    }

                    // Replace Quaternion.Euler(x, y, z) with GetPlacementRotation(x, y, z).
                    codes[i] = new CodeInstruction(OpCodes.Call, replacementMethod);
                    patched = true;

                    Log.LogInfo("Patched Valheim placement rotation successfully.");
                    break;
                }

                // When nothing matched, the IL is returned unchanged, so the ghost keeps the
                // game's rotation even though the input postfix still updates the quaternion.
                if (!patched)
                {
                    Log.LogError("Could not locate Valheim's placement rotation code. Axis Rotation will not function.");
                }

                return codes;
            }
        }
    }
}
