using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace Torrara;

/// <summary>
/// V1's own third-person body standing in for another player: a copy of V1's third-person
/// skeleton with its own animator, driven from the other player's movement. Everything in the
/// prefab that isn't drawing (colliders, rigidbodies, behaviours) is removed, because a copy
/// standing around must not catch or drag anything.
/// </summary>
internal sealed class V1Body
{
    public const byte Moves = 3;
    internal const byte MoveShoot = 0, MovePunch = 1, MoveCoin = 2, MoveJump = 3, MoveLand = 4;
    /// <summary>How tall, in blocks, the body is made.</summary>
    public const float TallBlocks = 2.3f;

    static readonly AccessTools.FieldRef<PlayerAnimations, Transform> chestOf = AccessTools.FieldRefAccess<PlayerAnimations, Transform>("chest");
    static readonly AccessTools.FieldRef<PlayerAnimations, Transform> headOf = AccessTools.FieldRefAccess<PlayerAnimations, Transform>("head");
    static readonly AccessTools.FieldRef<PlayerAnimations, Transform> rightArmOf = AccessTools.FieldRefAccess<PlayerAnimations, Transform>("rightArm");
    static readonly AccessTools.FieldRef<PlayerAnimations, Transform> leftArmOf = AccessTools.FieldRefAccess<PlayerAnimations, Transform>("leftArm");
    internal static readonly AccessTools.FieldRef<PlayerAnimations, GameObject[]> weaponsOf = AccessTools.FieldRefAccess<PlayerAnimations, GameObject[]>("weapons");
    internal static readonly AccessTools.FieldRef<PlayerAnimations, GameObject[]> altWeaponsOf = AccessTools.FieldRefAccess<PlayerAnimations, GameObject[]>("altweapons");

    static bool loggedParts, noneHere;
    internal static Transform HeadOfAnimations(PlayerAnimations a) => a == null ? null : headOf(a);

    public Transform Head => head;

