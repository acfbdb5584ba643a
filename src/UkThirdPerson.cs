/*
 * Runs a toggleable third-person view for the player. Frame polls a key, steps through the three
 * modes and calls Start or Stop when the view should switch on or off. While the view is on, Frame
 * keeps V1's body drawn, hides the first-person weapons, shows the game's classic HUD and its
 * railcannon meter, and puts the equipped gun on the body. Place moves and narrows the main camera
 * and saves the field of view it replaced; a prefix on CameraController.LateUpdate puts that saved
 * value back, so each Place narrows again from the game's own value. Stop and HideBody undo the
 * changes that the static lists recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace Torrara
{
    // A shoulder camera, for walking around watching V1.
    // A key (F5 by default) cycles through three modes:
    //  1. off — the ordinary first-person view;
    //  2. from behind — over your shoulder, looking the way you look;
    //  3. from the front — turned around, looking at yourself.
    //
    // The main camera stays, and is raised and backed off instead
    // (pulled in where a sphere cast hits something on the way); the
    // look direction (cc.rotationX) still aims it. The view is matched
    // narrower, so the world doesn't look bigger. While the body's
    // LateUpdate runs in the front mode, the camera is turned back to
    // the look direction, so the body faces where the player looks.
    [HarmonyPatch]
    internal static class UkThirdPerson
    {
        /// <summary>
        /// Scales the tangent of half the field of view. For example, 90° gives tan 45° = 1, times
        /// 0.6 is 0.6, and 2·atan(0.6) ≈ 61.9°.
        /// </summary>
        private const float Narrow = 0.6f;
        /// <summary>
        /// World units from the raised pivot to the wanted camera position, along the look axis.
        /// </summary>
        private const float Distance = 5.833333f;
        /// <summary>
        /// Height added to the wanted position only; the sphere cast still starts at the unraised
        /// pivot.
        /// </summary>
        private const float Raise = 0.5f;

        /// <summary>
        /// Found lazily under the main camera by the name "Virtual Camera", and narrowed only when
        /// its field of view matches the main camera's.
        /// </summary>
        private static Camera virtualCam;
        /// <summary>
        /// Bit mask of layers 6, 7, 8, 24 and 26 that stop the camera's sphere cast; triggers are
        /// ignored separately.
        /// </summary>
        private const int CameraBlockers = 1 << 6 | 1 << 7 | 1 << 8 | 1 << 24 | 1 << 26;

        /// <summary>
        /// 0 is off, 1 is from behind, 2 is from the front; only Frame changes it, and LevelChanged
        /// keeps it.
        /// </summary>
        private static int mode;
        /// <summary>
        /// True between Start and Stop; it can differ from mode != 0 while the conditions in Frame
        /// fail.
        /// </summary>
        private static bool on;
        private static CameraController cc;
        private static Transform body;
        /// <summary>
        /// Counts down in unscaled time, so rescans continue while the time scale is zero.
        /// </summary>
        private static float viewmodelAt;
        private static VariantGuns ownGuns;
        private static PlayerAnimations ownFor;
        /// <summary>
        /// Set once the classic meter images have been searched for; RestoreHud clears it.
        /// </summary>
        private static bool chargeLooked;
        public static bool On => on;

        // Drive the mode from Plugin's Update — a game class's own
        // Update can return on a condition we can't see from here.
        public static void Frame(
            bool ultrakillMode, bool inGame, bool paused,
            CameraController camera)
        {
            // Pressed comes last, so the && short-circuit skips polling the keyboard whenever
            // another condition fails.
            if (ultrakillMode && inGame && !paused
                && !Spectate.Active && !ReplayPlayer.Active
                && !Typing.Active && !MinosMode.IAmMinos
                && Pressed())
            {
                // Wraps around: 2 becomes (2+1)%3 = 0, so the view turns off.
                mode = (mode + 1) % 3;
                Plugin.Log.LogInfo("third person: "
                    + (mode == 0 ? "off" : mode == 1 ? "from behind" : "from the front"));
            }

            // Pausing is not part of this test, so a paused game keeps the view; the key just
            // can't change it.
            bool want = mode != 0 && ultrakillMode && inGame
                && camera != null && camera.cam != null && !MinosMode.IAmMinos;
            // Start and Stop run only on transitions, so the restore lists are filled once per
            // session of the view.
            if (want && !on) Start(camera);
            else if (!want && on) Stop();

            if (on)
            {
                cc = camera;
                // Retried each frame, because ShowBody does nothing when no PlayerAnimations
                // exists yet.
                if (body == null) ShowBody();
                // viewmodelAt is 0 after load, so the first frame with the view on rescans at
                // once.
                if ((viewmodelAt -= Time.unscaledDeltaTime) <= 0f)
                {
                    // Rescans once a second, because the weapons can be
                    // regenerated after the view was first hidden.
                    viewmodelAt = 1f;
                    HideViewmodel();
                    // The HUD search repeats only while no classic HUD has been found.
                    if (classicShown.Count == 0) ShowClassicHud();
                }
                ClassicCharge();
                OwnGuns();
            }
        }

        // The game's own equipped weapon, held by V1's body, in the skin the player has chosen.
        private static void OwnGuns()
        {
            try
            {
                var pa = MonoSingleton.GetInstance(typeof(PlayerAnimations)) as PlayerAnimations;
                if (pa == null) return;
                // Missing arrays become empty, so the index checks in the loop below hold.
                var ws = V1Body.weaponsOf(pa) ?? new GameObject[0];
                var alt = V1Body.altWeaponsOf(pa) ?? new GameObject[0];
                // Rebuilds the gun display when the body instance changes, or after a failure set
                // ownGuns to null.
                if (pa != ownFor || ownGuns == null)
                {
                    ownGuns?.Destroy();
                    ownFor = pa;
                    ownGuns = new VariantGuns(ws, alt);
                }
                byte slot = RemotePlayers.WeaponNone;
                bool alternate = false;
                // Scans slots 0 to 4. The last active weapon wins, and an active alternate at an
                // index overrides a primary at that index. With nothing active, slot stays
                // WeaponNone.
                for (int i = 0; i < 5; i++)
                {
                    if (i < ws.Length && ws[i] != null && ws[i].activeSelf) slot = (byte)i;
                    if (i < alt.Length && alt[i] != null && alt[i].activeSelf) { slot = (byte)i; alternate = true; }
                }
                int va = Skins.CurrentVariant();
                // Paint runs only when Show returns true, and uses the player's own profile and
                // the current variant.
                if (ownGuns.Show(slot, alternate, va))
                    Skins.Paint(ownGuns.Made, Profiles.Mine, slot, alternate, va);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    "third person: couldn't show the gun's variant (" + e.Message + ")");
                // Clearing ownGuns makes the next frame build a fresh VariantGuns.
                ownGuns = null;
            }
        }

        private static void ClassicCharge()
        {
            // The pattern matches bind rc and wc, so the code below runs only with a classic HUD
            // shown and both singletons present.
            if (classicShown.Count == 0
                || MonoSingleton.GetInstance(typeof(RailcannonMeter)) is not RailcannonMeter rc
                || MonoSingleton.GetInstance(typeof(WeaponCharges)) is not WeaponCharges wc)
                return;
            if (!chargeLooked)
            {
                // Set before searching, so an empty result is not searched again until RestoreHud.
                chargeLooked = true;
                classicCharge.Clear();
                var panels = rc.altHudPanels ?? new GameObject[0];
                var own = new HashSet<Image>(rc.meters ?? new Image[0]);
                var listed = new StringBuilder();
                foreach (var cv in classicShown)
                {
                    if (cv == null) continue;
                    // Takes Filled images, including inactive ones, that sit under one of
                    // rc.altHudPanels, belong to rc.meters, or are rc.colorlessMeter.
                    foreach (var im in cv.GetComponentsInChildren<Image>(true))
                        if (im.type == Image.Type.Filled
                            && (panels.Any(p => p != null && im.transform.IsChildOf(p.transform))
                                || own.Contains(im) || im == rc.colorlessMeter))
                        {
                            classicCharge.Add(im);
                            listed.Append(" " + im.name
                                + (own.Contains(im) || im == rc.colorlessMeter
                                    ? " (ULTRAKILL's own)" : ""));
                        }
                }
                Plugin.Log.LogInfo("third person: the classic HUD's charge meter:"
                    + (listed.Length > 0 ? listed.ToString() : " none found"));
            }
            float charge = wc.raicharge;
            var cb = MonoSingleton.GetInstance(typeof(ColorBlindSettings)) as ColorBlindSettings;
            foreach (var im in classicCharge)
                if (im != null)
                {
                    // Full at a charge of 4: for example, a charge of 2 gives 0.5, and 5 is
                    // clamped to 1.
                    im.fillAmount = Mathf.Clamp01(charge / 4f);
                    // The full colour needs a charge strictly above 4, so at exactly 4 the bar is
                    // full but still charging-coloured. The colourless meter keeps its own colour.
                    if (cb != null && im != rc.colorlessMeter) im.color = cb.GetHudColor(
                        charge > 4f ? HudColorType.railcannonFull : HudColorType.railcannonCharging);
                }
        }

        private static bool IsClassicHud(Component c)
        {
            // Includes HudControllers on the component's own object and on inactive ancestors.
            foreach (var hud in c.GetComponentsInParent<HudController>(true))
                if (hud.altHud) return true;
            return false;
        }

        private static void ShowClassicHud()
        {
            var prefs = MonoSingleton.GetInstance(typeof(PrefsManager)) as PrefsManager;
            // hudType 3 selects the colourless classic HUD; without a PrefsManager the value is
            // taken as 1, so the coloured one is chosen.
            bool colorless = (prefs is not null ? prefs.GetInt("hudType", 0) : 1) == 3;
            foreach (var hud in UnityEngine.Object.FindObjectsOfType<HudController>(true))
            {
                if (hud == null || !hud.altHud || hud.colorless != colorless) continue;
                // Skips HUDs with no child and HUDs already shown.
                if (hud.transform.childCount == 0 || classicShown.Contains(hud)) continue;
                // The first child is treated as the HUD's canvas and activated if it is off.
                var canvas = hud.transform.GetChild(0).gameObject;
                classicShown.Add(hud);
                if (!canvas.activeSelf) canvas.SetActive(true);
                // HashSet.Add is false for a name seen before, and extraLogged is never cleared
                // here, so each message is logged once per run.
                if (extraLogged.Add("classic " + hud.name))
                {
                    var any = hud.GetComponentInParent<Canvas>() ?? canvas.GetComponentInChildren<Canvas>(true);
                    Plugin.Log.LogInfo("third person: ULTRAKILL's classic HUD shown (" + hud.name + ", "
                        + (any != null ? any.renderMode.ToString() : "no canvas") + ")");
                }
            }
        }

        private static void RestoreHud()
        {
            // Each shown HUD gets the game's own CheckSituation call, and destroyed HUDs are
            // skipped.
            foreach (var hud in classicShown)
                if (hud != null) hud.CheckSituation();
            classicShown.Clear();
            classicCharge.Clear();
            chargeLooked = false;
        }

        /// <summary>
        /// Stops first, while the old references still point at live objects, then drops everything
        /// cached. Because mode is kept, Frame starts the view again in the new level.
        /// </summary>
        public static void LevelChanged()
        {
            if (on) Stop();
            body = null;
            virtualCam = null;
            // -1 marks that no field of view is saved.
            fovBefore = virtualFovBefore = -1f;
            bodyLayers.Clear();
            bodyRenderers.Clear();
            hiddenViewmodel.Clear();
            hiddenCanvases.Clear();
        }

        public static bool KeyPressed() => !Typing.Active && Pressed();

        public static string KeyName()
        {
            // Called only to resolve key from the setting before it is printed.
            Pressed();
            return key.ToString().ToUpperInvariant();
        }

        internal static bool Pressed()
        {
            // Resolved once from the setting, case-insensitively; later changes to the setting
            // aren't read while key is not None.
            if (key == Key.None
                && (!Enum.TryParse(Plugin.ThirdPersonKey.Value, true, out key)
                    || key == Key.None))
                key = Key.F5;                   // bad binding → default
            // Any enabled keyboard counts.
            foreach (var dev in InputSystem.devices)
                if (dev is Keyboard kb && dev.enabled)
                {
                    var k = kb[key];
                    if (k != null && k.wasPressedThisFrame) return true;
                }
            return false;
        }

        private static void Start(CameraController camera)
        {
            on = true;
            cc = camera;
            ShowBody();
            HideViewmodel();
            ShowClassicHud();
        }

        private static void Stop()
        {
            on = false;
            ownGuns?.Show(byte.MaxValue, false, -1);
            // The field of view is restored before the camera goes back to its first-person
            // position.
            RestoreFov();
            if (cc != null)
            {
                cc.transform.localPosition = cc.defaultPos;
                // Puts the camera back at defaultPos and lets the controller reapply its own
                // rotations.
                cc.ApplyRotations(false);
            }
            HideBody();
            // forceRenderingOff was the only thing changed on these renderers, so clearing it
            // restores them.
            foreach (var r in hiddenViewmodel)
                if (r != null) r.forceRenderingOff = false;
            hiddenViewmodel.Clear();
            foreach (var c in hiddenCanvases)
                if (c != null) c.enabled = true;
            hiddenCanvases.Clear();
            RestoreHud();
        }

        public static void Place()
        {
            if (!on || cc == null || cc.transform.parent == null) return;
            var t = cc.transform;
            // The pivot is the camera's first-person position, turned into world space through the
            // parent.
            Vector3 pivot = t.parent.localToWorldMatrix.MultiplyPoint3x4(cc.defaultPos);
            Quaternion look = Look();
            Vector3 forward = look * Vector3.forward;
            // In front mode the camera goes ahead along the look direction instead of behind it.
            Vector3 away = mode == 2 ? forward : -forward;
            Vector3 raised = pivot + Vector3.up * Raise;
            Vector3 wanted = raised + away * Distance;
            // Looking level and from behind, the ray is 0.5 up and 5.833 back, about 5.855 long.
            Vector3 ray = wanted - pivot;
            // With a 0.3 radius, a hit at 2 units puts the camera at 1.9; Max keeps it from
            // passing behind the pivot.
            if (Physics.SphereCast(pivot, 0.3f, ray.normalized, out RaycastHit hit, ray.magnitude,
                    CameraBlockers, QueryTriggerInteraction.Ignore))
                t.position = pivot + ray.normalized * Mathf.Max(0f, hit.distance - 0.1f);
            else
                t.position = wanted;
            // In front mode the camera faces back toward the player, keeping the look direction's
            // up.
            t.rotation = mode == 2 ? Quaternion.LookRotation(-forward, look * Vector3.up) : look;

            // Narrows once per restore: fovBefore is -1 only after RestoreFov, or before the first
            // Place.
            if (fovBefore < 0f && cc.cam != null)
            {
                fovBefore = cc.cam.fieldOfView;
                float narrowed = 2f * Mathf.Rad2Deg
                    * Mathf.Atan(Mathf.Tan(fovBefore * 0.5f * Mathf.Deg2Rad) * Narrow);
                cc.cam.fieldOfView = narrowed;
                if (virtualCam == null)
                {
                    var vt = cc.cam.transform.Find("Virtual Camera");
                    virtualCam = vt != null ? vt.GetComponent<Camera>() : null;
                }
                // The 0.01 tolerance narrows the virtual camera only when it shares the main
                // camera's original value.
                if (virtualCam != null && Mathf.Abs(virtualCam.fieldOfView - fovBefore) < 0.01f)
                {
                    virtualFovBefore = virtualCam.fieldOfView;
                    virtualCam.fieldOfView = narrowed;
                }
            }
        }

        [HarmonyPatch(typeof(CameraController), "LateUpdate")]
        [HarmonyPrefix]
        private static void CameraBefore()
        {
            // The game's LateUpdate then sees and sets its own field of view, and the next Place
            // narrows from that.
            RestoreFov();
        }

        private static void RestoreFov()
        {
            // Each value is restored only if it was saved, and both flags are cleared afterwards.
            if (fovBefore >= 0f && cc != null && cc.cam != null)
                cc.cam.fieldOfView = fovBefore;
            if (virtualFovBefore >= 0f && virtualCam != null)
                virtualCam.fieldOfView = virtualFovBefore;
            fovBefore = -1f;
            virtualFovBefore = -1f;
        }

        private static Quaternion Look()
        {
            // Parent rotation with pitch applied about local right; rotationX is negated before
            // use.
            return cc.transform.parent.rotation * Quaternion.AngleAxis(-cc.rotationX, Vector3.right);
        }

        [HarmonyPatch(typeof(PlayerAnimations), "LateUpdate")]
        [HarmonyPrefix]
        private static void BodyBefore(out Quaternion? __state)
        {
            // The rotation is swapped only in front mode, so the body aims where the player looks,
            // not at the camera.
            __state = null;
            if (on && mode == 2 && cc != null && cc.transform.parent != null)
            {
                __state = cc.transform.rotation;
                cc.transform.rotation = Look();
            }
        }

        [HarmonyPatch(typeof(PlayerAnimations), "LateUpdate")]
        [HarmonyPostfix]
        private static void BodyAfter(PlayerAnimations __instance, Quaternion? __state)
        {
            // Puts back the camera rotation that the prefix saved; V1Motion runs after every body
            // LateUpdate while the view is on.
            if (__state.HasValue && cc != null)
                cc.transform.rotation = __state.Value;
            if (on)
                V1Motion.Apply(__instance);
        }

        private static void ShowBody()
        {
            var pa = MonoSingleton.GetInstance(typeof(PlayerAnimations)) as PlayerAnimations;
            if (pa == null) return;
            body = pa.transform;
            // Originals are recorded before anything changes, so HideBody can restore them.
            bodyLayers.Clear();
            bodyRenderers.Clear();
            // With no camera the mask is -1, so no renderer counts as culled and no layer moves.
            int mask = cc != null && cc.cam != null ? cc.cam.cullingMask : -1;
            var listed = new StringBuilder();
            foreach (var r in body.GetComponentsInChildren<Renderer>(true))
            {
                listed.Append(string.Format(" {0}[{1}{2},{3}{4}]", r.name, r.enabled ? "" : "off,",
                    r.shadowCastingMode, r.gameObject.layer,
                    r.gameObject.activeInHierarchy ? "" : ",inactive"));
                bodyRenderers.Add((r, r.shadowCastingMode, r.enabled));
                // Shadow-only parts become visible as well as casting shadows.
                if (r.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                    r.shadowCastingMode = ShadowCastingMode.On;
                var go = r.gameObject;
                // Parts on layers the camera culls move to layer 0, and their old layer is kept in
                // bodyLayers.
                if ((mask & 1 << go.layer) == 0)
                {
                    bodyLayers.Add((go.transform, go.layer));
                    go.layer = 0;
                }
            }
            // Visible if any recorded renderer is enabled and active in the hierarchy.
            bool visible = false;
            foreach (var entry in bodyRenderers)
            {
                var r = entry.Item1;
                visible |= r.enabled && r.gameObject.activeInHierarchy
                    && r.shadowCastingMode != ShadowCastingMode.ShadowsOnly;
            }
            // Otherwise the active skinned meshes are forced on; they are also in bodyRenderers,
            // so HideBody switches them back.
            if (!visible)
                foreach (var smr in body.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                {
                    smr.enabled = true;
                    smr.shadowCastingMode = ShadowCastingMode.On;
                }
            Plugin.Log.LogInfo(string.Format("third person: V1's body{0}:{1}",
                visible ? "" : " (kept off: its skinned meshes shown)", listed));
        }

        private static void HideBody()
        {
            // Restores the saved layers, shadow modes and enabled flags, skipping destroyed
            // objects.
            foreach (var (t, layer) in bodyLayers)
                if (t != null) t.gameObject.layer = layer;
            foreach (var (r, shadows, enabled) in bodyRenderers)
                if (r != null)
                {
                    r.shadowCastingMode = shadows;
                    r.enabled = enabled;
                }
            bodyLayers.Clear();
            bodyRenderers.Clear();
            body = null;
        }

        private static void HideCanvas(Canvas c)
        {
            // Disabled canvases are left alone, so Stop never enables one that was off.
            if (c == null || !c.enabled) return;
            if (body != null && c.transform.IsChildOf(body)) return;
            // Classic HUD canvases are kept, and the HashSet stops a canvas from being recorded
            // twice.
            if (!IsClassicHud(c) && hiddenCanvases.Add(c))
            {
                c.enabled = false;
                if (extraLogged.Add("canvas " + c.name))
                    Plugin.Log.LogInfo(string.Format("third person: hid the gun's {0} (canvas, layer {1})",
                        c.name, c.gameObject.layer));
            }
        }

        private static void HideViewmodel()
        {
            // Gathers the first-person weapon objects: GunControl's slots, FistControl's
            // spawnedArms and every DualWield object.
            var viewmodel = new List<GameObject>();
            var gc = MonoSingleton.GetInstance(typeof(GunControl)) as GunControl;
            if (gc is not null && gc.slots != null)
                foreach (var slot in gc.slots)
                    if (slot != null) viewmodel.AddRange(slot);
            var fc = MonoSingleton.GetInstance(typeof(FistControl)) as FistControl;
            if (fc is not null)
            {
                var spawned = spawnedArms(fc);
                if (spawned != null) viewmodel.AddRange(spawned);
            }
            foreach (var dw in UnityEngine.Object.FindObjectsOfType<DualWield>())
                viewmodel.Add(dw.gameObject);

            // Collects every layer that the weapons' renderers use.
            var layers = new HashSet<int>();
            foreach (var go in viewmodel)
                if (go != null)
                    foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                        layers.Add(r.gameObject.layer);
            foreach (var go in viewmodel)
                if (go != null)
                    foreach (var canvas in go.GetComponentsInChildren<Canvas>(true))
                        HideCanvas(canvas);
            // Dropping 0 and 5 stops the layer sweep below from hiding the camera's children on
            // those layers.
            layers.Remove(0);
            layers.Remove(5);

            if (cc != null && layers.Count > 0)
            {
                foreach (var r in cc.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers under a Canvas are skipped here; HideCanvas handles their canvas
                    // instead.
                    if (r == null || !layers.Contains(r.gameObject.layer)
                        || r.GetComponentInParent<Canvas>() != null) continue;
                    if (body != null && r.transform.IsChildOf(body)) continue;
                    if (hiddenViewmodel.Add(r))
                    {
                        r.forceRenderingOff = true;
                        if (extraLogged.Add(r.name))
                            Plugin.Log.LogInfo(string.Format("third person: hid {0} (layer {1}) from the camera too",
                                r.name, r.gameObject.layer));
                    }
                }
                foreach (var canvas in cc.GetComponentsInChildren<Canvas>(true))
                    if (canvas != null && layers.Contains(canvas.gameObject.layer))
                        HideCanvas(canvas);
            }

            // The weapons' own renderers are hidden whatever their layer, except any inside the
            // body.
            foreach (var go in viewmodel)
            {
                if (go == null) continue;
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    if (body != null && r.transform.IsChildOf(body)) continue;
                    if (hiddenViewmodel.Add(r))
                        r.forceRenderingOff = true;
                }
            }
        }

        private static float fovBefore = -1, virtualFovBefore = -1;
        /// <summary>
        /// Cached by Pressed after the first lookup.
        /// </summary>
        private static Key key = Key.None;
        private static readonly List<(Transform, int)> bodyLayers = new();
        private static readonly List<(Renderer, ShadowCastingMode, bool)> bodyRenderers = new();
        /// <summary>
        /// Hidden through forceRenderingOff, so each renderer's enabled flag stays the game's.
        /// </summary>
        private static readonly HashSet<Renderer> hiddenViewmodel = new();
        private static readonly HashSet<string> extraLogged = new();
        private static readonly HashSet<Canvas> hiddenCanvases = new();
        /// <summary>
        /// Reads FistControl's spawnedArms field by name through Harmony's field access.
        /// </summary>
        private static readonly AccessTools.FieldRef<FistControl, List<GameObject>> spawnedArms =
            AccessTools.FieldRefAccess<FistControl, List<GameObject>>("spawnedArms");
        private static readonly List<HudController> classicShown = new();
        /// <summary>
        /// Filled images driven by ClassicCharge; refound after each RestoreHud.
        /// </summary>
        private static readonly List<Image> classicCharge = new();
    }
}
