// Stand-in for the Unity engine: only the members that the plug-in, the other stand-ins and the
// start call, and a frame step (Engine.Frame) in place of the engine's own loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<GameObject> world = new List<GameObject>();
        internal bool destroyed;

        public virtual string name { get; set; }

        /// <summary>
        /// Only this conversion sees destruction. Because == is not overloaded, a destroyed object
        /// still compares unequal to null, unlike in Unity.
        /// </summary>
        public static implicit operator bool(Object o)
        {
            return o != null && !o.destroyed;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is ScriptableObject)
            {
                // The copy is shallow, so array fields stay shared with the original, whereas
                // Unity copies serialized arrays.
                return (T)original.MemberwiseClone();
            }
            var map = new Dictionary<Object, Object>();
            // Unlike in Unity, the copy keeps the source's name with no (Clone) suffix and gets no
            // Awake call even when active. A Component passed as original throws here instead of
            // having its GameObject copied.
            GameObject copy = Copy((GameObject)(Object)original, null, map);
            // References between the copied objects point into the copy, as in the engine.
            foreach (Component component in copy.GetComponentsInChildren<Component>())
            {
                for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(component) is Object value && map.TryGetValue(value, out Object mapped))
                        {
                            field.SetValue(component, mapped);
                        }
                    }
                }
            }
            return (T)map[original];
        }

        static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)source.MemberwiseClone();
            copy.components = new List<Component>();
            map[source] = copy;
            world.Add(copy);
            foreach (Component component in source.components)
            {
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
                map[component] = clone;
            }
            copy.transform.children = new List<Transform>();
            copy.transform.parent = parent;
            foreach (Transform child in source.transform.children)
            {
                Copy(child.gameObject, copy.transform, map);
            }
            return copy;
        }

        // Takes effect at the end of the frame.
        public static void Destroy(Object obj)
        {
            Engine.destroying.Add(obj);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return world.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).FirstOrDefault();
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            world.Add(this);
            AddComponent<Transform>();
        }

        public Transform transform => GetComponent<Transform>();
        internal bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Activating only sets the flag. Unlike in Unity, components added while the object was
        /// inactive never get Awake.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour)
            {
                behaviour.RunMessage("Awake");
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentsInChildren<T>().FirstOrDefault();
        }

        /// <summary>
        /// Inactive objects are searched too, whereas Unity's call without includeInactive skips
        /// them.
        /// </summary>
        public T[] GetComponentsInChildren<T>()
        {
            return Tree().SelectMany(g => g.components.OfType<T>()).ToArray();
        }

        internal IEnumerable<GameObject> Tree()
        {
            return transform.children.SelectMany(c => c.gameObject.Tree()).Prepend(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponentInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return gameObject.GetComponentsInChildren<T>();
        }
    }

    public class Transform : Component
    {
        Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        /// <summary>
        /// This is a plain field. Unlike Unity's world position, it does not follow the parent.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Transform root => parent == null ? this : parent.root;
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        internal object RunMessage(string method)
        {
            return GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
        }

        // Runs the named method, private ones included, up to its first yield, then once a frame.
        public void StartCoroutine(string methodName)
        {
            var routine = (IEnumerator)RunMessage(methodName);
            if (routine.MoveNext())
            {
                Engine.coroutines.Add((this, routine));
            }
        }
    }

    public class WaitUntil
    {
        readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        internal bool keepWaiting => !predicate();
    }

    public class Rigidbody : Component
    {
        public Vector3 position => transform.position;
        public Quaternion rotation => transform.rotation;
    }

    public class ConfigurableJoint : Component
    {
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator *(Vector3 v, float d) => new Vector3(v.x * d, v.y * d, v.z * d);
    }

    public struct Quaternion
    {
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();

        public static float Range(float min, float max)
        {
            return min + (float)random.NextDouble() * (max - min);
        }
    }

    public static class Resources
    {
        // Inactive objects and templates included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.world.SelectMany(g => g.components.Prepend<Object>(g)).OfType<T>().ToArray();
        }
    }

    // The engine's own loop, one call a frame: Start, Update, coroutines, then the frame's destroys.
    public static class Engine
    {
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> coroutines = new List<(MonoBehaviour, IEnumerator)>();
        internal static readonly List<Object> destroying = new List<Object>();

        public static void Frame()
        {
            List<MonoBehaviour> behaviours = Object.world.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.started))
            {
                behaviour.started = true;
                behaviour.RunMessage("Start");
            }
            foreach (MonoBehaviour behaviour in behaviours)
            {
                behaviour.RunMessage("Update");
            }
            foreach (var coroutine in coroutines.ToList())
            {
                // A coroutine here stops only when its owner is destroyed, not also when its
                // object is deactivated, as in Unity.
                if (!coroutine.owner || !(coroutine.routine.Current is WaitUntil wait && wait.keepWaiting) && !coroutine.routine.MoveNext())
                {
                    coroutines.Remove(coroutine);
                }
            }
            // No OnDestroy message is sent here, unlike in Unity.
            foreach (Object obj in destroying)
            {
                if (obj is GameObject gameObject)
                {
                    gameObject.transform.parent = null;
                    foreach (GameObject part in gameObject.Tree())
                    {
                        part.destroyed = true;
                        part.components.ForEach(c => c.destroyed = true);
                    }
                }
                else if (obj is Component component)
                {
                    component.destroyed = true;
                    component.gameObject.components.Remove(component);
                }
            }
            destroying.Clear();
            Object.world.RemoveAll(g => g.destroyed);
        }
    }
}
