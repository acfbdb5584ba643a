// Stand-in for Unity's object model (the host is not on this machine): only what the plugin uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private static readonly List<WeakReference<Object>> assets = new List<WeakReference<Object>>();
        private static readonly HashSet<Object> held = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        private static int assetsPurgeAt = 256;

        private string m_Name = "";
        private int m_InstanceID;
        internal bool m_Destroyed;

        public Object()
        {
            m_InstanceID = ++nextId;
            if (!(this is GameObject) && !(this is Component)) TrackAsset(this);
        }

        internal static void TrackAsset(Object o)
        {
            assets.Add(new WeakReference<Object>(o));
            held.Add(o);
            if (assets.Count < assetsPurgeAt) return;
            assets.RemoveAll(w => !w.TryGetTarget(out var x) || x.m_Destroyed);
            assetsPurgeAt = Math.Max(256, assets.Count * 2);
        }

        // A scene load unloads the assets nothing refers to any more (the weak list keeps the rest).
        internal static void UnloadUnusedAssets()
        {
            held.RemoveWhere(o => o.m_Destroyed || ((int)o.hideFlags & 32) == 0);
        }

        internal static IEnumerable<Object> LiveAssets()
        {
            foreach (var w in assets.ToArray())
                if (w.TryGetTarget(out var o) && !o.m_Destroyed) yield return o;
        }

        internal void NewIdentity()
        {
            m_InstanceID = ++nextId;
            m_Destroyed = false;
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override int GetHashCode() => m_InstanceID;

        private static bool Dead(Object o) => o is null || o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = Dead(a), bn = Dead(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            EngineLoop.QueueDestroy(obj, Time.time + Math.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            EngineLoop.DestroyNow(obj);
        }

        internal virtual void OnDestroyedByEngine() => m_Destroyed = true;

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (Dead(go)) return;
            var root = go.transform.root.gameObject;
            SceneManager.MoveToScene(root, SceneManager.DontDestroyScene);
        }

        /// <summary>
        /// Instantiate copies every instance field of the copied components or asset by reflection,
        /// serialized or not, and deep-copies nested lists, arrays and plain classes, where Unity's
        /// Instantiate copies only the fields its serializer handles.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
            => (T)Cloner.Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)Cloner.Clone(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Clone(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Cloner.Clone(original, parent, true, position, rotation);

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (var o in Find(typeof(T), includeInactive)) return (T)o;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (var o in Find(typeof(T), includeInactive)) list.Add((T)o);
            return list.ToArray();
        }

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (var go in EngineLoop.SceneOrder())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.ComponentsSnapshot())
                    if (type.IsInstanceOfType(c) && !c.m_Destroyed) yield return c;
            }
            if (typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject)) yield break;
            foreach (var a in LiveAssets())
                if (type.IsInstanceOfType(a)) yield return a;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            EngineLoop.Call(o, "Awake");
            EngineLoop.Call(o, "OnEnable");
            return o;
        }
    }

    // Instantiate: copies an object or a whole hierarchy, remapping references inside the copy.
    internal static class Cloner
    {
        private static readonly MethodInfo memberwise =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        public static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                GameObject srcGo = original as GameObject ?? ((Component)original).gameObject;
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                GameObject copy = CopyTree(srcGo, map);
                Transform t = copy.transform, src = srcGo.transform;
                if (position.HasValue)
                {
                    t.SetParent(parent, false);
                    t.position = position.Value;
                    t.rotation = rotation.Value;
                }
                else if (parent != null && worldStays)
                {
                    t.SetParent(parent, false);
                    t.position = src.position;
                    t.rotation = src.rotation;
                }
                else t.SetParent(parent, false);
                foreach (var v in new List<object>(map.Values))
                    if (v is Component c && !(c is Transform)) RemapFields(c, map);
                if (!(original is GameObject)) copy = null;
                EngineLoop.Refresh(t.gameObject);
                return copy ?? (Object)map[original];
            }
            var clone = (Object)memberwise.Invoke(original, null);
            clone.NewIdentity();
            Object.TrackAsset(clone);
            var m = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [original] = clone };
            RemapFields(clone, m);
            clone.name = original.name + "(Clone)";
            return clone;
        }

        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var go = GameObject.CloneShell(src);
            map[src] = go;
            bool top = map.Count == 1;
            if (top) go.name = src.name + "(Clone)";
            foreach (var c in src.ComponentsSnapshot())
            {
                if (c.m_Destroyed) continue;
                var cc = (Component)memberwise.Invoke(c, null);
                cc.ResetForClone(go);
                map[c] = cc;
                go.AttachCloned(cc);
            }
            foreach (Transform child in src.transform)
            {
                var childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.AttachChild(go.transform);
            }
            return go;
        }

        private static FieldInfo[] Fields(Type t)
        {
            if (fieldCache.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var x = t; x != null && x != typeof(object); x = x.BaseType)
            {
                if (x == typeof(Object) || x == typeof(Component) || x == typeof(Behaviour) || x == typeof(MonoBehaviour)
                    || x == typeof(Transform) || x == typeof(RectTransform)) continue;
                foreach (var fi in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!fi.IsInitOnly || !fi.FieldType.IsValueType) list.Add(fi);
            }
            return fieldCache[t] = list.ToArray();
        }

        private static readonly Dictionary<Type, bool> plainCache = new Dictionary<Type, bool>();

        // Plain: nothing inside that could point at an object (numbers, strings, structs of those).
        private static bool Plain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (!t.IsValueType) return false;
            if (plainCache.TryGetValue(t, out var p)) return p;
            plainCache[t] = true;
            p = true;
            foreach (var f in Fields(t)) if (!Plain(f.FieldType)) { p = false; break; }
            return plainCache[t] = p;
        }

        internal static void RemapFields(object target, Dictionary<object, object> map)
        {
            foreach (var f in Fields(target.GetType()))
            {
                if (Plain(f.FieldType) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                object v = f.GetValue(target);
                if (v == null) continue;
                object nv = Copy(v, map);
                if (!ReferenceEquals(nv, v)) f.SetValue(target, nv);
            }
        }

        private static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (map.TryGetValue(v, out var mapped)) return mapped;
            Type t = v.GetType();
            if (v is Object || v is Delegate || Plain(t) || v is Type || v is MemberInfo) return v;
            if (t.IsValueType)
            {
                object box = memberwise.Invoke(v, null);
                RemapFields(box, map);
                return box;
            }
            if (v is Array arr)
            {
                var na = (Array)arr.Clone();
                map[v] = na;
                if (!Plain(t.GetElementType()))
                    for (int i = 0; i < na.Length; i++) na.SetValue(Copy(na.GetValue(i), map), i);
                return na;
            }
            if (t.IsGenericType && t.Namespace == "System.Collections.Generic")
            {
                var def = t.GetGenericTypeDefinition();
                if (def == typeof(List<>))
                {
                    var nl = (IList)Activator.CreateInstance(t, v);
                    map[v] = nl;
                    for (int i = 0; i < nl.Count; i++) nl[i] = Copy(nl[i], map);
                    return nl;
                }
                if (def == typeof(Dictionary<,>) || def == typeof(HashSet<>) || def == typeof(Queue<>))
                {
                    var n = Activator.CreateInstance(t, v);
                    map[v] = n;
                    return n;
                }
                return v;
            }
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return v;
            var copy = memberwise.Invoke(v, null);
            map[v] = copy;
            RemapFields(copy, map);
            return copy;
        }
    }
}
