// Stand-in for the engine's player loop. The one entry is
//
//     UnityEngine.EngineLoop.RunFrame(float deltaTime = 1/60f)   (and RunFrames(count, deltaTime))
//
// which runs one frame: Time advances (scaled by Time.timeScale) and the frame count goes up; Start
// runs for components enabled since the last frame; FixedUpdate runs once per fixed step that fits
// (Time.fixedDeltaTime), each followed by the coroutines waiting on WaitForFixedUpdate; then Update,
// the coroutines waiting on null, WaitForSeconds, WaitForSecondsRealtime or another Coroutine (a
// yielded IEnumerator runs nested at once), LateUpdate, and last the Destroy calls that are due.
// There is no physics simulation: SendCollision(target, collision) is the engine's report of a
// contact, OnCollisionEnter(Collision) to the object's components.
//
// Outside RunFrame the lifecycle follows the engine: a MonoBehaviour gets Awake once its GameObject
// is active in a loaded scene (on AddComponent, Instantiate, SetActive, SetParent or scene load),
// OnEnable/OnDisable as it starts or stops being enabled and active, OnDestroy when destroyed.
// Deactivating a GameObject stops its coroutines. The messages are private or public instance
// methods without parameters found by name; an exception in one is logged and the loop goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> running = new();
        static readonly List<Coroutine> coroutines = new();
        static readonly List<(Object target, double at)> doomed = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.BeginFrame(deltaTime);
            RunStarts();
            while (Time.NextFixedStep())
            {
                foreach (MonoBehaviour mb in running.ToArray()) Call(mb, "FixedUpdate");
                Resume(true);
            }
            Time.EndFixedSteps();
            RunStarts();
            foreach (MonoBehaviour mb in running.ToArray()) Call(mb, "Update");
            Resume(false);
            foreach (MonoBehaviour mb in running.ToArray()) Call(mb, "LateUpdate");
            DestroyDue();
        }

        public static void RunFrames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) RunFrame(deltaTime);
        }

        // The physics engine reports a contact of the object: OnCollisionEnter(Collision) to each of its live components.
        public static void SendCollision(GameObject target, Collision collision)
        {
            foreach (Component c in target.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed || !target.activeInHierarchy) continue;
                MethodInfo method = null;
                for (Type t = mb.GetType(); method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod("OnCollisionEnter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, new[] { typeof(Collision) }, null);
                try { method?.Invoke(mb, new object[] { collision }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        static void RunStarts()
        {
            foreach (MonoBehaviour mb in running.ToArray())
            {
                if (mb.m_Started || !mb.m_OnEnableCalled) continue;
                mb.m_Started = true;
                Send(mb, "Start");
            }
        }

        // A frame message, only to a started component that is still enabled and active.
        static void Call(MonoBehaviour mb, string message)
        {
            if (mb.m_Started && mb.m_OnEnableCalled && !mb.m_Destroyed) Send(mb, message);
        }

        static void Send(MonoBehaviour mb, string message)
        {
            MethodInfo method = Find(mb.GetType(), message);
            if (method == null) return;
            try
            {
                object result = method.Invoke(mb, null);
                if (result is IEnumerator routine && !mb.m_Destroyed && mb.gameObject.activeInHierarchy) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        static MethodInfo Find(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            return messages[(type, message)] = found;
        }

        // ---- lifecycle ----

        // After anything that may change whether the components of g and its children run.
        internal static void Refresh(GameObject g)
        {
            var all = new List<MonoBehaviour>();
            void Collect(GameObject at)
            {
                foreach (Component c in at.components)
                    if (c is MonoBehaviour mb) all.Add(mb);
                foreach (Transform child in at.transform.children) Collect(child.m_GameObject);
            }
            Collect(g);
            foreach (MonoBehaviour mb in all) Refresh(mb);
        }

        internal static void Refresh(MonoBehaviour mb)
        {
            if (mb.m_Destroyed || mb.m_Retired || mb.m_GameObject == null) return;
            GameObject g = mb.m_GameObject;
            if (!mb.m_Awoken && g.InScene && g.activeInHierarchy)
            {
                mb.m_Awoken = true;
                Send(mb, "Awake");
            }
            bool live = !mb.m_Destroyed && !mb.m_Retired && g.InScene && g.activeInHierarchy;
            if (live && mb.enabled && !mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = true;
                running.Add(mb);
                Send(mb, "OnEnable");
            }
            else if (!(live && mb.enabled) && mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                running.Remove(mb);
                Send(mb, "OnDisable");
            }
            if (!live) StopAll(mb);
        }

        // A component being destroyed: OnDisable if it ran, OnDestroy if it was awoken.
        internal static void Retire(MonoBehaviour mb)
        {
            if (mb.m_Retired) return;
            mb.m_Retired = true;
            if (mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                running.Remove(mb);
                Send(mb, "OnDisable");
            }
            StopAll(mb);
            if (mb.m_Awoken) Send(mb, "OnDestroy");
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object target, float delay) => doomed.Add((target, Time.timeAsDouble + delay));

        static void DestroyDue()
        {
            double now = Time.timeAsDouble;
            var due = doomed.FindAll(d => d.at <= now);
            doomed.RemoveAll(d => d.at <= now);
            foreach ((Object target, double _) in due) Object.DestroyNow(target);
        }

        // ---- coroutines ----

        internal static void Begin(Coroutine c)
        {
            coroutines.Add(c);
            Step(c);
        }

        internal static List<Coroutine> CoroutinesOf(MonoBehaviour mb) => coroutines.FindAll(c => c.behaviour == mb && !c.done);

        static void StopAll(MonoBehaviour mb)
        {
            foreach (Coroutine c in coroutines)
                if (c.behaviour == mb) c.done = true;
        }

        // Runs the routine to its next yield; a yielded IEnumerator runs nested, its caller going on
        // when it ends.
        static void Step(Coroutine c)
        {
            while (!c.done)
            {
                if (c.behaviour.m_Destroyed || !c.behaviour.gameObject.activeInHierarchy)
                {
                    c.done = true;
                    break;
                }
                IEnumerator top = c.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.done = true;
                    break;
                }
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) c.done = true;
                    continue;
                }
                object wait = top.Current;
                if (wait is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                c.waitingFor = wait;
                c.yieldFrame = Time.frameCount;
                if (wait is WaitForSeconds seconds) c.resumeAt = Time.time + seconds.seconds;
                else if (wait is WaitForSecondsRealtime realtime) c.resumeAt = Time.unscaledTime + realtime.seconds;
                break;
            }
            if (c.done) coroutines.Remove(c);
        }

        static void Resume(bool fixedStep)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done)
                {
                    coroutines.Remove(c);
                    continue;
                }
                if (Due(c, fixedStep)) Step(c);
            }
        }

        static bool Due(Coroutine c, bool fixedStep)
        {
            if (fixedStep || c.waitingFor is WaitForFixedUpdate) return fixedStep && c.waitingFor is WaitForFixedUpdate;
            if (c.yieldFrame >= Time.frameCount) return false;
            return c.waitingFor switch
            {
                WaitForSeconds => Time.time >= c.resumeAt,
                WaitForSecondsRealtime => Time.unscaledTime >= c.resumeAt,
                Coroutine other => other.done,
                _ => true,
            };
        }
    }
}
