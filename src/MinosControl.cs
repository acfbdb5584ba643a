/*
 * Lets one machine's player steer Minos Prime while every other machine in the room plays a copy
 * of him. Harmony patches replace his own physics step and attack picking. Frame walks him with
 * each frame's delta. On the steering machine it also picks a target from the camera, turns key
 * presses into moves through Keys, Ready and Do, and sends snapshots through Send. Other machines
 * store HandleState snapshots, Sample them a short delay behind the host's clock, and replay sent
 * moves through HandleAttack. All state is static around the single Body, and Release clears it
 * and gives the local player back.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace Torrara
{
    // Minos under a player's control. On the controlling machine his keys and camera walk him and
    // start ULTRAKILL's own moves on him; his state and each move are sent out, and the other
    // machines follow the state and replay the moves on their copy of him.

    [HarmonyPatch]
    internal static class MinosControl
    {
        // The moves a player can send, and the order Minos plays them in.
        public const byte AttCombo = 1, AttBoxing = 2, AttDropkick = 3, AttUppercut = 4,
            AttProjectile = 5, AttJump = 6, AttRiderKick = 7, AttDropAttack = 8,
            AttDownSwing = 9, AttTeleportGround = 10, AttTeleportAir = 11,
            AttChain = 12, AttCut = 13;

        /// <summary>
        /// Send compares unscaled time against sentAt, so snapshots keep this pace even when the
        /// game's time scale is slowed.
        /// </summary>
        private const float SendEvery = 0.05f;   // twenty times a second, like everyone else
        /// <summary>
        /// Measured in unscaled time from teleportedAt, which Do sets. Ready refuses both teleports
        /// until it has passed, and TeleportLeft counts down what remains.
        /// </summary>
        private const float TeleportCooldown = 1.5f;
        private const float BufferFor = 0.3f;    // how long a key waits for a move to come free

        // The third-person camera: behind his back, level with his shoulders, with the room between.
        private const float CameraDistance = 11f;
        /// <summary>
        /// Place aims the third-person camera at the focus raised by this much, then sets it back
        /// CameraDistance along the view.
        /// </summary>
        private const float CameraRaise = 1.5f;
        /// <summary>
        /// On the steering machine Drive caps his rest between moves at this value on every physics
        /// step, so the next move is never held up longer than 0.15 seconds.
        /// </summary>
        private const float MaxRest = 0.15f;
        /// <summary>
        /// Drive raises the animator to at least this speed on the steering machine. It skips this
        /// while a chain is waiting, because ChainSlow holds the speed low on purpose then.
        /// </summary>
        private const float MinAnimSpeed = 1.2f;
        /// <summary>
        /// Upper bound on how long Keys keeps a pressed key, even while he stays busy. For example,
        /// a key pressed at 1.0 s while a move runs until 2.6 s is dropped at 2.5 s.
        /// </summary>
        private const float HoldFor = 1.5f;
        /// <summary>
        /// Sample turns local time into host time and subtracts this, so there is usually a newer
        /// snapshot to blend towards. At twenty snapshots a second it is about two of them.
        /// </summary>
        private const float Delay = 0.1f;        // how far behind the host's clock the copies play
        /// <summary>
        /// Three layer bits for the sphere cast in Place. Only colliders on these layers pull the
        /// third-person camera in.
        /// </summary>
        private const int CameraBlockers = (1 << 8) | (1 << 24) | (1 << 26);

        /// <summary>
        /// Awake, Controls and nearly every method read this. Release sets it back to null.
        /// </summary>
        public static MinosPrime Body;   // his own body
        /// <summary>
        /// One above int.MinValue, which stands for nobody, so the two TargetId values never
        /// collide.
        /// </summary>
        public const int TargetEnemy = int.MinValue + 1;   // chasing another enemy, not any player

        /// <summary>
        /// The EnemySync id of the chosen enemy, with 0 meaning none. It goes out with every
        /// snapshot and move so copies can resolve the same enemy through EnemySync.Find.
        /// </summary>
        private static uint targetEnemyId;   // which enemy, on every machine the same
        private const float EnemyCone = 25f;     // how far from ahead a head has to be to count
        private const float EnemyReach = 150f;   // and how near
        /// <summary>
        /// Frame writes this into his EnemyIdentifier's target each frame, and Aim also writes it
        /// just before a move is invoked.
        /// </summary>
        private static EnemyTarget chosen;       // where he is aiming, whatever that is
        private static EnemyTarget playerTarget; // this machine's own player, built once
        /// <summary>
        /// Created once and shared by Choose and TargetOf, which each move it to their own spot
        /// before use.
        /// </summary>
        private static Transform aimMarker;      // a point out in front of him, when nobody is
        /// <summary>
        /// The EnemyTarget wrapped around aimMarker, built together with it.
        /// </summary>
        private static EnemyTarget aimTarget;
        // A key pressed while a move was still going, wanting the next one. 0 is nothing.
        private static int buffered;
        /// <summary>
        /// Send works out his velocity from the distance to this point divided by the time since
        /// the last send.
        /// </summary>
        private static Vector3 lastSentPos;
        /// <summary>
        /// Shared by Fixed and Frame, so only the first failure from either of them is ever logged.
        /// </summary>
        private static bool loggedDrive;

        /// <summary>
        /// Bits of the snapshot's flag byte, ORed together. A grounded, walking Minos sends 1 | 4 =
        /// 5.
        /// </summary>
        private const byte SnapGrounded = 1;
        private const byte SnapInAction = 2;
        private const byte SnapWalking = 4;
        private const byte SnapDead = 8;
        private const byte SnapFree = 16;       // Minos riding with nobody's machine

        /// <summary>
        /// Drive adds physics steps here while a snapshot says he is standing idle but the copy is
        /// not. At 1.5 seconds it warps him, and any other case resets it to zero.
        /// </summary>
        private static float divergedFor;           // long off from where he should be
        /// <summary>
        /// A floor on ground speed. Walk uses the navmesh agent's own speed when that is higher.
        /// </summary>
        private const float WalkSpeed = 24f;
        private const float AirSpeed = 22f;
        /// <summary>
        /// Walk moves horizontal air velocity towards AirSpeed at this rate. From rest with the
        /// keys held, he reaches 22 after about 22 / 90 = 0.24 seconds.
        /// </summary>
        private const float AirAccel = 90f;
        /// <summary>
        /// Set by Walk and written by Drive into the animator's Walking bool, which Send reads back
        /// for the copies.
        /// </summary>
        private static bool walkingNow;              // whether his inputs say he is moving

        /// <summary>
        /// Release restores the local player only when KeepV1Away has set this.
        /// </summary>
        private static bool v1Away;     // this machine's own player has been put aside
        /// <summary>
        /// The SelfTarget property rebuilds this whenever the body's EnemyIdentifier changes, and
        /// returns null while he is dead or missing.
        /// </summary>
        private static EnemyTarget selfTarget;    // him as a target, built once

        // Chaining. A combo swing that hit something slows down and waits; pressing swing again
        // before the window closes carries it on into the next swing.
        private const float ChainWindow = 0.35f;
        /// <summary>
        /// HitEnded multiplies the animator speed by this while a chain waits. For example, 1.2
        /// becomes 0.18.
        /// </summary>
        private const float ChainSlow = 0.15f;
        private static bool chainPressed;    // pressed since the hit, not yet taken
        /// <summary>
        /// True from HitEnded slowing a swing until a press, a timeout in ChainTick, or a reset
        /// releases it.
        /// </summary>
        private static bool chainWaiting;
        /// <summary>
        /// Unscaled time at which ChainTick cuts a waiting chain.
        /// </summary>
        private static float chainUntil;

        /// <summary>
        /// SwingOver applies this as a minimum, so a fall already faster than 45 keeps its speed.
        /// </summary>
        private const float DropAfterSwing = 45f;  // downward speed given to him when the swing ends in the air

        /// <summary>
        /// The scale factor for bones folded away in first person, and for the head when folding
        /// cannot be done.
        /// </summary>
        private const float Shrunk = 0.001f;
        /// <summary>
        /// The fraction of each light's intensity that Dim leaves on. Undim puts back the stored
        /// originals.
        /// </summary>
        private const float DimTo = 0.3f;

        /// <summary>
        /// False when there is no body or when any of his parents is inactive.
        /// </summary>
        public static bool Awake => Body != null && Body.gameObject.activeInHierarchy;

        /// <summary>
        /// The patches check this so that any other Minos Prime in the scene runs unmodified.
        /// </summary>
        public static bool Controls(MinosPrime mp)
            => MinosMode.Active && mp != null && mp == Body;

        /// <summary>
        /// int.MinValue means nobody, so the aim point ahead is used. TargetEnemy means the enemy
        /// held in targetEnemyId. Any other value is a player id.
        /// </summary>
        public static int TargetId { get; private set; } = int.MinValue;

        // His own choice of attack is switched off on the body that is being steered.
        [HarmonyPatch(typeof(MinosPrime), "PickGroundedAttack")]
        [HarmonyPrefix]
        private static bool NoGroundedAttack(MinosPrime __instance) => !Controls(__instance);

        /// <summary>
        /// Returning false skips the game's method, but only for the steered body.
        /// </summary>
        [HarmonyPatch(typeof(MinosPrime), "PickAirAttack")]
        [HarmonyPrefix]
        private static bool NoAirAttack(MinosPrime __instance) => !Controls(__instance);

        // A downswing that ends in the air leaves him kinematic; he is let fall again, fast.
        [HarmonyPatch(typeof(MinosPrime), "StopAction")]
        [HarmonyPrefix]
        private static void SwingOverBefore(MinosPrime __instance, out bool __state)
        {
            // The check happens before StopAction runs, and the result is handed to the postfix
            // through __state.
            __state = false;
            if (!MinosMode.Active || __instance == null || __instance != Body
                || !inActionOf(__instance)) return;
            var a = animOf(__instance);
            __state = a != null && a.GetCurrentAnimatorStateInfo(0).IsName("DownSwing");
        }

        [HarmonyPatch(typeof(MinosPrime), "StopAction")]
        [HarmonyPostfix]
        private static void SwingOver(MinosPrime __instance, bool __state)
        {
            // The postfix acts only when a DownSwing was running and the ground check does not
            // report him on the ground.
            if (!__state) return;
            var gce = gceOf(__instance);
            var rb = rbOf(__instance);
            if (rb == null || (gce != null && gce.onGround)) return;
            rb.isKinematic = false;
            var v = rb.velocity;
            // Min keeps any faster fall. A vertical speed of -10 becomes -45, while -60 stays -60.
            rb.velocity = new Vector3(v.x, Mathf.Min(v.y, -DropAfterSwing), v.z);
        }

        // An air attack aimed at nothing is turned down towards the ground, or not done at all.
        [HarmonyPatch(typeof(MinosPrime), "AirRaycastAttack")]
        [HarmonyPrefix]
        private static bool SafeAirAttack(MinosPrime __instance, ref Vector3 direction)
        {
            // Other Minos Prime instances, and a body with no aiming bone, run the game's attack
            // unchanged.
            if (!Controls(__instance) || __instance.aimingBone == null) return true;
            var origin = __instance.aimingBone.position;
            int mask = LayerMaskDefaults.Get(LMD.Environment);
            // If a 250-unit environment ray along the intended direction hits something, the
            // direction is left as it is.
            if (Physics.Raycast(origin, direction, 250f, mask)) return true;

            var flat = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            // Each drop is tried in turn, steeper each time. Flat plus 0.5 down is about 27
            // degrees below level, 1 is 45, 2 about 63 and 4 about 76, and the first one that hits
            // is used.
            foreach (var drop in new[] { 0.5f, 1f, 2f, 4f })
            {
                var d = (flat + Vector3.down * drop).normalized;
                if (Physics.Raycast(origin, d, 250f, mask)) { direction = d; return true; }
            }
            // Straight down is the last try.
            if (Physics.Raycast(origin, Vector3.down, 250f, mask))
            { direction = Vector3.down; return true; }

            // Nothing was found below him either, so the move is called off.
            Plugin.Log.LogInfo("minos: his air attack met nothing: not done");
            inActionOf(__instance) = false;
            // Marking the rider kick as used makes Ready refuse another rider kick.
            hasRiderKickedOf(__instance) = true;
            var anim = animOf(__instance);
            if (anim != null) anim.Play("Falling", 0, 0f);
            // Returning false skips the game's attack entirely.
            return false;
        }

        /// <summary>
        /// For example, a teleport at 10.0 s leaves 0.9 s at 10.6 s, and never less than zero.
        /// </summary>
        public static float TeleportLeft
            => Mathf.Max(0f, TeleportCooldown - (Time.unscaledTime - teleportedAt));

        // Resting between moves, the way the bar shows it.
        public static bool Tired
            => Awake && cooldownOf(Body) > 0f && !inActionOf(Body) && activatedOf(Body);

        /// <summary>
        /// TargetId goes in the high 32 bits and the enemy id in the low 32. The cast through uint
        /// stops a negative id from sign-filling the upper bits, so TargetEnemy gives a high word
        /// of 0x80000001.
        /// </summary>
        public static long TargetKey => ((long)(uint)TargetId << 32) | targetEnemyId;

        // What he is chasing, for locking onto. False if it is not him.
        public static bool TargetFor(EnemyIdentifier eid, out EnemyTarget target)
        {
            target = null;
            // The EnemyIdentifier is compared as a plain reference.
            if (!MinosMode.Active || Body == null || eid == null || (object)eidOf(Body) != eid) return false;
            target = chosen;
            // Also false when he is the one asked about but nothing is chosen yet.
            return target != null;
        }

        /// <summary>
        /// The prefix returns false for the steered body even when Drive throws, so the game's own
        /// FixedUpdate never runs for him.
        /// </summary>
        [HarmonyPatch(typeof(MinosPrime), "FixedUpdate")]
        [HarmonyPrefix]
        private static bool Fixed(MinosPrime __instance)
        {
            if (!Controls(__instance)) return true;
            try { Drive(__instance); }
            catch (Exception e)
            {
                if (!loggedDrive)
                {
                    loggedDrive = true;
                    Plugin.Log.LogWarning($"minos: couldn't move him ({e})");
                }
            }
            // Instead of ULTRAKILL's own step.
            return false;
        }

        private static void Drive(MinosPrime mp)
        {
            if (!activatedOf(mp)) return;   // he only acts once they are fighting him
            // ChainTick runs on every machine, so a waiting chain also times out on copies, using
            // the copy window HitEnded set.
            ChainTick(mp);
            if (MinosMode.IAmMinos)
            {
                // Held at zero on each step, but only on the steering machine.
                attackAmountOf(mp) = 0;
                if (cooldownOf(mp) > MaxRest) cooldownOf(mp) = MaxRest;
                var animator = animOf(mp);
                if (animator != null && animator.speed < MinAnimSpeed && !chainWaiting) animator.speed = MinAnimSpeed;
            }
            // Called by reflection because the game's FixedUpdate, which would otherwise run it,
            // is skipped.
            customPhysics.Invoke(mp, null);   // gravity the game's way

            var anim = animOf(mp);
            var gce = gceOf(mp);
            bool inAction = inActionOf(mp);
            // A jump in progress counts as airborne even if the ground check still touches.
            bool grounded = gce != null && gce.onGround && !jumpingOf(mp);
            float dt = Time.fixedDeltaTime;
            var tr = mp.transform;
            // A copy left in the air while the host has him standing is put back after a while.
            if (!MinosMode.IAmMinos && !(!inAction && grounded))
                if (Sample(out var cs))
                {
                    // This only applies on copies that are airborne or mid-move. It counts while
                    // the host says grounded and idle and the copy is not in a move, and resets
                    // otherwise.
                    divergedFor = (cs.Flags & SnapGrounded) != 0 && (cs.Flags & SnapInAction) == 0
                        && !inAction ? divergedFor + dt : 0f;
                    if (divergedFor > 1.5f) { divergedFor = 0f; Warp(mp, cs.Pos); }
                }

            // Left alone during moves so that their own animator states are not disturbed.
            if (anim != null && !inAction) anim.SetBool("Walking", walkingNow);

            // Turned towards his target while a move is tracking it.
            var eid = eidOf(mp);
            var tgt = eid != null ? eid.target : null;
            // With plain tracking he faces playerPos, which Aim keeps level with him. With full
            // tracking he faces the target itself, measured from the height of his aiming bone, so
            // he pitches towards it.
            if (tgt != null && (trackingOf(mp) || fullTrackingOf(mp)))
            {
                if (!fullTrackingOf(mp)) tr.LookAt(playerPosOf(mp));
                else tr.rotation = Quaternion.LookRotation(
                    tgt.position - new Vector3(tr.position.x, mp.aimingBone.position.y, tr.position.z));
            }
        }

        // Where the keys walk him, relative to the camera; on the other machines, where the
        // snapshots say he is.
        private static void Walk(MinosPrime mp, float dt)
        {
            // Cleared first, so a walk from the previous frame never lingers past a return.
            walkingNow = false;
            // There is no walking during a move, and none before the fight has activated him.
            if (!activatedOf(mp) || inActionOf(mp)) return;
            var gce = gceOf(mp);
            var nma = nmaOf(mp);
            bool grounded = gce != null && gce.onGround && !jumpingOf(mp);
            // The agent is used only when it is enabled and standing on the navmesh. Otherwise
            // Step uses its own wall cast.
            bool agent = nma != null && nma.enabled && nma.isOnNavMesh;
            var tr = mp.transform;

            if (MinosMode.IAmMinos)
            {
                var wish = Wish();
                // Diagnose logs a summary at most once a second, and only during the first ten
                // seconds of control.
                Diagnose(mp, wish, grounded, agent);
                // First person turns him with the camera; third person turns him towards where
                // he walks.
                if (FirstPerson && CanAct()) tr.rotation = Quaternion.RotateTowards(tr.rotation,
                    Quaternion.Euler(0f, CameraYaw(), 0f), 1440f * dt);
                // In first person he has already been turned towards the camera's yaw at 1440
                // degrees a second, which is a full turn in a quarter second.
                if (grounded && wish.sqrMagnitude > 0.01f)
                {
                    // Wish is never longer than 1, so each frame moves him at most speed times dt,
                    // about 0.38 units at 24 and 60 frames a second.
                    float speed = Mathf.Max(nma != null ? nma.speed : 0f, WalkSpeed);
                    Step(mp, nma, agent, wish * speed * dt);
                    // In third person he turns towards the walk direction at 720 degrees a second.
                    if (!FirstPerson)
                        tr.rotation = Quaternion.RotateTowards(tr.rotation,
                            Quaternion.LookRotation(new Vector3(wish.x, 0f, wish.z)), 720f * dt);
                    walkingNow = true;
                }
                else if (!grounded && wish.sqrMagnitude > 0.01f)
                {
                    // In the air, steered through the body's horizontal velocity.
                    var rb = rbOf(mp);
                    // A kinematic body is left alone, because its velocity would not move it.
                    if (rb != null && !rb.isKinematic)
                    {
                        var av = rb.velocity;
                        // Only the horizontal part is steered, and the vertical velocity from
                        // gravity is kept.
                        var target = Vector3.MoveTowards(new Vector3(av.x, 0f, av.z),
                            wish * AirSpeed, AirAccel * dt);
                        rb.velocity = new Vector3(target.x, av.y, target.z);
                    }
                    if (!FirstPerson) tr.rotation = Quaternion.RotateTowards(tr.rotation,
                        Quaternion.LookRotation(new Vector3(wish.x, 0f, wish.z)), 540f * dt);
                }
            }
            else
            {
                // Copies do not read keys. They follow Sample, and only when a snapshot exists.
                if (!grounded && Sample(out var s))
                {
                    // In the air only eased towards the snapshot, sideways.
                    var pos = tr.position;
                    // The blend weight does not depend on frame rate. At 60 frames a second it is
                    // about 0.125 per frame, and the height is left to physics.
                    float w = 1f - Mathf.Exp(-8f * dt);
                    tr.position = new Vector3(Mathf.Lerp(pos.x, s.Pos.x, w), pos.y,
                        Mathf.Lerp(pos.z, s.Pos.z, w));
                    tr.rotation = Quaternion.Slerp(tr.rotation, Quaternion.Euler(0f, s.Yaw, 0f),
                        1f - Mathf.Exp(-12f * dt));
                }
                else if (grounded && Sample(out var s2))
                {
                    // More than 12 units away (144 is 12 squared) he is warped. Anything nearer is
                    // walked in one Step.
                    var diff = s2.Pos - tr.position;
                    if (diff.sqrMagnitude > 144f) Warp(mp, s2.Pos);
                    else Step(mp, nma, agent, diff);
                    tr.rotation = Quaternion.Slerp(tr.rotation, Quaternion.Euler(0f, s2.Yaw, 0f),
                        1f - Mathf.Exp(-20f * dt));
                    // The walk animation comes from the host's flag, not from the distance moved
                    // here.
                    walkingNow = (s2.Flags & SnapWalking) != 0;
                }
            }
        }

        // Through the agent where there is one; straight where there is not, after a short wall
        // cast so he does not go through one.
        private static void Step(MinosPrime mp, NavMeshAgent nma, bool agent, Vector3 step)
        {
            // Steps shorter than 0.0001 units are ignored.
            if (step.sqrMagnitude < 1e-8f) return;
            if (agent)
            {
                // The agent is stopped so its own path-following does not fight the manual Move.
                nma.isStopped = true;
                nma.Move(step);
                return;
            }
            var pos = mp.transform.position;
            int mask = LayerMaskDefaults.Get(LMD.Environment);
            // The cast starts 2 units up and reaches 1.5 units past the step. Any environment hit
            // cancels the whole step instead of sliding along the wall.
            if (Physics.Raycast(pos + Vector3.up * 2f, step.normalized, step.magnitude + 1.5f,
                mask, QueryTriggerInteraction.Ignore)) return;
            Warp(mp, pos + step);
        }

        /// <summary>
        /// The time of the last Diagnose line. It starts at -100 so that the first call logs.
        /// </summary>
        private static float toldDriveAt = -100f;
        // Put him somewhere, agent, transform and body together.
        private static void Warp(MinosPrime mp, Vector3 at)
        {
            var nma = nmaOf(mp);
            // The agent is warped first, so it does not pull the transform back to its old spot.
            if (nma != null && nma.enabled && nma.isOnNavMesh) nma.Warp(at);
            mp.transform.position = at;
            var rb = rbOf(mp);
            // The body's position is matched too, and a moving body is stopped so it does not
            // carry velocity from before the warp.
            if (rb != null) { rb.position = at; if (!rb.isKinematic) rb.velocity = Vector3.zero; }
        }

        private static void Diagnose(MinosPrime mp, Vector3 wish, bool grounded, bool agent)
        {
            float now = Time.unscaledTime;
            // controlledSince is stamped on the first call after Release resets it to -1, which
            // starts the ten-second logging window.
            if (controlledSince < 0f) controlledSince = now;
            if (now - controlledSince > 10f || now - toldDriveAt < 1f) return;
            toldDriveAt = now;
            var nma = nmaOf(mp);
            var rigid = rbOf(mp);
            Plugin.Log.LogInfo($"minos: driving: keys {wish.magnitude:0.00}, grounded {grounded}, navmesh {(nma != null ? (nma.enabled ? (nma.isOnNavMesh ? "on" : "off it") : "disabled") : "none")}, " +
                             $"in action {inActionOf(mp)}, kinematic {rigid != null && rigid.isKinematic}, can act {CanAct()}, at {mp.transform.position}");
        }

        // The flat direction the movement keys mean, relative to the camera.
        private static Vector3 Wish()
        {
            if (!CanAct()) return Vector3.zero;
            var input = MonoSingleton<InputManager>.Instance;
            var cam = MonoSingleton<CameraController>.Instance;
            if (input == null || input.InputSource == null || cam == null) return Vector3.zero;
            // Move returns a 2D stick or key vector, with x as strafe and y as forward.
            var keys = input.InputSource.Move.ReadValue<Vector2>();   // x across, y along
            var heading = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
            // Up crossed with the flat heading gives the camera's right.
            var aside = Vector3.Cross(Vector3.up, heading);
            // Diagonal keys of (1, 1) would give a length of about 1.41, so the result is clamped
            // to 1.
            return Vector3.ClampMagnitude(heading * keys.y + aside * keys.x, 1f);
        }

        // True only while he is being steered from this machine and nothing else holds the keys.
        private static bool CanAct()
        {
            var opts = MonoSingleton<OptionsManager>.Instance;
            // All five conditions must hold: steering from here, in a fight, his body active, the
            // game not paused, and no chat or command input open.
            return MinosMode.IAmMinos && MinosMode.Fighting && Awake
                && !(opts != null && opts.paused) && !Typing.Active
                && !McCommand.Busy;
        }

        // ---- what he is aiming at -------------------------------------------

        public static void Frame()
        {
            if (!MinosMode.Active || Body == null) return;
            var eid = eidOf(Body);
            // Walking runs only for a live, active body, on every machine.
            if (Awake && eid != null && !eid.dead)
            {
                try { Walk(Body, Time.deltaTime); }
                catch (Exception e)
                {
                    if (!loggedDrive)
                    {
                        loggedDrive = true;
                        Plugin.Log.LogWarning($"minos: couldn't move him ({e})");
                    }
                }
            }

            if (MinosMode.IAmMinos)
            {
                // His rest runs down here while nothing is targeted.
                if (Awake && eid != null && !eid.dead && eid.target == null
                    && !inActionOf(Body) && cooldownOf(Body) > 0f)
                    cooldownOf(Body) = Mathf.MoveTowards(cooldownOf(Body), 0f, Time.deltaTime);

                var cam = MonoSingleton<CameraController>.Instance;
                // The camera is switched back on every frame while he can act.
                if (cam != null && !cam.activated && CanAct()) cam.activated = true;

                var mo = MonoSingleton<OptionsManager>.Instance;
                if (mo == null || !mo.paused)
                {
                    // The view toggle is ignored while paused or typing.
                    if (!Typing.Active && UkThirdPerson.Pressed())
                    {
                        FirstPerson = !FirstPerson;
                        Plugin.Log.LogInfo("minos: " + (FirstPerson ? "his eyes" : "behind him"));
                    }
                }

                // The order matters. Choose sets chosen and TargetId, Keys then aims and plays
                // moves using them, and Send reports the result in the same frame.
                Choose();
                Keys();
                Send();
            }
            else
            {
                // Copies rebuild chosen every frame from the ids received in snapshots and moves.
                chosen = TargetOf(TargetId, targetEnemyId);
                // The copies follow the host's tempo, so hits land on the same beat.
                if (animSpeed > 0f && Awake && eid != null && !eid.dead)
                {
                    var anim = animOf(Body);
                    // Skipped while a chain waits, so the slowed pause is not overwritten. The
                    // 0.001 tolerance avoids rewriting the same speed every frame.
                    if (anim != null && !chainWaiting && Mathf.Abs(anim.speed - animSpeed) > 0.001f)
                        anim.speed = animSpeed;
                }
            }

            // Every machine writes the same choice into his target, so the game's own tracking
            // follows it.
            if (eid != null && chosen != null && Awake) eid.target = chosen;
        }

        // What the camera points him at: a player near the middle of the view, an enemy closer
        // to it, or a point on whatever is ahead.
        private static void Choose()
        {
            var cam = MonoSingleton<CameraController>.Instance;
            if (cam == null) return;
            // Only kept when he is mid-move and a player or enemy target, not the aim point, is
            // already held.
            if (Awake && inActionOf(Body) && chosen != null && TargetId != int.MinValue)
            {
                // Mid-move, a target still there is kept.
                bool held = TargetId == TargetEnemy
                    ? chosen.enemyIdentifier != null && !chosen.enemyIdentifier.dead
                    : MinosMode.InPlay(TargetId);
                if (held) return;
            }
            var from = cam.transform.position;
            var dir = cam.transform.forward;
            int best = int.MinValue;
            float bestScore = float.MaxValue;
            foreach (var id in MinosMode.V1s)
            {
                if (!MinosMode.InPlay(id) || !RemotePlayers.HeadOf(id, out var at)) continue;
                var to = at - from;
                float angle = Vector3.Angle(dir, to);
                // Players inside 35 degrees score their angle. Players outside score 1000 plus
                // their distance, so any player in the cone beats any player outside it. Of two
                // outside players, at 40 and 90 units, the nearer one wins with 1040.
                float score = angle < 35f ? angle : 1000f + to.magnitude;
                if (score < bestScore) { bestScore = score; best = id; }
            }
            // An enemy only when it is within the cone and nearer the middle than that player.
            EnemyIdentifier bestEnemy = null;
            var etracker = MonoSingleton.GetInstance(typeof(EnemyTracker)) as EnemyTracker;
            var enemies = etracker != null ? etracker.GetCurrentEnemies() : null;
            var minosEid = Eid;
            if (enemies != null) foreach (var e in enemies)
            {
                if (e == null || e.dead || e == minosEid || !e.gameObject.activeInHierarchy) continue;
                // Enemies counted as PvP are never picked here.
                if (Pvp.Is(e)) continue;
                var to = EnemyAim(e) - from;
                float angle = Vector3.Angle(dir, to);
                // An enemy must be within 25 degrees and 150 units of the view.
                if (angle > EnemyCone || to.magnitude > EnemyReach) continue;
                // It must also be nearer the middle than the best so far. With a player at 12
                // degrees, an enemy at 8 wins and one at 15 does not. Any cone enemy beats a
                // player scored from outside 35 degrees.
                if (angle >= bestScore) continue;
                bestScore = angle;
                bestEnemy = e;
            }
            // Cleared first, so a player or the aim point never carries a stale enemy id.
            targetEnemyId = 0;
            if (bestEnemy != null)
            {
                TargetId = TargetEnemy;
                // This id is what goes out over the network.
                targetEnemyId = EnemySync.IdOf(bestEnemy);
                chosen = EnemyTargetFor(bestEnemy);
                return;
            }
            // best may still be int.MinValue when no player is in play, which leads to the aim
            // point below.
            TargetId = best;
            chosen = best != int.MinValue ? TargetOf(best) : null;
            if (chosen == null)
            {
                if (aimMarker == null)
                {
                    aimMarker = new GameObject("Torrara Minos aim").transform;
                    aimTarget = new EnemyTarget(aimMarker);
                }
                // The aim point is where an 80-unit environment ray from the camera hits, or 40
                // units ahead if nothing is hit.
                aimMarker.position = Physics.Raycast(from, dir, out var hit, 80f,
                    LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore)
                    ? hit.point : from + dir * 40f;
                chosen = aimTarget;
                // Reset to nobody even if an own-player TargetOf returned null.
                TargetId = int.MinValue;
            }
        }

        // Where his target's head is, for a shot aimed at it.
        public static bool TargetHead(out Vector3 at)
        {
            at = Vector3.zero;
            if (TargetId == TargetEnemy)
            {
                var te = chosen != null ? chosen.enemyIdentifier : null;
                if (te == null || te.dead) return false;
                // An enemy's head is taken as its aim point raised one more unit.
                at = EnemyAim(te) + Vector3.up * 1f;
                return true;
            }
            // Nobody gives false, and players are looked up through RemotePlayers.
            return TargetId != int.MinValue && RemotePlayers.HeadOf(TargetId, out at);
        }

        /// <summary>
        /// A weak point when the enemy has one, otherwise 1.5 units above its origin.
        /// </summary>
        private static Vector3 EnemyAim(EnemyIdentifier e)
            => e.weakPoint != null ? e.weakPoint.transform.position : e.transform.position + Vector3.up * 1.5f;

        /// <summary>
        /// One EnemyTarget per enemy, cleared by Release.
        /// </summary>
        private static readonly Dictionary<EnemyIdentifier, EnemyTarget> enemyTargets
            = new Dictionary<EnemyIdentifier, EnemyTarget>();
        private static EnemyTarget EnemyTargetFor(EnemyIdentifier e)
        {
            if (e == null) return null;
            // Rebuilt when the cached target or its transform is gone.
            if (!enemyTargets.TryGetValue(e, out var t) || t == null || t.targetTransform == null)
                enemyTargets[e] = t = new EnemyTarget(e);
            return t;
        }

        private static EnemyTarget TargetOf(int id, uint enemy)
        {
            if (id == TargetEnemy)
            {
                // An id of 0, an unknown id or a dead enemy falls back to the aim point ahead of
                // him.
                var e = enemy != 0 ? EnemySync.Find(enemy) : null;
                return e != null && !e.dead ? EnemyTargetFor(e) : TargetOf(int.MinValue);
            }
            return TargetOf(id);
        }

        // Nobody is a point out in front of him; this machine's player is its own tracking;
        // anyone else is their remote body.
        private static EnemyTarget TargetOf(int id)
        {
            if (id == int.MinValue)
            {
                if (Body == null) return null;
                if (aimMarker == null)
                {
                    aimMarker = new GameObject("Torrara Minos aim").transform;
                    aimTarget = new EnemyTarget(aimMarker);
                }
                // Moved on each call to 20 units ahead of him and 3 up, so it follows him around.
                aimMarker.position = Body.transform.position + Body.transform.forward * 20f + Vector3.up * 3f;
                return aimTarget;
            }
            if (id == Room.MyId)
            {
                if (playerTarget == null || playerTarget.targetTransform == null)
                {
                    // Built once and rebuilt when its transform is gone. If building throws, null
                    // is returned.
                    try { playerTarget = EnemyTarget.TrackPlayer(); }
                    catch { playerTarget = null; }
                }
                return playerTarget;
            }
            return RemotePlayers.TargetOf(id);
        }

        /// <summary>
        /// Both start at -100, so the first comparisons against them are long expired.
        /// </summary>
        private static float bufferedAt = -100f;
        private static float teleportedAt = -100f;

        private static void Keys()
        {
            // When he cannot act, any kept key is dropped along with this frame's presses.
            if (!CanAct()) { buffered = 0; return; }
            var input = MonoSingleton<InputManager>.Instance;
            if (input == null || input.InputSource == null) return;
            var p = input.InputSource;
            var mp = Body;
            var gce = gceOf(mp);
            bool grounded = gce != null && gce.onGround && !jumpingOf(mp);

            // A swing pressed while a combo has hits ahead carries it on, rather than queueing
            // a move of its own.
            bool chaining = Chaining(mp);
            // A chain press is only told to the copies when Chain accepts it. A second press
            // before the hit is not sent again.
            if (chaining && p.Fire1.WasPerformedThisFrame && Chain(mp)) SendMark(AttChain);

            int code = 0;
            if (grounded)
            {
                // The first match wins: swing, shot, punch, slide, jump, then dodge. While
                // chaining, Fire1 yields no move of its own.
                code = p.Fire1.WasPerformedThisFrame && !chaining ? AttCombo
                     : p.Fire2.WasPerformedThisFrame ? AttProjectile
                     : p.Punch.WasPerformedThisFrame ? AttUppercut
                     : p.Slide.WasPerformedThisFrame ? AttDropkick
                     : p.Jump.WasPerformedThisFrame ? AttJump
                     : p.Dodge.WasPerformedThisFrame ? AttTeleportGround : 0;
            }
            else
            {
                // In the air, Slide and Punch both give the drop attack.
                code = p.Fire1.WasPerformedThisFrame && !chaining ? AttDownSwing
                     : p.Fire2.WasPerformedThisFrame ? AttRiderKick
                     : p.Slide.WasPerformedThisFrame || p.Punch.WasPerformedThisFrame ? AttDropAttack
                     : p.Dodge.WasPerformedThisFrame ? AttTeleportAir : 0;
            }

            // A key pressed while a move is going is kept and played once he is free.
            float now = Time.unscaledTime;
            // A newer press replaces any kept one.
            if (code != 0) { buffered = code; bufferedAt = now; }
            // While he is busy a kept key waits; it only times out once he has been free for
            // BufferFor.
            if (inActionOf(mp)) busyAt = now;
            // busyAt tracks the last frame he was in a move. A key pressed at 1.0 s, while busy
            // until 1.8 s, stays kept until 2.1 s. HoldFor still drops it at 2.5 s if he stays
            // busy.
            if (buffered == 0 || now - bufferedAt > HoldFor
                || now - Mathf.Max(bufferedAt, busyAt) > BufferFor) { buffered = 0; return; }
            // A waiting chain is let go by any key other than another swing.
            if (chainWaiting && buffered != AttCombo)
                CutCombo(mp, true);
            // A grounded attack may cut the end of a ground move short.
            if (inActionOf(mp) && grounded && IsGroundAttack(buffered) && Settling(mp))
                mp.StopAction();
            // A refused key stays kept for later frames, until the timeouts above drop it.
            if (!Ready(buffered, grounded)) return;
            int send = buffered;
            // Cleared before playing, so each kept key plays at most once.
            buffered = 0;
            Do(send);
        }

        private static bool InCombo(Animator anim)
        {
            // Only layer 0 is checked.
            var s = anim.GetCurrentAnimatorStateInfo(0);
            return s.IsName("Combo") || s.IsName("Boxing");
        }

        // Whether the current clip still has a hit ahead of where it is playing.
        private static readonly Dictionary<AnimationClip, float[]> hitTimes
            = new Dictionary<AnimationClip, float[]>();
        /// <summary>
        /// Hit times are read once per clip from its animation events and cached.
        /// </summary>
        private static bool HitsAhead(Animator anim)
        {
            var clips = anim.GetCurrentAnimatorClipInfo(0);
            if (clips.Length == 0 || clips[0].clip == null) return false;
            var clip = clips[0].clip;
            if (!hitTimes.TryGetValue(clip, out var hits))
            {
                var l = new List<float>();
                foreach (var e in clip.events)
                    if (e.functionName == "SnakeSwingStart" || e.functionName == "ProjectileShoot")
                        l.Add(e.time);
                hitTimes[clip] = hits = l.ToArray();
            }
            // Looping playback is clamped at the clip's end. For a 2-second clip at normalized
            // time 0.4, t is 0.8, so a hit at 1.2 s counts and one at 0.5 s does not.
            float t = Mathf.Min(anim.GetCurrentAnimatorStateInfo(0).normalizedTime, 1f) * clip.length;
            // A hit only counts when it is more than 0.01 seconds ahead.
            foreach (var h in hits) if (h > t + 0.01f) return true;
            return false;
        }
        private static bool Chaining(MinosPrime mp)
        {
            var anim = animOf(mp);
            return inActionOf(mp) && anim != null && InCombo(anim) && HitsAhead(anim);
        }

        // A waiting chain is released to its own speed; otherwise the press is remembered for
        // the next hit. Whether it is to be told to the copies.
        private static bool Chain(MinosPrime mp)
        {
            // A waiting swing is released at the speed stored in chainSpeed.
            if (chainWaiting)
            {
                var anim = animOf(mp);
                if (anim != null) anim.speed = chainSpeed;
                chainWaiting = false;
                chainPressed = false;
                return true;
            }
            // A press already waiting for the next hit is not counted twice.
            if (chainPressed) { return false; }
            chainPressed = true;
            return true;
        }

        private static void ChainReset(MinosPrime mp)
        {
            // The speed is restored only if the swing was actually slowed.
            if (chainWaiting) { var anim = animOf(mp); if (anim != null) anim.speed = chainSpeed; }
            chainWaiting = false; chainPressed = false;
        }

        private static void ChainTick(MinosPrime mp)
        {
            if (!chainWaiting) return;
            var anim = animOf(mp);
            // A move that ended, or that left the combo states, drops the wait without a cut.
            if (!inActionOf(mp) || anim == null || !InCombo(anim)) { ChainReset(mp); return; }
            // On timeout only the steering machine sends AttCut. Copies cut locally and silently.
            if (Time.unscaledTime > chainUntil) CutCombo(mp, MinosMode.IAmMinos);
        }

        // Out of the swing: the move stopped, back to idle, and the copies told.
        private static void CutCombo(MinosPrime mp, bool send)
        {
            var anim = animOf(mp);
            // The chain is reset before StopAction, so the slowed speed is put back first.
            ChainReset(mp);
            mp.DamageStop();
            mp.StopAction();
            mp.StopTracking();
            if (anim != null) anim.CrossFadeInFixedTime("Idle", 0.15f, 0);
            if (send) SendMark(AttCut);
        }

        // The end of a combo hit: with hits still ahead, the swing slows and waits for a press.
        private static readonly AccessTools.FieldRef<MinosPrime, bool> swingingOf
            = AccessTools.FieldRefAccess<MinosPrime, bool>("swinging");
        /// <summary>
        /// Read directly by HitEndingBefore and Settling to see whether a swing's hit check is
        /// live.
        /// </summary>
        private static readonly AccessTools.FieldRef<MinosPrime, SwingCheck2> scOf
            = AccessTools.FieldRefAccess<MinosPrime, SwingCheck2>("sc");

        /// <summary>
        /// The prefix records whether a hit was live before DamageStop runs, so the postfix knows
        /// the call really ended a hit.
        /// </summary>
        [HarmonyPatch(typeof(MinosPrime), "DamageStop")]
        [HarmonyPrefix]
        private static void HitEndingBefore(MinosPrime __instance, out bool __state)
        {
            var sc = __instance != null ? scOf(__instance) : null;
            __state = __instance != null && (swingingOf(__instance)
                || (sc != null && sc.damaging));
        }

        [HarmonyPatch(typeof(MinosPrime), "DamageStop")]
        [HarmonyPostfix]
        private static void HitEnded(MinosPrime __instance, bool __state)
        {
            // Only for the steered body in a move, and never while already waiting.
            if (!__state || !MinosMode.Active || __instance == null || __instance != Body
                || !inActionOf(__instance) || chainWaiting) return;
            var anim = animOf(__instance);
            if (anim == null || !InCombo(anim) || !HitsAhead(anim)) return;
            // A press made before this hit lets the swing carry on at full speed, using up the
            // press.
            if (chainPressed) { chainPressed = false; return; }
            chainWaiting = true;
            // The steering machine waits 0.35 seconds and copies wait 1.3. This gives the host's
            // AttChain or AttCut message time to arrive before a copy's own timeout.
            chainUntil = Time.unscaledTime + (MinosMode.IAmMinos ? ChainWindow : 1.3f);
            // The speed is saved so Chain or ChainReset can restore it. For example, 1.2 drops to
            // 0.18.
            chainSpeed = anim.speed;
            anim.speed = chainSpeed * ChainSlow;
        }

        // Tells the copies a chain or a cut, with the spot and which target.
        private static void SendMark(byte code)
        {
            var mp = Body;
            if (mp == null) return;
            var from = mp.transform.position;
            float yaw = mp.transform.eulerAngles.y;
            int target = TargetId; uint enemy = targetEnemyId;
            // The same layout as Do: code, time, position, yaw, target, enemy. HandleAttack reads
            // the fields in that order.
            KillNet.Send(MinosMode.AttackMessage, KillNet.ToRoom, w =>
            {
                w.Write(code);
                w.Write(Time.unscaledTime);
                w.Write(from.x); w.Write(from.y); w.Write(from.z);
                w.Write(yaw);
                w.Write(target);
                w.Write(enemy);
            }, 0);
        }

        // The moves that start on the ground.
        private static bool IsGroundAttack(int code)
            => code == AttCombo || code == AttBoxing || code == AttProjectile
            || code == AttUppercut || code == AttDropkick;

        /// <summary>
        /// The animator states whose tail Settling lets a new ground attack cut.
        /// </summary>
        private static readonly string[] Settlable =
            { "Combo", "Boxing", "Dropkick", "ProjectilePunch", "DropRecovery" };

        // Whether a ground move is far enough through, and past its hits, to be cut short.
        private static bool Settling(MinosPrime mp)
        {
            var anim = animOf(mp);
            var sc = scOf(mp);
            // A swing still able to hit, or an animator mid-transition, is never cut.
            if (anim == null || swingingOf(mp) || anim.IsInTransition(0)
                || (sc != null && sc.damaging)) return false;
            var s = anim.GetCurrentAnimatorStateInfo(0);
            // A combo at normalized time 0.7 is past SettleFrom, so it settles.
            if (s.normalizedTime < SettleFrom) return false;
            foreach (var n in Settlable) if (s.IsName(n)) return true;
            return false;
        }
        private const float SettleFrom = 0.68f;
        private static float busyAt = -100f;
        private static float sentAt = -100f;
        /// <summary>
        /// Host-timed snapshots in rising order, capped at 40, which is about two seconds at twenty
        /// a second.
        /// </summary>
        private static readonly List<Snap> snaps = new List<Snap>();
        /// <summary>
        /// Local time minus host time, latency included. NaN until the first snapshot arrives.
        /// </summary>
        private static float offset = float.NaN;   // how far their clock reads behind the host's
        /// <summary>
        /// -1 means no tempo has been received yet. Frame only applies values above zero.
        /// </summary>
        private static float animSpeed = -1f;
        private static float chainSpeed = 1f;      // his own tempo, while a chained one is wound up
        /// <summary>
        /// Report logs at most once every two seconds.
        /// </summary>
        private static float reportedAt = -100f;

        // Whether a move is free to start now.
        public static bool Ready(int code, bool grounded)
        {
            var mp = Body;
            // A move never starts over another one, or before he is activated.
            if (mp == null || !activatedOf(mp) || inActionOf(mp)) return false;
            var anim = animOf(mp);
            // Copies also refuse during an animator transition. The steering machine does not.
            if (anim != null && anim.IsInTransition(0) && !MinosMode.IAmMinos) return false;
            switch (code)
            {
                case AttJump:
                    return grounded;
                case AttTeleportGround:
                case AttTeleportAir:
                    return Time.unscaledTime - teleportedAt > TeleportCooldown;
                case AttRiderKick:
                    return !grounded && !hasRiderKickedOf(mp) && cooldownOf(mp) <= 0f;
                case AttDownSwing:
                    return !grounded && downSwingAmountOf(mp) < 2 && cooldownOf(mp) <= 0f;
                case AttDropAttack:
                    return !grounded && cooldownOf(mp) <= 0f;
                // Combo, Boxing, Dropkick, Uppercut and the projectile all need ground and an
                // empty rest.
                default:
                    return grounded && cooldownOf(mp) <= 0f;
            }
        }

        public static bool IsBody(EnemyIdentifier eid)
            => MinosMode.Active && Body != null && eid != null && eidOf(Body) == eid;
        public static EnemyIdentifier Eid => Body != null ? eidOf(Body) : null;

        public static void Report(float sincePhase, bool fighting)
        {
            // Only the steering machine logs, and only during a fight's first 12 seconds of its
            // phase.
            if (!MinosMode.IAmMinos || Body == null || !fighting || sincePhase > 12f) return;
            if (Time.unscaledTime - reportedAt < 2f) return;
            reportedAt = Time.unscaledTime;
            try
            {
                var eid = eidOf(Body);
                // The names of any inactive ancestors are gathered, to show why he might be
                // hidden.
                string off = ""; for (var t = Body.transform; t != null; t = t.parent)
                    if (!t.gameObject.activeSelf) off += (off.Length > 0 ? ", " : "") + t.name;
                var cam = MonoSingleton<CameraController>.Instance;
                Plugin.Log.LogInfo($"minos: him: on {Body.gameObject.activeInHierarchy}{(off.Length > 0 ? " (off: " + off + ")" : "")}, " +
                                 $"activated {activatedOf(Body)}, dead {(eid != null && eid.dead)}, " +
                                 $"rest {cooldownOf(Body):0.00}, in action {inActionOf(Body)}, target {eid != null && eid.target != null}, at {Body.transform.position}, " +
                                 $"camera {(cam != null ? cam.transform.position.ToString() : "none")}, time {Time.timeScale:0.00}");
            }
            catch (Exception e) { Plugin.Log.LogInfo($"minos: him: ({e.Message})"); }
        }

        // ---- the host's machine: send --------------------------------------

        private static void Do(int code)
        {
            var mp = Body;
            // Position and yaw are taken before the move starts, so copies begin it from the same
            // spot.
            var p = mp.transform.position;
            float yaw = mp.transform.eulerAngles.y;
            // Aim sets his target and playerPos before the game's method reads them.
            Aim(mp);
            ChainReset(mp);
            Invoke(mp, code);
            // A plain swing is sent as what it became: a combo or the boxing one.
            int sent = code;
            // Read after Invoke, because only then does lastAttack show whether the swing became
            // Boxing.
            if (code == AttCombo && lastAttackOf(mp) == MPAttack.Boxing) sent = AttBoxing;
            if (code == AttTeleportGround || code == AttTeleportAir) teleportedAt = Time.unscaledTime;
            // The target ids go with the move, so the copy aims at the same thing.
            int target = TargetId; uint enemy = targetEnemyId;
            KillNet.Send(MinosMode.AttackMessage, KillNet.ToRoom, w => {
                w.Write((byte)sent);
                w.Write(Time.unscaledTime);
                w.Write(p.x); w.Write(p.y); w.Write(p.z);
                w.Write(yaw);
                w.Write(target);
                w.Write(enemy);
            }, 0);
        }

        /// <summary>
        /// Indexed by attack code, with slot 0 empty. AttChain and AttCut lie past the end, so
        /// Invoke ignores them.
        /// </summary>
        private static readonly string[] Methods = {
            null, "Combo", "Boxing", "Dropkick", "Uppercut", "ProjectilePunch",
            "Jump", "RiderKick", "DropAttack", "DownSwing", "TeleportOnGround", "TeleportAnywhere"
        };

        /// <summary>
        /// By-reference access to the game's private fields, so assignments such as cooldownOf(mp)
        /// = x write straight into his instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<MinosPrime, bool> inActionOf
            = AccessTools.FieldRefAccess<MinosPrime, bool>("inAction");
        private static readonly AccessTools.FieldRef<MinosPrime, float> cooldownOf
            = AccessTools.FieldRefAccess<MinosPrime, float>("cooldown");
        private static readonly AccessTools.FieldRef<MinosPrime, bool> activatedOf
            = AccessTools.FieldRefAccess<MinosPrime, bool>("activated");
        private static readonly AccessTools.FieldRef<MinosPrime, bool> jumpingOf
            = AccessTools.FieldRefAccess<MinosPrime, bool>("jumping");
        private static readonly AccessTools.FieldRef<MinosPrime, bool> trackingOf
            = AccessTools.FieldRefAccess<MinosPrime, bool>("tracking");
        private static readonly AccessTools.FieldRef<MinosPrime, bool> fullTrackingOf
            = AccessTools.FieldRefAccess<MinosPrime, bool>("fullTracking");
        private static readonly AccessTools.FieldRef<MinosPrime, Vector3> playerPosOf
            = AccessTools.FieldRefAccess<MinosPrime, Vector3>("playerPos");
        private static readonly AccessTools.FieldRef<MinosPrime, GroundCheckEnemy> gceOf
            = AccessTools.FieldRefAccess<MinosPrime, GroundCheckEnemy>("gce");
        private static readonly AccessTools.FieldRef<MinosPrime, NavMeshAgent> nmaOf
            = AccessTools.FieldRefAccess<MinosPrime, NavMeshAgent>("nma");
        private static readonly AccessTools.FieldRef<MinosPrime, Animator> animOf
            = AccessTools.FieldRefAccess<MinosPrime, Animator>("anim");
        private static readonly AccessTools.FieldRef<MinosPrime, Rigidbody> rbOf
            = AccessTools.FieldRefAccess<MinosPrime, Rigidbody>("rb");
        private static readonly AccessTools.FieldRef<MinosPrime, MPAttack> previousComboOf
            = AccessTools.FieldRefAccess<MinosPrime, MPAttack>("previousCombo");
        private static readonly AccessTools.FieldRef<MinosPrime, MPAttack> lastAttackOf
            = AccessTools.FieldRefAccess<MinosPrime, MPAttack>("lastAttack");
        private static readonly AccessTools.FieldRef<MinosPrime, bool> hasRiderKickedOf
            = AccessTools.FieldRefAccess<MinosPrime, bool>("hasRiderKicked");
        private static readonly AccessTools.FieldRef<MinosPrime, int> downSwingAmountOf
            = AccessTools.FieldRefAccess<MinosPrime, int>("downSwingAmount");
        private static readonly AccessTools.FieldRef<MinosPrime, EnemyIdentifier> eidOf
            = AccessTools.FieldRefAccess<MinosPrime, EnemyIdentifier>("eid");
        private static readonly AccessTools.FieldRef<MinosPrime, float> originalHpOf
            = AccessTools.FieldRefAccess<MinosPrime, float>("originalHp");
        private static readonly AccessTools.FieldRef<MinosPrime, int> attackAmountOf
            = AccessTools.FieldRefAccess<MinosPrime, int>("attackAmount");
        private static readonly MethodInfo customPhysics
            = AccessTools.Method(typeof(MinosPrime), "CustomPhysics");
        /// <summary>
        /// Looked up by name once and cached, a missing method included.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo> methods
            = new Dictionary<string, MethodInfo>();

        // Points the move at the chosen target, level with him.
        private static void Aim(MinosPrime mp)
        {
            var eid = eidOf(mp);
            if (eid != null && chosen != null)
            {
                eid.target = chosen;
                var to = chosen.position;
                // Kept at his own height, so turning towards it stays level.
                playerPosOf(mp) = new Vector3(to.x, mp.transform.position.y, to.z);
            }
        }

        private static void Invoke(MinosPrime mp, int code)
        {
            // Codes outside 1 to 11 do nothing.
            if (code <= 0 || code >= Methods.Length || Methods[code] == null) return;
            string name = Methods[code];
            if (!methods.TryGetValue(name, out var m))
                methods[name] = m = AccessTools.Method(typeof(MinosPrime), name);
            if (m == null) { Plugin.Log.LogWarning($"minos: ULTRAKILL's Minos has no {name}"); return; }
            m.Invoke(mp, null);
        }

        private static void Send()
        {
            float now = Time.unscaledTime;
            if (now - sentAt < SendEvery) return;
            if (Body == null) return;
            // dt is at least 0.01 seconds, which bounds the derived velocity.
            float dt = Mathf.Max(now - sentAt, 0.01f);
            sentAt = now;

            var mp = Body;
            var pos = mp.transform.position;
            var vel = (pos - lastSentPos) / dt;
            lastSentPos = pos;

            var gce = gceOf(mp);
            var anim = animOf(mp);
            var eid = eidOf(mp);
            bool grounded = gce != null && gce.onGround && !jumpingOf(mp);
            bool walking = anim != null && anim.GetBool("Walking");
            // The flag byte, built from the bits above.
            byte flags = (byte)((grounded ? SnapGrounded : 0) | (inActionOf(mp) ? SnapInAction : 0)
                | (walking ? SnapWalking : 0) | (eid != null && eid.dead ? SnapDead : 0)
                | (MinosMode.Free ? SnapFree : 0));

            // The tempo and what he is chasing go too, so the copies play on the same beat.
            float speed = anim != null ? (chainWaiting ? chainSpeed : anim.speed) : 1f;
            // While a chain waits, the stored chainSpeed goes out instead of the slowed speed, so
            // copies do not adopt the slowdown as their tempo. The scene hash and serial describe
            // a free Minos for JoinFree.
            int sceneHash = MinosMode.FreeSceneHash, serial = MinosMode.FreeSerial;
            uint targetEnemy = targetEnemyId;
            // How hurt, for the bar the others show.
            var enemyC = mp.GetComponent<Enemy>();
            // Taken from the Enemy component when he has one, otherwise from his EnemyIdentifier.
            float health = enemyC != null ? enemyC.health : (eid != null ? eid.health : 0f);
            int target = TargetId;
            // Field order: time, position, yaw, velocity, flags, target, speed, health, scene
            // hash, serial, enemy id. HandleState reads them back in the same order.
            KillNet.Send(MinosMode.StateMessage, KillNet.ToRoom, w =>
            {
                w.Write(now);
                w.Write(pos.x); w.Write(pos.y); w.Write(pos.z);
                w.Write(mp.transform.eulerAngles.y);
                w.Write(vel.x); w.Write(vel.y); w.Write(vel.z);
                w.Write(flags);
                w.Write(target);
                w.Write(speed);
                w.Write(health);
                w.Write(sceneHash);
                w.Write(serial);
                w.Write(targetEnemy);
            }, 0);
        }

        // ---- the other machines: watch --------------------------------------

        public static void HandleState(int from, BinaryReader r)
        {
            // Each field is read in the order Send wrote it.
            float t = r.ReadSingle();
            var s = new Snap
            {
                T = t,
                Pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                Yaw = r.ReadSingle(),
            };
            // His velocity is sent but not used here.
            r.ReadSingle(); r.ReadSingle(); r.ReadSingle();
            s.Flags = r.ReadByte();
            int target = r.ReadInt32();
            s.AnimSpeed = r.ReadSingle();
            // The trailing fields are read only when 4 bytes remain, so a shorter message still
            // parses. Missing fields default to -1 health and 0 for the rest.
            float health = r.BaseStream.Length - r.BaseStream.Position >= 4 ? r.ReadSingle() : -1f;
            int hostScene = r.BaseStream.Length - r.BaseStream.Position >= 4 ? r.ReadInt32() : 0;
            int serial = r.BaseStream.Length - r.BaseStream.Position >= 4 ? r.ReadInt32() : 0;
            uint enemy = r.BaseStream.Length - r.BaseStream.Position >= 4 ? r.ReadUInt32() : 0;

            // A free Minos from someone else, joined while this machine is not in one.
            if (!MinosMode.Active && (s.Flags & SnapFree) != 0 && (s.Flags & SnapDead) == 0)
                MinosMode.JoinFree(from, hostScene, serial);

            // Only the current Minos player's snapshots are used, and never on the steering
            // machine itself.
            if (!MinosMode.Active || from != MinosMode.MinosId || MinosMode.IAmMinos) return;
            if (MinosMode.Free && Body == null)
            {
                if ((s.Flags & SnapDead) != 0) return;
                // A free Minos whose body is missing here is spawned at the snapshot's spot. The
                // buffer and clock are reset, because old snapshots belong to a body that is gone.
                if (!MinosMode.Spawn(s.Pos, s.Yaw)) return;
                snaps.Clear();
                offset = float.NaN;
            }
            TargetId = target;
            targetEnemyId = enemy;
            animSpeed = s.AnimSpeed;
            var eid = Eid;
            if (eid != null && Awake && !eid.dead)
            {
                // The dead flag kills the copy. Otherwise only a positive health is shown.
                if ((s.Flags & SnapDead) != 0) EnemySync.KillNow(eid);
                else if (health > 0f) EnemySync.ShowHealth(eid, health);
            }

            // The smallest offset is the best latency estimate. A lower reading is taken at once,
            // while a higher one moves it up by 1 percent per message. With an offset of 3.00, a
            // reading of 3.08 gives 3.0008 and 2.95 gives 2.95.
            float off = Time.unscaledTime - t;
            // The earliest reading is taken as where the two clocks agree, nudged up slowly
            // afterwards; a jump of more than five seconds starts over.
            if (float.IsNaN(offset) || Mathf.Abs(off - offset) > 5f) { offset = off; snaps.Clear(); }
            else offset = off < offset ? off : offset + (off - offset) * 0.01f;
            // Late or repeated snapshots are dropped, so the list stays in order.
            if (snaps.Count > 0 && t <= snaps[snaps.Count - 1].T) return;
            snaps.Add(s);
            while (snaps.Count > 40) snaps.RemoveAt(0);
        }

        // Where he was a short delay ago by the host's clock, between the two snapshots around
        // it; a jump of more than 30 units is taken as it is.
        private static bool Sample(out Snap s)
        {
            s = default;
            if (snaps.Count == 0 || float.IsNaN(offset)) return false;
            // The local clock turned into host time, then set back by Delay.
            float t = Time.unscaledTime - offset - Delay;
            // Before the first snapshot, the first one is used as it is.
            if (t <= snaps[0].T) { s = snaps[0]; return true; }
            // The scan runs backwards for the pair around t.
            for (int i = snaps.Count - 1; i >= 1; i--)
            {
                var a = snaps[i - 1]; var b = snaps[i];
                if (a.T > t) continue;
                if (t > b.T) break;
                // With a at 10.00 s, b at 10.05 s and t at 10.02 s, f is 0.4. Going from (0,0,0)
                // to (1,0,0) gives (0.4,0,0).
                float f = (t - a.T) / Mathf.Max(b.T - a.T, 1e-4f);
                // Flags and AnimSpeed come from the earlier snapshot of the pair.
                s = a;
                var d = b.Pos - a.Pos;
                s.Pos = d.sqrMagnitude > 30f * 30f ? b.Pos : Vector3.Lerp(a.Pos, b.Pos, f);
                s.Yaw = Mathf.LerpAngle(a.Yaw, b.Yaw, f);
                return true;
            }
            // Past the newest snapshot the newest is held, with no extrapolation.
            s = snaps[snaps.Count - 1];
            return true;
        }

        // A move the host played, replayed on this machine's copy from the same spot.
        public static void HandleAttack(int from, BinaryReader r)
        {
            // Only moves from the current Minos player are played, and never on the machine that
            // sent them.
            if (!MinosMode.Active || from != MinosMode.MinosId || MinosMode.IAmMinos) return;
            byte code = r.ReadByte();
            // The send time is read and not used.
            r.ReadSingle();
            var at = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            float yaw = r.ReadSingle();
            int target = r.ReadInt32();
            uint enemy = r.BaseStream.Length - r.BaseStream.Position >= 4 ? r.ReadUInt32() : 0;
            var mp = Body;
            if (mp == null || !Awake || !activatedOf(mp)) return;
            if (code == AttCut)
            {
                var anim = animOf(mp);
                // A cut is only applied while the copy is still in a combo.
                if (inActionOf(mp) && anim != null && InCombo(anim)) CutCombo(mp, false);
                return;
            }
            if (code == AttChain)
            {
                // On a waiting copy this releases the swing. Otherwise it pre-marks the press, so
                // HitEnded lets the next hit pass.
                Chain(mp);
                return;
            }
            try
            {
                TargetId = target;
                targetEnemyId = enemy;
                chosen = TargetOf(target, enemy);
                // Within 8 units (64 is 8 squared) the copy is snapped to the host's start spot
                // and yaw. Farther off, it is left to the snapshots.
                if ((mp.transform.position - at).sqrMagnitude < 64f)
                {
                    Warp(mp, at);
                    mp.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                }
                // Copies do not check Ready, so a running move is stopped to make way for the new
                // one.
                if (inActionOf(mp))
                {
                    mp.StopAction();
                    mp.DamageStop();
                }
                Aim(mp);
                ChainReset(mp);
                // previousCombo is set to the other kind before the game's method runs. AttCombo
                // pairs with Boxing and AttBoxing pairs with Combo.
                if (code == AttCombo) previousComboOf(mp) = MPAttack.Boxing;
                else if (code == AttBoxing) previousComboOf(mp) = MPAttack.Combo;
                Invoke(mp, code);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"minos: couldn't play his attack {code} ({e.Message})");
            }
        }

        // This machine's own player, put aside while it plays him.
        public static void KeepV1Away(NewMovement nm)
        {
            if (nm == null) return;
            try
            {
                // Set first, so Release restores the player even if a later step throws.
                v1Away = true;
                nm.activated = false;
                if (nm.rb != null) nm.rb.isKinematic = true;
                // Only enabled colliders are disabled and remembered, so a repeated call adds no
                // duplicates.
                foreach (var c in nm.GetComponents<Collider>())
                    if (c != null && c.enabled) { c.enabled = false; offColliders.Add(c); }
                var gun = MonoSingleton<GunControl>.Instance;
                if (gun != null)
                {
                    gun.activated = false;
                    if (gun.currentWeapon != null && gun.currentWeapon.activeSelf) gun.currentWeapon.SetActive(false);
                }
                var fist = MonoSingleton<FistControl>.Instance;
                if (fist != null && fist.activated) fist.NoFist();
                var hook = MonoSingleton<HookArm>.Instance;
                if (hook != null && hook.enabled) hook.enabled = false;
                // The hidden player is parked 2 units above his body.
                if (Body != null) nm.transform.position = Body.transform.position + Vector3.up * 2f;
            }
            catch { }
        }

        public static void Release()
        {
            // The rig is unfolded and its bounds restored before the references to it are cleared.
            Uncollapse();
            LiveBounds(false);
            rigTop = null; rigOf = null; armRoots.Clear();
            chainWaiting = false; chainPressed = false;
            ShowHead(); headBone = null; headOf = null;
            arms = null; armsOf = null; armWeight = 0f; Undim();
            selfTarget = null;
            enemyTargets.Clear();
            targetEnemyId = 0;
            CopyHitting = false; blasts.Clear();
            // The player's antiHp is reset only when the player was put aside.
            try { var nm = MonoSingleton<NewMovement>.Instance; if (nm != null && v1Away) nm.antiHp = 0f; }
            catch { }
            ShowBody();
            controlledSince = -1f;
            Body = null;
            chosen = null;
            playerTarget = null;
            TargetId = int.MinValue;
            snaps.Clear();
            offset = float.NaN;
            animSpeed = -1f;
            buffered = 0;
            teleportedAt = -100f;
            // The rest applies only when KeepV1Away ran.
            if (!v1Away) return;
            v1Away = false;
            try
            {
                // Only the colliders KeepV1Away turned off are re-enabled.
                foreach (var c in offColliders) if (c != null) c.enabled = true;
                offColliders.Clear();
                var nm = MonoSingleton<NewMovement>.Instance;
                if (nm != null)
                {
                    if (nm.rb != null) nm.rb.isKinematic = false;
                    nm.activated = true;
                }
                var hook = MonoSingleton<HookArm>.Instance;
                if (hook != null) hook.enabled = true;
                var gun = MonoSingleton<GunControl>.Instance;
                if (gun != null)
                {
                    gun.activated = true;
                    if (gun.currentWeapon != null) gun.currentWeapon.SetActive(true);
                }
                MonoSingleton<FistControl>.Instance?.YesFist();
            }
            catch { }
        }

        // Hits on the player playing him go to him instead.
        [HarmonyPatch(typeof(NewMovement), nameof(NewMovement.GetHurt))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool NotHurtAsMinos(int damage)
        {
            // With first priority and a false return, damage to the hidden player never reaches
            // the game's GetHurt on the steering machine.
            if (!MinosMode.IAmMinos) return true;
            try { HurtHim(damage); }
            catch (Exception e)
            {
                // And the hit stays stopped.
                Plugin.Log.LogWarning("minos: couldn't pass a hit on to him (" + e.Message + ")");
            }
            return false;
        }

        private static void HurtHim(int damage)
        {
            var eid = Eid;
            if (eid == null || eid.dead || !Awake || damage <= 0) return;
            // A player's damage out of 100 becomes a quarter of that share of his full health.
            float original = originalHpOf(Body);
            // Without a stored full health, his Enemy health is used, or 10 as a last resort.
            if (original <= 0f) { var enemy = Body.GetComponent<Enemy>(); original = enemy != null ? enemy.health : 10f; }
            // Damage is clamped to 0 to 100. Damage of 40 against 100 health deals 0.4 × 100 ×
            // 0.25 = 10, and 250 counts as 100, which deals 25.
            float fraction = Mathf.Clamp(damage, 0, 100) / 100f * original * 0.25f;
            eid.hitter = "enemy";
            eid.DeliverDamage(eid.gameObject, Vector3.zero,
                Body.transform.position + Vector3.up * 3f, fraction, false, 0f, null, false, false);
        }

        // Him as a target, while he is alive.
        public static EnemyTarget SelfTarget
            => Eid != null && !Eid.dead && (selfTarget == null || selfTarget.enemyIdentifier != Eid)
                ? (selfTarget = new EnemyTarget(Eid)) : (Eid != null && !Eid.dead ? selfTarget : null);

        // Whether what is running now is one of this machine's copy's own hits being struck.
        public static bool CopyHitting { get; private set; }
        /// <summary>
        /// Instance ids of explosions that started near the copy. The set is emptied once it passes
        /// 64.
        /// </summary>
        private static readonly HashSet<int> blasts = new HashSet<int>();

        /// <summary>
        /// True only on a copy machine, and only for this body.
        /// </summary>
        private static bool IsCopy(EnemyIdentifier eid)
            => MinosMode.Active && !MinosMode.IAmMinos && eid != null && eid == Eid;

        /// <summary>
        /// Each prefix and finalizer pair keeps CopyHitting true only for the patched call. The
        /// finalizer runs even when the call throws, and hands the exception on unchanged.
        /// </summary>
        [HarmonyPatch(typeof(SwingCheck2), "CheckCollision")]
        [HarmonyPrefix]
        private static void SwingBefore(SwingCheck2 __instance, out bool __state)
        {
            __state = __instance != null && IsCopy(__instance.eid);
            if (__state) CopyHitting = true;
        }

        [HarmonyPatch(typeof(SwingCheck2), "CheckCollision")]
        [HarmonyFinalizer]
        private static Exception SwingAfter(bool __state, Exception __exception)
        { if (__state) CopyHitting = false; return __exception; }

        [HarmonyPatch(typeof(Projectile), "Collided")]
        [HarmonyPrefix]
        private static void ShotBefore(Projectile __instance, out bool __state)
        {
            // Any projectile whose safeEnemyType is Minos Prime counts while a copy exists on this
            // machine.
            __state = __instance != null && __instance.safeEnemyType == EnemyType.MinosPrime
                && MinosMode.Active && !MinosMode.IAmMinos && Body != null;
            if (__state) CopyHitting = true;
        }

        [HarmonyPatch(typeof(Projectile), "Collided")]
        [HarmonyFinalizer]
        private static Exception ShotAfter(bool __state, Exception __exception)
        { if (__state) CopyHitting = false; return __exception; }

        [HarmonyPatch(typeof(PhysicalShockwave), "CheckCollision")]
        [HarmonyPrefix]
        private static void WaveBefore(PhysicalShockwave __instance, out bool __state)
        {
            // Shockwaves are matched by enemy type in the same way.
            __state = __instance != null && __instance.enemyType == EnemyType.MinosPrime
                && MinosMode.Active && !MinosMode.IAmMinos && Body != null;
            if (__state) CopyHitting = true;
        }

        [HarmonyPatch(typeof(PhysicalShockwave), "CheckCollision")]
        [HarmonyFinalizer]
        private static Exception WaveAfter(bool __state, Exception __exception)
        { if (__state) CopyHitting = false; return __exception; }

        [HarmonyPatch(typeof(Explosion), "Start")]
        [HarmonyPostfix]
        private static void BlastMade(Explosion __instance)
        {
            if (__instance == null || !MinosMode.Active || MinosMode.IAmMinos || Body == null
                || !__instance.enemy) return;
            // Marked only when the explosion's root starts within 3 units of him (9 is 3 squared)
            // and its enemy flag is set.
            if ((__instance.transform.root.position - Body.transform.position).sqrMagnitude < 9f)
            { if (blasts.Count > 64) blasts.Clear(); blasts.Add(__instance.GetInstanceID()); }
        }

        [HarmonyPatch(typeof(Explosion), "Collide")]
        [HarmonyPrefix]
        private static void BlastBefore(Explosion __instance, out bool __state)
        {
            // Looked up by instance id, so only explosions marked in BlastMade set the flag.
            __state = __instance != null && blasts.Contains(__instance.GetInstanceID());
            if (__state) CopyHitting = true;
        }

        [HarmonyPatch(typeof(Explosion), "Collide")]
        [HarmonyFinalizer]
        private static Exception BlastAfter(bool __state, Exception __exception)
        { if (__state) CopyHitting = false; return __exception; }

        // The camera for whoever plays him: out of his head in first person, behind him in third,
        // pulled in where something is in the way.
        public static void Place()
        {
            // Only the steering machine moves the camera.
            if (!MinosMode.IAmMinos || Body == null) return;
            var cam = MonoSingleton<CameraController>.Instance;
            if (cam == null || cam.transform.parent == null) return;
            var t = cam.transform;
            // The yaw comes from the camera's parent and the pitch from rotationX, turned about
            // the right axis.
            var rot = cam.transform.parent.rotation * Quaternion.AngleAxis(-cam.rotationX, Vector3.right);
            var forward = rot * Vector3.forward;
            var eid = eidOf(Body);
            // The focus is the weak point, or 5 units above his origin when there is none.
            var focus = eid != null && eid.weakPoint != null ? eid.weakPoint.transform.position
                : Body.transform.position + Vector3.up * 5f;
            // Called every time, but Dim itself rate-limits to once a second.
            Dim();
            if (FirstPerson)
            {
                var head = HeadBone();
                if (head != null)
                {
                    ShowBody();
                    var eye = head.position;
                    var look = Quaternion.Euler(0f, CameraYaw(), 0f) * Vector3.forward;
                    // Set 0.15 units above the head bone and 0.35 ahead along the flat yaw.
                    t.position = eye + Vector3.up * 0.15f + look * 0.35f;
                    HandsUp(t.position, rot);
                    // All but his arms folded away; where that cannot be done, the head is
                    // shrunk instead.
                    if (!Collapse()) { head.localScale = Vector3.one * Shrunk; headHidden = true; }
                }
                else
                {
                    // Without a head bone his meshes cast shadows only, and the camera sits 0.9
                    // units ahead of the focus.
                    HideBody();
                    t.position = focus + forward * 0.9f;
                }
                t.rotation = rot;
                return;
            }
            // Third person undoes what first person changed: head scale, hidden meshes and
            // off-screen updating.
            ShowHead();
            ShowBody();
            LiveBounds(false);
            var aim = focus + Vector3.up * CameraRaise;
            var desired = aim - forward * CameraDistance;
            var d = desired - aim;
            // The sphere cast has a 0.4 radius. On a hit the camera stops 0.2 short, but never
            // closer than 0.5 to the aim point, so a wall at 6 units puts it at 5.8.
            t.position = Physics.SphereCast(aim, 0.4f, d.normalized, out var hit, d.magnitude,
                CameraBlockers, QueryTriggerInteraction.Ignore)
                ? aim + d.normalized * Mathf.Max(0.5f, hit.distance - 0.2f) : desired;
            t.rotation = rot;
        }
        /// <summary>
        /// Toggled in Frame by the third-person key.
        /// </summary>
        public static bool FirstPerson { get; private set; }

        /// <summary>
        /// -1 means not yet stamped. Diagnose sets it, and Release resets it.
        /// </summary>
        private static float controlledSince = -1f;

        /// <summary>
        /// Each hidden renderer is stored with its original shadow mode, so ShowBody can put it
        /// back.
        /// </summary>
        private static readonly List<(Renderer r, ShadowCastingMode shadow)> hidden
            = new List<(Renderer, ShadowCastingMode)>();

        private static void HideBody()
        {
            // It runs once and then waits until ShowBody has emptied the list.
            if (hidden.Count > 0 || Body == null) return;
            foreach (var r in Body.GetComponentsInChildren<Renderer>())
                if ((r is SkinnedMeshRenderer || r is MeshRenderer) && r.shadowCastingMode != ShadowCastingMode.ShadowsOnly)
                { hidden.Add((r, r.shadowCastingMode)); r.shadowCastingMode = ShadowCastingMode.ShadowsOnly; }
        }

        // The camera's own heading, or his when there is none.
        private static float CameraYaw()
        {
            var cam = MonoSingleton<CameraController>.Instance;
            if (cam != null && cam.transform.parent != null) return cam.transform.parent.eulerAngles.y;
            return Body != null ? Body.transform.eulerAngles.y : 0f;
        }

        private static readonly List<Collider> offColliders = new List<Collider>();
        // Bone names with "hand" in them that are not the hand itself.
        private static readonly string[] NotHand = { "finger", "thumb", "index", "middle",
            "ring", "pinky", "little", "nail", "end", "tip" };
        /// <summary>
        /// Side is +1 for a hand on his local positive x and -1 for the other side.
        /// </summary>
        private struct Arm { public Transform Upper, Fore, Hand, Root; public float Side; }

        // His arms, one per side: the shallowest "hand" bone, its forearm found by name or
        // its parent, the upper arm above that, and a shoulder above that where named so.
        private static Arm[] Arms()
        {
            // Cached per body and rebuilt when Body changes.
            if (armsOf == Body && arms != null) return arms;
            armsOf = Body;
            arms = Array.Empty<Arm>();
            var found = new List<Arm>();
            var bones = new HashSet<Transform>();
            // Bones are taken from every skinned mesh, inactive ones included.
            foreach (var r in Body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.bones != null) foreach (var b in r.bones) if (b != null) bones.Add(b);

            var hands = new Dictionary<int, (Transform t, int depth)>();
            foreach (var b in bones)
            {
                var n = b.name.ToLowerInvariant();
                if (n.IndexOf("hand", StringComparison.Ordinal) < 0) continue;
                bool tip = false;
                foreach (var f in NotHand) tip |= n.IndexOf(f, StringComparison.Ordinal) >= 0;
                // A bone needs at least two ancestors, because a forearm and an upper arm are
                // taken from above it.
                if (tip || b.parent == null || b.parent.parent == null) continue;
                // The side comes from the sign of the bone's position in his local space.
                int side = Body.transform.InverseTransformPoint(b.position).x >= 0f ? 1 : -1;
                int depth = 0;
                for (var t = b; t != null && t != Body.transform; t = t.parent) depth++;
                // Depth counts the steps up to his root. The shallowest hand on each side wins.
                if (!hands.TryGetValue(side, out var cur) || depth < cur.depth) hands[side] = (b, depth);
            }
            foreach (var kv in hands)
            {
                var hand = kv.Value.t;
                Transform fore = null;
                for (var t = hand.parent; t != null && t != Body.transform; t = t.parent)
                {
                    var n = t.name.ToLowerInvariant();
                    if (n.Contains("lowerarm") || n.Contains("lower_arm") || n.Contains("forearm")
                        || n.Contains("elbow")) { fore = t; break; }
                }
                // With no named forearm, the hand's parent stands in.
                fore = fore ?? hand.parent;
                var upper = fore.parent;
                if (upper == null) continue;
                Transform root = upper;
                if (upper.parent != null)
                {
                    var pn = upper.parent.name.ToLowerInvariant();
                    if (pn.Contains("shoulder") || pn.Contains("clavicle") || pn.Contains("collar"))
                        root = upper.parent;
                }
                found.Add(new Arm { Hand = hand, Fore = fore, Upper = upper, Root = root, Side = kv.Key });
            }

            arms = found.ToArray();
            var names = new List<string>();
            foreach (var a in arms) names.Add(
                (a.Side > 0 ? "right" : "left") + ": " + a.Upper.name + " > " + a.Fore.name + " > " + a.Hand.name);
            // The found chain is logged once per body.
            Plugin.Log.LogInfo("minos: first-person hands: " + (names.Count > 0 ? string.Join("; ", names) : "none found by name"));
            return arms;
        }

        private static Arm[] arms;
        private static MinosPrime armsOf;
        private static float armWeight;

        // In first person his hands are brought up in front of the eyes while he is free,
        // eased in and out.
        private static void HandsUp(Vector3 eye, Quaternion look)
        {
            // The hands rise only while he is free and activated.
            float goalWeight = Body != null && !inActionOf(Body) && activatedOf(Body) ? 1f : 0f;
            // The weight eases in at 4 per second, about a quarter second, and out at 12, about
            // 0.08 seconds.
            armWeight = Mathf.MoveTowards(armWeight, goalWeight, Time.deltaTime * (goalWeight > armWeight ? 4f : 12f));
            if (armWeight <= 0.001f) return;
            var fwd = look * Vector3.forward; var aside = look * Vector3.right; var down = look * Vector3.up;
            foreach (var a in Arms())
            {
                if (a.Upper == null || a.Fore == null || a.Hand == null) continue;
                float reach = Vector3.Distance(a.Upper.position, a.Fore.position)
                            + Vector3.Distance(a.Fore.position, a.Hand.position);
                // The hand goal is 0.85 of the arm's reach ahead, and 0.42 of it to the side and
                // along -down. The pole sits farther out, past the side and behind, so the elbow
                // bends outward.
                var target = eye + fwd * (reach * 0.85f) + aside * (a.Side * reach * 0.42f) - down * (reach * 0.42f);
                var pole = eye + aside * (a.Side * reach * 1.2f) - down * (reach * 1.2f) - fwd * (reach * 0.3f);
                Solve(a.Upper, a.Fore, a.Hand, target, pole, armWeight);
                // At full weight the hand turns 60 percent of the way towards pointing along the
                // view.
                a.Hand.rotation = Quaternion.Slerp(a.Hand.rotation,
                    Quaternion.FromToRotation(a.Hand.position - a.Fore.position, fwd) * a.Hand.rotation,
                    armWeight * 0.6f);
            }
        }

        private static Transform headBone;
        private static bool headHidden;
        private static Vector3 headScale = Vector3.one;
        private static MinosPrime headOf;
        /// <summary>
        /// Created once by Collapse and kept across scenes.
        /// </summary>
        private static MinosControl.FrameEnd frameEnd;
        private static Transform rigTop;
        private static MinosPrime rigOf;
        private static readonly HashSet<Transform> armRoots = new HashSet<Transform>();

        /// <summary>
        /// Each skinned mesh is stored with its original updateWhenOffscreen setting.
        /// </summary>
        private static readonly List<(SkinnedMeshRenderer r, bool was)> liveBounds
            = new List<(SkinnedMeshRenderer, bool)>();
        // Skinned meshes kept updating off-screen while first person folds him, put back after.
        private static void LiveBounds(bool on)
        {
            if (on)
            {
                // It is switched on once, and switching it off puts back every stored value.
                if (liveBounds.Count > 0 || Body == null) return;
                foreach (var r in Body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                { liveBounds.Add((r, r.updateWhenOffscreen)); r.updateWhenOffscreen = true; }
            }
            else
            {
                foreach (var (r, was) in liveBounds) if (r != null) r.updateWhenOffscreen = was;
                liveBounds.Clear();
            }
        }

        private static readonly List<(Transform t, Vector3 pos, Vector3 scale)> collapsed
            = new List<(Transform, Vector3, Vector3)>();

        // Everything of his rig but the arms shrunk to nothing for this frame, undone at the end
        // of it. False when no arms were found.
        private static bool Collapse()
        {
            // No arms means no collapse, and Place shrinks the head instead.
            var arms = Arms();
            if (arms.Length == 0 || Body == null) return false;
            // The top of the rig is found once per body. It climbs from the first arm's root while
            // each parent is still a skinned bone below his root.
            if (rigOf != Body || rigTop == null)
            {
                rigOf = Body;
                armRoots.Clear();
                var bones = new HashSet<Transform>();
                foreach (var r in Body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (r.bones != null) foreach (var b in r.bones) if (b != null) bones.Add(b);
                foreach (var a in arms) armRoots.Add(a.Root != null ? a.Root : a.Upper);
                rigTop = arms[0].Root != null ? arms[0].Root : arms[0].Upper;
                while (rigTop.parent != null && rigTop.parent != Body.transform && bones.Contains(rigTop.parent))
                    rigTop = rigTop.parent;
                Plugin.Log.LogInfo($"minos: first person: all but his arms shrunk from {rigTop.name}");
            }
            if (frameEnd == null)
            {
                var go = new GameObject("Torrara Minos Frame End");
                UnityEngine.Object.DontDestroyOnLoad(go); go.hideFlags = HideFlags.HideAndDontSave;
                // FrameEnd undoes the fold after each frame is drawn.
                frameEnd = go.AddComponent<FrameEnd>();
            }
            LiveBounds(true);
            Uncollapse();   // every frame, from where it last put the scales and positions
            // Uncollapse runs first, so the scales are computed from the true values and never
            // compound.
            Shrink(rigTop, 1f, false);
            return true;
        }

        // Everything below b but the arms, shrunk, each child undoing its parent's factor.
        private static void Shrink(Transform b, float parentFactor, bool inArm)
        {
            // An arm root, and everything under it, keeps factor 1.
            inArm |= armRoots.Contains(b);
            float factor = inArm ? 1f : Shrunk;
            if (factor != 1f || parentFactor != 1f)
            {
                collapsed.Add((b, b.localPosition, b.localScale));
                // Dividing by the parent's factor cancels the parent's shrink. A bone shrunk under
                // a shrunk parent gets a local scale times 1, and an arm root under one gets times
                // 1000. Its position is multiplied by 1000, so it keeps its world size and place.
                b.localScale *= factor / parentFactor;
                b.localPosition /= parentFactor;
            }
            if (inArm) return;   // an arm is kept whole
            // Children of a shrunk bone are passed its factor.
            for (int i = 0; i < b.childCount; i++) Shrink(b.GetChild(i), factor, false);
        }

        private static void Uncollapse()
        {
            // Restored in reverse order, so a bone listed twice ends at its first saved values.
            for (int i = collapsed.Count - 1; i >= 0; i--)
            { var (t, p, s) = collapsed[i]; if (t != null) { t.localPosition = p; t.localScale = s; } }
            collapsed.Clear();
        }

        // Two bones on their real lengths, so they bend rather than stretch: the joint is put
        // towards the pole, and each bone is turned to point along its side of the triangle.
        private static void Solve(Transform upper, Transform fore, Transform hand,
            Vector3 target, Vector3 pole, float weight)
        {
            var a = upper.position; var b = fore.position; var c = hand.position;
            float l1 = (b - a).magnitude, l2 = (c - b).magnitude;
            // Bones of near-zero length are left alone.
            if (l1 < 1e-4f || l2 < 1e-4f) return;
            var toT = target - a;
            // The reach is clamped strictly between |l1 - l2| and l1 + l2, so the triangle always
            // exists and acos stays defined.
            float d = Mathf.Clamp(toT.magnitude, Mathf.Abs(l1 - l2) + 0.001f, (l1 + l2) * 0.999f);
            var dir = toT.sqrMagnitude > 1e-6f ? toT.normalized : (c - a).normalized;
            // The law of cosines gives the angle at the shoulder. With l1 = l2 = 1 and d = 1.2,
            // cos is (1 + 1.44 - 1) / 2.4 = 0.6, which is about 53 degrees.
            float ang = Mathf.Acos(Mathf.Clamp((l1 * l1 + d * d - l2 * l2) / (2 * l1 * d), -1f, 1f));
            // Bent towards the pole; with the pole straight along the reach, towards down.
            var pref = Vector3.ProjectOnPlane(pole - a, dir);
            // A pole lying straight along the reach would leave no bend direction, so down is used
            // instead.
            pref = pref.sqrMagnitude > 1e-6f ? pref.normalized : Vector3.ProjectOnPlane(Vector3.down, dir).normalized;
            var B = a + (dir * Mathf.Cos(ang) + pref * Mathf.Sin(ang)) * l1;
            var newUpper = Quaternion.FromToRotation(b - a, B - a) * upper.rotation;
            upper.rotation = Quaternion.Slerp(upper.rotation, newUpper, weight);
            // Read again, because turning the upper bone has moved them.
            b = fore.position; c = hand.position;
            var T = a + dir * d;
            var newFore = Quaternion.FromToRotation(c - b, T - b) * fore.rotation;
            fore.rotation = Quaternion.Slerp(fore.rotation, newFore, weight);
        }

        // The shallowest bone named "head", found once per body.
        private static Transform HeadBone()
        {
            // Cached per body.
            if (headOf == Body && headBone != null) return headBone;
            // A head shrunk on an earlier body is restored before the search.
            ShowHead();
            headOf = Body;
            headBone = null;
            int bestDepth = int.MaxValue;
            foreach (var r in Body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r.bones == null) continue;
                foreach (var b in r.bones)
                {
                    // The name match ignores case.
                    if (b == null || b.name.IndexOf("head", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    int depth = 0;
                    for (var t = b; t != null && t != Body.transform; t = t.parent) depth++;
                    if (depth < bestDepth) { bestDepth = depth; headBone = b; }
                }
            }
            // The original scale is kept for ShowHead.
            if (headBone != null) headScale = headBone.localScale;
            Plugin.Log.LogInfo("minos: first person from " + (headBone != null ? headBone.name : "nothing: his body hidden instead"));
            return headBone;
        }

        private static void ShowHead()
        {
            if (headHidden && headBone != null) headBone.localScale = headScale;
            headHidden = false;
        }

        /// <summary>
        /// Stores each light's original intensity. A light already in here is skipped, so repeat
        /// calls never dim it twice.
        /// </summary>
        private static readonly Dictionary<Light, float> dimmed = new Dictionary<Light, float>();
        private static float dimAt = -100f;

        // The lights he carries are turned down while he is being seen from up close.
        private static void Dim()
        {
            // New lights under him are picked up at most once a second.
            if (Time.unscaledTime - dimAt < 1f || Body == null) return;
            dimAt = Time.unscaledTime;
            foreach (var l in Body.GetComponentsInChildren<Light>(true))
                if (l != null && !dimmed.ContainsKey(l)) { dimmed[l] = l.intensity; l.intensity *= DimTo; }
        }
        private static void Undim()
        {
            // Lights destroyed since they were dimmed are skipped.
            foreach (var k in dimmed) if (k.Key != null) k.Key.intensity = k.Value;
            dimmed.Clear(); dimAt = -100f;
        }

        private static void ShowBody()
        {
            foreach (var (r, shadow) in hidden) if (r != null) r.shadowCastingMode = shadow;
            hidden.Clear();
        }

        // Where his weak point is, or a point above him when he has none.
        public static bool HeadOf(out Vector3 at)
        {
            at = Vector3.zero;
            if (Body == null) return false;
            var eid = eidOf(Body);
            // The same focus Place uses for the camera.
            at = eid != null && eid.weakPoint != null
                ? eid.weakPoint.transform.position
                : Body.transform.position + Vector3.up * 5f;
            return true;
        }

        public static bool Dead
        {
            get { var eid = Body != null ? eidOf(Body) : null; return eid != null && eid.dead; }
        }

        // Puts the folded rig back once the frame has been drawn.
        private sealed class FrameEnd : MonoBehaviour
        {
            /// <summary>
            /// Every frame after rendering, the folded rig is restored, so the game's animation and
            /// logic see the real pose until Collapse folds it again.
            /// </summary>
            private IEnumerator Start()
            {
                var end = new WaitForEndOfFrame();
                while (true)
                {
                    yield return end;
                    Uncollapse();
                }
            }
        }

        private struct Snap
        {
            /// <summary>
            /// Host time at sending, in unscaled seconds.
            /// </summary>
            public float T;
            public float Yaw;
            public float AnimSpeed;
            public Vector3 Pos;
            /// <summary>
            /// The snapshot flag bits.
            /// </summary>
            public byte Flags;
        }
    }
}
