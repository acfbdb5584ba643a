/*
 * Recolours the player's models in three ways. Weapon renderers are switched between snapshotted
 * default and coloured material arrays, with three custom colours and a variant glow set through a
 * property block. The body and arm renderers get cloned materials whose main texture has been
 * hue-shifted on the CPU. Clone-to-original links are tracked so each recolour starts from the
 * game's material rather than a previous clone. Collect must run on a weapon root before Paint can
 * use its parts. Cloned materials and textures are cached by instance ID and look, pruned above a
 * cap and destroyed a few seconds later by Bury, which OwnArms runs.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Torrara
{
    // Weapon paint, the revolver variant colour and the body / wings / arms recolouring, all read
    // off the game's own model.
    internal static class Skins
    {
        // ============================================================================================= weapons

        // Renderers whose rolled paint we own, with both states of the array.
        public sealed class Part { public Renderer R; public Material[] Default, Colored; public int Weapon; public bool Alt, Variant; }

        /// <summary>
        /// Renderer names whose material gets the variant colour, matched exactly against the
        /// renderer's GameObject name in both Paint and OwnFrame.
        /// </summary>
        private static readonly HashSet<string> VariantParts = new HashSet<string>
            { "Revolver_Cylinder", "MinosRevolver", "MinosRevolver_Cyllinder", "Barrel_L", "Barrel_R", "Nailgun New", "ImpactHammer", "Railcannon" };

        // Fallback for the game's own variation colours, used until its settings are up.
        private static readonly Color[] DefaultVariants =
        {
            new Color(0.25f, 0.65f, 1f),
            new Color(0.30f, 1f, 0.30f),
            new Color(1f, 0.20f, 0.20f),
            new Color(1f, 0.85f, 0.20f),
        };

        /// <summary>
        /// Uses the game's colour-blind variation palette when it exists and v indexes into it;
        /// otherwise the fallback table is clamped, so v = 7 or v = -2 give its last or first
        /// entry.
        /// </summary>
        public static Color VariantColor(int v)
        {
            try
            {
                var cb = MonoSingleton<ColorBlindSettings>.Instance;
                if (cb != null && cb.variationColors != null && v >= 0 && v < cb.variationColors.Length)
                    return cb.variationColors[v];
            }
            catch { /* settings not up yet: the fallback is used */ }
            return DefaultVariants[Mathf.Clamp(v, 0, DefaultVariants.Length - 1)];
        }

        /// <summary>
        /// Includes inactive children, so parts of holstered weapons are found too; a getter
        /// without a Renderer on its own GameObject is skipped.
        /// </summary>
        public static List<Part> Collect(GameObject root)
        {
            var parts = new List<Part>();
            foreach (var gc in root.GetComponentsInChildren<GunColorGetter>(true))
            {
                var r = gc.GetComponent<Renderer>();
                if (r == null) continue;
                parts.Add(new Part
                {
                    R = r,
                    // Snapshotted before anything paints, so the "off" shape is the game's own.
                    Default = gc.defaultMaterials != null && gc.defaultMaterials.Length > 0 ? (Material[])gc.defaultMaterials.Clone() : r.sharedMaterials,
                    Colored = gc.coloredMaterials != null ? (Material[])gc.coloredMaterials.Clone() : new Material[0],
                    Weapon = gc.weaponNumber, Alt = gc.altVersion, Variant = VariantParts.Contains(r.name),
                });
            }
            return parts;
        }

        /// <summary>
        /// The profile's paint slots are keyed 0 to 9: weapon 0 to 4, plus 5 for the alt version.
        /// For example, weapon 2 with alt is key 7, reads Paint[21] to Paint[23], and matches parts
        /// whose Weapon is 3, since the parts' numbers are one higher than the weapon index.
        /// </summary>
        public static void Paint(List<Part> parts, Profiles.Info who, int weapon, bool alt, int variant)
        {
            if (parts == null || weapon < 0 || weapon > 4) return;
            int key = weapon + (alt ? 5 : 0);
            bool on = who != null && who.Painted[key];                 // never painted: the game's way, always.
            var mpb = new MaterialPropertyBlock();
            foreach (var p in parts)
            {
                if (p.R == null) continue;
                if (p.Weapon != weapon + 1 || p.Alt != alt) continue;
                try
                {
                    // With paint on but no coloured materials, the part falls back to its default
                    // array and gets no custom colours.
                    var set = on && p.Colored.Length > 0 ? p.Colored : p.Default;
                    if (set != null && set.Length > 0) p.R.sharedMaterials = set;
                    // The block is shared across parts and cleared for each, so one part's colours
                    // never leak into the next.
                    mpb.Clear();
                    if (on && p.Colored.Length > 0)
                    {
                        mpb.SetColor("_CustomColor1", who.Paint[key * 3]);
                        mpb.SetColor("_CustomColor2", who.Paint[key * 3 + 1]);
                        mpb.SetColor("_CustomColor3", who.Paint[key * 3 + 2]);
                    }
                    if (p.Variant && variant >= 0)
                    {
                        var emission = VariantColor(variant);
                        var m = p.R.sharedMaterial;
                        // Materials without an emissive property get the glow on their main colour
                        // instead.
                        mpb.SetColor(m != null && m.HasProperty("_EmissiveColor") ? "_EmissiveColor" : "_Color", emission);
                    }
                    p.R.SetPropertyBlock(mpb);
                }
                catch { /* a renderer we can't draw to is just left on the game's own default */ }
            }
        }

        // ============================================================================================= own model

        private static float ownAt = -100f;
        /// <summary>
        /// Cached between calls so the body renderer is searched for once and its original
        /// materials are remembered.
        /// </summary>
        private static readonly Body ownBody = new Body();

        // Our own model, at most every half second while in a level: the variant glow on the held
        // weapon's parts, then the body.
        public static void OwnFrame(bool inLevel)
        {
            // Unscaled time keeps the throttle running while the game is paused or slowed; ownAt
            // starting at -100 lets the first call through.
            if (!inLevel || Time.unscaledTime - ownAt < 0.5f) return;
            ownAt = Time.unscaledTime;
            try
            {
                var anim = MonoSingleton.GetInstance(typeof(PlayerAnimations)) as PlayerAnimations;
                if (anim == null) return;
                int variant = CurrentVariant();
                var mpb = new MaterialPropertyBlock();
                foreach (var r in anim.GetComponentsInChildren<Renderer>(false))
                {
                    if (!VariantParts.Contains(r.name) || variant < 0) continue;
                    // Reading the existing block first keeps whatever else is set on it, unlike
                    // Paint, which starts from a cleared block.
                    r.GetPropertyBlock(mpb);
                    var m = r.sharedMaterial;
                    mpb.SetColor(m != null && m.HasProperty("_EmissiveColor") ? "_EmissiveColor" : "_Color", VariantColor(variant));
                    r.SetPropertyBlock(mpb);
                }
                SkinBody(anim.gameObject, Profiles.Mine, ownBody);
            }
            catch { /* the model left before this ran */ }
        }

        // ============================================================================================= body

        // One bundle per (material, look), kept for the session until pruned.
        private static readonly Dictionary<string, Material> recoloured = new Dictionary<string, Material>();
        /// <summary>
        /// Keyed by texture instance ID plus body and lights colour keys, so several materials
        /// sharing a texture share one recoloured copy.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> retextured = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Each entry holds an object dropped from a cache and the unscaled time it was dropped;
        /// Bury destroys it later.
        /// </summary>
        private static readonly List<(UnityEngine.Object, float)> stale = new List<(UnityEngine.Object, float)>();

        /// <summary>
        /// Reused scratch list of gun and fist renderers, refilled on each OwnArms pass.
        /// </summary>
        private static readonly List<Renderer> found = new List<Renderer>();
        /// <summary>
        /// The look key last applied to the arms; a different key bypasses the half-second
        /// throttle.
        /// </summary>
        private static string armsKey;
        private static float armsAt = -100f;
        /// <summary>
        /// The local player's colours, rebuilt from config by OwnArms and kept alive by Prune even
        /// when no profile wears them.
        /// </summary>
        private static readonly Profiles.Info ownLook = new Profiles.Info();

        /// <summary>
        /// Arm materials are recognised by the name of their main texture, not the material name.
        /// </summary>
        private static readonly HashSet<string> ArmTextures = new HashSet<string> { "T_MainArm", "T_Feedbacker", "Blue Arm" };
        // renderer -> (original, last recoloured), so new guns and unknown palettes join the living.
        private static readonly Dictionary<Renderer, (Material[], Material[])> arms = new Dictionary<Renderer, (Material[], Material[])>();

        // Renderer.sharedMaterial reads sharedMaterials[0] - the GUN's, not an arm's - so the arms
        // find whichever of their materials *is* one.
        private static bool IsArm(Material m)
        {
            // Materials with no main texture property can never be arms.
            if (m == null || !m.HasProperty("_MainTex")) return false;
            var t = m.GetTexture("_MainTex");
            return t != null && ArmTextures.Contains(t.name);
        }
        private static bool AnyArm(Material[] ms) { foreach (var m in ms) if (IsArm(m)) return true; return false; }

        /// <summary>
        /// Each colour becomes "-" when its alpha is 0, otherwise six hex digits, so body red with
        /// nothing else gives "FF0000|-|-".
        /// </summary>
        public static string LookKey(Profiles.Info who)
        {
            return who == null ? "" : ColorKey(who.Body) + "|" + ColorKey(who.Lights) + "|" + ColorKey(who.Wings);
        }
        private static string ColorKey(Color32 c) { return c.a == 0 ? "-" : ColorUtility.ToHtmlStringRGB(c); }

        /// <summary>
        /// Zero alpha means a channel is unset; a look with all three unset leaves materials as the
        /// game had them.
        /// </summary>
        public static bool Plain(Profiles.Info who) { return who == null || (who.Body.a == 0 && who.Lights.a == 0 && who.Wings.a == 0); }

        /// <summary>
        /// R is the body renderer, Original its game materials, Applied the array last written, and
        /// Shown the look key Applied was built for.
        /// </summary>
        public sealed class Body { public Renderer R; public Material[] Original, Applied; public string Shown = ""; }
        public static void SkinBody(GameObject root, Profiles.Info who, Body body)
        {
            if (body.R == null)
            {
                // The body is the skinned renderer named v1_mdl; Origins walks any existing clones
                // back so Original holds the game's materials.
                foreach (var r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (r.name == "v1_mdl")
                    {
                        body.R = r;
                        body.Original = Origins(r.sharedMaterials);
                        body.Shown = "";
                        body.Applied = null;
                        break;
                    }
                if (body.R == null) return;
            }
            string key = LookKey(who);
            // If something swaps the renderer's materials out from under us, the old originals are
            // stale: relearn them rather than reinstate the last shape.
            var now = body.R.sharedMaterials;
            // Reference comparison against what was last written detects a swap; resetting Shown
            // forces the look to be reapplied over the new originals.
            if (body.Applied != null && !Same(now, body.Applied)) { body.Original = Origins(now); body.Shown = ""; }
            if (body.Shown == key) return;
            body.Shown = key;

            // A plain look restores the originals, and Applied points at them so later swap
            // detection still works.
            if (Plain(who)) { body.R.sharedMaterials = body.Original; body.Applied = body.Original; return; }

            var m = new Material[body.Original.Length];
            for (int i = 0; i < m.Length; i++) m[i] = Recolour(body.Original[i], who);
            body.R.sharedMaterials = m;
            body.Applied = m;
        }

        // Above the cap, bundles whose look nobody wears any more are dropped and queued for burial.
        private const int KeyCap = 24;
        /// <summary>
        /// Runs only once both caches together hold 24 or more entries, and keeps every look worn
        /// by the caller, the local player or any known profile.
        /// </summary>
        private static void Prune(Profiles.Info also)
        {
            if (recoloured.Count + retextured.Count < KeyCap) return;
            var looks = new HashSet<string>();
            var paints = new HashSet<string>();
            void Worn(Profiles.Info who)             // both its look and its lights keep their bundles
            {
                looks.Add(LookKey(who));
                // Texture keys carry only body and lights; wing materials are retextured with
                // lights unset, hence the extra "body|-" entry.
                paints.Add(ColorKey(who.Body) + "|" + ColorKey(who.Lights));
                paints.Add(ColorKey(who.Body) + "|-");
            }
            Worn(also);
            Worn(ownLook);
            foreach (var p in Profiles.All()) Worn(p);

            var drop = new List<string>();
            // Material keys are "instanceID|look", so the text after the first '|' is the look
            // key; instance IDs have no '|' in them.
            foreach (var kv in recoloured) if (!looks.Contains(kv.Key.Substring(kv.Key.IndexOf('|') + 1))) drop.Add(kv.Key);
            foreach (var k in drop)
            {
                // Dropping the originOf link as well means a destroyed clone is never walked back
                // through.
                if (recoloured[k] != null) { stale.Add((recoloured[k], Time.unscaledTime)); originOf.Remove(recoloured[k]); }
                recoloured.Remove(k);
            }
            drop.Clear();
            foreach (var kv in retextured) if (!paints.Contains(kv.Key.Substring(kv.Key.IndexOf('|') + 1))) drop.Add(kv.Key);
            foreach (var k in drop) { if (retextured[k] != null) stale.Add((retextured[k], Time.unscaledTime)); retextured.Remove(k); }
        }
        // Freed a few seconds late, not never.
        private static void Bury()
        {
            // Iterates backwards so RemoveAt does not skip entries; anything queued more than
            // three seconds ago is destroyed.
            for (int i = stale.Count - 1; i >= 0; i--)
            {
                if (Time.unscaledTime - stale[i].Item2 > 3f)
                {
                    if (stale[i].Item1 != null) UnityEngine.Object.Destroy(stale[i].Item1);
                    stale.RemoveAt(i);
                }
            }
        }

        // Clone, override, share: one Material per (original, look) pair.
        private static Material Recolour(Material m, Profiles.Info who)
        {
            // Clones of clones are walked back to the original, so the colours never stack.
            m = Origin(m);
            // The cache key uses the original's instance ID, so a clone and its original share one
            // recoloured material.
            if (m == null) return null;
            bool wing = m.name.IndexOf("Wing", StringComparison.OrdinalIgnoreCase) >= 0;
            string key = m.GetInstanceID() + "|" + LookKey(who);
            if (recoloured.TryGetValue(key, out var done) && done != null) return done;
            // Pruning happens only on a cache miss, before the new clone is added.
            Prune(who);
            var clone = new Material(m) { name = m.name + " (Torrara look)" };
            try
            {
                var main = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                // A fully transparent colour turns the lights channel off for the wings, so their
                // texture sees only the body colour.
                var lights = wing ? new Color32(0, 0, 0, 0) : who.Lights;    // the wings take no lights colour
                if (main != null && (who.Body.a != 0 || lights.a != 0))
                    clone.SetTexture("_MainTex", RecolourTexture(main, who.Body, lights));
                // the wings glow through their emissive colour, which takes the Wings colour.
                if (wing && who.Wings.a != 0 && clone.HasProperty("_EmissiveColor")) clone.SetColor("_EmissiveColor", who.Wings);
            }
            catch (Exception e) { Plugin.Log.LogWarning("skins: couldn't recolour " + m.name + " (" + e.Message + ")"); }
            // The clone is cached even if recolouring threw, so a failing material is not retried
            // for the same look.
            recoloured[key] = clone;
            originOf[clone] = m;
            return clone;
        }

        /// <summary>
        /// Maps each clone back to the material it was cloned from.
        /// </summary>
        private static readonly Dictionary<Material, Material> originOf = new Dictionary<Material, Material>();
        private static Material Origin(Material m)
        {
            // Follows at most four links, enough to undo a few layers of clones without looping
            // forever on a cycle.
            for (int i = 0; i < 4; i++)
            {
                if (m == null || !originOf.TryGetValue(m, out var o) || o == null) break;
                m = o;
            }
            return m;
        }
        /// <summary>
        /// Returns a new array with the same length and slot order, so it can be written straight
        /// back as sharedMaterials.
        /// </summary>
        private static Material[] Origins(Material[] ms)
        {
            var o = new Material[ms.Length];
            for (int i = 0; i < ms.Length; i++) o[i] = Origin(ms[i]);
            return o;
        }

        // Recoloured once per colour and shared.
        private static Texture2D RecolourTexture(Texture tex, Color32 body, Color32 lights)
        {
            // Cache hit returns the shared copy; otherwise the texture is downscaled to at most
            // 1024 per side on the GPU and read back.
            string key = tex.GetInstanceID() + "|" + ColorKey(body) + "|" + ColorKey(lights);
            if (retextured.TryGetValue(key, out var done) && done != null) return done;
            int w = Mathf.Min(tex.width, 1024), h = Mathf.Min(tex.height, 1024);
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render texture is saved and restored around the readback so other
            // rendering is left as it was.
            var prev = RenderTexture.active;
            Graphics.Blit(tex, rt);                      // GPU does the size
            RenderTexture.active = rt;
            var draw = new Texture2D(w, h, TextureFormat.RGBA32, true, false)
                         { filterMode = tex.filterMode, wrapMode = tex.wrapMode };
            draw.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            // Body colour replaces saturated texels with hue between 0.50 and 0.78; lights colour
            // replaces brighter, more saturated texels with hue between 0.04 and 0.20. The bands
            // don't overlap, and the body band is tested first.
            var px = draw.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                Color.RGBToHSV(px[i], out float h0, out float s0, out float v0);
                Color c;
                // colour only where there *is* any: a saturated texel in the original's hue band.
                if (body.a != 0 && s0 > 0.18f && h0 > 0.50f && h0 < 0.78f) c = Replace(s0, v0, body);
                else if (lights.a != 0 && s0 > 0.30f && v0 > 0.30f && h0 > 0.04f && h0 < 0.20f) c = Replace(s0, v0, lights);
                else continue;
                // Alpha is kept from the source texel; the float-to-byte cast truncates rather
                // than rounds.
                px[i] = new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), px[i].a);
            }
            draw.SetPixels32(px);
            // Apply(true) rebuilds the mipmaps the texture was created with.
            draw.Apply(true);
            draw.name = tex.name + " (Torrara look)";
            retextured[key] = draw;
            return draw;
        }

        // The target's hue, a saturation pulled most of the way to the target's, and the texel's
        // brightness scaled by the target's.
        private static Color Replace(float sat, float val, Color32 target)
        {
            Color.RGBToHSV(target, out float h, out float s, out float v);
            // Example: a texel at saturation 0.6 and value 0.5 with a pure red target gives
            // saturation 0.6 + 0.8 × 0.4 = 0.92 and value 0.5 × 1.5 = 0.75; a black target would
            // scale value by 0.25 instead.
            return Color.HSVToRGB(h, Mathf.Lerp(sat, s, 0.8f), Mathf.Clamp01(val * Mathf.Lerp(0.25f, 1.5f, v)));
        }

        // ============================================================================================= arms

        public static void OwnArms()
        {
            Bury();
            ownLook.Body = Profiles.ParseColor(Plugin.BodyColour.Value);
            ownLook.Lights = Profiles.ParseColor(Plugin.LightsColour.Value);
            ownLook.Wings = Profiles.ParseColor(Plugin.WingsColour.Value);
            string key = LookKey(ownLook);
            float now = Time.unscaledTime;
            // Same look within half a second skips the pass; a changed look is applied at once.
            if (key == armsKey && now - armsAt < 0.5f) return;
            armsKey = key;
            armsAt = now;
            try
            {
                found.Clear();
                var gc = MonoSingleton<GunControl>.Instance;
                var fc = MonoSingleton<FistControl>.Instance;
                // Inactive renderers are included, so arms on guns not yet drawn are coloured
                // before they appear.
                if (gc != null) found.AddRange(gc.GetComponentsInChildren<Renderer>(true));
                if (fc != null) found.AddRange(fc.GetComponentsInChildren<Renderer>(true));
                {
                    var gone = new System.Collections.Generic.List<Renderer>();
                    // Destroyed renderers compare equal to null under Unity's equality, so they
                    // are removed from the map here.
                    foreach (var r in arms.Keys) if (r == null) gone.Add(r);
                    foreach (var r in gone) arms.Remove(r);
                }
                bool plain = Plain(ownLook);
                foreach (var r in found)
                {
                    if (r == null || !(r is SkinnedMeshRenderer || r is MeshRenderer)) continue;
                    var orig = r.sharedMaterials;
                    arms.TryGetValue(r, out var past);
                    // If the renderer still shows what was last written, the stored originals are
                    // reused; otherwise its current materials are walked back to their originals,
                    // covering new guns and swapped palettes.
                    var got = past.Item2 != null && Same(orig, past.Item2) ? past.Item1 : Origins(orig);
                    // Renderers with no arm material are forgotten and left untouched.
                    if (!AnyArm(got)) { arms.Remove(r); continue; }
                    var next = got;
                    if (!plain)
                    {
                        next = new Material[got.Length];
                        for (int i = 0; i < got.Length; i++)
                            next[i] = IsArm(got[i]) ? Recolour(got[i], ownLook) : got[i];
                    }
                    // Writes only when something changed, so an unchanged renderer keeps its
                    // material array untouched.
                    if (!Same(orig, next)) r.sharedMaterials = next;
                    arms[r] = (got, next);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("skins: couldn't colour the arms (" + e.Message + ")"); }
        }
        private static bool Same(Material[] a, Material[] b)
        {
            // Compares slot by slot by reference; a null array on either side counts as different.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // ============================================================================================= variant

        // The variation colour of the weapon in hand, or -1.
        public static int CurrentVariant()
        {
            try
            {
                // Any failure, or no current weapon or descriptor, falls through to -1, which
                // Paint and OwnFrame treat as no glow.
                var gc = MonoSingleton.GetInstance(typeof(GunControl)) as GunControl;
                var w = gc != null ? gc.currentWeapon : null;
                if (w != null && w.TryGetComponent(out WeaponIcon icon) && icon.weaponDescriptor != null)
                    return (int)icon.weaponDescriptor.variationColor;
            }
            catch { /* cold join, etc. */ }
            return -1;
        }
    }
}
