/*
 * Plays a recorded run inside the live level. Play loads the file, splits its records into
 * per-player pose tracks and input and arm timelines, and asks the party layer to load the level.
 * Frame runs every frame: it waits for the level to arrive, advances a clock scaled by the chosen
 * speed, feeds every record now due to the game's own message handlers, and has V1 act out the
 * watched player's pose, while Place puts V1 and the camera on their path. Harmony patches on
 * input, movement, guns, damage, results and restarts make the game read the recorded presses and
 * stay under the replay's control. With the party, the leader sends the files in chunks and
 * broadcasts its clock, speed and pause state, and followers seek to match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using static Torrara.Ui;

namespace Torrara
{
    /// Plays a recorded run in the level it was recorded in: V1 is taken over and follows
    /// the watched player's recorded path, their inputs are fed to the game's own input
    /// checks, and the bar at the bottom pauses, seeks, changes speed and switches between
    /// the players in the file. A replay can be shared with the party and watched together,
    /// the one who started it leading.
    [HarmonyPatch]
    internal static class ReplayPlayer
    {
        /// <summary>
        /// Message type numbers this class sends over KillNet and reads back in Handle: the
        /// leader's clock and state, an offer of the files, one piece of them, and a request for
        /// them.
        /// </summary>
        public const byte ControlMessage = 40, OfferMessage = 41, ChunkMessage = 42,
            WantMessage = 43;
        /// <summary>
        /// Added to every player number read from the file before it reaches profiles, Room,
        /// RemotePlayers or Host.Dispatch. Sample takes it off again, so povs and pov hold shifted
        /// ids while tracks is keyed by the raw recorded numbers.
        /// </summary>
        public const int Fake = 1000000;
        /// <summary>
        /// The level the replay belongs to; if the game is in any other level while not loading,
        /// Frame stops playback.
        /// </summary>
        static string scene = "";

        static Replay.Info info;
        static Replay.Header header;
        static List<Replay.Rec> recs;
        /// <summary>
        /// Record time and the input byte recorded then, in file order; bits 0 to 3 are the four
        /// actions Which lists. InputsAt binary-searches this list, so it relies on record times
        /// never going down.
        /// </summary>
        static readonly List<KeyValuePair<float, byte>> inputs = new List<KeyValuePair<float, byte>>();
        /// Which arm they had out, and from when, in the file's order.
        static readonly List<KeyValuePair<float, byte>> arms = new List<KeyValuePair<float, byte>>();
        /// <summary>
        /// The arm the viewer had before the replay changed it, caught on the first Arm call and
        /// put back by Release; -1 until caught.
        /// </summary>
        static int viewerArm = -1;
        /// <summary>
        /// Replay time to jump to once the level has loaded; Arriving runs to it and sets it back
        /// to -1.
        /// </summary>
        static float seekTo = -1;

        /// <summary>
        /// pending means the level is loading and playback hasn't begun; allowRestart lets the
        /// replay's own restart through RestartBefore, and exiting does the same while quitting to
        /// the menu.
        /// </summary>
        static bool active, pending, allowRestart, exiting;
        /// <summary>
        /// clock is replay time in seconds, from 0 to length; pendingAt, refreshAt and freshAt are
        /// unscaled times used for the load timeout, the paused re-send and the profile refresh.
        /// </summary>
        static float pendingAt, clock, length, refreshAt, freshAt;
        /// <summary>
        /// Index of the next record in recs to feed; it only moves forward, which is why Seek
        /// reloads the level to go back.
        /// </summary>
        static int cursor;
        /// <summary>
        /// The steps the arrows and the speed button move through; speedAt indexes it, and index 2,
        /// normal speed, is what Play resets to.
        /// </summary>
        static readonly float[] Speeds = { 0.25f, 0.5f, 1, 2, 4 };
        static int speedAt = 2;
        static bool paused, ended;
        /// <summary>
        /// Latest record of each continuous type from each sender, keyed by the sender shifted left
        /// eight bits with the type in the low byte, so sender 3's player state sits under 3 × 256
        /// plus that type. These are dispatched again after a seek and every half second while
        /// paused.
        /// </summary>
        static readonly Dictionary<long, Replay.Rec> last = new Dictionary<long, Replay.Rec>();
        /// <summary>
        /// Pose lists per raw recorded player number, in file time order, built by Tracks and
        /// searched by Sample.
        /// </summary>
        static readonly Dictionary<int, List<Pose>> tracks = new Dictionary<int, List<Pose>>();
        /// <summary>
        /// One decoded player-state record: feet position, velocity, yaw, look direction, flag bits
        /// as Mimic reads them, weapon slot kind, variant (-1 when the record carries none) and
        /// weapon name.
        /// </summary>
        struct Pose { public float T, Yaw; public Vector3 Feet, Vel, Look; public byte Flags, Kind; public sbyte Variant; public string Weapon; }
        /// <summary>
        /// The gun Equip last chose; Mimic switches back to it, at most every quarter second,
        /// whenever the held weapon differs.
        /// </summary>
        static GameObject wantedGun;
        /// The fall effect shown while their slam lasts.
        static GameObject fallFx;
        /// <summary>
        /// Unscaled time of the last SwitchTo, which throttles Mimic's re-switching and shows in
        /// Watch's log.
        /// </summary>
        static float switchedAt;
        /// <summary>
        /// Unscaled time of the last StartSlide call, so a slide that didn't take is retried only
        /// every half second.
        /// </summary>
        static float slideTriedAt;
        static bool slammingWas;
        /// <summary>
        /// The slide glow and scrape taken off NewMovement before its Update and handed back in
        /// SlideAfter.
        /// </summary>
        static GameObject keptGlow;
        static GameObject keptScrape;
        /// <summary>
        /// Log lines written about slides, dashes and slams since the last Load, capped at a few
        /// each.
        /// </summary>
        static int toldSlide, toldDash, toldSlam;
        /// <summary>
        /// Whether the current pose is on the ground or sliding; Ground forces the ground checks on
        /// only while it's set.
        /// </summary>
        static bool grounded;
        /// <summary>
        /// Whether the held weapon is a sandbox arm, which turns input injection off.
        /// </summary>
        static bool armHeld;
        static bool listenerPaused;
        /// <summary>
        /// Unscaled time of the last recoil, so Shot plays it at most once every 60 ms.
        /// </summary>
        static float recoilAt;
        /// <summary>
        /// The loading cover stays up until this unscaled time, after playback starts or after a
        /// long forward seek.
        /// </summary>
        static float coverUntil;
        static bool slidingWas;
        static bool dashingWas;
        static bool covered;
        /// <summary>
        /// Watching with the party, as leader or follower.
        /// </summary>
        static bool together;
        static float controlSentAt;
        /// <summary>
        /// Set while Frame dispatches the kept records again during a pause, so Shot plays no
        /// recoil for them.
        /// </summary>
        static bool resaying;
        static float watchedAt;
        /// <summary>
        /// Whether StyleStill has the style HUD and boss bars switched off, so they change only
        /// when the wanted state changes.
        /// </summary>
        static bool styleStill;
        /// <summary>
        /// Unscaled time the end was first reached, starting Watch's four-second window; -1 while
        /// playing.
        /// </summary>
        static float endedAt = -1;
        /// <summary>
        /// Gun animators StillGun froze, to be set going again.
        /// </summary>
        static readonly List<Animator> stilled = new List<Animator>();
        /// <summary>
        /// Triggers the capsule overlapped at the previous Walk step, to tell entries from exits.
        /// </summary>
        static readonly HashSet<Collider> inside = new HashSet<Collider>();
        /// <summary>
        /// Reused buffer for OverlapCapsuleNonAlloc; overlaps past 64 in one step are not seen.
        /// </summary>
        static readonly Collider[] hits = new Collider[64];

        /// <summary>
        /// Private NewMovement members reached through Harmony's AccessTools: the slide safety
        /// timer, the slide glow and scrape objects, the method that detaches the scrape, and the
        /// movement AudioSource the dash sound plays on.
        /// </summary>
        static readonly AccessTools.FieldRef<NewMovement, float> slideSafety = AccessTools.FieldRefAccess<NewMovement, float>("slideSafety");
        static readonly AccessTools.FieldRef<NewMovement, GameObject> slideParticle = AccessTools.FieldRefAccess<NewMovement, GameObject>("currentSlideParticle");
        static readonly AccessTools.FieldRef<NewMovement, GameObject> slideScrape = AccessTools.FieldRefAccess<NewMovement, GameObject>("slideScrape");
        static readonly MethodInfo DetachSlideScrapeMethod = AccessTools.Method(typeof(NewMovement), "DetachSlideScrape");
        static readonly AccessTools.FieldRef<NewMovement, AudioSource> moveAudio = AccessTools.FieldRefAccess<NewMovement, AudioSource>("aud");
        /// When their current slide began, for diagnosis; negative when they aren't sliding.
        static float slideBegan = -1;

        /// The player's ground checks, kept on the ground while the recording says they are.
        static GroundCheck[] groundChecks = new GroundCheck[0];
        static readonly MethodInfo TryDashMethod = AccessTools.Method(typeof(NewMovement), "TryDash");
        /// <summary>
        /// Flat direction of travel set by Place, from velocity when faster than 1 unit per second
        /// across the ground, else from the look; the slide scrape, glow and dash burst are laid
        /// out along it.
        /// </summary>
        static Vector3 heading = Vector3.forward;

        /// The players in the file: the view cycles through them.
        static readonly List<int> povs = new List<int>();
        /// <summary>
        /// Shifted id of the watched player, or int.MinValue before one is chosen.
        /// </summary>
        static int pov = int.MinValue;
        static Canvas cover;
        /// <summary>
        /// Last time scale given to the game; -1 makes the next SetTimeScale apply whatever it's
        /// given.
        /// </summary>
        static float appliedScale = -1;
        /// <summary>
        /// Unscaled time the level was first seen ready, or -1, for Arriving's settle wait.
        /// </summary>
        static float readyAt = -1;
        /// <summary>
        /// Listener volume from before the cover muted it, restored when the cover goes.
        /// </summary>
        static float savedVolume = 1;
        /// <summary>
        /// Weapon name, kind and variant last equipped, joined with '|'; clearing it makes Mimic
        /// equip again on its next pose.
        /// </summary>
        static string weaponWas = "";

        /// <summary>
        /// Private NewMovement methods called through reflection for the recorded slide and dodge.
        /// </summary>
        static readonly MethodInfo StartSlideMethod = AccessTools.Method(typeof(NewMovement), "StartSlide");
        static readonly MethodInfo DodgeMethod = AccessTools.Method(typeof(NewMovement), "Dodge");
        /// Who's running the replay with you, to follow, or int.MinValue: the one who
        /// started it.
        static int controller = int.MinValue;

        // The bar.
        static Canvas bar;
        static bool barHidden;
        static bool more;
        static RectTransform strip, track, fill, handle, morePanel, pauseIcon, playIcon, nameRect;
        static UiTimeline timeline;
        static TextMeshProUGUI timeText, povName, togetherText;
        static UiButton playButton, speedButton, moreButton, back5, on5;
        /// <summary>
        /// Bar layout in canvas units: strip and panel heights, the track's left margin and the
        /// room kept on its right, the track height, the side inset and the gap above the screen's
        /// bottom.
        /// </summary>
        const float StripH = 50f;
        const float MoreH = 46f;
        const float TrackLeft = 132f;
        const float RightW = 236f;
        const float TrackH = 14f;
        const float Inset = 18f;
        const float Below = 10f;

        // Sharing with the party.
        static byte[] offered = new byte[0];
        /// <summary>
        /// Key and the three file lengths of the offer, so a receiver can split the concatenated
        /// bytes back into files.
        /// </summary>
        static string offeredKey = "";
        static int offeredMeta, offeredKcr, offeredPng;
        static float sendAt;
        /// <summary>
        /// Receivers still being sent the offered bytes, each with how far it has got.
        /// </summary>
        static readonly List<Outgoing> sends = new List<Outgoing>();
        /// <summary>
        /// Buffer filled from chunks, sized to the three announced lengths; null when nothing is
        /// arriving or once it has been written.
        /// </summary>
        static byte[] incoming;
        static string incomingKey = "";
        static string incomingLevel = "";
        static int incomingFrom, incomingMeta, incomingKcr, incomingPng, incomingGot;
        /// <summary>
        /// Largest total of the three announced lengths an offer may have, 64 MiB.
        /// </summary>
        const long MaxShared = 64L * 1024 * 1024;

        /// <summary>
        /// To is the receiver's id, At the next byte offset to send.
        /// </summary>
        sealed class Outgoing { public int To, At; }

        public static bool Active => active;
        public static bool Pending => pending;

        /// <summary>
        /// Leading while no other player controls the replay, including when watching alone.
        /// </summary>
        static bool Leading => controller == int.MinValue;

        static float Speed => Speeds[speedAt];

        // The recorded inputs as the game reads them, worked out once per frame.
        static readonly bool[] inNow = new bool[4];
        /// <summary>
        /// For each of the four actions: whether held now, the frame it was last pressed and
        /// released, and the game time of the last press; frames start at -1 so no frame matches
        /// before a first edge.
        /// </summary>
        static readonly int[] inPerformed = { -1, -1, -1, -1 }, inCanceled = { -1, -1, -1, -1 };
        static readonly float[] inPerformedTime = new float[4];
        /// <summary>
        /// Frame the arrays above were last worked out for.
        /// </summary>
        static int inFrame = -1;

        /// <summary>
        /// Any replay in progress is stopped first. If the file can't be read, only a chat line is
        /// shown and nothing further is set.
        /// </summary>
        public static void Play(Replay.Info i, bool withParty)
        {
            if (active || pending) Stop(false);
            Replay.Header h;
            List<Replay.Rec> records;
            if (!Replay.Load(i, out h, out records)) { PartyChat.System("Couldn't read that replay (the log says why)."); return; }
            info = i; header = h; recs = records;
            Tracks();
            // Length is the header's or the last record's time, whichever is later, so records
            // past the header's length still play.
            length = Mathf.Max(h.Length, records.Count > 0 ? records[records.Count - 1].T : 0);
            scene = h.Scene;
            povs.Clear();
            foreach (Replay.PlayerMeta m in h.Players) povs.Add(Fake + m.Id);
            if (h.Players.Length == 0)
            {
                // A file without its cast: whoever sent messages is in it, named from
                // the file's list of players where there's one.
                List<int> ids = new List<int>();
                foreach (Replay.Rec r in records) if (r.From >= 0 && !ids.Contains(r.From)) ids.Add(r.From);
                List<Replay.PlayerMeta> cast = new List<Replay.PlayerMeta>();
                for (int n = 0; n < ids.Count; n++)
                    cast.Add(new Replay.PlayerMeta { Id = ids[n],
                        Name = n < i.Players.Length ? i.Players[n]
                            : ids[n] == h.Me && i.Players.Length > 0 ? i.Players[0] : "" });
                // The built cast replaces the header's empty list, so Fresh fills profiles and the
                // bar shows names for them too.
                h.Players = cast.ToArray();
                povs.Clear();
                foreach (Replay.PlayerMeta m in h.Players) povs.Add(Fake + m.Id);
            }
            // The one who recorded it, else the first player.
            pov = Fake + h.Me;
            if (!povs.Contains(pov) && povs.Count > 0) pov = povs[0];
            speedAt = 2;
            paused = false;
            controller = int.MinValue;
            together = false;
            // The offer goes out only if someone besides this player is in the party; otherwise
            // together stays false even when withParty was asked.
            if (withParty && OthersInParty()) { together = true; Offer(i); }
            // Only asks for the level; playback begins in Arriving once it has loaded.
            Load(0f);
            Plugin.Log.LogInfo("replay: playing " + Path.GetFileName(i.File)
                + " (" + records.Count + " messages, " + Replay.Clock(length) + ", " + h.Players.Length + " players"
                + (together ? ", with the party" : "") + ")");
        }

        /// <summary>
        /// Rebuilds the three timelines from recs in one pass. Input records give inputs and arms,
        /// a second byte of 255 meaning no arm was recorded. Player-state records are read in the
        /// order they are laid out: feet, velocity, yaw, flags, look, kind, a boolean that is
        /// skipped, weapon name and an optional signed variant. A record that ends early throws and
        /// only that record is dropped by the empty catch.
        /// </summary>
        static void Tracks()
        {
            tracks.Clear();
            inputs.Clear();
            arms.Clear();
            foreach (Replay.Rec r in recs)
            {
                if (r.Type == Replay.InputEvent && r.Data.Length >= 1)
                {
                    // Their inputs in the first byte; their arm in the second, where
                    // it's recorded.
                    inputs.Add(new KeyValuePair<float, byte>(r.T, r.Data[0]));
                    if (r.Data.Length >= 2 && r.Data[1] != 255)
                        arms.Add(new KeyValuePair<float, byte>(r.T, r.Data[1]));
                    continue;
                }
                if (r.Type != KillNet.PlayerState) continue;
                try
                {
                    using (var rr = new BinaryReader(new MemoryStream(r.Data)))
                    {
                        var p = new Pose { T = r.T };
                        p.Feet = new Vector3(rr.ReadSingle(), rr.ReadSingle(), rr.ReadSingle());
                        p.Vel = new Vector3(rr.ReadSingle(), rr.ReadSingle(), rr.ReadSingle());
                        p.Yaw = rr.ReadSingle(); p.Flags = rr.ReadByte();
                        p.Look = new Vector3(rr.ReadSingle(), rr.ReadSingle(), rr.ReadSingle());
                        p.Kind = rr.ReadByte(); rr.ReadBoolean(); p.Weapon = rr.ReadString();
                        p.Variant = rr.BaseStream.Length - rr.BaseStream.Position >= 1 ? rr.ReadSByte() : (sbyte)-1;
                        // A look vector near zero is rebuilt level with the ground from the yaw,
                        // so Place still gets a pitch of 0 and a heading.
                        if (p.Look.sqrMagnitude < 0.01f) p.Look = Quaternion.Euler(0f, p.Yaw, 0f) * Vector3.forward;
                        List<Pose> t;
                        if (!tracks.TryGetValue(r.From, out t)) tracks[r.From] = t = new List<Pose>();
                        t.Add(p);
                    }
                }
                catch { }
            }
        }

        /// Where to start so that a press they were in the middle of starts with it.
        static float LoadingStart(float t)
        {
            // Only the recorder's own view has recorded inputs, so other views start exactly where
            // asked.
            if (inputs.Count == 0 || pov != Fake + header.Me) return t;
            int at = -1;
            // Latest input change at or before t.
            for (int n = inputs.Count - 1; n >= 0; n--)
                if (inputs[n].Key <= t) { at = n; break; }
            if (at < 0) return t;
            bool altPressed = false;
            // Walking back at most ten seconds, the first change of the fire bit decides. If an
            // alt-fire press came after that change, the start goes 20 ms after it; otherwise
            // HoldStart picks. E.g. fire released at 40.0 and alt pressed at 41.5: seeking to 43
            // starts at 40.02.
            for (int n = at; n >= 0; n--)
            {
                byte now = inputs[n].Value;
                byte before = n > 0 ? inputs[n - 1].Value : (byte)0;
                if (t - inputs[n].Key > 10f) break;
                if ((now & 1) != (before & 1))
                {
                    if (!altPressed) return HoldStart(t);
                    return inputs[n].Key + 0.02f;
                }
                if ((now & 2) != 0 && (before & 2) == 0) altPressed = true;
            }
            return HoldStart(t);
        }

        /// Just before the keys held at t were first pressed, if that's recent.
        static float HoldStart(float t)
        {
            // Same guard as LoadingStart: other views start where asked.
            if (inputs.Count == 0 || pov != Fake + header.Me) return t;
            int at = -1;
            for (int n = inputs.Count - 1; n >= 0; n--)
                if (inputs[n].Key <= t) { at = n; break; }
            // Nothing held at t means nothing to back up for.
            if (at < 0 || inputs[at].Value == 0) return t;
            int first = at;
            while (first > 0 && inputs[first - 1].Value != 0 && t - inputs[first - 1].Key < 6f) first--;
            float began = inputs[first].Key;
            // E.g. keys held without a break since 12.3 and seeking to 14 gives 12.2; held since 5
            // gives 14 unchanged. The result never goes below 0.
            if (!(t - began < 6f)) return t;
            return Mathf.Max(0f, began - 0.1f);
        }

        static void Arm(FistControl fc)
        {
            // Before any arm is recorded, the viewer's own arm is left as it is.
            if (arms.Count == 0) return;
            int at = -1;
            for (int n = arms.Count - 1; n >= 0; n--)
                if (arms[n].Key <= clock) { at = n; break; }
            // The latest arm entry at or before the clock, or the first one when the clock is
            // earlier than every entry.
            int wanted = arms[at >= 0 ? at : 0].Value;
            int now = Replay.ArmOf(fc);
            if (viewerArm < 0) viewerArm = now;
            if (wanted != now)
            {
                try { fc.ForceArm(wanted, false); }
                catch { }
            }
        }

        /// <summary>
        /// Binary search for the last entry at or before t; before the first entry nothing is held.
        /// E.g. entries at 1.0 and 2.5 with t = 2.0 give the byte from 1.0.
        /// </summary>
        static byte InputsAt(float t)
        {
            int lo = 0, hi = inputs.Count - 1, found = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (inputs[mid].Key <= t) { found = mid; lo = mid + 1; }
                else hi = mid - 1;
            }
            return found < 0 ? (byte)0 : inputs[found].Value;
        }

        /// <summary>
        /// Recorded inputs drive the game only in the recorder's own view, while playing and before
        /// the end, when the file has inputs and no sandbox arm is held.
        /// </summary>
        public static bool Injecting => active && !ended && !armHeld && inputs.Count > 0 && pov == Fake + header.Me;

        /// <summary>
        /// True only for the watched player's id while injecting.
        /// </summary>
        public static bool RealGuns(int from) => Injecting && from == pov;

        /// <summary>
        /// Turns the input byte at the clock into held states and edges once per frame, however
        /// many patched getters ask. A press stores its frame and game time, a release its frame.
        /// As the clock can pass several records in one frame, a press and release inside the same
        /// frame leave no edge.
        /// </summary>
        static void EvalInputs()
        {
            if (Time.frameCount == inFrame) return;
            inFrame = Time.frameCount;
            byte bits = InputsAt(clock);
            for (int k = 0; k < 4; k++)
            {
                bool down = ((bits >> k) & 1) != 0;
                if (down && !inNow[k]) { inPerformed[k] = Time.frameCount; inPerformedTime[k] = Time.time; }
                else if (!down && inNow[k]) inCanceled[k] = Time.frameCount;
                inNow[k] = down;
            }
        }

        /// Which of the four: fire, alt fire, punch, hook.
        static int Which(InputActionState s)
        {
            // -1 lets the game's own getter run: when not injecting, without an input source, or
            // for any action besides the four.
            if (!Injecting || s == null) return -1;
            PlayerInput p = MonoSingleton<InputManager>.Instance != null
                ? MonoSingleton<InputManager>.Instance.InputSource : null;
            if (p == null) return -1;
            if (s == p.Fire1) return 0;
            if (s == p.Fire2) return 1;
            if (s == p.Punch) return 2;
            return s == p.Hook ? 3 : -1;
        }

        /// <summary>
        /// Camera shakes are skipped while the replay is paused.
        /// </summary>
        [HarmonyPatch(typeof(CameraController), "CameraShake")]
        [HarmonyPrefix]
        static bool ShakeWhilePaused() => !active || !paused;

        /// <summary>
        /// This prefix and the ones below answer for the four injected actions and skip the
        /// original getter; for any other action, or when not injecting, they return true and the
        /// game's own code runs.
        /// </summary>
        [HarmonyPatch(typeof(InputActionState), "IsPressed", MethodType.Getter)]
        [HarmonyPrefix]
        static bool PressedGet(InputActionState __instance, ref bool __result)
        {
            int k = Which(__instance);
            if (k < 0) return true;
            EvalInputs();
            __result = inNow[k];
            return false;
        }

        [HarmonyPatch(typeof(InputActionState), "WasPerformedThisFrame", MethodType.Getter)]
        [HarmonyPrefix]
        static bool PerformedGet(InputActionState __instance, ref bool __result)
        {
            int k = Which(__instance);
            if (k < 0) return true;
            EvalInputs();
            __result = inPerformed[k] == Time.frameCount;
            return false;
        }

        [HarmonyPatch(typeof(InputActionState), "WasCanceledThisFrame", MethodType.Getter)]
        [HarmonyPrefix]
        static bool CanceledGet(InputActionState __instance, ref bool __result)
        {
            int k = Which(__instance);
            if (k < 0) return true;
            EvalInputs();
            __result = inCanceled[k] == Time.frameCount;
            return false;
        }

        [HarmonyPatch(typeof(InputActionState), "HoldTime", MethodType.Getter)]
        [HarmonyPrefix]
        static bool HoldGet(InputActionState __instance, ref float __result)
        {
            int k = Which(__instance);
            if (k < 0) return true;
            EvalInputs();
            // While held, and on the release frame too, it gives the time since the recorded
            // press, so a release reads the full hold; otherwise 0.
            __result = inNow[k] || inCanceled[k] == Time.frameCount ? Time.time - inPerformedTime[k] : 0f;
            return false;
        }

        [HarmonyPatch(typeof(InputActionState), "PerformedTime", MethodType.Getter)]
        [HarmonyPrefix]
        static bool PerformedTimeGet(InputActionState __instance, ref float __result)
        {
            int k = Which(__instance);
            if (k < 0) return true;
            EvalInputs();
            __result = inPerformedTime[k];
            return false;
        }

        [HarmonyPatch(typeof(InputActionState), "PerformedFrame", MethodType.Getter)]
        [HarmonyPrefix]
        static bool PerformedFrameGet(InputActionState __instance, ref int __result)
        {
            int k = Which(__instance);
            if (k < 0) return true;
            EvalInputs();
            __result = inPerformed[k];
            return false;
        }

        /// <summary>
        /// The punch is also read through its raw InputAction; those reads are answered from slot 2
        /// like the others.
        /// </summary>
        static bool IsPunchAction(InputAction action)
        {
            if (!Injecting || action == null) return false;
            InputManager im = MonoSingleton<InputManager>.Instance;
            PlayerInput p = im != null ? im.InputSource : null;
            return p != null && p.Punch != null && action == p.Punch.Action;
        }

        /// <summary>
        /// Answers the punch's raw IsPressed from the recorded state while injecting.
        /// </summary>
        [HarmonyPatch(typeof(InputAction), "IsPressed")]
        [HarmonyPrefix]
        static bool ActionPressed(InputAction __instance, ref bool __result)
        {
            if (!IsPunchAction(__instance)) return true;
            EvalInputs();
            __result = inNow[2];
            return false;
        }

        /// <summary>
        /// Answers the punch's raw release check from the recorded release frame.
        /// </summary>
        [HarmonyPatch(typeof(InputAction), "WasReleasedThisFrame")]
        [HarmonyPrefix]
        static bool ActionReleased(InputAction __instance, ref bool __result)
        {
            if (!IsPunchAction(__instance)) return true;
            EvalInputs();
            __result = inCanceled[2] == Time.frameCount;
            return false;
        }

        /// <summary>
        /// Before the game's movement update the ground checks are forced on and, while V1 slides
        /// during playback, the slide glow and scrape are taken off NewMovement and kept;
        /// SlideAfter hands them back after Update has run without them.
        /// </summary>
        [HarmonyPatch(typeof(NewMovement), "Update")]
        [HarmonyPrefix]
        static void GroundBefore(NewMovement __instance)
        {
            Ground(__instance);
            keptScrape = null;
            keptGlow = null;
            if (active && !ended && __instance.sliding)
            {
                keptGlow = slideParticle(__instance);
                keptScrape = slideScrape(__instance);
                slideParticle(__instance) = null;
                slideScrape(__instance) = null;
            }
        }

        /// <summary>
        /// While injecting, the fist control's NoFist is skipped so the arm stays out.
        /// </summary>
        [HarmonyPatch(typeof(FistControl), "NoFist")]
        [HarmonyPrefix]
        static bool KeepArmOut() => !Injecting;

        /// <summary>
        /// After the movement update, a hidden arm or an inactive fist control is brought back with
        /// YesFist and the recorded arm selected; any error is ignored.
        /// </summary>
        [HarmonyPatch(typeof(NewMovement), "Update")]
        [HarmonyPostfix]
        static void ArmAfter()
        {
            if (!Injecting) return;
            try
            {
                FistControl fc = MonoSingleton<FistControl>.Instance;
                if (fc == null) return;
                GameObject armObject = fc.currentArmObject;
                if ((armObject != null && !armObject.activeSelf) || !fc.activated) fc.YesFist();
                Arm(fc);
            }
            catch { }
        }

        /// <summary>
        /// Hands back the kept objects unless Update made new ones. If V1 has stopped sliding, both
        /// are cleared: the glow destroyed, the scrape detached through the game's method or
        /// destroyed when that throws. While sliding on the ground the scrape sits one unit ahead
        /// along heading, facing back, with a small shake; in the air it is moved 5000 units out on
        /// each axis.
        /// </summary>
        [HarmonyPatch(typeof(NewMovement), "Update")]
        [HarmonyPostfix]
        static void SlideAfter(NewMovement __instance)
        {
            if (keptGlow == null && keptScrape == null) return;
            NewMovement nm = __instance;
            if (slideParticle(nm) == null) slideParticle(nm) = keptGlow;
            if (slideScrape(nm) == null) slideScrape(nm) = keptScrape;
            keptScrape = null;
            keptGlow = null;
            if (!nm.sliding)
            {
                if (slideParticle(nm) != null)
                {
                    UnityEngine.Object.Destroy(slideParticle(nm));
                    slideParticle(nm) = null;
                }
                if (slideScrape(nm) != null)
                {
                    try { DetachSlideScrapeMethod?.Invoke(nm, null); }
                    catch
                    {
                        UnityEngine.Object.Destroy(slideScrape(nm));
                        slideScrape(nm) = null;
                    }
                }
                return;
            }
            GameObject scrape = slideScrape(nm);
            if (scrape == null) return;
            if (grounded)
            {
                scrape.transform.position = nm.transform.position + heading;
                scrape.transform.forward = -heading;
                nm.cc?.CameraShake(0.1f);
                return;
            }
            scrape.transform.position = Vector3.one * 5000f;
        }

        /// <summary>
        /// Runs after every ground check update, so no check is left off the ground between
        /// movement updates.
        /// </summary>
        [HarmonyPatch(typeof(GroundCheck), "UpdateState")]
        [HarmonyPostfix]
        static void GroundAfter() => Ground(MonoSingleton<NewMovement>.Instance);

        /// <summary>
        /// Does nothing unless playing, before the end, with a grounded pose. The checks are looked
        /// up once and again when the cache is empty or its first entry has been destroyed.
        /// </summary>
        static void Ground(NewMovement nm)
        {
            if (!active || ended || !grounded || nm == null) return;
            if (groundChecks.Length == 0 || groundChecks[0] == null)
                groundChecks = nm.GetComponentsInChildren<GroundCheck>(true);
            foreach (GroundCheck gc in groundChecks)
                if (gc != null) gc.onGround = true;
        }

        /// <summary>
        /// GunControl's own Update, weapon keys included, is skipped for the whole replay.
        /// </summary>
        [HarmonyPatch(typeof(GunControl), "Update")]
        [HarmonyPrefix]
        static bool GunKeys() => !active;

        /// <summary>
        /// Finds the pose at t on the track of a shifted id. Before the first pose it gives that
        /// pose, found only within two seconds of it. Otherwise a binary search takes the last pose
        /// at or before t and blends toward the next when they are under a second and under 20
        /// units apart; larger gaps hold the earlier pose. Past the last pose it is found for two
        /// seconds more. E.g. poses at 3.0 and 3.1 with t = 3.025 blend a quarter of the way.
        /// </summary>
        static bool Sample(int id, float t, out Pose p)
        {
            p = default(Pose);
            List<Pose> track;
            if (!tracks.TryGetValue(id - Fake, out track) || track.Count == 0) return false;
            if (t <= track[0].T)
            {
                p = track[0];
                return t > track[0].T - 2f;
            }
            int lo = 0, hi = track.Count - 1;
            while (lo < hi)
            {
                // The midpoint rounds up, so lo moves whenever track[mid] fits and the loop ends.
                int mid = (lo + hi + 1) / 2;
                if (track[mid].T <= t) lo = mid;
                else hi = mid - 1;
            }
            Pose from = track[lo];
            p = from;
            if (lo + 1 < track.Count)
            {
                Pose to = track[lo + 1];
                float span = to.T - from.T;
                if (span > 0.0001f && span < 1f && (to.Feet - from.Feet).sqrMagnitude < 400f)
                {
                    float k = Mathf.Clamp01((t - from.T) / span);
                    p.Feet = Vector3.Lerp(from.Feet, to.Feet, k);
                    p.Vel = Vector3.Lerp(from.Vel, to.Vel, k);
                    p.Yaw = Mathf.LerpAngle(from.Yaw, to.Yaw, k);
                    p.Look = Vector3.Slerp(from.Look, to.Look, k);
                }
                return true;
            }
            return t - from.T < 2f;
        }

        /// <summary>
        /// Resets everything kept per run, marks the replay pending with the wanted start in
        /// seekTo, and asks for the level to be loaded again; Arriving takes over once it's in.
        /// Authority is cleared until then.
        /// </summary>
        static void Load(float to)
        {
            active = false;
            pending = true;
            ended = false;
            pendingAt = Time.unscaledTime;
            readyAt = -1;
            weaponWas = "";
            wantedGun = null;
            toldSlide = toldDash = toldSlam = 0;
            groundChecks = new GroundCheck[0];
            grounded = armHeld = false;
            slidingWas = dashingWas = slammingWas = false;
            seekTo = to;
            clock = 0;
            cursor = 0;
            last.Clear();
            Room.ReplayAuthority = int.MinValue;
            Party.LoadQuiet(scene);
        }

        /// <summary>
        /// V1 and its controls are handed back only if something was running. A leader watching
        /// with the party sends a stopping control message, on which each follower takes the replay
        /// over. With toMenu the mission is quit with exiting set, so RestartBefore lets a restart
        /// during quitting through.
        /// </summary>
        public static void Stop(bool toMenu)
        {
            bool was = active || pending;
            if (was) Release();
            active = pending = false;
            Cover(false);
            ListenerPause(false);
            StyleStill(false);
            Room.ReplayAuthority = int.MinValue;
            RemotePlayers.HiddenId = int.MinValue;
            EnemySync.ReplayResets = false;
            SetTimeScale(1f);
            appliedScale = -1;
            if (bar != null) bar.gameObject.SetActive(false);
            if (together && Leading) SendControl(true);
            together = false;
            controller = int.MinValue;
            if (was) Plugin.Log.LogInfo("replay: stopped playing");
            if (toMenu && was)
            {
                exiting = true;
                try { MonoSingleton<OptionsManager>.Instance?.QuitMission(); }
                catch (Exception ex) { Plugin.Log.LogWarning("replay: couldn't go back to the menu (" + ex.Message + ")"); }
                exiting = false;
            }
        }

        /// <summary>
        /// Per-frame work: chunks go out and a pending level is watched even when not playing;
        /// playback proper runs only while active. Any exception stops the replay rather than
        /// leaving V1 held.
        /// </summary>
        public static void Frame(bool inGame, bool loading, bool gamePaused)
        {
            try
            {
                Sending();
                if (pending) Arriving(inGame, loading);
                // The cover shows while loading and until coverUntil.
                Cover(pending || (active && Time.unscaledTime < coverUntil));
                if (!active) return;
                NewMovement nm = inGame ? MonoSingleton<NewMovement>.Instance : null;
                // Being out of a game, without V1, or in another level while not loading ends the
                // replay.
                if (!loading && (!inGame || nm == null || (SceneHelper.CurrentScene ?? "") != scene))
                {
                    Stop(false);
                    return;
                }
                if (loading) return;
                // V1, camera and guns are held again each frame, and the cursor freed for the bar.
                Hold(nm);
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
                Unselect();
                Keys(gamePaused);
                if (!gamePaused && !paused && !ended && !covered)
                {
                    // The clock moves by the real frame time, capped at 0.1 s, times the speed,
                    // never past length. E.g. at 2x a 16 ms frame adds 0.032 s; a one-second stall
                    // adds only 0.2 s.
                    clock = Mathf.Min(length, clock + Mathf.Min(Time.unscaledDeltaTime, 0.1f) * Speed);
                    Feed(clock, true);
                    // Only the leader marks the end; V1 is stopped there, and Hold turns its
                    // gravity back on.
                    if (clock >= length && Leading)
                    {
                        ended = true;
                        if (nm.rb != null && !nm.rb.isKinematic) nm.rb.velocity = Vector3.zero;
                    }
                }
                if (ended) nm.walking = false;
                // While paused by either menu, the kept continuous records are dispatched again
                // every half second as still records, their velocities cleared in Dispatch.
                if ((paused || gamePaused) && Time.unscaledTime > refreshAt)
                {
                    refreshAt = Time.unscaledTime + 0.5f;
                    resaying = true;
                    try
                    {
                        foreach (Replay.Rec r in last.Values) Dispatch(r, true);
                    }
                    finally { resaying = false; }
                }
                // Profiles of the recorded players are refreshed every second.
                if (Time.unscaledTime > freshAt)
                {
                    freshAt = Time.unscaledTime + 1f;
                    Fresh();
                }
                // Before the end V1 acts out the pose and the gun animates; after it the gun's
                // animators are frozen and Watch may log.
                if (!ended)
                {
                    Mimic(nm);
                    endedAt = -1f;
                    StillGun(false);
                }
                else
                {
                    Watch(nm);
                    StillGun(true);
                }
                // Time scale follows the speed, or 0 when paused, and is left alone while the
                // game's own pause menu is up.
                if (!gamePaused) SetTimeScale(paused ? 0f : Speed);
                ListenerPause(paused && !gamePaused);
                StyleStill(paused);
                if (paused)
                {
                    CameraController cc = MonoSingleton<CameraController>.Instance;
                    if (cc != null && cc.cameraShaking > 0f) cc.StopShake();
                }
                // The leader's clock, speed and pause go out every half second.
                if (together && Leading && Time.unscaledTime - controlSentAt > 0.5f) SendControl(false);
                Bar();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("replay: playback went wrong (" + ex + ")");
                Stop(false);
            }
        }

        /// <summary>
        /// Gives up after 90 s without the level. Otherwise waits until the level is the replay's
        /// and V1 exists, then 0.6 s more, before starting.
        /// </summary>
        static void Arriving(bool inGame, bool loading)
        {
            if (Time.unscaledTime - pendingAt > 90f)
            {
                Plugin.Log.LogWarning("replay: the level didn't load; not playing");
                pending = false;
                return;
            }
            NewMovement nm = inGame ? MonoSingleton<NewMovement>.Instance : null;
            if (loading || nm == null || (SceneHelper.CurrentScene ?? "") != scene) return;
            if (readyAt < 0f) readyAt = Time.unscaledTime;
            if (Time.unscaledTime - readyAt < 0.6f) return;
            pending = false;
            coverUntil = Time.unscaledTime + 0.3f;
            // The sync modules are told the level changed before playback begins.
            EnemySync.LevelChanged();
            WorldSync.LevelChanged();
            Shots.LevelChanged();
            active = true;
            Room.ReplayAuthority = Fake + header.Authority;
            // Enemy resets are allowed only for a file with one player or none.
            EnemySync.ReplayResets = header.Players.Length <= 1;
            Fresh();
            Hold(nm);
            clock = 0f;
            cursor = 0;
            // A wanted start is reached from 0 through RunTo, skipping ahead over the records.
            if (seekTo > 0f) RunTo(seekTo);
            seekTo = -1f;
            Plugin.Log.LogInfo("replay: in " + scene + ", playing from " + Replay.Clock(clock));
        }

        /// <summary>
        /// Profiles for each recorded player are filled from the header so names and colours show;
        /// an unreadable Steam id leaves 0, as ulong.TryParse does on failure.
        /// </summary>
        static void Fresh()
        {
            foreach (Replay.PlayerMeta m in header.Players)
            {
                Profiles.Info p = Profiles.Of(Fake + m.Id);
                p.SteamName = m.Name;
                p.ColorIndex = m.ColorIndex;
                ulong.TryParse(m.SteamId, out p.SteamId);
                p.Body = Profiles.ParseColor(m.Body);
                p.Lights = Profiles.ParseColor(m.Lights);
                p.Wings = Profiles.ParseColor(m.Wings);
                p.Scene = scene;
                p.StatusAt = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Movement and camera control are turned off so Place drives them; guns and fists stay on
        /// only while injecting. Gravity stays off until the end, and the boost charge is kept
        /// full.
        /// </summary>
        static void Hold(NewMovement nm)
        {
            try
            {
                nm.activated = false;
                CameraController cc = MonoSingleton<CameraController>.Instance;
                if (cc != null) cc.activated = false;
                GunControl gc = MonoSingleton<GunControl>.Instance;
                if (gc != null) gc.activated = Injecting;
                FistControl fc = MonoSingleton<FistControl>.Instance;
                if (fc != null)
                {
                    fc.activated = Injecting;
                    if (Injecting) Arm(fc);
                }
                if (nm.rb != null) nm.rb.useGravity = ended;
                nm.boostCharge = 300f;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("replay: couldn't take V1 (" + ex.Message + ")"); }
        }

        /// <summary>
        /// Gives V1, camera, guns and fists back, unfreezes the gun and puts the viewer's own arm
        /// back if the replay changed it; errors are ignored.
        /// </summary>
        static void Release()
        {
            StillGun(false);
            try
            {
                NewMovement nm = MonoSingleton<NewMovement>.Instance;
                if (nm != null && nm.rb != null) nm.rb.useGravity = true;
                if (nm != null) nm.activated = true;
                CameraController cc = MonoSingleton<CameraController>.Instance;
                if (cc != null) cc.activated = true;
                GunControl gc = MonoSingleton<GunControl>.Instance;
                if (gc != null) gc.activated = true;
                FistControl fc = MonoSingleton<FistControl>.Instance;
                if (fc != null)
                {
                    fc.activated = true;
                    if (viewerArm >= 0 && Replay.ArmOf(fc) != viewerArm) fc.ForceArm(viewerArm, false);
                }
                viewerArm = -1;
            }
            catch { }
        }

        /// <summary>
        /// Acts out the sampled pose: the flag bits read as 2 on the ground, 4 sliding, 16 dashing
        /// and 32 slamming, and their changes since the last call start or end the matching move.
        /// Without a pose at the clock nothing changes.
        /// </summary>
        static void Mimic(NewMovement nm)
        {
            Pose p;
            if (!Sample(pov, clock, out p)) return;
            bool sliding = (p.Flags & 4) != 0;
            bool dashing = (p.Flags & 16) != 0;
            grounded = (p.Flags & 2) != 0 || sliding;
            try
            {
                GunControl gc = MonoSingleton<GunControl>.Instance;
                armHeld = gc != null && gc.currentWeapon != null
                    && gc.currentWeapon.GetComponent<Sandbox.Arm.SandboxArm>() != null;
            }
            catch { armHeld = false; }
            string weapon = p.Weapon ?? "";
            try
            {
                // The weapon is equipped again only when name, kind or variant change.
                string wanted = weapon + "|" + p.Kind + "|" + p.Variant;
                if (wanted != weaponWas)
                {
                    weaponWas = wanted;
                    Equip(weapon, p.Kind, p.Variant);
                }
                // A slide starts at once on a new slide; if V1 still isn't sliding, it is retried
                // every half second.
                if (sliding && !nm.sliding && (!slidingWas || Time.unscaledTime - slideTriedAt > 0.5f)
                    && StartSlideMethod != null)
                {
                    slideTriedAt = Time.unscaledTime;
                    StartSlideMethod.Invoke(nm, null);
                    if (toldSlide++ < 3)
                        Plugin.Log.LogInfo("replay: a slide at " + Replay.Clock(clock) + " (sliding " + nm.sliding
                            + ", its glow " + (slideParticle(nm) != null ? "made" : "missing") + ")");
                }
                else if (!sliding && nm.sliding) nm.StopSlide();
                // The slide safety timer is held at 1 every frame both are sliding.
                if (sliding && nm.sliding) slideSafety(nm) = 1f;
                // A dash is shown only when the flag first rises, and not during a slide.
                if (dashing && !dashingWas && !sliding) Dash(nm);
                bool slamming = (p.Flags & 32) != 0;
                // A slam starting sets heavy fall and spawns the fall effect under V1; its end
                // clears them and plays the landing impact with a shake.
                if (slamming && !slammingWas && nm.gc != null && !nm.gc.heavyFall)
                {
                    if (toldSlam++ < 3) Plugin.Log.LogInfo("replay: a slam at " + Replay.Clock(clock));
                    nm.windState = 0.5f;
                    nm.gc.heavyFall = true;
                    nm.slamForce = 1f;
                    if (nm.fallParticle != null) fallFx = UnityEngine.Object.Instantiate(nm.fallParticle, nm.transform);
                }
                if (!slamming && slammingWas)
                {
                    if (fallFx != null)
                    {
                        UnityEngine.Object.Destroy(fallFx);
                        fallFx = null;
                    }
                    if (nm.gc != null) nm.gc.heavyFall = false;
                    nm.LandingImpact();
                    nm.cc?.CameraShake(0.5f);
                }
                // For diagnosis: after 0.3 s of one slide, one log line, then slideBegan is set to
                // a tiny positive value so it isn't logged again during that slide.
                if (sliding && nm.sliding)
                {
                    if (slideBegan < 0f) slideBegan = Time.unscaledTime;
                    else if (toldSlide <= 3 && slideBegan > 1f && Time.unscaledTime - slideBegan > 0.3f)
                    {
                        toldSlide++;
                        GameObject glow = slideParticle(nm);
                        CameraController cc = MonoSingleton<CameraController>.Instance;
                        string shown = glow == null ? "gone"
                            : glow.activeInHierarchy
                                ? string.Format("shown {0:0.0} away", cc != null ? Vector3.Distance(cc.transform.position, glow.transform.position) : -1f)
                                : "switched off";
                        Plugin.Log.LogInfo(string.Format("replay: sliding for a moment: its glow {0}, on the ground {1}",
                            shown, nm.gc != null && nm.gc.onGround));
                        slideBegan = 0.0001f;
                    }
                }
                else slideBegan = -1f;
                slammingWas = slamming;
                GunControl guns = MonoSingleton<GunControl>.Instance;
                if (wantedGun != null && guns != null && guns.currentWeapon != wantedGun && Time.unscaledTime - switchedAt > 0.25f)
                    SwitchTo(guns, wantedGun);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("replay: V1 couldn't do as they did (" + (ex.InnerException?.Message ?? ex.Message) + ")");
            }
            slidingWas = sliding;
            dashingWas = dashing;
            // In the recorder's view health follows their samples, four a second: clock 12.6 reads
            // entry 50. It is clamped to 1–200.
            if (pov == Fake + header.Me && info.Hp.Length != 0)
                nm.hp = Mathf.Clamp(info.Hp[Mathf.Clamp((int)(clock * 4f), 0, info.Hp.Length - 1)], 1, 200);
        }

        /// <summary>
        /// Only shows the dash: a burst 10 units ahead along heading, facing back, the dodge sound
        /// and wind; V1 isn't moved here, as Place sets its position.
        /// </summary>
        static void Dash(NewMovement nm)
        {
            try
            {
                Vector3 dir = heading;
                if (nm.dodgeParticle != null)
                    UnityEngine.Object.Instantiate(nm.dodgeParticle, nm.transform.position + dir * 10f, Quaternion.LookRotation(-dir));
                AudioSource aud = moveAudio(nm);
                if (aud != null && nm.dodgeSound != null)
                {
                    aud.clip = nm.dodgeSound;
                    aud.volume = 1f;
                    aud.pitch = 1f;
                    aud.Play();
                }
                nm.windState = 0.5f;
                if (toldDash++ < 3)
                    Plugin.Log.LogInfo("replay: a dash at " + Replay.Clock(clock) + " (its burst "
                        + (nm.dodgeParticle != null ? "made" : "missing") + ")");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("replay: couldn't show a dash (" + ex.Message + ")"); }
        }

        /// <summary>
        /// The prefab name is tried first; failing that, kind picks the slot and the variant is
        /// matched against each weapon's variation colour. It's logged when neither finds a gun.
        /// </summary>
        static void Equip(string weapon, byte kind, sbyte variant)
        {
            GunControl gc = MonoSingleton<GunControl>.Instance;
            if (gc == null || string.IsNullOrEmpty(weapon)) return;
            if (EquipNamed(gc, weapon) || kind >= gc.slots.Count) return;
            foreach (GameObject go in gc.slots[kind])
            {
                WeaponIcon icon;
                if (go != null && go.TryGetComponent(out icon) && icon.weaponDescriptor != null
                    && (int)icon.weaponDescriptor.variationColor == variant)
                {
                    wantedGun = go;
                    if (gc.currentWeapon != go) SwitchTo(gc, go);
                    return;
                }
            }
            Plugin.Log.LogInfo(string.Format("replay: this player hasn't got {0} (slot {1}, variant {2})", weapon, kind + 1, variant));
        }

        /// <summary>
        /// The slot is passed as its index plus one; a gun in no slot is forced in directly.
        /// </summary>
        static void SwitchTo(GunControl gc, GameObject go)
        {
            switchedAt = Time.unscaledTime;
            for (int slot = 0; slot < gc.slots.Count; slot++)
            {
                int at = gc.slots[slot].IndexOf(go);
                if (at >= 0)
                {
                    gc.SwitchWeapon(slot + 1, at, false, false, false);
                    return;
                }
            }
            gc.ForceWeapon(go, true);
        }

        /// <summary>
        /// Takes the first gun in slot order whose prefab name matches.
        /// </summary>
        static bool EquipNamed(GunControl gc, string weapon)
        {
            foreach (List<GameObject> slot in gc.slots)
            {
                foreach (GameObject go in slot)
                {
                    if (go != null && Shots.PrefabName(go) == weapon)
                    {
                        wantedGun = go;
                        if (gc.currentWeapon != go) SwitchTo(gc, go);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A recoil for the watched player's shot when V1's guns aren't firing from injected
        /// inputs, once per 60 ms at most, and not for records re-sent during a pause.
        /// </summary>
        public static void Shot(int from)
        {
            if (!active || ended || resaying || from != pov || Injecting || Time.unscaledTime - recoilAt < 0.06f) return;
            recoilAt = Time.unscaledTime;
            Recoil();
        }

        /// <summary>
        /// Freezing stops each running animator under the held gun and remembers it; unfreezing
        /// sets each remembered one back to speed 1.
        /// </summary>
        static void StillGun(bool on)
        {
            try
            {
                if (!on)
                {
                    if (stilled.Count > 0)
                    {
                        foreach (Animator an in stilled)
                            if (an != null) an.speed = 1f;
                        stilled.Clear();
                    }
                    return;
                }
                GunControl gc = MonoSingleton<GunControl>.Instance;
                GameObject gun = gc != null ? gc.currentWeapon : null;
                if (gun == null) return;
                foreach (Animator an in gun.GetComponentsInChildren<Animator>())
                {
                    if (an.speed != 0f && !stilled.Contains(an))
                    {
                        an.speed = 0f;
                        stilled.Add(an);
                    }
                }
            }
            catch { }
        }

        /// For a few seconds after the end, what the gun and V1 are doing, when diagnosing.
        static void Watch(NewMovement nm)
        {
            if (!Plugin.Diagnostics.Value) return;
            float now = Time.unscaledTime;
            if (endedAt < 0f)
            {
                endedAt = now;
                watchedAt = 0f;
            }
            if (now - endedAt > 4f || now - watchedAt < 0.25f) return;
            watchedAt = now;
            try
            {
                GunControl gc = MonoSingleton<GunControl>.Instance;
                CameraController cc = MonoSingleton<CameraController>.Instance;
                GameObject gun = gc != null ? gc.currentWeapon : null;
                var sb = new StringBuilder();
                sb.Append(string.Format("replay end +{0:0.00}s: gun {1}", now - endedAt, gun != null ? gun.name : "none"));
                if (gun != null)
                {
                    sb.Append(" pos " + gun.transform.localPosition.ToString("F3"));
                    Transform holder = gun.transform.parent;
                    if (holder != null) sb.Append(" holder " + holder.name + " " + holder.localPosition.ToString("F3"));
                    Animator[] animators = gun.GetComponentsInChildren<Animator>();
                    if (animators.Length > 0)
                    {
                        Animator an = animators[0];
                        AnimatorStateInfo state = an.GetCurrentAnimatorStateInfo(0);
                        sb.Append(string.Format(" anim {0} state {1} t {2:0.00} speed {3:0.00}", an.name, state.shortNameHash, state.normalizedTime, an.speed));
                        if (an.layerCount > 1) sb.Append(string.Format(" layer1 {0:0.00}", an.GetLayerWeight(1)));
                    }
                }
                if (cc != null) sb.Append(" cam " + cc.transform.localPosition.ToString("F3"));
                sb.Append(string.Format(" walking {0} sliding {1} vel {2:0.0} gcOn {3} timescale {4:0.00} switched {5:0.0}s ago",
                    nm.walking, nm.sliding, nm.rb != null ? nm.rb.velocity.magnitude : 0f,
                    gc != null && gc.activated, Time.timeScale, now - switchedAt));
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception ex) { Plugin.Log.LogInfo("replay end: " + ex.Message); }
        }

        /// Their shot shown by the gun's own firing animation.
        static void Recoil()
        {
            try
            {
                GunControl gc = MonoSingleton<GunControl>.Instance;
                GameObject gun = gc != null ? gc.currentWeapon : null;
                if (gun == null) return;
                foreach (Animator an in gun.GetComponentsInChildren<Animator>())
                {
                    foreach (AnimatorControllerParameter par in an.parameters)
                    {
                        // The first trigger named Shoot or Fire on any animator of the gun is set,
                        // and no more.
                        if (par.type == AnimatorControllerParameterType.Trigger && (par.name == "Shoot" || par.name == "Fire"))
                        {
                            an.SetTrigger(par.name);
                            return;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The results screen shows the recorded run's stats instead of this session's.
        /// </summary>
        [HarmonyPatch(typeof(StatsManager), "SendInfo")]
        [HarmonyPrefix]
        static void ResultsBefore(StatsManager __instance)
        {
            if (!active || info == null || __instance == null) return;
            try
            {
                __instance.seconds = info.Seconds;
                __instance.kills = info.Kills;
                __instance.stylePoints = Mathf.RoundToInt(info.Style);
                __instance.restarts = info.Restarts;
                __instance.tookDamage = info.TookDamage;
                __instance.majorUsed = info.MajorUsed;
                __instance.secrets = info.SecretsFound;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("replay: couldn't show the run's results (" + ex.Message + ")"); }
        }

        /// <summary>
        /// V1 takes no damage while playing or loading.
        /// </summary>
        [HarmonyPatch(typeof(NewMovement), "GetHurt")]
        [HarmonyPrefix]
        static bool NoHurt() => !active && !pending;

        /// <summary>
        /// AudioListener.pause is touched only when the wanted state changes.
        /// </summary>
        static void ListenerPause(bool on)
        {
            if (on == listenerPaused) return;
            listenerPaused = on;
            AudioListener.pause = on;
        }

        /// <summary>
        /// The style HUD and every boss health bar are switched off while paused and on again
        /// after.
        /// </summary>
        static void StyleStill(bool on)
        {
            if (on == styleStill) return;
            styleStill = on;
            try
            {
                StyleHUD hud = MonoSingleton<StyleHUD>.Instance;
                if (hud != null) hud.enabled = !on;
                foreach (BossHealthBar bhb in UnityEngine.Object.FindObjectsOfType<BossHealthBar>()) bhb.enabled = !on;
            }
            catch { }
        }

        /// The loading screen, with the sound muted under it.
        static void Cover(bool on)
        {
            if (on == covered) return;
            covered = on;
            try
            {
                // Built once at sort order 30000, black with a label, neither catching clicks.
                if (cover == null)
                {
                    cover = Ui.Canvas("Torrara replay cover", 30000, true);
                    Ui.Picture(Ui.Fill(cover.transform, "Black", 0f), null, Color.black).raycastTarget = false;
                    Ui.Label(Ui.Fill(cover.transform, "Text", 0f), "LOADING REPLAY", 22f, Ui.Grey, TextAlignmentOptions.Center);
                    Ui.Refont(cover.transform);
                }
                cover.gameObject.SetActive(on);
                if (on)
                {
                    // A volume already near silent isn't saved, so the last real one comes back.
                    savedVolume = AudioListener.volume > 0.01f ? AudioListener.volume : savedVolume;
                    AudioListener.volume = 0f;
                }
                else AudioListener.volume = savedVolume;
            }
            catch { }
        }

        /// <summary>
        /// The game's restart is blocked during playback unless it's the replay's own or happens
        /// while quitting.
        /// </summary>
        [HarmonyPatch(typeof(StatsManager), "Restart")]
        [HarmonyPrefix]
        static bool RestartBefore() => !active || allowRestart || exiting;

        /// <summary>
        /// Applies, in order, every record up to time to; live false means skipping ahead.
        /// </summary>
        static void Feed(float to, bool live)
        {
            while (cursor < recs.Count && recs[cursor].T <= to) { Apply(recs[cursor], live); cursor++; }
        }

        /// <summary>
        /// Types whose latest record stands for the current state, kept in last.
        /// </summary>
        static bool Continuous(byte type) { return type == KillNet.PlayerState || type == EnemySync.Snapshot; }

        /// <summary>
        /// When skipping ahead, hits, voice, body moves and shots are dropped and continuous
        /// records only kept in last; authority, restarts and checkpoints always apply, and marks
        /// never do.
        /// </summary>
        static void Apply(Replay.Rec r, bool live)
        {
            if (r.Type == Replay.AuthorityEvent) // who holds the level, by their number
            {
                if (r.Data.Length >= 4) Room.ReplayAuthority = Fake + BitConverter.ToInt32(r.Data, 0);
                return;
            }
            if (r.Type == Replay.RestartEvent) { Restart(); return; }
            if (r.Type == Replay.CheckpointEvent) { if (r.Data.Length >= 4) Checkpoint(BitConverter.ToUInt32(r.Data, 0)); return; }
            if (r.Type == Replay.MarkEvent) return;
            if (r.Type == Replay.HitEvent)
            {
                if (live)
                {
                    try { using (var reader = new BinaryReader(new MemoryStream(r.Data))) EnemySync.ReplayHit(reader); }
                    catch (Exception ex) { Plugin.Log.LogWarning("replay: a hit at " + r.T.ToString("0.0") + " went wrong (" + ex.Message + ")"); }
                }
                return;
            }
            // Voice plays only live at normal speed.
            if (r.Type == Voice.VoiceMessage && (!live || Mathf.Abs(Speed - 1f) > 0.01f)) return;
            if (r.Type == V1Body.Moves || r.Type == Shots.Fired) { if (!live) return; }
            if (Continuous(r.Type)) { last[((long)r.From << 8) | r.Type] = r; if (!live) return; }
            Dispatch(r);
        }

        /// <summary>
        /// PlayerState and Moves records get the current unscaled time in their last four bytes. A
        /// still player state has bytes 12 to 23 cleared, where Tracks reads velocity; a still
        /// enemy snapshot, a count then 44-byte entries, has bytes 32 to 43 of each entry cleared.
        /// The data is cloned first, so recs is never changed.
        /// </summary>
        static void Dispatch(Replay.Rec r, bool still = false)
        {
            byte[] data = r.Data;
            // Stamped with our own time; held still, a pose goes without its velocity.
            if (r.Type == KillNet.PlayerState && data.Length >= 4)
            {
                data = (byte[])data.Clone();
                Buffer.BlockCopy(BitConverter.GetBytes(Time.unscaledTime), 0, data, data.Length - 4, 4);
                if (still && data.Length >= 24) Array.Clear(data, 12, 12);
            }
            else if (r.Type == V1Body.Moves && data.Length >= 9)
            {
                data = (byte[])data.Clone();
                Buffer.BlockCopy(BitConverter.GetBytes(Time.unscaledTime), 0, data, data.Length - 4, 4);
            }
            if (still && r.Type == EnemySync.Snapshot && data.Length >= 4)
            {
                data = (byte[])data.Clone();
                int count = BitConverter.ToInt32(data, 0);
                // The bound also stops at an entry cut short.
                for (int i = 0; i < count && 4 + i * 44 + 44 <= data.Length; i++)
                    Array.Clear(data, 4 + i * 44 + 32, 12);
            }
            try
            {
                // The sender's number is shifted by Fake, as with profiles.
                using (var rr = new BinaryReader(new MemoryStream(data)))
                    Host.Dispatch(Fake + r.From, r.Type, rr);
            }
            catch (Exception ex)
                { Plugin.Log.LogWarning("replay: message " + r.Type + " from " + r.From + " at " + r.T.ToString("0.0") + " went wrong (" + ex.Message + ")"); }
        }

        static void RunTo(float to)
        {
            Walk(clock, to); // the level's triggers along their path, before its messages
            Feed(to, false);
            clock = to;
            // The latest continuous records up to the new clock are then dispatched live, so
            // everyone shows at that moment.
            foreach (Replay.Rec r in last.Values) Dispatch(r);
        }

        /// Skipping ahead: the level's triggers along the watched player's path are
        /// entered and left as they were passed.
        static void Walk(float from, float to)
        {
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            // Skips under half a second, and going back, walk nothing.
            if (nm == null || nm.playerCollider == null || to - from < 0.5f || pov == int.MinValue) return;
            Collider body = nm.playerCollider;
            int entered = 0;
            inside.Clear();
            // The capsule, radius 0.5 from 0.6 to 2.4 above the feet, is tested every 0.15 s of
            // replay time; a 5-second skip takes about 34 steps. New triggers get OnTriggerEnter
            // with V1's collider, ones left get OnTriggerExit.
            for (float t = from; t <= to + 0.001f; t += 0.15f)
            {
                Pose p;
                if (!Sample(pov, Mathf.Min(t, to), out p)) continue;
                Vector3 bottom = p.Feet + Vector3.up * 0.6f;
                Vector3 top = p.Feet + Vector3.up * 2.4f;
                int n = Physics.OverlapCapsuleNonAlloc(bottom, top, 0.5f, hits, -1, QueryTriggerInteraction.Collide);
                var now = new HashSet<Collider>();
                for (int k = 0; k < n; k++)
                {
                    Collider c = hits[k];
                    if (c == null || !c.isTrigger || c == body || c.transform.IsChildOf(nm.transform)) continue;
                    now.Add(c);
                    if (!inside.Contains(c))
                    {
                        c.gameObject.SendMessage("OnTriggerEnter", body, SendMessageOptions.DontRequireReceiver);
                        entered++;
                    }
                }
                foreach (Collider c in inside)
                    if (c != null && !now.Contains(c))
                        c.gameObject.SendMessage("OnTriggerExit", body, SendMessageOptions.DontRequireReceiver);
                inside.Clear();
                inside.UnionWith(now);
            }
            inside.Clear();
            if (entered > 0)
                Plugin.Log.LogInfo(string.Format("replay: went through {0} of the level's triggers on the way to {1}", entered, Replay.Clock(to)));
        }

        /// <summary>
        /// The target is clamped and moved earlier by LoadingStart. Forward runs on from the
        /// current clock, under the cover when more than a second; backward reloads the level and
        /// starts over.
        /// </summary>
        static void Seek(float to)
        {
            to = Mathf.Clamp(to, 0f, length);
            to = LoadingStart(to);
            if (to < length - 0.05f) ended = false;
            if (to >= clock) { if (to - clock > 1f) { coverUntil = Time.unscaledTime + 0.3f; Cover(true); } RunTo(to); return; }
            Plugin.Log.LogInfo("replay: back to " + Replay.Clock(to) + " (the level again)");
            Load(to);
        }

        /// Their restart, done by the game's own restart.
        static void Restart()
        {
            // The flag lets RestartBefore pass the game's restart for this one call.
            allowRestart = true;
            try { MonoSingleton<StatsManager>.Instance?.Restart(); }
            catch (Exception ex) { Plugin.Log.LogWarning("replay: couldn't start the level again from its checkpoint (" + ex.Message + ")"); }
            finally { allowRestart = false; }
            EnemySync.ReplayRestarted();
        }

        /// <summary>
        /// Activates the first checkpoint in a loaded scene whose path id matches.
        /// </summary>
        static void Checkpoint(uint id)
        {
            try
            {
                foreach (CheckPoint cp in Resources.FindObjectsOfTypeAll<CheckPoint>())
                {
                    if (cp == null || !cp.gameObject.scene.IsValid()) continue;
                    if (EnemySync.PathId(cp.transform) != id) continue;
                    cp.ActivateCheckPoint();
                    return;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("replay: couldn't take the checkpoint (" + ex.Message + ")"); }
        }

        /// <summary>
        /// Skips changes under 0.001 and applies through the game's TimeController.
        /// </summary>
        static void SetTimeScale(float s)
        {
            if (Mathf.Abs(s - appliedScale) < 0.001f) return;
            appliedScale = s;
            try
            {
                TimeController tc = MonoSingleton<TimeController>.Instance;
                if (tc != null) { tc.timeScaleModifier = s; tc.RestoreTime(); }
            }
            catch { }
        }

        /// <summary>
        /// Pause, seek and speed need the lead; switching player and hiding the bar work for
        /// anyone. Nothing is read while typing or in the game's pause menu.
        /// </summary>
        static void Keys(bool gamePaused)
        {
            if (gamePaused || Typing.Active) return;
            Keyboard kb = Keyboard.current;
            if (kb == null) return;
            if (Leading && kb.spaceKey.wasPressedThisFrame) TogglePause();
            if (Leading && kb.leftArrowKey.wasPressedThisFrame) Seek(clock - 5f);
            if (Leading && kb.rightArrowKey.wasPressedThisFrame) Seek(clock + 5f);
            if (Leading && kb.upArrowKey.wasPressedThisFrame) speedAt = Mathf.Min(Speeds.Length - 1, speedAt + 1);
            if (Leading && kb.downArrowKey.wasPressedThisFrame) speedAt = Mathf.Max(0, speedAt - 1);
            if (kb.qKey.wasPressedThisFrame) NextPov(-1);
            if (kb.eKey.wasPressedThisFrame) NextPov(1);
            if (kb.hKey.wasPressedThisFrame && bar != null) barHidden = !barHidden;
        }

        /// <summary>
        /// Clears the UI selection only when it's inside the bar.
        /// </summary>
        static void Unselect()
        {
            try
            {
                EventSystem es = EventSystem.current;
                GameObject selected = es != null ? es.currentSelectedGameObject : null;
                if (selected != null && bar != null && selected.transform.IsChildOf(bar.transform))
                    es.SetSelectedGameObject(null);
            }
            catch { }
        }

        /// <summary>
        /// At the end, or paused at it, play starts over from 0 instead of unpausing.
        /// </summary>
        static void TogglePause()
        {
            if (!Leading) return;
            if (ended || (paused && clock >= length - 0.05f))
            {
                ended = false;
                paused = false;
                Seek(0f);
                return;
            }
            paused = !paused;
        }

        /// <summary>
        /// Steps through povs in either direction, wrapping, to the first player RemotePlayers can
        /// find a head for. After a full round without one, the last try is the current player.
        /// E.g. three players at index 2, stepping +1, try 0, 1, then 2.
        /// </summary>
        static void NextPov(int step)
        {
            if (povs.Count == 0) return;
            int at = Mathf.Max(0, povs.IndexOf(pov));
            for (int n = 1; n <= povs.Count; n++)
            {
                int id = povs[((at + step * n) % povs.Count + povs.Count) % povs.Count];
                Vector3 head;
                if (RemotePlayers.HeadOf(id, out head) || n == povs.Count)
                {
                    pov = id;
                    weaponWas = "";
                    slidingWas = dashingWas = false;
                    return;
                }
            }
        }

        /// V1 and the camera put where the watched player is and looks.
        public static void Place()
        {
            // Nothing moves before a pose is found, after the end, or while V1 is dead.
            if (!active || pov == int.MinValue || ended) return;
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            CameraController cc = MonoSingleton<CameraController>.Instance;
            if (nm == null || cc == null || nm.dead) return;
            Pose p;
            if (!Sample(pov, clock, out p)) return;
            RemotePlayers.HiddenId = pov;
            // V1 is placed 1.5 units above the recorded feet.
            Vector3 at = p.Feet + Vector3.up * 1.5f;
            nm.transform.position = at;
            if (nm.rb != null)
            {
                nm.rb.position = at;
                if (!nm.rb.isKinematic) nm.rb.velocity = paused ? Vector3.zero : p.Vel;
            }
            cc.rotationY = p.Yaw;
            // Pitch comes from the look's height: a look.y of 0.5 gives 30°, clamped to ±89°.
            cc.rotationX = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(p.Look.y, -1f, 1f)) * Mathf.Rad2Deg, -89f, 89f);
            cc.ApplyRotations(false);
            Vector3 flatVel = new Vector3(p.Vel.x, 0f, p.Vel.z);
            Vector3 flatLook = new Vector3(p.Look.x, 0f, p.Look.z);
            if (flatVel.sqrMagnitude > 1f) heading = flatVel.normalized;
            else if (flatLook.sqrMagnitude > 0.01f) heading = flatLook.normalized;
            // The slide glow goes 10 units ahead along heading, facing back.
            GameObject glow = nm.sliding ? slideParticle(nm) : null;
            if (glow != null)
            {
                glow.transform.position = at + heading * 10f;
                glow.transform.forward = -heading;
            }
        }

        /// <summary>
        /// Builds the bar on first use and updates it every frame. While the timeline is held, the
        /// fill and time follow the drag rather than the clock. Buttons that need the lead are
        /// greyed for followers.
        /// </summary>
        static void Bar()
        {
            if (bar == null) BuildBar();
            bar.gameObject.SetActive(!barHidden);
            if (barHidden) return;
            float at = length > 0f ? Mathf.Clamp01(clock / length) : 0f;
            if (timeline.Held >= 0f) at = timeline.Held;
            float width = Mathf.Max(1f, track.rect.width);
            fill.sizeDelta = new Vector2(at * width, 0f);
            handle.anchoredPosition = new Vector2(at * width, 0f);
            timeText.text = Replay.Clock(timeline.Held >= 0f ? at * length : clock) + " / " + Replay.Clock(length);
            pauseIcon.gameObject.SetActive(!paused && !ended);
            playIcon.gameObject.SetActive(paused || ended);
            speedButton.Set(string.Format("{0:0.##}X", Speed));
            moreButton.Set(more ? "▼" : "▲");
            morePanel.gameObject.SetActive(more);
            // The name sits above the strip, higher by 52 when the panel is open.
            nameRect.anchoredPosition = new Vector2(0f, 60f + (more ? 52f : 0f) + 6f);
            povName.text = pov != int.MinValue ? Typing.Escape(Profiles.NameOf(pov)) : "";
            povName.color = pov != int.MinValue ? Profiles.Of(pov).Color : Color.white;
            foreach (UiButton b in new[] { playButton, speedButton, back5, on5 })
            {
                if (b.Interactable != Leading)
                {
                    b.Interactable = Leading;
                    b.Refresh();
                }
            }
            togetherText.text = !together ? ""
                : Leading ? "WATCHING TOGETHER  ·  YOU LEAD"
                : "WATCHING TOGETHER  ·  " + Typing.Escape(Profiles.NameOf(controller).ToUpperInvariant()) + " LEADS";
        }

        /// <summary>
        /// A rounded panel stretched across the bottom, inset on both sides and lifted by y.
        /// </summary>
        static RectTransform Bottom(Transform parent, string name, float y, float h, Color back)
        {
            RectTransform r = Ui.Rect(parent, name, 0f, 0f, 10f, h);
            r.anchorMin = new Vector2(0f, 0f);
            r.anchorMax = new Vector2(1f, 0f);
            r.pivot = new Vector2(0.5f, 0f);
            r.offsetMin = new Vector2(Inset, Below + y);
            r.offsetMax = new Vector2(-Inset, Below + y + h);
            Ui.Picture(r, Ui.RoundBox, back).raycastTarget = true;
            return r;
        }

        /// <summary>
        /// Lays out the strip (play, speed, track with drag-to-seek, time, panel toggle), the name
        /// above it and the panel (key help, seek, player and exit buttons, together line). The
        /// canvas starts hidden; Bar shows it.
        /// </summary>
        static void BuildBar()
        {
            bar = Ui.Canvas("Torrara replay bar", 70, true);
            RectTransform root = (RectTransform)bar.transform;
            strip = Bottom(root, "Strip", 0f, StripH, new Color(0f, 0f, 0f, 0.78f));

            playButton = Ui.Button(strip, "", 14f, TogglePause, 16f, 9f, 34f, 34f, TextAlignmentOptions.Center, true, 2f);
            playButton.Bare = true;
            pauseIcon = Ui.Rect(playButton.transform, "Pause", 11f, 10f, 12f, 14f);
            Ui.Image(pauseIcon, null, Color.white, 0f, 0f, 4f, 14f).raycastTarget = false;
            Ui.Image(pauseIcon, null, Color.white, 8f, 0f, 4f, 14f).raycastTarget = false;
            playIcon = Ui.Rect(playButton.transform, "Play", 10f, 10f, 14f, 14f);
            RectTransform triangle = Ui.Fill(playIcon, "Triangle", 0f);
            triangle.pivot = new Vector2(0.5f, 0.5f);
            triangle.localEulerAngles = new Vector3(0f, 0f, 90f);
            Image tri = Ui.Picture(triangle, Ui.Triangle, Color.white);
            tri.raycastTarget = false;
            tri.preserveAspect = true;

            speedButton = Ui.Button(strip, "1X", 16f, () => speedAt = (speedAt + 1) % Speeds.Length,
                60f, 9f, 56f, 34f, TextAlignmentOptions.Center, true, 2f);
            speedButton.Bare = true;

            track = Ui.Rect(strip, "Track", 0f, 0f, 10f, 6f);
            track.anchorMin = new Vector2(0f, 0.5f);
            track.anchorMax = new Vector2(1f, 0.5f);
            track.pivot = new Vector2(0f, 0.5f);
            track.offsetMin = new Vector2(TrackLeft, -7f);
            track.offsetMax = new Vector2(-RightW, 7f);
            Ui.Picture(track, null, new Color(0.2f, 0.2f, 0.2f, 0.95f));
            fill = Ui.Rect(track, "Fill", 0f, 0f, 10f, TrackH);
            fill.anchorMin = new Vector2(0f, 0f);
            fill.anchorMax = new Vector2(0f, 1f);
            fill.pivot = new Vector2(0f, 0.5f);
            fill.anchoredPosition = Vector2.zero;
            Ui.Picture(fill, null, new Color(1f, 0.33f, 0.2f)).raycastTarget = false;
            handle = Ui.Rect(track, "Handle", 0f, 0f, 7f, 26f);
            handle.anchorMin = handle.anchorMax = new Vector2(0f, 0.5f);
            handle.pivot = new Vector2(0.5f, 0.5f);
            Ui.Picture(handle, null, Color.white).raycastTarget = false;
            RectTransform seek = Ui.Fill(track, "Seek", 0f);
            seek.offsetMin = new Vector2(0f, -14f);
            seek.offsetMax = new Vector2(0f, 14f);
            seek.SetAsFirstSibling();
            Ui.Picture(seek, null, new Color(0f, 0f, 0f, 0f)).raycastTarget = true;
            timeline = seek.gameObject.AddComponent<UiTimeline>();
            // Drag seeks only for the leader.
            timeline.Seek = f => { if (Leading) Seek(f * length); };

            RectTransform right = Ui.Rect(strip, "Right", 0f, 0f, RightW, StripH);
            right.anchorMin = right.anchorMax = new Vector2(1f, 1f);
            right.pivot = new Vector2(1f, 1f);
            right.anchoredPosition = Vector2.zero;
            timeText = Ui.Text(right, "", 16f, Color.white, TextAlignmentOptions.MidlineRight, 0f, 0f, 176f, StripH);
            moreButton = Ui.Button(right, "▲", 15f, () => more = !more, 190f, 9f, 34f, 34f, TextAlignmentOptions.Center, true, 2f);
            moreButton.Bare = true;

            nameRect = Ui.Rect(root, "Name", 0f, 0f, 600f, 24f);
            nameRect.anchorMin = nameRect.anchorMax = new Vector2(0.5f, 0f);
            nameRect.pivot = new Vector2(0.5f, 0f);
            povName = Ui.Label(nameRect, "", 15f, Color.white, TextAlignmentOptions.Center);

            morePanel = Bottom(root, "More", 56f, MoreH, new Color(0f, 0f, 0f, 0.65f));
            Ui.Text(morePanel, "SPACE: PAUSE  ·  ← →: 5 S  ·  ↑ ↓: SPEED  ·  Q / E: PLAYER  ·  H: HIDE", 11f, Ui.Grey,
                TextAlignmentOptions.MidlineLeft, Inset, 0f, 640f, MoreH);
            RectTransform buttons = Ui.Rect(morePanel, "Buttons", 0f, 0f, 362f, MoreH);
            buttons.anchorMin = buttons.anchorMax = new Vector2(0.5f, 0.5f);
            buttons.pivot = new Vector2(0.5f, 0.5f);
            buttons.anchoredPosition = Vector2.zero;
            const float by = 8f, bh = 30f;
            back5 = Ui.Button(buttons, "-5 S", 14f, () => Seek(clock - 5f), 0f, by, 70f, bh, TextAlignmentOptions.Center, true, 2.5f);
            on5 = Ui.Button(buttons, "+5 S", 14f, () => Seek(clock + 5f), 78f, by, 70f, bh, TextAlignmentOptions.Center, true, 2.5f);
            Ui.Button(buttons, "<", 15f, () => NextPov(-1), 168f, by, 34f, bh, TextAlignmentOptions.Center, true, 2.5f);
            Ui.Button(buttons, ">", 15f, () => NextPov(1), 208f, by, 34f, bh, TextAlignmentOptions.Center, true, 2.5f);
            UiButton exit = Ui.Button(buttons, "EXIT", 14f, () => Stop(true), 262f, by, 100f, bh, TextAlignmentOptions.Center, true, 2.5f);
            exit.Accent = TorraraPanel.KillRed;
            exit.Refresh();

            RectTransform togetherRect = Ui.Rect(morePanel, "Together", 0f, 0f, 420f, MoreH);
            togetherRect.anchorMin = togetherRect.anchorMax = new Vector2(1f, 1f);
            togetherRect.pivot = new Vector2(1f, 1f);
            togetherRect.anchoredPosition = new Vector2(-Inset, 0f);
            togetherText = Ui.Label(togetherRect, "", 12f, Ui.Grey, TextAlignmentOptions.MidlineRight);

            Ui.Refont(bar.transform);
            bar.gameObject.SetActive(false);
        }

        /// A picture of the run: their health over time, its marks and their kills.
        public static Texture2D Pulse(Replay.Info i, int w, int h, int strip = 0)
        {
            w = Mathf.Max(8, w);
            h = Mathf.Max(8, h);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[w * h];
            // The bottom strip pixels are kept out of the graph, which uses rows below top.
            int top = Mathf.Max(4, h - strip);
            float len = Mathf.Max(1f, i.Length);
            Color32 back = new Color32(14, 3, 2, 245);
            Color32 under = new Color32(70, 18, 11, 245);
            Color32 stripColor = new Color32(98, 21, 13, 250);
            float[] line = new float[w];
            // Health is averaged around a knot every 12 pixels, ±6 on each side, and blended
            // between knots. E.g. width 120 gives 12 knots.
            int knots = Mathf.CeilToInt(w / 12f) + 2;
            float[] avg = new float[knots];
            for (int k = 0; k < knots; k++)
            {
                float from = Mathf.Max(0f, k * 12f - 6f);
                float to = Mathf.Min((float)w, k * 12f + 6f);
                float sum = 0f;
                int n = 0;
                for (float x = from; x < to; x++, n++) sum += HpAt(i, x / w * len);
                avg[k] = n > 0 ? sum / n : HpAt(i, Mathf.Min(k * 12f, (float)w) / w * len);
            }
            for (int x = 0; x < w; x++)
            {
                int k = Mathf.Min((int)(x / 12f), knots - 2);
                float hp = Mathf.Lerp(avg[k], avg[k + 1], (x + 0.5f - k * 12f) / 12f);
                // Full health reaches 9 + (top − 15): with h = 64 and no strip, row 58; half
                // health row 33.5.
                line[x] = 9f + Mathf.Clamp01(hp / 100f) * (top - 15);
                for (int y = 0; y < h; y++)
                    px[y * w + x] = y >= top ? stripColor : y < line[x] ? under : back;
            }
            foreach (KeyValuePair<float, string> mark in Replays.Marks(i))
            {
                int x = Mathf.Clamp((int)(mark.Key / len * w), 0, w - 1);
                // Marks starting CP, and ARENA, are drawn dim; others bright.
                bool bright = !mark.Value.StartsWith("CP", StringComparison.Ordinal) && mark.Value != "ARENA";
                for (int y = 0; y < h; y++)
                    px[y * w + x] = y >= top ? new Color32(40, 8, 5, 255)
                        : bright ? new Color32(255, 200, 60, 255) : new Color32(120, 92, 86, 255);
            }
            Color32 lineColor = new Color32(255, 88, 58, 255);
            // The line is drawn between each column's and the last one's height, blended where a
            // pixel is under 1.6 from the segment.
            for (int x = 0; x < w; x++)
            {
                float a = x > 0 ? line[x - 1] : line[0];
                float b = line[x];
                int lo = Mathf.Max(0, (int)Mathf.Floor(Mathf.Min(a, b) - 2f));
                int hi = Mathf.Min(top - 1, (int)Mathf.Ceil(Mathf.Max(a, b) + 2f));
                for (int y = lo; y <= hi; y++)
                {
                    float dist = DistanceToSegment(new Vector2(x + 0.5f, y + 0.5f), new Vector2(x - 0.5f, a), new Vector2(x + 0.5f, b));
                    float amount = Mathf.Clamp01(1.6f - dist);
                    if (amount > 0f) px[y * w + x] = Color32.Lerp(px[y * w + x], lineColor, amount);
                }
            }
            foreach (float kill in i.KillTimes)
            {
                // Each kill is a small white diamond around row 4, kept 3 pixels from the edges.
                int x = Mathf.Clamp((int)(kill / len * w), 3, w - 4);
                for (int dx = -2; dx <= 2; dx++)
                    for (int dy = -2; dy <= 2; dy++)
                        if (Mathf.Abs(dx) + Mathf.Abs(dy) <= 2)
                            px[(4 + dy) * w + x + dx] = new Color32(255, 255, 255, 255);
            }
            // Rounded corners.
            float cx = w / 2f, cy = h / 2f;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Within 14 pixels of a corner, alpha fades with the distance beyond a
                    // 14-pixel radius.
                    float dx = Mathf.Abs(x + 0.5f - cx) - (cx - 14f);
                    float dy = Mathf.Abs(y + 0.5f - cy) - (cy - 14f);
                    if (dx <= 0f || dy <= 0f) continue;
                    float edge = Mathf.Sqrt(dx * dx + dy * dy) - 14f;
                    Color32 c = px[y * w + x];
                    c.a = (byte)(c.a * Mathf.Clamp01(0.5f - edge));
                    px[y * w + x] = c;
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Health samples are four a second, blended between neighbours; without any, 100.
        /// </summary>
        static float HpAt(Replay.Info i, float t)
        {
            int n = i.Hp.Length;
            if (n == 0) return 100f;
            float at = Mathf.Clamp(t * 4f, 0f, n - 1);
            int k = Mathf.Min((int)at, n - 1);
            return Mathf.Lerp(i.Hp[k], i.Hp[Mathf.Min(k + 1, n - 1)], at - k);
        }

        /// <summary>
        /// Distance from p to the nearest point of segment ab; a zero-length segment gives the
        /// distance to a.
        /// </summary>
        static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float k = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
            return (p - (a + ab * k)).magnitude;
        }

        /// <summary>
        /// True when someone besides this player is in the party.
        /// </summary>
        static bool OthersInParty()
        {
            foreach (Party.Member m in Party.Members)
                if (m.Id != Room.MyId) return true;
            return false;
        }

        static bool InParty(int id)
        {
            foreach (Party.Member m in Party.Members)
                if (m.Id == id) return true;
            return false;
        }

        /// The replay's files offered to the party, sent to whoever asks for them.
        static void Offer(Replay.Info i)
        {
            try
            {
                byte[] meta = File.ReadAllBytes(i.Meta);
                byte[] kcr = File.ReadAllBytes(i.File);
                byte[] png = File.Exists(i.Picture) ? File.ReadAllBytes(i.Picture) : new byte[0];
                // The three files go one after another in one buffer; the announced lengths tell
                // the receiver where to split.
                offered = new byte[meta.Length + kcr.Length + png.Length];
                Buffer.BlockCopy(meta, 0, offered, 0, meta.Length);
                Buffer.BlockCopy(kcr, 0, offered, meta.Length, kcr.Length);
                Buffer.BlockCopy(png, 0, offered, meta.Length + kcr.Length, png.Length);
                offeredKey = i.Key;
                offeredMeta = meta.Length;
                offeredKcr = kcr.Length;
                offeredPng = png.Length;
                // A new offer drops any sends still running for an older one.
                sends.Clear();
                KillNet.Send(OfferMessage, KillNet.ToEveryone, w =>
                {
                    w.Write(offeredKey);
                    w.Write(i.Level ?? "");
                    w.Write(offeredMeta);
                    w.Write(offeredKcr);
                    w.Write(offeredPng);
                }, 0);
                PartyChat.Event("WATCHING A REPLAY WITH THE PARTY");
                Plugin.Log.LogInfo(string.Format("replay: offered {0} to the party ({1} KB)", offeredKey, offered.Length / 1024));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("replay: couldn't offer it to the party (" + ex.Message + ")"); }
        }

        /// <summary>
        /// Twelve times a second each receiver gets up to 24,000 more bytes; one done is removed.
        /// E.g. a 1 MB offer takes 44 chunks, under four seconds.
        /// </summary>
        static void Sending()
        {
            if (sends.Count == 0 || Time.unscaledTime < sendAt) return;
            sendAt = Time.unscaledTime + 1f / 12f;
            for (int k = sends.Count - 1; k >= 0; k--)
            {
                Outgoing s = sends[k];
                int n = Math.Min(24000, offered.Length - s.At);
                if (n <= 0)
                {
                    sends.RemoveAt(k);
                    continue;
                }
                int at = s.At;
                KillNet.Send(ChunkMessage, KillNet.ToPlayer, w =>
                {
                    w.Write(offeredKey);
                    w.Write(at);
                    w.Write((ushort)n);
                    w.Write(offered, at, n);
                }, s.To);
                s.At += n;
            }
        }

        /// <summary>
        /// The clock is copied before the send, so the message carries its value at this moment.
        /// </summary>
        static void SendControl(bool ended)
        {
            controlSentAt = Time.unscaledTime;
            string key = info != null ? info.Key : "";
            float at = clock;
            KillNet.Send(ControlMessage, KillNet.ToEveryone, w =>
            {
                w.Write(key);
                w.Write(at);
                w.Write((byte)speedAt);
                w.Write(paused);
                w.Write(ended);
            }, 0);
        }

        /// <summary>
        /// All fields are read before any check, so the reader is consumed either way.
        /// </summary>
        public static void Handle(int from, byte type, BinaryReader r)
        {
            switch (type)
            {
                case OfferMessage:
                {
                    string key = r.ReadString();
                    string level = r.ReadString();
                    int meta = r.ReadInt32();
                    int kcr = r.ReadInt32();
                    int png = r.ReadInt32();
                    // Offers from ourselves or from outside the party are ignored.
                    if (from == Room.MyId || !InParty(from)) return;
                    if (!SafeKey(key) || meta <= 0 || kcr <= 0 || png < 0 || (long)meta + kcr + png > MaxShared)
                    {
                        Plugin.Log.LogWarning(string.Format("replay: {0} offered a replay that can't be one ({1} letters, {2} bytes); not taken",
                            Profiles.NameOf(from), key.Length, (long)meta + kcr + png));
                        return;
                    }
                    // Joining needs the main menu; otherwise only a chat line tells how.
                    if (!InMenu())
                    {
                        PartyChat.System(Typing.Escape(Profiles.NameOf(from)) + " is watching a replay with the party ("
                            + Typing.Escape(level) + "): back in the menu to join.");
                        return;
                    }
                    // A replay already kept under that key is followed at once without
                    // downloading.
                    Replay.Info have = Replay.Find(key);
                    if (have != null)
                    {
                        Follow(have, from);
                        return;
                    }
                    // The buffer is sized to the announced lengths and the files asked for from
                    // the one who offered.
                    incoming = new byte[meta + kcr + png];
                    incomingKey = key;
                    incomingLevel = level;
                    incomingFrom = from;
                    incomingMeta = meta;
                    incomingKcr = kcr;
                    incomingPng = png;
                    incomingGot = 0;
                    KillNet.Send(WantMessage, KillNet.ToPlayer, w => w.Write(key), from);
                    PartyChat.Event("GETTING " + Typing.Escape(Profiles.NameOf(from).ToUpperInvariant()) + "'S REPLAY...");
                    return;
                }
                case WantMessage:
                {
                    // Sending starts only for the current offer and once per receiver.
                    if (r.ReadString() == offeredKey && offered.Length != 0 && sends.Find(s => s.To == from) == null)
                    {
                        sends.Add(new Outgoing { To = from });
                        Plugin.Log.LogInfo("replay: sending it to " + Profiles.NameOf(from));
                    }
                    return;
                }
                case ChunkMessage:
                {
                    string key = r.ReadString();
                    int at = r.ReadInt32();
                    int n = r.ReadUInt16();
                    byte[] bytes = r.ReadBytes(n);
                    // Chunks for another key or sender, or outside the buffer, are ignored.
                    if (incoming == null || key != incomingKey || from != incomingFrom || at < 0 || at + n > incoming.Length) return;
                    Buffer.BlockCopy(bytes, 0, incoming, at, n);
                    incomingGot += n;
                    if (incomingGot >= incoming.Length) Received();
                    return;
                }
                case ControlMessage:
                {
                    string key = r.ReadString();
                    float at = r.ReadSingle();
                    int speed = r.ReadByte();
                    bool wasPaused = r.ReadBoolean();
                    bool stopped = r.ReadBoolean();
                    // Only the current leader's messages about this replay count, and only while
                    // playing or loading.
                    if (from != controller || info == null || key != info.Key || (!active && !pending)) return;
                    if (stopped)
                    {
                        controller = int.MinValue;
                        together = false;
                        PartyChat.System(Typing.Escape(Profiles.NameOf(from)) + " stopped watching: the replay's yours now.");
                        return;
                    }
                    speedAt = Mathf.Clamp(speed, 0, Speeds.Length - 1);
                    paused = wasPaused;
                    // A follower more than a second off seeks; while loading, the time is kept for
                    // Arriving.
                    if (active && Mathf.Abs(at - clock) > 1f)
                    {
                        Seek(at);
                        return;
                    }
                    if (pending) seekTo = at;
                    return;
                }
            }
        }

        /// A key that can only name a file in the replay folder.
        static bool SafeKey(string key)
        {
            return !string.IsNullOrEmpty(key) && key.Length <= 120 && key.Trim() == key
                && !key.StartsWith(".", StringComparison.Ordinal)
                && key.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && key.IndexOf("..", StringComparison.Ordinal) < 0
                && Path.GetFileName(key) == key;
        }

        /// <summary>
        /// True when the options manager reports the main menu.
        /// </summary>
        static bool InMenu()
        {
            OptionsManager om = MonoSingleton<OptionsManager>.Instance;
            return om != null && om.mainMenu;
        }

        /// <summary>
        /// The files are written under the key in the replay folder, then looked up again, and
        /// followed only if still in the menu.
        /// </summary>
        static void Received()
        {
            try
            {
                Directory.CreateDirectory(Replay.Folder);
                string path = Path.Combine(Replay.Folder, incomingKey);
                File.WriteAllBytes(path + ".kcr", Slice(incoming, incomingMeta, incomingKcr));
                if (incomingPng > 0) File.WriteAllBytes(path + ".png", Slice(incoming, incomingMeta + incomingKcr, incomingPng));
                File.WriteAllBytes(path + ".json", Slice(incoming, 0, incomingMeta));
                Plugin.Log.LogInfo("replay: got " + incomingKey + " from " + Profiles.NameOf(incomingFrom));
                Replay.Info got = Replay.Find(incomingKey);
                incoming = null;
                if (got != null && InMenu()) Follow(got, incomingFrom);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("replay: couldn't keep the replay sent (" + ex.Message + ")"); }
        }

        /// <summary>
        /// Copies n bytes starting at at into a new array.
        /// </summary>
        static byte[] Slice(byte[] from, int at, int n)
        {
            byte[] part = new byte[n];
            Buffer.BlockCopy(from, at, part, 0, n);
            return part;
        }

        /// <summary>
        /// The lead is set only if Play got as far as loading the level.
        /// </summary>
        static void Follow(Replay.Info i, int lead)
        {
            Replays.CloseQuietly();
            Play(i, false);
            if (pending)
            {
                controller = lead;
                together = true;
                PartyChat.Event("WATCHING " + Typing.Escape(Profiles.NameOf(lead).ToUpperInvariant()) + "'S REPLAY TOGETHER");
            }
        }
    }
}
