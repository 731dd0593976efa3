// Stand-in for the Unity engine (not Unity's code): the frame loop (EngineHost), main-thread SynchronizationContext and Time.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    /// <summary>Stand-in host API (not Unity's): the frame loop that player/ and the tests drive.</summary>
    public static class EngineHost
    {
        internal struct PendingInvoke
        {
            internal MonoBehaviour owner;
            internal string method;
            internal float due;
        }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float due)> pendingDestroys = new List<(Object, float)>();
        internal static readonly List<PendingInvoke> invokes = new List<PendingInvoke>();
        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        static readonly MainThreadContext context = new MainThreadContext();
        internal static int mainThreadId = -1;
        static float fixedAccumulator;
        static bool quitSent;

        /// <summary>Destroys every object at once and resets time, input and the quit flag.</summary>
        public static void Reset()
        {
            InstallContext();
            if (!quitSent) SendQuit();
            foreach (var go in objects.ToArray())
                if (go.transform._parent == null) Object.DestroyNow(go);
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            invokes.Clear();
            posted.Clear();
            Resources.Clear();
            Time.Reset();
            fixedAccumulator = 0f;
            InputSystem.InputHost.Reset();
            QuitRequested = false;
            quitSent = false;
            PlayerPrefs.Reload();
        }

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Step(float deltaTime)
        {
            InstallContext();
            Time.BeginFrame(deltaTime);
            InputSystem.InputHost.BeginFrame();
            for (int n = posted.Count; n > 0 && posted.TryDequeue(out var a); n--) Run(a);
            Run(EarlyFrame);
            for (int i = 0; i < behaviours.Count; i++)
            {
                MonoBehaviour b = behaviours[i];
                if (b.started || !b.awoken || b.destroyed || !b.isActiveAndEnabled) continue;
                b.started = true;
                b.Send(b.messages.Start);
            }
            fixedAccumulator += Time.deltaTime;
            // Every fixed step the accumulated scaled time covers runs in this frame, with no
            // limit. Unity stops catching up once a frame has spent maximumDeltaTime on fixed
            // steps. For example, a 1-second step with fixedDeltaTime 0.02 runs 50 FixedUpdate
            // passes here.
            while (Time.fixedDeltaTime > 0f && fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.BeginFixed();
                SendAll(2);
                Run(FixedStep);
                ResumeCoroutines(2);
                Time.EndFixed();
            }
            SendAll(0);
            ResumeCoroutines(0);
            RunInvokes();
            SendAll(1);
            ResumeCoroutines(1);
            for (int i = 0; i < pendingDestroys.Count; i++)
            {
                if (pendingDestroys[i].due > Time.time) continue;
                Object o = pendingDestroys[i].obj;
                pendingDestroys.RemoveAt(i--);
                Object.DestroyNow(o);
            }
            objects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            coroutines.RemoveAll(c => c.done);
            if (QuitRequested && !quitSent) SendQuit();
        }

        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }
        /// <summary>The scene's root objects in creation order.</summary>
        public static IEnumerable<GameObject> RootObjects
        {
            get { return objects.FindAll(g => !g.destroyed && g.transform._parent == null); }
        }
        /// <summary>Queues an action to run on the main thread at the start of the next frame (thread-safe).</summary>
        internal static void Post(Action action) { posted.Enqueue(action); }
        /// <summary>Raised each frame after input is read and before Update.</summary>
        internal static event Action EarlyFrame;
        /// <summary>Raised after the FixedUpdate calls of each fixed step.</summary>
        internal static event Action FixedStep;

        static void InstallContext()
        {
            if (SynchronizationContext.Current == context) return;
            SynchronizationContext.SetSynchronizationContext(context);
            mainThreadId = Environment.CurrentManagedThreadId;
        }

        static void Run(Action a)
        {
            try
            {
                a?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>Sends FixedUpdate (2), Update (0) or LateUpdate (1) to started, active and enabled behaviours.</summary>
        static void SendAll(int which)
        {
            for (int i = 0; i < behaviours.Count; i++)
            {
                MonoBehaviour b = behaviours[i];
                var m = which == 0 ? b.messages.Update : which == 1 ? b.messages.LateUpdate : b.messages.FixedUpdate;
                if (m != null && b.started && !b.destroyed && b.isActiveAndEnabled) b.Send(m);
            }
        }

        static void ResumeCoroutines(int phase)
        {
            for (int i = 0; i < coroutines.Count; i++)
            {
                Coroutine c = coroutines[i];
                if (!c.done && c.Ready(phase)) c.Advance();
            }
        }

        static void RunInvokes()
        {
            for (int i = 0; i < invokes.Count; i++)
            {
                PendingInvoke p = invokes[i];
                if (p.due > Time.time) continue;
                invokes.RemoveAt(i--);
                if (p.owner) p.owner.Send(Messages.Find(p.owner.GetType(), p.method));
            }
        }

        static void SendQuit()
        {
            quitSent = true;
            foreach (var b in behaviours.ToArray())
                if (b.awoken && !b.destroyed) b.Send(b.messages.OnApplicationQuit);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in coroutines) if (c.owner == owner) c.done = true;
        }

        internal static void CancelInvokes(MonoBehaviour owner, string method)
        {
            invokes.RemoveAll(p => ReferenceEquals(p.owner, owner) && (method == null || p.method == method));
        }
    }

    /// <summary>Runs posted continuations on the main thread at the start of each frame, as Unity's context does.</summary>
    sealed class MainThreadContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) { EngineHost.Post(() => d(state)); }
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == EngineHost.mainThreadId)
            {
                d(state);
                return;
            }
            using var done = new ManualResetEventSlim();
            EngineHost.Post(() =>
            {
                try { d(state); }
                finally { done.Set(); }
            });
            done.Wait();
        }
        public override SynchronizationContext CreateCopy() { return this; }
    }

    /// <summary>Frame time, set by EngineHost.Step.</summary>
    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        static float frameDelta, frameTime;

        /// <summary>Scaled seconds of this frame (fixedDeltaTime inside FixedUpdate).</summary>
        public static float deltaTime { get; private set; }
        /// <summary>Unscaled seconds of this frame.</summary>
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>Scaled seconds since start (fixedTime inside FixedUpdate).</summary>
        public static float time { get; private set; }
        /// <summary>Unscaled seconds since start.</summary>
        public static float unscaledTime { get; private set; }
        /// <summary>Wall-clock seconds since start.</summary>
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
        /// <summary>Frames run so far.</summary>
        public static int frameCount { get; private set; }
        /// <summary>Scale applied to deltaTime.</summary>
        public static float timeScale { get; set; } = 1f;
        /// <summary>Seconds per fixed step.</summary>
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>Scaled time of the latest fixed step.</summary>
        public static float fixedTime { get; private set; }

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            // deltaTime is the raw step times timeScale with no cap, unlike Unity, which clamps it
            // to Time.maximumDeltaTime (a third of a second by default). A 2-second step at
            // timeScale 1 gives deltaTime 2 here.
            deltaTime = frameDelta = dt * timeScale;
            time = frameTime = frameTime + frameDelta;
        }

        internal static void BeginFixed()
        {
            fixedTime += fixedDeltaTime;
            deltaTime = fixedDeltaTime;
            time = fixedTime;
        }

        internal static void EndFixed()
        {
            deltaTime = frameDelta;
            time = frameTime;
        }

        internal static void Reset()
        {
            frameCount = 0;
            deltaTime = unscaledDeltaTime = time = unscaledTime = fixedTime = frameDelta = frameTime = 0f;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            clock.Restart();
        }
    }
}
