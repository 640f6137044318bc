/*
 * Stand-in for the Unity engine: objects, components and one scene kept in memory, the clock the
 * loader advances, ray casts against box colliders, and audio, animator and GUI objects that keep
 * what was done to them. No rendering, sound or animation runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }
        public static Vector3 down { get { return new Vector3(0, -1, 0); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this * (1f / m) : zero; } }

        public string ToString(string format)
        {
            var c = CultureInfo.InvariantCulture;
            return "(" + x.ToString(format, c) + ", " + y.ToString(format, c) + ", " + z.ToString(format, c) + ")";
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Application
    {
        public static string persistentDataPath { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed here, unlike Unity, where these fields report the current screen or
        /// window resolution.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    // An object of a scene that has been unloaded compares equal to null, as in the engine.
    public class Object : Il2CppObjectBase
    {
        private static int _ids;
        private readonly int _id = ++_ids;
        internal bool destroyed;

        public virtual string name { get; set; }
        public int GetInstanceID() { return _id; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return _id; }
    }

    public class GameObject : Object
    {
        // Every object of the loaded scene; the loader empties it when a new scene loads.
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public int layer;
        public bool activeSelf = true;
        public Transform transform { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Scene.Add(this);
        }

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// No Awake or OnEnable runs here, unlike Unity, which calls Awake on a MonoBehaviour added
        /// to an active object.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            return c;
        }

        // This object and those under it, leaving out inactive ones unless asked for.
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children)
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        internal static IEnumerable<T> All<T>() { return Scene.SelectMany(g => g.components).OfType<T>(); }

        internal static void UnloadScene()
        {
            foreach (var g in Scene)
            {
                g.destroyed = true;
                foreach (var c in g.components) c.destroyed = true;
            }
            Scene.Clear();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() where T : class { return gameObject.components.OfType<T>().FirstOrDefault(); }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            return gameObject.Tree(includeInactive).SelectMany(g => g.components).OfType<T>().ToArray();
        }

        /// <summary>
        /// Inactive objects are searched here too, unlike Unity, whose GetComponentInParent without
        /// arguments returns only components on active objects.
        /// </summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 _local;
        public Transform parent { get; private set; }

        /// <summary>
        /// Only the parent's position is added here, unlike Unity, which also applies the parent's
        /// rotation and scale.
        /// </summary>
        public Vector3 position
        {
            get { return parent == null ? _local : parent.position + _local; }
            set { _local = parent == null ? value : value - parent.position; }
        }

        public void SetParent(Transform p)
        {
            var at = position;
            if (parent != null) parent.children.Remove(this);
            parent = p;
            if (p != null) p.children.Add(this);
            position = at;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This is a plain field that stays null until set, unlike Unity, where this property finds
        /// the enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main;
    }

    // A box centred on its object: enough for the mod's ground and zone tests.
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 size = new Vector3(1, 1, 1);

        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 c = transform.position, h = size * 0.5f;
            return new Vector3(Math.Clamp(point.x, c.x - h.x, c.x + h.x),
                               Math.Clamp(point.y, c.y - h.y, c.y + h.y),
                               Math.Clamp(point.z, c.z - h.z, c.z + h.z));
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    public enum QueryTriggerInteraction { Ignore, Collide }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
                                   int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = new RaycastHit { distance = float.MaxValue };
            var d = direction.normalized;
            foreach (var c in GameObject.All<Collider>())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                // Slab test: the ray's stretch inside the box on each axis must overlap.
                Vector3 lo = c.transform.position - c.size * 0.5f, hi = lo + c.size;
                // Because near starts at 0, a ray whose origin lies inside a box hits it at
                // distance 0, unlike Unity, which does not report colliders that contain the ray's
                // origin.
                float near = 0f, far = maxDistance;
                if (Slab(origin.x, d.x, lo.x, hi.x, ref near, ref far) && Slab(origin.y, d.y, lo.y, hi.y, ref near, ref far)
                    && Slab(origin.z, d.z, lo.z, hi.z, ref near, ref far) && near < hitInfo.distance)
                {
                    hitInfo = new RaycastHit { point = origin + d * near, distance = near };
                }
            }
            return hitInfo.distance <= maxDistance;
        }

        private static bool Slab(float o, float d, float lo, float hi, ref float near, ref float far)
        {
            if (d == 0f) return o >= lo && o <= hi;
            float a = (lo - o) / d, b = (hi - o) / d;
            near = Math.Max(near, Math.Min(a, b));
            far = Math.Min(far, Math.Max(a, b));
            return near <= far;
        }
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        /// <summary>
        /// Here isPlaying is a writable field set by the caller, unlike Unity, where it is
        /// read-only and follows actual playback.
        /// </summary>
        public bool isPlaying, mute, loop;
        public float volume = 1f, maxDistance = 500f;
        public AudioClip clip;
        // Every clip played with PlayOneShot, with its volume.
        public readonly List<(AudioClip clip, float volume)> oneShots = new List<(AudioClip, float)>();

        public void PlayOneShot(AudioClip clip, float volumeScale) { oneShots.Add((clip, volumeScale)); }
        public void Stop() { isPlaying = false; }
    }

    public enum AnimatorControllerParameterType { Bool, Trigger }

    public class AnimatorControllerParameter
    {
        public int nameHash;
        public AnimatorControllerParameterType type;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, bool> _values = new Dictionary<int, bool>();
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public float speed = 1f;
        // The state last started with Play.
        public string playedState;

        public bool GetBool(int id) { bool v; _values.TryGetValue(id, out v); return v; }
        public void SetBool(int id, bool value) { _values[id] = value; }
        /// <summary>
        /// Here the trigger stays set until ResetTrigger, unlike Unity, where a transition that
        /// uses a trigger also clears it.
        /// </summary>
        public void SetTrigger(int id) { _values[id] = true; }
        public void ResetTrigger(int id) { _values[id] = false; }
        public void Play(string stateName, int layer, float normalizedTime) { playedState = stateName; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextAnchor { MiddleCenter }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        // The texts drawn in the current GUI pass, read by the loader.
        internal static readonly List<string> Drawn = new List<string>();

        public static void Label(Rect position, string text, GUIStyle style) { Drawn.Add(text); }
    }
}
