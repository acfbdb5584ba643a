using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace Torrara
{
    /// <summary>
    /// Keeps the level's lights as plain values so block colouring never touches Unity objects per
    /// vertex. Frame refreshes them; Version moves only when the snapshot visibly changes, so
    /// callers can compare it to know when to relight.
    /// </summary>
    internal static class BlockLight
    {
        /// <summary>
        /// One light as captured: Color is already multiplied by intensity. For a directional light
        /// Pos holds the direction towards the light, not a place, and Range is 0.
        /// </summary>
        private struct LightData
        {
            public Vector3 Pos, Dir, Color;
            public float SpotCos, SpotScale, Range;
            public bool Directional, Indoors, Outdoors;
        }

        public enum Where
        {
            Indoors = 0,
            Outdoors = 1,
            Both = 2,
        }

        /// <summary>
        /// Near hands out indices into lights, so those indices hold only until the next Snapshot
        /// rebuilds the list.
        /// </summary>
        private static readonly List<LightData> lights = new List<LightData>();
        private static readonly List<Light> source = new List<Light>();
        private static readonly List<Collider> outdoorZones = new List<Collider>();
        private static Vector3 ambient;
        private static float checkAt, collectAt;
        private static string scene = "";
        private static int stateHash;
        private static bool logged;
        private static bool loggedLights;

        public static bool Active { get; private set; }

        public static int Version { get; private set; }

        /// <summary>
        /// Call every frame. The work runs at most every 0.25 seconds of unscaled time, so
        /// it keeps going while the game is paused or slowed.
        /// </summary>
        public static void Frame()
        {
            var current = SceneHelper.CurrentScene ?? "";
            if (current != scene)
            {
                scene = current;
                logged = loggedLights = false;
                darkLogged = false;
                source.Clear();
                outdoorZones.Clear();
                // Zero so that the check below passes and Snapshot runs in this same frame.
                checkAt = 0f;
                Collect();
            }
            if (Time.unscaledTime < checkAt) return;
            checkAt = Time.unscaledTime + 0.25f;
            // Look again every 2 seconds while no lights were found, or at once if the first light
            // has been destroyed. Only source[0] is checked for that.
            if (source.Count == 0 && Time.unscaledTime >= collectAt || source.Count > 0 && source[0] == null)
            {
                collectAt = Time.unscaledTime + 2f;
                Collect();
            }
            Snapshot();
        }

        private static void Collect()
        {
            source.Clear();
            var optimizer = MonoSingleton.GetInstance(typeof(StaticSceneOptimizer)) as StaticSceneOptimizer;
            // The construct's light is not the level's: Minecraft's.
            bool craft = scene == "uk_construct";
            if (!craft && optimizer != null && optimizer.globalLights != null)
                foreach (var light in optimizer.globalLights)
                    if (light != null) source.Add(light);
            outdoorZones.Clear();
            // Judged by where a block stands: the colliders of every outdoor zone.
            foreach (var zone in Object.FindObjectsOfType<OutdoorsZone>())
                foreach (var col in zone.GetComponentsInChildren<Collider>()) outdoorZones.Add(col);
            // Logged once a scene, again once lights are found, and every time with diagnostics on:
            // which lights light the outdoors, which the indoors, the sun, and the ambient light.
            if (!logged || source.Count > 0 && !loggedLights || Plugin.Diagnostics.Value)
            {
                logged = true;
                loggedLights = source.Count > 0;
                int directional = 0, outside = 0, inside = 0;
                foreach (var light in source)
                {
                    if (light.type == LightType.Directional) directional++;
                    // 16777280 is layers 24 and 6, and 384 is layers 7 and 8. Snapshot uses the
                    // same masks, and LevelGeometry below covers all four layers.
                    if ((light.cullingMask & 16777280) != 0) outside++;
                    if ((light.cullingMask & 384) != 0) inside++;
                }
                if (source.Count > 0)
                    Plugin.Log.LogInfo(string.Format(
                        "render: level lights: {0} directional, {1} for outdoors, {2} for indoors, {3} neither (sun: {4})",
                        directional, outside, inside, source.Count - outside - inside,
                        RenderSettings.sun == null ? "none" : RenderSettings.sun.name + " mask " + RenderSettings.sun.cullingMask.ToString("X")));
                Plugin.Log.LogInfo(string.Format(
                    "render: blocks lit as ULTRAKILL lights its walls ({0} level lights{1}{2}, ",
                    source.Count, optimizer == null ? ", no StaticSceneOptimizer" : "", craft ? ", the sandbox: Minecraft's light" : "") +
                    string.Format("{0} outdoor zones, ambient {1})", outdoorZones.Count, RenderSettings.ambientLight));
            }
        }

        /// <summary>
        /// Folds position to a quarter unit, colour to 1/64, range to 1/8 and ambient to 1/255 into
        /// the hash, so small jitter does not bump Version.
        /// </summary>
        private static void Snapshot()
        {
            lights.Clear();
            int hash = 17;

            foreach (var light in source)
            {
                // An off or destroyed light still adds to the hash, so switching one off changes
                // Version.
                if (light == null || !light.isActiveAndEnabled) { hash = hash * 31 + 1; continue; }
                var t = light.transform;
                var l = new LightData
                {
                    Directional = light.type == LightType.Directional,
                    // Intensity carried over as the light burns.
                    Color = new Vector3(light.color.r, light.color.g, light.color.b) * light.intensity,
                    // The level lights what is out of doors and what is inside separately, and so do the blocks.
                    Indoors = (light.cullingMask & 384) != 0,
                    Outdoors = (light.cullingMask & 16777280) != 0
                };
                bool spot = light.type == LightType.Spot;
                float angle = light.spotAngle * Mathf.Deg2Rad;
                // For anything but a spot, SpotCos -1 with scale 1 makes the cone factor in At
                // always 1. For a 60° spot, full strength lies within 15° of the axis (cos 0.966).
                // It falls to nothing at 30° (cos 0.866), so the scale is 1/0.1 = 10.
                l.SpotCos = spot ? Mathf.Cos(angle / 2f) : -1f;
                l.SpotScale = spot ? 1f / (Mathf.Cos(angle / 4f) - Mathf.Cos(angle / 2f)) : 1f;
                l.Range = l.Directional ? 0f : light.range;
                // Points back towards the light, so At's dot product with the direction to the
                // light is 1 straight ahead of a spot.
                l.Dir = -t.forward;
                l.Pos = l.Directional ? -t.forward : t.position;
                lights.Add(l);
                hash = hash * 31 + Mathf.RoundToInt(l.Pos.x * 4f);
                hash = hash * 31 + Mathf.RoundToInt(l.Pos.y * 4f);
                hash = hash * 31 + Mathf.RoundToInt(l.Pos.z * 4f);
                hash = hash * 31 + Mathf.RoundToInt(l.Color.x * 64f) + 7 * Mathf.RoundToInt(l.Color.y * 64f) + 13 * Mathf.RoundToInt(l.Color.z * 64f);
                hash = hash * 31 + Mathf.RoundToInt(l.Range * 8f);
            }
            var amb = RenderSettings.ambientLight;
            ambient = new Vector3(amb.r, amb.g, amb.b);
            hash = hash * 31 + Mathf.RoundToInt(amb.r * 255f) + 7 * Mathf.RoundToInt(amb.g * 255f) + 13 * Mathf.RoundToInt(amb.b * 255f);
            Active = lights.Count > 0;
            if (hash != stateHash) { stateHash = hash; Version++; }
        }

        public static bool Outdoors(Vector3 p)
        {
            foreach (var zone in outdoorZones)
            {
                if (zone == null || !zone.enabled || !zone.bounds.Contains(p)) continue;
                // The bounds test is a cheap reject. The point counts as inside when ClosestPoint
                // gives it back within 1 cm.
                if ((zone.ClosestPoint(p) - p).sqrMagnitude < 1e-4f) return true;
            }
            return false;
        }

        /// <summary>
        /// With the bool, Both is never asked for: false means indoors only.
        /// </summary>
        public static void Near(Vector3 centre, float radius, bool outdoors, List<int> into) => Near(centre, radius, outdoors ? Where.Outdoors : Where.Indoors, into);

        /// <summary>
        /// Which sky a standing place is under: inside an outdoor zone it is out of doors; with no
        /// level geometry overhead it is under both; standing on geometry that is not of the
        /// outdoor layers (24 and 6) it is indoors, and anything else is under both.
        /// </summary>
        public static Where Place(Vector3 p)
        {
            if (Outdoors(p)) return Where.Outdoors;
            // Ground answers -1 when nothing is hit, so open sky within 300 units is under both.
            if (Ground(p, Vector3.up, 300f) < 0) return Where.Both;
            int hit = Ground(p, Vector3.down, 40f);
            // With no ground within 40 units below, the place is also under both.
            return hit != 24 && hit != 6 && hit >= 0 ? Where.Indoors : Where.Both;
        }

        private const int LevelGeometry = 1 << 6 | 1 << 7 | 1 << 8 | 1 << 24;
        /// <summary>
        /// Shared by every Ground call. Hits past the 16th are dropped.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[16];

        /// <summary>
        /// Gives the layer of the nearest hit that is not the mod's own geometry, or -1.
        /// RaycastNonAlloc does not sort its hits, so every one is scanned.
        /// </summary>
        private static int Ground(Vector3 p, Vector3 dir, float range)
        {
            int n = Physics.RaycastNonAlloc(p, dir, hits, range, LevelGeometry, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            int layer = -1;
            for (int i = 0; i < n; i++)
            {
                var col = hits[i].collider;
                if (col == null || hits[i].distance >= best || WorldRender.IsOurs(col)) continue;
                best = hits[i].distance;
                layer = col.gameObject.layer;
            }
            return layer;
        }

        private static bool darkLogged;
        /// <summary>
        /// Logs a single diagnosis per scene, since Frame clears darkLogged on a scene change, and
        /// only while there are lights to list.
        /// </summary>
        public static void Dark(Vector3 centre, Where where, List<int> near, Vector3 light)
        {
            if (darkLogged || lights.Count == 0) return;
            darkLogged = true;
            var sb = new StringBuilder();
            foreach (int i in near)
            {
                var l = lights[i];
                sb.Append(l.Directional ? "dir" : "point").Append(l.Outdoors ? "/out" : "").Append(l.Indoors ? "/in" : "").Append(' ');
            }
            Plugin.Log.LogInfo(string.Format(
                "render: blocks at {0} lit dark ({1}): {2}, {3} of {4} lights near ({5}), ambient {6}, ground below layer {7}, above layer {8}",
                centre, light, where, near.Count, lights.Count, sb, ambient,
                Ground(centre, Vector3.down, 40f), Ground(centre, Vector3.up, 300f)));
        }

        /// <summary>
        /// A light on neither the indoor nor the outdoor layers is never near, even for Both. Point
        /// lights count within twice their range plus the radius, the same cut-off At applies.
        /// Directional lights always count.
        /// </summary>
        public static void Near(Vector3 centre, float radius, Where where, List<int> into)
        {
            into.Clear();
            for (int i = 0; i < lights.Count; i++)
            {
                var l = lights[i];
                if (where == Where.Outdoors ? !l.Outdoors : (where == Where.Indoors ? !l.Indoors : !(l.Outdoors || l.Indoors))) continue;
                if (!l.Directional)
                {
                    float reach = 2f * l.Range + radius;
                    if ((l.Pos - centre).sqrMagnitude > reach * reach) continue;
                }
                into.Add(i);
            }
        }

        /// <summary>
        /// Indices 0 and 7 give a zero normal.
        /// </summary>
        public static readonly Vector3[] FaceNormal =
        {
            Vector3.zero, Vector3.down, Vector3.up, Vector3.forward, Vector3.back, Vector3.left, Vector3.right, Vector3.zero,
        };

        // How the level's light is folded into a block's colour: the share every light gives whatever
        // the facing, the cap, where the soft shoulder begins, the pull towards grey, and the least
        // light any block takes.
        private const float Around = 0.25f, Cap = 1.15f, Knee = 0.7f;
        private const float Desaturate = 0.30f, Floor = 0.08f;

        /// <summary>
        /// What the level's lights add at a point with this surface: the ambient light and its own
        /// lamps, each falling off by the inverse square with 25 in the denominator and reaching
        /// twice their range.
        /// </summary>
        public static Vector3 At(Vector3 p, Vector3 n, bool twoSided, List<int> near) => At(p, n, twoSided, near, false);

        /// <summary>Held where the camera is - the same sum, taken nowhere that has a surface.</summary>
        public static int HandLight(Vector3 camera, List<int> scratch)
        {
            Near(camera, 1f, where: (Place(camera)), scratch);
            var l = Soften(Omni(camera, scratch));
            // Brightness is clamped to at least 0.12 so the hand is never fully dark.
            float bright = Mathf.Clamp(0.30f * l.x + 0.59f * l.y + 0.11f * l.z, 0.12f, 1f);
            // Mapped to 0–15 and put in the high four bits. Brightness 1 gives 60/4 = 15, and the
            // 0.12 floor gives 7.2/1.36, which rounds to 5.
            return Mathf.Clamp(Mathf.RoundToInt(60f * bright / (1f + 3f * bright)), 0, 15) << 4;
        }

        public static Vector3 Omni(Vector3 p, List<int> near) => At(p, Vector3.up, true, near, true);

        private static Vector3 At(Vector3 p, Vector3 n, bool twoSided, List<int> near, bool omni)
        {
            // Ambient light is always added in full, whatever the facing.
            var l = ambient;
            for (int j = 0; j < near.Count; j++)
            {
                var lm = lights[near[j]];
                Vector3 from;
                float fade = 1f;
                if (lm.Directional)
                {
                    from = lm.Pos;
                }
                else
                {
                    var d = lm.Pos - p;
                    // The floors keep a light sitting on the point, or one with zero range, from
                    // dividing by zero.
                    float d2 = Mathf.Max(d.sqrMagnitude, 1e-6f);
                    float r = Mathf.Max(lm.Range, 1e-6f);
                    float dist = Mathf.Sqrt(d2);
                    if (dist > 2f * r) continue;
                    from = d / dist;
                    // With range 10 the fade is 1/26 at distance 10. At distance 15 it is 1/57.25,
                    // halved again by the edge term below.
                    fade = 1f / (1f + d2 * 25f / (r * r));
                    // A spotlight's cone narrows what it lights.
                    float cone = Mathf.Clamp01((Mathf.Max(Vector3.Dot(from, lm.Dir), 0f) - lm.SpotCos) * lm.SpotScale);
                    // Every light fades out by twice its range.
                    fade *= cone * Mathf.Clamp01((2f * r - dist) / r);
                }
                float shade = omni ? 1f : Vector3.Dot(n, from);
                // A one-sided face turned away still takes Around, a quarter of each light. A
                // two-sided face is lit the same from either side.
                shade = omni ? 1f : twoSided ? Mathf.Abs(shade) : Mathf.Max(shade, 0f);
                l += lm.Color * (fade * (Around + (1f - Around) * shade));
            }
            return l;
        }

        // What the level's lights give a place before a block draws: the sum pulled towards its
        // brightness, then the overbright past Knee eased under a soft shoulder.
        private static Vector3 Soften(Vector3 l)
        {
            const float Shoulder = 0.45f;
            float b = 0.30f * l.x + 0.59f * l.y + 0.11f * l.z;
            // Pulled 30% of the way towards grey of the same brightness.
            l = Vector3.Lerp(l, new Vector3(b, b, b), Desaturate);
            float peak = Mathf.Max(l.x, Mathf.Max(l.y, l.z));
            // The shoulder tends to Knee + Shoulder = 1.15, equal to Cap. A peak of 1.0 comes out
            // at 0.92.
            return peak > Knee ? l * ((Knee + Shoulder * (1f - Mathf.Exp(-(peak - Knee) / Shoulder))) / peak) : l;
        }

        /// <summary>
        /// c holds red in the low byte, then green, blue, and alpha in the top byte. A tintAlpha of
        /// 0 or more replaces that alpha.
        /// </summary>
        public static Color Colour(uint c, float blockLight, Vector3 ukLight, float shade = 1f, float tintAlpha = -1f)
        {
            // Floor keeps every block at least 8% lit, even where the level has no light.
            var l = Vector3.Max(Soften(ukLight), new Vector3(Floor, Floor, Floor));
            float block = blockLight;
            // Block light and level light add before the cap. With level light 0.5 and block light
            // 0, a channel of 128 comes out at 0.25.
            float r = Mathf.Min(l.x + block, Cap) * shade, g = Mathf.Min(l.y + block, Cap) * shade, b = Mathf.Min(l.z + block, Cap) * shade;
            return new Color(((c) & 255) / 255f * r, ((c >> 8) & 255) / 255f * g, ((c >> 16) & 255) / 255f * b, tintAlpha >= 0f ? tintAlpha : ((float)(c >> 24)) / 255f);
        }
    }
}
