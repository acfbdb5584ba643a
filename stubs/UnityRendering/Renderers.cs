// Stand-in for Unity's renderers, meshes, particles and lights (the host is not on this machine): only what the plugin uses.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        Material[] instanced;
        int instancedFor;
        MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// isVisible is always false in this stub, whereas Unity reports true while any camera
        /// renders the object.
        /// </summary>
        public bool isVisible => false;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                if (shared.Length == 0) shared = new Material[1];
                else shared = (Material[])shared.Clone();
                shared[0] = value;
                instanced = null;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set { shared = value != null ? (Material[])value.Clone() : new Material[0]; instanced = null; }
        }

        public Material material
        {
            get { var m = materials; return m.Length > 0 ? m[0] : null; }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                if (instanced == null || instancedFor != GetInstanceID())
                {
                    instanced = new Material[shared.Length];
                    for (int i = 0; i < shared.Length; i++)
                        instanced[i] = shared[i] == null ? null : new Material(shared[i]) { name = shared[i].name + " (Instance)" };
                    instancedFor = GetInstanceID();
                    shared = (Material[])instanced.Clone();
                }
                return (Material[])instanced.Clone();
            }
            set => sharedMaterials = value;
        }

        /// <summary>
        /// Renderers without their own override (line, trail, sprite, particle) get a zero-size box
        /// at the transform position here, whereas Unity gives the world-space box around what the
        /// renderer actually draws.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        internal Bounds MeshBounds(Mesh mesh)
        {
            if (mesh == null) return new Bounds(transform.position, Vector3.zero);
            Bounds local = mesh.bounds;
            Vector3 min = local.min, max = local.max;
            var b = new Bounds(transform.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return b;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.values.Count == 0) { block = null; return; }
            block ??= new MaterialPropertyBlock();
            block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest?.CopyFrom(block);
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds => MeshBounds(GetComponent<MeshFilter>()?.sharedMesh);
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        /// <summary>
        /// The mesh's local box is carried through this renderer's own transform, ignoring bones
        /// and rootBone, whereas Unity bases a skinned renderer's bounds on rootBone and the
        /// skinned pose.
        /// </summary>
        public override Bounds bounds => MeshBounds(sharedMesh);
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }

        public Vector3 GetPosition(int index) => points[index];
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public class TrailRenderer : Renderer
    {
    }

    public class SpriteRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public class ParticleSystem : Component
    {
        bool emitting = true, playing = true;

        public struct EmissionModule
        {
            internal ParticleSystem system;
            public bool enabled
            {
                get => system != null && system.emitting;
                set { if (system != null) system.emitting = value; }
            }
        }

        public EmissionModule emission => new EmissionModule { system = this };
        /// <summary>
        /// Only the playing flag of each system is cleared; stopBehavior is ignored, since this
        /// stub keeps no particles, while Unity with StopEmittingAndClear also removes the live
        /// particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
                ps.playing = false;
        }
    }

    /// <summary>
    /// Unity's BoneWeight holds four weights and four bone indices per vertex; this stub keeps only
    /// the first two, so GetVertexBuffer writes two blend weights and two indices per vertex.
    /// </summary>
    public struct BoneWeight
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        byte[] data;

        internal GraphicsBuffer(byte[] bytes) => data = bytes ?? new byte[0];


        public void GetData(Array data)
        {
            if (this.data == null) throw new ObjectDisposedException(nameof(GraphicsBuffer));
            Buffer.BlockCopy(this.data, 0, data, 0, Math.Min(this.data.Length, Buffer.ByteLength(data)));
        }

        public void Release() => data = null;
        public void Dispose() => Release();
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        BoneWeight[] weights = new BoneWeight[0];
        List<int[]> subs = new List<int[]> { new int[0] };

        /// <summary>
        /// Every mesh reports readable here; in Unity an imported mesh without read/write enabled
        /// reports false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => verts.Length;
        public Bounds bounds { get; set; }
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0]; }

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                while (subs.Count < value) subs.Add(new int[0]);
                if (value >= 0 && subs.Count > value) subs.RemoveRange(value, subs.Count - value);
            }
        }

        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in subs) all.AddRange(s); return all.ToArray(); }
            set { subs = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] }; }
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new ArgumentOutOfRangeException(nameof(submesh));
            subs[submesh] = triangles != null ? (int[])triangles.Clone() : new int[0];
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        struct Attr { public VertexAttribute A; public VertexAttributeFormat F; public int Dim, Offset; }

        List<Attr> Layout(out int stride)
        {
            var l = new List<Attr>();
            int o = 0;
            void Add(VertexAttribute a, VertexAttributeFormat f, int dim) { l.Add(new Attr { A = a, F = f, Dim = dim, Offset = o }); o += 4 * dim; }
            if (verts.Length > 0) Add(VertexAttribute.Position, VertexAttributeFormat.Float32, 3);
            if (norms.Length == verts.Length && norms.Length > 0) Add(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3);
            if (weights.Length == verts.Length && weights.Length > 0)
            {
                Add(VertexAttribute.BlendWeight, VertexAttributeFormat.Float32, 2);
                Add(VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32, 2);
            }
            stride = o;
            return l;
        }

        bool Find(VertexAttribute a, out Attr at)
        {
            foreach (var x in Layout(out _)) if (x.A == a) { at = x; return true; }
            at = default;
            return false;
        }

        public bool HasVertexAttribute(VertexAttribute attr) => Find(attr, out _);
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => Find(attr, out var a) ? a.F : VertexAttributeFormat.Float32;
        public int GetVertexAttributeStream(VertexAttribute attr) => Find(attr, out _) ? 0 : -1;
        public int GetVertexAttributeOffset(VertexAttribute attr) => Find(attr, out var a) ? a.Offset : -1;
        public int GetVertexBufferStride(int stream) { Layout(out int s); return stream == 0 ? s : 0; }

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
            var layout = Layout(out int stride);
            var bytes = new byte[stride * verts.Length];
            for (int i = 0; i < verts.Length; i++)
                foreach (var a in layout)
                {
                    int o = i * stride + a.Offset;
                    switch (a.A)
                    {
                        case VertexAttribute.Position: Floats(bytes, o, verts[i].x, verts[i].y, verts[i].z); break;
                        case VertexAttribute.Normal: Floats(bytes, o, norms[i].x, norms[i].y, norms[i].z); break;
                        case VertexAttribute.BlendWeight: Floats(bytes, o, weights[i].weight0, weights[i].weight1); break;
                        case VertexAttribute.BlendIndices:
                            BitConverter.TryWriteBytes(new Span<byte>(bytes, o, 4), weights[i].boneIndex0);
                            BitConverter.TryWriteBytes(new Span<byte>(bytes, o + 4, 4), weights[i].boneIndex1);
                            break;
                    }
                }
            return new GraphicsBuffer(bytes);
        }

        static void Floats(byte[] b, int o, params float[] f)
        {
            for (int i = 0; i < f.Length; i++) BitConverter.TryWriteBytes(new Span<byte>(b, o + 4 * i, 4), f[i]);
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
    }
}
