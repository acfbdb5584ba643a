using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torrara;

// Post-processing for the game camera, toggled by a key (K by default), drawn with the shaders in an asset
// bundle next to the plugin: soft shade in corners, shadows from the sun (with soft edges), coloured light
// through glass, light shafts, god rays, haze with distance, water, bloom and colour grading. Dark places
// get a little brighter and softer. While the game is paused, a panel on the right sets it all.
internal static class ShaderPack
{
    // One of these per quality tier: which work it turns on and how big it is.
    private sealed class Tier
    {
        public string Name;
        public bool Ao;
        public bool Shadows, Vol, Coloured, Pcss, Water;
        public int ShadowSize, Taps, AoSamples, VolSteps, ColourSize, Reflections, CloudSteps;
        public float ShadowHalf, Soft, VolReach;
        public float[] Look;                          // its default look, in the sliders' order
        /// <summary>
        /// This is the light vector for tiers that don't set their own.
        /// </summary>
        public Vector4 Light = new Vector4(0.12f, 0.5f, 0.4f, 0f);
        public Vector4 Extras;
    }

    private const string BundleName = "torrara-shaders.bundle";
    private const string PostName = "Hidden/Torrara/Post";
    private const string SunDepthName = "Hidden/Torrara/SunDepth";
    private const string SunColorName = "Hidden/Torrara/SunColor";
    private const string WaterName = "Hidden/Torrara/Water";

    private static readonly Tier[] tiers = new[]
    {
        new Tier { Name = "Potato",
            Look = new[] { 0f, 0f, 0.6f, 0f, 0.15f, 0.8f, 1f, 1.15f, 1.25f, .5f, .25f, .30f } },
        new Tier { Name = "Low", Ao = true, AoSamples = 6, Shadows = true, ShadowSize = 1024, ShadowHalf = 40f, Taps = 4, Soft = 1f,
            Look = new[] { .7f, .7f, .7f, 0f, .2f, .9f, 1f, 1.2f, 1.3f, .6f, .3f, .35f } },
        new Tier { Name = "Standard", Ao = true, AoSamples = 8, Shadows = true, ShadowSize = 2048, ShadowHalf = 48f, Taps = 9, Soft = 1.5f,
            Vol = true, VolSteps = 12, VolReach = 48f, Water = true, Reflections = 12,
            Look = new[] { .85f, .8f, .8f, .8f, .2f, 1f, 1f, 1.2f, 1.35f, .65f, .3f, .35f } },
        new Tier { Name = "High", Ao = true, AoSamples = 10, Shadows = true, ShadowSize = 2048, ShadowHalf = 48f, Taps = 12, Soft = 1.5f,
            Vol = true, VolSteps = 16, VolReach = 64f, Coloured = true, ColourSize = 1024, Water = true, Reflections = 20,
            Light = new Vector4(0.18f, 0.52f, 0.45f, 0.5f), Extras = new Vector4(0, 0, 0.5f, 0.6f),
            Look = new[] { .9f, .85f, .9f, 1f, .25f, 1.05f, 1f, 1.15f, 1.3f, .6f, .3f, .5f } },
        new Tier { Name = "Very High", Ao = true, AoSamples = 12, Shadows = true, ShadowSize = 4096, ShadowHalf = 56f, Taps = 16, Soft = 2f, Pcss = true,
            Vol = true, VolSteps = 24, VolReach = 80f, Coloured = true, ColourSize = 2048, Water = true, Reflections = 28,
            Light = new Vector4(0.25f, 0.55f, 0.5f, 1f), Extras = new Vector4(0.45f, 0, 0.8f, 0.7f), CloudSteps = 12,
            Look = new[] { .95f, .9f, 1f, 1.1f, .18f, 1.1f, 1.05f, 1.15f, 1.3f, .6f, .3f, .75f } },
        new Tier { Name = "Ultra", Ao = true, AoSamples = 12, Shadows = true, ShadowSize = 4096, ShadowHalf = 64f, Taps = 24, Soft = 2f, Pcss = true,
            Vol = true, VolSteps = 32, VolReach = 96f, Coloured = true, ColourSize = 2048, Water = true, Reflections = 32,
            Light = new Vector4(0.32f, 0.58f, 0.55f, 1f), Extras = new Vector4(0.55f, 1f, 1f, 0.8f), CloudSteps = 16,
            Look = new[] { 1f, .95f, 1.1f, 1.1f, .15f, 1.15f, 1.1f, 1.18f, 1.3f, .6f, .3f, .85f } },
    };
    /// <summary>
    /// Index 3 is High, the same as the config's default. The tier order also sets the panel's
    /// grid.
    /// </summary>
    private static int tier = 3;                                    // from the config; the panel changes it live
    private static Tier T => tiers[tier];
    private static int TierOf(string name)
    {
        for (int i = 0; i < tiers.Length; i++)
            if (string.Equals(tiers[i].Name.Replace(" ", ""), (name ?? "").Replace(" ", ""), StringComparison.OrdinalIgnoreCase)) return i;
        return 3;
    }

    // The config, and the panel's sliders (each: its config entry, its label, the range and the value shown).
    internal static ConfigEntry<bool> Enabled;                      // the toggle key in the game turns the shaders on and off
    internal static ConfigEntry<string> Key;
    internal static ConfigEntry<string> Quality;                     // what's drawn: one of the tiers above
    internal static ConfigEntry<float> Bloom, Exposure, Saturation, Contrast, Warmth, Vignette, Filmic,
        Occlusion, Shadows, GodRays, Fog, LightShafts;               // the sliders start from these and are saved to them
    private static Setting bloom, exposure, saturation, contrast, warmth, vignette, filmic,
        occlusion, shadows, godRays, fog, lightShafts;
    private sealed class Setting
    {
        public ConfigEntry<float> Entry;
        public string Name;
        public float Min, Max;
        public float Value;
    }
    private static Setting[] settings;
    private static bool on;                                         // the toggle: draws the pass or not
    private static bool panelWasOpen, dirty;                        // saved to the config when the pause menu closes

