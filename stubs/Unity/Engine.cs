// Stand-in for the Unity engine (UnityEngine): the objects, components, coroutines and frame loop that the screen
// uses, so that it can run here without Unity. Only the members that the project's code calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class GameObject
    {
        private readonly List<Component> components = new List<Component>();

        public string name;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        // Awake runs when the component is added
        public T AddComponent<T>() where T : Component, new()
        {
            // In this stub Awake runs even on an inactive object, unlike Unity, which defers it
            // until the object is first active.
            var component = new T { gameObject = this };
            components.Add(component);
            (component as MonoBehaviour)?.Register();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        /// <summary>
        /// In this stub this only sets the flag, while Unity also calls OnEnable or OnDisable on
        /// the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
        private bool started;

        internal void Register()
        {
            Call("Awake");
            PlayerLoop.behaviours.Add(this);
        }

        internal void Tick()
        {
            if (!started)
            {
                started = true;
                Call("Start");
            }
            Call("Update");
        }

        private void Call(string message)
        {
            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        // Runs the routine to its first yield at once, then on in the frame loop
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            PlayerLoop.Schedule(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine) => coroutine.done = true;
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator routine;
        private object waitFor;
        private float resumeAt;
        internal bool done;

        internal Coroutine(IEnumerator routine) => this.routine = routine;

        internal bool Ready => waitFor is Coroutine other ? other.done : Time.time >= resumeAt;

        internal void Step()
        {
            try
            {
                done = done || !routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                done = true;
            }
            if (done)
            {
                return;
            }
            waitFor = routine.Current;
            resumeAt = waitFor is WaitForSeconds wait ? Time.time + wait.seconds : 0;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    // The player's frame loop: the host calls RunFrame about 60 times a second on its main thread
    public static class PlayerLoop
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal static void Schedule(Coroutine coroutine)
        {
            coroutine.Step();
            if (!coroutine.done)
            {
                coroutines.Add(coroutine);
            }
        }

        public static void RunFrame()
        {
            Time.time = (float)clock.Elapsed.TotalSeconds;
            foreach (var behaviour in behaviours.ToArray().Where(b => b.gameObject.activeInHierarchy))
            {
                behaviour.Tick();
            }
            foreach (var coroutine in coroutines.ToArray().Where(c => !c.done && c.Ready))
            {
                coroutine.Step();
            }
            coroutines.RemoveAll(c => c.done);
        }

        // A new scene: the objects and coroutines of the last one are gone
        public static void Clear()
        {
            behaviours.Clear();
            coroutines.Clear();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);

        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public static class Application
    {
        /// <summary>
        /// Settable in this stub, unlike Unity, where it is read-only.
        /// </summary>
        public static string persistentDataPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", "GrpcStreamView");

        public static event Action quitting;

        // Tells the host to end its loop
        public static void Quit() => quitting?.Invoke();
    }

    public class SerializeField : Attribute
    {
    }

    public class TooltipAttribute : Attribute
    {
        /// <summary>
        /// This stub drops the tooltip, unlike Unity, which keeps it in a field.
        /// </summary>
        public TooltipAttribute(string tooltip)
        {
        }
    }

    public class RangeAttribute : Attribute
    {
        /// <summary>
        /// This stub drops min and max, unlike Unity, which keeps them in fields.
        /// </summary>
        public RangeAttribute(float min, float max)
        {
        }
    }

    public class SpaceAttribute : Attribute
    {
    }
}
