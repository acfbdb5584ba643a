// The host's part: what BepInEx, Unity and the game do for the plugin, and no more. It starts Steam,
// loads the main menu, creates the plugin as BepInEx does, runs the frame loop and takes host
// actions, one a line, from the arguments, a script (--script file) or standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Example
{
    internal static class Program
    {
        const string Help = @"commands, one a line:
  frames N         step N frames (1/60 s each)
  load <scene>     load a scene through the game (Main Menu, Level 1-1, uk_construct, Endless, ...)
  press <Key>      press a key for one frame (Input System names: Escape, Enter, F5, V, Tab, Mouse0..Mouse4)
  hold <Key>       hold a key down; release <Key> lets it go
  click <label>    click the active button with that label (uGUI), else an IMGUI button of that label
  type <text>      type text
  ui               print the texts shown (active TMP/Text objects in hierarchy order, then IMGUI labels)
  log              print the log lines since the last log
  quit             end
press, hold, release, click and type run one frame after acting.
options: --script <file> (commands from a file), --verbose (log lines as they happen; also env TORRARA_VERBOSE=1),
other arguments are commands (quote each: ""frames 300"" ""load Level 1-1"")";

        static TextWriter output;
        static readonly List<string> logLines = new List<string>();
        static int logShown;
        static bool verbose;

        static int Main(string[] args)
        {
            output = Console.Out;
            var commands = new List<string>();
            string script = null;
            verbose = Environment.GetEnvironmentVariable("TORRARA_VERBOSE") is "1" or "true";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--script" && i + 1 < args.Length) script = args[++i];
                else if (args[i] == "--verbose" || args[i] == "-v") verbose = true;
                else if (args[i] == "--help" || args[i] == "-h") { output.WriteLine(Help); return 0; }
                else commands.Add(args[i]);
            }
            if (script != null) commands.AddRange(File.ReadAllLines(script));

            Start();
            IEnumerable<string> lines = commands.Count > 0 ? commands : ReadInput();
            foreach (var line in lines)
                if (!Do(line.Trim())) break;
            Quit();
            return 0;
        }

        static IEnumerable<string> ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) yield return line;
        }

        // -- the start: Steam, folders, the log, the first scene, then the plugin as BepInEx loads it --

        static void Start()
        {
            string name = Environment.GetEnvironmentVariable("STEAM_NAME");
            string run = Path.Combine(Directory.GetCurrentDirectory(), "run", string.IsNullOrEmpty(name) ? "player" : name);
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BEPINEX_ROOT")))
                Environment.SetEnvironmentVariable("BEPINEX_ROOT", run);
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("UNITY_DATA_DIR")))
                Environment.SetEnvironmentVariable("UNITY_DATA_DIR", Path.Combine(run, "ULTRAKILL_Data"));
            Directory.CreateDirectory(Paths.PluginPath);

            // BepInEx's log: kept for `log`; Unity's own output (Debug.Log, exceptions) goes there too.
            BepInEx.Logging.Logger.WriteToConsole = false;
            BepInEx.Logging.Logger.LogEvent += (_, e) => Add(e.ToString());
            Console.SetOut(new UnityLog(false));
            Console.SetError(new UnityLog(true));

            Steamworks.SteamClient.Init(1229490);
            SceneManager.Populate = Scenes.Populate;
            SceneManager.LoadScene("Main Menu");

            // BepInEx: the [BepInPlugin] class on a manager object that lives through scene loads.
            var type = typeof(Torrara.Plugin).Assembly.GetTypes().First(t =>
                typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null);
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent(type);
        }

        static void Quit()
        {
            Application.Quit();
            Steamworks.SteamClient.Shutdown();
            Console.Out.Flush();
            Console.Error.Flush();
        }

        static void Add(string line)
        {
            lock (logLines) logLines.Add(line);
            if (verbose) output.WriteLine(line);
        }

        // Unity's console output as log lines: errors and exceptions as errors, the rest by their prefix.
        sealed class UnityLog : TextWriter
        {
            readonly bool error;
            readonly StringBuilder line = new StringBuilder();
            public UnityLog(bool error) { this.error = error; }
            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                if (value == '\n') { Flush(); return; }
                if (value != '\r') line.Append(value);
            }

            public override void WriteLine(string value) { line.Append(value); Flush(); }

            public override void Flush()
            {
                if (line.Length == 0) return;
                string s = line.ToString();
                line.Clear();
                string level = error || s.StartsWith("Exception") || s.StartsWith("Error") ? "Error"
                    : s.StartsWith("Warning") ? "Warning" : "Info";
                Add($"[{level}:Unity] {s}");
            }
        }

        // -- the frame loop: Steam's callbacks, the input for this frame, then Unity's frame --

        static void Frame()
        {
            Steamworks.SteamClient.RunCallbacks();
            InputSystem.HostNextFrame();
            EngineLoop.Step(1f / 60f);
        }

        static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        // -- host actions --

        static bool Do(string line)
        {
            if (line.Length == 0 || line.StartsWith("#")) return true;
            int sp = line.IndexOf(' ');
            string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
            string arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (cmd)
            {
                case "frames":
                    if (!int.TryParse(arg, out int n) || n < 0) { output.WriteLine("frames: a count, e.g. frames 60"); break; }
                    Frames(n);
                    break;
                case "load":
                    if (arg.Length == 0) { output.WriteLine("load: a scene name"); break; }
                    SceneHelper.LoadScene(arg);
                    Frame();
                    break;
                case "press":
                case "hold":
                case "release":
                    if (!Input(cmd, arg)) output.WriteLine($"{cmd}: no key '{arg}'");
                    else Frame();
                    break;
                case "click":
                    if (!ClickButton(arg)) GUI.Click(arg);
                    Frame();
                    break;
                case "type":
                    InputSystem.HostType(arg);
                    Frame();
                    break;
                case "ui":
                    PrintUi();
                    break;
                case "log":
                    PrintLog();
                    break;
                case "quit":
                case "exit":
                    return false;
                default:
                    output.WriteLine(Help);
                    break;
            }
            return true;
        }

        static bool Input(string cmd, string name)
        {
            if (name.StartsWith("Mouse", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(name.Substring(5), out int button) && button >= 0 && button <= 4)
            {
                if (cmd == "press") InputSystem.HostPressMouse(button);
                else InputSystem.HostHoldMouse(button, cmd == "hold");
                return true;
            }
            if (!Enum.TryParse(name, true, out Key key) || key == Key.None || !Enum.IsDefined(key)) return false;
            if (cmd == "press") InputSystem.HostPress(key);
            else InputSystem.HostHold(key, cmd == "hold");
            return true;
        }

        // A pointer click on the first active clickable object whose own label, or its children's,
        // is the given text (case aside).
        static bool ClickButton(string label)
        {
            foreach (var go in EngineLoop.AllObjects)
            {
                if (!go.GetComponents<Component>().Any(c => c is IPointerClickHandler && (c is not Behaviour b || b.isActiveAndEnabled)))
                    continue;
                if (!Labels(go).Any(t => string.Equals(t.Trim(), label, StringComparison.OrdinalIgnoreCase))) continue;
                if (EventSystem.HostClick(go)) return true;
            }
            return false;
        }

        static IEnumerable<string> Labels(GameObject go)
        {
            foreach (var t in go.GetComponentsInChildren<TMP_Text>()) if (t.enabled) yield return t.text ?? "";
            foreach (var t in go.GetComponentsInChildren<Text>()) if (t.enabled) yield return t.text ?? "";
        }

        static void PrintUi()
        {
            foreach (var go in EngineLoop.AllObjects)
            {
                foreach (var c in go.GetComponents<Component>())
                {
                    string text = c is TMP_Text t && t.enabled ? t.text : c is Text u && u.enabled ? u.text : null;
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    output.WriteLine("  " + text.Replace("\r", "").Replace("\n", " / "));
                }
            }
            foreach (var label in GUI.Drawn)
                if (!string.IsNullOrWhiteSpace(label)) output.WriteLine("  [imgui] " + label.Replace("\n", " / "));
        }

        static void PrintLog()
        {
            List<string> lines;
            lock (logLines) { lines = logLines.Skip(logShown).ToList(); logShown = logLines.Count; }
            foreach (var l in lines) output.WriteLine(l);
        }
    }
}
