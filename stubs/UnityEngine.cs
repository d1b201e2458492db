// Stand-in for the Unity engine (the host, not rebuilt): only the members the game calls, plain, with
// Unity's null for destroyed objects, a flat scene and a frame loop (Engine) doing Unity's part.
// Nothing is drawn, no physics is simulated, rotation and scale move no children.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        public string name;
        internal bool destroyed;

        public static bool operator ==(Object a, Object b) {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object obj) { return obj != null; }

        public static T Instantiate<T>(T original) where T : Object {
            if (original is GameObject go) {
                // The clone keeps the original's name, unlike Unity, which appends (Clone) to it.
                return Clone(go.transform, null, go.transform.position) as T;
            }
            Component c = original as Component;
            GameObject copy = Clone(c.transform, null, c.transform.position);
            return copy.components[c.gameObject.components.IndexOf(c)] as T;
        }

        static GameObject Clone(Transform original, Transform parent, Vector3 localPosition) {
            GameObject copy = new GameObject(original.gameObject.name);
            copy.activeSelf = original.gameObject.activeSelf;
            copy.transform.parent = parent;
            copy.transform.localPosition = localPosition;
            copy.transform.localEulerAngles = original.localEulerAngles;
            copy.transform.localScale = original.localScale;
            foreach (Component c in original.gameObject.components.GetRange(1, original.gameObject.components.Count - 1)) {
                Component cc = (Component)c.MemberwiseClone();
                cc.gameObject = copy;
                if (cc is Renderer r) {
                    r.material = new Material(r.material.shader);
                }
                if (cc is MonoBehaviour b) {
                    b.awoken = b.started = false;
                }
                copy.components.Add(cc);
            }
            foreach (Transform child in original.children) {
                Clone(child, copy.transform, child.localPosition);
            }
            if (parent == null) {
                copy.Wake();
            }
            return copy;
        }

        /// <summary>
        /// Destruction happens at once, before the call returns, unlike Unity, which delays it
        /// until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) {
            if (!obj) {
                return;
            }
            GameObject go = obj as GameObject;
            Component component = obj as Component;
            if (go != null) {
                foreach (Transform child in go.transform.children.ToArray()) {
                    Destroy(child.gameObject);
                }
                go.transform.parent = null;
                Engine.objects.Remove(go);
            } else {
                component.gameObject.components.Remove(component);
            }
            foreach (Component c in go != null ? go.components : new List<Component> { component }) {
                if (c is MonoBehaviour b && b.awoken) {
                    b.Call("OnDestroy");
                }
                c.destroyed = true;
            }
            obj.destroyed = true;
        }

        public static Object FindObjectOfType(Type type) {
            return Engine.Active<Component>().Find(type.IsInstanceOfType);
        }
    }

    public class Component : Object {
        public GameObject gameObject;
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
    }

    public class Behaviour : Component {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour {
        internal bool awoken, started;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        public void Invoke(string methodName, float time) { InvokeRepeating(methodName, time, 0); }
        public void InvokeRepeating(string methodName, float time, float repeatRate) {
            Engine.invokes.Add(new Engine.Invocation { target = this, method = methodName, due = Time.time + time, rate = repeatRate });
        }

        internal void Call(string methodName) {
            var key = (GetType(), methodName);
            if (!methods.TryGetValue(key, out MethodInfo method)) {
                methods[key] = method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            }
            method?.Invoke(this, null);
        }
    }

    public class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; internal set; } = true;
        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public GameObject(string name) {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            Engine.objects.Add(this);
        }

        /// <summary>
        /// No OnEnable or OnDisable is called, unlike Unity, which calls them on behaviours when
        /// the object becomes active or inactive.
        /// </summary>
        public void SetActive(bool value) {
            activeSelf = value;
            Wake();
        }

        internal void Wake() {
            if (!activeInHierarchy) {
                return;
            }
            foreach (Component c in components.ToArray()) {
                if (c is MonoBehaviour b && !b.awoken) {
                    b.awoken = true;
                    b.Call("Awake");
                }
            }
            foreach (Transform child in transform.children.ToArray()) {
                child.gameObject.Wake();
            }
        }

        public T AddComponent<T>() where T : Component, new() {
            T c = new T { gameObject = this };
            components.Add(c);
            Wake();
            return c;
        }

        public T GetComponent<T>() where T : Component {
            return components.Find(c => c is T) as T;
        }
    }

    public class Transform : Component {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition;
        public Vector3 localEulerAngles;
        public Vector3 localScale = Vector3.one;

        public Vector3 position {
            get { return _parent == null ? localPosition : _parent.position + localPosition; }
            set { localPosition = _parent == null ? value : value - _parent.position; }
        }
        public Vector3 eulerAngles { get { return localEulerAngles; } set { localEulerAngles = value; } }
        public Quaternion rotation { get { return new Quaternion { eulerAngles = localEulerAngles }; } set { localEulerAngles = value.eulerAngles; } }
        public int childCount { get { return children.Count; } }

        public Transform parent {
            get { return _parent; }
            set {
                Vector3 world = position;
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
                position = world;
            }
        }

        /// <summary>
        /// Matches only a direct child's exact name, unlike Unity, which also accepts a
        /// slash-separated path to deeper descendants.
        /// </summary>
        public Transform Find(string n) { return children.Find(c => c.gameObject.name == n); }
        public Transform GetChild(int index) { return children[index]; }
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public float this[int i] { get { return i == 0 ? x : i == 1 ? y : z; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static bool operator ==(Vector3 a, Vector3 b) { return Distance(a, b) < 1e-5f; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public static float Distance(Vector3 a, Vector3 b) {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
        public override string ToString() { return FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})"); }
    }

    public struct Quaternion {
        public Vector3 eulerAngles;
    }

    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Bounds {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min { get { return center - size * 0.5f; } }
        public Vector3 max { get { return center + size * 0.5f; } }
        public bool Intersects(Bounds b) {
            return min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
        }
    }

    public struct Ray {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) {
            this.origin = origin;
            this.direction = direction * (1f / Vector3.Distance(Vector3.zero, direction));
        }
    }

    public struct RaycastHit {
        public Vector3 point;
    }

    public static class Physics {
        // The nearest enabled collider box of an active object along the ray.
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) {
            hit = new RaycastHit();
            float best = maxDistance;
            bool found = false;
            foreach (Collider c in Engine.Active<Collider>()) {
                if (!c.enabled) {
                    continue;
                }
                Bounds b = c.bounds;
                float near = 0, far = best;
                for (int i = 0; i < 3 && near <= far; i++) {
                    float o = ray.origin[i], d = ray.direction[i];
                    if (Math.Abs(d) < 1e-6f) {
                        far = o < b.min[i] || o > b.max[i] ? -1 : far;
                        continue;
                    }
                    float t1 = (b.min[i] - o) / d, t2 = (b.max[i] - o) / d;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                // A box that contains the ray's origin is hit at distance zero, unlike Unity,
                // whose raycasts do not detect colliders the origin lies inside.
                if (near <= far) {
                    best = near;
                    found = true;
                    hit.point = ray.origin + ray.direction * near;
                }
            }
            return found;
        }
    }

    public static class Mathf {
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Math.Clamp(t, 0f, 1f); }
        public static float LerpAngle(float a, float b, float t) {
            // A difference of exactly 180 degrees is taken as -180 here, unlike Unity's LerpAngle,
            // which turns by +180.
            float delta = ((b - a) % 360 + 540) % 360 - 180;
            return a + delta * Math.Clamp(t, 0f, 1f);
        }
    }

    public static class Random {
        static System.Random random = new System.Random();
        public static void InitState(int seed) { random = new System.Random(seed); }
        public static int Range(int min, int max) { return max > min ? random.Next(min, max) : min; }
        public static float Range(float min, float max) { return min + (float)random.NextDouble() * (max - min); }
    }

    public static class Time {
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
        /// <summary>
        /// A fixed step of 1/targetFrameRate, or 1/30 when no rate is set, unlike Unity, which
        /// measures how long the last frame took.
        /// </summary>
        public static float deltaTime { get { return 1f / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 30); } }
    }

    public enum KeyCode { A, D, Escape }

    // The host sets the keys, the tilt and the mouse.
    public static class Input {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        public static Vector3 acceleration, mousePosition;
        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return held.Contains(key) && !before.Contains(key); }
        public static void SetKey(KeyCode key, bool down) {
            if (down) {
                held.Add(key);
            } else {
                held.Remove(key);
            }
        }
        internal static void EndFrame() {
            before.Clear();
            before.UnionWith(held);
        }
        internal static void Clear() {
            held.Clear();
            before.Clear();
            acceleration = mousePosition = Vector3.zero;
        }
    }

    public static class Application {
        public static int targetFrameRate = -1;
        public static bool runInBackground;
    }

    public static class Screen {
        /// <summary>
        /// The size is fixed at 1280 by 720, unlike Unity, which reports the actual screen or
        /// window size.
        /// </summary>
        public static int sleepTimeout, width = 1280, height = 720;
    }

    public static class Resources {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        public static void Add(string path, Object asset) { assets[path] = asset; }
        public static T Load<T>(string path) where T : Object { return assets.GetValueOrDefault(path) as T; }
    }

    public static class PlayerPrefs {
        /// <summary>
        /// Values are kept only in memory and emptied by Engine.Clear, unlike Unity, which stores
        /// them on disk between runs.
        /// </summary>
        internal static readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public static int GetInt(string key, int defaultValue = 0) { return ints.GetValueOrDefault(key, defaultValue); }
        public static void SetInt(string key, int value) { ints[key] = value; }
    }

    public static class Debug {
        public static void Log(object message) { Console.WriteLine(message); }
    }

    public class HideInInspectorAttribute : Attribute { }

    public class Collider : Component {
        public bool enabled = true;
        public Vector3 center, size = Vector3.one;
        /// <summary>
        /// Ignores the transform's scale and rotation, unlike Unity, whose bounds enclose the
        /// collider as scaled and turned in the world.
        /// </summary>
        public Bounds bounds { get { return new Bounds(transform.position + center, size); } }
    }

    public class Rigidbody : Component {
        public float mass, drag;
        public Vector3 force, torque;
        public void AddRelativeForce(Vector3 f) { force += f; }
        public void AddTorque(Vector3 t) { torque += t; }
    }

    public class Shader : Object {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        public static Shader Find(string name) {
            if (!shaders.TryGetValue(name, out Shader shader)) {
                shaders[name] = shader = new Shader { name = name };
            }
            return shader;
        }
    }

    public class Material : Object {
        public Shader shader;
        public readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Material(Shader shader) { this.shader = shader; }
        public void SetColor(string propertyName, Color color) { colors[propertyName] = color; }
    }

    public class Renderer : Component {
        public Material material;
    }

    public class ParticleSystem : Component {
        public float time;
        /// <summary>
        /// Does nothing, unlike Unity, which starts the particle system emitting.
        /// </summary>
        public void Play() { }
    }

    public class AudioSource : Component {
        public bool mute, isPlaying;
        /// <summary>
        /// isPlaying never turns false again, unlike Unity, where it does once a clip that does not
        /// loop has finished.
        /// </summary>
        public void Play() { isPlaying = true; }
    }

    public class Camera : Behaviour {
        public float fieldOfView = 60;
        /// <summary>
        /// Returns the first camera on any active object, unlike Unity, which returns the first
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main { get { return (Camera)FindObjectOfType(typeof(Camera)); } }

        public Ray ScreenPointToRay(Vector3 p) {
            float tan = (float)Math.Tan(fieldOfView * Math.PI / 360);
            Vector3 local = new Vector3((2 * p.x / Screen.width - 1) * tan * Screen.width / Screen.height, (2 * p.y / Screen.height - 1) * tan, 1);
            return new Ray(transform.position, Turn(local, transform.eulerAngles, 1));
        }

        public Vector3 WorldToScreenPoint(Vector3 p) {
            float tan = (float)Math.Tan(fieldOfView * Math.PI / 360);
            Vector3 local = Turn(p - transform.position, transform.eulerAngles, -1);
            return new Vector3((local.x / local.z / tan / Screen.width * Screen.height + 1) * Screen.width / 2, (local.y / local.z / tan + 1) * Screen.height / 2, local.z);
        }

        // Unity's order: z, then x, then y (sign 1); undone the other way round (sign -1).
        static Vector3 Turn(Vector3 v, Vector3 angles, int sign) {
            for (int step = 0; step < 3; step++) {
                int axis = sign > 0 ? new[] { 2, 0, 1 }[step] : new[] { 1, 0, 2 }[step];
                double a = sign * angles[axis] * Math.PI / 180;
                float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
                if (axis == 0) {
                    v = new Vector3(v.x, v.y * cos - v.z * sin, v.y * sin + v.z * cos);
                } else if (axis == 1) {
                    v = new Vector3(v.x * cos + v.z * sin, v.y, -v.x * sin + v.z * cos);
                } else {
                    v = new Vector3(v.x * cos - v.y * sin, v.x * sin + v.y * cos, v.z);
                }
            }
            return v;
        }
    }

    // The stand-in's own: the host's frame loop. Frame() runs one frame; Clear() empties the scene.
    public static class Engine {
        internal class Invocation {
            public MonoBehaviour target;
            public string method;
            public float due, rate;
        }
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();

        internal static List<T> Active<T>() where T : Component {
            List<T> found = new List<T>();
            foreach (GameObject go in objects) {
                if (go.activeInHierarchy) {
                    go.components.ForEach(c => { if (c is T t) found.Add(t); });
                }
            }
            return found;
        }

        public static void Frame() {
            List<MonoBehaviour> behaviours = Active<MonoBehaviour>().FindAll(b => b.enabled);
            foreach (MonoBehaviour b in behaviours) {
                if (!b.started && b) {
                    b.started = true;
                    b.Call("Start");
                }
            }
            foreach (MonoBehaviour b in behaviours) {
                if (b && b.gameObject.activeInHierarchy) {
                    b.Call("Update");
                }
            }
            foreach (Invocation i in invokes.ToArray()) {
                if (!i.target) {
                    invokes.Remove(i);
                } else if (i.due <= Time.time + 1e-3f) {
                    i.due += i.rate;
                    if (i.rate <= 0) {
                        invokes.Remove(i);
                    }
                    i.target.Call(i.method);
                }
            }
            Input.EndFrame();
            Time.time += Time.deltaTime;
            Time.frameCount++;
        }

        public static void Clear() {
            foreach (GameObject go in objects.ToArray()) {
                if (go.transform.parent == null) {
                    Object.Destroy(go);
                }
            }
            invokes.Clear();
            PlayerPrefs.ints.Clear();
            Input.Clear();
            Time.time = 0;
            Time.frameCount = 0;
            Application.targetFrameRate = -1;
        }
    }
}
