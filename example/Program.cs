// The host's part: what BepInEx, Unity and the game do for the plugin, and no more. It starts Steam,
// loads the main menu, creates the plugin as BepInEx does, runs the frame loop and takes host
// actions, one a line, from the arguments, a script (--script file) or standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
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
    /// <summary>
    /// Runs the session one command at a time. Main gathers the commands, Start brings up the host
    /// and the plugin, and Do carries out each line. After every game action Do calls Frame, which
    /// moves the world on by a fixed 1/60 s.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed as it stands by --help or -h, which return before Start, and by the help
        /// command. Doubled quotes are how a verbatim string holds one quote.
        /// </summary>
        const string Help = @"commands, one a line:
  frames N         step N frames (1/60 s each)
  wait S           run frames at 60 a second, in real time, for S seconds (for two instances side by side)
  load <scene>     load a scene through the game (Main Menu, Level 1-1, uk_construct, Endless, ...)
  press <Key>      press a key for one frame (Input System names: Escape, Enter, F5, V, Tab, Mouse0..Mouse4)
  hold <Key>       hold a key down; release <Key> lets it go
  click <label>    click the active button with that label, its whole text or one of its lines (uGUI, the innermost), else an IMGUI button
  holdclick S <label>  hold the pointer down on the button with that label for S seconds, then let go
  more <label>     click the unlabelled button (the ... menu) in the row that shows that label, e.g. a player's name
  type <text>      type text
  enemy <kind>     an enemy of that kind in front of the player (Stray, Stalker, V2, Virtue, ...)
  shoot <target>   the held revolver fires at the first living enemy whose name holds that (another player's body: shoot player)
  hurt N           the player takes N damage
  style N <name>   a style bonus of N points named so
  finish           the level's end, with its rank
  move x y z [vx vy vz]  the player to that place, with that speed (a fall: move 0 -300 0 0 -40 0)
  checkpoint       the player touches a checkpoint where he stands
  where            where the player is and how fast he goes, and where each living enemy (other players' bodies, Minos) is
  mic <amplitude>  what the microphone hears from now on, 0..1 (0: silence)
  ui               print the texts shown (active TMP/Text objects in hierarchy order, then IMGUI labels)
  log              print the log lines since the last log
  quit             end (also at the end of the input)
press, hold, release, click, type and the game's actions (enemy ... move) run one frame after acting.
options: --script <file> (commands from a file), --verbose (log lines as they happen; also env TORRARA_VERBOSE=1),
other arguments are commands (quote each: ""frames 300"" ""load Level 1-1"")";

        /// <summary>
        /// The real standard output, saved before Start redirects Console. Command replies and
        /// verbose echoes go here, so they never end up in the log themselves.
        /// </summary>
        static TextWriter output;
        /// <summary>
        /// Every log line since start, appended by Add. logShown counts how many of them the log
        /// command has already handed out.
        /// </summary>
        static readonly List<string> logLines = new List<string>();
        static int logShown;
        /// <summary>
        /// Set by --verbose or -v, or by the environment variable being exactly "1" or "true". When
        /// set, Add echoes each line as it comes.
        /// </summary>
        static bool verbose;

        static int Main(string[] args)
        {
            // Taken before Start replaces Console.Out with a UnityLog, so replies still reach the
            // terminal.
            output = Console.Out;
            var commands = new List<string>();
            string script = null;
            verbose = Environment.GetEnvironmentVariable("TORRARA_VERBOSE") is "1" or "true";
            for (int i = 0; i < args.Length; i++)
            {
                // "--script" takes the next argument only when there is one. As the last argument
                // it becomes a command line, which Do then reports as unknown. A second --script
                // replaces the first.
                if (args[i] == "--script" && i + 1 < args.Length) script = args[++i];
                else if (args[i] == "--verbose" || args[i] == "-v") verbose = true;
                else if (args[i] == "--help" || args[i] == "-h") { output.WriteLine(Help); return 0; }
                else commands.Add(args[i]);
            }
            // Script lines come after all the argument commands, wherever --script stood: "frames
            // 10" --script s.txt runs frames 10 first.
            if (script != null) commands.AddRange(File.ReadAllLines(script));

            Start();
            // Standard input is read only when there are no commands at all, so an empty script
            // with no other arguments still reads stdin. ReadInput is lazy, so each line runs
            // before the next one is read.
            IEnumerable<string> lines = commands.Count > 0 ? commands : ReadInput();
            foreach (var line in lines)
            {
                // What a host action sets off and nobody catches, Unity logs, as it does for a click's listeners.
                try { if (!Do(line.Trim())) break; }
                catch (Exception e) { Debug.LogException(e); }
            }
            // Reached on quit or exit, or at the end of the input. The exit code is 0 even when
            // commands failed.
            Quit();
            return 0;
        }

        static IEnumerable<string> ReadInput()
        {
            // Yields lines until Console.In returns null at the end of the input.
            string line;
            while ((line = Console.In.ReadLine()) != null) yield return line;
        }

        // -- the start: Steam, folders, the log, the first scene, then the plugin as BepInEx loads it --

        static void Start()
        {
            // The run folder is named after STEAM_NAME, else STEAM_ID, else "player". Instances
            // started under different names therefore keep separate folders under ./run.
            string name = Environment.GetEnvironmentVariable("STEAM_NAME");
            if (string.IsNullOrEmpty(name)) name = Environment.GetEnvironmentVariable("STEAM_ID");
            string run = Path.Combine(Directory.GetCurrentDirectory(), "run", string.IsNullOrEmpty(name) ? "player" : name);
            // Both variables are filled in only when unset, so a caller's own values win.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BEPINEX_ROOT")))
                Environment.SetEnvironmentVariable("BEPINEX_ROOT", run);
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("UNITY_DATA_DIR")))
                Environment.SetEnvironmentVariable("UNITY_DATA_DIR", Path.Combine(run, "ULTRAKILL_Data"));
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(Paths.PluginPath);

            // BepInEx's log: kept for `log`; Unity's own output (Debug.Log, exceptions) goes there too.
            BepInEx.Logging.Logger.WriteToConsole = false;
            // Hooked up before Steam starts and the first scene loads, so their output is caught
            // too. Console writing is off, so lines reach the terminal only through Add's verbose
            // echo.
            BepInEx.Logging.Logger.LogEvent += (_, e) => Add(e.ToString());
            // From here on Console.Out and Console.Error write into the log; only the saved output
            // still writes to the terminal.
            Console.SetOut(new UnityLog(false));
            Console.SetError(new UnityLog(true));

            Steamworks.SteamClient.Init(1229490);   // the game's Steam app id
            // Assigned before the first LoadScene, so that load already goes through it.
            SceneManager.Populate = Scenes.Populate;
            SceneManager.LoadScene("Main Menu");

            // BepInEx: the [BepInPlugin] class on a manager object that lives through scene loads.
            var type = Assembly.Load(new AssemblyName("Torrara")).GetTypes().First(t =>
                typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null);
            // Reached only when the lookup found a type. First throws when Torrara holds no
            // concrete BaseUnityPlugin with BepInPlugin, and because Start runs outside Main's
            // try, that ends the program before any command runs.
            var manager = new GameObject("BepInEx_Manager");
            // Marked before the plugin is added, so the object survives the scene loads that
            // commands trigger.
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Added by its runtime type, so the host needs no compile-time reference to the plugin
            // class.
            manager.AddComponent(type);
        }

        static void Quit()
        {
            Application.Quit();
            Steamworks.SteamClient.Shutdown();
            // Console.Out and Console.Error are the UnityLog writers by now. Flushing them turns
            // any unfinished line into a last log entry.
            Console.Out.Flush();
            Console.Error.Flush();
        }

        static void Add(string line)
        {
            // Takes the same lock as PrintLog, so a line is never added halfway through PrintLog's
            // copy and mark.
            lock (logLines) logLines.Add(line);
            if (verbose) output.WriteLine(line);
        }

        // Unity's console output as log lines: errors and exceptions as errors, the rest by their prefix.
        sealed class UnityLog : TextWriter
        {
            /// <summary>
            /// True for the writer behind Console.Error. Everything it logs is marked Error,
            /// whatever the text says.
            /// </summary>
            readonly bool error;
            /// <summary>
            /// The characters of the line that has not ended yet.
            /// </summary>
            readonly StringBuilder line = new StringBuilder();
            public UnityLog(bool error) { this.error = error; }
            public override Encoding Encoding => Encoding.UTF8;

            /// <summary>
            /// TextWriter's base Write(string) and Write(char[]) pass their text to this method one
            /// character at a time, so a newline anywhere in a string closes the current line. '\r'
            /// is dropped, so "a\r\nb" gives the lines "a" and "b".
            /// </summary>
            public override void Write(char value)
            {
                if (value == '\n') { Flush(); return; }
                if (value != '\r') line.Append(value);
            }

            /// <summary>
            /// Overridden so a whole line goes in at once and is closed without writing a newline
            /// character.
            /// </summary>
            public override void WriteLine(string value) { line.Append(value); Flush(); }

            public override void Flush()
            {
                // Blank lines, and a Flush with nothing pending, add no entry.
                if (line.Length == 0) return;
                string s = line.ToString();
                line.Clear();
                // "Warning: low memory" written through Console.Out becomes "[Warning:Unity]
                // Warning: low memory". Anything written through Console.Error becomes Error.
                string level = error || s.StartsWith("Exception") || s.StartsWith("Error") ? "Error"
                    : s.StartsWith("Warning") ? "Warning" : "Info";
                Add($"[{level}:Unity] {s}");
            }
        }

        // -- the frame loop: Steam's callbacks, then Unity's frame (which moves the Input System on first) --

        static void Frame()
        {
            // Play.Heard and Steam's callbacks run before the step, so what they deliver is in
            // place before the frame's updates.
            Play.Heard();
            Steamworks.SteamClient.RunCallbacks();
            // A fixed 1/60 s of game time, however long the step really takes: frames 300 moves
            // the game on 5 s.
            EngineLoop.Step(1f / 60f);
        }

        static void Frames(int n)
        {
            // A count of 0 runs no frame.
            for (int i = 0; i < n; i++) Frame();
        }

        // -- host actions --

        static bool Do(string line)
        {
            // Blank lines and lines starting with # are skipped and keep the loop going.
            if (line.Length == 0 || line.StartsWith("#")) return true;
            // Split at the first space: "load Level 1-1" gives cmd "load" and arg "Level 1-1". The
            // command is lowercased, but the argument keeps its case.
            int sp = line.IndexOf(' ');
            string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
            string arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (cmd)
            {
                case "frames":
                    // A negative or non-numeric count prints usage and runs no frame.
                    if (!int.TryParse(arg, out int n) || n < 0) { output.WriteLine("frames: a count, e.g. frames 60"); break; }
                    Frames(n);
                    break;
                case "wait":
                    // Parsed with the invariant culture, so "2.5" works whatever the machine's
                    // locale.
                    if (!double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double secs) || secs < 0)
                    { output.WriteLine("wait: seconds, e.g. wait 2.5"); break; }
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    // Frame f is due at f/60 s of real time, so after frame 3 at 0.02 s the loop
                    // sleeps 0.03 s. When frames run slow there is no sleep, and frames run back
                    // to back until they catch up. The clock is checked before each frame, so wait
                    // 0 runs none.
                    for (int f = 1; clock.Elapsed.TotalSeconds < secs; f++)
                    {
                        Frame();
                        double ahead = f / 60.0 - clock.Elapsed.TotalSeconds;
                        if (ahead > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(ahead));
                    }
                    break;
                case "load":
                    if (arg.Length == 0) { output.WriteLine("load: a scene name"); break; }
                    // The name goes to SceneHelper as typed, without any check.
                    SceneHelper.LoadScene(arg);
                    Frame();
                    break;
                case "press":
                case "hold":
                case "release":
                    // For a key name Input doesn't know, only the message is printed and no frame
                    // runs.
                    if (!Input(cmd, arg)) output.WriteLine($"{cmd}: no key '{arg}'");
                    else Frame();
                    break;
                case "click":
                    // uGUI objects are tried first. An IMGUI button is clicked only when no uGUI
                    // object carries the label.
                    if (!ClickButton(arg) && !ClickImgui(arg)) { output.WriteLine($"click: nothing labelled '{arg}'"); break; }
                    Frame();
                    break;
                case "holdclick":
                    // "holdclick 1.5 Start" splits into "1.5" and "Start". A missing or unreadable
                    // number leaves target null, so one message covers both failures.
                    var held = arg.Split(' ', 2);
                    float seconds = 0f;
                    var target = held.Length == 2 && float.TryParse(held[0], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)
                        ? Clickable(held[1]) : null;
                    // HostPress with true puts the pointer down. When that call returns false, the
                    // command also ends without running frames.
                    if (target == null || !EventSystem.HostPress(target, true)) { output.WriteLine($"holdclick: nothing labelled '{arg}'"); break; }
                    // Holds for ceil(S × 60) frames: 1.5 s gives 90 frames and 0.01 s gives 1. A
                    // zero or negative S holds for none before letting go.
                    for (int i = 0; i < Mathf.CeilToInt(seconds * 60f); i++) Frame();
                    // The pointer is always let go after the held frames, and one more frame
                    // follows.
                    EventSystem.HostPress(target, false);
                    Frame();
                    break;
                case "more":
                    if (!ClickMore(arg)) { output.WriteLine($"more: no menu beside '{arg}'"); break; }
                    Frame();
                    break;
                case "type":
                    // The whole text after the first space is typed, inner spaces included.
                    InputSystem.HostType(arg);
                    Frame();
                    break;
                case "enemy":
                    // The list of kinds in the message comes from EnemyType's names.
                    if (!Play.Enemy(arg)) { output.WriteLine($"enemy: a kind ({string.Join(", ", Enum.GetNames<EnemyType>())}), in a level"); break; }
                    Frame();
                    break;
                case "shoot":
                    if (!Play.Shoot(arg)) { output.WriteLine($"shoot: no living enemy named '{arg}' in front of a gun"); break; }
                    Frame();
                    break;
                case "hurt":
                    // A damage that isn't an integer, or no player object, prints usage instead.
                    if (!int.TryParse(arg, out int damage) || NewMovement.Instance == null) { output.WriteLine("hurt: damage, in a level, e.g. hurt 30"); break; }
                    NewMovement.Instance.GetHurt(damage, true);
                    Frame();
                    break;
                case "style":
                    var bonus = arg.Split(' ', 2);
                    if (bonus.Length < 2 || !int.TryParse(bonus[0], out int points) || StyleHUD.Instance == null)
                    { output.WriteLine("style: points and a name, in a level, e.g. style 100 KILL"); break; }
                    // The name serves as both the item's key and its shown text, and the points
                    // are then added under it.
                    StyleHUD.Instance.RegisterStyleItem(bonus[1], bonus[1]);
                    StyleHUD.Instance.AddPoints(points, bonus[1]);
                    Frame();
                    break;
                case "finish":
                    if (!Play.Finish()) { output.WriteLine("finish: in a level"); break; }
                    Frame();
                    break;
                case "move":
                    // Each value is parsed on its own with the invariant culture, and anything
                    // unreadable becomes NaN, so one check rejects it. "move 1 2" and seven
                    // numbers fail the count test.
                    var at = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(v => float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN).ToArray();
                    if (at.Length != 3 && at.Length != 6 || at.Any(float.IsNaN) || NewMovement.Instance == null) { output.WriteLine("move: x y z [vx vy vz], in a level"); break; }
                    NewMovement.Instance.transform.position = new Vector3(at[0], at[1], at[2]);
                    // The velocity is set only when all six numbers are given. With three, the
                    // player keeps his current speed.
                    if (at.Length == 6) NewMovement.Instance.rb.velocity = new Vector3(at[3], at[4], at[5]);
                    Frame();
                    break;
                case "checkpoint":
                    if (!Play.Checkpoint()) { output.WriteLine("checkpoint: in a level"); break; }
                    Frame();
                    break;
                case "where":
                    if (NewMovement.Instance == null) { output.WriteLine("where: in a level"); break; }
                    output.WriteLine($"player at {NewMovement.Instance.transform.position}, speed {NewMovement.Instance.rb.velocity}");
                    // Only enemies not marked dead are listed, each by its object name and
                    // position.
                    foreach (var e in UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>().Where(e => !e.dead))
                        output.WriteLine($"{e.name} at {e.transform.position}");
                    break;
                case "mic":
                    // The amplitude is passed on without a range check. No frame runs; it applies
                    // to the frames that follow.
                    if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float amplitude)) { output.WriteLine("mic: an amplitude 0..1"); break; }
                    Play.Mic(amplitude);
                    break;
                case "ui":
                    PrintUi();
                    break;
                case "log":
                    PrintLog();
                    break;
                case "quit":
                case "exit":
                    // Returning false ends Main's loop, which then calls Quit.
                    return false;
                case "help":
                    output.WriteLine(Help);
                    break;
                default:
                    output.WriteLine($"unknown '{cmd}': frames N, wait S, load <scene>, press/hold/release <Key>, click <label>, type <text>, enemy, shoot, hurt, style, finish, move, checkpoint, where, mic, ui, log, quit (help: more)");
                    break;
            }
            return true;
        }

        static bool Input(string cmd, string name)
        {
            // Mouse0 to Mouse4 are mouse buttons. "Mouse7" or a bare "Mouse" fail here and fall
            // through to the key lookup.
            if (name.StartsWith("Mouse", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(name.Substring(5), out int button) && button >= 0 && button <= 4)
            {
                if (cmd == "press") InputSystem.HostPressMouse(button);
                else InputSystem.HostHoldMouse(button, cmd == "hold");
                return true;
            }
            // Enum.TryParse ignores case, so "escape" works. It also accepts numbers such as
            // "999", which IsDefined rejects, and None is not a key that can be pressed.
            if (!Enum.TryParse(name, true, out Key key) || key == Key.None || !Enum.IsDefined(key)) return false;
            // hold and release share one call with a flag: true holds the key, false lets it go.
            if (cmd == "press") InputSystem.HostPress(key);
            else InputSystem.HostHold(key, cmd == "hold");
            return true;
        }

        // A pointer click on the innermost active clickable object holding a text that is the given
        // one, or has it as one of its lines (case aside).
        static bool ClickButton(string label)
        {
            var go = Clickable(label);
            return go != null && EventSystem.HostClick(go);
        }

        // The innermost active, reachable object with a click handler and that label, or a line of it.
        public static GameObject Clickable(string label)
            => Clickable(t => t.Split('\n').Prepend(t).Any(l => string.Equals(l.Trim(), label, StringComparison.OrdinalIgnoreCase)));

        // The innermost active, reachable object with a click handler around a label the test takes:
        // a dropdown's choice rather than the full-screen catcher around it.
        public static GameObject Clickable(Func<string, bool> label)
        {
            // Objects are tried in EngineLoop.AllObjects order. The first one whose climb ends at
            // a reachable handler wins.
            foreach (var go in EngineLoop.AllObjects)
            {
                // Only the object's own texts count here, not its children's, so each climb starts
                // at the text itself.
                if (!Labels(go, false).Any(label)) continue;
                var t = go.transform;
                // Climbs from the text to its nearest ancestor with a click handler. A handler
                // that is a Behaviour must be active and enabled; other components count as they
                // are. Starting at the text is what makes the result the innermost button.
                while (t != null && !t.GetComponents<Component>().Any(c => c is IPointerClickHandler && (c is not Behaviour b || b.isActiveAndEnabled)))
                    t = t.parent;
                // An unreachable handler doesn't end the search; the next matching text is tried.
                if (t != null && EventSystem.Reachable(t.gameObject)) return t.gameObject;
            }
            return null;
        }

        // The row showing the label: the nearest parent of that text holding a clickable without a label.
        static bool ClickMore(string label)
        {
            foreach (var go in EngineLoop.AllObjects)
            {
                // Only TMP texts are matched here, by their whole plain text.
                var text = go.GetComponent<TMP_Text>();
                if (text == null || !text.enabled || !string.Equals(Plain(text.text).Trim(), label, StringComparison.OrdinalIgnoreCase)) continue;
                // Ancestors are searched from the nearest outward, so the closest row with a
                // handler is clicked. A handler qualifies only when every text under it is blank.
                for (var row = go.transform.parent; row != null; row = row.parent)
                    foreach (var c in row.GetComponentsInChildren<Component>())
                        if (c is IPointerClickHandler && !Labels(c.gameObject).Any(l => l.Trim().Length > 0) && EventSystem.HostClick(c.gameObject))
                            return true;
            }
            return false;
        }

        // An IMGUI button drawn last frame with that label is clicked when it is drawn next.
        static bool ClickImgui(string label)
        {
            // The first match in GUI.Drawn order is used.
            var drawn = GUI.Drawn.FirstOrDefault(d => string.Equals(Plain(d).Trim(), label, StringComparison.OrdinalIgnoreCase));
            if (drawn == null) return false;
            GUI.Click(drawn);
            return true;
        }

        // The labels of an object and, unless told otherwise, of its children.
        static IEnumerable<string> Labels(GameObject go, bool children = true)
        {
            // Disabled text components are skipped, and rich-text tags are removed before
            // matching.
            foreach (var t in children ? go.GetComponentsInChildren<TMP_Text>() : go.GetComponents<TMP_Text>()) if (t.enabled) yield return Plain(t.text);
            foreach (var t in children ? go.GetComponentsInChildren<Text>() : go.GetComponents<Text>()) if (t.enabled) yield return Plain(t.text);
        }

        // A label without its rich-text tags (a tag starts with a letter, / or #, so "<  AUTO  >" stays).
        public static string Plain(string text) => Regex.Replace(text ?? "", "</?[A-Za-z#][^<>]*>", "");

        // Shown: no disabled canvas or see-through canvas group above it.
        static bool Shown(GameObject go)
        {
            // Walks from the object up to the root. The first disabled Canvas, or enabled
            // CanvasGroup with alpha at or below 0, hides it.
            for (var t = go.transform; t != null; t = t.parent)
            {
                var canvas = t.GetComponent<Canvas>();
                if (canvas != null && !canvas.enabled) return false;
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && group.alpha <= 0f) return false;
            }
            return true;
        }

        static void PrintUi()
        {
            foreach (var go in EngineLoop.AllObjects)
            {
                // A hidden object is skipped with all its texts.
                if (!Shown(go)) continue;
                foreach (var c in go.GetComponents<Component>())
                {
                    // Components are read in order, so an object with several texts prints each on
                    // its own line. Empty or whitespace-only texts are dropped.
                    string text = c is TMP_Text t && t.enabled ? t.text : c is Text u && u.enabled ? u.text : null;
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    // Line breaks are shown as " / ", so each text stays on one output line.
                    output.WriteLine("  " + text.Replace("\r", "").Replace("\n", " / "));
                }
            }
            foreach (var label in GUI.Drawn)
                if (!string.IsNullOrWhiteSpace(label)) output.WriteLine("  [imgui] " + label.Replace("\n", " / "));
        }

        static void PrintLog()
        {
            List<string> lines;
            // The copy and the mark are taken under Add's lock, so a line added meanwhile is
            // printed now or next time, never twice.
            lock (logLines) { lines = logLines.Skip(logShown).ToList(); logShown = logLines.Count; }
            // The mark has still moved, so lines already echoed are not printed again.
            if (verbose) return;   // printed as they came
            foreach (var l in lines) output.WriteLine(l);
        }
    }
}
