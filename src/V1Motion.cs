/*
 * Layers procedural motion onto the player's body rig each frame. Apply gathers movement, ground,
 * slam and hook state from the game's singletons and passes it to one shared V1Motion, whose Run
 * rotates the chest, restores the head and right arm, and swings or aims the left arm. Run carries
 * eased state between calls (lean, roll, twist, swing, turn, recoil, breathing phase), so each
 * instance should follow a single body. Find caches the foot bones whenever the body changes, and
 * Kick adds recoil that Run then decays.
 */
using System;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Torrara;

internal sealed class V1Motion
{
    /// <summary>
    /// These accessors read private bone and weight fields of PlayerAnimations by field name.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerAnimations, Transform> ChestOf = AccessTools.FieldRefAccess<PlayerAnimations, Transform>("chest");
    static readonly AccessTools.FieldRef<PlayerAnimations, Transform> HeadOf = AccessTools.FieldRefAccess<PlayerAnimations, Transform>("head");
    static readonly AccessTools.FieldRef<PlayerAnimations, Transform> RightArmOf = AccessTools.FieldRefAccess<PlayerAnimations, Transform>("rightArm");
    static readonly AccessTools.FieldRef<PlayerAnimations, Transform> LeftArmOf = AccessTools.FieldRefAccess<PlayerAnimations, Transform>("leftArm");
    static readonly AccessTools.FieldRef<PlayerAnimations, float> LeftArmWeightOf = AccessTools.FieldRefAccess<PlayerAnimations, float>("leftArmWeight");

    /// <summary>
    /// This is the instance Apply drives, and the only one whose bone search Find logs.
    /// </summary>
    static readonly V1Motion mine = new V1Motion();

    public static void Apply(PlayerAnimations pa)
    {
        var nm = MonoSingleton.GetInstance(typeof(NewMovement)) as NewMovement;
        // Without animations, movement or its rigidbody, the frame is skipped and nothing is
        // rotated.
        if (pa == null || nm == null || nm.rb == null) return;
        var grounded = nm.gc != null && nm.gc.onGround;
        // This reduces to sliding or boosting, and it zeroes the grounded forward lean and the
        // stride weight.
        var still = nm.sliding || (nm.boost && !nm.sliding);
        var slamming = nm.gc != null && nm.gc.heavyFall && !grounded;
        var hookActive = false;
        // Any exception while reading the hook arm is swallowed, and the hook then counts as
        // inactive.
        try { var h = MonoSingleton<HookArm>.Instance; hookActive = h != null && h.state != HookState.Ready; } catch { }
        // The camera's forward is preferred over the body's, and it only matters for aiming the
        // left arm while hooked.
        var look = nm.cc != null ? nm.cc.transform.forward : nm.transform.forward;
        mine.Run(pa.transform, nm.transform, nm.rb.velocity, grounded,
            still: still, chest: ChestOf(pa), head: HeadOf(pa),
            rightArm: RightArmOf(pa), leftArm: LeftArmOf(pa), leftFree: LeftArmWeightOf(pa) <= 0.01f,
            anim: null, slam: slamming, hooked: hookActive, look: look);
    }

    public void Kick(float pitch, float yaw)
    {
        // One Update can receive the same recoil from the jab and the kick: take the larger impulse
        // rather than letting whichever writer runs second erase it.
        kickPitch = Mathf.Max(kickPitch, pitch);
        // Yaw recoil accumulates instead, and Run decays both values back toward zero.
        kickYaw += yaw;
    }

    private Transform found, leftFoot, rightFoot;
    private float lean, roll, twist, swing, lastYaw, turn, kickPitch, kickYaw, breath;
    private bool haveYaw;
    private float hookArm;

