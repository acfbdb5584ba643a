// Stand-in for Unity's scenes, resources and asset loading (the host is not on this machine): only what the plugin uses.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        public int handle;
        public string name;
        public bool loaded = true;
        public readonly List<GameObject> roots = new List<GameObject>();
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData data;

        internal Scene(SceneData data) { this.data = data; }

        public int handle => data?.handle ?? 0;
        public string name => data?.name;
        public bool isLoaded => data != null && data.loaded;
        public bool IsValid() => data != null;

        public GameObject[] GetRootGameObjects()
            => data == null || !data.loaded ? new GameObject[0] : data.roots.FindAll(g => g).ToArray();

        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        private static readonly List<SceneData> loaded = new List<SceneData>();
        private static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> pending = new List<(string, LoadSceneMode, AsyncOperation)>();
        private static SceneData active, dontDestroy;
        private static int nextHandle;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        // Host hook: fills a freshly loaded scene with the objects the level has.
        public static Action<Scene> Populate;

        private static SceneData NewScene(string name)
        {
            var s = new SceneData { handle = ++nextHandle, name = name };
            loaded.Add(s);
            return s;
        }

        internal static SceneData ActiveData => active ??= NewScene("");

        internal static SceneData DontDestroyScene
        {
            get
            {
                if (dontDestroy == null) { dontDestroy = new SceneData { handle = -(++nextHandle), name = "DontDestroyOnLoad" }; }
                return dontDestroy;
            }
        }

        internal static IEnumerable<SceneData> LoadedData()
        {
            foreach (var s in loaded.ToArray()) yield return s;
            if (dontDestroy != null) yield return dontDestroy;
        }

        internal static void MoveToScene(GameObject root, SceneData to)
        {
            if (root.m_Scene == to) return;
            root.m_Scene?.roots.Remove(root);
            root.m_Scene = to;
            to.roots.Add(root);
        }

        // The host's asset: a root taken out of every scene, as a prefab is; Instantiate copies it into the active scene.
        public static void HostAsset(GameObject root)
        {
            root.m_Scene?.roots.Remove(root);
            root.m_Scene = null;
        }

        public static Scene GetActiveScene() => new Scene(ActiveData);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        /// <summary>
        /// Loads and populates the scene at once, inside the call, unlike Unity, where LoadScene
        /// takes effect only in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Load(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            pending.Add((sceneName, mode, op));
            return op;
        }

        internal static void RunPending()
        {
            foreach (var p in pending.ToArray())
            {
                if (!p.op.allowSceneActivation) { p.op.progress = 0.9f; continue; }
                pending.Remove(p);
                Load(p.name, p.mode);
                p.op.Finish();
            }
        }

        private static void Load(string sceneName, LoadSceneMode mode)
        {
            var old = ActiveData;
            if (mode == LoadSceneMode.Single)
            {
                foreach (var s in loaded.ToArray())
                {
                    foreach (var root in s.roots.ToArray())
                        if (root && ((int)root.hideFlags & 52) != 52) EngineLoop.DestroyNow(root);
                    var keep = s.roots.FindAll(r => r);
                    loaded.Remove(s);
                    s.loaded = false;
                    if (keep.Count > 0)
                        foreach (var r in keep) MoveToScene(r, DontDestroyScene);
                    sceneUnloaded?.Invoke(new Scene(s));
                }
            }
            if (mode == LoadSceneMode.Single) Object.UnloadUnusedAssets();
            var scene = NewScene(sceneName);
            if (mode == LoadSceneMode.Single)
            {
                active = scene;
                activeSceneChanged?.Invoke(new Scene(old), new Scene(scene));
            }
            var prev = active;
            active = scene;
            try { Populate?.Invoke(new Scene(scene)); }
            finally { active = mode == LoadSceneMode.Single ? scene : prev; }
            sceneLoaded?.Invoke(new Scene(scene), mode);
        }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;

        internal void Finish()
        {
            progress = 1f;
            isDone = true;
            completed?.Invoke(this);
        }
    }

    public sealed class AssetBundle : Object
    {
        private readonly List<string> assetNames = new List<string>();
        private readonly Dictionary<(string, Type), Object> made = new Dictionary<(string, Type), Object>();

        private AssetBundle() { }

        /// <summary>
        /// Reads the file as plain text, one asset name per non-blank line, unlike Unity, which
        /// opens a binary AssetBundle archive.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var line in File.ReadAllLines(path))
                if (line.Trim().Length > 0) bundle.assetNames.Add(line.Trim());
            return bundle;
        }

        /// <summary>
        /// Makes a new empty instance of T for every listed name whatever T is, reusing it per name
        /// and type until it is destroyed, unlike Unity, which returns only the assets of type T
        /// that the bundle really holds.
        /// </summary>
        public T[] LoadAllAssets<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var n in assetNames)
            {
                if (!made.TryGetValue((n, typeof(T)), out var o) || !o)
                {
                    o = (Object)Activator.CreateInstance(typeof(T), true);
                    o.name = n;
                    made[(n, typeof(T))] = o;
                }
                list.Add((T)o);
            }
            return list.ToArray();
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Object.Find(typeof(T), true)) list.Add((T)o);
            return list.ToArray();
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string PrimaryKey { get; }
        Type ResourceType { get; }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    using UnityEngine.ResourceManagement.ResourceLocations;

    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        private readonly TObject result;
        internal AsyncOperationHandle(TObject result) { this.result = result; }
        public TObject Result => result;
        public TObject WaitForCompletion() => result;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.AddressableAssets.ResourceLocators;
    using UnityEngine.ResourceManagement.AsyncOperations;
    using UnityEngine.ResourceManagement.ResourceLocations;

    public static class Addressables
    {
        private static readonly List<IResourceLocator> locators = new List<IResourceLocator>();
        private static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        public static IEnumerable<IResourceLocator> ResourceLocators => locators;

        public static void AddResourceLocator(IResourceLocator locator) => locators.Add(locator);

        /// <summary>
        /// Finishes before it returns, and builds an empty object named after the location's key
        /// instead of loading content; when no locator matches, or the first match has an
        /// unsuitable type, the handle holds default, where Unity would fail the operation.
        /// </summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            foreach (var locator in locators)
            {
                if (!locator.Locate(key, typeof(TObject), out var found) || found == null || found.Count == 0) continue;
                var at = found[0];
                if (!typeof(Object).IsAssignableFrom(at.ResourceType) || !typeof(TObject).IsAssignableFrom(at.ResourceType)) break;
                if (!loaded.TryGetValue((at.PrimaryKey, at.ResourceType), out var o) || !o)
                {
                    o = at.ResourceType == typeof(GameObject) ? new GameObject(at.PrimaryKey) : (Object)Activator.CreateInstance(at.ResourceType, true);
                    o.name = at.PrimaryKey;
                    loaded[(at.PrimaryKey, at.ResourceType)] = o;
                }
                return new AsyncOperationHandle<TObject>((TObject)(object)o);
            }
            return new AsyncOperationHandle<TObject>(default);
        }
    }

    [Serializable]
    public class AssetReference
    {
        [SerializeField] private string m_AssetGUID = "";

        public AssetReference() { }
        public AssetReference(string guid) { m_AssetGUID = guid ?? ""; }

        public virtual object RuntimeKey => m_AssetGUID;

        public virtual bool RuntimeKeyIsValid() => Guid.TryParse(m_AssetGUID, out _);
    }
}