    public static void Bind(ConfigFile cfg)
    {
        Enabled = cfg.Bind("Shaders", "Enabled", false, "Torrara's shaders on. K in the game turns them on and off; with the game paused, a panel on the right sets them.");
        Key = cfg.Bind("Shaders", "ToggleKey", "K", "Key that turns Torrara's shaders on and off (as Iris's K in Minecraft). A Unity Input System key name.");
        Quality = cfg.Bind("Shaders", "Quality", "High", "Potato, Low, Standard, High, Very High or Ultra: how much the shaders draw (shadow detail and softness, light shafts, coloured light through stained glass). Picking one in the panel also sets the sliders to its look.");
        tier = TierOf(Quality.Value);
        Occlusion = cfg.Bind("Shaders", "AmbientOcclusion", 0.85f, "Soft shade in corners and where things meet, 0 to 1.");
        Shadows = cfg.Bind("Shaders", "SunShadows", 0.8f, "Shadows from the sun, outdoors (things in the way of it, the far sides of things), 0 to 1.");
        GodRays = cfg.Bind("Shaders", "GodRays", 0.80f, "Light streaming from the sun past what's in front of it, 0 to 2.");
        Fog = cfg.Bind("Shaders", "Fog", 0.20f, "Haze with distance (brighter towards the sun), 0 to 1.");
        LightShafts = cfg.Bind("Shaders", "LightShafts", 0.80f, "Sunlight in the air, in shafts between the shadows of trees, pillars and walls (outdoors), 0 to 2.");
        Bloom = cfg.Bind("Shaders", "Bloom", 1.00f, "Glow round bright things, 0 (none) to 2.");
        Exposure = cfg.Bind("Shaders", "Exposure", 1.00f, "Overall brightness, 0.5 to 1.5.");
        Saturation = cfg.Bind("Shaders", "Saturation", 1.20f, "Colour, 0 (grey) to 2; 1 as ULTRAKILL.");
        Contrast = cfg.Bind("Shaders", "Contrast", 1.35f, "0.5 (flat) to 2; 1 as ULTRAKILL.");
        Warmth = cfg.Bind("Shaders", "Warmth", 0.65f, "Light warmer and shade cooler, 0 (as ULTRAKILL) to 1.");
        Vignette = cfg.Bind("Shaders", "Vignette", 0.30f, "Darker edges of the screen, 0 to 1.");
        Filmic = cfg.Bind("Shaders", "Filmic", 0.35f, "A film-like tone curve (deeper darks, softer highlights), 0 to 1.");
        settings = new[]
        {
            occlusion = Make(Occlusion, "Ambient occlusion", 0f, 1f),
            shadows = Make(Shadows, "Sun shadows", 0f, 1f),
            godRays = Make(GodRays, "God rays", 0f, 2f),
            lightShafts = Make(LightShafts, "Light shafts", 0f, 2f),
            fog = Make(Fog, "Fog", 0f, 1f),
            bloom = Make(Bloom, "Bloom", 0f, 2f),
            exposure = Make(Exposure, "Exposure", 0.5f, 1.5f),
            saturation = Make(Saturation, "Saturation", 0f, 2f),
            contrast = Make(Contrast, "Contrast", 0.5f, 2f),
            warmth = Make(Warmth, "Warmth", 0f, 1f),
            vignette = Make(Vignette, "Vignette", 0f, 1f),
            filmic = Make(Filmic, "Filmic", 0f, 1f),
        };
        // The bloom ids must be filled before Attach runs.
        for (int i = 0; i < mipIds.Length; i++) mipIds[i] = Shader.PropertyToID("_KcMip" + i);
        on = Enabled.Value;
    }

    /// <summary>
    /// A config value out of range is clamped when read, not rewritten until the next save.
    /// </summary>
    private static Setting Make(ConfigEntry<float> e, string name, float min, float max)
        => new Setting { Entry = e, Name = name, Min = min, Max = max, Value = Mathf.Clamp(e.Value, min, max) };

    // Writes the current values to the config, when something changed.
    private static void Save()
    {
        if (!dirty) return;
        dirty = false;
        Enabled.Value = on;
        Quality.Value = T.Name;
        foreach (var s in settings) s.Entry.Value = s.Value;
    }

    private static UnityEngine.InputSystem.Key key;                 // the toggle, parsed from the config
    private static bool inGame, paused, hooked;

    private static Material post;                                   // the pass, once loaded
    private static Shader sunDepth, sunColor, water;
    private static CommandBuffer cb, cbWater;
    private static RenderTexture sceneColor, sceneDepth;
    private static Camera builtCam;                                 // what the command buffers were built for
    private static RenderTexture builtFor, builtDepth;
    private static int builtTier = -1;

    // Once a frame: the toggle key; the command buffers on the game camera when the shaders are on and loaded
    // (rebuilt when the camera, its textures or the tier change, dropped when they're off); this frame's look.
    public static void Frame(bool levelRunning, bool isPaused, bool typing)
    {
        inGame = levelRunning;
        paused = isPaused;
        // The toggle key saves straight away rather than waiting for a pause.
        if (levelRunning && !isPaused && !typing && Pressed()) { on = !on; dirty = true; Save(); Plugin.Log.LogInfo("shaders: " + (on ? "on" : "off")); }
        // Saved as the panel goes away: on unpausing or on leaving the level.
        if (panelWasOpen && !(levelRunning && isPaused)) Save();
        panelWasOpen = levelRunning && isPaused;

        var handler = MonoSingleton.GetInstance(typeof(PostProcessV2_Handler)) as PostProcessV2_Handler;
        var cam = handler != null ? handler.mainCam : null;
        var main = handler != null ? handler.mainTex : null;
        var depth = handler != null ? handler.depthBuffer : null;
        // Load comes last, so the bundle is only touched once a level with a usable camera is
        // running.
        bool want = on && levelRunning && cam != null && main != null && depth != null && Load();
        // Anything the buffers were built against changing, or the shaders being off, drops them
        // first. The next line then rebuilds against the current camera, textures and tier.
        if (!want || cam != builtCam || main != builtFor || depth != builtDepth || builtTier != tier) Detach();
        if (want && cb == null) Attach(cam, main, depth);
        if (cb != null)
        {
            post.SetVector(ThresholdId, new Vector4(2.6f, 1f, 12f, 0f));
            post.SetFloat(BloomIntensityId, bloom.Value * 0.12f);
            float darkness = Darkness();
            // At full darkness this gives exposure ×1.35, vignette ×0.25, filmic ×0.5 and
            // occlusion ×0.25, and contrast goes no higher than 1. At darkness 0 the sliders apply
            // as set.
            post.SetFloat(ExposureId, exposure.Value * (1f + 0.35f * darkness));
            post.SetFloat(SaturationId, saturation.Value);
            // At darkness 0.5 a contrast of 1.35 gives 1.175. A contrast already under 1 is left
            // as it is.
            post.SetFloat(ContrastId, Mathf.Lerp(contrast.Value, Mathf.Min(contrast.Value, 1f), darkness));
            post.SetFloat(WarmthId, warmth.Value);
            post.SetFloat(VignetteId, vignette.Value * (1f - 0.75f * darkness));
            post.SetFloat(FilmicId, filmic.Value * (1f - 0.5f * darkness));
            post.SetVector(AoId, new Vector4(T.Ao ? occlusion.Value * (1f - 0.75f * darkness) : 0f, 1.6f, 0f, 0f));
            post.SetVector(DepthTexelId, new Vector4(1f / depth.width, 1f / depth.height, 0f, 0f));
            FindSun();
            Openness(cam);
        }
        // Hooked once for every camera. BeforeRender ignores all but the one the buffers were
        // built for.
        if (!hooked) { hooked = true; Camera.onPreRender += BeforeRender; }
    }

    private static Camera shadowCam;
    private static RenderTexture shadowMap, colourMap;
    private static bool shadowsDrawn, colourDrawn;

