// Stand-in for Unity's player loop and coroutines (the host is not on this machine): only what the plugin uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, Frame, Time, EndOfFrame, Other, Async }

        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal Wait wait;
        internal float until;
        internal object waitOn;
        internal int lastFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    // The host's frame loop: the example program calls Step once per frame.
    public static class EngineLoop
    {
        private static readonly List<Coroutine> routines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> destroys = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<(Type, string), MethodInfo> messagesWithArg = new Dictionary<(Type, string), MethodInfo>();
        private static float fixedTime;

        public static IEnumerable<GameObject> AllObjects
        {
            get
            {
                foreach (var go in SceneOrder())
                    if (go.activeInHierarchy) yield return go;
            }
        }

        public static void Step(float dt)
        {
            Time.Advance(dt);
            UnityEngine.InputSystem.InputSystem.HostNextFrame();
            SceneManager.RunPending();
            var live = new List<MonoBehaviour>();
            foreach (var go in SceneOrder())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.m_Components)
                    if (c is MonoBehaviour b && b.m_Live) live.Add(b);
            }
            foreach (var b in live)
            {
                if (!b.m_Live || b.m_Started || b.m_Destroyed) continue;
                b.m_Started = true;
                if (Call(b, "Start") is IEnumerator e && !b.m_Destroyed) b.StartCoroutine(e);
            }
            fixedTime += Time.deltaTime;
            for (int n = 0; fixedTime >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f; n++)
            {
                fixedTime -= Time.fixedDeltaTime;
                // At most eight FixedUpdate calls run per Step, and any backlog beyond that is
                // dropped. Unity limits catch-up with Time.maximumDeltaTime instead of a step
                // count.
                if (n >= 8) { fixedTime = 0f; break; }
                Run(live, "FixedUpdate");
            }
            Run(live, "Update");
            RunRoutines(false);
            Run(live, "LateUpdate");
            GUI.BeginFrame();
            Run(live, "OnGUI");
            RunRoutines(true);
            RunDestroys();
        }

        private static void Run(List<MonoBehaviour> live, string message)
        {
            foreach (var b in live)
                if (b.m_Live && b.m_Started && !b.m_Destroyed) Call(b, message);
        }

        internal static List<GameObject> SceneOrder()
        {
            var list = new List<GameObject>();
            foreach (var s in SceneManager.LoadedData())
                foreach (var root in s.roots.ToArray())
                    list.AddRange(root.Tree(true));
            return list;
        }

        private static MethodInfo Message(Type type, string name, bool withArg)
        {
            var cache = withArg ? messagesWithArg : messages;
            if (cache.TryGetValue((type, name), out var found)) return found;
            MethodInfo m = null;
            for (var t = type; t != null && m == null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == (withArg ? 1 : 0) && !mi.ContainsGenericParameters) { m = mi; break; }
            return cache[(type, name)] = m;
        }

        private static object Invoke(MethodInfo m, object target, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        internal static object Call(Object target, string name)
        {
            var m = Message(target.GetType(), name, false);
            return m == null ? null : Invoke(m, target, null);
        }


        internal static bool SendWith(MonoBehaviour target, string name, object value)
        {
            var m = Message(target.GetType(), name, true);
            if (m != null)
            {
                Invoke(m, target, new[] { value });
                return true;
            }
            m = Message(target.GetType(), name, false);
            if (m == null) return false;
            Invoke(m, target, null);
            return true;
        }

        // Brings each behaviour in line with its object's state: Awake once active, OnEnable/OnDisable on change.
        internal static void Refresh(GameObject root, Component only = null)
        {
            if (root.m_Destroyed) return;
            var objects = only != null ? new List<GameObject> { root } : new List<GameObject>(root.Tree(true));
            foreach (var go in objects)
            {
                bool active = go.activeInHierarchy;
                var comps = only != null ? new List<Component> { only } : go.ComponentsSnapshot();
                foreach (var c in comps)
                {
                    if (!(c is Behaviour b) || b.m_Destroyed) continue;
                    if (!(b is MonoBehaviour mb))
                    {
                        b.m_Live = active && b.m_Enabled;
                        continue;
                    }
                    if (active && !b.m_Awoken)
                    {
                        b.m_Awoken = true;
                        Call(b, "Awake");
                        if (b.m_Destroyed) continue;
                        active = go.activeInHierarchy;
                    }
                    bool live = active && b.m_Enabled && b.m_Awoken;
                    if (live != b.m_Live)
                    {
                        b.m_Live = live;
                        Call(b, live ? "OnEnable" : "OnDisable");
                    }
                    if (!active) StopRoutines(mb);
                }
            }
        }

        internal static void QueueDestroy(Object obj, float at) => destroys.Add((obj, at));

        private static void RunDestroys()
        {
            for (int pass = 0; pass < 16 && destroys.Count > 0; pass++)
            {
                var due = destroys.FindAll(d => d.at <= Time.time);
                if (due.Count == 0) break;
                destroys.RemoveAll(d => d.at <= Time.time);
                foreach (var d in due)
                    if (d.obj) DestroyNow(d.obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    var tree = new List<GameObject>(go.Tree(true));
                    foreach (var g in tree)
                        foreach (var c in g.ComponentsSnapshot())
                            if (c is MonoBehaviour b && b.m_Live) { b.m_Live = false; Call(b, "OnDisable"); }
                    foreach (var g in tree)
                        foreach (var c in g.ComponentsSnapshot())
                            if (c is MonoBehaviour b && b.m_Awoken && !b.m_Destroyed) { StopRoutines(b); Call(b, "OnDestroy"); }
                    if (go.m_Destroyed) return;
                    var t = go.transform;
                    if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
                    else go.m_Scene?.roots.Remove(go);
                    foreach (var g in tree) g.OnDestroyedByEngine();
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted.");
                    break;
                case Component comp:
                    if (comp is MonoBehaviour mb)
                    {
                        if (mb.m_Live) { mb.m_Live = false; Call(mb, "OnDisable"); }
                        StopRoutines(mb);
                        if (mb.m_Awoken) Call(mb, "OnDestroy");
                    }
                    comp.gameObject?.m_Components.Remove(comp);
                    comp.m_Destroyed = true;
                    break;
                default:
                    if (obj is ScriptableObject) Call(obj, "OnDestroy");
                    obj.m_Destroyed = true;
                    break;
            }
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            routines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopRoutines(MonoBehaviour owner)
        {
            foreach (var co in routines)
                if (co.owner == (object)owner) co.done = true;
        }

        private static void Advance(Coroutine co)
        {
            co.wait = Coroutine.Wait.None;
            while (!co.done)
            {
                if (co.stack.Count == 0) { co.done = true; break; }
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; break; }
                if (!moved) { co.stack.Pop(); continue; }
                object cur = top.Current;
                co.lastFrame = Time.frameCount;
                switch (cur)
                {
                    case WaitForSeconds w: co.wait = Coroutine.Wait.Time; co.until = Time.time + w.m_Seconds; return;
                    case WaitForEndOfFrame _: co.wait = Coroutine.Wait.EndOfFrame; return;
                    case Coroutine other: co.wait = Coroutine.Wait.Other; co.waitOn = other; return;
                    case AsyncOperation op: co.wait = Coroutine.Wait.Async; co.waitOn = op; return;
                    case IEnumerator inner: co.stack.Push(inner); continue;
                    default: co.wait = Coroutine.Wait.Frame; return;
                }
            }
        }

        private static void RunRoutines(bool endOfFrame)
        {
            foreach (var co in routines.ToArray())
            {
                if (co.done) continue;
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                bool ready;
                if (endOfFrame) ready = co.wait == Coroutine.Wait.EndOfFrame;
                else if (co.lastFrame >= Time.frameCount) ready = false;
                else switch (co.wait)
                {
                    case Coroutine.Wait.Frame: ready = true; break;
                    case Coroutine.Wait.Time: ready = Time.time >= co.until; break;
                    case Coroutine.Wait.Other: ready = ((Coroutine)co.waitOn).done; break;
                    case Coroutine.Wait.Async: ready = ((AsyncOperation)co.waitOn).isDone; break;
                    default: ready = false; break;
                }
                if (ready) Advance(co);
            }
            routines.RemoveAll(c => c.done);
        }
    }
}
