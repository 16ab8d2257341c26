// Stands in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject): a real hierarchy and lifecycle, run by PlayerLoop; no editor, no serialised scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum HideFlags { HideAndDontSave = 61, DontSave = 52 }

    public class Object
    {
        static int _nextId;
        readonly int _id = ++_nextId;
        internal bool _destroyed;
        string _name;

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>
        /// This destroys at once, so the object reads as null on the very next line. Unity's
        /// Destroy waits until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                // A Transform is left alone silently, whereas Unity refuses to destroy it and logs
                // an error.
                case Transform: break;
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: obj._destroyed = true; break;
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        /// <summary>
        /// worldPositionStays is ignored. The copy's local pose equals the original's under the new
        /// parent, which Unity does only when the argument is false.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent);

        static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject go)
            {
                GameObject copy = go.CloneTree(parent);
                return copy;
            }
            // A component passed to Instantiate comes back as the same object here. Unity copies
            // its whole game object and returns the matching component of the copy.
            Object clone = (Object)SerialisedCopy.Copy(original);
            clone._destroyed = false;
            clone.name = original.name + "(Clone)";
            return clone;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID).FirstOrDefault();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        /// <summary>
        /// sortMode is not read. Results come in the order the game objects were created, then in
        /// each one's component order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go._destroyed || (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.Components)
                    if (c is T t && (inactive == FindObjectsInactive.Include || !(c is Behaviour b) || b.enabled)) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            AddComponent(transformType);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) transform.HierarchyActiveChanged();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(required.Type) == null) AddComponent(required.Type);
            var component = (Component)Activator.CreateInstance(type, true);
            component._gameObject = this;
            if (component is Transform replacement && Components.Count > 0)
            {
                transform.HandOver(replacement);
                Components[0] = replacement;
                return replacement;
            }
            Components.Add(component);
            if (component is MonoBehaviour mb) PlayerLoop.Register(mb);
            return component;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b && !c._destroyed) PlayerLoop.Destroying(b);
            c._destroyed = true;
            Components.Remove(c);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in Components.ToArray())
                if (c is Behaviour b) PlayerLoop.Destroying(b);
            foreach (Component c in Components) c._destroyed = true;
            transform.SetParent(null);
            _destroyed = true;
            All.Remove(this);
        }

        internal GameObject CloneTree(Transform parent)
        {
            // Only the name, layer, local pose and child objects are copied. Components other than
            // the Transform, the tag and the active state are not, whereas Unity's Instantiate
            // copies them all.
            var copy = new GameObject(name + "(Clone)");
            copy.layer = layer;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Transform child in transform.Children) child.gameObject.CloneTree(copy.transform).name = child.gameObject.name;
            return copy;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.Components.OfType<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, found, includeInactive);
        }

        /// <summary>
        /// This matches the whole name only. Unity also reads a name containing '/' as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The primitives' sizes, so code that scales a unit primitive by its mesh bounds works; no vertices.
            Vector3 size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                // The cylinder gets a MeshCollider here, whereas Unity's cylinder primitive comes
                // with a CapsuleCollider.
                case PrimitiveType.Quad: case PrimitiveType.Plane: case PrimitiveType.Cylinder: go.AddComponent<MeshCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb) PlayerLoop.EnabledChanged(mb);
            }
        }
        public bool isActiveAndEnabled => _enabled && !_destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public void Invoke(string methodName, float time) => PlayerLoop.Schedule(this, methodName, time);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            PlayerLoop.Send(so, "Awake");
            PlayerLoop.Send(so, "OnEnable");
            return so;
        }
    }

    // A field-by-field copy as Unity's Instantiate makes of a serialised object: arrays, lists and plain
    // serialisable classes are copied, references to other Unity objects are kept.
    static class SerialisedCopy
    {
        public static object Copy(object source)
        {
            if (source == null) return null;
            Type type = source.GetType();
            if (type.IsPrimitive || type.IsEnum || source is string || source is Delegate || (source is Object && !(source is ScriptableObject))) return source;
            if (source is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Copy(array.GetValue(i)), i);
                return copy;
            }
            if (source is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list) copy.Add(Copy(item));
                return copy;
            }
            // Every instance field is copied, including private fields without SerializeField.
            // Unity carries over only serialised fields.
            object clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(source, null);
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(source);
                    if (value is Object) continue;
                    field.SetValue(clone, Copy(value));
                }
            return clone;
        }
    }
}
