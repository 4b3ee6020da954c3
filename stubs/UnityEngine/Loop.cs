// Stand-in for the Unity engine's player loop: EngineLoop (not a Unity name) steps frames, advances the
// clocks, calls Start/Update/LateUpdate on live behaviours and resumes coroutines with Unity's rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        private static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        internal static void Register(Behaviour b) => Behaviours.Add(b);

        /// <summary>Runs at the start of every frame, after the clocks moved (tweens hook in here).</summary>
        public static event Action BeforeUpdate;

        /// <summary>Runs one frame of dt seconds (unscaled); scaled clocks move by dt * Time.timeScale.</summary>
        public static void Step(float dt = 1f / 60f)
        {
            // No FixedUpdate or other physics step runs in this stub, unlike Unity, which sends
            // FixedUpdate at its fixed timestep.
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.time += Time.deltaTime;
            Time.frameCount++;
            BeforeUpdate?.Invoke();
            Behaviours.RemoveAll(b => b._destroyed);
            Behaviour[] live = Behaviours.Where(b => b._live).ToArray();
            foreach (Behaviour b in live)
            {
                if (b._started || !b._live) continue;
                b._started = true;
                b.Invoke("Start");
            }
            foreach (Behaviour b in live) if (b._live && b._started) b.Invoke("Update");
            foreach (Coroutine co in Coroutines.ToArray()) if (!co.AtEndOfFrame) co.Tick();
            foreach (Behaviour b in live) if (b._live && b._started) b.Invoke("LateUpdate");
            foreach (Coroutine co in Coroutines.ToArray()) if (co.AtEndOfFrame) co.Tick();
        }

        /// <summary>Steps frames of dt seconds until the given time has passed.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-5f; t += dt) Step(dt);
        }

        /// <summary>Loads an empty scene: destroys every object not kept by DontDestroyOnLoad.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToArray()) if (!go.Persistent && go.transform.parent == null) Object.Destroy(go);
            Time.timeScale = 1f;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in Coroutines.Where(c => c.Owner == owner && (routine == null || c.Root == routine)).ToArray()) co.Stop();
        }
    }

    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Root;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private Func<bool> _waiting;
        internal bool AtEndOfFrame;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Root = routine;
            _stack.Push(routine);
            EngineLoop.Coroutines.Add(this);
        }

        internal void Stop()
        {
            Done = true;
            EngineLoop.Coroutines.Remove(this);
        }

        internal void Tick()
        {
            if (Done) return;
            if (_waiting != null && _waiting()) return;
            Resume();
        }

        internal void Resume()
        {
            _waiting = null;
            AtEndOfFrame = false;
            while (!Done)
            {
                if (Owner._destroyed || !Owner.gameObject.activeInHierarchy) { Stop(); return; }
                IEnumerator top = _stack.Peek();
                if (!top.MoveNext())
                {
                    _stack.Pop();
                    if (_stack.Count == 0) { Stop(); return; }
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        _stack.Push(nested);
                        continue;
                    case WaitForSeconds w:
                        float until = Time.time + w.Seconds;
                        _waiting = () => Time.time < until;
                        return;
                    case WaitForSecondsRealtime r:
                        float realUntil = Time.realtimeSinceStartup + r.waitTime;
                        _waiting = () => Time.realtimeSinceStartup < realUntil;
                        return;
                    case WaitForEndOfFrame _:
                        AtEndOfFrame = true;
                        return;
                    case Coroutine other:
                        _waiting = () => !other.Done;
                        return;
                    default:
                        return;
                }
            }
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public sealed partial class WaitForSecondsRealtime : YieldInstruction
    {
        public WaitForSecondsRealtime(float time) => waitTime = time;

        public float waitTime { get; set; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static partial class Debug
    {
        /// <summary>
        /// Warnings and errors print exactly like plain logs here, whereas Unity marks each with
        /// its own severity.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine(message);

        public static void LogError(object message) => Console.WriteLine(message);

    }
}
