using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace Torrara;

/// <summary>
/// When a player dies in a shared room, they spectate their living mates. Guns stay away
/// while they watch. They come back at the checkpoint a mate reaches, or earlier if somebody
/// revives them (revives can be turned off in the config).
///
/// The camera orbits the watched player's head, sphere-cast so it doesn't slip through
/// walls, or it looks through the watched player's eyes.
/// </summary>
[HarmonyPatch]
internal static class Spectate
{
    public const byte CheckpointMessage = 36;
    public const byte ReviveMessage = 37;
    public const byte LetInMessage = 38;
    private const float Orbit = 7f;
    private const float ReviveRange = 5f;
    /// <summary>What a third-person camera shouldn't go through.</summary>
    private const int CameraBlockers = 0x05000100;

    public static bool Active { get; private set; }
    /// <summary>
    /// int.MinValue means nobody, here and in the other player ids.
    /// </summary>
    private static int target = int.MinValue;
    private static float yaw, pitch = 15f;
    private static float startedAt;
    private static bool watching;
    // Set while we take a checkpoint ourselves, so Reached doesn't tell the party about it.
    private static bool suppress;
    private static bool heardCheckpoint;
    private static Vector3 lastCheckpoint;
    public static bool IsWatching => Active && watching;
    /// <summary>Revives can be turned off in the config. A Mino Round makes its own rules:
    /// out means out. A watcher isn't down: Handle ignores a revive while watching.</summary>
    public static bool Revivable => Active && !watching && Plugin.Revive.Value && !MinosMode.Round;

    private static float noOneSince = -1f;
    /// <summary>A player to watch once their level has loaded (see WatchFromMenu).</summary>
    private static int pendingWatch = int.MinValue;
    private static string pendingScene = "";
    private static string lastScene = "";
    private static float arrivedAt = -1f;

    /// <summary>The player who is reviving us. They are forgotten 0.8 s after their last
    /// message, so letting go mid-revive isn't a hard reset.</summary>
    private static int reviver = int.MinValue;
    private static float revived;
    private static float revivedAt = -100f;
    /// <summary>
    /// Seconds held so far for each downed peer in range.
    /// </summary>
    private static readonly Dictionary<int, float> reviving = new();
    private static int shownReviving = int.MinValue;
    private static float shownRevivingProgress;
    private static float reviveSentAt;

    internal static void BeginFor(NewMovement nm)
    {
        // Never restarts a spectate already running, and never starts one with nobody to watch.
        if (!Active && Alive().Count > 0) Begin(nm);
    }

    internal static void ReviveAt(Vector3 at, float facing) => Revive(at, facing, false);

    private static void Begin(NewMovement nm)
    {
        Active = true;
        startedAt = Time.unscaledTime;
        // Where V1 went down. A revive and a cleared wave bring him back here.
        downAt = nm.transform.position;
        noOneSince = -1;
        reviver = int.MinValue;
        revived = 0;
        // The death screen would sit over the camera.
        if (nm.deathSequence != null) nm.deathSequence.gameObject.SetActive(false);
        var all = Alive();
        target = all.Count > 0 ? all[0] : int.MinValue;
        var cc = MonoSingleton<CameraController>.Instance;
        if (cc != null) yaw = cc.transform.eulerAngles.y;
        if (watching)
        {
            // Watching from the level picker: the player they picked, from their first frame.
            target = pendingWatch;
            pendingWatch = int.MinValue;
            Plugin.Log.LogInfo($"spectate: watching {Profiles.NameOf(target)} from the start (Esc, JOIN, to play)");
        }
        else if (Sandbox)
        {
            // Here respawn is one key away (R).
            Plugin.Log.LogInfo($"spectate: V1 down in the sandbox, watching {Profiles.NameOf(target)} (R respawns)");
            PartyChat.System($"You died: press R to respawn{(Plugin.Revive.Value ? ", or wait for a revive." : ".")}");
        }
        else
        {
            Plugin.Log.LogInfo($"spectate: V1 down, watching {Profiles.NameOf(target)} until a checkpoint{(Plugin.Revive.Value ? " (or a revive)" : "")}");
            PartyChat.System($"You died: spectating until someone reaches a checkpoint{(Plugin.Revive.Value ? " (or revives you)." : ".")}");
        }
    }

