// Stands in for the Unity player's frame loop (not a Unity API): the host (stubs/UnityPlayer) and the tests
// call it to run frames. It sends Awake, OnEnable, Start, FixedUpdate (fixed step accumulated), Update,
// Invoke'd methods, LateUpdate, OnDisable and OnDestroy as Unity does. An exception thrown from a message is
// logged and the frame goes on. Work posted to its SynchronizationContext (the host sets it on the main thread:
// `await` continuations) runs once a frame, after Update, on the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        sealed class State { public bool Awoken, Enabled, Started; }
        sealed class Pending { public MonoBehaviour Target; public string Method; public float Due; }

        static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<MonoBehaviour, State> States = new Dictionary<MonoBehaviour, State>();
        static readonly List<Pending> Invokes = new List<Pending>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        sealed class MainThreadContext : SynchronizationContext
        {
            public readonly ConcurrentQueue<(SendOrPostCallback, object)> Posted =
                new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback work, object state) => Posted.Enqueue((work, state));
        }

        static readonly MainThreadContext Context = new MainThreadContext();

        /// <summary>The main thread's context, as the player sets it before the first scene loads.</summary>
        public static SynchronizationContext SynchronizationContext => Context;

        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }

        internal static void Quit(int exitCode)
        {
            QuitRequested = true;
            ExitCode = exitCode;
        }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of an assembly that have the given load type.</summary>
        public static void RunInitializeMethods(Assembly assembly, RuntimeInitializeLoadType loadType)
        {
            foreach (Type type in assembly.GetTypes())
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } attribute && attribute.LoadType == loadType)
                        Call(method, null);
        }

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.BeginFrame(deltaTime);
            InputSystem.InputSystem.Update();
            StartPending();
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.BeginFixedStep();
                foreach (MonoBehaviour mb in Live()) Send(mb, "FixedUpdate");
                Time.EndFixedStep();
                StartPending();
            }
            foreach (MonoBehaviour mb in Live()) Send(mb, "Update");
            for (int n = Context.Posted.Count; n > 0 && Context.Posted.TryDequeue(out (SendOrPostCallback work, object state) posted); n--)
            {
                try { posted.work(posted.state); }
                catch (Exception e) { Debug.LogException(e); }
            }
            foreach (Pending due in Invokes.Where(p => p.Due <= Time.time).ToArray())
            {
                Invokes.Remove(due);
                if (due.Target != null) Send(due.Target, due.Method);
            }
            foreach (MonoBehaviour mb in Live()) Send(mb, "LateUpdate");
        }

        /// <summary>Sends OnApplicationQuit to the behaviours, as the player does before it closes.</summary>
        public static void Quitting()
        {
            foreach (MonoBehaviour mb in Behaviours.ToArray()) Send(mb, "OnApplicationQuit");
        }

        /// <summary>Destroys every object and forgets the quit request (a new scene, or a test's clean start).</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToArray())
                if (go.transform.parent == null) Object.DestroyImmediate(go);
            Invokes.Clear();
            QuitRequested = false;
            ExitCode = 0;
            Time.Reset();
        }

        static IEnumerable<MonoBehaviour> Live()
        {
            foreach (MonoBehaviour mb in Behaviours.ToArray())
                if (States.TryGetValue(mb, out State s) && s.Started && s.Enabled) yield return mb;
        }

        static void StartPending()
        {
            foreach (MonoBehaviour mb in Behaviours.ToArray())
                if (States.TryGetValue(mb, out State s) && s.Enabled && !s.Started)
                {
                    s.Started = true;
                    Send(mb, "Start");
                }
        }

        internal static void Register(MonoBehaviour mb)
        {
            Behaviours.Add(mb);
            States[mb] = new State();
            Refresh(mb);
        }

        internal static void ActiveChanged(GameObject go)
        {
            foreach (Component c in go.Components.ToArray())
                if (c is MonoBehaviour mb) Refresh(mb);
        }

        internal static void EnabledChanged(MonoBehaviour mb) => Refresh(mb);

        static void Refresh(MonoBehaviour mb)
        {
            if (!States.TryGetValue(mb, out State s)) return;
            bool active = mb.gameObject.activeInHierarchy;
            if (active && !s.Awoken)
            {
                s.Awoken = true;
                Send(mb, "Awake");
                if (mb._destroyed) return;
            }
            bool shouldEnable = active && mb.enabled;
            if (shouldEnable == s.Enabled) return;
            s.Enabled = shouldEnable;
            Send(mb, shouldEnable ? "OnEnable" : "OnDisable");
        }

        internal static void Destroying(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || !States.TryGetValue(mb, out State s)) return;
            States.Remove(mb);
            Behaviours.Remove(mb);
            if (s.Enabled) Send(mb, "OnDisable");
            if (s.Awoken) Send(mb, "OnDestroy");
        }

        internal static void Schedule(MonoBehaviour target, string method, float delay) =>
            Invokes.Add(new Pending { Target = target, Method = method, Due = Time.time + Mathf.Max(0f, delay) });

        /// <summary>Sends a message (a parameterless method of any visibility) to an object, as Unity does.</summary>
        public static void Send(object target, string message)
        {
            Type type = target.GetType();
            if (!Methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, message)] = method;
            }
            if (method != null) Call(method, target);
        }

        static void Call(MethodInfo method, object target)
        {
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }
}
