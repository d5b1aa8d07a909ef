// Stand-in for UnityEngine.GameObject: a named object in the scene with a transform and components.
// AddComponent adds what [RequireComponent] names first, then runs Awake and OnEnable when the
// object is active; SetActive runs OnEnable and OnDisable down the hierarchy.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only three of Unity's primitive types are here; Unity also has Capsule, Cylinder and Plane.
    /// </summary>
    public enum PrimitiveType
    {
        Sphere,
        Cube,
        Quad,
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        bool m_ActiveSelf = true;

        public int layer;
        public string tag = "Untagged";

        public GameObject(string name) : this(name, typeof(Transform))
        {
        }

        internal GameObject(string name, Type transformType)
        {
            this.name = name;
            var transform = (Transform)Activator.CreateInstance(transformType);
            transform.gameObject = this;
            components.Add(transform);
            s_All.Add(this);
        }

        public Transform transform => (Transform)components[0];

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (!t.gameObject.m_ActiveSelf)
                        return false;
                return !m_Destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (value == m_ActiveSelf)
                return;
            var wasActive = activeInHierarchy;
            m_ActiveSelf = value;
            var active = activeInHierarchy;
            if (active && !wasActive)
                Activate();
            else if (!active && wasActive)
                Deactivate();
        }

        internal void SetActiveSilently(bool value) => m_ActiveSelf = value;

        // Runs Awake (once) and OnEnable for this object and its active children.
        internal void Activate()
        {
            foreach (var component in components.ToArray())
                component.OnActivated();
            foreach (Transform child in transform)
                if (child.gameObject.m_ActiveSelf)
                    child.gameObject.Activate();
        }

        internal void Deactivate()
        {
            foreach (var component in components.ToArray())
                component.OnDeactivated();
            foreach (Transform child in transform)
                if (child.gameObject.m_ActiveSelf)
                    child.gameObject.Deactivate();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// No [DisallowMultipleComponent] check is made here, unlike Unity, which refuses to add a
        /// second component of such a type.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = AddComponentSilently(type);
            if (activeInHierarchy)
                component.OnActivated();
            return component;
        }

        // Adds the component and what it requires without running any of their messages.
        internal Component AddComponentSilently(Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                foreach (RequireComponent require in t.GetCustomAttributes(typeof(RequireComponent), false))
                {
                    foreach (var required in require.types)
                    {
                        if (typeof(Transform).IsAssignableFrom(required))
                            transform.BecomeA(required);
                        else if (GetComponent(required) == null)
                            AddComponent(required);
                    }
                }
            }
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
                PlayerLoop.Register(behaviour);
            return component;
        }

        internal void ReplaceTransform(Transform transform) => components[0] = transform;

        internal void RemoveComponent(Component component) => components.Remove(component);

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && c != null);

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => (c as Object) != null);

        public T[] GetComponents<T>() => components.OfType<T>().Where(c => (c as Object) != null).ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        // Depth first, this object first; like Unity's default, inactive children are left out.
        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            Collect(found);
            return found.ToArray();
        }

        void Collect<T>(List<T> found)
        {
            found.AddRange(GetComponents<T>());
            foreach (Transform child in transform)
                if (child.gameObject.activeInHierarchy)
                    child.gameObject.Collect(found);
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed)
                return;
            if (activeInHierarchy)
                Deactivate();
            foreach (Transform child in transform.Cast<Transform>().ToArray())
                child.gameObject.DestroyNow();
            foreach (var component in components.Skip(1).ToArray())
                component.DestroyNow();
            transform.SetParent(null, false);
            transform.m_Destroyed = true;
            s_All.Remove(this);
            base.DestroyNow();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Primitives.Create(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            // A sphere gets a MeshCollider on its mesh in this stub, unlike Unity, which gives a
            // sphere a SphereCollider; a cube gets a BoxCollider and a quad a MeshCollider in
            // both.
            if (type == PrimitiveType.Cube)
                go.AddComponent<BoxCollider>();
            else
                go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }
    }
}