    /// <summary>A copy of V1's body for another player; null where this level's player has no
    /// third-person body: the others then show as V2's.</summary>
    public static V1Body Make()
    {
        if (noneHere) return null;
        var nm = MonoSingleton.GetInstance(typeof(NewMovement)) as NewMovement;
        var mine = MonoSingleton.GetInstance(typeof(PlayerAnimations)) as PlayerAnimations;
        if (nm == null || mine == null)
        {
            // Only a level with movement but no third-person body is remembered as having none. If
            // NewMovement isn't there yet, the next call tries again.
            noneHere = mine == null && nm != null;
            if (noneHere) Plugin.Log.LogInfo("KillNet: this level's player has no third-person V1 body; other players show as V2's");
            return null;
        }
        var made = new V1Body();
        try { made.Build(nm, mine); }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("KillNet: couldn't copy V1's body (" + e.Message + "); other players show as V2's");
            if (made.Root != null) UnityEngine.Object.Destroy(made.Root);
            // A failed copy is not retried until LevelChanged clears the flag.
            noneHere = true;
            return null;
        }
        return made;
    }

    /// <summary>The body itself, copied from V1's third-person animations, placed under a root
    /// that stands at the other player's origin.</summary>
    public GameObject Root;
    public float Height = 4.6f;
    /// <summary>What's added on top of the origin at eye-level checks: tallest point minus eyes.</summary>
    public float HeadTop = 0.5f;
    Transform model, chest, head, rightArm, leftArm;
    Quaternion restRotation;
    Animator anim;
    GameObject[] weapons, altWeapons;
    float directionLerp, leftArmWeight, aimerWeight = 1, aimerSpeed = 1;
    bool shownAlt;
    int shownWeapon = -2;
    readonly V1Motion motion = new V1Motion();
    public bool HeardMoves;
    Vector3 velocity;
    bool onGround, still, slamming, hooked;
    float dt = 1f / 60f;
    List<Skins.Part> parts = new();
    readonly Skins.Body skin = new();
    string looked = "";
    float sizeUp = 1f;
    readonly Dictionary<Renderer, (Material[] mats, UnityEngine.Rendering.ShadowCastingMode shadow)> ghosted = new();
    float ghostScanAt = -100f;
    /// <summary>What colour the ghost's re-tint was last done for</summary>
    string ghostKey = "";
    static readonly Dictionary<string, Material> ghostMats = new();
    /// <summary>The tint a ghosted body is drawn with.</summary>
    static readonly Color GhostTint = new(0.13f, 0.27f, 0.5f, 0.15f);
    /// <summary>The see-through shader, once it has been looked for</summary>
    static Shader ghostShader;
    static bool ghostShaderLooked;

    void Build(NewMovement nm, PlayerAnimations mine)
    {
        var root = mine.transform;
        // where her body is relative to the player (and facing which way), so the copy sits the same
        var centre = nm.transform.InverseTransformPoint(root.position);
        restRotation = Quaternion.Inverse(nm.transform.rotation) * root.rotation;
        var scale = root.lossyScale;
        var made = Shots.MakeOff(root.gameObject, Vector3.zero, Quaternion.identity);
        made.name = "v1_combined (Torrara other player)";
        var a = made.GetComponent<PlayerAnimations>();
        chest = chestOf(a);
        head = headOf(a);
        rightArm = rightArmOf(a);
        leftArm = leftArmOf(a);
        weapons = weaponsOf(a) ?? new GameObject[0];
        altWeapons = altWeaponsOf(a) ?? new GameObject[0];
        // Late aims rightArm.GetChild(0), so an arm without a child is rejected here.
        if (chest == null || head == null || rightArm == null || leftArm == null || rightArm.childCount == 0)
        {
            UnityEngine.Object.Destroy(made);
            throw new Exception("its PlayerAnimations isn't as expected");
        }
        // The hat Hats fitted to this player's own head came along: the other player wears only their own.
        foreach (var t in head.GetComponentsInChildren<Transform>(true)) if (t.name.StartsWith("Torrara hat")) UnityEngine.Object.DestroyImmediate(t.gameObject);
        //the parts to paint are collected before Strip touches the copy
        parts = Skins.Collect(made);
        Strip(made);
        guns = new VariantGuns(weapons, altWeapons);
        var renderers = new List<string>();
        //every bit of the copy drawn the whole time and casting its proper shadow
        foreach (var t in made.GetComponentsInChildren<Transform>(includeInactive: true)) t.gameObject.layer = 0;
        foreach (var r in made.GetComponentsInChildren<Renderer>(includeInactive: true))
        {
            r.enabled = true;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            r.forceRenderingOff = false;
            if (r is SkinnedMeshRenderer skinned)
            {
                //the skeleton is only moved by its animation, which our animator drives
                skinned.updateWhenOffscreen = true;
                skinned.gameObject.SetActive(true);
            }
            renderers.Add(r.name);
        }
        foreach (var w in weapons) if (w != null) w.SetActive(false);
        foreach (var w in altWeapons) if (w != null) w.SetActive(false);
        Root = new GameObject("Torrara other player");
        model = made.transform;
        model.SetParent(Root.transform, false);
        model.localPosition = centre;
        model.localRotation = restRotation;
        model.localScale = scale;
        made.SetActive(true);
        //how tall she is: the highest point of any mesh above the model's origin
        var top = float.MinValue;
        foreach (var r in made.GetComponentsInChildren<Renderer>(includeInactive: true))
        {
            //only meshes count, not sprites or particles
            if (r is MeshRenderer || r is SkinnedMeshRenderer) top = Mathf.Max(top, r.bounds.max.y);
        }
        var trueHeight = top - model.position.y;
        if (trueHeight > 0.5f && trueHeight < 20)
        {
            //scaled up to a Minecraft player's height
            sizeUp = Mathf.Clamp(TallBlocks * Coords.U / trueHeight, 1f, 3.5f);
            model.localScale = scale * sizeUp;
        }
        Height = Mathf.Clamp(trueHeight * sizeUp, 0.5f, 30f);
        // This is measured after the rescale above, so the head position is already scaled. The
        // gap is capped at 30% of Height.
        HeadTop = Mathf.Clamp(model.position.y + Height - head.position.y, 0f, Height * 0.3f);
        anim = made.GetComponent<Animator>();
        if (anim != null)
        {
            //she animates every frame, seen or not
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Without root motion the body stays exactly where the root is placed; unscaled time
            // keeps it moving whatever Time.timeScale is.
            anim.applyRootMotion = false;
            anim.updateMode = AnimatorUpdateMode.UnscaledTime;
        }
        if (!loggedParts)
        {
            loggedParts = true;
            Plugin.Log.LogInfo($"KillNet: other players are V1's own third-person body ({weapons.Length} weapons, {altWeapons.Length} alternate; "
                + $"{(anim != null ? "animated" : "no animator")}, {centre.y:0.00} from V1's middle, {sizeUp:0.00}x V1's size: a Minecraft player's height): {string.Join(", ", renderers)}");
        }
    }

    /// <summary>Removes everything in V1's prefab that does anything but draw. Behaviours go in a
    /// few passes, since one often depends on another and can't be removed before it.</summary>
    internal static void Strip(GameObject go)
    {
        // DestroyImmediate lets each pass see only what survived the one before. Canvases are
        // spared on the first pass, and the Animator is never removed because Pose drives it.
        for (var pass = 0; pass < 3; pass++)
        {
            foreach (var b in go.GetComponentsInChildren<Behaviour>(true))
                if (b != null && b is not Animator && (pass > 0 || b is not Canvas))
                    UnityEngine.Object.DestroyImmediate(b);
        }
        // Colliders and Rigidbodies aren't Behaviours, so the passes above leave them for these
        // two loops.
        foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
        foreach (var b in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(b);
    }

    /// <summary>Drives her animator from what she's doing (velocity, ground, sliding, dodging)
    /// rather than replaying every animator parameter.</summary>
    public void Pose(Vector3 velocity, bool ground, bool sliding, bool dodging, bool slam, bool hook, byte weapon, bool alt, float dt)
    {
        if (anim == null) return;
        // The clamped dt is kept for Late, so it eases at the same rate as Pose.
        this.dt = dt = Mathf.Clamp(dt, 0.0001f, 0.1f);
        ShowWeapon(weapon, alt);
        this.velocity = velocity;
        onGround = ground;
        still = sliding || dodging;
        slamming = slam && !ground;
        hooked = hook;
        anim.SetBool("Dodging", dodging);
        anim.SetBool("InAir", !ground);
        anim.SetBool("Sliding", sliding);
        var landWeight = anim.layerCount > 1 ? anim.GetLayerWeight(1) : 0f;
        // Layer 1 is the landing weight set by MoveLand. It fades at 3 per second, so a full
        // landing is gone in about a third of a second.
        if (landWeight > 0) anim.SetLayerWeight(1, Mathf.MoveTowards(landWeight, 0, dt * 3f));
        if (leftArmWeight > 0)
        {
            // A punch at speed 1 sets 2, which lasts two thirds of a second. The layer is capped
            // at 1, so it stays at full for the first third.
            leftArmWeight = Mathf.MoveTowards(leftArmWeight, 0, dt * 3f);
            if (anim.layerCount > 3) anim.SetLayerWeight(3, Mathf.Min(leftArmWeight, 1f));
        }
        directionLerp = Mathf.MoveTowards(directionLerp, sliding ? 1 : 0, dt * 10f);
        var lookDir = Root.transform.rotation * restRotation;
        //sliding turns her the way she's travelling
        model.rotation = directionLerp > 0 && velocity.sqrMagnitude > 0.01f
            ? Quaternion.Lerp(lookDir, Quaternion.LookRotation(velocity.normalized), directionLerp)
            : lookDir;
        //velocities are relative to her root
        var v = Quaternion.Inverse(Root.transform.rotation) * (velocity / 15f);
        if (dodging)
        {
            //the dodge blend takes a horizontal direction only
            var direction = new Vector3(v.x, 0f, v.z).normalized;
            anim.SetFloat("VelX", direction.x);
            anim.SetFloat("VelY", direction.z);
            return;
        }
        //smoothed, since velocities arrive in packet bursts
        anim.SetFloat("VelX", v.x, 0.04f, dt);
        anim.SetFloat("VelY", v.z, 0.04f, dt);
    }

    /// <summary>After her animation: turns chest and head towards where she looks and aims her
    /// gun arm along it.</summary>
    public void Late(Vector3 look)
    {
        if (anim == null) return;
        var lookDir = Quaternion.LookRotation(look, Vector3.up);
        var inBody = Quaternion.Inverse(Root.transform.rotation) * lookDir;
        // These are the animated poses from before the look is applied; the punch and coin blend
        // below returns to them.
        var chestPose = chest.rotation;
        var headPose = head.rotation;
        if (directionLerp > 0)
        {
            //while sliding the chest turns only so far, and the left arm keeps its pose
            var leftArmPose = this.leftArm.rotation;
            // This multiplies onto the pose the animator wrote this frame, so it has to run after
            // the animation and only once per frame.
            chest.localRotation *= inBody;
            // The chest turns at most 45 degrees towards this target in one call.
            chest.rotation = Quaternion.RotateTowards(chest.rotation, Quaternion.Inverse(model.localRotation), 45f);
            this.leftArm.rotation = leftArmPose;
        }
        else chest.localRotation *= inBody;
        head.rotation = lookDir;
        if (aimerWeight < 1) aimerWeight = Mathf.MoveTowards(aimerWeight, 1f, dt * 5f * aimerSpeed);
        // Small weapons (-1, 0, 1) aim the whole arm; big ones, as with BigWeapon below, aim only
        // the gun.
        if (shownWeapon < RemotePlayers.WeaponNailgun) Aim(rightArm, lookDir);
        Aim(rightArm.GetChild(0), lookDir); //the arm's child: its gun
        //a punch or a coin toss holds the chest and head in their animated pose for a while
        if (leftArmWeight > 0)
        {
            chest.rotation = Quaternion.Lerp(chest.rotation, chestPose, leftArmWeight);
            head.rotation = Quaternion.Lerp(head.rotation, headPose, leftArmWeight);
        }
        motion.Run(model, Root.transform, velocity, onGround, still, chest, head, rightArm, leftArm,
            leftArmWeight <= 0.01f, anim, dt, slamming, hooked, look, sizeUp);
    }

    public string Describe()
    {
        if (anim == null) return "no animator";
        var state = "?";
        var now = anim.GetCurrentAnimatorStateInfo(0);
        foreach (var s in new[] { "Grounded", "Slide", "Jump", "InAir", "Dodging", "Intro", "KnockedDown", "Flailing" })
            if (now.IsName(s)) { state = s; break; }
        var armState = "?";
        if (anim.layerCount > 2)
        {
            var hand = anim.GetCurrentAnimatorStateInfo(2);
            foreach (var s in new[] { "WeaponHoldSmall", "WeaponHoldBig", "WeaponShootBig", "WeaponShootSmall",
                "WeaponChangeBig", "WeaponChangeSmall" })
                if (hand.IsName(s)) { armState = s; break; }
        }
        return $"{state}{(anim.IsInTransition(0) ? "~" : "")} vel {anim.GetFloat("VelX"):0.00},{anim.GetFloat("VelY"):0.00} "
            + $"air {(anim.GetBool("InAir") ? 1 : 0)} slide {(anim.GetBool("Sliding") ? 1 : 0)} dodge {(anim.GetBool("Dodging") ? 1 : 0)} "
            + $"slam {(slamming ? 1 : 0)} hook {(hooked ? 1 : 0)} land {(anim.layerCount > 1 ? anim.GetLayerWeight(1) : 0f):0.00} "
            + $"legs x{anim.speed:0.00} arm {armState} weapon {shownWeapon}{(shownAlt ? "alt" : "")}";
    }

    /// <summary>Points a limb along the camera's direction, eased back in after a shot or a
    /// weapon change.</summary>
    void Aim(Transform aimer, Quaternion camera)
    {
        var before = aimer.rotation;
        aimer.rotation = camera;
        // These quarter and half turns line the limb's own axes up with the camera's forward.
        aimer.Rotate(Vector3.right, 90f, Space.Self);
        aimer.Rotate(Vector3.up, 180f, Space.Self);
        // At weight 0 the animated pose stands; at 1 the limb aims fully.
        if (aimerWeight < 1) aimer.rotation = Quaternion.Lerp(before, aimer.rotation, aimerWeight);
    }

    /// <summary>Her weapon variants.</summary>
    VariantGuns guns;

    /// <summary>Shows her weapon; 255 means none (-1). When a different weapon is drawn after
    /// the first, her animator plays its change pose.</summary>
    void ShowWeapon(byte weapon, bool alt)
    {
        var w = weapon == byte.MaxValue ? -1 : weapon;
        if (w == shownWeapon && alt == shownAlt) return;
        // -2 means nothing has been shown yet, so the first weapon doesn't play the change pose.
        var changed = shownWeapon != -2;
        shownWeapon = w;
        shownAlt = alt;
        for (var i = 0; i < weapons.Length; i++)
        {
            // An index past both arrays hides every weapon, the same as -1. Entries in altWeapons
            // beyond weapons.Length are never touched.
            if (weapons[i] != null) weapons[i].SetActive(i == w && !alt);
            if (i < altWeapons.Length && altWeapons[i] != null) altWeapons[i].SetActive(i == w && alt);
        }
        anim.SetBool("BigWeapon", w >= RemotePlayers.WeaponNailgun); //her controller's arm pose for which weapon she's holding
        if (changed)
        {
            anim.SetTrigger("ChangeWeapon");
            aimerWeight = 0; //her guns settle back before they aim again (see Late)
        }
    }

    /// <summary>Colours the body for the given player: as a ghost in versus, otherwise with
    /// the player's skin and paint for the weapon shown.</summary>
    public void Look(Profiles.Info who, byte weapon, bool alt, int variant)
    {
        // Once colouring has thrown, this body is never coloured again.
        if (who == null || looked == "failed") return;
        try
        {
            // New guns are added to the painted parts, and both caches are cleared so the next
            // paint and ghost pass cover them at once.
            if (guns != null && guns.Show(weapon, alt, variant))
            {
                parts.AddRange(guns.Made);
                looked = "";
                ghostScanAt = -100;
            }
            if (Versus.On && !Spectate.Active)
            {
                Ghost(who);
                return;
            }
            if (ghosted.Count > 0) Unghost();
            Skins.SkinBody(Root, who, skin);
            // PaintVersion is part of the key, so a changed paint repaints even on the same
            // weapon.
            var key = $"{weapon}|{alt}|{variant}|{who.PaintVersion}";
            // No weapon shown means no paint; the key stays as it was, so the next weapon is
            // painted.
            if (key != looked && weapon != byte.MaxValue)
            {
                looked = key;
                Skins.Paint(parts, who, weapon, alt, variant);
            }
        }
        catch (Exception e)
        {
            looked = "failed";
            Plugin.Log.LogWarning("KillNet: couldn't colour another player's V1 (" + e.Message + ")");
        }
    }

    /// <summary>See through but still there: every renderer on the see-through shader, casting
    /// no shadow. The original materials are kept so Unghost can put them back.</summary>
    void Ghost(Profiles.Info who)
    {
        var colour = who.Color;
        var key = ColorUtility.ToHtmlStringRGB(colour);
        var now = Time.unscaledTime;
        //the same colour's already done, and the tree walked twice a second is plenty
        if (key == ghostKey && now - ghostScanAt < 0.5f) return;
        ghostKey = key;
        ghostScanAt = now;
        foreach (var r in Root.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
            // The first materials seen are recorded once, so a later pass never stores ghost
            // materials as the originals.
            if (!ghosted.TryGetValue(r, out var original))
                ghosted[r] = original = (r.sharedMaterials, r.shadowCastingMode);
            var mats = new Material[original.mats.Length];
            for (var i = 0; i < mats.Length; i++) mats[i] = GhostOf(original.mats[i], colour);
            // Materials are reassigned only when they differ.
            if (!SameMats(r.sharedMaterials, mats)) r.sharedMaterials = mats;
            // Shadow-only renderers are left as they are, since turning them off would hide them
            // entirely.
            if (r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }

    void Unghost()
    {
        foreach (var kv in ghosted)
        {
            // Renderers destroyed since then compare equal to null and are skipped.
            if (kv.Key == null) continue;
            kv.Key.sharedMaterials = kv.Value.mats;
            // The shadow is restored only if it is still the Off that Ghost set.
            if (kv.Key.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.Off)
                kv.Key.shadowCastingMode = kv.Value.shadow;
        }
        ghosted.Clear();
        ghostKey = "";
        looked = ""; //so the paint is put back the next time
    }

    /// <summary>Whether two material lists are the same</summary>
    static bool SameMats(Material[] a, Material[] b)
    {
        // Any null list counts as different.
        if (a == null || b == null || a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    static Material GhostOf(Material original, Color colour)
    {
        var shader = GhostShader();
        if (shader == null) return original;
        // A single material is cached for all ghosts. If it has been destroyed, it is built again.
        if (ghostMats.TryGetValue("ghost", out var m) && m != null) return m;
        // Queue 3100 lies in Unity's transparent range (from 3000), so ghosts draw after opaque
        // geometry.
        m = new Material(shader) { name = "Torrara versus ghost", renderQueue = 3100 };
        //one shared tint for every ghost, not the player's colour
        m.mainTexture = Texture2D.whiteTexture;
        if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", GhostTint);
        else m.color = GhostTint;
        ghostMats["ghost"] = m;
        return m;
    }

    /// <summary>The alpha-blended particle shader, by name or among the loaded shaders; failing
    /// both, the sprite shader; failing that, none, and the body isn't ghosted</summary>
    static Shader GhostShader()
    {
        // The search runs once per session; if it found nothing, it is not tried again.
        if (ghostShader != null || ghostShaderLooked) return ghostShader;
        ghostShaderLooked = true;
        ghostShader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
        if (ghostShader == null)
            foreach (var s in Resources.FindObjectsOfTypeAll<Shader>())
                if (s != null && s.name.EndsWith("Particles/Alpha Blended")) { ghostShader = s; break; }
        if (ghostShader == null) ghostShader = Shader.Find("Sprites/Default");
        Plugin.Log.LogInfo("versus: the others drawn as ghosts (" + (ghostShader != null ? ghostShader.name : "no see-through shader here: as they are") + ")");
        return ghostShader;
    }

    public void Move(byte move, float value, bool heard = true)
    {
        // Once set, this stays set.
        HeardMoves |= heard;
        if (anim == null) return;
        switch (move)
        {
            case MoveShoot: Shoot(value); break;
            case MovePunch:
                anim.SetTrigger("Punch");
                anim.SetFloat("PunchSpeed", value);
                // The speed is floored at 0.1, so the weight is at most 20; a speed of 1 gives 2.
                leftArmWeight = 2f / Mathf.Max(value, 0.1f);
                motion.Kick(4f, 16f);
                break;
            case MoveCoin: anim.SetTrigger("CoinToss"); leftArmWeight = 1f; break;
            case MoveJump: anim.SetTrigger("Jump"); break;
            // The landing weight is kept between 0 and 1; Pose fades it.
            case MoveLand: if (anim.layerCount > 1) anim.SetLayerWeight(1, Mathf.Clamp01(value)); break;
        }
    }

    public void Shoot(float speed)
    {
        anim.SetTrigger("Shoot");
        anim.SetFloat("ShootSpeed", speed);
        //her gun eases back to aiming after the shot
        aimerWeight = 0;
        aimerSpeed = speed;
        //a heavier gun throws her back that bit more
        motion.Kick(shownWeapon >= RemotePlayers.WeaponRailcannon ? 12f : shownWeapon == RemotePlayers.WeaponShotgun ? 9f : 5f, 0f);
    }

    /// <summary>A new level: look for the player's body again.</summary>
    public static void LevelChanged() => noneHere = false;

    /// <summary>Hooks the player's own animation triggers so they're sent to the others.</summary>
    public static void Install(Harmony harmony)
    {
        Hook(harmony, "Shoot", nameof(AfterShoot));
        Hook(harmony, "Punch", nameof(AfterPunch));
        Hook(harmony, "CoinToss", nameof(AfterCoin));
        Hook(harmony, "Jump", nameof(AfterJump));
        Hook(harmony, "Land", nameof(AfterLand));
    }

    static void Hook(Harmony harmony, string method, string postfix)
    {
        // A missing method makes AccessTools.Method return null and Patch throw; the error is
        // logged for that one trigger, and the other hooks are still installed.
        try { harmony.Patch(AccessTools.Method(typeof(PlayerAnimations), method), postfix: new HarmonyMethod(typeof(V1Body), postfix)); }
        catch (Exception e) { Plugin.Log.LogError("KillNet: couldn't hook ULTRAKILL's PlayerAnimations." + method + " (" + e.Message + "); other players won't see it"); }
    }

    /// <summary>
    /// Harmony hands the patched method's arguments to a postfix by parameter name, so "speed" and
    /// "force" here must keep the names PlayerAnimations uses, or the patch fails when it is
    /// applied.
    /// </summary>
    static void AfterShoot(float speed) => Send(MoveShoot, speed);
    static void AfterPunch(float speed) => Send(MovePunch, speed);
    static void AfterCoin() => Send(MoveCoin, 0f);
    static void AfterJump() => Send(MoveJump, 0f);
    static void AfterLand(float force) => Send(MoveLand, force);

    /// <summary>Sent only while sharing or in ghost mode</summary>
    static void Send(byte move, float value)
    {
        // With neither on, nothing is sent and the others never hear the move.
        if (!Room.Sharing && !Room.Ghosts) return;
        KillNet.Send(Channel.Animation, KillNet.ToRoom, w =>
        {
            // The layout is a byte, a float and then the sender's time as a float; Read takes them
            // in this same order.
            w.Write(move);
            w.Write(value);
            //the sender's clock, for the receiver to smooth by
            w.Write(Time.unscaledTime);
        });
    }

    public static void Read(BinaryReader r, out byte move, out float value, out float at)
    {
        move = r.ReadByte();
        value = r.ReadSingle();
        //older messages carry no time
        at = r.BaseStream.Length - r.BaseStream.Position >= 4 ? r.ReadSingle() : float.NaN;
    }
}
