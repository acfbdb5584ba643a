// Stand-in for Unity's static services: Time, Screen, Cursor, Application, SystemInfo, Debug, Random (the host is not on this machine): only what the plugin uses.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        /// <summary>
        /// Unity has no such method and advances these values itself each frame. Here they stay at
        /// their start values until a caller runs this once per frame. realtimeSinceStartup follows
        /// only these summed steps, not the wall clock as in Unity.
        /// </summary>
        public static void Advance(float dt)
        {
            if (dt < 0f) dt = 0f;
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            deltaTime = Math.Min(dt, maximumDeltaTime) * timeScale;
            time += deltaTime;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed, settable defaults; in Unity they are read-only and report the real
        /// window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Application
    {
        private static string data;
        public static string dataPath
        {
            get
            {
                if (data != null) return data;
                string dir = Environment.GetEnvironmentVariable("UNITY_DATA_DIR");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Directory.GetCurrentDirectory(), "UnityData");
                Directory.CreateDirectory(dir);
                return data = Path.GetFullPath(dir);
            }
        }
        /// <summary>
        /// In Unity this path is a per-user folder apart from dataPath. Here it is a subfolder of
        /// dataPath, created on every read.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                string dir = Path.Combine(dataPath, "Persistent");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        public static string version { get; set; } = "1.0";
        public static bool isFocused { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static event Action quitting;
        public static bool isQuitting { get; private set; }

        /// <summary>
        /// Unlike Unity, the process keeps running: this only sets isQuitting and raises quitting,
        /// once.
        /// </summary>
        public static void Quit()
        {
            if (isQuitting) return;
            isQuitting = true;
            quitting?.Invoke();
        }
        public static void OpenURL(string url) => Console.WriteLine("[Application] OpenURL " + url);
    }

    public static class SystemInfo
    {
        public static bool usesReversedZBuffer => false;
        public static bool supportsAsyncGPUReadback => false;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    public static class Random
    {
        [Serializable]
        public struct State
        {
            [SerializeField] private uint s0, s1, s2, s3;
            internal State(uint a, uint b, uint c, uint d) { s0 = a; s1 = b; s2 = c; s3 = d; }
            internal uint Next()
            {
                uint t = s0 ^ (s0 << 11);
                s0 = s1; s1 = s2; s2 = s3;
                s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
                return s3;
            }
        }

        private static State current = Seeded((int)DateTime.UtcNow.Ticks);

        private static State Seeded(int seed)
        {
            uint a = (uint)seed;
            uint b = a * 1812433253u + 1u;
            uint c = b * 1812433253u + 1u;
            uint d = c * 1812433253u + 1u;
            return new State(a, b, c, d);
        }

        public static State state { get => current; set => current = value; }
        public static void InitState(int seed) => current = Seeded(seed);

        private static float Next01() => (current.Next() & 0x7FFFFF) / (float)0x7FFFFF;

        public static float value => Next01();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * Next01();
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            long span = (long)maxExclusive - minInclusive;
            if (span > 0) return (int)(minInclusive + (long)(current.Next() % (ulong)span));
            return (int)(minInclusive - (long)(current.Next() % (ulong)(-span)));
        }
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 dir = onUnitSphere;
                return dir * (float)Math.Pow(Next01(), 1.0 / 3.0);
            }
        }
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float phi = Range(0f, 2f * Mathf.PI);
                float r = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3(r * (float)Math.Cos(phi), r * (float)Math.Sin(phi), z);
            }
        }
    }

    // Legacy input: the plugin only names it in a using alias; keys come through UnityEngine.InputSystem.
    public static class Input
    {
    }
}
