// Stand-in for the game GK2 (Assembly-CSharp.dll): the keeper, her body,
// view and controls, with the members the plug-in reaches. She walks at
// her walking speed toward the stick; no level, no art, no sound of her own.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public enum AnimationState { Idle, WalkingHero }

public enum Direction { Right, UpRight, Up, UpLeft, Left, DownLeft, Down, DownRight }

public static class DirectionExtensions
{
    // Degrees from +x, counter-clockwise, to the nearest of the eight.
    public static Direction ConvertFromSignedAngle(float degrees) => (Direction)(((int)Mathf.Round(degrees / 45f) % 8 + 8) % 8);
}

public class PhysicsConfig
{
    public float WalkingSpeed = 3f;
}

public class MainGame : MonoBehaviour
{
    public static MainGame Instance;
    public static PlayerController PlayerController;
    public static bool IsGamePaused;

    void Awake()
    {
        Instance = this;
        NewPlayer();
    }

    // Host: hands the game a new keeper in place of the old one.
    public static void NewPlayer()
    {
        if (PlayerController != null) Destroy(PlayerController.gameObject);
        var go = new GameObject("Player");
        var viewGo = new GameObject("PlayerView");
        viewGo.transform.SetParent(go.transform, false);
        viewGo.transform.localScale = new Vector3(1f, 1.6666667f, 1f);
        var sr = viewGo.AddComponent<SpriteRenderer>();
        sr.sprite = Sprite.Create(new Texture2D(32, 48, TextureFormat.RGBA32, false), new Rect(0f, 0f, 32f, 48f), new Vector2(0.5f, 0f), 100f);
        sr.sharedMaterial = new Material { name = "Sprites-Default" };
        sr.sortingOrder = 10;
        viewGo.AddComponent<AudioSource>().outputAudioMixerGroup = new AudioMixerGroup { name = "SFX" };
        var view = viewGo.AddComponent<PlayerView>();
        view.PlayerAnimation = viewGo.AddComponent<PlayerAnimation>();

        var body = go.AddComponent<PlayerPhysicalBody>();
        body.Rb = go.AddComponent<Rigidbody>();
        body.Rb.linearDamping = 10f;
        body.PlayerView = view;
        body.PhysicsConfig = new PhysicsConfig();
        PlayerController = go.AddComponent<PlayerController>();
        PlayerController.PhysicalBody = body;
    }
}

public class PlayerController : MonoBehaviour
{
    public PlayerPhysicalBody PhysicalBody;
    public bool IsControlsEnabled = true;
    public Vector2 Stick;   // set by the host

    void FixedUpdate() => PhysicalBody.Step(IsControlsEnabled, Stick);
}

public class PlayerPhysicalBody : MonoBehaviour
{
    public Rigidbody Rb;
    public PlayerView PlayerView;
    public PhysicsConfig PhysicsConfig;
    public Vector3 GravityNormalized => Physics.gravity.normalized;
#pragma warning disable CS0414   // set, not read here
    bool hasPhysUpdatedThisFixedFrame, movedByDirectionThisFrame;
#pragma warning restore CS0414
    AnimationState animationState;

    internal void Step(bool controls, Vector2 stick)
    {
        hasPhysUpdatedThisFixedFrame = movedByDirectionThisFrame = false;
        if (controls) MoveByDirection(stick);
        UpdatePhysics();
    }

    public void MoveByDirection(Vector2 direction)
    {
        UpdatePhysics();
        var v = Rb.linearVelocity;
        bool moving = HasMovementPossibility(direction);
        var walk = moving ? direction.normalized * PhysicsConfig.WalkingSpeed : default(Vector2);
        Rb.linearVelocity = new Vector3(walk.x, v.y, walk.y);
        if (moving) PlayerView.UpdateAnimationDirection(GetFacingDirection(direction));
        SetCurrentAnimationState(moving ? AnimationState.WalkingHero : AnimationState.Idle);
        movedByDirectionThisFrame = true;
    }

    // Runs once a fixed step; the keeper's velocity is set by MoveByDirection.
    void UpdatePhysics()
    {
        if (hasPhysUpdatedThisFixedFrame) return;
        hasPhysUpdatedThisFixedFrame = true;
    }

    bool HasMovementPossibility(Vector2 direction) => direction.sqrMagnitude > 0.01f;
    Vector2 GetFacingDirection(Vector2 direction) => direction.normalized;
    void SetCurrentAnimationState(AnimationState state) => animationState = state;
}

public class PlayerView : MonoBehaviour
{
    public PlayerAnimation PlayerAnimation;
    Vector2 animationDirection = new Vector2(-1f, 0f);

    public void UpdateAnimationDirection(Vector2 direction) => animationDirection = direction;
    public Vector2 GetAnimationDirection() => animationDirection;

    // The view stands where the body is.
    void LateUpdate() => transform.position = transform.parent.position;
}

public class PlayerAnimation : MonoBehaviour
{
    List<SpriteRenderer> spriteRenderers;

    void Awake() => spriteRenderers = new List<SpriteRenderer>(GetComponentsInChildren<SpriteRenderer>());
}
