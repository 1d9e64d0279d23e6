// Stand-in for Unity's object model (UnityEngine) as the Camerium mod calls it: objects, the
// GameObject/Component/Transform hierarchy with local and world pose, time and the screen. Not
// Unity's code: plain managed objects that keep their state.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object : Il2CppObjectBase
    {
        bool _destroyed;
        string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        /// <summary>Marks the object destroyed at once, so a later `obj == null` is true.</summary>
        public static void Destroy(Object obj)
        {
            // Unity waits until after the current Update loop before it destroys the object.
            if (obj is null || obj._destroyed) return;
            obj.OnDestroy();
        }

        /// <summary>
        /// This does nothing here, since this stub loads no scenes; Unity moves the object to a
        /// scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void OnDestroy() { _destroyed = true; }

        internal bool Alive => !_destroyed;

        static bool IsNull(Object o) => o is null || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (a is null || b is null) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => name + " (" + GetType().Name + ")";
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Il2CppSystem.Type type) => (ScriptableObject)Activator.CreateInstance(type.Managed);
    }

    public class GameObject : Object
    {
        readonly List<Component> _components = new List<Component>();
        bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        /// <summary>
        /// This only sets the flag; Unity also calls OnEnable or OnDisable on the behaviours of
        /// this object and of any children whose active state changes.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        void Attach(Component c) { c.gameObject = this; _components.Add(c); }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            Attach(c);
            c.Awake();
            return c;
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            Attach(c);
            c.Awake();
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in _components) if (c.Alive && c is T t) return t;
            return null;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        void Collect<T>(List<T> found, bool includeInactive) where T : Component
        {
            if (!includeInactive && !_active) return;
            foreach (var c in _components) if (c.Alive && c is T t) found.Add(t);
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Collect(found, includeInactive);
        }

        internal void RemoveComponent(Component c) { _components.Remove(c); }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            foreach (var c in _components.ToArray()) c.MarkDestroyed();
            for (int i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
            transform.DetachForDestroy();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            // In this stub every primitive gets a BoxCollider; Unity gives a sphere a
            // SphereCollider, a capsule or cylinder a CapsuleCollider, and a plane or quad a
            // MeshCollider.
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        internal virtual void Awake() { }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void MarkDestroyed() { base.OnDestroy(); }

        internal override void OnDestroy()
        {
            // Destroying a Transform here destroys its whole GameObject; Unity refuses this and
            // logs an error.
            if (this is Transform) { Destroy(gameObject); return; }
            base.OnDestroy();
            gameObject.RemoveComponent(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        Transform _parent;
        readonly List<Transform> _children = new List<Transform>();
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 lossyScale => _parent is null ? _localScale : Mul(_parent.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);

        /// <summary>Local point to world: scale, rotate and move by each level from here up.</summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            var inParent = _localPosition + _localRotation * Mul(_localScale, p);
            return _parent is null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = _parent is null ? p : _parent.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(_localRotation) * (inParent - _localPosition), _localScale);
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            _localScale = p is null ? scale : Div(scale, p.lossyScale);
        }

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; !(t is null); t = t._parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        internal void DetachForDestroy() { _parent?._children.Remove(this); _parent = null; }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }

        /// <summary>Stand-in entry: the loader advances the clocks by one frame of dt seconds.</summary>
        public static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            // This stub has no timeScale, so the scaled and unscaled clocks always match and
            // nothing caps dt; Unity scales deltaTime and clamps it to maximumDeltaTime.
            deltaTime = dt;
            unscaledTime += dt;
            time += dt;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// In this stub the size is fixed at 1280 by 720 and can be set; in Unity both values are
        /// read-only and follow the real window.
        /// </summary>
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This is always true here for every format; Unity answers from the running graphics
        /// device.
        /// </summary>
        public static bool supportsAsyncGPUReadback => true;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine
{
    /// <summary>Callbacks the loader runs after LateUpdate, right before the cameras render.</summary>
    public static class BeforeRenderHelper
    {
        static readonly List<Events.UnityAction> Callbacks = new List<Events.UnityAction>();
        public static void RegisterCallback(Events.UnityAction callback) => Callbacks.Add(callback);
        public static void Invoke() { foreach (var c in Callbacks.ToArray()) c(); }
    }
}