    public void Run(Transform body, Transform basis, Vector3 velocity, bool ground, bool still,
        Transform chest, Transform head, Transform rightArm, Transform leftArm,
        bool leftFree, Animator anim, float dt = -1f, bool slam = false, bool hooked = false,
        Vector3 look = default, float legScale = 1f)
    {
        if (body == null || chest == null || head == null || rightArm == null) return;
        if (body != found) Find(body);
        // A non-positive dt falls back to the frame time. It is floored at 0.0001 so the turn-rate
        // division stays finite.
        dt = Mathf.Max(dt > 0f ? dt : Time.deltaTime, 0.0001f);
        var v = basis.InverseTransformDirection(velocity);
        var speed = new Vector2(v.x, v.z).magnitude;
        // Stride weight example: grounded at speed 8 gives 0.5, and 16 or more gives 1; airborne
        // or still gives 0.
        var weight = ground && !still ? Mathf.Clamp01(speed / 16f) : 0f;
        var yaw = basis.eulerAngles.y;
        // Turn rate sampled on the raw yaw each frame before any smoothing of the response:
        // smoothing it away at the source would delay the lean rather than just damp it.
        var signedTurn = haveYaw ? Mathf.DeltaAngle(lastYaw, yaw) / dt : 0f;
        lastYaw = yaw;
        haveYaw = true;
        // Turning at 120 degrees per second targets 0.5, and anything past 240 clamps to ±1 before
        // the smoothing.
        turn = Mathf.Lerp(turn, Mathf.Clamp(signedTurn / 240f, -1f, 1f), 1f - Mathf.Exp(-dt * 8f));
        var facing = 0f;
        if (leftFoot != null && rightFoot != null)
        {
            // The signed distance between the feet along the facing direction shows which foot is
            // ahead.
            var span = Vector3.Dot(leftFoot.position - rightFoot.position, basis.forward);
            // The straddle of the feet, decaying slowly and never below a minimum stride.
            legSpan = Mathf.Max(legSpan * (1f - dt * 0.5f), Mathf.Abs(span), 0.3f);
            // Example: a span of 0.45 against a legSpan of 0.6 gives a facing of 0.75.
            facing = Mathf.Clamp(span / legSpan, -1f, 1f);
        }
        var ease = 1f - Mathf.Exp(-dt * 12f);
        // Forward lean example: a grounded v.z of 8 gives 7.5 degrees. Falling at 30 gives 15,
        // which clamps to 12; a slam always gives 28.
        var fl = slam ? RemoteTuning.SlamLean
            : ground ? Mathf.Clamp(v.z / 16f, -1f, 1f) * 15f * (still ? 0f : 1f)
            : Mathf.Clamp(-v.y * 0.5f, -14f, 12f);
        var fr = slam ? 0f
            : Mathf.Clamp(-v.x / 16f, -1f, 1f) * (ground ? 10f : 6f) - turn * 10f * Mathf.Max(weight, 0.3f);
        lean = Mathf.Lerp(lean, fl, ease);
        roll = Mathf.Lerp(roll, fr, ease);
        twist = Mathf.Lerp(twist, -facing * 14f * weight, 1f - Mathf.Exp(-dt * 20f));
        swing = Mathf.Lerp(swing, facing * 38f * weight, 1f - Mathf.Exp(-dt * 20f));
        // Decay scales with size: a pitch of 10 falls at max(40, 90) = 90 degrees per second.
        kickPitch = Mathf.MoveTowards(kickPitch, 0f, dt * Mathf.Max(40f, kickPitch * 9f));
        kickYaw = Mathf.MoveTowards(kickYaw, 0f, dt * Mathf.Max(60f, Mathf.Abs(kickYaw) * 8f));
        breath += dt * Mathf.Lerp(1.6f, 4f, weight);
        var bob = Mathf.Sin(breath) * Mathf.Lerp(1.8f, 0.6f, weight) * (ground ? 1f : 0.3f);
        // The head, right arm and its first child are saved here and restored after the chest
        // rotates, so they keep their world orientation.
        var headRot = head.rotation;
        var rightRot = rightArm.rotation;
        var hand = rightArm.childCount > 0 ? rightArm.GetChild(0) : null;
        var handRot = hand != null ? hand.rotation : Quaternion.identity;
        chest.rotation = Quaternion.AngleAxis(twist + kickYaw, basis.up)
            * Quaternion.AngleAxis(lean + bob - kickPitch, basis.right)
            * Quaternion.AngleAxis(roll, basis.forward) * chest.rotation;
        head.rotation = headRot;
        rightArm.rotation = rightRot;
        if (hand != null) hand.rotation = handRot;
        // The left arm only moves while its animation weight is about zero; otherwise the hook
        // blend is reset.
        if (leftArm != null && leftFree)
        {
            var carry = ground ? 0f : -25f;
            leftArm.rotation = Quaternion.AngleAxis(swing + carry + bob * 2f, basis.right) * leftArm.rotation;
            hookArm = Mathf.Lerp(hookArm, hooked ? 1f : 0f, 1f - Mathf.Exp(-dt * RemoteTuning.HookArmEase));
            if (hookArm > 0.01f && look.sqrMagnitude > 0.01f)
            {
                // The reach rotation faces the look direction, turned by fixed 90 and 180 degree
                // offsets, and is blended in by hookArm.
                var reach = Quaternion.LookRotation(look, Vector3.up)
                    * Quaternion.AngleAxis(90f, Vector3.right) * Quaternion.AngleAxis(180f, Vector3.up);
                leftArm.rotation = Quaternion.Slerp(leftArm.rotation, reach, hookArm);
            }
        }
        else hookArm = 0f;
        // Apply passes no animator, so the local player's animation speed is left alone.
        if (anim != null) Legs(anim, speed, weight, dt, legScale);
    }

