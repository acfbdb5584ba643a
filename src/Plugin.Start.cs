/*
 * Sets the plugin up once, then drives every module each frame. Awake binds the settings, applies
 * the assembly's Harmony patches and each module's own patches, hooks the loading screen, starts
 * networking and subscribes the level-change resets. Update and LateUpdate work out scene flags
 * once, then call each module through Run in a fixed order. Because Run catches, one module's
 * exception is logged and the modules after it still run. OnGUI then draws the modules' IMGUI.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Torrara
{
    /// <summary>
    /// The start: settings, patches and the scene-load resets in Awake, then every module once a
    /// frame in the order the modules expect (what is heard first, what is sent last).
    /// </summary>
    public partial class Plugin
    {
        private void Awake()
        {
            // Log is set first so that every later step, Run included, can write to it.
            Log = Logger;
            // Set before any module is started, so anything that needs a live component has one
            // from here on.
            Host.Current = this;
            DontDestroyOnLoad(gameObject);
            BindSettings(Config);
            ShaderPack.Bind(Config);
            Log.LogInfo("settings bound from " + Config.ConfigFilePath);
            // The plugin's Guid doubles as the Harmony id, and every install below patches under
            // it.
            var harmony = new Harmony(Guid);
            // A PatchAll failure is only logged. Awake goes on, so the modules' own installs still
            // run.
            try { harmony.PatchAll(typeof(Plugin).Assembly); }
            catch (Exception e) { Log.LogError("couldn't apply the patches (" + e.Message + ")"); }
            EnemySync.Install(harmony);
            WorldSync.Install(harmony);
            LevelEvents.Install(harmony);
            V1Body.Install(harmony);
            Shots.Install(harmony);
            int patched = 0;
            // Counts the methods patched under this Harmony instance, by PatchAll and by the
            // installs above together.
            foreach (var _ in harmony.GetPatchedMethods()) patched++;
            Log.LogInfo($"patches applied to {patched} game methods");
            LoadingScreen.Hook();
            KillNet.Start();
            // Runs on every scene load, whatever its mode. It goes through Run, so a failing reset
            // is logged and timed like a module's frame.
            SceneManager.sceneLoaded += (scene, mode) => Run("LevelChanged", LevelChanged);
        }

        private static void LevelChanged()
        {
            // Each load runs the resets one after another in this fixed order.
            EnemySync.LevelChanged();
            WorldSync.LevelChanged();
            LevelEvents.LevelChanged();
            Shots.LevelChanged();
            RemotePlayers.LevelChanged();
            UkThirdPerson.LevelChanged();
            Pvp.LevelChanged();
        }

        /// <summary>One module's turn: timed for the perf log, and its failure logged without
        /// stopping the rest of the frame.</summary>
        private static void Run(string name, Action step)
        {
            long from = Perf.Now();
            try { step(); }
            catch (Exception e) { Log.LogError($"{name}: {e}"); }
            // Still reached after an exception, because the catch swallows it. The recorded time
            // then ends at the failure.
            Perf.Add(name, from);
        }

        private void Update()
        {
            Perf.Begin();
            // A missing scene name becomes "", so the comparisons below never see null.
            string scene = SceneHelper.CurrentScene ?? "";
            bool loading = SceneHelper.PendingScene != null;
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            CameraController cc = MonoSingleton<CameraController>.Instance;
            OptionsManager opts = MonoSingleton<OptionsManager>.Instance;
            bool paused = opts != null && opts.paused;
            // While a scene is loading, all three flags are false. With "Main Menu" loaded,
            // mainMenu is true and inGame false. In a scene that has a player but that
            // Party.IsLevel rejects, inGame is true and inLevel false.
            bool mainMenu = !loading && scene == "Main Menu";
            bool inGame = !loading && !mainMenu && nm != null;
            bool inLevel = inGame && Party.IsLevel(scene);
            bool typing = Typing.Active;

            Run("ServerList", ServerList.Frame);
            Run("Typing", Typing.Frame);
            // Incoming messages are handled near the start, so the modules after it see this
            // frame's news.
            Run("KillNet", () => KillNet.Receive(Host.Dispatch));
            // The room gets a hash of the scene name while in a level, and 0 otherwise.
            Run("Room", () => Room.Frame(inLevel ? EnemySync.Fnv(scene) : 0u, inLevel, true, false));
            Run("Profiles", () => Profiles.Frame(nm, inLevel, paused));
            Run("PartyRules", PartyRules.Frame);
            Run("PvpSetting", PvpSetting.Frame);
            Run("PartyChat", PartyChat.Frame);
            Run("ChatBox", () => ChatBox.Frame(inLevel, paused, true));
            Run("RemotePlayers", () => RemotePlayers.Frame(nm, cc, inLevel, true));
            Run("EnemySync", EnemySync.Frame);
            Run("WorldSync", () => WorldSync.Frame(RemotePlayers.Positions()));
            Run("PlayerCollision", () => Torrara.PlayerCollision.Frame(nm, inLevel, true));
            Run("OutOfMap", () => OutOfMap.Frame(nm, inLevel, true));
            Run("SandboxSync", () => SandboxSync.Frame(inLevel));
            Run("PartyStyle", () => PartyStyle.Frame(inLevel));
            Run("Pings", () => Torrara.Pings.Frame(nm, inLevel, paused));
            Run("Score", () => Score.Frame(nm, inLevel));
            Run("Versus", () => Versus.Frame(inLevel));
            Run("MinosMode", () => MinosMode.Frame(nm, inLevel, paused));
            Run("Spectate", () => Spectate.Frame(inLevel, paused));
            Run("LevelVote", Torrara.LevelVote.Frame);
            Run("PartyMenu", () => PartyMenu.Frame(inGame, paused, mainMenu, loading));
            Run("PartyWake", PartyWake.Frame);
            Run("PartyHud", () => PartyHud.Frame(inLevel, paused));
            Run("TorraraPanel", () => TorraraPanel.Frame(inGame, paused, mainMenu, loading));
            Run("OptionsTab", OptionsTab.Frame);
            Run("Replay", () => Replay.Frame(inGame, loading, paused, nm));
            Run("ReplayPlayer", () => ReplayPlayer.Frame(inGame, loading, paused));
            Run("Replays", () => Replays.Frame(mainMenu));
            Run("Voice", () => Voice.Frame(typing));
            Run("Skins", () => { Skins.OwnFrame(inLevel); Skins.OwnArms(); });
            Run("UkThirdPerson", () => UkThirdPerson.Frame(true, inGame, paused, cc));
            Run("BlockLight", BlockLight.Frame);
            Run("ShaderPack", () => ShaderPack.Frame(inLevel, paused, typing));
            Run("DamageNumbers", () => DamageNumbers.Frame(inLevel && !paused));
            Run("LoadingScreen", LoadingScreen.Frame);
            Run("Shots", Shots.Frame);
            Run("Pvp", Pvp.Frame);
            // false marks this as Update's timing; LateUpdate closes its own with true.
            Perf.End(false);
        }

        private void LateUpdate()
        {
            Perf.Begin();
            // Worked out again from the scene helper and the player instead of reusing Update's
            // flag.
            bool inLevel = SceneHelper.PendingScene == null && MonoSingleton<NewMovement>.Instance != null
                && Party.IsLevel(SceneHelper.CurrentScene ?? "");
            Run("RemotePlayers.Late", RemotePlayers.LateFrame);
            Run("EnemySync.Late", EnemySync.LateFrame);
            Run("Hats", () => Hats.LateFrame(inLevel));
            Run("UkThirdPerson.Place", UkThirdPerson.Place);
            Run("Spectate.Place", Spectate.Place);
            Run("MinosControl.Place", MinosControl.Place);
            Run("ReplayPlayer.Place", ReplayPlayer.Place);
            Run("ShaderPack.Late", ShaderPack.LateFrame);
            Perf.End(true);
        }

        private void OnGUI()
        {
            // Unity may call OnGUI several times a frame, once per GUI event, so these draws can
            // repeat within one frame.
            TorraraOptions.Gui();
            ShaderPack.Gui();
            Voice.Gui();
            RemotePlayers.Gui();
            DamageNumbers.Gui();
        }
    }
}
