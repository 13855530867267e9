// Stand-in for Unity: game objects, their components and behaviours, coroutines, attributes and logging.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : Attribute
    {
        public MinAttribute(float min)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Application
    {
        public static int targetFrameRate = -1;
    }

    public class Object
    {
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is Component component)
            {
                var copy = component.gameObject.Copy();
                return (T)(Object)copy.components[component.gameObject.components.IndexOf(component)];
            }
            return (T)(Object)((GameObject)(Object)original).Copy();
        }

        public static void Destroy(GameObject gameObject) => PlayerLoop.Destroy(gameObject);

        internal Object Clone() => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isPrefab;
        internal bool activeSelf = true;
        internal bool destroyed;

        public int layer;
        public Transform transform { get; private set; }

        public GameObject(bool prefab = false)
        {
            isPrefab = prefab;
            transform = AddComponent<Transform>();
            if (!prefab)
            {
                PlayerLoop.Objects.Add(this);
            }
        }

        private bool IsLive => !isPrefab && activeSelf;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            if (IsLive)
            {
                PlayerLoop.Awake(component);
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Turning an object off only clears the flag here, whereas Unity sends OnDisable to its
        /// behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (IsLive)
            {
                components.ForEach(PlayerLoop.Awake);
            }
        }

        internal GameObject Copy()
        {
            var copy = new GameObject(true) { layer = layer };
            copy.isPrefab = false;
            copy.components.Clear();
            var map = new Dictionary<Object, Object> { [this] = copy };
            foreach (var component in components)
            {
                // MemberwiseClone copies every field, including runtime state such as ID and
                // Health, and leaves arrays and other objects shared with the original. Unity's
                // Instantiate, by contrast, gives the copy its own serialized values and leaves
                // non-serialized fields at their initial values.
                var clone = (Component)component.Clone();
                clone.gameObject = copy;
                if (clone is MonoBehaviour behaviour)
                {
                    behaviour.awoken = behaviour.started = false;
                }
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (var clone in copy.components)
            {
                for (var type = clone.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(clone) is Object value && map.TryGetValue(value, out var mapped))
                        {
                            field.SetValue(clone, mapped);
                        }
                    }
                }
            }
            copy.transform = (Transform)map[transform];
            PlayerLoop.Objects.Add(copy);
            copy.SetActive(activeSelf);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Vector3 eulerAngles;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public Vector3 localEulerAngles
        {
            get => eulerAngles;
            set => eulerAngles = value;
        }

        public Vector3 up => new Vector3(-Mathf.Sin(eulerAngles.z * Mathf.Deg2Rad), Mathf.Cos(eulerAngles.z * Mathf.Deg2Rad));
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine coroutine) => coroutine.done = true;
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal object current;
        internal int frame;
        internal double resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame
    {
    }
}
