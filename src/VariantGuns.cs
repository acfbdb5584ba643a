/*
 * Swaps a remote player's third person gun for the model of the chosen variant, and switches it
 * back. Show takes the current weapon, alternate flag and variant and turns them into a key. It
 * hides every model built so far, turns the plain guns' renderers back on, then fetches or builds
 * the model for that key and hides the plain renderers of that one gun. Make builds a model from
 * the first person prefab, strips it down to its coloured parts, gives it world-lit materials and
 * parents it to a matching bone of the third person gun. A newly built model is checked once
 * shortly after it appears. A key that fails while being built or checked goes into a static set,
 * so no instance tries it again and the plain gun is shown instead.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace Torrara
{
    // The third person guns of the other players, drawn with each variant's own model instead of the plain gun
    // coloured in. The plain gun's renderers are switched off rather than thrown away while a variant's model
    // stands in for it, so they come back when the variant does not.
    internal sealed class VariantGuns
    {
        /// <summary>
        /// Main guns, indexed by weapon number; altWeapons holds the alternate set in the same
        /// order.
        /// </summary>
        private readonly GameObject[] weapons;
        private readonly GameObject[] altWeapons;
        /// <summary>
        /// The model made most recently, waiting for its one check, or null when no check is
        /// pending. checkBone is the bone it was placed on, and checkAt is the unscaled time after
        /// which Check may run.
        /// </summary>
        private GameObject checking;
        private Transform checkBone;
        private float checkAt;
        /// <summary>
        /// Renderers of the plain guns: entries 0 to 4 are the main guns and 5 to 9 the alternate
        /// ones, so alternate weapon 3 is entry 8. A missing gun gets an empty array, never null,
        /// so the loops over it need no null test.
        /// </summary>
        private readonly Renderer[][] baseParts = new Renderer[10][];
        /// <summary>
        /// Built models by key. A null value means the key was tried and gave nothing, which stops
        /// it being built again.
        /// </summary>
        private readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();
        /// <summary>
        /// The key now shown; empty means the plain gun.
        /// </summary>
        private string key = "";
        /// <summary>
        /// Parts of the model built most recently. Make replaces this list each time it succeeds,
        /// and a true return from Show means it has just changed.
        /// </summary>
        public List<Skins.Part> Made = new List<Skins.Part>();

        public VariantGuns(GameObject[] weapons, GameObject[] altWeapons)
        {
            this.weapons = weapons ?? new GameObject[0];
            this.altWeapons = altWeapons ?? new GameObject[0];
            // Renderers are gathered once here, inactive ones included, so renderers added to the
            // guns later are not in these lists.
            for (int slot = 0; slot < 5; slot++)
            {
                baseParts[slot] = slot < this.weapons.Length && this.weapons[slot] != null
                    ? this.weapons[slot].GetComponentsInChildren<Renderer>(true)
                    : new Renderer[0];
                baseParts[slot + 5] = slot < this.altWeapons.Length && this.altWeapons[slot] != null
                    ? this.altWeapons[slot].GetComponentsInChildren<Renderer>(true)
                    : new Renderer[0];
            }
        }

        public bool Show(byte weapon, bool alt, int variant)
        {
            // The key is weapon, alternate flag and variant joined by bars; weapon 2, alternate,
            // variant 1 gives "2|True|1", which Check splits and parses back. A weapon above 4, a
            // variant outside 0 to 2, or the option being off all give the empty key and the plain
            // gun.
            string want = weapon > 4 || variant < 0 || variant > 2 || !Plugin.VariantGuns.Value
                ? ""
                : string.Format("{0}|{1}|{2}", weapon, alt, variant);
            // Same key as last time, so nothing changes. These repeated calls are also what let
            // the pending check run once its time has come.
            if (want == key)
            {
                if (checking != null && Time.unscaledTime > checkAt)
                {
                    Check();
                }
                return false;
            }
            // A new key drops any pending check of the old model, since that model is about to be
            // hidden.
            checking = null;
            key = want;

            // Everything is reset first: all models off and every plain renderer back on, so only
            // the steps below decide what is drawn.
            foreach (GameObject model in models.Values)
            {
                if (model != null)
                {
                    model.SetActive(false);
                }
            }
            foreach (Renderer[] parts in baseParts)
            {
                foreach (Renderer part in parts)
                {
                    if (part != null)
                    {
                        part.forceRenderingOff = false;
                    }
                }
            }
            if (want.Length == 0)
            {
                return false;
            }

            GameObject[] set = alt ? altWeapons : weapons;
            GameObject holder = weapon < set.Length ? set[weapon] : null;
            if (holder == null)
            {
                return false;
            }

            // made is true only when a model is built on this call. A key seen before reuses its
            // stored result, whether that is a model or null.
            bool made = false;
            if (!models.TryGetValue(want, out GameObject shown))
            {
                // failed is shared by every instance, so a key that broke for one player is not
                // tried for another. Storing the null keeps this instance from looking the key up
                // again.
                shown = failed.Contains(want) ? null : Make(weapon, alt, variant, holder, want);
                models[want] = shown;
                made = shown != null;
                if (made)
                {
                    // looked at again a moment later, once it has been drawn in the hand
                    checking = shown;
                    // The bone the model was placed on, since Make parents the copy straight to
                    // it.
                    checkBone = shown.transform.parent;
                    checkAt = Time.unscaledTime + 0.4f;
                }
            }
            if (shown == null)
            {
                return false;
            }

            shown.SetActive(true);
            // Only the plain gun being replaced is hidden. weapon is at most 4 here, so the index
            // stays within the ten entries.
            foreach (Renderer part in baseParts[weapon + (alt ? 5 : 0)])
            {
                if (part != null)
                {
                    part.forceRenderingOff = true;
                }
            }
            return made;
        }

        private void Check()
        {
            // The check runs only once, because checking is cleared first. If the hand's bone is
            // not active, the model is left as it is and is never checked.
            GameObject model = checking;
            checking = null;
            if (model == null || checkBone == null || !checkBone.gameObject.activeInHierarchy)
            {
                return;
            }

            string wrong = null;
            if (!model.activeInHierarchy)
            {
                wrong = "switched off";
            }
            else
            {
                bool any = false;
                Bounds bounds = default(Bounds);
                // The bounds of all enabled renderers on active objects are merged into one box.
                // The first renderer seeds the box, so the default box at the origin is not taken
                // in.
                foreach (Renderer part in model.GetComponentsInChildren<Renderer>(false))
                {
                    if (!part.enabled)
                    {
                        continue;
                    }
                    if (!any)
                    {
                        bounds = part.bounds;
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(part.bounds);
                    }
                }
                float away = any ? (bounds.center - checkBone.position).magnitude : 0f;
                float across = any ? bounds.size.magnitude : 0f;
                // The box must lie within 4 units of the bone and measure between 0.05 and 12
                // along its diagonal. A box centred 0.3 from the bone and 1.2 across passes, and
                // is logged with its details.
                if (!any)
                {
                    wrong = "nothing of it drawn";
                }
                else if (away > 4f || across > 12f || across < 0.05f)
                {
                    wrong = string.Format("{0:0.0} from the hand, {1:0.00} across", away, across);
                }
                else
                {
                    Plugin.Log.LogInfo(string.Format("variant guns: {0} in the hand ({1:0.00} from it, {2:0.00} across): {3}",
                        model.name, away, across, Detail(model)));
                }
            }
            if (wrong == null)
            {
                return;
            }

            Plugin.Log.LogWarning("variant guns: " + model.name + " came out wrong (" + wrong + "); the plain gun instead");
            // The failing key is recorded and its model destroyed, then key is emptied so that
            // calling Show with the same values counts as a change. Show then finds the stored
            // null and turns the plain gun back on.
            string wrongKey = key;
            failed.Add(wrongKey);
            models[wrongKey] = null;
            UnityEngine.Object.Destroy(model);
            key = "";
            string[] parts = wrongKey.Split('|');
            Show(byte.Parse(parts[0]), bool.Parse(parts[1]), int.Parse(parts[2]));
        }

        private static string Detail(GameObject model)
        {
            // One block is reused for every renderer; each GetPropertyBlock call overwrites it
            // with that renderer's values.
            StringBuilder text = new StringBuilder();
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            // Each enabled renderer gets one bracketed entry: name, whether inactive, whether
            // seen, layer and bounds size. Skinned ones add their bone count. Then come each
            // material with its keywords and render queue, and then any of three colours set on
            // the property block.
            foreach (Renderer part in model.GetComponentsInChildren<Renderer>(true))
            {
                if (!part.enabled)
                {
                    continue;
                }
                part.GetPropertyBlock(block);
                text.Append(part.name).Append('[')
                    .Append(part.gameObject.activeInHierarchy ? "" : "inactive,")
                    .Append(part.isVisible ? "seen" : "unseen")
                    .Append(",L").Append(part.gameObject.layer)
                    .Append(',').Append(part.bounds.size.magnitude.ToString("0.00"));
                if (part is SkinnedMeshRenderer skinned)
                {
                    text.Append(",bones ").Append(skinned.bones != null ? skinned.bones.Length : 0)
                        .Append(skinned.sharedMesh != null ? "" : ",no mesh");
                }
                foreach (Material material in part.sharedMaterials)
                {
                    if (material == null)
                    {
                        text.Append(",null");
                    }
                    else
                    {
                        // The suffix that WorldLit gives its copies is shortened to a tilde to
                        // keep the log line short.
                        text.Append(',').Append(material.name.Replace(" (Torrara, lit as the level)", "~"))
                            .Append('<').Append(string.Join("+", material.shaderKeywords))
                            .Append(" q").Append(material.renderQueue).Append('>');
                    }
                }
                if (block.HasColor("_Color"))
                {
                    text.Append(" _Color=").Append(block.GetColor("_Color"));
                }
                if (block.HasColor("_EmissiveColor"))
                {
                    text.Append(" _Em=").Append(block.GetColor("_EmissiveColor"));
                }
                if (block.HasColor("_CustomColor1"))
                {
                    text.Append(" _C1=").Append(block.GetColor("_CustomColor1"));
                }
                text.Append("] ");
            }
            return text.ToString();
        }

        internal static Material[] WorldLit(Material[] mats)
        {
            if (mats == null)
            {
                return null;
            }
            // A new array is returned, so the caller's array is left unchanged; a null entry stays
            // null.
            Material[] lit = new Material[mats.Length];
            for (int i = 0; i < mats.Length; i++)
            {
                lit[i] = WorldLit(mats[i]);
            }
            return lit;
        }

        // the first person materials are vertex lit; a copy lit the way the level is, made once per material
        private static Material WorldLit(Material m)
        {
            // Materials without vertex lighting are returned as they are; only the vertex lit ones
            // are copied.
            if (m == null || !m.IsKeywordEnabled("VERTEX_LIGHTING"))
            {
                return m;
            }
            // Copies are cached per source material in a static map shared by all instances. A
            // cached copy that Unity has destroyed compares equal to null, so it is made again.
            if (worldLit.TryGetValue(m, out Material known) && known != null)
            {
                return known;
            }
            Material lit = new Material(m) { name = m.name + " (Torrara, lit as the level)" };
            lit.DisableKeyword("VERTEX_LIGHTING");
            if (lit.HasProperty("_VertexLighting"))
            {
                lit.SetFloat("_VertexLighting", 0f);
            }
            worldLit[m] = lit;
            return lit;
        }

        public void Destroy()
        {
            // A variant of -1 always gives the empty key. This call therefore hides every model
            // and turns the plain renderers back on before the models are destroyed.
            Show(RemotePlayers.WeaponNone, false, -1);
            foreach (GameObject model in models.Values)
            {
                if (model != null)
                {
                    UnityEngine.Object.Destroy(model);
                }
            }
            // failed and the world-lit cache are static and outlive this object, so keys that
            // failed stay failed.
            models.Clear();
        }

        private static GameObject Prefab(int weapon, bool alt, int variant)
        {
            // Without a GunSetter instance there is nothing to load from, and null is returned.
            GunSetter setter = MonoSingleton.GetInstance(typeof(GunSetter)) as GunSetter;
            if (setter == null)
            {
                return null;
            }
            AssetReference[][] variants;
            // Each weapon constant maps to its three variants in order, so variant 0 to 2 picks
            // one; Show has already kept variant within that range. Any other weapon gives null.
            switch (weapon)
            {
                case RemotePlayers.WeaponRevolver:
                    variants = new AssetReference[][] { setter.revolverPierce, setter.revolverRicochet, setter.revolverTwirl };
                    break;
                case RemotePlayers.WeaponShotgun:
                    variants = new AssetReference[][] { setter.shotgunGrenade, setter.shotgunPump, setter.shotgunRed };
                    break;
                case RemotePlayers.WeaponNailgun:
                    variants = new AssetReference[][] { setter.nailMagnet, setter.nailOverheat, setter.nailRed };
                    break;
                case RemotePlayers.WeaponRailcannon:
                    variants = new AssetReference[][] { setter.railCannon, setter.railHarpoon, setter.railMalicious };
                    break;
                case RemotePlayers.WeaponRocket:
                    variants = new AssetReference[][] { setter.rocketBlue, setter.rocketGreen, setter.rocketRed };
                    break;
                default:
                    return null;
            }
            AssetReference[] refs = variants[variant];
            // Within a variant, entry 0 is the main gun and entry 1 the alternate one.
            int index = alt ? 1 : 0;
            if (refs == null || refs.Length <= index || refs[index] == null || !refs[index].RuntimeKeyIsValid())
            {
                return null;
            }
            return AssetHelper.LoadPrefab(refs[index]);
        }

        private GameObject Make(int weapon, bool alt, int variant, GameObject holder, string want)
        {
            // The copy is made under an inactive root, so it stays inactive in the hierarchy while
            // it is stripped. The root is destroyed in finally. On success the copy has already
            // been moved onto the gun's bone and survives; on failure it is destroyed along with
            // the root.
            GameObject root = new GameObject("Torrara variant gun (being made)");
            root.SetActive(false);
            try
            {
                GameObject prefab = Prefab(weapon, alt, variant);
                if (prefab == null)
                {
                    throw new Exception("ULTRAKILL has no prefab for it here");
                }
                GameObject copy = UnityEngine.Object.Instantiate(prefab, root.transform, false);
                copy.name = prefab.name + " (Torrara third person)";

                // Canvases are removed at once with DestroyImmediate, so the renderer searches
                // below no longer see them.
                foreach (Canvas canvas in copy.GetComponentsInChildren<Canvas>(true))
                {
                    if (canvas != null)
                    {
                        UnityEngine.Object.DestroyImmediate(canvas.gameObject);
                    }
                }

                // only the gun's own coloured parts and a few known extras are drawn
                HashSet<Renderer> keep = new HashSet<Renderer>();
                // Only two kinds of mesh renderer are kept: those on objects with a
                // GunColorGetter, and those named in ExtraParts. Every other renderer in the copy
                // is switched off further down.
                foreach (GunColorGetter getter in copy.GetComponentsInChildren<GunColorGetter>(true))
                {
                    Renderer renderer = getter.GetComponent<Renderer>();
                    if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                    {
                        keep.Add(renderer);
                    }
                }
                foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
                {
                    if ((renderer is MeshRenderer || renderer is SkinnedMeshRenderer) && ExtraParts.Contains(renderer.name))
                    {
                        keep.Add(renderer);
                    }
                }

                // a bone the copy shares with the third person gun, by name
                Transform ourBone = null;
                Transform theirBone = null;
                List<SkinnedMeshRenderer> theirs = new List<SkinnedMeshRenderer>();
                // Skinned renderers of the plain gun, leaving out earlier copies parented under
                // it; Ours recognises those by the name suffix set above.
                foreach (SkinnedMeshRenderer skinned in holder.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (!Ours(skinned.transform))
                    {
                        theirs.Add(skinned);
                    }
                }
                // First try: look for a kept skinned renderer and one of the plain gun's with the
                // same name and bone count. The pair's first bone index where both bones share a
                // name gives the match.
                foreach (Renderer kept in keep)
                {
                    if (!(kept is SkinnedMeshRenderer skinned))
                    {
                        continue;
                    }
                    foreach (SkinnedMeshRenderer other in theirs)
                    {
                        if (other.name != skinned.name || other.bones == null || skinned.bones == null || other.bones.Length != skinned.bones.Length)
                        {
                            continue;
                        }
                        for (int bone = 0; bone < skinned.bones.Length && ourBone == null; bone++)
                        {
                            if (skinned.bones[bone] != null && other.bones[bone] != null && skinned.bones[bone].name == other.bones[bone].name)
                            {
                                ourBone = skinned.bones[bone];
                                theirBone = other.bones[bone];
                            }
                        }
                        if (ourBone != null)
                        {
                            break;
                        }
                    }
                    if (ourBone != null)
                    {
                        break;
                    }
                }
                // Fallback: use the first kept skinned renderer whose root bone, or failing that
                // its own transform, has a namesake anywhere in the plain gun.
                if (ourBone == null)
                {
                    foreach (Renderer kept in keep)
                    {
                        if (!(kept is SkinnedMeshRenderer skinned))
                        {
                            continue;
                        }
                        foreach (Transform candidate in new Transform[] { skinned.rootBone, skinned.transform })
                        {
                            Transform found = candidate != null ? FindIn(holder.transform, candidate.name) : null;
                            if (found != null && ourBone == null)
                            {
                                ourBone = candidate;
                                theirBone = found;
                            }
                        }
                    }
                }
                if (ourBone == null)
                {
                    throw new Exception("no bone of it matches the third-person gun's");
                }

                // Where the copy sits in the frame of its own bone. Giving it the same local
                // transform under the matching bone of the plain gun puts it in the same place in
                // the hand.
                Matrix4x4 toBone = ourBone.worldToLocalMatrix * copy.transform.localToWorldMatrix;

                // Only parts whose renderer is kept remain, and both their plain and coloured
                // materials become world-lit copies.
                List<Skins.Part> parts = Skins.Collect(copy);
                parts.RemoveAll(part => !keep.Contains(part.R));
                foreach (Skins.Part part in parts)
                {
                    part.Default = WorldLit(part.Default);
                    part.Colored = WorldLit(part.Colored);
                }

                // Particles are stopped and cleared with emission turned off, so the copy gives
                // off no effects.
                foreach (ParticleSystem particles in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.EmissionModule emission = particles.emission;
                    emission.enabled = false;
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                V1Body.Strip(copy);
                foreach (Animator animator in copy.GetComponentsInChildren<Animator>(true))
                {
                    UnityEngine.Object.DestroyImmediate(animator);
                }

                List<string> names = new List<string>();
                foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
                {
                    if (!keep.Contains(renderer))
                    {
                        renderer.enabled = false;
                        continue;
                    }
                    // Every parent of a kept renderer, up to the copy, is switched on, since a
                    // prefab may leave some of them off.
                    for (Transform t = renderer.transform; t != null && t != copy.transform; t = t.parent)
                    {
                        t.gameObject.SetActive(true);
                    }
                    renderer.enabled = true;
                    renderer.forceRenderingOff = false;
                    renderer.sharedMaterials = WorldLit(renderer.sharedMaterials);
                    renderer.shadowCastingMode = ShadowCastingMode.On;
                    if (renderer is SkinnedMeshRenderer skinned)
                    {
                        // The skinned mesh is then updated, and its bounds recomputed, even while
                        // it is off screen.
                        skinned.updateWhenOffscreen = true;
                    }
                    names.Add(renderer.name);
                }
                foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
                {
                    // Every object in the copy goes to the default layer.
                    t.gameObject.layer = 0;
                }

                // stood on the third person gun's bone the way it stood on its own
                Transform placed = copy.transform;
                // The local matrix is split into parts: column 3 is the position, columns 1 and 2
                // fix the rotation, and each column's length is a scale. A negative triple product
                // means the matrix mirrors, so the x scale is negated. For x (-1,0,0), y (0,1,0)
                // and z (0,0,1), Cross(y, z) is (1,0,0), the dot product is -1, and scaleX is -1.
                placed.SetParent(theirBone, false);
                Vector3 x = toBone.GetColumn(0);
                Vector3 y = toBone.GetColumn(1);
                Vector3 z = toBone.GetColumn(2);
                placed.localPosition = toBone.GetColumn(3);
                placed.localRotation = Quaternion.LookRotation(z, y);
                float scaleX = Vector3.Dot(Vector3.Cross(y, z), x) < 0f ? -x.magnitude : x.magnitude;
                placed.localScale = new Vector3(scaleX, y.magnitude, z.magnitude);

                Made = parts;
                // logged is static, so this long description is written once per prefab name
                // across all instances.
                if (logged.Add(prefab.name))
                {
                    List<string> materials = new List<string>();
                    foreach (Renderer kept in keep)
                    {
                        foreach (Material material in kept.sharedMaterials)
                        {
                            if (material != null)
                            {
                                materials.Add(material.name + " <" + material.shader.name + ">");
                            }
                        }
                    }
                    Plugin.Log.LogInfo("variant guns: their own model (" + prefab.name + ": " + string.Join(", ", names)
                        + ", on " + theirBone.name + (scaleX < 0f ? ", mirrored" : "") + "; " + string.Join(", ", materials) + ")");
                }
                return copy;
            }
            catch (Exception e)
            {
                // Any failure, such as a missing prefab or no matching bone, marks the key failed
                // for every instance.
                failed.Add(want);
                Plugin.Log.LogWarning(string.Format("variant guns: none of its own for weapon {0}{1}, variant {2} ({3}); coloured instead",
                    weapon, alt ? " (alternate)" : "", variant, e.Message));
                return null;
            }
            finally
            {
                UnityEngine.Object.Destroy(root);
            }
        }

        /// <summary>
        /// True when t or any of its parents carries the suffix that Make gives its copies.
        /// </summary>
        private static bool Ours(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                if (t.name.EndsWith("(Torrara third person)", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        private static Transform FindIn(Transform root, string name)
        {
            // GetComponentsInChildren includes root itself and inactive objects; the first match
            // outside a copy is returned.
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == name && !Ours(child))
                {
                    return child;
                }
            }
            return null;
        }

        private static readonly HashSet<string> failed = new HashSet<string>();
        private static readonly HashSet<string> logged = new HashSet<string>();
        /// <summary>
        /// Renderer names that Make keeps even without a GunColorGetter.
        /// </summary>
        private static readonly HashSet<string> ExtraParts = new HashSet<string>() { "Chainsaw", "Chainsaw_Blade", "Spear", "Blade (1)" };
        private static readonly Dictionary<Material, Material> worldLit = new Dictionary<Material, Material>();
    }
}