    // Once a frame, late: the sun's shadow map (and the coloured light through glass) when the tier has
    // shadows and the sun reaches here.
    public static void LateFrame()
    {
        shadowsDrawn = false;
        colourDrawn = false;
        var t = T;
        // Light shafts read the shadow map too, so the map is still drawn with the shadow slider
        // at 0 as long as the shafts slider is above it.
        if (cb == null || !t.Shadows || sun == null || (shadows.Value <= 0.001f && lightShafts.Value <= 0.001f)
            || open <= 0.001f || builtCam == null || sunDepth == null) return;
        if (shadowCam == null)
        {
            // This is built once and kept across scene loads. Disabled, it draws only when
            // RenderWithShader is called.
            var co = new GameObject("Torrara sun shadows") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(co);
            shadowCam = co.AddComponent<Camera>();
            shadowCam.enabled = false;
            shadowCam.orthographic = true;
            shadowCam.aspect = 1f;
            shadowCam.nearClipPlane = 0.05f;
            shadowCam.farClipPlane = ShadowDepth;
            shadowCam.clearFlags = CameraClearFlags.SolidColor;
            // A cleared texel reads as the far end of the map, so nothing there is in shadow.
            shadowCam.backgroundColor = Color.white;        // far away/off the map: lit
            shadowCam.allowHDR = false;
            shadowCam.allowMSAA = false;
            shadowCam.useOcclusionCulling = false;
            shadowCam.renderingPath = RenderingPath.Forward;
        }
        shadowCam.orthographicSize = t.ShadowHalf;
        // A tier with another map size gets a new texture. The same check applies to the colour
        // map below.
        if (shadowMap != null && shadowMap.width != t.ShadowSize) { shadowMap.Release(); UnityEngine.Object.Destroy(shadowMap); shadowMap = null; }
        if (shadowMap == null)
        {
            shadowMap = new RenderTexture(t.ShadowSize, t.ShadowSize, 24, RenderTextureFormat.RFloat) { name = "Torrara sun shadows" };
            shadowMap.filterMode = FilterMode.Point;        // we filter the depths ourselves (the PCF taps)
            shadowMap.wrapMode = TextureWrapMode.Clamp;
            shadowMap.useMipMap = false;
            shadowMap.Create();
        }
        shadowCam.targetTexture = shadowMap;
        shadowCam.cullingMask = ShadowCasters;
        // Centred a little ahead of the camera, snapped to texel steps across the sun, so the edges don't swim.
        var camTransform = builtCam.transform;
        // The map covers ShadowHalf either side of a point 0.4 of that ahead of the camera. At
        // ShadowHalf 48 that point is 19.2 units ahead, so more of the map lies where the player
        // looks.
        var centre = camTransform.position + camTransform.forward * (t.ShadowHalf * 0.4f);
        // LookRotation can't use an up vector parallel to its forward, so a sun that is almost
        // straight up or down takes Vector3.forward as up instead.
        var rot = Quaternion.LookRotation(sun.transform.forward,
            Mathf.Abs(sun.transform.forward.y) > 0.99f ? Vector3.forward : Vector3.up);
        // Snapping happens in the sun's own frame, so the map only moves in whole texels across
        // the light. For example, 48 and 2048 give a texel of 96/2048 ≈ 0.047 units. Moving less
        // than that leaves the map where it was.
        var local = Quaternion.Inverse(rot) * centre;
        float texel = 2f * t.ShadowHalf / t.ShadowSize;
        local.x = Mathf.Floor(local.x / texel) * texel;
        local.y = Mathf.Floor(local.y / texel) * texel;
        centre = rot * local;
        // The camera sits 300 units back along the light. With a far plane of ShadowDepth (600),
        // this reaches 300 units either side of the centre.
        shadowCam.transform.SetPositionAndRotation(centre - sun.transform.forward * 300f, rot);
        // World -> shadow-map space.
        var toShadow = Matrix4x4.TRS(new Vector3(0.5f, 0.5f, 0f), Quaternion.identity,
                           new Vector3(0.5f / t.ShadowHalf, 0.5f / t.ShadowHalf, 1f / ShadowDepth))
                       * shadowCam.transform.worldToLocalMatrix;
        Shader.SetGlobalMatrix(WorldToShadowId, toShadow);
        // The world renderer and the effects are set up for the shadow pass, and put back straight after.
        bool hideRenderer = WorldRender.HideForShadows();
        HideEffects();
        try
        {
            // An empty replacement tag draws every object the mask lets through with the depth
            // shader.
            shadowCam.RenderWithShader(sunDepth, "");
            shadowsDrawn = true;
            if (t.Coloured && sunColor != null)             // the stained-glass light
            {
                if (colourMap != null && colourMap.width != t.ColourSize)
                { colourMap.Release(); UnityEngine.Object.Destroy(colourMap); colourMap = null; }
                if (colourMap == null)
                {
                    colourMap = new RenderTexture(t.ColourSize, t.ColourSize, 24, RenderTextureFormat.ARGBHalf) { name = "Torrara sun colour" };
                    colourMap.filterMode = FilterMode.Point;
                    colourMap.wrapMode = TextureWrapMode.Clamp;
                    colourMap.useMipMap = false;
                    colourMap.Create();
                }
                // Same camera, same place, so the colour map lines up texel for texel with the
                // depth map.
                shadowCam.targetTexture = colourMap;
                shadowCam.RenderWithShader(sunColor, "");
                colourDrawn = true;
            }
            // The stored value is tier + 1, so tier 0 still differs from the starting 0. This logs
            // once per tier rather than every frame.
            if (drawnLogged != tier + 1)
            {
                drawnLogged = tier + 1;
                Plugin.Log.LogInfo($"shaders: sun shadow map drawn ({t.Name}: {t.ShadowSize}x{t.ShadowSize}, {2f * t.ShadowHalf} units across"
                    + (colourDrawn ? $", coloured light through glass ({t.ColourSize}x{t.ColourSize})" : "")
                    + ")");
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("shaders: sun shadows couldn't be drawn: " + e.Message); shadows.Value = 0f; }
        finally { shadowCam.targetTexture = shadowMap; if (hideRenderer) WorldRender.ShowAfterShadows(); ShowEffects(); }
        post.SetTexture(ShadowMapId, shadowMap);
        // White lets all the light through when no colour map was drawn this frame.
        post.SetTexture(ShadowColorMapId, colourDrawn ? (Texture)colourMap : Texture2D.whiteTexture);
        // The second term is a constant depth bias. The last term of the next vector is map texels
        // per world unit: for example, 2048 / 96 ≈ 21.3.
        post.SetVector(ShadowTexelId, new Vector4(1f / t.ShadowSize, 0.0015f, t.Soft, 0f));
        post.SetVector(ShadowSoftId, new Vector4(t.Taps, t.Pcss ? 1f : 0f, ShadowDepth, t.ShadowSize / (2f * t.ShadowHalf)));
    }

    // Before each render of the game camera while the shaders are on: its depth proportions from its own
    // near/far planes, its view, and the sun, light and fog for the pass.
    private static void BeforeRender(Camera c)
    {
        if (c == null || c != builtCam || post == null) return;
        float far = c.farClipPlane, near = c.nearClipPlane;
        // The same four terms as Unity's _ZBufferParams, flipped when the platform uses a reversed
        // depth buffer. For example, near 0.1 and far 1000 give far/near = 10000, so without
        // reversed Z this is (-9999, 10000, -9.999, 10).
        float zc0 = SystemInfo.usesReversedZBuffer ? (-1f + far / near) : (1f - far / near);
        float zc1 = SystemInfo.usesReversedZBuffer ? 1f : (far / near);
        post.SetVector(ZId, new Vector4(zc0, zc1, zc0 / far, zc1 / far));
        float tan = Mathf.Tan(c.fieldOfView * 0.5f * Mathf.Deg2Rad);
        post.SetVector(TanId, new Vector4(tan * c.aspect, tan, far, 0));
        post.SetMatrix(CamToWorldId, Matrix4x4.TRS(c.transform.position, c.transform.rotation, Vector3.one));
        var toSun = sun != null ? -sun.transform.forward : Vector3.up;
        var inView = c.transform.InverseTransformDirection(toSun);
        post.SetVector(SunViewId, inView);
        // The same sun the shadow pass saw: its colour and whether shade gets drawn and lit at all.
        var ss = sun != null ? sun.color * Mathf.Clamp(sun.intensity, 0f, 2f) : Color.black;
        var sc = new Vector3(Mathf.GammaToLinearSpace(ss.r), Mathf.GammaToLinearSpace(ss.g), Mathf.GammaToLinearSpace(ss.b));
        post.SetVector(SunColorId, sc);
        // Shade and shafts only get drawn when LateFrame drew the map this frame, scaled by how
        // open to the sun the camera is.
        float sunAmount = shadowsDrawn ? shadows.Value * open : 0f;
        post.SetVector(ShadowId, new Vector4(sunAmount, 0f, 0f, 0f));
        post.SetVector(VolId, new Vector4(shadowsDrawn && T.Vol ? lightShafts.Value * open : 0f, 0f, 0f, 0f));
        post.SetVector(QualityId, new Vector4(T.AoSamples, T.VolSteps, T.VolReach, colourDrawn ? 1f : 0f));
        post.SetVector(LightId, T.Light);
        post.SetVector(ExtrasId, T.Extras);
        post.SetVector(CloudsId, new Vector4(sun != null ? T.CloudSteps : 0, 1f, 0f, 0f));
        // Any inView.z of 1/3 or more (within about 70° of the view axis) counts fully, and the
        // rays fade to nothing as the sun reaches the side.
        float facing = sun != null ? Mathf.Clamp01(inView.z * 3f) : 0f;     // 1 facing the sun, 0 with it to the side or behind
        // Where it is on the screen (the centre when it's behind).
        Vector2 onScreen = inView.z > 0.01f
            ? new Vector2(0.5f + 0.5f * inView.x / inView.z / (tan * c.aspect), 0.5f + 0.5f * inView.y / inView.z / tan)
            : new Vector2(0.5f, 0.5f);
        post.SetVector(SunScreenId, new Vector4(onScreen.x, onScreen.y, facing, 0f));
        post.SetVector(RaysColorId, sc * (godRays.Value * facing * 0.5f));
        // The fog colour comes from the level's fog if it has one. Otherwise it is the ambient sky
        // colour, and a fixed grey-blue when that is nearly black.
        var fogCol = RenderSettings.fog ? RenderSettings.fogColor
            : (RenderSettings.ambientSkyColor.maxColorComponent > 0.01f ? RenderSettings.ambientSkyColor : new Color(0.60f, 0.65f, 0.75f));
        post.SetVector(FogColorId, new Vector3(Mathf.GammaToLinearSpace(fogCol.r), Mathf.GammaToLinearSpace(fogCol.g), Mathf.GammaToLinearSpace(fogCol.b)));
        // Dark fog colours thin the fog. For example, a brightest channel of 0.2 gives 0.6 of the
        // slider's density, and 1/3 or more gives all of it.
        float fogBrightness = Mathf.Clamp01(Mathf.Max(fogCol.r, Mathf.Max(fogCol.g, fogCol.b)) * 3f);
        post.SetVector(FogId, new Vector4(fog.Value * 0.003f * fogBrightness * (1f - Darkness()), sun != null ? 0.6f : 0f, 0f, 0f));

        // The water shader's sun, sky and quality, while it's in use.
        if (cbWater != null)
        {
            var sky = new Vector3(Mathf.GammaToLinearSpace(fogCol.r), Mathf.GammaToLinearSpace(fogCol.g), Mathf.GammaToLinearSpace(fogCol.b));
            Shader.SetGlobalVector(WaterSunId, new Vector4(toSun.x, toSun.y, toSun.z, sun != null ? 1f : 0f));
            Shader.SetGlobalVector(WaterSunColorId, sc);
            Shader.SetGlobalVector(WaterHorizonId, sky);                                                   // the fog colour: the water covers the distance with it
            // 60% of the way from the fog colour to a fixed blue.
            Shader.SetGlobalVector(WaterSkyId, Vector3.Lerp(sky, new Vector3(0.12f, 0.27f, 0.62f), 0.6f));  // a deeper blue than the fog
            Shader.SetGlobalVector(WaterQId, new Vector4(T.Reflections, 1f, 0f, 0f));
        }
    }

    private static int drawnLogged;

    // The level's sun: looked for every three seconds or so. Null where there isn't one, and the shadow pass draws nothing then.
    private static float sunLookAt = 0f;
    private static Light sun;                                       // the level's directional light, null if there isn't one
    // How open to the sun the camera is: 1 outdoors or with nothing above and nothing towards the sun, 0.5 with
    // one of the two, 0 with neither; eased towards; -1 before the first test.
    private static float openAt = 0f, open = 0, openTarget = -1f;
    /// <summary>
    /// The value starts far in the past so the first change is always logged.
    /// </summary>
    private static float openLoggedAt = -100f;                      // when a change was last logged
    private const float RoofReach = 120f;                           // a roof this close counts as cover

    // The sun, searched for when the scene changes and now and then after, because a level can drop one in a moment late.
    private static string sunScene = "";
    private static void FindSun()
    {
        string scene = SceneHelper.CurrentScene ?? "";
        // This skips the search unless the scene changed, three seconds passed, or the sun found
        // before went inactive. A disabled sun is replaced at once.
        if (scene == sunScene && Time.unscaledTime < sunLookAt && (sun == null || sun.isActiveAndEnabled)) return;
        sunScene = scene;
        sunLookAt = Time.unscaledTime + 3f;
        // The level's own RenderSettings sun wins if it is an active directional light. Only
        // otherwise is the brightest one searched for.
        var found = RenderSettings.sun != null && RenderSettings.sun.isActiveAndEnabled && RenderSettings.sun.type == LightType.Directional
            ? RenderSettings.sun : null;
        if (found == null)                                          // else the brightest directional light in the scene
            foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>())
                if (l.type == LightType.Directional && l.isActiveAndEnabled && l.intensity > 0.05f
                    && (found == null || l.intensity > found.intensity)) found = l;
        if (found != sun) Plugin.Log.LogInfo(found != null ? $"shaders: the sun is {found.name} ({found.color}, {found.intensity:0.00})" : "shaders: no sun in this level (no shadows or rays from one)");
        sun = found;
    }