    private float legSpan = 1f;

    // legScale is the ratio of the body's leg bones to the reference's own. A value above one
    // means the bones are longer, so the clip has to be played slower.
    private float legSpeed = 1f;

    /// <summary>
    /// Example: speed 30 with legScale 1 gives 2, clamped to 1.8. Below run 0.2 the clip plays at
    /// 1.
    /// </summary>
    private void Legs(Animator anim, float speed, float run, float dt, float legScale)
    {
        // Cadence follows pace: at walking speed the clip plays at its tuned rate, and it
        // speeds up in proportion once the speed passes the run clip's own.
        var target = run < 0.2f ? 1f : Mathf.Clamp((Mathf.Max(1f, speed / RemoteTuning.RunClipSpeed)) / Mathf.Max(legScale, 0.1f), RemoteTuning.LegSpeedMin, RemoteTuning.LegSpeedMax);
        // Eased, so the cycle is not mistimed mid-stride when the pace changes.
        legSpeed = Mathf.Lerp(legSpeed, target, 1f - Mathf.Exp(-dt * RemoteTuning.LegSpeedEase));
        // This sets the speed of the whole animator, not just the leg motion.
        anim.speed = legSpeed;
    }

    private void Find(Transform body)
    {
        // It is stored first, so the bone search runs only once per body.
        found = body;
        leftFoot = rightFoot = null;
        var bestLeft = 0;
        var bestRight = 0;
        var seen = new StringBuilder();
        foreach (var t in body.GetComponentsInChildren<Transform>(true))
        {
            var n = t.name.ToLowerInvariant();
            // Example: "Foot_L" ranks 3, "shin.r" ranks 2 and "thigh" ranks 1.
            var rank = n.Contains("foot") || n.Contains("ankle") ? 3 :
                n.Contains("calf") || n.Contains("shin") || n.Contains("knee") || n.Contains("lowerleg") ? 2 :
                n.Contains("leg") || n.Contains("thigh") ? 1 : 0;
            if (rank == 0) continue;
            seen.Append(' ').Append(t.name);
            var side = Side(n);
            // The strict comparison keeps the first bone of the highest rank on each side, and
            // bones with no side are skipped.
            if (side < 0 && rank > bestLeft) { bestLeft = rank; leftFoot = t; }
            else if (side > 0 && rank > bestRight) { bestRight = rank; rightFoot = t; }
        }
        if (this == mine) Plugin.Log.LogInfo($"third person: V1's body moves above the legs too (feet: {(leftFoot != null ? leftFoot.name : "?")}, {(rightFoot != null ? rightFoot.name : "?")}; legs:{seen})");
    }

    private static int Side(string n)
    {
        // Left is tested first, so a name that matches both sides counts as left; for example,
        // "thigh_r" returns 1.
        if (n.Contains("left") || n.EndsWith(".l") || n.EndsWith("_l") || n.EndsWith(" l")
            || n.StartsWith("l_") || n.StartsWith("l.") || n.Contains("_l_") || n.Contains(".l.")) return -1;
        if (n.Contains("right") || n.EndsWith(".r") || n.EndsWith("_r") || n.EndsWith(" r")
            || n.StartsWith("r_") || n.StartsWith("r.") || n.Contains("_r_") || n.Contains(".r.")) return 1;
        return 0;
    }
}
