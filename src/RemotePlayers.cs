/*
 * Sends the local player's position, velocity, look, held weapon and held item to the room about
 * twenty times a second, and turns the same state messages from others into drawn bodies, enemy
 * targets and position lists. Each incoming state carries the sender's clock; Heard estimates that
 * clock's offset and jitter and stores timed snapshots, and Sample plays them back a short delay
 * behind, curving between snapshots or stepping ahead past the last. Frame must run every frame:
 * it sends, drops players silent for three seconds, poses each body, refills the target and
 * position lists, and reports which bodies are drawn; LateFrame then aims arms and held weapons
 * over the animated pose. Bodies come from V1Body when it can make one, otherwise from a stripped,
 * blue-recoloured copy of the V2 enemy. All of this lives in static fields, and LevelChanged tears
 * it down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace Torrara
{
    // Other people in the level you are in, drawn beside you.
    internal static class RemotePlayers
    {
        /// <summary>A player's state, in Profiles' numbers.</summary>
        internal enum S { Menu, Level, Dead, Finished }
        /// <summary>
        /// Emptied and refilled in every Frame; the accessors below return these same list objects,
        /// so a caller holding one sees it refilled on the next frame rather than keeping a
        /// snapshot.
        /// </summary>
        private static readonly List<EnemyTarget> targets = new List<EnemyTarget>();
        private static readonly List<Vector3> positions = new List<Vector3>();
        private static readonly List<Vector3> bodies = new List<Vector3>();
        public static List<EnemyTarget> Targets() => targets;
        public static List<Vector3> Positions() => positions;
        public static List<Vector3> Bodies() => bodies;

        /// <summary>
        /// Seconds between state messages: 0.05, so twenty per second while sending is allowed.
        /// </summary>
        private const float SendEvery = 1f / 20f;
        // The bits of a state message's flags byte.
        private const byte FlagUltrakill = 1;
        /// <summary>
        /// Each flag is its own bit so they combine in one byte; grounded and sliding together, for
        /// example, give 2 | 4 = 6.
        /// </summary>
        private const byte FlagGround = 2;
        private const byte FlagSliding = 4;
        private const byte FlagDead = 8;
        private const byte FlagDash = 16;
        private const byte FlagSlam = 32;
        private const byte FlagHook = 64;

        // What they are holding, by weapon kind.
        public const byte WeaponRevolver = 0;
        public const byte WeaponShotgun = 1;
        public const byte WeaponNailgun = 2;
        public const byte WeaponRailcannon = 3;
        public const byte WeaponRocket = 4;
        /// <summary>
        /// The byte's top value, kept apart from the five kinds 0 to 4; CurrentWeapon and KindOf
        /// return it when nothing is in hand or nothing matches.
        /// </summary>
        public const byte WeaponNone = 255;

        /// <summary>
        /// Counts down in unscaled time; when it reaches zero or below, a state is sent and it
        /// restarts at SendEvery.
        /// </summary>
        private static float sendTimer;
        /// <summary>
        /// Forces the hidden-players list to be resent every two seconds even when it hasn't
        /// changed.
        /// </summary>
        private static float hideTimer;
        /// <summary>
        /// Feet at the previous send, used only to spot a jump of more than 20 units (400 squared)
        /// and clear the velocity trail.
        /// </summary>
        private static Vector3 lastFeet;
        /// <summary>
        /// Keyed by the sender's id; an entry is made on its first state message and removed after
        /// three seconds of silence or on a level change.
        /// </summary>
        private static readonly Dictionary<int, Remote> remotes = new Dictionary<int, Remote>();
        /// <summary>
        /// The local player's recent (time, feet) samples, from which Send estimates velocity.
        /// </summary>
        private static readonly Queue<(float time, Vector3 feet)> trail = new Queue<(float, Vector3)>();
        /// <summary>
        /// Scratch list reused each frame, so silent players can be removed after the dictionary
        /// walk rather than during it.
        /// </summary>
        private static readonly List<int> gone = new List<int>();
        /// <summary>
        /// Room uuids of players whose bodies are drawn this frame, reused for each hidden-players
        /// message.
        /// </summary>
        private static readonly List<Guid> hide = new List<Guid>();
        /// <summary>
        /// Hash of the uuid list last sent, compared against the new one to tell whether it
        /// changed.
        /// </summary>
        private static int lastHidden;
        // The player whose body is hidden (drawn as shadow only); nobody by default.
        public static int HiddenId = int.MinValue;
        // If the model can't be built at all, say so once and stop retrying every frame.
        private static bool noBody;
        /// <summary>
        /// Each of these makes its diagnostic log line appear once per run.
        /// </summary>
        private static bool loggedParts;
        private static bool loggedHeld;

        // V2's body material, recoloured blue.
        private static Material blueBody;

        // What they are holding in their hands: the item type, sent as its own message.
        public const byte HeldMessage = 44;
        /// <summary>
        /// With itemSentAt far in the past, the first SendItem call sends whatever is held.
        /// </summary>
        private static byte itemSent = 255;
        private static float itemSentAt = -100f;
        /// <summary>
        /// Found torch light used as a template, and when it was last looked for, so failed
        /// searches run at most every five seconds.
        /// </summary>
        private static Light torchTemplate;
        private static float torchLookedAt = -100f;

        // Gunshot sounds per weapon prefab name, found on the player's own weapons.
        private static readonly Dictionary<string, GunClips> gunClips = new Dictionary<string, GunClips>();

        /// <summary>
        /// Toggled by F8 in DebugKeys; turns on markers, per-player debug text and the overlay.
        /// </summary>
        private static bool debugOn;
        private static GUIStyle debugStyle;

        /// <summary>
        /// Order matters: send first, then NetSim and the debug keys, then drop silent players
        /// before posing so no removed entry is posed; the three lists are emptied and refilled
        /// between Pvp.Begin and Pvp.End, and last the drawn bodies are reported to the Minecraft
        /// side.
        /// </summary>
        public static void Frame(NewMovement nm, CameraController cc, bool inLevel, bool ultrakillMode)
        {
            // The decrement runs every frame even when the rest of the condition fails, so while
            // not sharing the timer keeps falling below zero and the first frame that may send
            // does so at once.
            if ((sendTimer -= Time.unscaledDeltaTime) <= 0f && (Room.Sharing || Room.Ghosts) && inLevel && nm != null)
            {
                // The time that went into this frame goes with it, so overruns aren't lost.
                float dt = SendEvery - sendTimer;
                // With sendTimer at -0.012, for example, dt above came to 0.062; the timer then
                // restarts at the full 0.05 rather than carrying the overrun forward.
                sendTimer = SendEvery;
                Send(nm, cc, dt, ultrakillMode);
                SendItem();
            }

            NetSim.Frame();
            DebugKeys();

            // Players whose last message is more than three seconds old, in unscaled time, are
            // collected first and removed after the walk.
            gone.Clear();
            foreach (KeyValuePair<int, Remote> kv in remotes)
                if (Time.unscaledTime - kv.Value.At > 3f)
                    gone.Add(kv.Key);
            foreach (int id in gone)
            {
                // Their body, markers and held copy are destroyed before the entry is dropped, so
                // no scene objects are left without an owner.
                Destroy(remotes[id]);
                remotes.Remove(id);
            }

            targets.Clear();
            positions.Clear();
            bodies.Clear();
            Pvp.Begin();
            foreach (KeyValuePair<int, Remote> kv in remotes)
            {
                Remote r = kv.Value;
                // Posing first brings Shown and the body's active state up to date, and the
                // placement below reads them.
                Pose(kv.Key, r);
                // Only a live, recently heard player who isn't Minos counts for enemies.
                bool counts = (r.Flags & FlagDead) == 0 && Time.unscaledTime - r.At < 1f
                    && !MinosMode.IsMinos(kv.Key);

                bool v1 = (r.Flags & FlagUltrakill) != 0;
                // The drawn, smoothed position when a body is showing; otherwise the last heard
                // feet stepped ahead by velocity for at most 0.1 s, so 5 units/s heard 0.3 s ago
                // puts them 0.5 units ahead.
                Vector3 at = r.Body != null && r.Body.activeSelf
                    ? r.Shown : r.Feet + r.Velocity * Mathf.Min(Time.unscaledTime - r.At, 0.1f);
                // They count for PvP only when they count for enemies and the local player is in
                // the level.
                Pvp.Place(kv.Key, at, r.Yaw, v1, (r.Flags & FlagSliding) != 0, counts && inLevel);

                if (counts)
                {
                    // Positions get a point one unit above the feet even outside a level; bodies
                    // are filled only in a level.
                    positions.Add(r.Feet + Vector3.up * 1.0f);
                    if (inLevel) bodies.Add(at);
                }
                // One target per player, kept across frames so enemies that locked on still see it,
                // stepped ahead by how old their last message is.
                if (r.Marker == null)
                {
                    // Made once per player and kept until Destroy, so an EnemyTarget handed out
                    // earlier stays tied to the same transform.
                    r.Marker = new GameObject("Torrara other player (enemies' target)");
                    r.Target = new EnemyTarget(r.Marker.transform);
                }
                // Placed 1.5 above the feet and stepped ahead for at most 0.15 s; at 10 units/s
                // heard 0.2 s ago that is 1.5 units ahead.
                r.Marker.transform.position = r.Feet + r.Velocity *
                    Mathf.Min(Time.unscaledTime - r.At, 0.15f) + Vector3.up * 1.5f;
                // Changed only when needed; an inactive marker also makes TargetOf return null.
                if (r.Marker.activeSelf != counts) r.Marker.SetActive(counts);
                if (counts) targets.Add(r.Target);
            }
            Pvp.End();

            hideTimer -= Time.unscaledDeltaTime;
            hide.Clear();
            // A running hash over the drawn players' uuids: start at 17, then times 31 plus each
            // uuid's hash, and finally the count, so a change in membership or count usually
            // changes it.
            int mix = 17;
            foreach (KeyValuePair<int, Remote> kv in remotes)
                if (kv.Value.Body != null && kv.Value.Body.activeSelf
                    && Room.Uuids.TryGetValue(kv.Key, out Guid id)) { hide.Add(id); mix = mix * 31 + id.GetHashCode(); }
            mix = mix * 31 + hide.Count;
            // Sent when the hash differs from the last one sent, or when two seconds have passed;
            // an empty list is sent as a count of zero.
            if (mix != lastHidden || hideTimer <= 0f)
            {
                lastHidden = mix;
                hideTimer = 2f;
                KillNet.Send(KillNet.HidePlayers, KillNet.ToMinecraft, w =>
                {
                    // Layout: the count as an int, then each uuid as Room.WriteUuid writes it.
                    w.Write(hide.Count);
                    foreach (Guid u in hide) Room.WriteUuid(w, u);
                }, 0);
            }
        }

        /// <summary>
        /// The message layout is feet, velocity, yaw, flags, look, weapon kind, alternate bit,
        /// prefab name, skin variant and the sender's clock, and HandleNow reads it back in exactly
        /// that order.
        /// </summary>
        private static void Send(NewMovement nm, CameraController cc, float dt, bool ultrakillMode)
        {
            // Feet are taken as 1.5 below the player's transform; receivers add their own heights
            // back, such as 1.5 for the enemies' marker.
            Vector3 feet = nm.transform.position - Vector3.up * 1.5f;

            // Velocity estimated from where they have been over the last quarter second, not from
            // one frame.
            float now = Time.unscaledTime;
            if ((feet - lastFeet).sqrMagnitude > 400f) trail.Clear();   // teleported: don't smear it
            trail.Enqueue((now, feet));
            while (trail.Count > 2 && now - trail.Peek().time > 0.25f) trail.Dequeue();
            (float t0, Vector3 p0) = trail.Peek();
            // The span from the oldest kept sample to now must exceed 0.03 s; right after a
            // teleport clears the trail only this sample remains, so the estimate is zero.
            Vector3 fromTrail = now - t0 > 0.03f ? (feet - p0) / (now - t0) : Vector3.zero;

            // The rigidbody's velocity where it is real; the trail's otherwise.
            Vector3 velocity = !Patches.OwnsPlayer && nm.rb != null && !nm.rb.isKinematic
                ? nm.rb.velocity : fromTrail;
            // Anything faster than 200 units/s is sent as zero, so receivers don't fling the body
            // far ahead.
            if (velocity.sqrMagnitude > 200f * 200f) velocity = Vector3.zero;
            lastFeet = feet;

            bool grounded = false;
            // Any exception here just leaves the flag false, and the state is still sent.
            try { grounded = nm.gc != null && nm.gc.onGround; }
            catch { }
            bool hanging = false;
            try
            {
                HookArm hook = MonoSingleton<HookArm>.Instance;
                // Any state other than Ready counts as hanging.
                hanging = hook != null && hook.state != HookState.Ready;
            }
            catch { }
            // Dash is set only while boosting without sliding; the slam bit comes from the ground
            // check's heavyFall.
            byte flags = (byte)((ultrakillMode ? FlagUltrakill : 0) | (grounded ? FlagGround : 0)
                | (nm.sliding ? FlagSliding : 0) | (nm.dead ? FlagDead : 0) | (nm.boost && !nm.sliding ? FlagDash : 0)
                | (nm.gc != null && nm.gc.heavyFall ? FlagSlam : 0) | (hanging ? FlagHook : 0));

            // The camera's yaw and forward when there is a camera controller, otherwise the player
            // transform's.
            float yaw = cc != null ? cc.rotationY : nm.transform.eulerAngles.y;
            Vector3 look = cc != null ? cc.transform.forward : nm.transform.forward;

            // What they are holding, so the others see it.
            GameObject weaponObject = CurrentWeapon(out byte weaponKind, out bool weaponAlt);
            // An empty name when nothing is in hand.
            string weaponName = weaponObject != null ? Shots.PrefabName(weaponObject) : "";

            KillNet.Send(KillNet.PlayerState, KillNet.ToRoom, w =>
            {
                w.Write(feet.x); w.Write(feet.y); w.Write(feet.z);
                w.Write(velocity.x); w.Write(velocity.y); w.Write(velocity.z);
                w.Write(yaw);
                w.Write(flags);
                w.Write(look.x); w.Write(look.y); w.Write(look.z);
                w.Write(weaponKind); w.Write(weaponAlt);
                // By prefab name too, since the kind doesn't say which weapon of that kind it is.
                w.Write(weaponName);
                w.Write((sbyte)Skins.CurrentVariant());
                // The sender's own unscaled clock, from which each receiver's Heard works out the
                // offset and jitter for this player.
                w.Write(Time.unscaledTime);
            }, 0);
        }

        // What the player has in hand: its kind, whether it is the alternate version, and the
        // weapon object itself.
        private static GameObject CurrentWeapon(out byte kind, out bool alt)
        {
            kind = WeaponNone;
            alt = false;
            GunControl gun = MonoSingleton.GetInstance(typeof(GunControl)) as GunControl;
            GameObject current = gun != null ? gun.currentWeapon : null;
            if (current == null || !current.activeInHierarchy) return null;
            // Each of the first five slots is a fixed kind; anything else by what it is made of.
            int slot = gun.currentSlotIndex - 1;
            kind = slot >= 0 && slot <= WeaponRocket ? (byte)slot : KindOf(current);
            alt = current.TryGetComponent<WeaponIdentifier>(out WeaponIdentifier id) && id.alternateVersion;
            return current;
        }

        // A weapon's kind by the gun component on it.
        private static byte KindOf(GameObject weapon)
        {
            if (weapon.GetComponent<Revolver>() != null) return WeaponRevolver;
            if (weapon.GetComponent<Shotgun>() != null || weapon.GetComponent<ShotgunHammer>() != null)
                return WeaponShotgun;
            if (weapon.GetComponent<Nailgun>() != null) return WeaponNailgun;
            if (weapon.GetComponent<Railcannon>() != null) return WeaponRailcannon;
            if (weapon.GetComponent<RocketLauncher>() != null) return WeaponRocket;
            return WeaponNone;
        }

        public static void Handle(int from, BinaryReader r)
        {
            // A message NetSim.Hold keeps is not read here; Deliver reads the state type later
            // through the same HandleNow.
            if (NetSim.Hold(from, KillNet.PlayerState, r)) return;
            HandleNow(from, r);
        }

        internal static void Deliver(int from, byte type, BinaryReader r)
        {
            // Any other type is ignored.
            if (type == KillNet.PlayerState) HandleNow(from, r);
            else if (type == V1Body.Moves) HandleMoveNow(from, r);
        }

        /// <summary>
        /// The reads must follow Send's writes field by field. An unknown sender gets a new entry
        /// and a log line the first time only.
        /// </summary>
        private static void HandleNow(int from, BinaryReader r)
        {
            if (!remotes.TryGetValue(from, out Remote remote))
            {
                remotes[from] = remote = new Remote();
                Plugin.Log.LogInfo("KillNet: player " + from + " is in this level");
            }
            remote.Feet = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            remote.Velocity = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            remote.Yaw = r.ReadSingle();
            remote.Flags = r.ReadByte();
            Vector3 look = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            // A near-zero look vector is ignored and the previous direction kept, so normalizing
            // never divides by about zero.
            if (look.sqrMagnitude > 0.01f) remote.Look = look.normalized;
            remote.Weapon = r.ReadByte();
            remote.Alt = r.ReadBoolean();
            remote.WeaponName = r.ReadString();
            // Local receive time, which every timeout here (1, 1.5 and 3 s) and the untimed
            // stepping-ahead measure from.
            remote.At = Time.unscaledTime;
            // The skin variant and the sender's clock, which older messages don't carry.
            if (r.BaseStream.Length - r.BaseStream.Position >= 5)
            {
                // Five bytes: one for the sbyte variant and four for the float clock. Without them
                // the player is never Timed, and Sample falls back to the latest state stepped
                // ahead.
                remote.Variant = r.ReadSByte();
                Heard(remote, r.ReadSingle());
            }
        }

        // Keeps the sender's clock offset and jitter estimates and stores the snapshot for playback.
        private static void Heard(Remote remote, float at)
        {
            // Local time minus the sender's time, which includes the transit delay; the smallest
            // offset seen comes from the fastest message.
            float offset = Time.unscaledTime - at;
            // Started afresh when there is no estimate yet or the offset moved by more than five
            // seconds; the old snapshots are dropped because their times belong to the old
            // reckoning.
            if (!remote.Timed || float.IsNaN(remote.Offset) || Mathf.Abs(offset - remote.Offset) > 5f)
            {
                remote.Offset = offset;
                remote.Snaps.Clear();
                remote.Timed = true;
            }
            else if (offset < remote.Offset)
                remote.Offset = offset;
            else
                remote.Offset += (offset - remote.Offset) * 0.01f;
            // Jitter is how far this message came in later than the fastest, clamped to 0 to 0.5 s
            // and smoothed by 8%; from 0.03 with 0.13 of lateness it becomes 0.03 + 0.08 × 0.10 =
            // 0.038.
            remote.Jitter = Mathf.Lerp(remote.Jitter, Mathf.Clamp(offset - remote.Offset, 0f, 0.5f), 0.08f);

            Snap snap = new Snap
            {
                T = at, Feet = remote.Feet, Velocity = remote.Velocity, Look = remote.Look,
                Yaw = remote.Yaw, Flags = remote.Flags, Weapon = remote.Weapon, Alt = remote.Alt
            };
            List<Snap> snaps = remote.Snaps;
            // A snapshot not newer than the last one kept (a duplicate or out of order) is
            // dropped, so the list stays strictly rising in time.
            if (snaps.Count > 0 && at <= snaps[snaps.Count - 1].T) return;
            snaps.Add(snap);
            while (snaps.Count > 40 || snaps.Count > 2 && snaps[0].T < at - 2f) snaps.RemoveAt(0);
        }

        // The point in the sender's timeline that is played now: a delay behind, larger with more jitter.
        private static float PlayTime(Remote r)
        {
            // The delay is 0.06 plus 2.5 × jitter, clamped to 0.08 to 0.3 s: jitter 0.03 gives
            // 0.135, jitter 0 is raised to 0.08, and jitter 0.1 gives 0.31, cut to 0.3.
            r.Delay = Mathf.Clamp(0.06f + 2.5f * r.Jitter, 0.08f, 0.3f);
            // Local now minus the offset is the sender's clock now; subtracting the delay leaves
            // room for late snapshots to arrive.
            return Time.unscaledTime - r.Offset - r.Delay;
        }

        /// <summary>
        /// Returns the state to draw at this frame's play time, and stores that time in r.PlayT,
        /// which PlayMoves and MakeUpMoves then read.
        /// </summary>
        private static Sampled Sample(Remote r)
        {
            Sampled s = new Sampled
            {
                Feet = r.Feet, Velocity = r.Velocity, Look = r.Look, Yaw = r.Yaw,
                Flags = r.Flags, Weapon = r.Weapon, Alt = r.Alt
            };
            List<Snap> snaps = r.Snaps;
            // Without a known clock or any snapshot, the latest heard state is stepped ahead up to
            // 0.1 s, and the play time is simply local now.
            if (!r.Timed || snaps.Count == 0)
            {
                s.Feet = r.Feet + r.Velocity * Mathf.Min(Time.unscaledTime - r.At, 0.1f);
                r.PlayT = Time.unscaledTime;
                return s;
            }
            float t = r.PlayT = PlayTime(r);
            // Before the oldest snapshot, it holds there rather than stepping backwards.
            if (t <= snaps[0].T)
            {
                Snap first = snaps[0];
                s.Take(in first);
                return s;
            }
            // Walks pairs from the newest down. A pair starting after t is skipped; if t is past
            // even the newest pair, the loop breaks to extrapolation; the first pair with a.T ≤ t
            // ≤ b.T is used.
            for (int i = snaps.Count - 1; i >= 1; i--)
            {
                Snap a = snaps[i - 1];
                Snap b = snaps[i];
                if (a.T > t) continue;
                if (t > b.T) break;
                float span = b.T - a.T;
                // Two snapshots at nearly the same time, or more than 60 units apart (3600
                // squared), are not blended, so a teleport jumps straight to the newer one.
                if (span <= 0.0001f || (b.Feet - a.Feet).sqrMagnitude > 3600f)
                {
                    s.Take(in b);
                    return s;
                }
                // Flags, weapon and alternate bit come from the earlier snapshot; position,
                // velocity, yaw and look are blended below.
                s.Take(in a);
                // Hermite curve through both snapshots and their velocities, unless it strays far
                // from the straight line.
                float u = (t - a.T) / span;
                float u2 = u * u;
                float u3 = u2 * u;
                // Hermite basis: at u = 0 only h00 is 1 (giving a.Feet), at u = 1 only h01 is 1
                // (giving b.Feet); the velocity terms are scaled by span to turn per-second
                // velocity into per-segment tangents.
                float h00 = 2f * u3 - 3f * u2 + 1f;
                float h10 = u3 - 2f * u2 + u;
                float h01 = -2f * u3 + 3f * u2;
                float h11 = u3 - u2;
                Vector3 straight = Vector3.Lerp(a.Feet, b.Feet, u);
                Vector3 curve = h00 * a.Feet + h10 * span * a.Velocity + h01 * b.Feet + h11 * span * b.Velocity;
                // If the curve bows more than 2 units (4 squared) from the straight line, for
                // example after a sharp direction change, the straight line is used.
                s.Feet = (curve - straight).sqrMagnitude > 4f ? straight : curve;
                s.Velocity = Vector3.Lerp(a.Velocity, b.Velocity, u);
                s.Yaw = Mathf.LerpAngle(a.Yaw, b.Yaw, u);
                s.Look = Vector3.Slerp(a.Look, b.Look, u);
                return s;
            }
            // Past the newest snapshot, it is stepped ahead by its velocity for at most 0.12 s,
            // and marked extrapolated once more than a millisecond past.
            Snap last = snaps[snaps.Count - 1];
            s.Take(in last);
            s.Feet = last.Feet + last.Velocity * Mathf.Min(t - last.T, 0.12f);
            s.Extrapolated = t - last.T > 0.001f;
            return s;
        }

        /// <summary>
        /// Plays in time order every queued move due at or before this frame's play time; this
        /// relies on HandleMoveNow keeping Moves sorted.
        /// </summary>
        private static void PlayMoves(Remote r)
        {
            List<Move> moves = r.Moves;
            while (moves.Count > 0 && moves[0].T <= r.PlayT)
            {
                Move move = moves[0];
                moves.RemoveAt(0);
                Play(r, move.Kind, move.Value, move.T);
            }
        }

        /// <summary>
        /// A heard jump or landing within 0.25 s after one made up from the state is skipped, so
        /// the same jump isn't shown twice; the time is recorded either way, and only a drawn body
        /// acts it out.
        /// </summary>
        private static void Play(Remote r, byte move, float value, float at)
        {
            if (move == V1Body.MoveJump)
            {
                if (at - r.JumpMadeUpAt < 0.25f) return;
                r.JumpedAt = at;
            }
            else if (move == V1Body.MoveLand)
            {
                if (at - r.LandMadeUpAt < 0.25f) return;
                r.LandedAt = at;
            }
            if (r.V1 != null && r.Body != null && r.Body.activeSelf) r.V1.Move(move, value, true);
        }

        // Jumps and landings seen in the state but not (yet) heard as moves.
        private static void MakeUpMoves(Remote r, in Sampled s, bool ground, bool sliding, bool dash, bool wasGround)
        {
            if (!r.Timed || !r.Placed || r.V1 == null) return;
            float now = r.PlayT;
            if (!ground && wasGround && !sliding && !dash && s.Velocity.y > 3f && now - r.JumpedAt > 0.25f)
            {
                r.JumpedAt = r.JumpMadeUpAt = now;
                r.V1.Move(V1Body.MoveJump, 0f, false);
                return;
            }
            if (ground && !wasGround && now - r.LandedAt > 0.25f)
            {
                r.LandedAt = r.LandMadeUpAt = now;
                // Landing strength is downward speed over 100, clamped to 0 to 1: falling at 40
                // units/s gives 0.4. It uses the smoothed velocity, before this frame's update in
                // Pose.
                r.V1.Move(V1Body.MoveLand, Mathf.Clamp01(Mathf.Max(0f, -r.ShownVelocity.y) / 100f), false);
            }
        }

        // Another player fired: their gun's sound, and on the V2-made body its muzzle flash and recoil.
        public static void Fired(int from)
        {
            // Shots from players who aren't drawn are ignored, and repeats within 0.08 s are
            // dropped.
            if (!remotes.TryGetValue(from, out Remote r) || r.Body == null || !r.Body.activeSelf) return;
            if (Time.unscaledTime - r.FlashedAt < 0.08f) return;
            r.FlashedAt = Time.unscaledTime;
            ReplayPlayer.Shot(from);
            // Any exception while playing the sound is swallowed so the flash and recoil still
            // happen.
            try { GunSound(from, r); } catch { }
            if (r.V1 != null)
            {
                // On a V1 body the shot is shown here only if its V1Body reports no heard moves.
                if (!r.V1.HeardMoves) r.V1.Shoot(1f);
                return;
            }
            // Max, so a second shot doesn't lower a kick still recovering; LateFrame winds it
            // back.
            r.Recoil = Mathf.Max(r.Recoil, RecoilOf(r.Weapon));
            // The enemy weapon's own muzzle flash, where its muzzle is.
            if (r.Weapon < r.MuzzleFlash.Length && r.MuzzleFlash[r.Weapon] != null)
            {
                // The muzzle flash arrays are sized to Weapons in ReadV2, so the same index is
                // valid for the weapon itself as a fallback.
                Transform muzzle = r.Weapon < r.ShootPoint.Length && r.ShootPoint[r.Weapon] != null
                    ? r.ShootPoint[r.Weapon] : r.Weapons[r.Weapon].transform;
                try { UnityEngine.Object.Instantiate(r.MuzzleFlash[r.Weapon], muzzle.position, Quaternion.LookRotation(r.Look)); }
                catch { }
            }
            if (r.Weapon == WeaponShotgun && r.ShotgunAnim != null) r.ShotgunAnim.SetTrigger("Shoot");
        }

        // How far each gun's enemy model kicks when it fires, in degrees.
        private static float RecoilOf(byte weapon)
        {
            // Degrees of kick per kind; anything else, WeaponNone included, gives no kick.
            switch (weapon)
            {
                case WeaponRevolver: return 18f;
                case WeaponShotgun: return 28f;
                case WeaponNailgun: return 5f;
                case WeaponRailcannon: return 40f;
                case WeaponRocket: return 22f;
                default: return 0f;
            }
        }

        public static void HandleMove(int from, BinaryReader r)
        {
            // Held the same way as state messages, so moves and states come out of a simulated
            // delay together.
            if (NetSim.Hold(from, V1Body.Moves, r)) return;
            HandleMoveNow(from, r);
        }

        private static void HandleMoveNow(int from, BinaryReader r)
        {
            // Read before the sender is looked up, so the reader is consumed even for an unknown
            // sender.
            V1Body.Read(r, out byte kind, out float value, out float at);
            if (!remotes.TryGetValue(from, out Remote remote)) return;
            // Without a usable time in their timeline it is played at once.
            if (float.IsNaN(at) || !remote.Timed || float.IsNaN(remote.Offset) || Mathf.Abs(at - remote.PlayT) > 2f)
            {
                Play(remote, kind, value, remote.PlayT);
                return;
            }
            // Queued in their timeline, in time order, to be played with the state it belongs to.
            List<Move> moves = remote.Moves;
            int i = moves.Count;
            while (i > 0 && moves[i - 1].T > at) i--;
            moves.Insert(i, new Move { T = at, Kind = kind, Value = value });
            if (moves.Count > 64) moves.RemoveAt(0);
        }

        /// <summary>
        /// Destroys every remote body and object and forgets per-level caches: gun sounds, the
        /// torch template, and the last sent item, which is reset to 255.
        /// </summary>
        public static void LevelChanged()
        {
            foreach (Remote r in remotes.Values) Destroy(r);
            remotes.Clear();
            V1Body.LevelChanged();
            gunClips.Clear();
            torchTemplate = null;
            torchLookedAt = -100f;
            itemSent = 255;
        }

        private static void Pose(int id, Remote r)
        {
            // Drawn only in ULTRAKILL mode, alive, heard within 1.5 s, and not Minos. A body is
            // made on first need: V1Body first, else a V2 copy unless an earlier build failed.
            bool drawn = (r.Flags & FlagUltrakill) != 0 && (r.Flags & FlagDead) == 0
                && Time.unscaledTime - r.At < 1.5f && !MinosMode.IsMinos(id);
            if (drawn && r.Body == null)
            {
                r.V1 = V1Body.Make();
                if (r.V1 != null) r.Body = r.V1.Root;
                else if (!noBody) MakeBody(r);
            }
            if (r.Body == null) return;
            if (r.Body.activeSelf != drawn)
            {
                r.Body.SetActive(drawn);
                // Toggling the body clears Placed, so when it is shown again its position and
                // direction snap instead of sliding from where it was hidden.
                r.Placed = false;
            }
            if (!drawn)
            {
                // Queued moves are dropped while not drawn, so stale ones aren't replayed when it
                // appears.
                r.Moves.Clear();
                return;
            }

            bool hidden = id == HiddenId;
            // Applied on a change, and while hidden again at most every 0.03 s, which also catches
            // renderers added since the last pass, such as a newly held copy.
            if (hidden != r.HiddenNow || hidden && Time.unscaledTime > r.HideCheckAt)
            {
                r.HiddenNow = hidden;
                r.HideCheckAt = Time.unscaledTime + 0.03f;
                Hide(r.Body, hidden);
                Hide(r.Held, hidden);
            }
            ItemLight(r);

            // Clamped to 0.0001 to 0.1 s, so a stall doesn't overshoot the smoothing and a zero
            // step doesn't freeze it.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.0001f, 0.1f);
            Sampled s = Sample(r);
            r.Extrapolated = s.Extrapolated;
            bool ground = (s.Flags & FlagGround) != 0;
            bool sliding = (s.Flags & FlagSliding) != 0;
            bool dash = (s.Flags & FlagDash) != 0;
            bool slam = (s.Flags & FlagSlam) != 0;
            bool hook = (s.Flags & FlagHook) != 0;

            // On the ground: stood on the floor under them, if it is close.
            Vector3 feet = s.Feet;
            // The ray starts 1.5 above the feet and reaches 2.5, down to a unit below them, and
            // the floor is used only if within a unit of the heard height, so ledges aren't
            // snapped to.
            if (ground && Physics.Raycast(feet + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 2.5f,
                    LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore)
                && Mathf.Abs(hit.point.y - feet.y) <= 1f)
                feet.y = hit.point.y;

            // Snapped when not yet placed, or more than 60 units away (also when the distance is
            // NaN, since the comparison is negated); otherwise it closes 1 − e^(−rate·dt) of the
            // gap: at 60 fps, about 49% per frame with rate 40 and 22% with 15.
            r.Shown = !r.Placed || !((feet - r.Shown).sqrMagnitude < 3600f)
                ? feet
                : Vector3.Lerp(r.Shown, feet, 1f - Mathf.Exp(-(r.Timed ? 40f : 15f) * dt));
            if (!r.Placed)
            {
                r.ShownYaw = s.Yaw;
                r.ShownLook = s.Look;
                r.ShownVelocity = s.Velocity;
            }
            // At 60 fps, 1 − e^(−0.5) is about 39% of the remaining turn per frame.
            float turn = 1f - Mathf.Exp(-30f * dt);
            r.ShownYaw = Mathf.LerpAngle(r.ShownYaw, s.Yaw, turn);
            r.ShownLook = Vector3.Slerp(r.ShownLook, s.Look, turn);

            // Last frame's states, saved before they are overwritten below, for the edges:
            // takeoff, slide start and dash start.
            bool wasGround = r.WasGround;
            bool wasSliding = r.WasSliding;
            bool wasDash = r.WasDash;
            PlayMoves(r);
            MakeUpMoves(r, in s, ground, sliding, dash, wasGround);
            // Smoothed after MakeUpMoves, which read the previous value for the landing strength.
            r.ShownVelocity = Vector3.Lerp(r.ShownVelocity, s.Velocity, 1f - Mathf.Exp(-25f * dt));
            r.WasGround = ground;
            r.WasSliding = sliding;
            r.WasDash = dash;
            r.Placed = true;

            Transform body = r.Body.transform;
            body.rotation = Quaternion.Euler(0f, r.ShownYaw, 0f);
            if (r.V1 != null)
            {
                // A V1 body's root sits 1.5 above the feet, and all posing and looks are handed to
                // V1Body.
                body.position = r.Shown + Vector3.up * 1.5f;
                r.V1.Pose(r.ShownVelocity, ground, sliding, dash, slam, hook, s.Weapon, s.Alt, dt);
                r.V1.Look(Profiles.Of(id), s.Weapon, s.Alt, r.Variant);
                if (debugOn)
                {
                    DebugMark(r);
                    // Text for the overlay: playback delay, jitter, queue sizes, whether
                    // extrapolating, and the gap between the last heard and drawn positions.
                    r.Debug = string.Format("delay {0:0}ms jitter {1:0}ms snaps {2} moves {3}",
                            r.Delay * 1000f, r.Jitter * 1000f, r.Snaps.Count, r.Moves.Count)
                        + string.Format("{0} raw-drawn {1:0.00}\n  {2}",
                            s.Extrapolated ? " EXTRAPOLATING" : "", (r.Feet - r.Shown).magnitude, r.V1.Describe());
                }
                return;
            }

            // A V2 body's root is raised by FeetToRoot so its feet meet the drawn position.
            body.position = r.Shown + Vector3.up * r.FeetToRoot;
            ShowWeapon(r);
            if (r.Anim == null) return;

            Vector3 flat = new Vector3(s.Velocity.x, 0f, s.Velocity.z);
            // The slide animation restarts from its start only on the frame sliding begins, and
            // the slide effect follows the flag.
            if (sliding && !wasSliding) r.Anim.Play("Slide", 0, 0f);
            if (r.SlideEffect != null && r.SlideEffect.activeSelf != sliding) r.SlideEffect.SetActive(sliding);
            // Dash start plays V2's dodge effect along the horizontal movement, or the body's
            // facing when barely moving, plus the dash sound.
            if (dash && !wasDash)
            {
                r.Anim.SetTrigger("Jump");
                Effect(r.DodgeEffect, r.Shown + Vector3.up * 2f,
                    flat.sqrMagnitude > 1f ? Quaternion.LookRotation(flat) : body.rotation);
                Effect(r.DashSound, r.Shown, body.rotation);
            }
            else if (!ground && wasGround && s.Velocity.y > 3f && !sliding)
            {
                r.Anim.SetTrigger("Jump");
                Effect(r.JumpSound, r.Shown, body.rotation);
            }

            // Running means grounded, not sliding or dashing, and moving over 1.5 units/s
            // horizontally.
            bool running = ground && !sliding && !dash && flat.magnitude > 1.5f;
            Transform model = r.Anim.transform;
            // The model faces the way they move while the body faces their yaw; the angle between
            // the two drives the run blend below.
            model.rotation = flat.sqrMagnitude > 1f ? Quaternion.LookRotation(flat.normalized) : body.rotation;
            r.Anim.SetBool("InAir", !ground || dash);
            r.Anim.SetBool("Sliding", sliding);
            if (!running)
            {
                r.Anim.SetBool("RunningBack", false);
                if (r.Anim.layerCount > 1) r.Anim.SetLayerWeight(1, 0f);
                if (r.Anim.layerCount > 2) r.Anim.SetLayerWeight(2, 0f);
                return;
            }
            float angle = Quaternion.Angle(model.rotation, body.rotation);
            r.Anim.SetBool("RunningLeft", model.rotation.eulerAngles.y > body.rotation.eulerAngles.y);
            r.Anim.SetBool("RunningBack", angle > 90f);
            if (r.Anim.layerCount > 1) r.Anim.SetLayerWeight(1, 1f);
            // Layer 2's weight rises to 1 at 90° and back down: 45° gives 0.5, 135° gives |−180 +
            // 135| / 90 = 0.5, 180° gives 0.
            if (r.Anim.layerCount > 2)
                r.Anim.SetLayerWeight(2, angle <= 90f ? angle / 90f : Mathf.Abs(-180f + angle) / 90f);
        }

        // After animation: arms and held weapon aimed where they look.
        public static void LateFrame()
        {
            foreach (Remote r in remotes.Values)
            {
                if (r.Body == null || !r.Body.activeSelf) continue;
                Vector3 look = r.ShownLook;
                if (r.V1 != null)
                {
                    r.V1.Late(look);
                    continue;
                }
                // Kick winds back at max(60, 8 × recoil) degrees a second, so 40° starts at
                // 320°/s; this uses scaled delta time, unlike posing.
                r.Recoil = Mathf.MoveTowards(r.Recoil, 0f, Time.deltaTime * Mathf.Max(60f, r.Recoil * 8f));
                if (r.Aim.Length != 0 && r.Aim[0] != null)
                {
                    r.Aim[0].rotation = Quaternion.LookRotation(look);
                    // The first aim bone faces the look and is tipped 10° less the remaining kick
                    // about its own right axis.
                    r.Aim[0].Rotate(Vector3.right, 10f - r.Recoil, Space.Self);
                }
                if (r.Aim.Length > 1 && r.Aim[1] != null)
                {
                    r.Aim[1].rotation = Quaternion.LookRotation(look, Vector3.up);
                    r.Aim[1].Rotate(Vector3.up, 180f, Space.Self);
                }
                if (r.Held != null && r.Held.activeSelf)
                {
                    Transform hand = r.Weapons.Length != 0 && r.Weapons[0] != null
                        ? r.Weapons[0].transform : r.Body.transform;
                    // The held copy is put 0.3 units ahead of the first weapon bone, or of the
                    // body root, along the look.
                    r.Held.transform.SetPositionAndRotation(hand.position + look * 0.3f, Quaternion.LookRotation(look));
                }
            }
        }

        private static void Effect(GameObject prefab, Vector3 at, Quaternion rotation)
        {
            // A missing prefab is skipped and any exception from spawning is swallowed.
            if (prefab == null) return;
            try { UnityEngine.Object.Instantiate(prefab, at, rotation); }
            catch { }
        }

        // The enemy body's own weapon for the kind they hold, or a copy of theirs where it has none.
        private static void ShowWeapon(Remote r)
        {
            byte weapon = r.Weapon;
            bool has = weapon < r.Weapons.Length && r.Weapons[weapon] != null;
            // Nothing to do when the kind is unchanged and either the body has it, nothing is
            // held, or the held copy already has the current prefab name; a new name for the same
            // kind therefore rebuilds the copy.
            if (weapon == r.ShownWeapon && (has || weapon == WeaponNone || r.HeldName == r.WeaponName)) return;
            r.ShownWeapon = weapon;
            for (int i = 0; i < r.Weapons.Length; i++)
                if (r.Weapons[i] != null) r.Weapons[i].SetActive(i == weapon);
            if (r.Held != null)
            {
                UnityEngine.Object.Destroy(r.Held);
                r.Held = null;
                r.HeldName = null;
            }
            // A copy is made only for kinds the body has no weapon of; it can be null if none is
            // found.
            if (!has && weapon != WeaponNone)
            {
                r.HeldName = r.WeaponName;
                r.Held = CopyWeapon(r, weapon, r.WeaponName);
            }
        }

        // A copy of the player's own weapon of that name (or kind), stripped down to its look.
        private static GameObject CopyWeapon(Remote r, byte kind, string name)
        {
            GunControl gun = MonoSingleton.GetInstance(typeof(GunControl)) as GunControl;
            if (gun == null || gun.slots == null) return null;
            GameObject source = null;
            foreach (List<GameObject> slot in gun.slots)
            {
                if (slot == null) continue;
                foreach (GameObject weapon in slot)
                {
                    if (weapon == null) continue;
                    if (Shots.PrefabName(weapon) == name)
                    {
                        source = weapon;
                        break;
                    }
                    if (source == null && KindOf(weapon) == kind) source = weapon;
                }
            }
            if (source == null) return null;

            GameObject copy = Shots.MakeOff(source, Vector3.zero, Quaternion.identity);
            copy.name = "Torrara other player's " + name;
            // If stripping throws, the copy is destroyed and the player is shown holding nothing
            // extra.
            try { StripAll(copy); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("KillNet: couldn't copy a " + name + " for another player to hold (" + e.Message + ")");
                UnityEngine.Object.Destroy(copy);
                return null;
            }

            List<string> parts = new List<string>();
            foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = r.Layer;
            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
            {
                // The first-person arms and effects stay off.
                bool off = renderer.name.IndexOf("arm", StringComparison.OrdinalIgnoreCase) >= 0
                    || renderer.name.IndexOf("hand", StringComparison.OrdinalIgnoreCase) >= 0
                    || renderer.GetType().Name == "ParticleSystemRenderer"
                    || renderer is TrailRenderer || renderer is LineRenderer;
                if (off) renderer.enabled = false;
                parts.Add(renderer.name + (off ? " (off)" : ""));
            }
            // Unparented keeping its world pose, then activated.
            copy.transform.SetParent(null, true);
            copy.SetActive(true);

            // Scaled to a size that reads at a distance.
            Bounds bounds = default(Bounds);
            bool any = false;
            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled) continue;
                if (!any)
                {
                    bounds = renderer.bounds;
                    any = true;
                }
                else bounds.Encapsulate(renderer.bounds);
            }
            float size = any ? Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)) : 0f;
            // Scaled so its largest dimension is 1.8 units, 2.2 for a railcannon: a copy 0.6 units
            // across is scaled by 3.
            if (size > 0.01f) copy.transform.localScale *= (kind == WeaponRailcannon ? 2.2f : 1.8f) / size;

            if (!loggedHeld)
            {
                loggedHeld = true;
                Plugin.Log.LogInfo(string.Format("KillNet: other player's {0} copied from this player's ({1:0.00} big): {2}",
                    name, size, string.Join(", ", parts)));
            }
            return copy;
        }

        // A body made from V2 for when there is no V1 body: its weapons and effects kept, recoloured blue.
        private static void MakeBody(Remote r)
        {
            GameObject prefab = NetherWorld.PrefabFor(EnemyType.V2);
            if (prefab == null)
            {
                noBody = true;
                Plugin.Log.LogWarning("KillNet: no V2 in ULTRAKILL's list of enemies, so other players in ULTRAKILL mode show as their Minecraft body");
                return;
            }
            GameObject body = Shots.MakeOff(prefab, Vector3.zero, Quaternion.identity);
            body.name = "Torrara other player";
            SkinnedMeshRenderer skin = null;
            try
            {
                skin = ReadV2(r, body);
                StripAll(body);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("KillNet: couldn't make a V1 body (" + e.Message + ")");
                UnityEngine.Object.Destroy(body);
                noBody = true;
                return;
            }

            List<string> parts = new List<string>();
            foreach (Transform t in body.GetComponentsInChildren<Transform>(true))
            {
                string name = t.name;
                // The seasonal variants and spawn effects are switched off.
                if (name == "Pumpkin" || name == "Christmas" || name == "Easter" || name.StartsWith("SpawnEffect", StringComparison.Ordinal))
                    t.gameObject.SetActive(false);
            }
            foreach (TrailRenderer trailRenderer in body.GetComponentsInChildren<TrailRenderer>(true))
                trailRenderer.enabled = false;
            if (skin != null)
            {
                Material[] materials = skin.sharedMaterials;
                List<string> names = new List<string>();
                foreach (Material m in materials) names.Add(m != null ? m.name : "none");
                parts.Add(skin.name + " [" + string.Join(", ", names) + "]");
                // The skin keeps only its first material, replaced by the shared blue copy.
                if (materials.Length != 0 && materials[0] != null)
                    skin.sharedMaterials = new Material[] { Blue(materials[0]) };
                r.Layer = skin.gameObject.layer;
            }
            if (r.SlideEffect != null) r.SlideEffect.SetActive(false);
            foreach (GameObject weapon in r.Weapons)
                if (weapon != null) weapon.SetActive(false);

            body.transform.SetParent(null, true);
            body.SetActive(true);
            r.Body = body;
            // The animator above the skin if there is one, otherwise any in the body; culling off
            // keeps it animating off-screen, and without root motion only Pose moves it.
            r.Anim = skin != null ? skin.GetComponentInParent<Animator>() : null;
            if (r.Anim == null) r.Anim = body.GetComponentInChildren<Animator>(true);
            if (r.Anim != null)
            {
                r.Anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                r.Anim.applyRootMotion = false;
            }
            // When no capsule set a height (ReadV2 leaves -1), the height comes from the skin's
            // lowest point below the root instead.
            if (r.FeetToRoot < 0f)
                r.FeetToRoot = skin != null ? body.transform.position.y - skin.bounds.min.y : 0f;

            if (!loggedParts)
            {
                loggedParts = true;
                foreach (Renderer renderer in body.GetComponentsInChildren<Renderer>(true))
                    parts.Add(renderer.name + (renderer.enabled && renderer.gameObject.activeInHierarchy ? "" : " (off)"));
                Plugin.Log.LogInfo("KillNet: V1 body's parts: " + string.Join(", ", parts));
            }
            Plugin.Log.LogInfo(string.Format("KillNet: V1 body made from V2 ({0}, root {1:0.00} above its feet, ",
                    r.Anim != null ? "animated" : "no animator", r.FeetToRoot)
                + string.Format("{0} weapons, {1} aiming arms)", r.Weapons.Length, r.Aim.Length));
        }

        // Takes V2's weapons, effects and aiming parts, and how far its root is above its feet.
        private static SkinnedMeshRenderer ReadV2(Remote r, GameObject go)
        {
            V2 v2 = go.GetComponentInChildren<V2>(true);
            SkinnedMeshRenderer skin = null;
            if (v2 != null)
            {
                skin = v2.smr;
                r.Weapons = v2.weapons ?? new GameObject[0];
                r.Aim = v2.aimAtTarget ?? new Transform[0];
                r.SlideEffect = v2.slideEffect;
                r.DodgeEffect = v2.dodgeEffect;
                r.JumpSound = v2.jumpSound;
                r.DashSound = v2.dashJumpSound;
                r.MuzzleFlash = new GameObject[r.Weapons.Length];
                r.ShootPoint = new Transform[r.Weapons.Length];
                for (int i = 0; i < r.Weapons.Length; i++)
                {
                    GameObject weapon = r.Weapons[i];
                    if (weapon == null || weapon.transform.childCount == 0) continue;
                    Transform gun = weapon.transform.GetChild(0);
                    if (gun.TryGetComponent<EnemyRevolver>(out EnemyRevolver revolver))
                    {
                        r.MuzzleFlash[i] = revolver.muzzleFlash;
                        r.ShootPoint[i] = revolver.shootPoint;
                    }
                    else if (gun.TryGetComponent<EnemyShotgun>(out EnemyShotgun shotgun))
                    {
                        r.MuzzleFlash[i] = shotgun.muzzleFlash;
                        r.ShootPoint[i] = shotgun.shootPoint;
                        r.ShotgunAnim = gun.GetComponentInChildren<Animator>(true);
                    }
                    else if (gun.TryGetComponent<EnemyNailgun>(out EnemyNailgun nailgun))
                    {
                        r.MuzzleFlash[i] = nailgun.muzzleFlash;
                        r.ShootPoint[i] = nailgun.shootPoint;
                    }
                }
            }
            if (skin == null) skin = go.GetComponentInChildren<SkinnedMeshRenderer>(true);

            CapsuleCollider capsule = go.GetComponent<CapsuleCollider>();
            if (capsule != null)
            {
                // The capsule's lowest point in local space is its centre less half its height, or
                // its radius if bigger; centre 1 and height 4 give −1, so with a scale of 1.5 the
                // root is 1.5 above the feet.
                float bottom = capsule.center.y - Mathf.Max(capsule.height * 0.5f, capsule.radius);
                r.FeetToRoot = -bottom * go.transform.lossyScale.y;
            }
            else r.FeetToRoot = -1f;
            return skin;
        }

        // V2's body material, recoloured blue; made once.
        private static Material Blue(Material red)
        {
            // One material shared by every V2-made body, made from the first red one seen. If
            // recolouring fails, it keeps the red texture.
            if (blueBody != null) return blueBody;
            blueBody = new Material(red) { name = "Torrara V1 body" };
            try
            {
                Texture texture = red.mainTexture;
                if (texture != null) blueBody.mainTexture = Recolor(texture);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("KillNet: couldn't make V2's body blue (" + e.Message + "); other players are red");
            }
            return blueBody;
        }

        // A readable copy of the texture with its reds turned blue.
        private static Texture2D Recolor(Texture src)
        {
            int width = src.width;
            int height = src.height;
            // Blitted through a temporary render texture, so the source needn't be readable; the
            // previously active render texture is restored and the temporary released.
            RenderTexture temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(src, temporary);
            RenderTexture.active = temporary;
            Texture2D result = new Texture2D(width, height, TextureFormat.RGBA32, true);
            result.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temporary);

            Color32[] pixels = result.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 pixel = pixels[i];
                Color.RGBToHSV(pixel, out float hue, out float saturation, out float value);
                // Reds are saturated pixels with hue below 0.09 or above 0.9; they move to hue
                // 0.58, keeping saturation, value and alpha.
                if (saturation > 0.25f && (hue < 0.09f || hue > 0.9f))
                {
                    Color blue = Color.HSVToRGB(0.58f, saturation, value);
                    pixels[i] = new Color32((byte)(blue.r * 255f), (byte)(blue.g * 255f), (byte)(blue.b * 255f), pixel.a);
                }
            }
            result.SetPixels32(pixels);
            // Apply(true) also rebuilds the mipmaps the texture was made with.
            result.Apply(true);
            result.filterMode = src.filterMode;
            result.wrapMode = src.wrapMode;
            result.name = "Torrara V1 body";
            return result;
        }

        // Everything but the look: joints, scripts (animators kept), colliders and rigidbodies.
        private static void StripAll(GameObject go)
        {
            // Joints go first, as they depend on the rigidbodies removed last.
            foreach (Joint joint in go.GetComponentsInChildren<Joint>(true))
                UnityEngine.Object.DestroyImmediate(joint);
            // Several passes, for components that others depend on.
            for (int pass = 0; pass < 3; pass++)
                foreach (Behaviour behaviour in go.GetComponentsInChildren<Behaviour>(true))
                    if (behaviour != null && !(behaviour is Animator))
                        UnityEngine.Object.DestroyImmediate(behaviour);
            // Colliders and rigidbodies aren't Behaviours, so they are removed separately.
            foreach (Collider collider in go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            foreach (Rigidbody rigidbody in go.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(rigidbody);
        }

        public static bool LookOf(int id, out Vector3 look)
        {
            // Only a placed body heard within three seconds; a near-zero look falls back to
            // forward.
            if (remotes.TryGetValue(id, out Remote r) && r.Placed && r.Body != null && Time.unscaledTime - r.At < 3f)
            {
                look = r.ShownLook.sqrMagnitude > 0.01f ? r.ShownLook.normalized : Vector3.forward;
                return true;
            }
            look = Vector3.forward;
            return false;
        }

        public static EnemyTarget TargetOf(int id)
        {
            // Null unless the marker is active, that is, unless they counted for enemies in the
            // last Frame.
            if (!remotes.TryGetValue(id, out Remote r) || r.Target == null || r.Marker == null || !r.Marker.activeSelf)
                return null;
            return r.Target;
        }

        /// <summary>
        /// Lazy: the dictionary is read as the caller iterates, and it yields only placed V1 bodies
        /// that are active and heard within three seconds.
        /// </summary>
        public static IEnumerable<(int, V1Body, float)> V1Bodies()
        {
            foreach (KeyValuePair<int, Remote> kv in remotes)
            {
                Remote r = kv.Value;
                if (r.Placed && r.V1 != null && r.V1.Root != null && r.V1.Root.activeInHierarchy
                    && Time.unscaledTime - r.At < 3f)
                    yield return (kv.Key, r.V1, r.ShownYaw);
            }
        }

        public static bool HeadOf(int id, out Vector3 at)
        {
            // Minos's head comes from MinosControl when it has one; otherwise they are looked up
            // like anyone else.
            if (MinosMode.IsMinos(id) && MinosControl.HeadOf(out at)) return true;
            // A downed player's body is hidden, so they are found where they went down: their last heard feet.
            if (remotes.TryGetValue(id, out Remote r) && (r.Placed && r.Body != null || (r.Flags & FlagDead) != 0) && Time.unscaledTime - r.At < 3f)
            {
                // The height is 1.6 × Coords.U above the dead player's last heard feet or the
                // living player's drawn position.
                at = ((r.Flags & FlagDead) != 0 ? r.Feet : r.Shown) + Vector3.up * (1.6f * Coords.U);
                return true;
            }
            at = Vector3.zero;
            return false;
        }

        public static bool StateOf(int id, out Vector3 feet, out float yaw, out Vector3 look, out Vector3 velocity,
            out bool sliding, out bool dashing, out string weapon)
        {
            // Position, yaw, look and velocity are the drawn, smoothed ones, while sliding,
            // dashing and the weapon name come from the latest message.
            if (remotes.TryGetValue(id, out Remote r) && r.Placed && r.Body != null && Time.unscaledTime - r.At < 3f)
            {
                feet = r.Shown;
                yaw = r.ShownYaw;
                look = r.ShownLook;
                velocity = r.ShownVelocity;
                sliding = (r.Flags & FlagSliding) != 0;
                dashing = (r.Flags & FlagDash) != 0;
                weapon = r.WeaponName ?? "";
                return true;
            }
            feet = velocity = Vector3.zero;
            look = Vector3.forward;
            yaw = 0f;
            sliding = dashing = false;
            weapon = "";
            return false;
        }

        // Hidden: meshes cast only their shadow, effects are off.
        private static void Hide(GameObject go, bool hide)
        {
            if (go == null) return;
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                    renderer.shadowCastingMode = hide ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
                else if (renderer is LineRenderer || renderer is TrailRenderer || renderer is SpriteRenderer || renderer is ParticleSystemRenderer)
                    renderer.enabled = !hide;
            }
        }

        // The item in the player's hands, sent when it changes and every two seconds.
        private static void SendItem()
        {
            // Zero when nothing is held or the lookup throws.
            byte item = 0;
            try
            {
                FistControl fist = MonoSingleton<FistControl>.Instance;
                if (fist != null && fist.heldObject != null) item = (byte)fist.heldObject.itemType;
            }
            catch { }
            // Called only from Frame's send step, so at most twenty times a second, and sent only
            // on a change or every two seconds.
            if (item == itemSent && Time.unscaledTime - itemSentAt < 2f) return;
            itemSent = item;
            itemSentAt = Time.unscaledTime;
            KillNet.Send(HeldMessage, KillNet.ToRoom, w => w.Write(item), 0);
        }

        public static void HandleItem(int from, BinaryReader r)
        {
            byte item = r.ReadByte();
            // Ignored for a player with no state yet; until heard, Item stays 0.
            if (remotes.TryGetValue(from, out Remote remote)) remote.Item = item;
        }

        // A light on their body while they hold a torch, like the level's own torch.
        private static void ItemLight(Remote r)
        {
            // Not holding a torch disables the light rather than destroying it; it goes with the
            // body since it is its child.
            if (r.Item != (byte)ItemType.Torch)
            {
                if (r.ItemLight != null) r.ItemLight.enabled = false;
                return;
            }
            // Made once, with fixed warm defaults that a torch from the level overrides when one
            // is found.
            if (r.ItemLight == null)
            {
                GameObject go = new GameObject("Torrara torch light");
                go.transform.SetParent(r.Body.transform, false);
                go.transform.localPosition = new Vector3(0.6f, 1.6f, 0.6f);
                r.ItemLight = go.AddComponent<Light>();
                r.ItemLight.type = LightType.Point;
                r.ItemLight.color = new Color(1f, 0.6f, 0.3f);
                r.ItemLight.range = 22f;
                r.ItemLight.intensity = 2.5f;
                r.ItemLight.shadows = LightShadows.None;
                Light template = TorchLight();
                if (template != null)
                {
                    r.ItemLight.color = template.color;
                    r.ItemLight.range = template.range;
                    r.ItemLight.intensity = template.intensity;
                    r.ItemLight.renderMode = template.renderMode;
                }
            }
            r.ItemLight.enabled = true;
        }

        // The light of a torch in the level, looked for at most every five seconds.
        private static Light TorchLight()
        {
            if (torchTemplate != null || Time.unscaledTime - torchLookedAt < 5f) return torchTemplate;
            torchLookedAt = Time.unscaledTime;
            // FindObjectsOfTypeAll also sees inactive objects, so a torch not yet held can serve
            // as the template.
            foreach (ItemIdentifier item in Resources.FindObjectsOfTypeAll<ItemIdentifier>())
            {
                if (item == null || item.itemType != ItemType.Torch) continue;
                Light light = item.GetComponentInChildren<Light>(true);
                if (light != null)
                {
                    torchTemplate = light;
                    break;
                }
            }
            return torchTemplate;
        }

        // The sound of their gun, played where they are.
        private static void GunSound(int id, Remote r)
        {
            string name = r.WeaponName;
            if (string.IsNullOrEmpty(name)) return;
            // Found once per prefab name and cached until LevelChanged; an empty set found for a
            // name is cached too and not searched again.
            if (!gunClips.TryGetValue(name, out GunClips clips) || clips == null)
            {
                clips = FindClips(name);
                if (clips == null) return;
                gunClips[name] = clips;
            }
            if (clips.Clips.Length == 0) return;
            AudioClip clip = clips.Clips[UnityEngine.Random.Range(0, clips.Clips.Length)];
            if (clip == null) return;

            GameObject go = new GameObject("Torrara gunshot");
            go.transform.position = r.Shown + Vector3.up * (1.4f * Coords.U);
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.outputAudioMixerGroup = clips.Group;
            // The hidden player's shots play flat, without position; others fade linearly from 8
            // to 200 units.
            source.spatialBlend = id == HiddenId ? 0f : 1f;
            source.minDistance = 8f;
            source.maxDistance = 200f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.volume = 0.85f;
            // Pitch follows the game's time scale, at least 0.05.
            source.pitch = Mathf.Max(0.05f, Time.timeScale);
            source.Play();
            // Removed after the clip's slowed length plus 0.2 s: a 1 s clip at time scale 0.5
            // lasts 2.2 s.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.05f, source.pitch) + 0.2f);
        }

        // The shot clips on the player's own weapon of that name, found by field name.
        private static GunClips FindClips(string name)
        {
            // Takes the first local weapon with that prefab name. Every field of its components
            // with shot, shoot or fire in the name, but not charg, click or fail, is read by
            // reflection, stopping after the first component that yields any clip.
            GunControl gun = MonoSingleton<GunControl>.Instance;
            if (gun == null) return null;
            foreach (List<GameObject> slot in gun.slots)
            {
                foreach (GameObject weapon in slot)
                {
                    if (weapon == null || Shots.PrefabName(weapon) != name) continue;
                    GunClips found = new GunClips();
                    List<AudioClip> clips = new List<AudioClip>();
                    AudioSource source = weapon.GetComponent<AudioSource>();
                    found.Group = source != null ? source.outputAudioMixerGroup : null;
                    foreach (MonoBehaviour behaviour in weapon.GetComponents<MonoBehaviour>())
                    {
                        if (behaviour == null) continue;
                        foreach (FieldInfo field in behaviour.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                        {
                            string lower = field.Name.ToLowerInvariant();
                            if (!lower.Contains("shot") && !lower.Contains("shoot") && !lower.Contains("fire")) continue;
                            if (lower.Contains("charg") || lower.Contains("click") || lower.Contains("fail")) continue;
                            if (field.FieldType == typeof(AudioClip) && field.GetValue(behaviour) is AudioClip one && one != null)
                            {
                                clips.Add(one);
                                continue;
                            }
                            if (field.FieldType == typeof(AudioClip[]) && field.GetValue(behaviour) is AudioClip[] many)
                                foreach (AudioClip c in many)
                                    if (c != null) clips.Add(c);
                        }
                        if (clips.Count > 0) break;
                    }
                    found.Clips = clips.ToArray();
                    return found;
                }
            }
            // An empty set when no weapon has that name; null only when there is no GunControl.
            return new GunClips();
        }

        // F8, with diagnostics on: markers where they are and are drawn, and a text overlay.
        private static void DebugKeys()
        {
            // Works only with diagnostics on; turning it off hides the markers but keeps them for
            // the next time.
            if (!Plugin.Diagnostics.Value) return;
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || !keyboard.f8Key.wasPressedThisFrame) return;
            debugOn = !debugOn;
            Plugin.Log.LogInfo(string.Format("KillNet: remote player debug {0} (lag {1} ms, loss {2}%)",
                debugOn ? "on" : "off", Plugin.SimLatencyMs.Value, Plugin.SimLossPercent.Value));
            if (debugOn) return;
            foreach (Remote r in remotes.Values)
            {
                if (r.RawMarker != null) r.RawMarker.SetActive(false);
                if (r.ShownMarker != null) r.ShownMarker.SetActive(false);
            }
        }

        private static void DebugMark(Remote r)
        {
            // Red marks the last heard feet and green the drawn position, each slightly above the
            // ground.
            if (r.RawMarker == null)
            {
                r.RawMarker = Marker(new Color(1f, 0.2f, 0.2f, 0.8f), 0.35f);
                r.ShownMarker = Marker(new Color(0.2f, 1f, 0.2f, 0.8f), 0.25f);
            }
            r.RawMarker.SetActive(true);
            r.ShownMarker.SetActive(true);
            r.RawMarker.transform.position = r.Feet + Vector3.up * 0.2f;
            r.ShownMarker.transform.position = r.Shown + Vector3.up * 0.2f;
        }

        private static GameObject Marker(Color color, float size)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "Torrara remote player debug marker";
            Collider collider = go.GetComponent<Collider>();
            // The cube's collider is removed so the marker doesn't block anything.
            if (collider != null) UnityEngine.Object.Destroy(collider);
            go.transform.localScale = Vector3.one * size;
            Renderer renderer = go.GetComponent<Renderer>();
            // The first of three built-in shaders found is used; reading renderer.material then
            // gives this marker its own colour.
            Shader shader = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Diffuse");
            if (shader != null) renderer.sharedMaterial = new Material(shader);
            renderer.material.color = color;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// Must be called from an OnGUI pass, where Unity's GUI calls are valid. The text is drawn
        /// twice, black one pixel down and right and then white, for a shadow.
        /// </summary>
        public static void Gui()
        {
            if (!debugOn || remotes.Count == 0) return;
            if (debugStyle == null)
                debugStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = false, alignment = TextAnchor.UpperLeft };
            StringBuilder text = new StringBuilder();
            text.Append(string.Format("remote players (F8)  sim lag {0} ms  loss {1}%  held {2}\n",
                Plugin.SimLatencyMs.Value, Plugin.SimLossPercent.Value, NetSim.Waiting));
            foreach (KeyValuePair<int, Remote> kv in remotes)
            {
                Remote r = kv.Value;
                text.Append(string.Format("#{0} ", kv.Key))
                    .Append(r.Body != null && r.Body.activeSelf ? r.Debug : "not drawn")
                    .Append('\n');
            }
            string shown = text.ToString();
            Rect rect = new Rect(12f, 90f, Screen.width - 24f, 400f);
            GUI.color = Color.black;
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), shown, debugStyle);
            GUI.color = Color.white;
            GUI.Label(rect, shown, debugStyle);
        }

        /// <summary>
        /// Destroys everything made for this player and clears the references; the torch light goes
        /// with the body as its child.
        /// </summary>
        private static void Destroy(Remote r)
        {
            if (r.RawMarker != null)
            {
                UnityEngine.Object.Destroy(r.RawMarker);
                UnityEngine.Object.Destroy(r.ShownMarker);
                r.RawMarker = r.ShownMarker = null;
            }
            if (r.Body != null) UnityEngine.Object.Destroy(r.Body);
            if (r.Held != null) UnityEngine.Object.Destroy(r.Held);
            if (r.Marker != null) UnityEngine.Object.Destroy(r.Marker);
            r.Body = null;
            r.V1 = null;
            r.Held = null;
            r.Marker = null;
            r.Target = null;
            targets.Clear();
        }

        // One point of a remote player's playback.
        private struct Sampled
        {
            public Vector3 Feet, Velocity, Look;
            public float Yaw;
            public byte Flags, Weapon;
            public bool Alt, Extrapolated;
            /// <summary>
            /// Copies every field but Extrapolated, which only Sample sets.
            /// </summary>
            public void Take(in Snap s)
            {
                Feet = s.Feet; Velocity = s.Velocity; Look = s.Look; Yaw = s.Yaw;
                Flags = s.Flags; Weapon = s.Weapon; Alt = s.Alt;
            }
        }

        public struct Snap
        {
            public float T;                 // UnityEngine.Time.unscaledTime on the player who sent it
            public Vector3 Feet, Velocity, Look;
            public float Yaw;
            public byte Flags, Weapon;
            public bool Alt;
        }

        public struct Move
        {
            public float T;                 // when it happened in the sender's timeline
            public byte Kind;
            public float Value;
        }

        /// <summary>
        /// One other player: the last heard state, the timed snapshots and moves for playback, and
        /// the drawn body with its smoothed pose and parts.
        /// </summary>
        private sealed class Remote
        {
            public Vector3 Feet;
            public Vector3 Velocity;
            public float Yaw;               // body direction, degrees
            public Vector3 Look = Vector3.forward;
            public float At;                // local time of the last message
            public byte Flags;
            public byte Weapon = WeaponNone;
            public string WeaponName = "";     // the held weapon's prefab name
            public bool Alt;
            /// <summary>
            /// -1 until a message carrying a variant is heard.
            /// </summary>
            public int Variant = -1;
            // Received snapshots, oldest first.
            public readonly List<Snap> Snaps = new List<Snap>();
            // Their moves waiting to be played, in their timeline's order.
            public readonly List<Move> Moves = new List<Move>();
            // The sender's clock offset and jitter estimates.
            public float Offset = float.NaN;
            /// <summary>
            /// Starting jitter, which gives a first playback delay of 0.135 s.
            /// </summary>
            public float Jitter = 0.03f;
            /// <summary>
            /// Far in the past, so the first jump and landing pass the 0.25 s guards.
            /// </summary>
            public float JumpedAt = -100f, LandedAt = -100f;
            public float JumpMadeUpAt = -100f, LandMadeUpAt = -100f;
            public float PlayT;             // the point of their timeline played now
            public bool Timed;              // their clock is known
            public bool Extrapolated;       // the playback ran past the last snapshot
            public float Delay;             // the playback delay in use

            public GameObject RawMarker, ShownMarker;   // debug markers (F8)
            public string Debug = "";
            public GameObject Body;
            // Where the body is drawn, smoothed.
            public Vector3 Shown;
            /// <summary>
            /// False at first and whenever the body is shown or hidden; while false, Pose snaps the
            /// drawn position, yaw, look and velocity to the sample.
            /// </summary>
            public bool Placed;
            public V1Body V1;
            public Animator Anim;
            public GameObject[] Weapons = new GameObject[0];
            public Transform[] Aim = new Transform[0];
            public float Recoil;            // degrees of kick left to recover
            public float ShownYaw;
            public Vector3 ShownLook = Vector3.forward;
            public Vector3 ShownVelocity;
            public float FeetToRoot;        // how far the body's root is above its feet
            public float FlashedAt = -100f;
            public GameObject[] MuzzleFlash = new GameObject[0];
            public Transform[] ShootPoint = new Transform[0];      // where the muzzle is
            public GameObject SlideEffect, DodgeEffect, JumpSound, DashSound;   // V2's own effects
            public Animator ShotgunAnim;                             // its shotgun's pump
            public int Layer;                                        // V2's layer, for the held gun
            public GameObject Held;
            public string HeldName;                                  // the prefab name of the held copy
            /// <summary>
            /// Starts apart from every kind and from WeaponNone, so the first ShowWeapon call sets
            /// the weapons up.
            /// </summary>
            public byte ShownWeapon = 254;
            /// <summary>
            /// Last frame's states, compared with this frame's to catch takeoffs, slide starts and
            /// dash starts.
            /// </summary>
            public bool WasGround = true, WasSliding, WasDash;
            public GameObject Marker;
            public bool HiddenNow;
            public float HideCheckAt;
            public EnemyTarget Target;
            public byte Item;               // the item type in their hands
            public Light ItemLight;
        }

        // A gun's shot sounds and the mixer group they play in.
        private sealed class GunClips
        {
            /// <summary>
            /// Empty rather than null, so GunSound can check the length directly.
            /// </summary>
            public AudioClip[] Clips = new AudioClip[0];
            public AudioMixerGroup Group;
        }
    }
}