    private static bool Sandbox => SceneHelper.CurrentScene == "uk_construct";

    // R straight from the keyboard, and not while typing.
    private static bool RPressed()
    {
        var k = Keyboard.current;
        return k != null && k.rKey.wasPressedThisFrame && !Typing.Active;
    }

    // Set while the pause menu's checkpoint restart runs. That restart always goes through.
    private static bool menuRestart;

    [HarmonyPatch(typeof(OptionsManager), nameof(OptionsManager.RestartCheckpoint))]
    [HarmonyPrefix]
    static void MenuRestartBefore() => menuRestart = true;
    /// <summary>
    /// A finalizer runs even if RestartCheckpoint throws, so menuRestart can't stay set and let
    /// later restarts through.
    /// </summary>
    [HarmonyPatch(typeof(OptionsManager), nameof(OptionsManager.RestartCheckpoint))]
    [HarmonyFinalizer]
    static void MenuRestartAfter() => menuRestart = false;

    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.Restart))]
    [HarmonyPrefix]
    static bool RestartBefore()
    {
        var sandbox = Active && !menuRestart && Sandbox && !watching && RPressed();
        // Returning false skips the game's restart. While spectating, only the pause menu's
        // checkpoint restart and R in the sandbox get through. Everything else, R outside the
        // sandbox included, is held back.
        if (Active && !menuRestart && !sandbox) return false;
        if (Active)
        {
            Plugin.Log.LogInfo(sandbox ? "spectate: respawning (the sandbox, R)" : "spectate: respawning at the checkpoint (pause menu)");
            Stop();
        }
        return true;
    }

    // Death happens in GetHurt. __state is "dead already", so only the hit that kills starts a
    // spectate.
    [HarmonyPatch(typeof(NewMovement), nameof(NewMovement.GetHurt))]
    [HarmonyPrefix]
    static void HurtBefore(NewMovement __instance, out bool __state)
        => __state = __instance != null && __instance.dead;

    [HarmonyPatch(typeof(NewMovement), nameof(NewMovement.GetHurt))]
    [HarmonyPostfix]
    static void HurtAfter(NewMovement __instance, bool __state)
    {
        try
        {
            // Not during a replay, and not twice.
            if (__state || __instance == null || !__instance.dead
                || ReplayPlayer.Active || ReplayPlayer.Pending) return;
            // A Mino Round has its own rule for a death (see MinosMode.LocalDied).
            if (MinosMode.Round) { MinosMode.LocalDied(__instance); return; }
            // Cybergrind: spectate only while somebody in the room is still up.
            if (__instance.endlessMode)
            {
                if (CyberWaiting()) Begin(__instance);
                return;
            }
            // A watcher's death goes back to spectating.
            if (watching) { Begin(__instance); return; }
            // Outside Cybergrind and Mino Rounds, spectating needs the config on, a shared room
            // and somebody alive here.
            if (!Plugin.SpectateOnDeath.Value || !Room.Shared || Alive().Count == 0) return;
            Begin(__instance);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"spectate: couldn't start ({e.Message})"); }
    }

    /// <summary>Guns and fist away while spectating.</summary>
    private static void NoGuns()
    {
        try
        {
            var gc = MonoSingleton<GunControl>.Instance;
            if (gc != null)
            {
                if (gc.currentWeapon != null && gc.currentWeapon.activeSelf) gc.currentWeapon.SetActive(false);
                gc.activated = false;
            }
            var fc = MonoSingleton<FistControl>.Instance;
            if (fc != null && fc.activated) fc.NoFist();
        }
        catch { }
    }

    private static void GunsBack()
    {
        try
        {
            var nm = MonoSingleton<NewMovement>.Instance;
            // A dead V1 gets no guns back.
            if (nm == null || nm.dead) return;
            var gc = MonoSingleton<GunControl>.Instance;
            if (gc != null)
            {
                gc.activated = true;
                if (gc.currentWeapon != null && !gc.currentWeapon.activeSelf) gc.currentWeapon.SetActive(true);
            }
            MonoSingleton<FistControl>.Instance?.YesFist();
        }
        catch { }
    }

    /// <summary>Whether a Cybergrind death is spectated: in a shared room, with somebody
    /// still alive.</summary>
    public static bool CyberWaiting()
    {
        var nm = MonoSingleton<NewMovement>.Instance;
        return nm != null && nm.endlessMode && Plugin.SpectateOnDeath.Value && Room.Shared && Alive().Count > 0;
    }

    /// <summary>The wave was cleared while we were down. We come back in beside the player
    /// we were watching, or where we went down.</summary>
    public static void WaveCleared()
    {
        var nm = MonoSingleton<NewMovement>.Instance;
        if (!Active || watching || nm == null || !nm.endlessMode) return;
        // Half a unit up, so V1 doesn't come back inside the floor.
        var at = downAt + Vector3.up * 0.5f;
        if (target != int.MinValue && RemotePlayers.HeadOf(target, out var head))
            at = head - Vector3.up * (1.6f * Coords.U) + Vector3.up * 0.5f;
        Plugin.Log.LogInfo("spectate: the wave's cleared: back in");
        PartyChat.System("Wave cleared: you're back in.");
        Revive(at, yaw);
    }

    private static void Stop()
    {
        // Only a spectate that was running hands the guns back.
        if (Active) GunsBack();
        Active = false;
        watching = false;
        RemotePlayers.HiddenId = int.MinValue;
        target = int.MinValue;
        reviver = int.MinValue;
        revived = 0;
    }

    private static List<int> Alive()
    {
        var alive = new List<int>();
        foreach (var id in Room.Peers)
        {
            var p = Profiles.Of(id);
            // Alive, and in this scene.
            if (p.Fresh && p.State == Profiles.StatePlaying && p.Scene == SceneHelper.CurrentScene
                && !MinosMode.IsMinos(id))
                alive.Add(id);
        }
        return alive;
    }

    public static void Frame(bool inLevel, bool paused)
    {
        var nm = !inLevel ? null : MonoSingleton<NewMovement>.Instance;
        // V1 up again, gone, or out of a level ends the spectate, whatever brought him back.
        if (Active && (nm == null || !nm.dead || !inLevel)) Stop();
        // Leaving the level or changing scene forgets the heard checkpoint.
        if (!inLevel || (SceneHelper.CurrentScene ?? "") != lastScene)
        {
            lastScene = inLevel ? SceneHelper.CurrentScene ?? "" : "";
            // A checkpoint the party reached belongs to the scene where we heard about it.
            heardCheckpoint = false;
        }
        Arriving(nm, inLevel);
        Menu(inLevel);
        if (Active)
        {
            Watching(nm, paused);
        }
        else
        {
            // Alive and playing: revive whoever is down nearby.
            if (nm != null && !nm.dead && inLevel && !paused) Reviving(nm);
            else reviving.Clear();
        }
        Draw(inLevel, paused);
    }

    /// <summary>Watching a player from the level picker: their level is loaded, and once it
    /// is up, V1 is put down so that the spectate follows them. Leaving ends it.</summary>
    public static void WatchFromMenu(int id, string scene)
    {
        if (!Party.IsLevel(scene)) return;
        pendingWatch = id;
        pendingScene = scene;
        pendingAt = Time.unscaledTime;
        arrivedAt = -1;
        Plugin.Log.LogInfo($"spectate: going to {scene} to watch {Profiles.NameOf(id)}");
        Party.LoadQuiet(scene);
    }

    private static float pendingAt;

    private static void Arriving(NewMovement nm, bool inLevel)
    {
        if (pendingWatch == int.MinValue) return;
        // A load that never happened: stop waiting after 90 seconds.
        if (Time.unscaledTime - pendingAt > 90f) { pendingWatch = int.MinValue; return; }
        if (!inLevel || nm == null || SceneHelper.CurrentScene != pendingScene || Active) return;
        // watching has to be true before the GetHurt below, so that HurtAfter takes its watcher
        // path into Begin and Begin picks pendingWatch as the target.
        watching = true;
        if (nm.dead) { Begin(nm); return; }
        // Let the scene settle for a moment first.
        if (arrivedAt < 0) arrivedAt = Time.unscaledTime;
        // Reset while waiting, so watching is only left true once a spectate has actually begun.
        if (Time.unscaledTime - arrivedAt < 0.3f) { watching = false; return; }
        // Put V1 down: the spectate follows from the death.
        try { nm.GetHurt(100000, false, 0, false, false, 0.35f, true); }
        catch (Exception e) { Plugin.Log.LogWarning($"spectate: couldn't put V1 down to watch ({e.Message})"); }
        if (!Active)
        {
            watching = false;
            // V1 stayed up: after five seconds, give up on watching.
            if (inLevel && nm.activated && Time.unscaledTime - arrivedAt > 5f)
            {
                Plugin.Log.LogWarning("spectate: couldn't put V1 down to watch");
                pendingWatch = int.MinValue;
            }
        }
    }

    private static void Menu(bool inLevel)
    {
        // A watcher gets the pause menu's JOIN (play beside the watched player) and stop.
        PauseButtons.Spectating(Active && watching && inLevel, Join, StopSpectating);
        PauseButtons.Joinable(!Versus.On);
    }

    /// <summary>V1 joins the player he was watching, without a reload: the level is already
    /// loaded, and he stands up where they are, facing their way.</summary>
    private static void Join()
    {
        if (!Active || !watching || Versus.On) return;
        if (target == int.MinValue || !RemotePlayers.HeadOf(target, out var head))
        {
            PartyChat.System("Nobody to join by right now.");
            return;
        }
        var at = head - Vector3.up * (1.6f * Coords.U); // head height back to feet level
        var facing = 0f;
        if (RemotePlayers.LookOf(target, out var look))
        {
            var flat = new Vector3(look.x, 0, look.z);
            // Looking almost straight up or down leaves no flat direction, so this faces forward.
            facing = Quaternion.LookRotation(flat.sqrMagnitude > 1e-3f ? flat : Vector3.forward, Vector3.up).eulerAngles.y;
        }
        Plugin.Log.LogInfo($"spectate: joining, by {Profiles.NameOf(target)}");
        PartyChat.System($"You joined, by {Typing.Escape(Profiles.NameOf(target))}.");
        // The checkpoint the party last reached here becomes ours too.
        var hadCheckpoint = heardCheckpoint;
        var cpAt = lastCheckpoint;
        Revive(at + Vector3.up * 0.5f, facing);
        if (hadCheckpoint) TakeCheckpoint(cpAt);
        try { MonoSingleton<OptionsManager>.Instance?.UnPause(); } catch { }
    }

    /// <summary>Done spectating. A watcher goes back to the menu. Everyone else restarts at
    /// their checkpoint.</summary>
    private static void StopSpectating()
    {
        if (!Active) return;
        var om = MonoSingleton<OptionsManager>.Instance;
        try
        {
            if (watching)
            {
                Plugin.Log.LogInfo("spectate: stopped watching (back to the menu)");
                Stop();
                om?.QuitMission();
                return;
            }
            Plugin.Log.LogInfo("spectate: stopped (back at the checkpoint)");
            om?.RestartCheckpoint();
        }
        catch (Exception e) { Plugin.Log.LogWarning($"spectate: couldn't stop ({e.Message})"); }
    }

    private static void Watching(NewMovement nm, bool paused)
    {
        var alive = Alive();
        if (alive.Count == 0)
        {
            if (noOneSince < 0) noOneSince = Time.unscaledTime;
            // A watcher's scene load isn't "nobody alive": give it time.
            if (watching && Time.unscaledTime - startedAt < 8f) return;
            // Nobody alive for 1.5 s in a row: a short gap in the list doesn't end the spectate.
            if (Time.unscaledTime - noOneSince > 1.5f)
            {
                Plugin.Log.LogInfo("spectate: nobody left alive here: ULTRAKILL's death screen");
                if (nm.endlessMode)
                {
                    // Everyone's down: the run's over.
                    Stop();
                    PartyChat.System("Nobody's left: the run's over.");
                    Cybergrind.GameOver();
                    return;
                }
                PartyChat.System(watching ? "Nobody's playing here any more: the level's yours." : "Nobody's left alive: back to your checkpoint.");
                Stop();
                // The game's own death screen.
                if (nm.deathSequence != null)
                {
                    // Turns back on the death screen that Begin hid.
                    nm.deathSequence.gameObject.SetActive(true);
                    nm.deathSequence.EndSequence();
                }
            }
            return;
        }
        noOneSince = -1;
        if (!alive.Contains(target)) target = alive[0];
        // Mouse drags the orbit; a click steps to the next living player.
        var mouse = Mouse.current;
        if (mouse != null && !paused && !Typing.Active)
        {
            var step = mouse.leftButton.wasPressedThisFrame ? 1 : mouse.rightButton.wasPressedThisFrame ? -1 : 0;
            if (step != 0 && alive.Count > 1)
            {
                var i = alive.IndexOf(target);
                target = alive[((i + step) % alive.Count + alive.Count) % alive.Count];
            }
            var d = mouse.delta.ReadValue();
            yaw += d.x * 0.12f;
            pitch = Mathf.Clamp(pitch - d.y * 0.12f, -60f, 80f);
        }
        // F: their eyes <-> behind them (options: off forever).
        var kb = Keyboard.current;
        if (kb != null && !paused && !Typing.Active && kb.fKey.wasPressedThisFrame
            && Plugin.SpectateThirdPerson.Value)
            behind = !behind;
        // Third person off in the options forces their eyes, even if F was pressed before.
        if (!Plugin.SpectateThirdPerson.Value) behind = false;
        NoGuns();
        // No revive message for 0.8 s: the reviver is forgotten and the bar goes back to zero.
        if (reviver != int.MinValue && Time.unscaledTime - revivedAt > 0.8f) { reviver = int.MinValue; revived = 0; }
    }

    private static bool behind;
    private static Vector3 downAt;

    /// <summary>The spectate camera. It looks through the target's eyes, with their model
    /// hidden, or it orbits their head and is pulled in by any wall in the line.</summary>
    public static void Place()
    {
        if (!Active || target == int.MinValue) return;
        var cc = MonoSingleton<CameraController>.Instance;
        if (cc == null || !RemotePlayers.HeadOf(target, out var head))
        {
            RemotePlayers.HiddenId = int.MinValue;
            return;
        }
        // Their eyes only while their look is known. Otherwise this falls through to the orbit.
        if (!behind && RemotePlayers.StateOf(target, out _, out _, out var look, out _, out _, out _, out _))
        {
            // Their own model is hidden, or it would fill the first-person view.
            RemotePlayers.HiddenId = target;
            cc.transform.position = head;
            cc.transform.rotation = Quaternion.LookRotation(look, Vector3.up);
            return;
        }
        RemotePlayers.HiddenId = int.MinValue;
        var orbit = Quaternion.Euler(pitch, yaw, 0);
        // Back, turned by the orbit, places the camera behind the head. Positive pitch raises it,
        // and the camera keeps the orbit rotation so it faces the head.
        var dir = orbit * Vector3.back;
        var pos = head + dir * Orbit;
        // The sphere-cast stops 0.2 short of what it hits, and never closer than 0.5 to the head.
        // A wall at 3 puts the camera at 2.8, and one at 0.4 puts it at 0.5.
        if (Physics.SphereCast(head, 0.3f, dir, out var hit, Orbit, CameraBlockers, QueryTriggerInteraction.Ignore))
            pos = head + dir * Mathf.Max(0.5f, hit.distance - 0.2f);
        cc.transform.position = pos;
        cc.transform.rotation = orbit;
    }

    /// <summary>Standing near someone who is down in this level revives them. The progress
    /// is sent to them as it fills.</summary>
    private static void Reviving(NewMovement nm)
    {
        // A Mino Round's out means out.
        if (MinosMode.Round) return;
        // Seconds to hold, clamped to 1..10. With 3 and a 60 fps frame, 90 frames add up to 1.5 s,
        // which is 50%.
        var need = Mathf.Clamp(Plugin.ReviveSeconds.Value, 1f, 10f);
        shownReviving = int.MinValue;
        // One shared 0.2 s tick for all peers, so progress goes out about five times a second. The
        // final 100% is sent at once, whatever the tick.
        var tick = Time.unscaledTime - reviveSentAt > 0.2f;
        foreach (var id in Room.Peers)
        {
            var p = Profiles.Of(id);
            var near = p.Fresh && p.State == Profiles.StateDead && (p.Flags & Profiles.FlagRevivable) != 0 && p.Scene == SceneHelper.CurrentScene
                && RemotePlayers.HeadOf(id, out var head) && (head - nm.transform.position).magnitude < ReviveRange + 1.6f * Coords.U;
            // Stepping out of range drops that peer's progress, so coming back starts over.
            if (!near) { reviving.Remove(id); continue; }
            // A peer not in the dictionary starts from 0.
            reviving.TryGetValue(id, out var held);
            held += Time.unscaledDeltaTime;
            reviving[id] = held;
            var progress = Mathf.Clamp01(held / need);
            shownReviving = id; shownRevivingProgress = progress;
            if (tick || progress >= 1) KillNet.Send(ReviveMessage, KillNet.ToPlayer, w =>
            {
                w.Write(progress);
            }, id);
            if (progress >= 1)
            {
                reviving.Remove(id);
                Plugin.Log.LogInfo($"spectate: revived {Profiles.NameOf(id)}");
                PartyChat.System($"You revived {Typing.Escape(Profiles.NameOf(id))}.");
                Score.Revived();
            }
        }
        if (tick) reviveSentAt = Time.unscaledTime;
    }

    /// <summary>A checkpoint reached by a living player is sent to the party: the scene,
    /// where it is, and which way it faces. Spectators there are brought back to it.</summary>
    [HarmonyPatch(typeof(CheckPoint), nameof(CheckPoint.ActivateCheckPoint))]
    [HarmonyPostfix]
    static void Reached(CheckPoint __instance)
    {
        try
        {
            if (suppress || __instance == null || !Room.Shared) return;
            // Only a living player's checkpoint counts.
            var nm = MonoSingleton<NewMovement>.Instance;
            if (nm == null || nm.dead) return;
            var t = __instance.transform;
            // TakeCheckpoint measures from this same 1.25 offset, so the two have to stay equal.
            var at = t.position + t.up * 1.25f;
            var facing = t.rotation.eulerAngles.y + 0.01f;
            var scene = SceneHelper.CurrentScene ?? "";
            KillNet.Send(CheckpointMessage, KillNet.ToEveryone, w =>
            {
                w.Write(scene);
                w.Write(at.x); w.Write(at.y); w.Write(at.z);
                w.Write(facing);
            }, 0);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"spectate: couldn't tell the party about a checkpoint ({e.Message})"); }
    }

    public static void Handle(int from, byte type, BinaryReader r)
    {
        if (type == ReviveMessage)
        {
            var progress = r.ReadSingle();
            if (!Active || watching || !Plugin.Revive.Value || MinosMode.Round) return;
            reviver = from; revived = progress; revivedAt = Time.unscaledTime;
            if (progress >= 1f)
            {
                Plugin.Log.LogInfo($"spectate: revived by {Profiles.NameOf(from)}");
                PartyChat.System($"{Typing.Escape(Profiles.NameOf(from))} revived you.");
                // Back up where we went down.
                var cc = MonoSingleton<CameraController>.Instance;
                // Faces the orbit's last yaw, or 0 without a camera.
                Revive(downAt + Vector3.up * 0.5f, cc != null ? yaw : 0f);
            }
            return;
        }
        if (type == LetInMessage)
        {
            // A player let this watcher in: stand up there, and take the checkpoint if one was heard.
            var sc = r.ReadString(); var at = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); var joinFacing = r.ReadSingle();
            if (Active && watching && sc == SceneHelper.CurrentScene)
            {
                Plugin.Log.LogInfo($"spectate: {Profiles.NameOf(from)} let this player in");
                PartyChat.System($"{Typing.Escape(Profiles.NameOf(from))} let you join.");
                // Taken before Revive, like Join does.
                var had = heardCheckpoint; var cpAt = lastCheckpoint;
                Revive(at + Vector3.up * 0.5f, joinFacing);
                if (had) TakeCheckpoint(cpAt);
            }
            return;
        }
        if (type != CheckpointMessage) return;
        // Read in the order Reached writes: scene, x, y, z, facing.
        var sceneName = r.ReadString();
        var pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        var facing = r.ReadSingle();
        if (sceneName == SceneHelper.CurrentScene)
        {
            // Recorded even when nobody is down, so a later Join or let-in can take the checkpoint
            // the party already reached.
            heardCheckpoint = true; lastCheckpoint = pos;
        }
        // Watchers don't come back at a checkpoint; they only come back by joining.
        if (!Active || watching || sceneName != SceneHelper.CurrentScene) return;
        Plugin.Log.LogInfo($"spectate: {Profiles.NameOf(from)} reached a checkpoint: back there");
        PartyChat.System($"{Typing.Escape(Profiles.NameOf(from))} reached a checkpoint: you're back.");
        Revive(pos, facing, checkpoint: true);
    }

    // ---- back in the body, without a scene load ----
    //
    // V1 is moved to the spot, the camera is reset to the given facing, and the game's own
    // Respawn() stands him up. If that fails, ULTRAKILL's restart is used instead.
    private static void Revive(Vector3 at, float facing, bool checkpoint = false)
    {
        // Stop comes first, so Frame won't stop a spectate that is no longer running. V1 is still
        // dead there, so its guns come back below, once he stands again.
        var spectating = Active;
        Stop();
        var nm = MonoSingleton<NewMovement>.Instance;
        if (nm == null) return;
        try
        {
            var cc = nm.cc != null ? nm.cc : MonoSingleton<CameraController>.Instance;
            nm.transform.position = at;
            if (nm.rb != null) nm.rb.velocity = Vector3.zero;
            if (cc != null)
            {
                cc.ResetCamera(facing, 0f);
                cc.ApplyRotations(false);
                cc.activated = true;
            }
            if (!nm.enabled) nm.enabled = true;
            nm.Respawn();
            nm.GetHealth(0, true, false, true);
            if (cc != null) cc.StopShake();
            nm.ActivatePlayer();
            if (spectating) GunsBack();
            if (checkpoint) TakeCheckpoint(at);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"spectate: couldn't bring V1 back ({e.Message}); ULTRAKILL's restart instead");
            // Stop has already cleared Active, so RestartBefore lets this restart through.
            try { MonoSingleton<StatsManager>.Instance.Restart(); } catch { }
        }
    }

    /// <summary>Activate the checkpoint nearest a point, within 6 units, the game's own way.
    /// Nothing happens if it's already the current one. Reached stays quiet while this runs.
    /// </summary>
    private static void TakeCheckpoint(Vector3 at)
    {
        CheckPoint nearest = null;
        var best = 6f;
        foreach (var c in UnityEngine.Object.FindObjectsOfType<CheckPoint>())
        {
            // Same point as Reached sends, 1.25 up the checkpoint's up axis, so a received
            // position lands at distance about 0 from its own checkpoint.
            var d = (c.transform.position + c.transform.up * 1.25f - at).magnitude;
            if (d < best) { nearest = c; best = d; }
        }
        if (nearest == null) return;
        var stats = MonoSingleton<StatsManager>.Instance;
        // Already the current checkpoint: activating it again is skipped.
        if (stats != null && stats.currentCheckPoint == nearest) return;
        // Cleared in the finally below, so a throwing ActivateCheckPoint can't leave Reached
        // muted.
        suppress = true;
        try { nearest.ActivateCheckPoint(); }
        catch (Exception e) { Plugin.Log.LogWarning($"spectate: couldn't take the checkpoint ({e.Message})"); }
        finally { suppress = false; }
    }

    // ---- the plate ----

    private static Canvas canvas;
    private static TextMeshProUGUI title, hint, center, prompt;
    private static Image cover;

    private static void Draw(bool inLevel, bool paused)
    {
        var preparing = inLevel && pendingWatch != int.MinValue && !Active && SceneHelper.CurrentScene == pendingScene;
        // The plate shows while a watched level comes up, or unpaused while spectating or reviving
        // somebody.
        if (!inLevel || (!preparing && (paused || (!Active && shownReviving == int.MinValue))))
        {
            if (canvas != null && canvas.gameObject.activeSelf) canvas.gameObject.SetActive(false);
            return;
        }
        if (canvas == null)
        {
            canvas = Ui.Canvas("Torrara spectate", 15, true);
            // A label, not a thing to click.
            canvas.GetComponent<GraphicRaycaster>().enabled = false;
            title = Ui.Text(canvas.transform, "", 34, Color.white, TextAlignmentOptions.Center, 0, 860, 1920, 50);
            hint = Ui.Text(canvas.transform, "", 18, new Color(0.8f, 0.8f, 0.8f), TextAlignmentOptions.Center, 0, 912, 1920, 30);
            center = Ui.Text(canvas.transform, "", 26, Color.white, TextAlignmentOptions.Center, 0, 640, 1920, 40);
            prompt = Ui.Text(canvas.transform, "", 24, Color.white, TextAlignmentOptions.Center, 0, 150, 1920, 36);
            // Black cover while a watched level is still coming up.
            cover = Ui.Picture(Ui.Fill(canvas.transform, "Cover", 0f), null, Color.black);
            // First child, so it draws under the text.
            cover.transform.SetAsFirstSibling();
            cover.raycastTarget = false;
        }
        prompt.text = "";
        canvas.gameObject.SetActive(true);
        cover.enabled = preparing;
        if (preparing)
        {
            var pname = Typing.Escape(Profiles.NameOf(pendingWatch).ToUpperInvariant());
            title.text = $"<color=#FFA030>SPECTATING</color>  <color=#{Ui.Hex(Profiles.Of(pendingWatch).Color)}>{pname}</color>";
            hint.text = "";
            center.text = "";
            return;
        }
        if (Active)
        {
            var tname = target != int.MinValue ? Typing.Escape(Profiles.NameOf(target).ToUpperInvariant()) : "...";
            title.text = $"<color=#FFA030>SPECTATING</color>  <color=#{Ui.Hex(Profiles.Of(target).Color)}>{tname}</color>";
            var tp = Plugin.SpectateThirdPerson.Value ? (behind ? "  ·  F: THEIR EYES" : "  ·  F: BEHIND THEM") : "";
            // R's respawn line is the sandbox's only.
            var cyber = MonoSingleton<NewMovement>.Instance != null && MonoSingleton<NewMovement>.Instance.endlessMode;
            // Checked in this order: a Mino Round, then Cybergrind, then a watcher, then the
            // sandbox.
            hint.text = MinosMode.Round ? $"LEFT / RIGHT CLICK: SWITCH  ·  OUT UNTIL THE ROUND'S OVER{tp}"
                : cyber ? $"LEFT / RIGHT CLICK: SWITCH  ·  BACK WHEN THE WAVE'S CLEARED{tp}"
                : watching ? $"LEFT / RIGHT CLICK: SWITCH{tp}"
                : Sandbox ? $"LEFT / RIGHT CLICK: SWITCH  ·  R: RESPAWN{(Plugin.Revive.Value ? " (OR WAIT FOR A REVIVE)" : "")}"
                : $"LEFT / RIGHT CLICK: SWITCH  ·  BACK AT THE NEXT CHECKPOINT{(Plugin.Revive.Value ? " OR WHEN REVIVED" : "")}  ·  ESC > CHECKPOINT: RESPAWN";
            center.text = watching ? ""
                : reviver != int.MinValue ? $"BEING REVIVED BY {Typing.Escape(Profiles.NameOf(reviver).ToUpperInvariant())}  {Bar(revived)}"
                : Time.unscaledTime - startedAt < 2.5f ? $"<color=#E05040>YOU DIED</color>" : "";
        }
        else if (shownReviving != int.MinValue)
        {
            title.text = "";
            hint.text = "";
            center.text = $"REVIVING {Typing.Escape(Profiles.NameOf(shownReviving).ToUpperInvariant())}  {Bar(shownRevivingProgress)}";
        }
        else { title.text = ""; hint.text = ""; center.text = ""; }
    }

    private static string Bar(float p)
    {
        // The bar is clamped but the percent isn't. 0.46 gives 5 of 10 marks and 46%, and 1.2
        // gives 10 marks and 120%.
        var n = Mathf.RoundToInt(Mathf.Clamp01(p) * 10);
        return $"[{new string('|', n)}<color=#444444>{new string('|', 10 - n)}</color>] {Mathf.RoundToInt(p * 100)}%";
    }
}
