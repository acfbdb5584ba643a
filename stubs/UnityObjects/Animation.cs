// Stand-in for Unity's Animator and animation data (the host is not on this machine): only what the plugin uses.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public sealed class AnimationEvent
    {
        public string functionName = "";
        public float time;
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip m_Clip;
        public AnimationClip clip => m_Clip;
    }

    public struct AnimatorStateInfo
    {
        internal int m_Name, m_Path;
        internal float m_NormalizedTime, m_Length;

        public int shortNameHash => m_Name;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public bool IsName(string name) => Animator.StringToHash(name) is var h && (h == m_Name || h == m_Path);
    }

    public class Animator : Behaviour
    {
        private sealed class Layer
        {
            public string state = "";
            public float time, transitionEnd = float.NegativeInfinity, weight;
        }

        /// <summary>
        /// The stub has only the base layer, at full weight, so layerCount is always 1. Other
        /// indices give weight 0 and default state info. In Unity the layers come from the assigned
        /// controller.
        /// </summary>
        private readonly List<Layer> layers = new List<Layer> { new Layer { weight = 1f } };
        private readonly Dictionary<string, AnimatorControllerParameter> parameterTable = new Dictionary<string, AnimatorControllerParameter>();
        private readonly Dictionary<string, float> values = new Dictionary<string, float>();
        private float lastTick = float.NaN;

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public int layerCount => layers.Count;

        internal static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
            return (int)h;
        }

        private float Now => updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledTime : Time.time;

        private void Tick()
        {
            float now = Now;
            if (!float.IsNaN(lastTick) && isActiveAndEnabled)
                foreach (var l in layers) l.time += (now - lastTick) * speed;
            lastTick = now;
        }

        private Layer At(int layer)
        {
            Tick();
            return layer >= 0 && layer < layers.Count ? layers[layer] : null;
        }

        public AnimatorControllerParameter[] parameters => new List<AnimatorControllerParameter>(parameterTable.Values).ToArray();

        private void Set(string name, AnimatorControllerParameterType type, float value)
        {
            // The first setter call that uses a name adds that parameter, with that call's type.
            // Unity takes parameters only from the controller and warns about an unknown name
            // instead of adding it.
            if (!parameterTable.ContainsKey(name)) parameterTable[name] = new AnimatorControllerParameter { name = name, type = type };
            values[name] = value;
        }

        private float Get(string name) => values.TryGetValue(name, out var v) ? v : 0f;

        public void SetFloat(string name, float value) => Set(name, AnimatorControllerParameterType.Float, value);

        public void SetFloat(string name, float value, float dampTime, float deltaTime)
        {
            float current = Get(name);
            float k = dampTime <= 0f ? 1f : Mathf.Clamp01(deltaTime / dampTime);
            SetFloat(name, current + (value - current) * k);
        }

        public float GetFloat(string name) => Get(name);
        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public bool GetBool(string name) => Get(name) != 0f;
        public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, 1f);

        public float GetLayerWeight(int layerIndex) => At(layerIndex)?.weight ?? 0f;

        public void SetLayerWeight(int layerIndex, float weight)
        {
            var l = At(layerIndex);
            if (l != null) l.weight = weight;
        }

        public void Play(string stateName, int layer, float normalizedTime)
        {
            var l = At(layer < 0 ? 0 : layer);
            if (l == null) return;
            l.state = stateName ?? "";
            l.time = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
            l.transitionEnd = float.NegativeInfinity;
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer)
        {
            var l = At(layer < 0 ? 0 : layer);
            if (l == null) return;
            l.state = stateName ?? "";
            l.time = 0f;
            l.transitionEnd = l.time + Mathf.Max(0f, fixedTransitionDuration);
        }

        public bool IsInTransition(int layerIndex)
        {
            var l = At(layerIndex);
            return l != null && l.time < l.transitionEnd;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var l = At(layerIndex);
            if (l == null) return default;
            // Length is fixed at 1, so normalizedTime is the seconds played since Play or the
            // cross-fade, times speed. Unity reports the state's real length and normalizes by it.
            return new AnimatorStateInfo
            {
                m_Name = StringToHash(l.state),
                m_Path = StringToHash((layerIndex == 0 ? "Base Layer." : "Layer " + layerIndex + ".") + l.state),
                m_NormalizedTime = l.time,
                m_Length = 1f,
            };
        }

        /// <summary>
        /// This is always empty here, even while a state plays. Unity returns the current state's
        /// clips.
        /// </summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
    }
}
