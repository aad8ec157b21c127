// Stand-in for the Unity engine: the frame loop. MonoBehaviours run in [DefaultExecutionOrder] order, then in the
// order they were added; lifecycle methods are private instance methods found by name (cached per type). Time is the
// loop's own clock: every frame advances it by Host.Step, so a run is the same however fast the host calls Frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Time
    {
        internal static double timeD, unscaledD;
        static float scale = 1f;

        public static float time => (float)timeD;
        public static double timeAsDouble => timeD;
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => (float)unscaledD;
        public static double unscaledTimeAsDouble => unscaledD;
        public static float unscaledDeltaTime { get; internal set; }
        public static float smoothDeltaTime { get; internal set; }
        /// <summary>The loop's clock too: real time is not read, so waits match the frames run.</summary>
        public static float realtimeSinceStartup => (float)unscaledD;
        public static double realtimeSinceStartupAsDouble => unscaledD;
        /// <summary>
        /// Equals Time.time in this stub because nothing resets it, whereas Unity restarts it from
        /// zero when a scene loads.
        /// </summary>
        public static float timeSinceLevelLoad => (float)timeD;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Only stored: this loop runs no fixed step, whereas Unity calls FixedUpdate at this
        /// interval.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;

        public static float timeScale
        {
            get => scale;
            set
            {
                if (value < 0f || float.IsNaN(value)) { Debug.LogError("Time.timeScale is out of range. The value must be 0 or above."); return; }
                scale = value;
            }
        }

        internal static void Advance(float step)
        {
            frameCount++;
            unscaledDeltaTime = step;
            unscaledD += step;
            deltaTime = Math.Min(step, maximumDeltaTime) * scale;
            timeD += deltaTime;
            smoothDeltaTime = frameCount == 1 ? deltaTime : smoothDeltaTime + (deltaTime - smoothDeltaTime) * 0.2f;
        }
    }

    internal static class Loop
    {
        sealed class Hooks
        {
            /// <summary>
            /// FixedUpdate has no slot here, so this stub never calls it, unlike Unity.
            /// </summary>
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy,
                OnApplicationQuit, OnApplicationFocus, OnApplicationPause;
            public int order;
        }

        static readonly Dictionary<Type, Hooks> hooks = new Dictionary<Type, Hooks>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static long nextSeq;
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double at)> destroyQueue = new List<(Object, double)>();
        static readonly Queue<Action> posted = new Queue<Action>();
        internal static Thread MainThread;
        internal static bool InFrame;

        static Hooks HooksOf(Type t)
        {
            if (hooks.TryGetValue(t, out var h)) return h;
            h = new Hooks();
            foreach (var f in typeof(Hooks).GetFields())
            {
                if (f.FieldType != typeof(MethodInfo)) continue;
                int args = f.Name == "OnApplicationFocus" || f.Name == "OnApplicationPause" ? 1 : 0;
                f.SetValue(h, Find(t, f.Name, args));
            }
            var o = t.GetCustomAttribute<DefaultExecutionOrder>(true);
            h.order = o != null ? o.order : 0;
            return hooks[t] = h;
        }

        static MethodInfo Find(Type t, string name, int args)
        {
            for (Type c = t; c != null && c != typeof(MonoBehaviour) && c != typeof(ScriptableObject); c = c.BaseType)
                foreach (var m in c.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length == args && !m.IsGenericMethodDefinition) return m;
            return null;
        }

        static object Call(object target, MethodInfo m, params object[] args)
        {
            if (m == null) return null;
            try { return m.Invoke(target, args.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        /// <summary>Calls a lifecycle method by name on a ScriptableObject.</summary>
        internal static void Invoke(object target, string name)
        {
            var t = target.GetType();
            var h = HooksOf(t);
            var m = (MethodInfo)typeof(Hooks).GetField(name).GetValue(h);
            Call(target, m);
        }

        // ---- lifecycle -------------------------------------------------------------------------------------

        internal static void Register(MonoBehaviour mb)
        {
            mb.seq = ++nextSeq;
            mb.order = HooksOf(mb.GetType()).order;
            int i = behaviours.Count;
            while (i > 0 && behaviours[i - 1].order > mb.order) i--;
            behaviours.Insert(i, mb);
        }

        /// <summary>The behaviour's object became active in the hierarchy (or it was added to an active one).</summary>
        internal static void Activated(MonoBehaviour mb)
        {
            var h = HooksOf(mb.GetType());
            if (!mb.awoken)
            {
                mb.awoken = true;
                Call(mb, h.Awake);
                if (mb.destroyed || !mb.gameObject.activeInHierarchy) return;
            }
            if (mb.enabledSelf && !mb.live)
            {
                mb.live = true;
                Call(mb, h.OnEnable);
            }
        }

        internal static void Deactivated(MonoBehaviour mb)
        {
            if (mb.live)
            {
                mb.live = false;
                Call(mb, HooksOf(mb.GetType()).OnDisable);
            }
            StopCoroutines(mb);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (!mb.awoken) return;
            var h = HooksOf(mb.GetType());
            if (mb.enabledSelf && !mb.live) { mb.live = true; Call(mb, h.OnEnable); }
            else if (!mb.enabledSelf && mb.live) { mb.live = false; Call(mb, h.OnDisable); }
        }

        internal static void Destroyed(MonoBehaviour mb)
        {
            if (mb.live) { mb.live = false; Call(mb, HooksOf(mb.GetType()).OnDisable); }
            if (mb.awoken) Call(mb, HooksOf(mb.GetType()).OnDestroy);
            StopCoroutines(mb);
        }

        internal static void QueueDestroy(Object obj, float t)
        {
            if (t <= 0f && obj.destroyQueued) return;
            if (t <= 0f) obj.destroyQueued = true;
            destroyQueue.Add((obj, Time.timeAsDouble + Math.Max(0f, t)));
        }

        /// <summary>Runs <paramref name="action"/> on the loop's thread: now if called there outside a frame pass, else at the next frame.</summary>
        internal static void Post(Action action)
        {
            if (Thread.CurrentThread == MainThread) { action(); return; }
            lock (posted) posted.Enqueue(action);
        }

        static MonoBehaviour[] Snapshot()
        {
            behaviours.RemoveAll(b => b.destroyed);
            return behaviours.ToArray();
        }

        static bool Running(MonoBehaviour mb) => !mb.destroyed && mb.live && mb.enabledSelf && mb.gameObject.activeInHierarchy;

        // ---- the frame -------------------------------------------------------------------------------------

        internal static void Frame(float step)
        {
            InFrame = true;
            try
            {
                Time.Advance(step);
                RunPosted();
                var events = Input.BeginFrame();

                foreach (var mb in Snapshot())
                    if (!mb.started && Running(mb))
                    {
                        mb.started = true;
                        if (Call(mb, HooksOf(mb.GetType()).Start) is IEnumerator routine && !mb.destroyed && mb.gameObject.activeInHierarchy)
                            StartCoroutine(mb, routine);
                    }

                foreach (var mb in Snapshot())
                    if (mb.started && Running(mb)) Call(mb, HooksOf(mb.GetType()).Update);

                RunInvokes();
                RunCoroutines(false);

                foreach (var mb in Snapshot())
                    if (mb.started && Running(mb)) Call(mb, HooksOf(mb.GetType()).LateUpdate);

                RunGUI(events);
                RunCoroutines(true);
                RunDestroys();
                if (Host.QuitRequested) Quit();
            }
            finally { InFrame = false; }
        }

        static void RunPosted()
        {
            while (true)
            {
                Action a;
                lock (posted) { if (posted.Count == 0) return; a = posted.Dequeue(); }
                try { a(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        static void RunGUI(List<Event> inputEvents)
        {
            var passes = new List<Event>();
            passes.Add(Input.MakeEvent(EventType.Layout));
            passes.AddRange(inputEvents);
            passes.Add(Input.MakeEvent(EventType.Repaint));
            foreach (var e in passes)
            {
                if (e.type == EventType.Repaint) Host.Drawn.Clear();
                var list = new List<MonoBehaviour>();
                foreach (var mb in Snapshot())
                    if (mb.started && Running(mb) && HooksOf(mb.GetType()).OnGUI != null) list.Add(mb);
                if (list.Count == 0) continue;
                // Lower GUI.depth is on top: it draws last and sees input first. The sort keeps execution order for ties.
                bool drawing = e.type == EventType.Repaint || e.type == EventType.Layout;
                var sorted = new List<MonoBehaviour>(list);
                sorted.Sort((a, b) =>
                {
                    int c = drawing ? b.guiDepth.CompareTo(a.guiDepth) : a.guiDepth.CompareTo(b.guiDepth);
                    return c != 0 ? c : list.IndexOf(a).CompareTo(list.IndexOf(b));
                });
                GUIUtility.BeginPass();
                foreach (var mb in sorted)
                {
                    if (!Running(mb)) continue;
                    e.mousePosition = e.screenMouse;
                    Event.current = e;
                    GUI.depth = mb.guiDepth;
                    GUI.BeginOnGUI();
                    Call(mb, HooksOf(mb.GetType()).OnGUI);
                    mb.guiDepth = GUI.depth;
                }
                Event.current = null;
            }
        }

        // ---- coroutines ------------------------------------------------------------------------------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        static void Step(Coroutine co)
        {
            co.waitingOn = null;
            co.stepFrame = Time.frameCount;
            bool more;
            try { more = co.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more || co.done) { co.done = true; return; }
            object y = co.routine.Current;
            switch (y)
            {
                case WaitForSeconds w: co.resumeAt = Time.time + w.seconds; co.waitingOn = w; break;
                case WaitForSecondsRealtime r: r.Begin(); co.waitingOn = r; break;
                case CustomYieldInstruction c: co.waitingOn = c; break;
                case IEnumerator nested: co.waitingOn = StartCoroutine(co.owner, nested); break;
                default: co.waitingOn = y; break;
            }
        }

        static bool Ready(Coroutine co, bool endOfFrame)
        {
            switch (co.waitingOn)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.time >= co.resumeAt;
                case CustomYieldInstruction c: return !endOfFrame && co.stepFrame < Time.frameCount && !c.keepWaiting;
                case Coroutine c: return !endOfFrame && c.done;
                case AsyncOperation op: return !endOfFrame && op.isDone;
                // Any other yielded value, WaitForFixedUpdate included, resumes on the next frame
                // in this stub, whereas Unity resumes WaitForFixedUpdate after the next fixed
                // step.
                default: return !endOfFrame && co.stepFrame < Time.frameCount;
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            coroutines.RemoveAll(c => c.done);
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                if (Ready(co, endOfFrame)) Step(co);
            }
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co, IEnumerator routine)
        {
            foreach (var c in coroutines)
                if (c.owner == (object)owner && (c == (object)co || (routine != null && c.routine == routine))) c.done = true;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in coroutines)
                if (c.owner == (object)owner) c.done = true;
        }

        // ---- Invoke ----------------------------------------------------------------------------------------

        static readonly List<(MonoBehaviour mb, MethodInfo m, double at)> invokes = new List<(MonoBehaviour, MethodInfo, double)>();

        internal static void Schedule(MonoBehaviour mb, string methodName, float time)
        {
            MethodInfo m = null;
            for (Type c = mb.GetType(); c != null && m == null && c != typeof(MonoBehaviour); c = c.BaseType)
                m = c.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            if (m == null) { Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + methodName + " couldn't be called."); return; }
            invokes.Add((mb, m, Time.timeAsDouble + Math.Max(0f, time)));
        }

        static void RunInvokes()
        {
            if (invokes.Count == 0) return;
            var due = invokes.FindAll(i => i.at <= Time.timeAsDouble);
            invokes.RemoveAll(i => i.at <= Time.timeAsDouble || i.mb.destroyed);
            foreach (var i in due)
                if (!i.mb.destroyed) Call(i.mb, i.m);
        }

        // ---- end of frame ----------------------------------------------------------------------------------

        static void RunDestroys()
        {
            if (destroyQueue.Count == 0) return;
            var due = new List<Object>();
            destroyQueue.RemoveAll(d =>
            {
                if (d.at > Time.timeAsDouble) return false;
                due.Add(d.obj);
                return true;
            });
            foreach (var o in due)
                if (!o.destroyed) o.DestroyNow();
        }

        // ---- application events ----------------------------------------------------------------------------

        static bool quitDone;

        internal static void Quit()
        {
            if (quitDone) return;
            quitDone = true;
            foreach (var mb in Snapshot())
                if (mb.awoken) Call(mb, HooksOf(mb.GetType()).OnApplicationQuit);
            PlayerPrefs.Save();
        }

        internal static void Focus(bool focused)
        {
            foreach (var mb in Snapshot())
                if (Running(mb)) Call(mb, HooksOf(mb.GetType()).OnApplicationFocus, focused);
            if (!Application.runInBackground)
                foreach (var mb in Snapshot())
                    if (Running(mb)) Call(mb, HooksOf(mb.GetType()).OnApplicationPause, !focused);
        }

        // ---- boot ------------------------------------------------------------------------------------------

        internal static void Boot(Assembly[] game)
        {
            MainThread = Thread.CurrentThread;
            var found = new List<(RuntimeInitializeLoadType when, int index, MethodInfo m)>();
            foreach (var asm in game)
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters)
                            found.Add((a.loadType, found.Count, m));
                    }
            }
            RuntimeInitializeLoadType[] order =
            {
                RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad,
                RuntimeInitializeLoadType.AfterSceneLoad,
            };
            foreach (var when in order)
                foreach (var f in found)
                    if (f.when == when) Call(null, f.m);
            RunPosted();
        }
    }
}
