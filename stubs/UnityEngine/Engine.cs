// Stand-in for the Unity engine (not the engine itself): the host side, what the engine does around the
// scripts. These are the only members here that the engine does not have: loading an object as a scene
// load does, filling a serialized field, running a frame and emptying the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<Timer> Timers = new List<Timer>();
        private static double _fixedClock;

        /// <summary>
        /// As a scene load does: the object is created inactive at the position, build adds its
        /// components and fills their fields, then it is activated (Awake and OnEnable run).
        /// </summary>
        public static GameObject Load(string name, Vector2 position, Action<GameObject> build)
        {
            var gameObject = new GameObject(name);
            gameObject.SetActive(false);
            gameObject.transform.position = position;
            build(gameObject);
            gameObject.SetActive(true);
            return gameObject;
        }

        /// <summary>Fills serialized fields, private ones included, as the engine's serializer does.</summary>
        public static T Set<T>(T target, params (string Field, object Value)[] fields)
        {
            foreach ((string field, object value) in fields)
            {
                FieldInfo info = target.GetType().GetField(field, Members)
                    ?? throw new MissingFieldException(target.GetType().Name, field);
                info.SetValue(target, value);
            }

            return target;
        }

        /// <summary>
        /// Runs one frame: Start for new components, the FixedUpdate and physics steps that the
        /// accumulated time holds, Update, then the Invokes and coroutines that are due.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Broadcast(null);
            for (_fixedClock += deltaTime; _fixedClock >= Time.fixedDeltaTime - 1e-6; _fixedClock -= Time.fixedDeltaTime)
            {
                Broadcast("FixedUpdate");
                Physics2D.Step();
            }

            Broadcast("Update");
            foreach (Timer timer in Timers.Where(t => t.Due <= Time.time).ToArray())
            {
                if (Timers.Remove(timer))
                {
                    timer.Run();
                }
            }
        }

        /// <summary>Empties the scene and resets time, keys and the active scene.</summary>
        public static void Reset()
        {
            Objects.Clear();
            Timers.Clear();
            Physics2D.Clear();
            _fixedClock = 0;
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.frameCount = 0;
            Keyboard.current = new Keyboard();
            SceneManager.LoadedIndex = 0;
        }

        internal static void Send(Component target, string message, params object[] args)
        {
            if (!Messages.TryGetValue((target.GetType(), message), out MethodInfo method))
            {
                method = Messages[(target.GetType(), message)] = target.GetType().GetMethod(message, Members);
            }

            try
            {
                method?.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine($"{target.name}.{message}: {e.InnerException}");
            }
        }

        /// <summary>Sends to the enabled MonoBehaviours of active objects; Start first, once.</summary>
        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour behaviour in Objects.ToArray().SelectMany(o => o.Components.ToArray()).OfType<MonoBehaviour>())
            {
                if (behaviour.isActiveAndEnabled && !behaviour.Started)
                {
                    behaviour.Started = true;
                    Send(behaviour, "Start");
                }

                if (message != null && behaviour.isActiveAndEnabled)
                {
                    Send(behaviour, message);
                }
            }
        }

        internal static void Invoke(MonoBehaviour owner, string method, float delay) =>
            Timers.Add(new Timer { Owner = owner, Due = Time.time + delay, Run = () => Send(owner, method) });

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var timer = new Timer { Owner = owner, Routine = routine };
            timer.Run = () =>
            {
                if (routine.MoveNext())
                {
                    timer.Due = Time.realtimeSinceStartup + ((routine.Current as WaitForSecondsRealtime)?.waitTime ?? 0f);
                    Timers.Add(timer);
                }
            };
            timer.Run();
            return new Coroutine();
        }

        internal static void StopCoroutines(GameObject gameObject) =>
            Timers.RemoveAll(t => t.Routine != null && t.Owner.gameObject == gameObject);

        private sealed class Timer
        {
            public MonoBehaviour Owner;
            public IEnumerator Routine;
            public float Due;
            public Action Run;
        }
    }
}
