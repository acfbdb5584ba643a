using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Torrara
{
    /// <summary>Sets up the scene's Minos Prime arena for a round: the arena switched on, the
    /// other waves, the intro and the level's music switched off, Minos idle in it, and this
    /// player placed in the arena.</summary>
    internal static class MinosArena
    {
        private static GameObject minos;
        /// <summary>The arena's centre.</summary>
        private static readonly Vector3 Center = new Vector3(405f, -598.5f, 110f);
        private static GameObject arenaRoom;
        private static int keptTold;

        /// <summary>The names of what Keep last switched back on.</summary>
        private static readonly List<string> turnedOn = new List<string>();

        /// <summary>Sets the scene up: Minos there, waiting, and this player's own spawn in the
        /// arena. True when it could be done.</summary>
        public static bool Setup(NewMovement nm)
        {
            try
            {
                var scene = SceneManager.GetActiveScene();
                var arena = Root(scene, "3 - Fuckatorium");
                if (arena == null)
                {
                    Plugin.Log.LogWarning("minos: P-1 has no '3 - Fuckatorium' here");
                    return false;
                }
                arena.SetActive(true);
                SetActive(arena, "3 Stuff/FleshPrisonWave", false);
                SetActive(arena, "3 Stuff/MinosPrimeIntro", false);
                SetActive(arena, "3 Stuff/No Enemies Version", false);
                // Minos himself, without the wave's trigger.
                var wave = arena.transform.Find("3 Stuff/MinosPrimeWave");
                if (wave == null)
                {
                    Plugin.Log.LogWarning("minos: P-1 has no Minos Prime wave here");
                    return false;
                }
                wave.gameObject.SetActive(true);
                SetActive(wave.gameObject, "Trigger (1)", false);
                arenaRoom = arena;
                var inWave = wave.Find("MinosPrime");
                minos = inWave != null ? inWave.gameObject : null;
                MinosControl.Body = minos != null ? minos.GetComponent<MinosPrime>() : null;
                if (MinosControl.Body == null)
                {
                    Plugin.Log.LogWarning("minos: P-1 has no Minos Prime here");
                    return false;
                }
                SetActive(arena, "3 Stuff/Lights", true);
                SetActive(arena, "3 Stuff/EntranceCloser", true);
                // The level's own music and reverb are switched off.
                foreach (var path in new[] { "Music 2/Ominous Ambiance 2", "Reverb", "Music 2" })
                {
                    // Only the first '/' splits, so the root name is separated from the rest, and
                    // Transform.Find takes that rest as a path.
                    var parts = path.Split(new[] { '/' }, 2);
                    var root = Root(scene, parts[0]);
                    if (root == null) continue;
                    if (parts.Length == 1) root.SetActive(false);
                    else SetActive(root, parts[1], false);
                }
                // IndexOf gives -1 for a player not in V1s, and Max clamps that to spawn 0, the
                // first V1's spot.
                if (!MinosMode.IAmMinos) Place(nm, SpawnPoint(Mathf.Max(0, MinosMode.V1s.IndexOf(Room.MyId))), 90f);
                else
                {
                    nm.ActivatePlayer();
                    var cam = nm.cc != null ? nm.cc : MonoSingleton<CameraController>.Instance;
                    if (cam != null) cam.ResetCamera(90f, 0f);
                }
                Plugin.Log.LogInfo("minos: the arena's ready");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("minos: couldn't set up the arena (" + e + ")");
                return false;
            }
        }

        /// <summary>Switches Minos on, and everything above him that the level switched off.</summary>
        public static void Wake()
        {
            if (minos != null && !minos.activeSelf) minos.SetActive(true);
            Keep(true);
        }

        /// <summary>Drops the scene's handles: the round ended, and the scene goes away with it.</summary>
        public static void Forget()
        {
            minos = null;
            arenaRoom = null;
            // keptTold is cleared so the next round logs again.
            keptTold = 0;
        }

        /// <summary>When the held Minos is far from the arena, takes the one under the arena that is in it.</summary>
        private static void Resolve()
        {
            // Another MinosPrime can sit under the arena root far from it; only x is compared,
            // with a 2000-unit margin around the centre.
            if (minos == null || arenaRoom == null || Mathf.Abs(minos.transform.position.x - MinosArena.Center.x) < 2000f) return;
            foreach (var mp in arenaRoom.GetComponentsInChildren<MinosPrime>(true))
            {
                if (mp == null) continue;
                if (Mathf.Abs(mp.transform.position.x - MinosArena.Center.x) < 2000f)
                {
                    minos = mp.gameObject;
                    MinosControl.Body = mp;
                    Plugin.Log.LogInfo("minos: the arena's live copy's Minos (" + mp.transform.parent?.parent?.name + ")");
                    return;
                }
            }
        }

        /// <summary>True when the point is outside the arena.</summary>
        public static bool Far(Vector3 at)
        {
            // Outside means more than 90 horizontally from the centre, or more than 80 above or
            // below it.
            return new Vector2(at.x - MinosArena.Center.x, at.z - MinosArena.Center.z).magnitude > 90f
                || Mathf.Abs(at.y - MinosArena.Center.y) > 80f;
        }

        /// <summary>Puts this V1 back on its own spawn.</summary>
        public static void PlaceV1(NewMovement nm)
        {
            Place(nm, SpawnPoint(Mathf.Max(0, MinosMode.V1s.IndexOf(Room.MyId))), 90f);
        }

        /// <summary>Switches back on whatever above Minos the level switched off (Minos himself too
        /// when woken).</summary>
        public static void Keep(bool woken)
        {
            Resolve();
            // Resolve may have swapped in the copy near the arena; if the held Minos is still over
            // 2000 units off along x, nothing above it is touched.
            if (minos == null || Mathf.Abs(minos.transform.position.x - MinosArena.Center.x) > 2000f) return;
            turnedOn.Clear();
            // When not woken, the walk starts at the parent, so Minos's own active state is left
            // as it is and only his ancestors are switched on.
            Transform end = woken ? minos.transform : minos.transform.parent;
            for (var t = end; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf) { t.gameObject.SetActive(true); turnedOn.Add(t.name); }
            }
            // Logged at most five times per round, since Forget resets the count.
            if (turnedOn.Count > 0 && keptTold < 5) { keptTold++; Plugin.Log.LogInfo("minos: the level switched the arena off (" + string.Join(", ", turnedOn) + "): back on"); }
        }

        /// <summary>A player's spawn in the arena: a grid of five per row, put on the ground
        /// below it when there is some.</summary>
        public static Vector3 SpawnPoint(int i)
        {
            // Five columns 6 apart centred on the arena's z, and rows 5 apart along x from 368.
            // For example, i = 7 gives column 2, so z = 110, and row 1, so x = 373.
            float z = MinosArena.Center.z + (i % 5 - 2) * 6f, x = 368f + (i / 5) * 5f;
            // The ray starts 20 above the centre height and reaches 60 down, so ground down to 40
            // below the centre is found. Triggers are ignored.
            if (Physics.Raycast(new Vector3(x, MinosArena.Center.y + 20, z), Vector3.down, out var hit, 60f, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * 1.5f;
            return new Vector3(x, MinosArena.Center.y + 1.5f, z);
        }

        private static void Place(NewMovement nm, Vector3 at, float facing)
        {
            nm.transform.position = at;
            // Velocity is cleared so the player doesn't carry earlier momentum into the spawn.
            if (nm.rb != null) nm.rb.velocity = Vector3.zero;
            var cam = nm.cc != null ? nm.cc : MonoSingleton<CameraController>.Instance;
            if (cam != null) { cam.ResetCamera(facing, 0f); cam.ApplyRotations(false); }
            nm.ActivatePlayer();
        }

        /// <summary>A scene's root with the name, if it has one.</summary>
        private static GameObject Root(Scene scene, string name)
        {
            foreach (var r in scene.GetRootGameObjects()) if (r.name == name) return r;
            return null;
        }

        private static void SetActive(GameObject under, string path, bool on)
        {
            var t = under.transform.Find(path);
            // Transform.Find also finds inactive children, so switched-off objects can be switched
            // back on.
            if (t != null && t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
        }
    }

    /// <summary>Hides V1's HUD on Minos's screen: the weapon canvas, the alternative HUD and the
    /// crosshair. Restore puts it all back.</summary>
    internal static class V1HudOff
    {
        public static bool Off { get; private set; }
        private static readonly AccessTools.FieldRef<HudController, GameObject> altOf = AccessTools.FieldRefAccess<HudController, GameObject>("altHudObj");
        private static readonly List<HudController> huds = new List<HudController>();
        private static float at = -100f; // when it was last looked for the HUDs
        private static GameObject crosshair; // the crosshair this switched off

        /// <summary>Called each frame: hides the HUD (at most four times a second) or puts it back.</summary>
        public static void Frame(bool hide)
        {
            try
            {
                if (!hide) { if (Off) Restore(); return; }
                // Unscaled time keeps the four-per-second check running while the game's time
                // scale is zero.
                if (Off && Time.unscaledTime - at < 0.25f) return;
                at = Time.unscaledTime;
                // The list is rebuilt on the first hide and whenever a held HUD has been
                // destroyed. Inactive HUDs are included.
                if (!Off || huds.Exists(h => h == null)) { huds.Clear(); huds.AddRange(UnityEngine.Object.FindObjectsOfType<HudController>(true)); }
                if (!Off) { Off = true; Plugin.Log.LogInfo("minos: V1's HUD off on Minos's screen (" + huds.Count + " HUDs)"); }
                // Every check disables the canvases again, so anything that switched them back on
                // is undone within a quarter second.
                foreach (var hud in huds)
                {
                    if (hud == null) continue;
                    var weapons = hud.gunCanvas != null ? hud.gunCanvas.GetComponent<Canvas>() : null;
                    if (weapons != null && weapons.enabled) weapons.enabled = false;
                    var alt = altOf(hud); if (alt != null && alt.activeSelf) alt.SetActive(false);
                }
                var stats = MonoSingleton<StatsManager>.Instance;
                // The crosshair is remembered so Restore can switch it back on.
                if (stats != null && stats.crosshair != null)
                { crosshair = stats.crosshair; if (crosshair.activeSelf) crosshair.SetActive(false); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("minos: couldn't hide V1's HUD (" + e.Message + ")"); Off = hide; }
        }

        /// <summary>Puts the HUD back through the game's own CheckSituation, and the crosshair.</summary>
        private static void Restore()
        {
            // Only the crosshair is switched on directly; the weapon canvas and the alternative
            // HUD are left to each HUD's CheckSituation.
            Off = false;
            foreach (var hud in huds)
            { try { if (hud != null) hud.CheckSituation(); } catch { } }
            huds.Clear();
            if (crosshair != null) crosshair.SetActive(true);
            crosshair = null;
        }
    }

    /// <summary>Chat lines: passed on to PartyChat and also drawn at the bottom left of the
    /// screen, the last eight, each shown for ten seconds and then faded out.</summary>
    internal static class ChatLines
    {
        public const byte Line = 201;
        const int Shown = 8; const float Stay = 10f, Fade = 1f;
        static readonly List<(string, float)> lines = new List<(string, float)>();
        static GUIStyle style;

        /// <summary>A line: escaped into PartyChat, and kept for drawing.</summary>
        public static void Add(string text) { PartyChat.System(Typing.Escape(text)); Keep(text); }
        /// <summary>A line from Minecraft: into PartyChat as it is, and kept for drawing.</summary>
        public static void AddFromMinecraft(string text) { PartyChat.FromMinecraft(text); Keep(text); }

        private static void Keep(string text)
        {
            lines.Add((text, Time.unscaledTime));
            // Up to 50 lines are kept, although only eight are drawn.
            if (lines.Count > 50) lines.RemoveAt(0);
        }

        /// <summary>Draws the recent lines, newest at the bottom, on a dark backing.</summary>
        public static void Draw(bool show)
        {
            if (!show || lines.Count == 0) return;
            if (style == null)
                style = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(14, Screen.height / 50), wordWrap = true };
            float h = style.fontSize * 1.4f;
            float w = Mathf.Min(Screen.width * 0.45f, 900f);
            // Drawing starts 22% up from the bottom and moves up one line height per line, so the
            // newest line sits lowest.
            float y = Screen.height - Screen.height * 0.22f;
            // Lines run from newest to oldest. Since they are stored in time order, the first
            // expired line means every older one has expired too.
            for (int n = 0, i = lines.Count - 1; i >= 0 && n < Shown; n++, i--)
            {
                float age = Time.unscaledTime - lines[i].Item2;
                if (age > Stay + Fade) break;
                // Full opacity for ten seconds, then a linear fade over one second; at 10.5 s the
                // alpha is 0.5.
                float a = age < Stay ? 1f : 1f - (age - Stay) / Fade;
                y -= h;
                var r = new Rect(16f, y, w, h);
                // The backing is drawn at 45% of the line's alpha.
                GUI.color = new Color(0f, 0f, 0f, a * 0.45f);
                GUI.DrawTexture(new Rect(r.x - 4f, r.y, r.width + 8f, r.height), Texture2D.whiteTexture);
                // A black copy offset by one pixel sits under the white text as a shadow.
                GUI.color = new Color(0f, 0f, 0f, a);
                GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), lines[i].Item1, style);
                GUI.color = new Color(1f, 1f, 1f, a);
                GUI.Label(r, lines[i].Item1, style);
            }
            // GUI.color is put back so later OnGUI drawing isn't tinted.
            GUI.color = Color.white;
        }
    }

}
