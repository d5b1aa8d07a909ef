// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour. Unity's messages (Awake,
// OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are found by name, as Unity does,
// and called by the object model and the frame loop (PlayerLoop).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        internal virtual void OnActivated()
        {
        }

        internal virtual void OnDeactivated()
        {
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed)
                return;
            OnDeactivated();
            OnDestroyed();
            gameObject.RemoveComponent(this);
            base.DestroyNow();
        }

        internal virtual void OnDestroyed()
        {
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                    return;
                m_Enabled = value;
                if (gameObject.activeInHierarchy)
                {
                    if (value)
                        OnActivated();
                    else
                        OnDeactivated();
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();

        bool m_Awoken;
        bool m_EnableCalled;
        internal bool m_Started;
        internal Action m_Update;
        internal Action m_LateUpdate;

        public MonoBehaviour()
        {
            // Only Update and LateUpdate are bound for the frame loop here; Unity also calls
            // FixedUpdate on scripts that declare it.
            m_Update = Message("Update");
            m_LateUpdate = Message("LateUpdate");
        }

        // The most derived method of that name with no parameters, public or not, as Unity finds it.
        Action Message(string name)
        {
            var type = GetType();
            if (!s_Messages.TryGetValue((type, name), out var method))
            {
                for (var t = type; t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_Messages[(type, name)] = method;
            }
            return method == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), this, method);
        }

        internal void Send(string name) => Message(name)?.Invoke();

        internal override void OnActivated()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                Send("Awake");
            }
            if (enabled && !m_EnableCalled && gameObject.activeInHierarchy && !m_Destroyed)
            {
                m_EnableCalled = true;
                Send("OnEnable");
            }
        }

        internal override void OnDeactivated()
        {
            if (!m_EnableCalled)
                return;
            m_EnableCalled = false;
            Send("OnDisable");
        }

        internal override void OnDestroyed()
        {
            // Unity only sends OnDestroy to scripts that were awake.
            if (m_Awoken)
                Send("OnDestroy");
        }
    }
}
