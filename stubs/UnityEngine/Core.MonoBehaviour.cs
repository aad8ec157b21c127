// Stand-in for the Unity engine: MonoBehaviour (coroutines, Invoke, print) and the things a coroutine can wait on:
// YieldInstruction, Coroutine, WaitForSeconds(Realtime), WaitUntil/WaitWhile, WaitForEndOfFrame, CustomYieldInstruction
// and AsyncOperation. Loop runs them.
using System;
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        // Lifecycle state, kept by Loop.
        internal bool awoken, live, started;
        internal long seq;
        internal int order, guiDepth;

        public bool useGUILayout { get; set; } = true;

        public static void print(object message) => Debug.Log(message);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (destroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Loop.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) Loop.StopCoroutine(this, routine, null); }
        public void StopCoroutine(IEnumerator routine) { if (routine != null) Loop.StopCoroutine(this, null, routine); }
        public void StopAllCoroutines() => Loop.StopCoroutines(this);

        /// <summary>Calls this behaviour's method named <paramref name="methodName"/> (no arguments) after <paramref name="time"/> seconds of game time.</summary>
        public void Invoke(string methodName, float time) => Loop.Schedule(this, methodName, time);
    }

    public class YieldInstruction { }

    /// <summary>A running coroutine; yield it to wait until it ends.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal object waitingOn;
        internal float resumeAt;
        internal int stepFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>A wait that lasts while <see cref="keepWaiting"/> is true; checked once a frame.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    /// <summary>Waits the given unscaled seconds, counted from the frame it is yielded in.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        internal void Begin() => until = Time.realtimeSinceStartupAsDouble + waitTime;

        public override bool keepWaiting
        {
            get
            {
                if (until < 0) Begin();
                if (Time.realtimeSinceStartupAsDouble < until) return true;
                until = -1;
                return false;
            }
        }

        public override void Reset() => until = -1;
    }

    /// <summary>
    /// Work that ends later (a web request, an unload). The owner calls <see cref="Complete"/> when it ends, from any
    /// thread: isDone turns true at once and <see cref="completed"/> runs on the frame loop's thread.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        volatile bool done;
        bool notified;
        Action<AsyncOperation> onCompleted;
        float progressValue;

        public bool isDone => done;
        public float progress => done ? 1f : progressValue;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                bool now;
                lock (this) { now = notified; if (!now) onCompleted += value; }
                if (now) value?.Invoke(this);
            }
            remove { lock (this) onCompleted -= value; }
        }

        internal void SetProgress(float value) => progressValue = value;

        internal void Complete()
        {
            if (done) return;
            progressValue = 1f;
            done = true;
            Loop.Post(Notify);
        }

        void Notify()
        {
            Action<AsyncOperation> handlers;
            lock (this) { if (notified) return; notified = true; handlers = onCompleted; onCompleted = null; }
            try { handlers?.Invoke(this); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
