// Stand-in for the Unity engine (not the engine itself): objects, components and the messages they get,
// written from how the scripts call them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// This stub destroys only a GameObject, and at once; a component passed in is left alone.
        /// Unity also destroys components, and it carries out destruction after the current update.
        /// </summary>
        public static void Destroy(Object obj) => (obj as GameObject)?.Destroy();

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return Engine.Objects.ToArray().SelectMany(o => o.Components).OfType<T>()
                .Where(c => includeInactive || (c is Component component && component.isActiveAndEnabled))
                .ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _destroyed;

        /// <summary>Pass typeof(RectTransform) for a UI object; other types are not added here.</summary>
        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            Engine.Objects.Add(this);
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public static GameObject FindGameObjectWithTag(string tag) =>
            Engine.Objects.FirstOrDefault(o => o.tag == tag && o.activeInHierarchy);

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            Components.Add(component);
            Physics2D.Register(component);
            if (activeInHierarchy && component is Behaviour behaviour)
            {
                behaviour.Activate();
            }

            return component;
        }

        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            activeSelf = value;
            if (wasActive != activeInHierarchy)
            {
                ActiveChanged(!wasActive);
            }
        }

        private void ActiveChanged(bool active)
        {
            foreach (Behaviour behaviour in Components.ToArray().OfType<Behaviour>())
            {
                if (active)
                {
                    behaviour.Activate();
                }
                else
                {
                    behaviour.Deactivate();
                }
            }

            if (!active)
            {
                Engine.StopCoroutines(this);
            }

            foreach (Transform child in transform.Children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    child.gameObject.ActiveChanged(active);
                }
            }
        }

        internal void Destroy()
        {
            if (_destroyed)
            {
                return;
            }

            SetActive(false);
            _destroyed = true;
            foreach (Behaviour behaviour in Components.OfType<Behaviour>().Where(b => b.Awoken))
            {
                Engine.Send(behaviour, "OnDestroy");
            }

            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.Destroy();
            }

            transform.SetParent(null);
            Engine.Objects.Remove(this);
            Physics2D.Unregister(this);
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

        internal bool isActiveAndEnabled => gameObject.activeInHierarchy && (!(this is Behaviour b) || b.enabled);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => GetComponentsInParent<T>().FirstOrDefault();

        public T[] GetComponentsInParent<T>()
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
            {
                found.AddRange(t.gameObject.Components.OfType<T>());
            }

            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        internal bool Awoken { get; private set; }
        internal bool Started { get; set; }

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled != value)
                {
                    _enabled = value;
                    if (Awoken && gameObject.activeInHierarchy)
                    {
                        Engine.Send(this, value ? "OnEnable" : "OnDisable");
                    }
                }
            }
        }

        internal void Activate()
        {
            if (!Awoken)
            {
                Awoken = true;
                Engine.Send(this, "Awake");
            }

            if (_enabled)
            {
                Engine.Send(this, "OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (Awoken && _enabled)
            {
                Engine.Send(this, "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public void Invoke(string methodName, float time) => Engine.Invoke(this, methodName, time);
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public sealed class Coroutine
    {
    }

    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        /// <summary>A world position: children do not follow their parent.</summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }

        /// <summary>
        /// This stub ignores worldPositionStays. In Unity, false keeps the local position, so the
        /// object moves to follow its new parent.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : Attribute
    {
        public MinAttribute(float min)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// In this stub the attribute only marks the class and AddComponent adds nothing for it,
        /// unlike Unity, which adds the required component.
        /// </summary>
        public RequireComponent(Type type)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        /// <summary>
        /// This stub ignores the order and sends messages in creation order, unlike Unity, which
        /// runs scripts with a lower order first.
        /// </summary>
        public DefaultExecutionOrder(int order)
        {
        }
    }
}
