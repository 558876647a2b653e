// Stand-in for the engine's (Unity's) frame loop, simulated time, coroutines, logging and
// Application. A frame is one fixed step of 0.02 s; EngineLoop.Frame() runs one.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public const float Step = 0.02f;
        static readonly List<Object> s_DestroyQueue = new List<Object>();
        static readonly List<(float at, Action act)> s_Later = new List<(float, Action)>();

        public static bool QuitRequested => Application.s_Quit;

        internal static void QueueDestroy(Object o) => s_DestroyQueue.Add(o);
        internal static void Later(float delay, Action a) => s_Later.Add((Time.time + delay, a));

        /// <summary>Runs one frame: starts, fixed update, physics, update, coroutines, late update, end of frame, destruction.</summary>
        public static void Frame()
        {
            Time.Advance(Step);
            Lifecycle.RunStarts();
            Lifecycle.Run(m => m.FixedUpdate);
            Physics.Simulate(Time.fixedDeltaTime);
            Lifecycle.RunStarts();
            Lifecycle.Run(m => m.Update);
            Coroutines.Run();
            Lifecycle.Run(m => m.LateUpdate);
            Camera.PreCull();
            for (int i = 0; i < s_Later.Count; i++)
                if (s_Later[i].at <= Time.time) { Action a = s_Later[i].act; s_Later.RemoveAt(i--); a(); }
            while (s_DestroyQueue.Count > 0)
            {
                Object[] q = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object o in q) if (!o.m_Destroyed) o.DestroyNow();
            }
            SceneManagement.SceneManager.FinishLoads();
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime => Step;
        /// <summary>
        /// Setting this changes only the step passed to Physics.Simulate. Frame still advances time
        /// by Step and runs FixedUpdate exactly once, and deltaTime stays Step even inside
        /// FixedUpdate. In Unity, a smaller fixedDeltaTime makes FixedUpdate run more often, and
        /// deltaTime read inside FixedUpdate returns fixedDeltaTime.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = EngineLoop.Step;
        public static float unscaledDeltaTime => Step;
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// This advances by the simulated Step in Advance, not by wall-clock time as in Unity.
        /// WaitForSecondsRealtime therefore counts frames: a wait of 0.1 s lasts about five frames
        /// of 0.02 s.
        /// </summary>
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        const float Step = EngineLoop.Step;
        internal static void Advance(float dt)
        {
            frameCount++;
            time += dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
        }
    }

    /// <summary>
    /// Here Exception has the value 1. In Unity's LogType, Error is 0 and Exception is 4, so code
    /// that stores or compares the numeric value sees other numbers in this stub.
    /// </summary>
    public enum LogType { Error, Exception }

    public static class Debug
    {
        public static void LogError(object message) => Emit(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Error);
        public static void LogException(Exception e) => Emit(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", LogType.Exception);

        static void Emit(string msg, string stack, LogType type)
        {
            Console.WriteLine("[" + type + "] " + msg + (type == LogType.Exception ? "\n" + stack : ""));
            Application.Raise(msg, stack, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static bool s_Quit;
        /// <summary>
        /// This only sets the flag read by EngineLoop.QuitRequested, and Frame keeps running as
        /// before. A Unity player closes the application instead.
        /// </summary>
        public static void Quit() { s_Quit = true; }
        internal static void Raise(string c, string s, LogType t)
        {
            // a handler that throws does not stop the others
            foreach (LogCallback h in logMessageReceived?.GetInvocationList() ?? Array.Empty<Delegate>())
                try { h(c, s, t); } catch (Exception e) { Console.WriteLine("log handler: " + e.Message); }
        }
    }

    // ---- coroutines ----
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_Until;
        public WaitForSecondsRealtime(float time) { m_Until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_Until;
    }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal float m_Until;
        internal object m_Wait;
        internal bool m_Done;
        internal int m_Frame;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Stack.Push(routine); }
        internal void Stop() { m_Done = true; m_Owner.m_Coroutines.Remove(this); Coroutines.s_All.Remove(this); }
    }

    internal static class Coroutines
    {
        internal static readonly List<Coroutine> s_All = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            owner.m_Coroutines.Add(c);
            s_All.Add(c);
            Step(c);
            return c;
        }

        internal static void StopAll(MonoBehaviour mb) { foreach (Coroutine c in mb.m_Coroutines.ToArray()) c.Stop(); }

        internal static void Run()
        {
            foreach (Coroutine c in s_All.ToArray())
            {
                if (c.m_Done) continue;
                if (c.m_Owner.m_Destroyed) { c.Stop(); continue; }
                if (c.m_Frame == Time.frameCount) continue;
                if (!Ready(c)) continue;
                Step(c);
            }
        }

        static bool Ready(Coroutine c)
        {
            switch (c.m_Wait)
            {
                case WaitForSeconds _: return Time.time >= c.m_Until - 1e-5f;
                case Coroutine inner: return inner.m_Done;
                case CustomYieldInstruction y: return !y.keepWaiting;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        static void Step(Coroutine c)
        {
            c.m_Wait = null;
            c.m_Frame = Time.frameCount;
            while (!c.m_Done)
            {
                IEnumerator top = c.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.Stop(); return; }
                if (c.m_Done) return;
                if (!more)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) { c.Stop(); return; }
                    continue;
                }
                object y = top.Current;
                switch (y)
                {
                    case null: break;
                    case WaitForSeconds w: c.m_Until = Time.time + w.m_Seconds; break;
                    case Coroutine _: case CustomYieldInstruction _: case AsyncOperation _: break;
                    case IEnumerator nested: c.m_Stack.Push(nested); continue;
                }
                c.m_Wait = y;
                return;
            }
        }
    }
}
