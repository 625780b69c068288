using HarmonyLib;
using UnityEngine;

namespace GK2Skateboard
{
    // One board, world-wide.
    static class Skate
    {
        public static bool Active;
        public static PlayerPhysicalBody Body;
        static float savedDamping;
        static BoardView view;
        /// <summary>
        /// ToScreen undoes ToWorld: world (1, 0.6, 0.8) maps to about screen (1, 1, 1).
        /// </summary>
        static readonly Vector3 WorldScale = new Vector3(1f, 0.5999999f, 0.8f);

        // InputScreen: desired push in screen axes. The board's velocity is
        // kept in screen units and converted to world units on hand-off.
        // Each fixed frame the world velocity is captured before the game's
        // physics step and the board's velocity is applied after it; the
        // integration runs only once per fixed frame.
        public static Vector3 InputScreen;
        static Vector3 capturedWorldVel;
        static bool captured;
        static Vector3 resultScreen;
        static float integratedAt = -1f;

        // Top speed = the keeper's measured walking speed × multiplier.
        static float walkSpeed = 3.8f;   // fallback until measured
        static bool walkMeasured;
        public static Vector3 ToWorld(Vector3 s) => Vector3.Scale(s, WorldScale);
        public static Vector3 ToScreen(Vector3 w) => new Vector3(w.x, w.y / WorldScale.y, w.z / WorldScale.z);
        public static float TopSpeed => walkSpeed * Plugin.TopSpeedMult.Value;
        public static BoardView View => view;
        public static Vector3 ScreenVelocity => resultScreen;

        public static float LastMoveCallTime = -1f;  // fixedTime of the last MoveByDirection

        static PlayerController Controller => MainGame.Instance != null ? MainGame.PlayerController : null;

        public static void Toggle()
        {
            if (Active) { Dismount("toggled off"); return; }
            var pc = Controller;
            if (pc == null || pc.PhysicalBody == null || !pc.IsControlsEnabled) return;
            Mount(pc);
        }

        static void Mount(PlayerController pc)
        {
            Body = pc.PhysicalBody;
            var rb = Body.Rb;
            // Damping is zeroed so only the coast rate slows the board; it is restored on
            // dismount.
            savedDamping = rb.linearDamping;
            rb.linearDamping = 0f;
            // Seeds from the current ground velocity so mounting mid-walk keeps momentum.
            resultScreen = ToScreen(Vector3.ProjectOnPlane(rb.linearVelocity, -Body.GravityNormalized));
            // Cleared so the first fixed frame after mounting integrates.
            integratedAt = -1f;
            LastMoveCallTime = -1f;
            Active = true;

            var go = new GameObject("GK2Skateboard.Board");
            // Parented to the keeper's view so the board follows her.
            go.transform.SetParent(Body.PlayerView.transform, false);
            view = go.AddComponent<BoardView>();
            view.Init(Body.PlayerView);

            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo($"Mounted. damping was {savedDamping:F2}, walk ref {walkSpeed:F2}{(walkMeasured ? "" : " (default)")}, top {TopSpeed:F2}");
        }

        public static void Dismount(string why)
        {
            // A second call does nothing, so the damping is restored only once.
            if (!Active) return;
            Active = false;
            dismountedAt = Time.time;
            // Body or its Rigidbody may already be gone when the player was replaced.
            if (Body != null && Body.Rb != null) Body.Rb.linearDamping = savedDamping;
            if (view != null) Object.Destroy(view.gameObject);
            view = null;
            Body = null;
            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo($"Dismounted: {why}");
        }

        // Measures the walking speed while on foot, so the top speed keeps
        // the same ratio as the keeper gets faster. New samples far from the
        // current reference are ignored; close ones are blended in slowly.
        public static void ObserveWalk(PlayerPhysicalBody body, bool hasInput)
        {
            if (Active || !hasInput) { walkInputSince = -1f; return; }
            if (walkInputSince < 0f) walkInputSince = Time.time;
            // For 2 s after dismounting the body may still carry board speed, which would skew the
            // walk reference.
            if (Time.time - dismountedAt < 2f) return;
            if (Time.time - walkInputSince < 0.5f) return;   // walk accelerates, measure full speed
            float s = ToScreen(Vector3.ProjectOnPlane(body.Rb.linearVelocity, -body.GravityNormalized)).magnitude;
            if (s < 1f || s > 8f) return;                    // stuck / implausible
            if (!walkMeasured) { walkMeasured = true; walkSpeed = s; return; }
            // With a reference of 3.8, samples from 2.28 to 5.32 count, each moving it 2% toward
            // the sample.
            if (Mathf.Abs(s - walkSpeed) < walkSpeed * 0.4f) // plausible trend, slow adapt
                walkSpeed = Mathf.Lerp(walkSpeed, s, 0.02f);
        }
        static float dismountedAt = -10f;
        static float walkInputSince = -1f;

