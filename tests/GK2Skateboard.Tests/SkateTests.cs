using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GK2Skateboard.Tests
{
    public class SkateTests
    {
        /// <summary>
        /// Collects every console line from the static constructor on; tests read it whole, or from
        /// a length taken beforehand.
        /// </summary>
        static readonly StringWriter Log = new StringWriter();

        /// <summary>
        /// Sets the buttons and triggers that XPad's next poll of xinput1_4 reads back.
        /// </summary>
        [DllImport("xinput1_4")]
        static extern void XPadSet(ushort buttons, byte leftTrigger, byte rightTrigger);

        // Loaded once, as BepInEx loads it, with the player's config file.
        static SkateTests()
        {
            // The file gives TopSpeedMultiplier 2.5 and Volume 0.4 but no AccelTime, so the
            // settings test expects the default 0.45 for that one.
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/brinolor.gk2.skateboard.cfg", "# mine\n[Feel]\nTopSpeedMultiplier = 2.5\n[Audio]\nVolume = 0.4\n");
            // Redirected before the Plugin exists, so its load message lands in Log.
            Console.SetOut(Log);
            // The game comes first so a keeper exists when the Plugin starts.
            new GameObject("Game").AddComponent<MainGame>();
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        public SkateTests()
        {
            // Ends any ride a previous test left running.
            Skate.Dismount("next test");
            MainGame.IsGamePaused = false;
            // A new keeper resets damping, walking speed and IsControlsEnabled, which several
            // tests change.
            MainGame.NewPlayer();
        }

        static PlayerPhysicalBody Body => MainGame.PlayerController.PhysicalBody;
        static float Top => Skate.TopSpeed;
        /// <summary>
        /// Horizontal velocity only, so an added vertical part never counts as speed.
        /// </summary>
        static float Speed => Skate.ToScreen(Vector3.ProjectOnPlane(Body.Rb.linearVelocity, Vector3.up)).magnitude;
        /// <summary>
        /// Index 0 is the sprite on PlayerView itself, ahead of the board's, which is parented
        /// under it.
        /// </summary>
        static SpriteRenderer Keeper => Body.PlayerView.GetComponentsInChildren<SpriteRenderer>()[0];
        /// <summary>
        /// World height of the keeper sprite above the body, turned into pixels at the sprite's 100
        /// per unit and divided by the view's scale: a lift of 5 at scale 1.6667 is about 0.083
        /// world units.
        /// </summary>
        static float Lift => (Keeper.transform.position.y - Body.transform.position.y) * 100f / Keeper.transform.lossyScale.y;

        static void Run(float seconds, float x = 0f, float y = 0f)
        {
            MainGame.PlayerController.Stick = new Vector2(x, y);
            // Frame count is seconds × 60 rounded: 0.225 s gives 13.5, rounded to 14. The stick
            // stays set after Run returns.
            for (int i = 0; i < Math.Round(seconds * 60f); i++) Engine.Frame(1f / 60f);
        }

        static void Press(KeyCode key)
        {
            Input.Press(key);
            Engine.Frame(1f / 60f);
        }

        static void Pad(ushort buttons, byte rightTrigger = 0)
        {
            XPadSet(buttons, 0, rightTrigger);
            // Six frames held; XPad reports only the first as a press, so one toggle or ollie.
            Run(0.1f);   // held: counts once
            XPadSet(0, 0, 0);
            // A released frame, so the next Pad call is a fresh press.
            Engine.Frame(1f / 60f);
        }

        [Fact]
        public void LoadsAndPatchesTheGame()
        {
            Assert.Contains("[Info   :Skateboard] Skateboard 1.0.0 loaded. Toggle: K", Log.ToString());
            // Sorted by name: PlayerView.LateUpdate and the body's MoveByDirection and
            // UpdatePhysics.
            Assert.Equal(new[] { "LateUpdate", "MoveByDirection", "UpdatePhysics" }, Harmony.GetAllPatchedMethods().Select(m => m.Name).OrderBy(n => n));
        }

        [Fact]
        public void SettingsComeFromTheConfigFileElseDefaults()
        {
            Assert.Equal((2.5f, 0.4f, 0.45f), (Plugin.TopSpeedMult.Value, Plugin.Volume.Value, Plugin.AccelTime.Value));
        }

        [Fact]
        public void ToggleKeyHopsOnAndOff()
        {
            Press(KeyCode.K);
            var board = Skate.View.gameObject;
            // Riding zeroes damping; hopping off restores the keeper's 10 and hides the board.
            Assert.Equal((true, 0f), (Skate.Active, Body.Rb.linearDamping));
            Assert.Same(Body.PlayerView.transform, board.transform.parent);
            Press(KeyCode.K);
            Assert.Equal((false, 10f, false), (Skate.Active, Body.Rb.linearDamping, board.activeInHierarchy));
        }

        [Fact]
        public void NoHopOnWhileControlsAreDisabled()
        {
            MainGame.PlayerController.IsControlsEnabled = false;
            Press(KeyCode.K);
            Assert.False(Skate.Active);
        }

        [Fact]
        public void PadTogglesAndOllies()
        {
            // 0x40 is L3, the default toggle button.
            Pad(0x40);   // L3
            Assert.True(Skate.Active);
            // 255 is past the trigger threshold of 30, so RT counts as a press and ollies.
            Pad(0, 255);   // RT
            Run(0.2f);
            Assert.True(Lift > 5f);
            Run(0.5f);
            Pad(0x40);
            Assert.False(Skate.Active);
            // An empty name maps to no button, so this L3 press must not mount.
            Plugin.PadButton.Value = "";
            Pad(0x40);
            Plugin.PadButton.Value = "L3";
            Assert.False(Skate.Active);
        }

        [Fact]
        public void RidePushesCarvesAndCoasts()
        {
            Press(KeyCode.K);
            // Half the 0.45 s AccelTime lands between 30% and 70% of top speed.
            Run(0.45f / 2f, 1f, 0f);
            Assert.InRange(Speed, 0.3f * Top, 0.7f * Top);
            Run(1f, 1f, 0f);
            Assert.Equal(Top, Speed, 3);
            // A vertical part must survive steering: y stays 1 while the heading swings to +z
            // within a degree at full speed.
            Body.Rb.linearVelocity += Vector3.up;   // the game's, along gravity
            Run(0.15f, 0f, 1f);
            Assert.Equal(1f, Body.Rb.linearVelocity.y, 3);
            Assert.InRange(Vector3.Angle(Body.Rb.linearVelocity - Vector3.up, Vector3.forward), 0f, 1f);
            Assert.Equal(Top, Speed, 3);
            // No stick: coasting is mid-range after 0.6 s and stopped 0.65 s later.
            Run(1.2f / 2f);
            Assert.InRange(Speed, 0.3f * Top, 0.7f * Top);
            Run(0.65f);
            Assert.Equal(0f, Speed);
        }

        [Fact]
        public void BrakesOnlyWhenPushedBeyond150Degrees()
        {
            Press(KeyCode.K);
            Run(1f, 1f, 0f);
            // The stick at about 140° from travel only carves; straight back at 180° brakes below
            // 20% within 0.3 s.
            Run(0.2f, -0.77f, 0.64f);   // 140 degrees: a carve
            Assert.Equal(Top, Speed, 3);
            Run(1f, 1f, 0f);
            Run(0.3f, -1f, 0f);
            Assert.InRange(Speed, 0f, 0.2f * Top);
        }

        [Fact]
        public void NothingPushesWhilePausedOrWithoutMoveCall()
        {
            Press(KeyCode.K);
            MainGame.IsGamePaused = true;
            Run(0.5f, 1f, 0f);
            Assert.Equal(0f, Speed);
            MainGame.IsGamePaused = false;
            Run(1f, 1f, 0f);
            MainGame.PlayerController.IsControlsEnabled = false;
            // Three frames without controls, so MoveByDirection is never called and the board
            // velocity must be zero.
            Run(0.05f, 1f, 0f);
            Assert.Equal(Vector3.zero, Skate.ScreenVelocity);
        }

        [Fact]
        public void TopSpeedFollowsTheMeasuredWalk()
        {
            // On foot, the measured walk of 3 gives top speed 3 × 2.5 = 7.5.
            Run(2.5f, 1f, 0f);
            Assert.Equal(3f * 2.5f, Top, 3);
            Body.PhysicsConfig.WalkingSpeed = 9f;   // implausible
            Run(1f, 1f, 0f);
            Assert.Equal(3f * 2.5f, Top, 3);
            Press(KeyCode.K);
            Press(KeyCode.K);
            Body.PhysicsConfig.WalkingSpeed = 2.4f;   // close
            Run(1.5f, 1f, 0f);   // within 2 s of hopping off: not taken
            Assert.Equal(3f * 2.5f, Top, 3);
            Run(1f, 1f, 0f);   // then blended in slowly
            // After the 2 s wait, 2.4 is blended in slowly, leaving top between 6.2 and 7.3.
            Assert.InRange(Top, 2.4f * 2.5f + 0.2f, 3f * 2.5f - 0.2f);
        }

        [Fact]
        public void OllieArcsOnceAndLands()
        {
            Press(KeyCode.K);
            Run(0.1f, 1f, 0f);
            // Riding lifts the keeper 5 pixels while the board stays at body height.
            Assert.Equal((5f, Body.transform.position.y), (Lift, Skate.View.transform.position.y));
            Press(KeyCode.Space);
            Run(0.23f, 1f, 0f);
            // 14 frames into the ollie the keeper is 14 pixels higher; the next Space is ignored
            // midair and the arc lands back at 5.
            Assert.Equal(5f + 14f, Lift, 3);
            Press(KeyCode.Space);   // in the air: no second ollie
            Run(0.25f, 1f, 0f);
            Assert.Equal(5f, Lift, 3);
        }

        [Fact]
        public void OlliePopsAndLandingKnocksThroughTheKeepersOutput()
        {
            Press(KeyCode.K);
            var board = Skate.View.GetComponentsInChildren<AudioSource>()[0];
            // The board's source shares the keeper's mixer group.
            Assert.Same(Body.PlayerView.GetComponentsInChildren<AudioSource>()[0].outputAudioMixerGroup, board.outputAudioMixerGroup);
            Press(KeyCode.Space);
            Run(0.6f);
            // Both clips play at the config file's Volume of 0.4.
            Assert.Equal(new[] { ("SkatePop", 0.4f), ("SkateLand", 0.4f) }, board.Played.Select(p => (p.clip.name, p.volume)));
        }

        [Fact]
        public void BoardArtFollowsFacingAndDistance()
        {
            Press(KeyCode.K);
            var sr = Skate.View.GetComponentsInChildren<SpriteRenderer>()[0];
            // Board copies the keeper's material and sorts one step behind her.
            Assert.Equal((Keeper.sharedMaterial, Keeper.sortingOrder - 1), (sr.sharedMaterial, sr.sortingOrder));
            // The sequence is lazy: its 30 frames run only when the next line enumerates it.
            var frames = Enumerable.Range(0, 30).Select(_ => { Run(1f / 60f, 1f, 0f); return sr.sprite.name + sr.flipX; });
            Assert.Equal(new[] { "Skateboard_0True", "Skateboard_1True" }, frames.Distinct().OrderBy(n => n));
            Run(0.1f, 0f, 1f);
            Assert.Contains(sr.sprite.name + sr.flipX, new[] { "Skateboard_2False", "Skateboard_3False" });
        }

        [Fact]
        public void HopsOffWhenThePlayerChangesOrGoes()
        {
            Press(KeyCode.K);
            // Replacing the keeper mid-ride must dismount within a frame, as must a single frame
            // with no controller.
            MainGame.NewPlayer();
            Run(0.1f);
            Assert.False(Skate.Active);
            Press(KeyCode.K);
            var player = MainGame.PlayerController;
            MainGame.PlayerController = null;
            Engine.Frame(1f / 60f);
            MainGame.PlayerController = player;
            Assert.False(Skate.Active);
        }

        [Fact]
        public void VerboseLogTellsMountSpeedBoardAndDismount()
        {
            // Only log text written after this point is checked.
            int from = Log.GetStringBuilder().Length;
            Plugin.DebugLog.Value = true;
            Press(KeyCode.K);
            Run(1f, 1f, 0f);
            Press(KeyCode.K);
            Plugin.DebugLog.Value = false;
            foreach (var line in new[] { "Mounted.", "Board copies 'PlayerView'", "skate speed", "Board check:", "Dismounted: toggled off" })
                Assert.Contains(line, Log.ToString().Substring(from));
        }
    }
}
