using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Torrara
{
    // What players wear on their v1s.
    //
    // A hat is a few small meshes, one material per color. They sit on the head
    // BONE, so they turn with it when the player looks up. The models are read from
    // hats.bin, carried in the dll. A color flagged as the player's renders as
    // whoever's wearing it.
    internal static class Hats
    {
        // The names, in order. The index is what's sent.
        public static readonly string[] Names = {
            "NONE", "HALO", "HORNS", "CROWN", "PARTY HAT", "ANTENNA", "TOP HAT", "TRAFFIC CONE"
        };

        public static void LateFrame(bool inLevel)
        {
            // Refilled every frame. Any hat whose id isn't added here is taken off below.
            seen.Clear();
            if (inLevel)
            {
                // Everyone else's v1.
                foreach (var seat in RemotePlayers.V1Bodies())
                {
                    int id = seat.Item1;
                    V1Body v1 = seat.Item2;
                    float yaw = seat.Item3;
                    Worn w;
                    // One Worn per player id, kept across frames, so Wear rebuilds only on a
                    // change.
                    if (!worn.TryGetValue(id, out w)) worn[id] = w = new Worn();
                    seen.Add(id);
                    Profiles.Info who = Profiles.Of(id);
                    Wear(w, who.Hat, who.Color, v1.Head, v1.Root, yaw, v1.Height, v1.HeadTop);
                }
            }

            // Whoever left the level, left its lobby, or stopped sending.
            gone.Clear();
            // Collected first, because removing from worn while enumerating its keys would throw.
            foreach (int id in worn.Keys) if (!seen.Contains(id)) gone.Add(id);
            foreach (int id in gone) { Take(worn[id]); worn.Remove(id); }

            // Mine, on my own body, shown when that body is.
            PlayerAnimations own = inLevel ? MonoSingleton<PlayerAnimations>.Instance : null;
            Transform ownHead = V1Body.HeadOfAnimations(own);
            if (own != null && ownHead != null && Plugin.Hat.Value > 0)
            {
                NewMovement nm = MonoSingleton<NewMovement>.Instance;
                // Yaw is 0 when there's no movement instance.
                float yaw = nm != null ? nm.transform.eulerAngles.y : 0f;
                // 3.5 and 0.35 are this body's height and head top, used only when the mesh can't
                // be measured.
                Wear(mine, Plugin.Hat.Value, Profiles.Mine.Color, ownHead, own.gameObject, yaw,
                    3.5f, 0.35f);
                // Called after Wear because Wear may have just built a new hat. Its layer and
                // shadows still have to be matched to the body.
                AsBody(mine, own);
            }
            else Take(mine);
        }

        // Has my hat do what my body does: shown when the body's mesh is shown, on
        // the same layer, casting shadows the way it does.
        static PlayerAnimations ownBodyOf;
        static Renderer ownBody;

        static void AsBody(Worn w, PlayerAnimations own)
        {
            if (w.Go == null) return;
            // Looked up again only when the animations object changes or its renderer was
            // destroyed.
            if (ownBodyOf != own || ownBody == null)
            {
                ownBodyOf = own;
                ownBody = null;
                foreach (SkinnedMeshRenderer r in own.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (r.name == "v1_mdl") { ownBody = r; break; }
            }
            // With no "v1_mdl" renderer, the hat keeps whatever visibility and shadows it has.
            if (ownBody == null) return;
            bool show = ownBody.enabled && ownBody.gameObject.activeInHierarchy
                && !ownBody.forceRenderingOff;
            if (w.Go.activeSelf != show) w.Go.SetActive(show);

            int layer = ownBody.gameObject.layer;
            ShadowCastingMode shadows = ownBody.shadowCastingMode;
            // Take resets Shadows to -1, which is no real mode. So the first call after every
            // build sets the layer and shadows.
            if (w.Go.layer != layer || w.Shadows != shadows)
            {
                w.Shadows = shadows;
                foreach (Transform t in w.Go.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = layer;
                foreach (Renderer r in w.Go.GetComponentsInChildren<Renderer>(true))
                    r.shadowCastingMode = shadows;
            }
        }

        static void Take(Worn w)
        {
            if (w.Go != null) Object.Destroy(w.Go);
            // The blink material belongs to this one hat, so it goes with it. Shared materials in
            // mats are never destroyed here.
            if (w.Blink != null) Object.Destroy(w.Blink);
            // Kind -1 and Head null make the next Wear rebuild.
            w.Go = null; w.Blink = null; w.Kind = -1; w.Head = null;
            w.Shadows = (ShadowCastingMode)(-1);
            // These point at the parts just destroyed.
            w.Moving.Clear();
        }

        // Worn, or taken off. The model is built again only when the hat, the head
        // or the color changes.
        static void Wear(Worn w, int kind, Color color, Transform head, GameObject body,
            float yaw, float height, float headTop)
        {
            // Kind 0 is NONE. An out-of-range kind or no head bone also means nothing is worn.
            if (kind <= 0 || kind >= Names.Length || head == null) { Take(w); return; }
            // The color is compared exactly, so any change to it rebuilds the hat and its
            // materials.
            if (w.Go == null || w.Kind != kind || w.Head != head || w.Color != color)
            {
                Take(w);
                w.Kind = kind;
                w.Color = color;
                w.Head = head;
                w.Go = Make(kind, color, Basis(body), w);
                // With no model, Go stays null and the check above retries next frame. ModelOf has
                // already cached its failure, so the retry is cheap.
                if (w.Go == null) return;
                Fit f = FitOf(head, body, yaw, height, headTop);
                Transform t = w.Go.transform;
                t.SetParent(head, false);
                t.localPosition = f.Pos;
                t.localRotation = f.Rot;
                // Scale is the head's width over the model's. With modelWidth 0.171 and a head
                // 0.342 wide, the scale is 2.
                t.localScale = Vector3.one * (f.Size / modelWidth);
            }
            if (w.Go == null) return;

            // The eyes blink, when the hat has eyes: lit for 0.7 of every 1.2 seconds.
            if (w.Blink != null)
            {
                // Mathf.Repeat runs 0 to 1.2. The eyes are lit for 0.7 s, then shown at a quarter
                // brightness for 0.5 s.
                bool lit = Mathf.Repeat(Time.time, 1.2f) < 0.7f;
                w.Blink.color = lit ? w.BlinkColor : w.BlinkColor * 0.25f;
            }

            // At most 0.05 so a long frame can't kick the spring, and at least 0.0001 because Move
            // divides by dt. Unscaled, so it follows real frame time whatever the time scale.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.0001f, 0.05f);
            foreach (Moving m in w.Moving) Move(m, dt);
        }

        /// <summary>The body's material, for the lit parts to be drawn with. Null when
        /// it has none.</summary>
        static Material Basis(GameObject body)
        {
            if (body == null) return null;
            foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
                if (r is SkinnedMeshRenderer && r.sharedMaterial != null)
                    return r.sharedMaterial;
            return null;
        }

        // The hat's own motion, on top of where the bone puts it.
        static void Move(Moving m, float dt)
        {
            if (m.T == null) return;
            if (m.Anim == 1)
            {
                // Hovering, a little and slowly: the halo hangs there, it doesn't bounce.
                m.T.localPosition = m.Pivot + Vector3.up * (Mathf.Sin(Time.time * 2.2f + m.Phase) * 0.005f);
                return;
            }
            if (m.Anim != 2) return;

            // Tilts with the force on it, felt where the part sits.
            Transform parent = m.T.parent;
            Vector3 at = parent.TransformPoint(m.Pivot);
            Vector3 vel = (at - m.LastAt) / dt;
            // 160000 is 400 squared, so this catches anything moving faster than 400 units a
            // second.
            if (!m.Started || vel.sqrMagnitude > 160000f)
            {
                // First frame where there's a position to compare with, or the body
                // jumped (a respawn, a teleport): that isn't a force, and it would
                // thrash the tilt.
                m.Started = true;
                m.LastAt = at;
                m.LastVel = Vector3.zero;
                return;
            }
            // Taken into the parent's space, so the tilt follows the head's axes rather than the
            // world's.
            Vector3 acc = parent.InverseTransformDirection((vel - m.LastVel) / dt);
            m.LastAt = at;
            m.LastVel = vel;
            acc = Vector3.ClampMagnitude(acc, 800f);

            // A spring, and not "rotate towards where it should lean": the hat swings
            // past it and comes back, and lags a turn.
            Vector2 target = new Vector2(-acc.z, acc.x) * 5f;
            // A spring with stiffness 140 and damping 6: it swings at about sqrt(140) ≈ 11.8 rad/s
            // with a damping ratio of 6 / (2 × 11.8) ≈ 0.25, so it overshoots and settles. At rest
            // it leans target / 140 degrees.
            m.TiltVel += (-140f * m.Tilt - 6f * m.TiltVel + target) * dt;
            m.Tilt += m.TiltVel * dt;
            m.Tilt = Vector2.ClampMagnitude(m.Tilt, 30f);
            m.T.localRotation = Quaternion.Euler(m.Tilt.x, 0f, m.Tilt.y);
        }

        // Where a hat is put, and how wide it is. From V1's own head: it's measured
        // off the skinned mesh (see FromMesh). With no mesh to measure, it's placed by
        // V1's size and the height at which it's worn: an approximation, which
        // FromMesh isn't.
        //
        // Cached: the head is in the same place every frame, and re-reading the mesh
        // isn't something to do every frame. What this returns is a PLACEMENT, the
        // caller scaling the model by it. The size of the model in the hat's own file
        // (modelWidth) is what the difference is taken between.
        struct Fit
        {
            public Vector3 Pos;      // in the head's space, where the model's origin goes
            public Quaternion Rot;   // the model's own axes onto the head's
            public float Size;       // how wide the head is in its own units
        }

        static readonly Dictionary<Transform, Fit> fits = new Dictionary<Transform, Fit>();
        static bool fitTold;

        static Fit FitOf(Transform head, GameObject body, float yaw, float height, float headTop)
        {
            Fit f;
            // Keyed by the head Transform. A new head gets its own entry and is measured once.
            if (fits.TryGetValue(head, out f)) return f;
            // The whole cache is cleared past 32 entries, so it can't grow without bound; later
            // heads are simply measured again.
            if (fits.Count > 32) fits.Clear();  // heads are few

            Vector3 facing = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            string how;
            if (!FromMesh(head, body, facing, out f, out how))
            {
                // Above the head's bone by headTop, facing the way the body does, and
                // as wide as V1's height makes it, in the bone's own units.
                Vector3 wide = head.position + Vector3.up * headTop;
                // Only x is read, so the scale is taken as uniform. The floor keeps the division
                // off zero.
                float s = Mathf.Max(Mathf.Abs(head.lossyScale.x), 0.0001f);
                f = new Fit
                {
                    Pos  = head.InverseTransformPoint(wide),
                    Rot  = Quaternion.Inverse(head.rotation) * Quaternion.Euler(0f, yaw, 0f),
                    Size = height * 0.107f / s
                };
                how += "; placed by V1's size instead";
            }
            // Logged once per run, for the first fit only.
            if (!fitTold)
            {
                fitTold = true;
                Plugin.Log.LogInfo("hats: fitted to V1's head (" + how + ")");
            }
            fits[head] = f;
            return f;
        }

        // Where a hat is put, taken from V1's own model: on top of the vertices the
        // head bone and the bones under it carry most, centred over them.
        static bool FromMesh(Transform head, GameObject body, Vector3 facing, out Fit fit,
            out string how)
        {
            fit = default(Fit);
            how = "no skinned mesh with the head";
            if (body == null) return false;

            try
            {
                foreach (SkinnedMeshRenderer r in body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    Mesh mesh = r.sharedMesh;
                    Transform[] bones = r.bones;
                    if (mesh == null || bones == null) continue;
                    // Only a renderer skinned to this exact head transform can be measured.
                    int bi = Array.IndexOf(bones, head);
                    if (bi < 0) continue;
                    Matrix4x4[] binds = mesh.bindposes;
                    // Bones and bind poses are parallel arrays, so bi has to index both.
                    if (binds == null || bi >= binds.Length) { how = "no bind poses"; continue; }

                    Vector3[] pos;
                    int[] bone;
                    if (!ReadMesh(mesh, out pos, out bone)) { how = "its mesh couldn't be read"; continue; }

                    // The vertices weighted most to the head or a bone under it, taken
                    // into the head bone's own space through its bind pose.
                    bool[] own = new bool[bones.Length];
                    // IsChildOf is also true for the head itself.
                    for (int i = 0; i < bones.Length; i++)
                        own[i] = bones[i] != null && bones[i].IsChildOf(head);

                    // The bind pose takes mesh-space vertices into the head bone's own space.
                    Matrix4x4 bind = binds[bi];
                    List<Vector3> pts = new List<Vector3>();
                    for (int i = 0; i < pos.Length; i++)
                    {
                        int b = bone[i];
                        // The range check also covers bone indexes read raw from GPU bytes.
                        if (b >= 0 && b < own.Length && own[b]) pts.Add(bind.MultiplyPoint3x4(pos[i]));
                    }
                    // Fewer than 8 points is too few to measure, so the next renderer is tried.
                    if (pts.Count < 8) { how = "only " + pts.Count + " vertices on the head"; continue; }

                    Vector3 mid = Vector3.zero;
                    foreach (Vector3 p in pts) mid += p;
                    mid /= pts.Count;

                    // Up: the mesh's axis the head lies furthest along from the mesh's
                    // middle, signed. Whichever of X/Y/Z dominates decides.
                    Vector3 toward = bind.inverse.MultiplyPoint3x4(mid) - mesh.bounds.center;
                    Vector3 axis;
                    // Ties go to x first, then y.
                    if (Mathf.Abs(toward.x) >= Mathf.Abs(toward.y) && Mathf.Abs(toward.x) >= Mathf.Abs(toward.z))
                        axis = new Vector3(Mathf.Sign(toward.x), 0f, 0f);
                    else if (Mathf.Abs(toward.y) >= Mathf.Abs(toward.z))
                        axis = new Vector3(0f, Mathf.Sign(toward.y), 0f);
                    else
                        axis = new Vector3(0f, 0f, Mathf.Sign(toward.z));
                    Vector3 up = bind.MultiplyVector(axis).normalized;

                    // Forward: of the mesh's axes across up, the one that, in the
                    // world, points most the way the body faces.
                    Vector3 forward = Vector3.zero;
                    float best = float.MinValue;
                    foreach (Vector3 a in new[] { Vector3.right, Vector3.left, Vector3.up,
                        Vector3.down, Vector3.forward, Vector3.back })
                    {
                        // Skips the up axis and its opposite.
                        if (Mathf.Abs(Vector3.Dot(a, axis)) > 0.5f) continue;   // across, not along
                        Vector3 d = bind.MultiplyVector(a).normalized;
                        float s = Vector3.Dot(head.TransformDirection(d), facing);
                        if (s > best) { best = s; forward = d; }
                    }
                    // Made square to up; the side is across both.
                    forward = Vector3.ProjectOnPlane(forward, up).normalized;
                    // Nothing is left once forward is made square to up, so there is no frame to
                    // build.
                    if (forward.sqrMagnitude < 0.5f) { how = "no forward for the head"; continue; }
                    Vector3 side = Vector3.Cross(up, forward).normalized;

                    float top = float.MinValue, minAcross = float.MaxValue, maxAcross = float.MinValue,
                        minAlong = float.MaxValue, maxAlong = float.MinValue;
                    foreach (Vector3 p in pts)
                    {
                        // The hat sits on the highest point along up, centred over the head's
                        // extent across and along.
                        top = Mathf.Max(top, Vector3.Dot(p, up));
                        float c = Vector3.Dot(p, side), d = Vector3.Dot(p, forward);
                        minAcross = Mathf.Min(minAcross, c); maxAcross = Mathf.Max(maxAcross, c);
                        minAlong = Mathf.Min(minAlong, d); maxAlong = Mathf.Max(maxAlong, d);
                    }
                    // Bone-space width, matching a hat that is parented to the bone.
                    float w = maxAcross - minAcross;                                       // ear to ear, in the bone's space
                    Vector3 center = side * ((minAcross + maxAcross) / 2f) + forward * ((maxAlong + minAlong) / 2f);
                    fit = new Fit
                    {
                        Pos  = center + up * top,
                        Rot  = Quaternion.LookRotation(forward, up),
                        Size = w
                    };
                    how = pts.Count + " vertices, " + (mesh.isReadable ? "read" : "read from the GPU")
                        + ", " + w.ToString("0.###") + " wide and " + (maxAlong - minAlong).ToString("0.###") + " long in the bone's space";
                    return true;
                }
            }
            catch (Exception ex) { how = "failed: " + ex.Message; }
            return false;
        }

        // A mesh's vertices and which bone each is weighted most to, whether or not the
        // CPU still has them copied off the GPU (most meshes don't: they're uploaded and
        // freed).
        static bool ReadMesh(Mesh mesh, out Vector3[] pos, out int[] bone)
        {
            pos = null; bone = null;
            int n = mesh.vertexCount;

            // Each vertex takes whichever of its first two weights is larger, index0 on a tie.
            if (mesh.isReadable)
            {
                pos = mesh.vertices;
                BoneWeight[] w = mesh.boneWeights;
                if (pos == null || w == null || w.Length != pos.Length) return false;
                bone = new int[n];
                for (int i = 0; i < n; i++)
                    bone[i] = w[i].weight0 >= w[i].weight1 ? w[i].boneIndex0 : w[i].boneIndex1;
                return true;
            }

            // Off the GPU: the vertex buffers are read back as bytes and sliced by
            // stride, the way the GPU lays them out.
            if (!mesh.HasVertexAttribute(VertexAttribute.Position)
                || !mesh.HasVertexAttribute(VertexAttribute.BlendIndices)
                || mesh.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32)
                return false;
            byte[] posB = Stream(mesh, VertexAttribute.Position, out int pAt, out int pSpan);
            byte[] bonB = Stream(mesh, VertexAttribute.BlendIndices, out int bAt, out int bSpan);
            if (posB == null || bonB == null) return false;
            VertexAttributeFormat bf = mesh.GetVertexAttributeFormat(VertexAttribute.BlendIndices);

            pos = new Vector3[n];
            bone = new int[n];
            for (int i = 0; i < n; i++)
            {
                // Bytes per vertex: stride 32 with offset 12 puts vertex 2 at 76.
                int o = i * pSpan + pAt;
                pos[i] = new Vector3(BitConverter.ToSingle(posB, o), BitConverter.ToSingle(posB, o + 4), BitConverter.ToSingle(posB, o + 8));
                int q = i * bSpan + bAt;
                switch (bf)
                {
                    // Eight-bit indexes are one byte, sixteen-bit two, 32-bit four.
                    case VertexAttributeFormat.Float32:
                        // Float indexes are truncated to int.
                        bone[i] = (int)BitConverter.ToSingle(bonB, q); break;
                    case VertexAttributeFormat.UInt8:
                    case VertexAttributeFormat.SInt8: bone[i] = bonB[q]; break;
                    case VertexAttributeFormat.UInt16:
                    case VertexAttributeFormat.SInt16:
                        bone[i] = BitConverter.ToUInt16(bonB, q); break;
                    case VertexAttributeFormat.UInt32:
                    case VertexAttributeFormat.SInt32:
                        bone[i] = BitConverter.ToInt32(bonB, q); break;
                    default: return false;
                }
            }
            return true;
        }

        // One attribute's bytes, sliced out of its own buffer by vertex.
        static byte[] Stream(Mesh mesh, VertexAttribute a, out int offset, out int stride)
        {
            int chan = mesh.GetVertexAttributeStream(a);
            offset = mesh.GetVertexAttributeOffset(a);
            stride = mesh.GetVertexBufferStride(chan);
            byte[] all = new byte[mesh.vertexCount * stride];
            // GetData copies the whole stream into all before the buffer is disposed.
            using (GraphicsBuffer gb = mesh.GetVertexBuffer(chan))
            {
                if (gb == null) return null;
                gb.GetData(all);
            }
            return all;
        }

        // One material per color, glow and body material, shared by every hat that
        // has it.
        static Material Mat(Color c, bool glow, Material basis)
        {
            // Alpha is left out of the key. An example key is "gFF0000" plus the basis's instance
            // id when there is one.
            string key = (glow ? "g" : "l") + ColorUtility.ToHtmlStringRGB(c) + (basis != null ? basis.GetInstanceID().ToString() : "");
            Material m;
            // A material that was destroyed compares equal to null here and is made again.
            if (mats.TryGetValue(key, out m) && m != null) return m;
            m = NewMat(c, glow, basis);
            mats[key] = m;
            return m;
        }

        static Material NewMat(Color c, bool glow, Material basis)
        {
            // A lit part carries its body's own material, so it's lit the way the body
            // is, tinted its own color. A glowing part isn't lit: it's a plain unlit
            // color, so it stays bright in a dark corridor.
            if (!glow && basis != null && basis.HasProperty("_Color"))
            {
                // A copy, so the body's own material is never changed.
                Material m = new Material(basis) { name = "Torrara hat" };
                // The body's texture isn't this part's: white, so only the color shows.
                if (m.HasProperty("_MainTex")) m.mainTexture = Texture2D.whiteTexture;
                m.color = c;
                return m;
            }
            if (glowShader == null)
                glowShader = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default");
            return new Material(glowShader) { name = "Torrara hat (glow)",
                color = glow ? c : c * 0.8f };
        }

        // ---------------------------------------------------------------- models

        sealed class Model
        {
            public string Name;
            public Piece[] Pieces;
        }

        sealed class Piece
        {
            public Vector3 Pivot;
            public byte Anim;
            public Mesh Mesh;
            public Color32[] Colors;
            public byte[] Flags;   // Glow | PlayerColour | Blinks, one per color
        }

        // By name, as in Names. Read the first time a hat is made.
        static Dictionary<string, Model> models;

        // The width the models were built to; read from hats.bin.
        static float modelWidth = 0.171f;

        static Model ModelOf(int kind)
        {
            // Set before Load, so a failed read isn't retried. Every later ModelOf returns null.
            if (models == null)
            {
                models = new Dictionary<string, Model>();
                try { Load(); }
                catch (Exception x) { Plugin.Log.LogWarning("hats: couldn't read their models (" + x.Message + ")"); }
            }
            Model m;
            // Kind must already be in range; Wear checks that before calling.
            return models.TryGetValue(Names[kind], out m) ? m : null;
        }

        static void Load()
        {
            using (Stream s = typeof(Hats).Assembly.GetManifestResourceStream("Torrara.hats.bin"))
            {
                if (s == null) throw new IOException("not in the dll");
                BinaryReader r = new BinaryReader(s);
                // Header: four ASCII characters, then version 1 as a 32-bit int.
                if (new string(r.ReadChars(4)) != "KCHT" || r.ReadInt32() != 1)
                    throw new IOException("not a version this reads");
                // Floored at 0.001 because Wear divides by it.
                modelWidth = Mathf.Max(r.ReadSingle(), 0.001f);

                int n = r.ReadInt32();
                for (int k = 0; k < n; k++)
                {
                    // The name's length is a single byte, so names are at most 255 bytes.
                    Model m = new Model { Name = Encoding.ASCII.GetString(r.ReadBytes(r.ReadByte())) };
                    m.Pieces = new Piece[r.ReadInt32()];
                    for (int i = 0; i < m.Pieces.Length; i++)
                    {
                        Piece p = new Piece { Pivot = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                            Anim = r.ReadByte() };
                        int verts = r.ReadInt32();
                        Vector3[] v = new Vector3[verts], nm = new Vector3[verts];
                        for (int j = 0; j < verts; j++)
                        {
                            v[j] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            nm[j] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        }
                        int groups = r.ReadInt32();
                        p.Colors = new Color32[groups];
                        p.Flags = new byte[groups];
                        int[][] tris = new int[groups][];
                        for (int g = 0; g < groups; g++)
                        {
                            p.Colors[g] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), 255);
                            p.Flags[g] = r.ReadByte();
                            tris[g] = new int[r.ReadInt32()];
                            // Indexes are 16-bit, so a piece addresses at most 65536 vertices.
                            for (int j = 0; j < tris[g].Length; j++) tris[g][j] = r.ReadUInt16();
                        }
                        Mesh mesh = new Mesh { name = "Torrara hat: " + m.Name };
                        mesh.vertices = v;
                        mesh.normals = nm;
                        // One submesh per color group, in the same order as Colors and Flags, and
                        // later the materials.
                        mesh.subMeshCount = groups;
                        for (int g = 0; g < groups; g++) mesh.SetTriangles(tris[g], g);
                        mesh.RecalculateBounds();
                        p.Mesh = mesh;
                        m.Pieces[i] = p;
                    }
                    // A duplicate name replaces the earlier model.
                    models[m.Name] = m;
                }
                Plugin.Log.LogInfo("hats: " + models.Count + " models read");
            }
        }

        static Shader glowShader;

        const byte Glow = 1, PlayerColour = 2, Blinks = 4;

        static GameObject Make(int kind, Color player, Material basis, Worn w)
        {
            Model m = ModelOf(kind);
            if (m == null) return null;
            GameObject go = new GameObject("Torrara hat: " + Names[kind]);
            foreach (Piece p in m.Pieces)
            {
                GameObject part = new GameObject("Piece");
                part.transform.SetParent(go.transform, false);
                part.transform.localPosition = p.Pivot;
                part.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
                MeshRenderer mr = part.AddComponent<MeshRenderer>();
                Material[] mats = new Material[p.Colors.Length];
                for (int i = 0; i < mats.Length; i++)
                {
                    bool glow = (p.Flags[i] & Glow) != 0;
                    Color c = (p.Flags[i] & PlayerColour) != 0 ? player : p.Colors[i];
                    // A blinking color gets its own material and is never shared, because Wear
                    // changes its color every frame.
                    if ((p.Flags[i] & Blinks) != 0)
                    {
                        w.Blink = NewMat(c, glow, basis);
                        w.BlinkColor = c;
                        mats[i] = w.Blink;
                    }
                    else mats[i] = Mat(c, glow, basis);
                }
                mr.sharedMaterials = mats;
                // Casts shadows; my own hat takes its body's setting instead (AsBody).
                mr.shadowCastingMode = ShadowCastingMode.On;

                // Phase is random in 0 to 2π.
                if (p.Anim != 0) w.Moving.Add(new Moving { T = part.transform, Pivot = p.Pivot,
                    Anim = p.Anim, Phase = UnityEngine.Random.value * 6.28f });
            }
            return go;
        }

        sealed class Moving
        {
            public Transform T;
            public Vector3 Pivot;
            public byte Anim;   // 1 hovers, 2 tilts with the head's motion
            public float Phase;
            public Vector3 LastAt, LastVel;
            public Vector2 Tilt, TiltVel;
            public bool Started;
        }

        sealed class Worn
        {
            public GameObject Go;
            public int Kind = -1;
            public Color Color;
            public Transform Head;       // the bone it was fitted to
            public Material Blink;       // its eye material, if it has eyes to blink
            public Color BlinkColor;
            public UnityEngine.Rendering.ShadowCastingMode Shadows = (UnityEngine.Rendering.ShadowCastingMode)(-1);
            public readonly List<Moving> Moving = new List<Moving>();
        }

        static readonly Dictionary<int, Worn> worn = new Dictionary<int, Worn>();
        static readonly List<int> gone = new List<int>();
        static readonly HashSet<int> seen = new HashSet<int>();
        static readonly Worn mine = new Worn();
        static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
    }

    // =============================================================== network

    internal static class KillNet
    {
        // The ROUTE an event takes: the byte after its type.
        public const byte ToRoom     = 0;
        public const byte ToAuthority= 1;
        public const byte ToPlayer   = 2;  // followed by the player it's for
        public const byte ToServer   = 3;
        public const byte ToEveryone = 4;
        public const byte ToMinecraft = 255; // never sent over Steam

        // Event types.
        public const byte Presence  = 1;
        public const byte PlayerState = 2;
        public const byte Room        = 100;
        public const byte HidePlayers = 200;

        public static bool Connected { get { return SteamNet.InLobby; } }

        // No second transport in this build.
        public static bool McConnected { get { return false; } }

        public static void Start() { }

        // One event: type, route, the player it's for when it's for one player,
        // then the event's own data, written by its writer. Sent to the lobby over
        // Steam, and kept in the recording when one is being made.
        public static void Send(byte type, byte route, Action<BinaryWriter> write, int toPlayer = 0)
        {
            // A replaying game doesn't send the level's events its recording's
            // already carrying.
            if (Replay.Playing && Replay.LevelType(type)) return;

            // What goes into a recording while one is being made.
            bool keep = Replay.Recording && Replay.Keeps(type)
                && route != ToPlayer && route != ToServer && route != ToMinecraft;

            // A level's events stay off the wire while the room isn't shared; a
            // ghost's, in a room with ghosts, goes anyway.
            bool toRoom = !Torrara.Room.Shared && Replay.LevelType(type) && route != ToServer
                && route != ToMinecraft && (!Torrara.Room.Ghosts || !Versus.GhostType(type));
            bool steam = route != ToMinecraft && SteamNet.InLobby;
            // Neither sent nor kept: the payload isn't even built.
            if ((!steam || toRoom) && !keep) return;
            byte[] payload;
            using (System.IO.MemoryStream mem = new System.IO.MemoryStream())
            using (System.IO.BinaryWriter w = new System.IO.BinaryWriter(mem))
            {
                // The type, the route, then whoever it's for if it's for one player,
                // then the event's own data.
                w.Write(type);
                w.Write(route);
                // The target is written as a 4-byte int.
                if (route == ToPlayer) w.Write(toPlayer);
                write?.Invoke(w);
                w.Flush();
                payload = mem.ToArray();
            }

            // The event's own data starts after the type and the route.
            if (keep) Replay.Sent(type, payload, 2);
            if (!steam || toRoom) return;
            // A payload longer than any message Steam will carry is dropped rather
            // than queued forever.
            if (payload.Length > MaxFrame)
            {
                Plugin.Log.LogWarning("KillNet: message " + type + " too big ("
                    + payload.Length + " bytes); not sent");
                return;
            }
            if (route == ToMinecraft) return;
            SteamNet.Send(payload);
        }

        const int MaxFrame = 30000;

        // Frames waiting for Receive, each with its sender's four bytes in front.
        static readonly Queue<byte[]> steamInbox = new Queue<byte[]>();

        // A frame with its sender in front, queued for Receive.
        public static void Deliver(byte[] withFrom) { steamInbox.Enqueue(withFrom); }

        // Handle every frame that's come in: (from, type, reader). The reader is at
        // the event's own data, and one unreadable frame is dropped, logged, and
        // doesn't stop the rest.
        public static void Receive(Action<int, byte, System.IO.BinaryReader> handle)
        {
            // Steam first, whether or not a frame's waiting. A failure inside it is
            // logged and never halts a frame.
            try { SteamNet.Frame(); }
            catch (Exception x) { Plugin.Log.LogWarning("KillNet: Steam failed (" + x.Message + ")"); }

            // Drained completely each call, including frames that were delivered during
            // SteamNet.Frame above.
            while (steamInbox.Count > 0)
            {
                byte[] m = steamInbox.Dequeue();
                // 6 bytes is the sender's 4, the type and the route. A ToPlayer frame too short
                // for its 4-byte target throws below, and it is caught and dropped.
                if (m.Length < 6) continue;  // a peer's sender, a type, and a route: shorter is nothing

                try
                {
                    using (System.IO.BinaryReader r = new System.IO.BinaryReader(
                        new System.IO.MemoryStream(m)))
                    {
                        int from = r.ReadInt32();
                        byte type = r.ReadByte();
                        if (r.ReadByte() == ToPlayer) r.ReadInt32();
                        // The position is past the target id when there is one, so the recording
                        // gets only the event's own data.
                        if (Replay.Recording) Replay.Heard(from, type, m, (int)r.BaseStream.Position);
                        // Exceptions thrown by the handler are caught below too, so one bad frame
                        // never stops the queue.
                        handle(from, type, r);
                    }
                }
                catch (Exception x) { Plugin.Log.LogWarning("KillNet: bad message (" + x.Message + ")"); }
            }
        }
    }
}