        public static void Validate()
        {
            if (!Active) return;
            var pc = Controller;
            if (Body == null || pc == null || pc.PhysicalBody != Body) Dismount("player changed");
        }

        // Called before the game's physics step.
        public static void Capture(PlayerPhysicalBody body)
        {
            // Keeps the first capture of the fixed frame; a later UpdatePhysics call would
            // otherwise read the velocity the board already wrote.
            if (integratedAt == Time.fixedTime) return;   // already captured this fixed frame
            capturedWorldVel = body.Rb.linearVelocity;
            captured = true;
        }

        public static void Apply(PlayerPhysicalBody body)
        {
            var rb = body.Rb;
            // A kinematic body ignores velocity, so nothing is integrated or written.
            if (rb.isKinematic) return;
            float dt = Time.fixedDeltaTime;

            // Without a MoveByDirection call in this step, the board's
            // velocity is dropped.
            if (Time.fixedTime - LastMoveCallTime > dt * 1.5f)
            {
                // The 1.5 × dt margin absorbs fixedTime rounding. Returning leaves the game's own
                // velocity on the body, and the next push starts from zero.
                resultScreen = Vector3.zero;
                return;
            }

            // Integrate once per fixed frame.
            if (integratedAt != Time.fixedTime && captured)
            {
                // Clearing captured means the next integration needs a fresh capture.
                integratedAt = Time.fixedTime; captured = false;
                Vector3 v = ToScreen(Vector3.ProjectOnPlane(capturedWorldVel, -body.GravityNormalized));

                // Each feel time is floored at 0.05 s, so zero or negative settings cannot divide
                // by zero or reverse the rate.
                float top = TopSpeed;
                if (InputScreen.sqrMagnitude > 0.0001f)
                {
                    var d = InputScreen.normalized;
                    float mag = v.magnitude;
                    // Below 0.3 the heading is unreliable, so the board starts straight along the
                    // input. Pushing more than 150° against the motion brakes instead of turning.
                    var cur = mag > 0.3f ? v / mag : d;
                    if (mag > 0.3f && Vector3.Angle(cur, d) > 150f)
                        mag = Mathf.MoveTowards(mag, 0f, top / Mathf.Max(0.05f, Plugin.BrakeTime.Value) * dt);
                    else
                    {
                        cur = Vector3.RotateTowards(cur, d, Plugin.TurnRate.Value * Mathf.Deg2Rad * dt, 0f);
                        // With walk 3.8, multiplier 1.9 and a 0.02 s step: top 7.22, gain 7.22 /
                        // 0.45 × 0.02 ≈ 0.32 per step, about 22 steps to top.
                        mag += top / Mathf.Max(0.05f, Plugin.AccelTime.Value) * dt;     // standstill -> top in AccelSeconds
                    }
                    v = cur * mag;
                }
                else
                    v = Vector3.MoveTowards(v, Vector3.zero, top / Mathf.Max(0.05f, Plugin.CoastTime.Value) * dt);

                // Also cuts speed carried in from the game's velocity, such as a fall, down to top
                // in one step.
                if (v.magnitude > top) v = v.normalized * top;

                resultScreen = v;
                if (Plugin.DebugLog.Value && Time.frameCount % 30 == 0)
                    Plugin.Log.LogInfo($"skate speed {v.magnitude:F2}/{top:F2}");
            }

            // Keep the velocity along gravity that the game produced and
            // replace the part in the ground plane with the board's velocity.
            var wv = rb.linearVelocity;
            var gn = -body.GravityNormalized;
            // Component along gravity; falling and landing stay under the game's control.
            Vector3 snapY = wv - Vector3.ProjectOnPlane(wv, gn);
            rb.linearVelocity = snapY + Vector3.ProjectOnPlane(ToWorld(resultScreen), gn);
        }
    }

