// Stand-in for the Unity engine (not Unity's code): objects, components, coroutines and the
// frame loop, with only the members that the project calls. PlayerLoop.RunFrame, which exists
// only in this stand-in, plays one frame on the calling thread, as Unity's player loop would.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;

        /// <summary>Destroying a GameObject disables and destroys its components; other objects need no work here.</summary>
        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go == null || !PlayerLoop.gameObjects.Remove(go)) return;
            foreach (MonoBehaviour component in go.components)
            {
                component.Send("OnDisable");
                component.Send("OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        public GameObject(string name)
        {
            this.name = name;
            PlayerLoop.gameObjects.Add(this);
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            component.Send("Awake");
            component.Send("OnEnable");
            return component;
        }

        internal static GameObject Find(string name)
        {
            return PlayerLoop.gameObjects.Find(go => go.name == name);
        }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject { get; internal set; }
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal readonly List<KeyValuePair<string, DateTime>> invokes = new List<KeyValuePair<string, DateTime>>();

        /// <summary>Runs the routine up to its first yield now, and on from there in the frames that follow.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            if (coroutine.Step()) coroutines.Add(coroutine);
            return coroutine;
        }

        public void Invoke(string methodName, float time)
        {
            invokes.Add(new KeyValuePair<string, DateTime>(methodName, DateTime.Now.AddSeconds(time)));
        }

        /// <summary>Calls the component's own method of that name, public or not, as Unity's messages do.</summary>
        internal void Send(string methodName, params object[] args)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null) method.Invoke(this, method.GetParameters().Length == 0 ? null : args);
        }
    }

    /// <summary>What a coroutine may yield to wait; anything else waits one frame.</summary>
    public class YieldInstruction
    {
        internal virtual bool KeepWaiting { get { return false; } }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        readonly DateTime until;
        public WaitForSeconds(float seconds) { until = DateTime.Now.AddSeconds(seconds); }
        internal override bool KeepWaiting { get { return DateTime.Now < until; } }
    }

    public class AsyncOperation : YieldInstruction
    {
        volatile bool done;
        public bool isDone { get { return done; } internal set { done = value; } }
        internal override bool KeepWaiting { get { return !done; } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly IEnumerator routine;
        bool ended;

        internal Coroutine(IEnumerator routine) { this.routine = routine; }

        /// <summary>Resumes the routine unless what it yielded still waits; false once it has ended.</summary>
        internal bool Step()
        {
            YieldInstruction wait = routine.Current as YieldInstruction;
            if (wait != null && wait.KeepWaiting) return true;
            ended = !routine.MoveNext();
            return !ended;
        }

        internal override bool KeepWaiting { get { return !ended; } }
    }

    public static class PlayerLoop
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        /// <summary>Messages that the platform sends to a GameObject by name, from any thread.</summary>
        internal static readonly ConcurrentQueue<KeyValuePair<string, string[]>> messages = new ConcurrentQueue<KeyValuePair<string, string[]>>();

        /// <summary>One frame: the platform's messages, then each live component's Update, coroutines and due Invokes.</summary>
        public static void RunFrame()
        {
            KeyValuePair<string, string[]> message;
            while (messages.TryDequeue(out message))
            {
                GameObject target = GameObject.Find(message.Key);
                if (target != null) target.components.ForEach(component => component.Send(message.Value[0], message.Value[1]));
            }
            foreach (GameObject go in gameObjects.ToArray())
            {
                foreach (MonoBehaviour component in go.components.ToArray())
                {
                    if (!gameObjects.Contains(go)) break;
                    component.Send("Update");
                    foreach (Coroutine coroutine in component.coroutines.ToArray())
                    {
                        if (!coroutine.Step()) component.coroutines.Remove(coroutine);
                    }
                    foreach (KeyValuePair<string, DateTime> invoke in component.invokes.ToArray())
                    {
                        if (invoke.Value > DateTime.Now) continue;
                        component.invokes.Remove(invoke);
                        component.Send(invoke.Key);
                    }
                }
            }
        }
    }
}
