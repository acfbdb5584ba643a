using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Torrara
{
    // ---- The escape menu, laid out for spectating ----------
    //
    // The panel is ULTRAKILL's pause menu (MonoSingleton<OptionsManager>.Instance.pauseMenu).
    // While spectating, JOIN and STOP SPECTATING are added next to OPTIONS and the other buttons
    // are hidden; JOIN only enables when the one you're watching is joinable.
    // Restore puts the menu back as it was.
    internal static class PauseButtons
    {
        static GameObject menu, join, stop;
        static bool laidOut;
        static bool loggedMenu;

        // the box and its children as they were before the layout
        static Vector2 savedSize, savedPos;
        static readonly Dictionary<RectTransform, Vector2> savedChildren = new Dictionary<RectTransform, Vector2>();
        static readonly List<GameObject> hidden = new List<GameObject>();

        public static bool LaidOut { get { return laidOut; } }
        public static void Joinable(bool can)
        {
            Button button = join != null ? join.GetComponent<Button>() : null;
            if (button != null && button.interactable != can) button.interactable = can;
        }

        // Only does anything when the layout has to change.
        public static void Spectating(bool on, Action joinClick, Action stopClick)
        {
            var om = MonoSingleton<OptionsManager>.Instance;
            var pause = om != null ? om.pauseMenu : null;
            // A new pause panel means the cached buttons and saved positions belong to the old
            // one, so all of it is dropped and the layout starts over.
            if (pause != menu) { menu = pause; stop = null; join = null; laidOut = false; savedChildren.Clear(); hidden.Clear(); }
            // No menu, or nothing to do / already done.
            if (pause == null || on == laidOut) return;
            // Still animating (scale not yet 1).
            if (pause.activeInHierarchy && Mathf.Abs(pause.transform.localScale.y - 1f) > 0.01f) return;

            try
            {
                if (on) LayOut(pause, joinClick, stopClick);
                else Restore(pause);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("pause menu: couldn't lay it out for spectating (" + e.Message + ")");
                // Marked as done in the requested direction so a failing layout isn't retried
                // every frame; it runs again only when `on` flips.
                laidOut = on;   // don't retry every frame
            }
        }

        static void LayOut(GameObject pause, Action joinClick, Action stopClick)
        {
            RectTransform box = (RectTransform)pause.transform;
            LogMenu(pause);

            // Build JOIN and STOP SPECTATING first.
            Transform opts = pause.transform.Find("Options");
            // Without OPTIONS there is nothing to clone or align to; the menu is left untouched
            // but counted as done.
            if (opts == null) { laidOut = true; return; }
            if (join == null)
            {
                join = Make(pause, "Torrara Join", "JOIN", joinClick);
                stop = Make(pause, "Torrara Stop Spectating", "STOP SPECTATING", stopClick);
            }
            if (join == null || stop == null) { laidOut = true; return; }

            // The menu's own active buttons
            var real = new List<RectTransform>();
            // The Torrara prefix keeps our own buttons and rows out of the count.
            foreach (Transform c in pause.transform)
                if (c.gameObject.activeSelf && c.GetComponent<Button>() != null && !c.name.StartsWith("Torrara", StringComparison.Ordinal))
                    real.Add((RectTransform)c);
            float h0 = box.rect.height;
            // Top values grow downward as negative numbers, so sorting them descending puts the
            // top button first.
            real.Sort((a, b) => Top(b, h0).CompareTo(Top(a, h0)));   // highest first
            // At least four buttons are needed because want[1] to want[3] are read below.
            if (real.Count < 4 || !real.Contains((RectTransform)opts))
            {
                Plugin.Log.LogWarning(string.Format("pause menu: {0} buttons, not ULTRAKILL's five; left as it is", real.Count));
                laidOut = true; return;
            }

            // Assumes the rows are evenly spaced; this pitch sizes the shrink.
            float gap = Top(real[0], h0) - Top(real[1], h0);              // first - second
            var want = new List<float>();
            // Taken before anything is hidden or moved, so the new buttons land exactly on the old
            // second to fourth spots.
            foreach (RectTransform b in real) want.Add(Top(b, h0));       // tops, before we move anything

            // Keep the top button and OPTIONS; the others are hidden and their spots reused.
            savedSize = box.sizeDelta; savedPos = box.anchoredPosition;
            savedChildren.Clear();
            // Every child is saved, JOIN and STOP SPECTATING included, so Restore also puts those
            // back.
            foreach (Transform c in pause.transform) savedChildren[(RectTransform)c] = ((RectTransform)c).anchoredPosition;
            hidden.Clear();
            foreach (RectTransform b in real)
                if (b != real[0] && b != (RectTransform)opts)
                {
                    b.gameObject.SetActive(false);
                    hidden.Add(b.gameObject);
                }

            // Five buttons with a gap of 60 give a shrink of 60; with four buttons nothing
            // shrinks.
            float shrink = Mathf.Max(0f, (real.Count - 4) * gap);   // 4 buttons shown
            // Rows with a fixed vertical anchor keep their height from the top: shrink the box, move it so
            // its top stays put, and put those rows back.
            var fixedTop = new Dictionary<RectTransform, float>();
            foreach (Transform c in pause.transform)
            {
                RectTransform rt = (RectTransform)c;
                // Only rows with a fixed vertical anchor; stretched rows follow the box by
                // themselves. Their tops are taken against the old height.
                if (Mathf.Abs(rt.anchorMin.y - rt.anchorMax.y) < 0.0001f) fixedTop[rt] = Top(rt, h0);
            }
            box.sizeDelta -= new Vector2(0f, shrink);
            // With pivot y 0.5, shrink 60 and scale 1, the box rises by 30, which keeps its top
            // edge where it was.
            box.anchoredPosition += new Vector2(0f, (1f - box.pivot.y) * shrink * box.localScale.y);
            float h1 = h0 - shrink;
            foreach (KeyValuePair<RectTransform, float> e in fixedTop)
            {
                float t = e.Value;
                // These rows are raised by the shrink, so they keep their distance from the box's
                // bottom edge, which moved up.
                if (e.Key.name == "Torrara Button") t += shrink;
                SetTop(e.Key, t, h1);
            }

            var O = (RectTransform)opts;
            var J = (RectTransform)join.transform;
            var S = (RectTransform)stop.transform;
            // JOIN, OPTIONS and STOP SPECTATING take the second to fourth spots
            J.anchoredPosition = new Vector2(O.anchoredPosition.x, 0f);
            S.anchoredPosition = new Vector2(O.anchoredPosition.x, 0f);
            // h1 is used because the box is already shorter.
            SetTop(J, want[1], h1);
            SetTop(O, want[2], h1);
            SetTop(S, want[3], h1);

            join.SetActive(true);
            stop.SetActive(true);
            laidOut = true;
            Plugin.Log.LogInfo(string.Format("pause menu: laid out for spectating ({0} buttons, box {1:0} shorter)",
                real.Count, shrink));
        }

        static void Restore(GameObject pause)
        {
            RectTransform box = (RectTransform)pause.transform;
            // Empty when the layout gave up early; the box was never resized then, so only the
            // visibility is reset.
            if (savedChildren.Count > 0)
            {
                box.sizeDelta = savedSize; box.anchoredPosition = savedPos;
                foreach (KeyValuePair<RectTransform, Vector2> kv in savedChildren)
                    if (kv.Key != null) kv.Key.anchoredPosition = kv.Value;
            }
            foreach (GameObject g in hidden) if (g != null) g.SetActive(true);
            hidden.Clear(); savedChildren.Clear();
            if (join != null) join.SetActive(false);
            if (stop != null) stop.SetActive(false);
            laidOut = false;
            Plugin.Log.LogInfo("pause menu: put back");
        }

        // Height relative to the panel's top edge.
        static float Top(RectTransform rt, float h) { return -(1f - rt.anchorMin.y) * h + rt.anchoredPosition.y; }
        /// <summary>
        /// Inverse of Top; x is kept.
        /// </summary>
        static void SetTop(RectTransform rt, float rel, float h) { rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, rel + (1f - rt.anchorMin.y) * h); }

        // Write the panel down once
        static void LogMenu(GameObject pause)
        {
            if (loggedMenu) return;
            loggedMenu = true;
            var sb = new System.Text.StringBuilder("pause menu: ");
            var box = (RectTransform)pause.transform;
            var boxImg = pause.GetComponent<Image>();
            sb.Append(string.Format("box {0:0}x{1:0} at {2} anchors {3}-{4} pivot {5}{6};",
                box.rect.width, box.rect.height, box.anchoredPosition, box.anchorMin, box.anchorMax, box.pivot,
                boxImg != null ? " img " + (boxImg.sprite != null ? boxImg.sprite.name : "none") : ""));
            foreach (Transform c in pause.transform)
            {
                var rt = c as RectTransform;
                if (rt == null) continue;
                var img = c.GetComponent<Image>();
                sb.Append(string.Format(" {0}[{1}{2:0}x{3:0} at {4} a {5}-{6}{7}]",
                    c.name, c.gameObject.activeSelf ? "" : "off,", rt.rect.width, rt.rect.height,
                    rt.anchoredPosition, rt.anchorMin, rt.anchorMax,
                    img != null ? ",img " + (img.sprite != null ? img.sprite.name : "none") + " " + img.color : ""));
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        static GameObject Make(GameObject pause, string name, string label, Action click)
        {
            Transform opts = pause.transform.Find("Options");
            GameObject go = null;
            try
            {
                go = UnityEngine.Object.Instantiate(opts.gameObject, pause.transform);
                go.name = name;
                // The game's own scripts copied from OPTIONS are removed so they don't act on the
                // clone; Unity and TMPro components stay for looks and clicks.
                foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    string ns = mb.GetType().Namespace ?? "";
                    if (!ns.StartsWith("UnityEngine", StringComparison.Ordinal) && !ns.StartsWith("TMPro", StringComparison.Ordinal))
                        UnityEngine.Object.DestroyImmediate(mb);
                }
                Button b = go.GetComponent<Button>();
                if (b == null) throw new Exception("no Button on OPTIONS");
                // A fresh event also drops the persistent listeners copied from OPTIONS, which
                // RemoveAllListeners would leave.
                b.onClick = new Button.ButtonClickedEvent();
                b.onClick.AddListener((UnityAction)(() => { Ui.ClickSound(); if (click != null) click(); }));
                b.navigation = new Navigation { mode = Navigation.Mode.None };
                foreach (TMP_Text t in go.GetComponentsInChildren<TMP_Text>(true)) t.text = label;
                foreach (Text t in go.GetComponentsInChildren<Text>(true)) t.text = label;
                // Hidden until LayOut places it.
                go.SetActive(false);
                Plugin.Log.LogInfo("pause menu: " + label + " added");
                return go;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("pause menu: couldn't add " + label + " (" + e.Message + ")");
                // A half-built clone would otherwise stay in the menu.
                if (go != null) UnityEngine.Object.Destroy(go);
                return null;
            }
        }

        // Row pitch, the top for rows placed below the menu's buttons, and the buttons' x.
        public static bool Step(GameObject pause, out float step, out float top, out float x)
        {
            step = 0f; top = 0f; x = 0f;
            Transform quit = pause != null ? pause.transform.Find("Quit Mission") : null;
            Transform opts = pause != null ? pause.transform.Find("Options") : null;
            if (quit == null || opts == null) return false;
            RectTransform q = (RectTransform)quit, o = (RectTransform)opts;
            var menu = (RectTransform)pause.transform;
            Vector2 size = o.sizeDelta;
            // distance between OPTIONS and QUIT MISSION
            step    = Mathf.Abs(o.anchoredPosition.y - q.anchoredPosition.y);
            // For a height of 40, the fallback step is 48.
            if (step < 10f || step > 200f) step = size.y * 1.2f;   // something odd; ~×1.2 the height
            float panelTop = menu.rect.yMin - menu.rect.center.y;
            top = Mathf.Min(q.anchoredPosition.y - step*1.15f, panelTop - size.y*0.5f - step*0.45f);
            x   = o.anchoredPosition.x;
            return true;
        }
    }
}
