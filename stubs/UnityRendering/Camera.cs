// Stand-in for Unity's camera and command buffers (the host is not on this machine): only what the plugin uses.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredShading = 3 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreRender;

        readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        float? aspectSet;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;

        int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public float aspect
        {
            get => aspectSet ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => aspectSet = value;
        }

        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        Vector3 ToView(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        Vector3 FromView(Vector3 view) => transform.position + transform.rotation * view;

        Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = ToView(position);
            if (orthographic)
                return new Vector3(0.5f + 0.5f * p.x / (orthographicSize * aspect), 0.5f + 0.5f * p.y / orthographicSize, p.z);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(0.5f + 0.5f * p.x / (p.z * tan * aspect), 0.5f + 0.5f * p.y / (p.z * tan), p.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float x = (position.x - 0.5f) * 2f, y = (position.y - 0.5f) * 2f;
            if (orthographic)
                return FromView(new Vector3(x * orthographicSize * aspect, y * orthographicSize, position.z));
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return FromView(new Vector3(x * tan * aspect * position.z, y * tan * position.z, position.z));
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) =>
            ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));

        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 origin = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            Vector3 dir = orthographic ? transform.forward : (origin - transform.position).normalized;
            return new Ray(origin, dir);
        }

        /// <summary>
        /// Only raises onPreRender and draws nothing, unlike Unity, which renders the scene into
        /// the target; any command buffers added to this camera are never executed.
        /// </summary>
        public void Render()
        {
            onPreRender?.Invoke(this);
        }

        /// <summary>
        /// Ignores the shader and replacementTag and does the same as Render here, while Unity
        /// renders with the replacement shader.
        /// </summary>
        public void RenderWithShader(Shader shader, string replacementTag)
        {
            onPreRender?.Invoke(this);
        }

        /// <summary>
        /// Buffers are only kept in a list per event, and no shown code here ever runs them.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (!buffers.TryGetValue(evt, out var l)) buffers[evt] = l = new List<CommandBuffer>();
            l.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffers.TryGetValue(evt, out var l)) l.Remove(buffer);
        }

    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum CameraEvent { BeforeForwardAlpha = 16, AfterEverything = 20 }

    public enum VertexAttribute
    {
        Position = 0, Normal = 1, Tangent = 2, Color = 3,
        TexCoord0 = 4, TexCoord1 = 5, TexCoord2 = 6, TexCoord3 = 7, TexCoord4 = 8, TexCoord5 = 9, TexCoord6 = 10, TexCoord7 = 11,
        BlendWeight = 12, BlendIndices = 13
    }

    public enum VertexAttributeFormat
    {
        Float32 = 0, Float16 = 1, UNorm8 = 2, SNorm8 = 3, UNorm16 = 4, SNorm16 = 5,
        UInt8 = 6, SInt8 = 7, UInt16 = 8, SInt16 = 9, UInt32 = 10, SInt32 = 11
    }

    public struct RenderTargetIdentifier
    {
        public readonly Texture texture;
        public readonly int nameID;

        public RenderTargetIdentifier(Texture tex) { texture = tex; nameID = 0; }
        public RenderTargetIdentifier(int nameID) { texture = null; this.nameID = nameID; }

        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);

        public override string ToString() => texture != null ? "texture " + texture.name : "id " + nameID;
    }

    /// <summary>
    /// Each call only appends a text line describing the command, and nothing is drawn or
    /// allocated, unlike Unity, which records GPU work; Release and Dispose just empty that list.
    /// </summary>
    public class CommandBuffer : IDisposable
    {
        readonly List<string> commands = new List<string>();

        public string name { get; set; } = "";

        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => commands.Add("SetGlobalTexture " + nameID + " " + value);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value, RenderTextureSubElement element) => commands.Add("SetGlobalTexture " + nameID + " " + value + " " + element);

        /// <summary>
        /// The depthBuffer and filter arguments are ignored and not recorded.
        /// </summary>
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) =>
            commands.Add("GetTemporaryRT " + nameID + " " + width + "x" + height + " " + format);
        public void ReleaseTemporaryRT(int nameID) => commands.Add("ReleaseTemporaryRT " + nameID);

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => commands.Add("Blit " + source + " -> " + dest);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) =>
            commands.Add("Blit " + source + " -> " + dest + " with " + (mat != null ? mat.name : "none") + " pass " + pass);

        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) => commands.Add("SetRenderTarget " + color + " " + depth);

        public void Clear() => commands.Clear();
        public void Release() => commands.Clear();
        public void Dispose() => Release();
    }

    public struct AsyncGPUReadbackRequest
    {
        readonly byte[] data;

        internal AsyncGPUReadbackRequest(byte[] data, bool error)
        {
            this.data = data;
            hasError = error;
        }

        public bool hasError { get; }

        public Unity.Collections.NativeArray<T> GetData<T>() where T : struct
        {
            if (hasError || data == null) throw new InvalidOperationException("Cannot access the data as it is not available");
            T[] arr = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(data).ToArray();
            return new Unity.Collections.NativeArray<T>(arr, Unity.Collections.Allocator.Temp);
        }
    }

    public static class AsyncGPUReadback
    {
        /// <summary>
        /// Completes at once and invokes the callback before returning, unlike Unity, where the
        /// request finishes a few frames later. Only mip 0 with RGBA32, ARGB32 or RGB24 succeeds;
        /// anything else yields an error request. A pixel array of the wrong length reads back as
        /// all zero bytes.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            AsyncGPUReadbackRequest req;
            if (src == null || mipIndex != 0 || (dstFormat != TextureFormat.RGBA32 && dstFormat != TextureFormat.ARGB32 && dstFormat != TextureFormat.RGB24))
                req = new AsyncGPUReadbackRequest(null, true);
            else
            {
                var px = src.pixels.Length == src.width * src.height ? src.pixels : new Color32[src.width * src.height];
                int bpp = dstFormat == TextureFormat.RGB24 ? 3 : 4;
                var bytes = new byte[px.Length * bpp];
                for (int i = 0; i < px.Length; i++)
                {
                    Color32 c = px[i];
                    int o = i * bpp;
                    if (dstFormat == TextureFormat.ARGB32) { bytes[o] = c.a; bytes[o + 1] = c.r; bytes[o + 2] = c.g; bytes[o + 3] = c.b; }
                    else { bytes[o] = c.r; bytes[o + 1] = c.g; bytes[o + 2] = c.b; if (bpp == 4) bytes[o + 3] = c.a; }
                }
                req = new AsyncGPUReadbackRequest(bytes, false);
            }
            callback?.Invoke(req);
            return req;
        }
    }
}