    // How much the sun reaches the camera: an outdoor area, or two raycasts (towards the sun and straight up).
    private static void Openness(Camera cam)
    {
        if (Time.unscaledTime < openAt)                             // tested four times a second; in between, just eased
        {
            // At 1.5 a second a full change from 0 to 1 takes about two thirds of a second, so
            // shade fades rather than pops at doorways.
            open = Mathf.MoveTowards(open, openTarget, Time.unscaledDeltaTime * 1.5f);
            return;
        }
        openAt = Time.unscaledTime + 0.25f;
        var p = cam.transform.position;
        bool outdoors = BlockLight.Outdoors(p);
        bool sky = sun != null && !Physics.Raycast(p, -sun.transform.forward, RoofReach, Geometry, QueryTriggerInteraction.Ignore);
        bool above = !Physics.Raycast(p, Vector3.up, RoofReach, Geometry, QueryTriggerInteraction.Ignore);
        float was = openTarget;
        // No sun means 0. Otherwise an outdoor area, or clear both ways, gives 1, one clear ray
        // gives 0.5, and neither gives 0.
        openTarget = sun == null ? 0f : outdoors || (sky && above) ? 1f : (sky || above ? 0.5f : 0f);
        // A change is logged at most once every ten seconds.
        if (openTarget != was && Time.unscaledTime - openLoggedAt > 10f)
        {
            openLoggedAt = Time.unscaledTime;
            Plugin.Log.LogInfo("shaders: sun shadows " + (openTarget >= 1f ? "on" : openTarget > 0f ? "half" : "off") + " here (sun " + (sun != null ? sun.name : "none") + ", " + $"outdoor area {outdoors}, open to the sun {sky}, open above {above})");
        }
        open = Mathf.MoveTowards(open, openTarget, Time.unscaledDeltaTime * 1.5f);
    }

