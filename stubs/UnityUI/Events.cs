// Stand-in for Unity's UnityEngine.Events (the host is not on this machine): only what the plugin uses.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        private readonly List<Object> persistentTargets = new List<Object>();

        public abstract void RemoveAllListeners();
        public int GetPersistentEventCount() => persistentTargets.Count;
        public Object GetPersistentTarget(int index) => index >= 0 && index < persistentTargets.Count ? persistentTargets[index] : null;
        public void HostAddPersistentTarget(Object target) { persistentTargets.Add(target); }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { if (call != null) calls.Add(call); }
        public void RemoveListener(UnityAction call) { calls.Remove(call); }
        public override void RemoveAllListeners() { calls.Clear(); }

        /// <summary>
        /// Runs only listeners added in code; the recorded persistent targets are never called,
        /// unlike Unity, which invokes persistent calls too.
        /// </summary>
        public void Invoke()
        {
            foreach (var call in calls.ToArray()) call();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { if (call != null) calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { calls.Remove(call); }
        public override void RemoveAllListeners() { calls.Clear(); }

        public void Invoke(T0 arg0)
        {
            foreach (var call in calls.ToArray()) call(arg0);
        }
    }
}
