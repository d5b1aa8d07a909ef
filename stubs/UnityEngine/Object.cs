// Stand-in for UnityEngine.Object: the base of everything in a scene. A destroyed object compares
// equal to null; Destroy takes effect at the end of the frame, DestroyImmediate at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        DontSave = 52,
    }

    public class Object
    {
        string m_Name;
        public HideFlags hideFlags;

        public virtual string name
        {
            get => m_Name;
            set => m_Name = value;
        }

        internal bool m_Destroyed;
        static readonly List<Object> s_PendingDestroy = new List<Object>();

        public static bool operator ==(Object a, Object b)
        {
            var aDead = a is null || a.m_Destroyed;
            var bDead = b is null || b.m_Destroyed;
            if (aDead || bDead)
                return aDead && bDead;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_Destroyed;
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            if (obj != null && !s_PendingDestroy.Contains(obj))
                s_PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null)
                obj.DestroyNow();
        }

        // Carries out the frame's Destroy calls; the frame loop calls it last.
        internal static void FlushDestroyed()
        {
            while (s_PendingDestroy.Count > 0)
            {
                var obj = s_PendingDestroy[0];
                s_PendingDestroy.RemoveAt(0);
                if (obj != null)
                    obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow() => m_Destroyed = true;

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            Instantiate(original, parent, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            Instantiate(original, parent, new Pose(position, rotation));

        static T Instantiate<T>(T original, Transform parent, Pose? pose) where T : Object
        {
            // Unity can also clone other objects, such as meshes or materials; here anything that
            // is neither a game object nor a component throws.
            var source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("Only game objects and components can be instantiated.");
            var map = new Dictionary<Object, Object>();
            var copy = CloneHierarchy(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from)
                    CopyFields(from, (Component)pair.Value, map);

            copy.transform.SetParent(parent, false);
            if (pose.HasValue)
                copy.transform.SetPositionAndRotation(pose.Value.position, pose.Value.rotation);
            // Awake and OnEnable run once the whole copy is wired, as when Unity instantiates.
            if (copy.activeInHierarchy)
                copy.Activate();
            return (T)(original is GameObject ? copy : map[original]);
        }

        static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform.GetType())
            {
                layer = source.layer,
                tag = source.tag,
            };
            copy.SetActiveSilently(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            source.transform.CopyLocalTo(copy.transform);
            foreach (var component in source.components)
            {
                if (component is Transform)
                    continue;
                map[component] = copy.AddComponentSilently(component.GetType());
            }
            foreach (Transform child in source.transform)
                CloneHierarchy(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        // Copies what Unity would serialize of the game's scripts, their public fields, with
        // references into the copied hierarchy pointed at the copy.
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unlike Unity, private fields marked for serialization are not copied. A
                    // field holding a plain class instance ends up shared by the original and the
                    // copy instead of duplicated. A public field of a type Unity does not
                    // serialize, such as a dictionary, is still copied by reference.
                    if (!field.IsPublic || field.IsInitOnly || typeof(Delegate).IsAssignableFrom(field.FieldType))
                        continue;
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object obj:
                    return map.TryGetValue(obj, out var copy) ? copy : obj;
                case Array array:
                    var newArray = (Array)array.Clone();
                    for (var i = 0; i < array.Length; i++)
                        newArray.SetValue(Remap(array.GetValue(i), map), i);
                    return newArray;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list)
                        newList.Add(Remap(item, map));
                    return newList;
                default:
                    return value;
            }
        }

        public static T[] FindObjectsByType<T>() where T : Object =>
            GameObject.s_All.Where(go => go.activeInHierarchy).SelectMany(go => go.components).OfType<T>().ToArray();

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>().FirstOrDefault();
    }
}
