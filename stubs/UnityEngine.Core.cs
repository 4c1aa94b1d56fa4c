// Stand-in for UnityEngine's object model and player loop: Object (destroyed objects compare equal
// to null), GameObject, Component, Transform, MonoBehaviour with coroutines, Time and Input. The
// frame loop that Unity runs is Frame.Tick, driven by the host example and the tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name;
        internal bool Destroyed;
        public virtual string name { get => _name; set => _name = value; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.Destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj)) Frame.PendingDestroys.Add(new KeyValuePair<float, Object>(Time.time + t, obj));
        }

        internal virtual void DestroyNow() => Destroyed = true;

        /// <summary>
        /// DontDestroyOnLoad does nothing in this stub. Unity marks the object to survive scene
        /// loads, but there are no scenes here, and Frame.Reset destroys every object regardless.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// For a component, this stub returns only a member-wise copy of that component, still tied
        /// to the original object and not added to it. Unity clones the whole GameObject and
        /// returns the matching component of the copy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneObject();
        internal virtual Object CloneObject() => (Object)MemberwiseClone();

        public static T FindObjectOfType<T>() where T : Object =>
            Frame.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().FirstOrDefault();
    }

    public class ScriptableObject : Object { }

    public enum PrimitiveType { Cube, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public int layer { get; set; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { GameObjectRef = this };
            Components.Add(transform);
            Frame.Objects.Add(this);
        }

        public GameObject gameObject => this;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This stub calls no OnEnable or OnDisable on the object's behaviours, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.GameObjectRef = this;
            Components.Add(c);
            // Awake runs here even when the object is inactive. Unity waits until the object
            // becomes active before calling Awake.
            Frame.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// Only an exact object name matches in this stub. Unity also accepts a path with slashes.
        /// </summary>
        public static GameObject Find(string name) =>
            Frame.Objects.FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = type == PrimitiveType.Cube ? Mesh.Box() : Mesh.QuadXY();
            go.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Standard"));
            // This stub gives a Quad a BoxCollider too. Unity gives a quad primitive a
            // MeshCollider.
            go.AddComponent<BoxCollider>();
            return go;
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            transform.SetParent(null, false);
            foreach (Component c in Components) c.Destroyed = true;
            Destroyed = true;
            Frame.Objects.Remove(this);
        }

        /// <summary>Copies the object tree: every object and a member-wise copy of each component.</summary>
        internal override Object CloneObject()
        {
            var copy = new GameObject(name + "(Clone)") { layer = layer, activeSelf = activeSelf };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            // The copied components get no Awake call here, unlike Unity, which runs Awake on an
            // instantiated active object. The root copy takes the original's local position and
            // rotation at the top level, so a parented original's clone lands elsewhere. Unity
            // places the clone at the original's world position and rotation.
            foreach (Component c in Components.Where(c => !(c is Transform)))
            {
                var cc = c.CopyComponent();
                cc.GameObjectRef = copy;
                copy.Components.Add(cc);
            }
            foreach (Transform child in transform.Children)
                ((GameObject)child.gameObject.CloneObject()).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject GameObjectRef;
        public GameObject gameObject => GameObjectRef;
        public Transform transform => GameObjectRef.transform;
        public override string name { get => GameObjectRef.name; set => GameObjectRef.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                result.AddRange(t.gameObject.GetComponents<T>());
                foreach (Transform child in t.Children) Walk(child);
            }
            Walk(transform);
            return result.ToArray();
        }

        internal virtual Component CopyComponent() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var local = Matrix4x4.InverseTRS(localPosition, localRotation, localScale);
                return parent == null ? local : local * parent.worldToLocalMatrix;
            }
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        /// <summary>With worldPositionStays the world position, rotation and scale are kept.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        /// <summary>
        /// Only direct children whose name matches exactly are found here. Unity also accepts a
        /// path such as a/b.
        /// </summary>
        public Transform Find(string childName) => Children.FirstOrDefault(c => c.gameObject.name == childName);
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            Frame.Coroutines.Add(co);
            co.Step();
            return co;
        }
    }

    /// <summary>
    /// A running routine. A yielded IEnumerator runs nested; a yielded Coroutine or WaitForSeconds
    /// is waited for; anything else (null) waits one frame.
    /// </summary>
    public sealed class Coroutine
    {
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _wait;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        internal bool Ready =>
            _wait is float until ? Time.time >= until - 1e-5f : !(_wait is Coroutine c) || c.Done;

        internal void Step()
        {
            // The routine stops only when its owner is destroyed. Unity also stops an object's
            // coroutines when that object is deactivated.
            if (_owner == null) _stack.Clear();
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                if (!top.MoveNext())
                {
                    _stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }
                _wait = y is WaitForSeconds w ? Time.time + w.Seconds : y;
                return;
            }
            Done = true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// This equals time because the stub has no timeScale, unlike Unity.
        /// </summary>
        public static float unscaledTime => time;
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None, Escape, Space, Return, Tab,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    /// <summary>Answers for the keys and buttons that the host pressed for the current frame.</summary>
    public static class Input
    {
        private static readonly HashSet<object> Pending = new HashSet<object>();
        private static HashSet<object> _current = new HashSet<object>();
        public static bool GetKeyDown(KeyCode key) => _current.Contains(key);
        public static bool GetMouseButtonDown(int button) => _current.Contains(button);

        /// <summary>Host side: a KeyCode, a mouse button number or another button, down in the next frame.</summary>
        public static void Press(object keyOrButton) => Pending.Add(keyOrButton);
        public static bool IsDown(object keyOrButton) => _current.Contains(keyOrButton);

        internal static void NextFrame()
        {
            _current = new HashSet<object>(Pending);
            Pending.Clear();
        }
    }

    /// <summary>
    /// The player loop. Each Tick advances Time, runs Update on the behaviours of active objects,
    /// then the coroutines, then LateUpdate, then the Destroys that are due.
    /// </summary>
    public static class Frame
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<KeyValuePair<float, Object>> PendingDestroys = new List<KeyValuePair<float, Object>>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        public const float Step = 1f / 60f;

        /// <summary>True while a coroutine runs or a Destroy waits.</summary>
        public static bool Busy => Coroutines.Count > 0 || PendingDestroys.Count > 0;

        internal static void Call(Component c, string method)
        {
            var key = (c.GetType(), method);
            if (!Methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            m?.Invoke(c, null);
        }

        public static void Tick()
        {
            Time.frameCount++;
            Time.deltaTime = Step;
            Time.time += Step;
            Input.NextFrame();

            // Only Update and LateUpdate are sent. Unlike Unity, this stub never calls Start, and
            // destroyed objects get no OnDestroy.
            RunOnActive("Update");
            foreach (Coroutine co in Coroutines.ToList())
            {
                if (co.Ready) co.Step();
                if (co.Done) Coroutines.Remove(co);
            }
            RunOnActive("LateUpdate");

            foreach (var due in PendingDestroys.Where(d => d.Key <= Time.time + 1e-5f).ToList())
            {
                PendingDestroys.Remove(due);
                if (due.Value is Component c && !(c is Transform)) c.gameObject?.Components.Remove(c);
                due.Value.DestroyNow();
            }
        }

        private static void RunOnActive(string method)
        {
            foreach (MonoBehaviour b in Objects.ToList().Where(g => g.activeInHierarchy)
                         .SelectMany(g => g.Components.OfType<MonoBehaviour>().ToList()))
            {
                if (!b.Destroyed) Call(b, method);
            }
        }

        /// <summary>Ends the running game: destroys every object and resets time and input.</summary>
        public static void Reset()
        {
            foreach (GameObject g in Objects.ToList()) g.DestroyNow();
            Coroutines.Clear();
            PendingDestroys.Clear();
            Time.time = 0f;
            Time.frameCount = 0;
            Input.NextFrame();
        }
    }
}