    // The toggle key pressed this frame, without an input action asset: keyboards are read directly,
    // and never while someone is typing.
    private static bool Pressed()
    {
        // None marks "not parsed yet". The key is parsed on first use and kept after that, and a
        // name that doesn't parse, or None itself, falls back to K.
        if (key == UnityEngine.InputSystem.Key.None)
            if (!Enum.TryParse(Key.Value, true, out key) || key == UnityEngine.InputSystem.Key.None)
                key = UnityEngine.InputSystem.Key.K;
        if (Typing.Active) return false;
        foreach (var device in UnityEngine.InputSystem.InputSystem.devices)
            if (device is UnityEngine.InputSystem.Keyboard kb && kb.enabled && kb[key] is { } control
                && control.wasPressedThisFrame) return true;
        return false;
    }

    // Loads the shaders from the bundle next to the plugin, once; false (and the shaders stay off) when it's
    // missing or the main shader won't run here.
    private static bool loadTried;
    private static bool Load()
    {
        if (post != null) return true;
        // A failed load is never retried, so a missing bundle costs one warning rather than one
        // per frame.
        if (loadTried) return false;
        loadTried = true;
        string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), BundleName);
        if (!File.Exists(path)) { Plugin.Log.LogWarning("shaders: no torrara-shaders.bundle next to the plugin: off"); return false; }
        var bundle = AssetBundle.LoadFromFile(path);
        if (bundle == null) { Plugin.Log.LogWarning("shaders: torrara-shaders.bundle didn't load: off"); return false; }
        Shader shader = null;
        foreach (var s in bundle.LoadAllAssets<Shader>())
            if (s.name == PostName) shader = s;
            else if (s.name == SunDepthName) sunDepth = s;
            else if (s.name == SunColorName) sunColor = s;
            else if (s.name == WaterName) water = s;
        // Only the post shader is required. The others just leave their part out.
        if (shader == null || !shader.isSupported) { Plugin.Log.LogWarning("shaders: " + (shader == null ? "Hidden/Torrara/Post isn't in the bundle" : "Hidden/Torrara/Post isn't supported here") + ": off"); return false; }
        if (sunDepth != null && !sunDepth.isSupported) sunDepth = null;     // no sun shadows, but the rest still
        if (sunColor != null && !sunColor.isSupported) sunColor = null;     // no coloured light through the glass
        if (water != null && !water.isSupported) water = null;              // no water
        // Kept through unloads of unused assets, so a scene change doesn't destroy the material
        // under the command buffers.
        post = new Material(shader) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        post.SetTexture(ShadowMapId, Texture2D.whiteTexture);            // so the pass never reads an unbound texture, not even for one frame
        post.SetTexture(ShadowColorMapId, Texture2D.whiteTexture);       // ... white = all the light gets through
        Plugin.Log.LogInfo("shaders: loaded (" + PostName + (sunDepth != null ? ", " + SunDepthName : ", no sun shadows") + (sunColor != null ? ", " + SunColorName : ", no coloured light") + (water != null ? ", " + WaterName : ", no water") + ")");
        return true;
    }

    // The command buffer after everything the camera draws: the renderer's picture in, the effect over it, back out.
    private static void Attach(Camera cam, RenderTexture main, RenderTexture depth)
    {
        int w = main.width, h = main.height;
        cb = new CommandBuffer { name = "Torrara shaders" };
        cb.SetGlobalTexture(DepthId, new RenderTargetIdentifier(depth), RenderTextureSubElement.Depth);  // depth only, through a normal texture
        // The picture is copied first because the composite reads it while writing back into main.
        // A pass can't read and write the same texture.
        cb.GetTemporaryRT(SourceId, w, h, 0, FilterMode.Bilinear, RenderTextureFormat.ARGB32);
        cb.Blit(main, SourceId);
        // The picture's brightness, small, read back for Darkness.
        if (lumRt == null)
        {
            lumRt = new RenderTexture(32, 18, 0, RenderTextureFormat.ARGB32) { name = "Torrara brightness" };
            lumRt.filterMode = FilterMode.Bilinear;
            lumRt.Create();
        }
        cb.Blit(SourceId, lumRt);
        var t = T;
        int w2 = Mathf.Max(1, w / 2), h2 = Mathf.Max(1, h / 2);
        if (t.Ao)                                                        // at half resolution, and blurred a touch
        {
            cb.GetTemporaryRT(AoAId, w2, h2, 0, FilterMode.Bilinear, RenderTextureFormat.RGHalf);
            cb.GetTemporaryRT(AoBId, w2, h2, 0, FilterMode.Bilinear, RenderTextureFormat.RGHalf);
            // Ping-pong blur: A to B across, then B back to A down. The result is left in A, which
            // is what gets bound.
            cb.Blit(SourceId, AoAId, post, PassAo);
            cb.Blit(AoAId, AoBId, post, PassAoBlurX);
            cb.Blit(AoBId, AoAId, post, PassAoBlurY);
            cb.SetGlobalTexture(AoTexId, AoAId);
        }
        else cb.SetGlobalTexture(AoTexId, Texture2D.whiteTexture);
        if (t.Vol)                                                       // the light in the air, between the things in the way of the sun
        {
            cb.GetTemporaryRT(VolAId, w2, h2, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf);
            cb.GetTemporaryRT(VolBId, w2, h2, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf);
            cb.Blit(SourceId, VolAId, post, PassVol);
            cb.Blit(VolAId, VolBId, post, PassVolBlurX);
            cb.Blit(VolBId, VolAId, post, PassVolBlurY);
            cb.SetGlobalTexture(VolTexId, VolAId);
        }
        else cb.SetGlobalTexture(VolTexId, Texture2D.blackTexture);
        if (t.CloudSteps > 0)                                            // the clouds
        {
            cb.GetTemporaryRT(CloudRtId, w2, h2, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf);
            cb.Blit(SourceId, CloudRtId, post, PassClouds);
            cb.SetGlobalTexture(CloudTexId, CloudRtId);
        }
        int w4 = Mathf.Max(1, w / 4), h4 = Mathf.Max(1, h / 4);           // the god rays, at a quarter size
        cb.GetTemporaryRT(RaysAId, w4, h4, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf);
        cb.GetTemporaryRT(RaysBId, w4, h4, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf);
        cb.Blit(SourceId, RaysAId, post, PassRaysMask);
        cb.Blit(RaysAId, RaysBId, post, PassRays);
        cb.SetGlobalTexture(RaysTexId, RaysBId);
        int levels = 0, rw = w / 2, rh = h / 2;
        // Bloom levels start at half size and halve until a side would be under 2, up to the 8
        // ids. For example, 1920x1080 gives 960x540 down to 7x4, which is all 8.
        while (levels < mipIds.Length && rw >= 2 && rh >= 2) { cb.GetTemporaryRT(mipIds[levels], rw, rh, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf); levels++; rw /= 2; rh /= 2; }
        cb.Blit(SourceId, mipIds[0], post, PassPrefilter);
        // The chain goes down level by level, then back up from the smallest level into level 0.
        // Level 0 ends up holding the sum that the composite reads.
        for (int i = 1; i < levels; i++) cb.Blit(mipIds[i - 1], mipIds[i], post, PassDown);
        for (int i = levels - 2; i >= 0; i--) cb.Blit(mipIds[i + 1], mipIds[i], post, PassUp);
        cb.SetGlobalTexture(BloomTexId, mipIds[0]);
        cb.Blit(SourceId, main, post, PassComposite);
        for (int i = 0; i < levels; i++) cb.ReleaseTemporaryRT(mipIds[i]);
        cb.ReleaseTemporaryRT(RaysAId);
        cb.ReleaseTemporaryRT(RaysBId);
        if (t.Ao) { cb.ReleaseTemporaryRT(AoAId); cb.ReleaseTemporaryRT(AoBId); }
        if (t.Vol) { cb.ReleaseTemporaryRT(VolAId); cb.ReleaseTemporaryRT(VolBId); }
        if (t.CloudSteps > 0) cb.ReleaseTemporaryRT(CloudRtId);
        cb.ReleaseTemporaryRT(SourceId);
        cam.AddCommandBuffer(CameraEvent.AfterEverything, cb);
        // Water: the scene's colour and depth for it to see, before the transparent pass, so glass, fire and
        // blood are drawn over it.
        if (t.Water && water != null)
        {
            sceneColor = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = "Torrara scene for water" };
            sceneColor.filterMode = FilterMode.Bilinear;                 // a little smoother under the ripples
            sceneDepth = new RenderTexture(w, h, 0, RenderTextureFormat.RFloat) { name = "Torrara scene depth for water" };
            sceneDepth.filterMode = FilterMode.Point;
            sceneColor.Create();
            sceneDepth.Create();
            cbWater = new CommandBuffer { name = "Torrara water: the scene so far" };
            // The opaque scene is copied here for the water to refract and fade against. The depth
            // copy needs _KcDepth bound on this buffer too, because the main buffer's binding
            // isn't run yet.
            cbWater.Blit(main, sceneColor);
            cbWater.SetGlobalTexture(DepthId, new RenderTargetIdentifier(depth), RenderTextureSubElement.Depth);
            cbWater.Blit(main, sceneDepth, post, PassCopyDepth);
            // Blit leaves its destination as the active target. The transparent pass must draw
            // into the camera's own colour and depth again.
            cbWater.SetRenderTarget(main, depth);
            cbWater.SetGlobalTexture(SceneColorId, sceneColor);
            cbWater.SetGlobalTexture(SceneDepthId, sceneDepth);
            cam.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, cbWater);
            WorldRender.UseWater(water);
        }
        else WorldRender.UseWater(null);
        builtCam = cam; builtFor = main; builtDepth = depth; builtTier = tier;
        Plugin.Log.LogInfo($"shaders: on ULTRAKILL's picture ({w}x{h}, {levels} bloom levels, {t.Name})");
    }

    // The pass's shader properties and its passes.
    private static readonly int ThresholdId = Shader.PropertyToID("_KcThreshold");
    private static readonly int BloomIntensityId = Shader.PropertyToID("_KcBloomIntensity");
    private static readonly int ExposureId = Shader.PropertyToID("_KcExposure");
    private static readonly int SaturationId = Shader.PropertyToID("_KcSaturation");
    private static readonly int ContrastId = Shader.PropertyToID("_KcContrast");
    private static readonly int WarmthId = Shader.PropertyToID("_KcWarmth");
    private static readonly int VignetteId = Shader.PropertyToID("_KcVignette");
    private static readonly int FilmicId = Shader.PropertyToID("_KcFilmic");
    private static readonly int BloomTexId = Shader.PropertyToID("_KcBloom");
    private static readonly int AoTexId = Shader.PropertyToID("_KcAoTex");
    private static readonly int RaysTexId = Shader.PropertyToID("_KcRays");
    private static readonly int DepthId = Shader.PropertyToID("_KcDepth");
    private static readonly int ShadowMapId = Shader.PropertyToID("_KcShadowMap");
    private static readonly int ZId = Shader.PropertyToID("_KcZ");
    private static readonly int TanId = Shader.PropertyToID("_KcTan");
    private static readonly int DepthTexelId = Shader.PropertyToID("_KcDepthTexel");
    private static readonly int CamToWorldId = Shader.PropertyToID("_KcCamToWorld");
    private static readonly int WorldToShadowId = Shader.PropertyToID("_KcWorldToShadow");
    private static readonly int ShadowTexelId = Shader.PropertyToID("_KcShadowTexel");
    private static readonly int AoId = Shader.PropertyToID("_KcAo");
    private static readonly int ShadowId = Shader.PropertyToID("_KcShadow");
    private static readonly int SunViewId = Shader.PropertyToID("_KcSunView");
    private static readonly int SunColorId = Shader.PropertyToID("_KcSunColor");
    private static readonly int SunScreenId = Shader.PropertyToID("_KcSunScreen");
    private static readonly int RaysColorId = Shader.PropertyToID("_KcRaysColor");
    private static readonly int FogId = Shader.PropertyToID("_KcFog");
    private static readonly int FogColorId = Shader.PropertyToID("_KcFogColor");
    private static readonly int SourceId = Shader.PropertyToID("_KcSourceCopy");
    private static readonly int AoAId = Shader.PropertyToID("_KcAoA");
    private static readonly int AoBId = Shader.PropertyToID("_KcAoB");
    private static readonly int RaysAId = Shader.PropertyToID("_KcRaysA");
    private static readonly int RaysBId = Shader.PropertyToID("_KcRaysB");
    private static readonly int VolId = Shader.PropertyToID("_KcVol");
    private static readonly int VolTexId = Shader.PropertyToID("_KcVolTex");
    private static readonly int VolAId = Shader.PropertyToID("_KcVolA");
    private static readonly int VolBId = Shader.PropertyToID("_KcVolB");
    private static readonly int ShadowColorMapId = Shader.PropertyToID("_KcShadowColorMap");
    private static readonly int ShadowSoftId = Shader.PropertyToID("_KcShadowSoft");
    private static readonly int QualityId = Shader.PropertyToID("_KcQuality");
    private static readonly int SceneColorId = Shader.PropertyToID("_KcSceneColor");
    private static readonly int SceneDepthId = Shader.PropertyToID("_KcSceneDepth");
    private static readonly int WaterSunId = Shader.PropertyToID("_KcWaterSun");
    private static readonly int WaterSunColorId = Shader.PropertyToID("_KcWaterSunColor");
    private static readonly int WaterSkyId = Shader.PropertyToID("_KcWaterSky");
    private static readonly int WaterHorizonId = Shader.PropertyToID("_KcWaterHorizon");
    private static readonly int WaterQId = Shader.PropertyToID("_KcWaterQ");
    private static readonly int CloudsId = Shader.PropertyToID("_KcClouds");
    private static readonly int CloudTexId = Shader.PropertyToID("_KcCloudTex");
    private static readonly int CloudRtId = Shader.PropertyToID("_KcCloudRt");
    private static readonly int LightId = Shader.PropertyToID("_KcLight");
    private static readonly int ExtrasId = Shader.PropertyToID("_KcUltra");
    private static readonly int[] mipIds = new int[8];
    private const int PassPrefilter = 0;
    private const int PassDown = 1;
    private const int PassUp = 2;
    private const int PassComposite = 3;
    private const int PassAo = 4;
    private const int PassAoBlurX = 5;
    private const int PassAoBlurY = 6;
    private const int PassRaysMask = 7;
    private const int PassRays = 8;
    private const int PassVol = 9;
    private const int PassVolBlurX = 10;
    private const int PassVolBlurY = 11;
    private const int PassCopyDepth = 12;
    private const int PassClouds = 13;

    private static RenderTexture lumRt;                     // the picture's brightness, averaged down (read back twice a second)
    private static bool lumPending;
    private static float lumAt, lumAverage = 0.3f;
    private static float darkShown;                         // the level's darkness now, eased on the way up and down
    /// <summary>
    /// The depth range of the shadow camera, 300 units either side of the map's centre.
    /// </summary>
    private const float ShadowDepth = 600f;
    private const int ShadowCasters = 16777665;             // what casts the sun's shadow
    private const int Geometry = 16777664;                  // what counts as a roof

    // How dark the picture is, 0 to 1: its average brightness against daylight's, eased over a couple of seconds.
    private static float Darkness()
    {
        // At most one readback is in flight, started every half second. Without async readback the
        // last average (0.3 at first) keeps being used.
        if (lumRt != null && cb != null && !lumPending && Time.unscaledTime > lumAt && SystemInfo.supportsAsyncGPUReadback)
        {
            lumPending = true;
            lumAt = Time.unscaledTime + 0.5f;
            try
            {
                // The callback runs on a later frame, and lumPending is cleared there, so the next
                // request waits for this one.
                AsyncGPUReadback.Request(lumRt, 0, TextureFormat.RGBA32, req =>
                {
                    lumPending = false;
                    if (req.hasError) return;
                    var data = req.GetData<Color32>();
                    if (data.Length == 0) return;
                    float sum = 0;
                    for (int i = 0; i < data.Length; i++)
                    {
                        var px = data[i];
                        // Rec. 709 luma weights on 0..255 bytes. The division below brings the sum
                        // back to 0..1.
                        sum += 0.2126f * px.r + 0.7152f * px.g + 0.0722f * px.b;
                    }
                    lumAverage = sum / (data.Length * 255f);
                });
            }
            catch { lumPending = false; }
        }
        // An average of 0.24 or more counts as not dark and 0.08 or less as fully dark. For
        // example, 0.16 gives 0.5. Easing at 0.6 a second takes about 1.7 s from 0 to 1.
        float targetDark = Mathf.Clamp01((0.24f - lumAverage) / 0.16f);         // the average, against the scene at daylight (~0.24 after exposure)
        darkShown = Mathf.MoveTowards(darkShown, targetDark, Time.unscaledDeltaTime * 0.6f);
        return darkShown;
    }

    // Particle and trail effects (blood sprays, fire, water splashes) are drawn with shaders too loose about depth for the
    // shadow map, so they're switched off for the shadow pass only; the renderer keeps them on otherwise.
    private static readonly List<UnityEngine.Renderer> effects = new List<UnityEngine.Renderer>();
    private static readonly List<UnityEngine.Renderer> hiddenEffects = new List<UnityEngine.Renderer>();
    private static float effectsAt = -100f;
    private static void HideEffects()
    {
        try
        {
            // The scene is searched for effect renderers at most once a second. In between, the
            // list from the last search is reused.
            if (Time.unscaledTime - effectsAt > 1f)
            {
                effectsAt = Time.unscaledTime;
                effects.Clear();
                effects.AddRange(UnityEngine.Object.FindObjectsOfType<ParticleSystemRenderer>());
                effects.AddRange(UnityEngine.Object.FindObjectsOfType<TrailRenderer>());
                effects.AddRange(UnityEngine.Object.FindObjectsOfType<LineRenderer>());
            }
            // the player's own effects and transparent parts are left out too
            foreach (var r in effects) Hide(r);
            var movement = MonoSingleton.GetInstance(typeof(NewMovement)) as NewMovement;
            if (movement != null)
                foreach (var r in movement.GetComponentsInChildren<UnityEngine.Renderer>(false))
                    if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer
                        || (r.sharedMaterial != null && r.sharedMaterial.renderQueue >= 2500)) Hide(r);
        }
        catch { }
    }
    /// <summary>
    /// Only renderers this pass turned off are recorded. ShowEffects then never turns on one that
    /// something else had forced off.
    /// </summary>
    private static void Hide(UnityEngine.Renderer r)
    {
        if (r != null && r.enabled && !r.forceRenderingOff)
        {
            r.forceRenderingOff = true;
            hiddenEffects.Add(r);
        }
    }
    private static void ShowEffects()
    {
        // A renderer destroyed since it was hidden is skipped.
        foreach (var r in hiddenEffects) if (r != null) r.forceRenderingOff = false;
        hiddenEffects.Clear();
    }
    // A dash or a slide starts effects of its own: the next shadow pass looks for effects again.
    [HarmonyLib.HarmonyPatch]
    private static class EffectsMade
    {
        [HarmonyLib.HarmonyPatch(typeof(NewMovement), "TryDash")]
        [HarmonyLib.HarmonyPostfix]
        private static void Dashed() => effectsAt = -100f;
        [HarmonyLib.HarmonyPatch(typeof(NewMovement), "StartSlide")]
        [HarmonyLib.HarmonyPostfix]
        private static void Slid() => effectsAt = -100f;
    }

    private static void Detach()
    {
        // Each buffer is taken off the camera it was built for before being released. Clearing
        // builtTier and the rest lets the next Frame attach afresh.
        if (cb != null && builtCam != null) builtCam.RemoveCommandBuffer(CameraEvent.AfterEverything, cb);
        cb?.Release();
        cb = null;
        if (cbWater != null && builtCam != null) builtCam.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, cbWater);
        cbWater?.Release();
        cbWater = null;
        if (sceneColor != null) { sceneColor.Release(); UnityEngine.Object.Destroy(sceneColor); sceneColor = null; }
        if (sceneDepth != null) { sceneDepth.Release(); UnityEngine.Object.Destroy(sceneDepth); sceneDepth = null; }
        WorldRender.UseWater(null);
        builtCam = null;
        builtFor = null;
        builtDepth = null;
        builtTier = -1;
        shadowsDrawn = false;
        colourDrawn = false;
    }

    // For the settings panel: the toggle, the tier, the sliders, a reset.
    internal static bool On { get => on; set { if (on != value) { on = value; dirty = true; Plugin.Log.LogInfo("shaders: " + (on ? "on" : "off")); } } }
    internal static string[] TierNames { get { var n = new string[tiers.Length]; for (int i = 0; i < tiers.Length; i++) n[i] = tiers[i].Name; return n; } }
    /// <summary>
    /// Out-of-range indices are ignored. The new tier differs from builtTier, so the next Frame
    /// rebuilds the buffers for it.
    /// </summary>
    internal static int TierIndex { get => tier; set { if (value >= 0 && value < tiers.Length && value != tier) { tier = value; UseLook(); Plugin.Log.LogInfo("shaders: " + T.Name); } } }     // picking one sets its look in the sliders
    internal static int SettingCount => settings == null ? 0 : settings.Length;
    internal static string SettingName(int i) => settings[i].Name;
    internal static float SettingMin(int i) => settings[i].Min;
    internal static float SettingMax(int i) => settings[i].Max;
    internal static float GetSetting(int i) => settings[i].Value;
    /// <summary>
    /// Rounded to hundredths, then clamped. For example, 0.8349 becomes 0.83. A value that doesn't
    /// change doesn't mark the config dirty.
    /// </summary>
    internal static void SetSetting(int i, float v) { v = Mathf.Clamp(Mathf.Round(v * 100f) / 100f, settings[i].Min, settings[i].Max); if (Mathf.Abs(v - settings[i].Value) > 1e-4f) { settings[i].Value = v; dirty = true; } }
    internal static void ResetLook() => UseLook();
    internal static void SaveNow() => Save();
    internal static bool PanelsShown => inGame && paused && settings != null;

    // Draws the panel (when the game is paused, at the right); nothing when not in a level or not paused.
    public static void Gui()
    {
        if (!inGame || !paused || settings == null) return;
        if (title == null) title = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold };
        if (label == null) label = new GUIStyle(GUI.skin.label) { fontSize = 14 };
        if (check == null) check = new GUIStyle(GUI.skin.toggle) { fontSize = 14 };
        if (back == null) { back = new Texture2D(1, 1); back.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.7f)); back.Apply(); }
        const float width = 320;
        float x = Screen.width - width - 20;
        float y = 60;
        // The panel height is the header (156), 40 per slider and 40 for the reset button. Twelve
        // sliders give 676.
        float panelH = 156 + settings.Length * 40 + 40;
        GUI.DrawTexture(new Rect(x - 10, y - 10, width + 20, panelH + 10), back);
        GUI.Label(new Rect(x, y, width, 30), "Torrara shaders", title); y += 36;
        bool now = GUI.Toggle(new Rect(x, y, width, 24), on, " On  (" + Key.Value + " in the game)", check);
        if (now != on) { on = now; dirty = true; Plugin.Log.LogInfo("shaders: " + (on ? "on" : "off")); } y += 32;
        GUI.Label(new Rect(x, y, width, 20), "Quality: " + T.Name, label); y += 24;
        // (320 - 8) / 3 = 104 wide with 4 between. i / 3 picks the row, 32 apart, and the 64 below
        // skips both rows.
        float tw = (width - 8) / 3f;                                        // two rows of three tiers
        for (int i = 0; i < tiers.Length; i++)
        {
            var r = new Rect(x + (i % 3) * (tw + 4), y + (i / 3) * 32, tw, 28);
            string text = i == tier ? "> " + tiers[i].Name + " <" : tiers[i].Name;
            if (GUI.Button(r, text) && i != tier) { tier = i; UseLook(); Plugin.Log.LogInfo("shaders: " + T.Name); }  // picking a tier sets its look too
        }
        y += 64;
        foreach (var s in settings)
        {
            GUI.Label(new Rect(x, y, width, 20), $"{s.Name}: {s.Value:0.00}", label);
            float v = GUI.HorizontalSlider(new Rect(x, y + 20, width, 16), s.Value, s.Min, s.Max);
            // Slider values are rounded to hundredths, like SetSetting.
            if (Mathf.Abs(v - s.Value) > 1e-4f) { s.Value = Mathf.Round(v * 100f) / 100f; dirty = true; }
            y += 40;
        }
        if (GUI.Button(new Rect(x, y + 4, 180, 28), "Reset to " + T.Name + "'s look")) { UseLook(); }
    }

    // The current tier's own default look, into the sliders (and saved with them).
    private static void UseLook()
    {
        var look = T.Look;
        // The Look arrays follow the slider order: occlusion, sun shadows, god rays, light shafts,
        // fog, bloom, exposure, saturation, contrast, warmth, vignette, filmic. For example,
        // High's fifth value, 0.25, is its fog.
        for (int i = 0; i < settings.Length && i < look.Length; i++) settings[i].Value = Mathf.Clamp(look[i], settings[i].Min, settings[i].Max);
        dirty = true;
    }

    private static GUIStyle title, label, check;
    private static Texture2D back;
}
