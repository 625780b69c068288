/*
 * Registers the skateboard plugin: it binds the settings, applies the Harmony patches in
 * BodyPatches and ViewPatches, and creates a hidden runner object that persists across scenes.
 * Each frame the runner calls XPad.Poll, then either toggles the board or, while riding, triggers
 * an ollie. It then calls Skate.Validate so the board is dropped once the player body changes. The
 * config entries are static fields, so the patch and board code read the current values directly.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GK2Skateboard
{
    [BepInPlugin(Guid, "Skateboard", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "brinolor.gk2.skateboard";
        public const string Version = "1.0.0";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<float> TopSpeedMult, AccelTime, CoastTime, TurnRate, BrakeTime;
        internal static ConfigEntry<bool> DebugLog;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<string> PadButton, OlliePadButton;
        internal static ConfigEntry<KeyboardShortcut> OllieKey;
        internal static ConfigEntry<int> RideHeightPx, OllieHeightPx;

        void Awake()
        {
            Log = Logger;
            ToggleKey     = Config.Bind("Controls", "ToggleKey", new KeyboardShortcut(KeyCode.K), "Hop on / off the skateboard.");
            // Top speed is the measured walk speed times this value. With the 3.8 fallback walk
            // speed, the default gives 3.8 × 1.9 = 7.22 screen units per second. Skate.Apply
            // divides top speed by each Seconds setting, floored at 0.05: with AccelSeconds 0.45,
            // speed grows by about 16 units per second.
            TopSpeedMult  = Config.Bind("Feel", "TopSpeedMultiplier", 1.9f, "Top speed relative to the keeper's measured walking speed.");
            AccelTime     = Config.Bind("Feel", "AccelSeconds", 0.45f, "Seconds of pushing to go from standstill to top speed.");
            CoastTime     = Config.Bind("Feel", "CoastSeconds", 1.2f, "Seconds to roll from top speed to a stop with no input.");
            TurnRate      = Config.Bind("Feel", "TurnDegreesPerSecond", 900f, "How fast the board carves toward the stick direction. Higher = tighter.");
            BrakeTime     = Config.Bind("Feel", "BrakeSeconds", 0.3f, "Seconds to stop from top speed when pushing the opposite way.");
            PadButton     = Config.Bind("Controls", "PadToggle", "L3", "Gamepad button that toggles the board (XInput names: A B X Y LB RB LT RT L3 R3 Back Start DpadUp/Down/Left/Right; empty = off). L3 is unused by GK2.");
            OlliePadButton = Config.Bind("Controls", "PadOllie", "RT", "Gamepad button for an ollie while riding. RT is unused by GK2; A is Interaction, so avoid it.");
            OllieKey      = Config.Bind("Controls", "OllieKey", new KeyboardShortcut(KeyCode.Space), "Keyboard ollie while riding.");
            RideHeightPx  = Config.Bind("Visual", "RideHeightPixels", 5, "Art pixels the keeper is lifted to stand on the deck.");
            OllieHeightPx = Config.Bind("Visual", "OllieHeightPixels", 14, "Peak height of an ollie, in art pixels.");
            Volume        = Config.Bind("Audio", "Volume", 0.6f, new ConfigDescription("Board sound volume (on top of the game's SFX volume).", new AcceptableValueRange<float>(0f, 1f)));
            DebugLog      = Config.Bind("Debug", "VerboseLog", false, "Log speeds and renderer setup.");

            // Both patch classes are applied through one Harmony instance, whose id is the plugin
            // Guid.
            Harmony h = new Harmony(Guid);
            h.CreateClassProcessor(typeof(BodyPatches)).Patch();
            h.CreateClassProcessor(typeof(ViewPatches)).Patch();

            // HideAndDontSave together with DontDestroyOnLoad keeps the runner, and with it the
            // per-frame Update, alive through scene loads.
            var go = new GameObject("GK2Skateboard.Runner");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<SkateRunner>();

            Log.LogInfo($"Skateboard {Version} loaded. Toggle: {ToggleKey.Value}");
        }
    }

    class SkateRunner : MonoBehaviour
    {
        static bool PadDown(string name) { return XPad.Down(XPad.MaskFor(name)); }

        /// <summary>
        /// Only MainKey is checked, so modifiers in the shortcut are ignored; KeyCode.None disables
        /// the key.
        /// </summary>
        static bool KeyDown(KeyboardShortcut k) { return k.MainKey != KeyCode.None && Input.GetKeyDown(k.MainKey); }

        void Update()
        {
            XPad.Poll();
            // The toggle takes priority. If both buttons go down in the same frame, only the
            // toggle happens. An ollie fires only while riding, and is skipped if no view exists.
            if (KeyDown(Plugin.ToggleKey.Value) || PadDown(Plugin.PadButton.Value)) Skate.Toggle();
            else if (Skate.Active && (KeyDown(Plugin.OllieKey.Value) || PadDown(Plugin.OlliePadButton.Value)))
                Skate.View?.Ollie();
            Skate.Validate();
        }
    }
}