    [HarmonyPatch(typeof(PlayerPhysicalBody))]
    static class BodyPatches
    {
        /// <summary>
        /// Private members are looked up by name; if one is missing, these lookups fail when the
        /// class first loads.
        /// </summary>
        static readonly AccessTools.FieldRef<PlayerPhysicalBody, bool> HasPhysUpdated =
            AccessTools.FieldRefAccess<PlayerPhysicalBody, bool>("hasPhysUpdatedThisFixedFrame");
        static readonly AccessTools.FieldRef<PlayerPhysicalBody, bool> MovedThisFrame =
            AccessTools.FieldRefAccess<PlayerPhysicalBody, bool>("movedByDirectionThisFrame");
        static readonly System.Reflection.MethodInfo UpdatePhysicsM =
            AccessTools.Method(typeof(PlayerPhysicalBody), "UpdatePhysics");
        static readonly System.Reflection.MethodInfo HasMovementPossibilityM =
            AccessTools.Method(typeof(PlayerPhysicalBody), "HasMovementPossibility");
        static readonly System.Reflection.MethodInfo GetFacingDirectionM =
            AccessTools.Method(typeof(PlayerPhysicalBody), "GetFacingDirection");
        static readonly System.Reflection.MethodInfo SetAnimStateM =
            AccessTools.Method(typeof(PlayerPhysicalBody), "SetCurrentAnimationState");

        // Whole-method replacement while riding: records the push direction
        // and facing instead of walking.
        [HarmonyPrefix, HarmonyPatch("MoveByDirection")]
        static bool MoveByDirectionPrefix(PlayerPhysicalBody __instance, Vector2 direction)
        {
            if (!Skate.Active || __instance != Skate.Body) return true;
            // Skipping the original here means no walking and no board push while paused.
            if (__instance.PhysicsConfig == null || MainGame.IsGamePaused) return false;
            // Must be set before UpdatePhysics runs below, since Apply inside it compares against
            // this time and would otherwise drop the board's velocity.
            Skate.LastMoveCallTime = Time.fixedTime;
            UpdatePhysicsM.Invoke(__instance, null);
            if ((bool)HasMovementPossibilityM.Invoke(__instance, new object[] { direction }))
            {
                Vector3 gravity = __instance.GravityNormalized;
                // These rotations tilt the flat stick vector to match the current gravity; with
                // gravity equal to Physics.gravity both are identity.
                var fixUp = Quaternion.FromToRotation(Physics.gravity.normalized, Vector3.ProjectOnPlane(gravity, Vector3.right));
                var fixFront = Quaternion.FromToRotation(Physics.gravity.normalized, Vector3.ProjectOnPlane(gravity, Vector3.back));
                Skate.InputScreen = fixUp * fixFront * new Vector3(direction.x, 0f, direction.y).normalized;
                __instance.PlayerView.UpdateAnimationDirection((Vector2)GetFacingDirectionM.Invoke(__instance, new object[] { direction }));
            }
            else Skate.InputScreen = Vector3.zero;
            // The keeper keeps the walking animation while riding.
            SetAnimStateM.Invoke(__instance, new object[] { AnimationState.WalkingHero });
            MovedThisFrame(__instance) = true;
            return false;
        }

        // ---- walk measurement (postfix: MoveByDirection already ran) ----
        [HarmonyPostfix, HarmonyPatch("MoveByDirection")]
        static void MoveByDirectionPostfix(PlayerPhysicalBody __instance, Vector2 direction)
            => Skate.ObserveWalk(__instance, direction.sqrMagnitude > 0.01f);

        // ---- velocity hand-off around the physics step ----
        [HarmonyPrefix, HarmonyPatch("UpdatePhysics")]
        static void UpdatePhysicsPrefix(PlayerPhysicalBody __instance, out bool __state)
        {
            // Only the first physics update of a fixed frame for the ridden body; __state carries
            // that to the postfix so Apply runs only after Capture.
            __state = Skate.Active && __instance == Skate.Body
                && __instance.PhysicsConfig != null && !HasPhysUpdated(__instance);
            if (__state) Skate.Capture(__instance);
        }
        [HarmonyPostfix, HarmonyPatch("UpdatePhysics")]
        static void UpdatePhysicsPostfix(PlayerPhysicalBody __instance, bool __state)
        {
            if (__state) Skate.Apply(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerView), "LateUpdate")]
    static class ViewPatches
    {
        [HarmonyPostfix]
        static void Postfix(PlayerView __instance)
        {
            var view = Skate.View;
            if (!Skate.Active || view == null) return;
            // Other PlayerView instances also run LateUpdate; only the ridden keeper's view places
            // the board.
            if (Skate.Body == null || Skate.Body.PlayerView != __instance) return;
            view.Place(__instance.transform.position);
        }
    }
}
