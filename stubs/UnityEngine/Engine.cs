// Stand-in for the Unity engine's objects and player loop (UnityEngine.dll):
// no scene and no drawing, only components, transforms, rigidbodies, time and
// keys, run by a frame loop that the host calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;

        // Takes the object and everything under it out of the loop.
        public static void Destroy(Object obj)
        {
            // Removal happens at once and works only on GameObjects, since a component fails the
            // cast. Unity, by contrast, destroys any Object and defers it to the end of the frame.
            var root = ((GameObject)obj).transform;
            GameObject.live.RemoveAll(g => g.transform.IsChildOf(root));
        }

        public static void DontDestroyOnLoad(Object target) { }   // no scene loads here
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            live.Add(this);
        }

        public bool activeInHierarchy => live.Contains(this);

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            Engine.Call(c, "Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name => gameObject.name;

        public T[] GetComponentsInChildren<T>() => GameObject.live
            .Where(g => g.transform.IsChildOf(transform)).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public class MonoBehaviour : Component { }

    // World values are kept as they are set; a child follows its parent only
    // in scale (lossyScale) and on SetParent.
    public class Transform : Component
    {
        public Transform parent { get; private set; }
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent = p;
            if (!worldPositionStays) position = p.position;
        }

        public bool IsChildOf(Transform t) => this == t || parent != null && parent.IsChildOf(t);
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public float linearDamping;
        public bool isKinematic;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
    }

    public static class Time
    {
        public static float time, deltaTime, fixedTime;
        public static float fixedDeltaTime = 0.02f;
        public static int frameCount;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        // Host: the key reads as down during the next frame.
        public static void Press(KeyCode key) => pressed.Add(key);

        internal static void NextFrame()
        {
            down.Clear();
            down.UnionWith(pressed);
            pressed.Clear();
        }
    }

    // The player loop: the host calls Frame once a frame.
    public static class Engine
    {
        static double time, fixedTime;   // kept in double so steps don't drift off the frames

        public static void Frame(float seconds)
        {
            Time.frameCount++;
            Time.deltaTime = seconds;
            Time.time = (float)(time += seconds);
            Input.NextFrame();
            while (fixedTime + Time.fixedDeltaTime <= time)
            {
                Time.fixedTime = (float)(fixedTime += Time.fixedDeltaTime);
                CallAll("FixedUpdate");
                foreach (var rb in Live().OfType<Rigidbody>())
                {
                    // Gravity is never added here, and kinematic bodies move too. In Unity,
                    // gravity acts on bodies that use it, and kinematic bodies ignore their
                    // velocity.
                    rb.transform.position += rb.linearVelocity * Time.fixedDeltaTime;
                    rb.linearVelocity *= 1f / (1f + rb.linearDamping * Time.fixedDeltaTime);
                }
            }
            // No Start message is sent here, unlike Unity, which calls Start once before a
            // component's first Update.
            CallAll("Update");
            CallAll("LateUpdate");
        }

        static List<Component> Live() => GameObject.live.SelectMany(g => g.components).ToList();

        static void CallAll(string message)
        {
            foreach (var c in Live())
                if (c.gameObject.activeInHierarchy) Call(c, message);
        }

        internal static void Call(Component c, string message)
        {
            var m = c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
    }
}
