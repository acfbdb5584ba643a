/*
 * Draws an options panel each time Gui is called, building its toggle and slider tables once on
 * first use. Each call lays rows top to bottom inside a dark backing box sized from those tables.
 * Toggles write to their config entry only when the clicked state differs from it. Sliders edit a
 * working Value, which is copied from config when the panel becomes visible, snapped to Step, and
 * saved only on a real move. When ShaderPack.PanelsShown is false the panel draws nothing and
 * clears open, so reopening it reloads the slider values.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Torrara
{
    /// <summary>
    /// The in-game options screen for the new behaviours — checkboxes and sliders, shown
    /// while the panels are up. Most of them count the moment you change them (damage,
    /// PvP, how hard things hit); a few are read when a Minecraft stage starts (mobs fighting,
    /// story changes) and say so.
    /// </summary>
    internal static class TorraraOptions
    {
        private sealed class Toggle
        {
            public ConfigEntry<bool> Entry;
            public string Name;
            public bool NextStart;
        }

        /// <summary>
        /// One of Entry or IntEntry must be set: Gui reads Entry when it is non-null and otherwise
        /// uses IntEntry.
        /// </summary>
        private sealed class Slider
        {
            public ConfigEntry<float> Entry;
            public ConfigEntry<int> IntEntry;
            public string Name;
            public float Min, Max, Step;
            public bool NextStart;
            public float Value; // the number being dragged
        }

        private static Toggle[] toggles;
        private static Slider[] sliders;
        private static GUIStyle title, label, note, check;
        private static Texture2D back;
        /// <summary>
        /// Whether the panel was drawn on the previous call; a false value marks the moment it
        /// opens.
        /// </summary>
        private static bool open;

        private static void Make()
        {
            toggles = new[]
            {
                new Toggle { Entry = Plugin.PvP, Name = "PvP (players hurt each other; the host's counts)" },
                new Toggle { Entry = Plugin.DamageByDifficulty, Name = "Enemies hit harder on harder difficulties" },
                new Toggle { Entry = Plugin.BossesPierceArmour, Name = "Bosses' hits go through armour" },
                new Toggle { Entry = Plugin.NetherMiniBosses, Name = "Mini-bosses in the Nether" },
                new Toggle { Entry = Plugin.MobsFightEnemies, Name = "Minecraft mobs fight enemies", NextStart = true },
                new Toggle { Entry = Plugin.MobsAttackYouInLevels, Name = "Minecraft mobs attack you in levels", NextStart = true },
                new Toggle { Entry = Plugin.AlwaysThorns, Name = "Thorns always hits back", NextStart = true },
                new Toggle { Entry = Plugin.DigIntoLevels, Name = "Dig into ULTRAKILL's levels", NextStart = true },
                new Toggle { Entry = Plugin.FreshWorld, Name = "Fresh Minecraft world each launch", NextStart = true },
            };
            sliders = new[]
            {
                new Slider { Entry = Plugin.PvpDamage, Name = "PvP damage (the host's counts)", Min = 0.1f, Max = 3f, Step = 0.05f },
                new Slider { Entry = Plugin.BlockBrightness, Name = "Block brightness", Min = 0.05f, Max = 2f, Step = 0.05f },
                new Slider { Entry = Plugin.DamageToUltrakill, Name = "Your damage to enemies", Min = 0.05f, Max = 2f, Step = 0.05f },
                new Slider { Entry = Plugin.DamageToMinecraft, Name = "Enemies' damage to you", Min = 0.1f, Max = 3f, Step = 0.05f },
                new Slider { Entry = Plugin.BossDamage, Name = "Bosses' extra damage", Min = 0.5f, Max = 3f, Step = 0.05f },
                new Slider { IntEntry = Plugin.NetherEnemies, Name = "Enemies at a time in the Nether", Min = 0, Max = 20, Step = 1f },
                new Slider { IntEntry = Plugin.TntFuseTicks, Name = "TNT fuse (ticks)", Min = 10, Max = 80, Step = 1f, NextStart = true },
            };
        }

        public static void Gui()
        {
            // Resetting open here means the next appearance rereads every slider from config.
            if (!ShaderPack.PanelsShown) { open = false; return; }
            if (toggles == null) Make();
            if (!open) // when it opens, the numbers come from the config
            {
                open = true;
                foreach (Slider s in sliders) s.Value = s.Entry != null ? s.Entry.Value : s.IntEntry.Value;
            }
            if (title == null) title = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold };
            if (label == null) label = new GUIStyle(GUI.skin.label) { fontSize = 14 };
            if (note == null) note = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true };
            if (check == null) check = new GUIStyle(GUI.skin.toggle) { fontSize = 14 };
            // A one-pixel black texture at 70% opacity, stretched over the whole panel by
            // DrawTexture.
            if (back == null) { back = new Texture2D(1, 1); back.SetPixel(0, 0, new Color(0, 0, 0, 0.7f)); back.Apply(); }
            const float w = 340f;
            float x = 20f, y = 60f;
            // Mirrors the y steps below, plus 40 for the footnote. With 9 toggles and 7 sliders:
            // 36 + 234 + 8 + 280 + 40 = 598.
            float height = 36f + toggles.Length * 26f + 8f + sliders.Length * 40f + 40f;
            GUI.DrawTexture(new Rect(x - 10f, y - 10f, w + 20f, height + 10f), back);
            GUI.Label(new Rect(x, y, w, 30f), Brand.Title, title);
            y += 36f;
            foreach (Toggle t in toggles)
            {
                // The asterisk marks entries read only at stage start and matches the footnote.
                bool now = GUI.Toggle(new Rect(x, y, w, 24f), t.Entry.Value, " " + t.Name + (t.NextStart ? " *" : ""), check);
                // The comparison keeps an unchanged checkbox from rewriting config on every call,
                // so only real clicks are saved and logged.
                if (now != t.Entry.Value) { t.Entry.Value = now; Plugin.Log.LogInfo("options: " + t.Entry.Definition.Key + " " + (now ? "on" : "off")); }
                y += 26f;
            }
            y += 8f;
            foreach (Slider s in sliders)
            {
                // Sliders with a step of 1 or more are the integer ones and show whole numbers;
                // the rest show two decimals.
                string shown = s.Step >= 1f ? string.Format("{0:0}", s.Value) : string.Format("{0:0.00}", s.Value);
                GUI.Label(new Rect(x, y, w, 20f), s.Name + (s.NextStart ? " *" : "") + ": " + shown, label);
                float v = GUI.HorizontalSlider(new Rect(x, y + 20f, w, 16f), s.Value, s.Min, s.Max);
                // Snaps to the nearest step. For example, 0.87 with Step 0.05 gives 17.4, which
                // rounds to 17 and becomes 0.85.
                v = Mathf.Round(v / s.Step) * s.Step;
                // An untouched slider snaps back to about its own value, so the difference stays
                // near zero and nothing is written. A real move differs by at least one whole
                // step.
                if (Mathf.Abs(v - s.Value) > s.Step * 0.5f)
                {
                    s.Value = v;
                    // Float snapping can leave values such as 12.000001, so integer entries are
                    // rounded.
                    if (s.Entry != null) s.Entry.Value = v; else s.IntEntry.Value = Mathf.RoundToInt(v);
                    // Brightness is the only slider that triggers work beyond the config write. It
                    // is matched by reference to the config entry.
                    if (s.Entry == Plugin.BlockBrightness) WorldRender.BrightnessChanged(); // the lit objects now
                }
                y += 40f;
            }
            // The footnote sits just below the last slider row.
            GUI.Label(new Rect(x, y + 2f, w, 36f), "* from the next time Minecraft starts. The rest count at once.", note);
        }
    }
}
