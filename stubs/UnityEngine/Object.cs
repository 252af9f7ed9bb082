// Stand-in for the Unity engine, which can't be had here: objects, components and the world.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastInstanceId;
        private readonly int _instanceId = ++_lastInstanceId;

        public virtual string name { get; set; }

        public int GetInstanceID()
        {
            return _instanceId;
        }

        /// <summary>
        /// Only a GameObject is removed, and at once; Unity's Destroy also removes a lone component
        /// and defers removal to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                gameObject.Remove();
            }
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> World = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            World.Add(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            _components.Add(component);
            // Only Awake is sent here; Unity also calls OnEnable when a component is added and
            // Start before its first update.
            Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return _components.OfType<T>().FirstOrDefault();
        }

        internal T[] GetComponents<T>()
        {
            return _components.OfType<T>().ToArray();
        }

        internal void Remove()
        {
            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.Remove();
            }

            foreach (Component component in _components)
            {
                Send(component, "OnDestroy");
            }

            MonoBehaviour.StopCoroutines(this);
            World.Remove(this);
        }

        // The engine calls these messages by name, whatever their access.
        private static void Send(Component component, string message)
        {
            component.GetType()
                .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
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

        public T[] GetComponentsInChildren<T>()
        {
            List<T> found = new List<T>(gameObject.GetComponents<T>());

            foreach (Transform child in transform.Children)
            {
                found.AddRange(child.GetComponentsInChildren<T>());
            }

            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T component = current.GetComponent<T>();

                if (component != null)
                {
                    return component;
                }
            }

            return default;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }
    }
}
