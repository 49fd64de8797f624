// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent with its persistent
// listeners (those the scene or prefab was saved with: copied to clones, each with an on/off state)
// and runtime listeners (AddListener: not copied).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public enum UnityEventCallState
    {
        Off = 0,
        RuntimeOnly = 2,
    }

    public abstract class UnityEventBase
    {
        internal List<Delegate> persistentCalls = new();
        internal List<UnityEventCallState> persistentStates = new();
        [NonSerialized] internal List<Delegate> listeners = new();

        public int GetPersistentEventCount() => persistentCalls.Count;

        public void SetPersistentListenerState(int index, UnityEventCallState state) => persistentStates[index] = state;

        // A listener that throws is logged and the others still run, as in the engine.
        protected void InvokeAll(object[] args)
        {
            var calls = new List<Delegate>();
            for (int i = 0; i < persistentCalls.Count; i++)
                if (persistentStates[i] != UnityEventCallState.Off) calls.Add(persistentCalls[i]);
            calls.AddRange(listeners);
            foreach (Delegate call in calls)
            {
                try
                {
                    call.DynamicInvoke(args);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() => InvokeAll(Array.Empty<object>());
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) => InvokeAll(new object[] { arg0 });
    }
}
