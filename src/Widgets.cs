/*
 * Each widget keeps its state in fields, reacts to pointer events that Unity's EventSystem
 * delivers through the handler interfaces, and reports user actions through a delegate such as
 * Click, Changed or SetChoice. Code that calls Set on a switch, checkbox or slider updates its
 * looks without firing that delegate. Animated looks are recomputed in Update or LateUpdate from
 * unscaled time, so they keep moving whatever Time.timeScale is. OnDisable on a button, dropdown,
 * reveal or opening effect drops that widget back to a settled state, so re-enabling never resumes
 * a half-finished press, list or animation. Building and painting go through the Ui helpers.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityInput = UnityEngine.Input;

namespace Torrara
{
    // The widgets the menus are made of: buttons, switches, checkboxes, dropdowns, the
    // staggered reveal, the opening effect and sliders. Each is a MonoBehaviour on a
    // child object, update-polled.

    internal sealed class UiButton : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// Background image; while it is null, Refresh and the colour easing in Update do nothing.
        /// </summary>
        public Image Back;
        public TextMeshProUGUI Text;
        /// <summary>
        /// Extra images tinted with the same foreground colour as the label.
        /// </summary>
        public Image[] Dots;
        /// <summary>
        /// Fired on a left click when Hold is zero or less, or once when a held press fills
        /// completely.
        /// </summary>
        public Action Click;
        /// <summary>
        /// Line is used when off or not interactable; Filled only when On and interactable.
        /// </summary>
        public Sprite Line;
        public Sprite Filled;
        public bool On;
        public float Hold;            // seconds: when set, the button has to be held down this long to fire
        public bool Bare;             // leaves the background clear
        private bool hover, down;
        /// <summary>
        /// Unscaled time of the last left press, the start of the hold progress.
        /// </summary>
        private float downAt;
        /// <summary>
        /// Created lazily by Update the first time Hold is positive.
        /// </summary>
        private Image holdFill;
        /// <summary>
        /// Cleared on disable, so the first Refresh afterwards snaps straight to the wanted colour
        /// instead of easing from a stale one.
        /// </summary>
        private bool shownSet;
        /// <summary>
        /// Invoked on every pointer enter.
        /// </summary>
        public Action Hovered;

        public Color Accent = Color.white;
        public Color TextOn = Color.black;
        public bool Interactable = true;
        private Color shown = Color.white;           // eased towards the wanted colour

        /// <summary>
        /// Skips the write when the label is unchanged, so it is cheap to call every frame.
        /// </summary>
        public void Set(string label)
        {
            if (Text != null && Text.text != label)
            {
                Text.text = label;
            }
        }

        /// <summary>
        /// Checked in priority order: disabled, then pressed, then hovered while off, then the
        /// plain accent. A white accent hovered while off gives (0.51, 0.51, 0.51, 1).
        /// </summary>
        private Color Wanted()
        {
            if (!Interactable)
            {
                // A white accent becomes 0.78 grey at half alpha.
                return new Color(Accent.r * 0.78f, Accent.g * 0.78f, Accent.b * 0.78f, 0.5f);
            }
            // Hold buttons never turn red here, so the growing fill is what shows the press.
            if (down && Hold <= 0f)
            {
                // Red while you are holding down, back to normal the moment you let go.
                return new Color(1f, 0f, 0f, 1f);
            }
            if (hover && !On)
            {
                // Dimmed with the alpha left alone.
                return new Color(Accent.r * 0.51f, Accent.g * 0.51f, Accent.b * 0.51f, Accent.a);
            }
            return Accent;
        }

        /// <summary>
        /// Call after changing On, Interactable or Accent: it picks the sprite, while the colour
        /// goes on easing in Update.
        /// </summary>
        public void Refresh()
        {
            if (Back == null)
            {
                return;
            }
            Back.sprite = On && Interactable ? Filled : Line;
            if (!shownSet)
            {
                shown = Wanted();
                shownSet = true;
            }
            Paint();
        }

        private void Paint()
        {
            Back.color = Bare ? new Color(0, 0, 0, 0) : shown;
            // Grey when disabled, TextOn over the filled background when On, the accent otherwise.
            Color foreground = !Interactable ? new Color(0.6f, 0.6f, 0.6f, 0.7f) : On ? TextOn : Accent;
            if (Text != null)
            {
                Text.color = foreground;
            }
            if (Dots != null)
            {
                foreach (Image d in Dots)
                {
                    if (d != null)
                    {
                        d.color = foreground;
                    }
                }
            }
        }

        public void OnPointerEnter(PointerEventData e)
        {
            hover = true;
            Hovered?.Invoke();
        }

        public void OnPointerExit(PointerEventData e)
        {
            hover = false;
            // Leaving the button cancels the press, so a hold stops filling and the red clears.
            down = false;
        }

        public void OnPointerDown(PointerEventData e)
        {
            // Only a left press starts a press or a hold.
            if (e.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            down = true;
            downAt = Time.unscaledTime;
        }

        public void OnPointerUp(PointerEventData e)
        {
            down = false;
        }

        public void OnPointerClick(PointerEventData e)
        {
            // Hold buttons ignore clicks; they fire from Update once held long enough.
            if (!Interactable || Hold > 0f || e.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            Ui.ClickSound();
            try
            {
                Click?.Invoke();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("menu: a button failed (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// Clears pointer state so a hold can't resume on re-enable, and makes the next Refresh
        /// snap the colour.
        /// </summary>
        private void OnDisable()
        {
            hover = down = false;
            shownSet = false;
        }

        private void Update()
        {
            if (Back != null)
            {
                // The easing factor is the frame time over 0.1 s times 1.5: at 60 fps about 0.25
                // of the remaining gap per frame; Color.Lerp clamps to 1, so frames longer than
                // about 0.067 s jump straight to the target.
                Color wanted = Wanted();
                // Eases toward the wanted colour rather than writing it directly.
                shown = Color.Lerp(shown, wanted, Mathf.Clamp01(Time.unscaledDeltaTime / 0.1f) * 1.5f);
                // Within 0.01 of the target it snaps, so the colour settles instead of approaching
                // forever.
                if (((Vector4)(shown - wanted)).sqrMagnitude < 0.0001f)
                {
                    shown = wanted;
                }
                Paint();
            }

            if (Hold <= 0f)
            {
                return;
            }
            // A fill behind the button that grows from the left while it is held.
            if (holdFill == null)
            {
                RectTransform fill = Ui.Fill(transform, "Held", 4f);
                // Moving the fill first and then Back to the front leaves Back drawn lowest and
                // the fill just above it, under the label.
                fill.SetAsFirstSibling();
                holdFill = Ui.Picture(fill, Ui.SmallFill, Accent);
                holdFill.type = Image.Type.Filled;
                holdFill.fillMethod = Image.FillMethod.Horizontal;
                holdFill.fillAmount = 0f;
                Back.transform.SetAsFirstSibling();
            }
            // Progress as a fraction of Hold: with Hold 1.5 s, 0.75 s held gives a half fill;
            // letting go or becoming non-interactable drops it to 0.
            float hold = down && Interactable ? (Time.unscaledTime - downAt) / Hold : 0f;
            holdFill.fillAmount = Mathf.Clamp01(hold);
            holdFill.color = new Color(Accent.r, Accent.g, Accent.b, 0.55f);
            if (hold >= 1f)
            {
                // Cleared before the callback so a hold fires once; the user must press again to
                // repeat.
                down = false;
                Ui.ClickSound();
                try
                {
                    Click?.Invoke();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("menu: a button failed (" + ex.Message + ")");
                }
            }
        }
    }

    // A switch: a line-sprite pill with a dot that slides to the side it's on.
    internal sealed class UiSwitch : MonoBehaviour, IPointerClickHandler, IEventSystemHandler
    {
        public Image Pill;
        public Image KnobImage;
        public RectTransform Knob;
        public Action<bool> Changed;
        public bool On;

        /// <summary>
        /// Only updates looks and On; Changed is left for clicks.
        /// </summary>
        public void Set(bool on)
        {
            On = on;
            if (Pill != null)
            {
                Pill.sprite = Ui.SmallLine;
                Pill.color = Color.white;
            }
            if (KnobImage != null)
            {
                KnobImage.color = on ? Color.white : new Color(0.45f, 0.45f, 0.45f);
            }
            if (Knob != null)
            {
                // Only the knob's first coordinate depends on the state: 26 when on, 4 when off.
                Ui.Place(Knob, on ? 26f : 4f, 4f, 16f, 16f);
            }
        }

        /// <summary>
        /// Any pointer button toggles it, unlike UiButton, and Changed receives the new state.
        /// </summary>
        public void OnPointerClick(PointerEventData e)
        {
            Ui.ClickSound();
            Set(!On);
            Changed?.Invoke(On);
        }
    }

    // A squared checkbox: an outlined box with a mark that shows when ticked.
    internal sealed class UiCheck : MonoBehaviour, IPointerClickHandler, IEventSystemHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public Image Box;
        public Image Mark;
        public Action<bool> Changed;
        public bool On;
        private bool over;

        /// <summary>
        /// Sets looks without invoking Changed.
        /// </summary>
        public void Set(bool on)
        {
            On = on;
            if (Mark != null)
            {
                Mark.enabled = on;
            }
            Tint();
        }

        /// <summary>
        /// Box and mark share one tint, so hovering greys the whole control.
        /// </summary>
        private void Tint()
        {
            // Greyed while the mouse is over it.
            Color tint = over ? new Color(0.55f, 0.55f, 0.55f) : Color.white;
            if (Box != null)
            {
                Box.color = tint;
            }
            if (Mark != null)
            {
                Mark.color = tint;
            }
        }

        public void OnPointerEnter(PointerEventData e)
        {
            over = true;
            Tint();
        }

        public void OnPointerExit(PointerEventData e)
        {
            over = false;
            Tint();
        }

        public void OnPointerClick(PointerEventData e)
        {
            Ui.ClickSound();
            Set(!On);
            Changed?.Invoke(On);
        }
    }

    // A dropdown that opens a list of choices under its button.
    internal sealed class UiDropdown : MonoBehaviour
    {
        /// <summary>
        /// Get returns the current index and SetChoice stores a new one; Show indexes Choices after
        /// clamping, so Choices needs at least one entry.
        /// </summary>
        public UiButton Button;
        public string[] Choices;
        public Func<int> Get;
        public Action<int> SetChoice;
        public float Size;

        /// <summary>
        /// The index the label now shows; -1 makes the next Show redraw.
        /// </summary>
        private int shown = -1;
        public RectTransform Arrow;
        private GameObject open;

        /// <summary>
        /// Runs every frame from Update but only relabels when the index changes. The arrow sits 10
        /// px past the label's measured width from the text's left offset: an offset of 8 and a
        /// width of 60 put it at 78.
        /// </summary>
        public void Show()
        {
            int pick = Mathf.Clamp(Get(), 0, Choices.Length - 1);
            if (pick == shown)
            {
                return;
            }
            shown = pick;
            Button.Set(Choices[pick]);
            float width = Button.Text.GetPreferredValues(Choices[pick]).x;
            RectTransform text = (RectTransform)Button.Text.transform;
            Arrow.anchoredPosition = new Vector2(text.offsetMin.x + width + 10f, -1f);
        }

        private void Update()
        {
            Show();
        }

        /// <summary>
        /// A second call while the list is open closes it instead.
        /// </summary>
        public void Toggle()
        {
            if (open != null)
            {
                Close();
                return;
            }
            Canvas canvas = GetComponentInParent<Canvas>();
            // Parenting to the root canvas, which adds the list as its last child, draws it above
            // the menu's other children.
            Transform parent = canvas != null ? canvas.rootCanvas.transform : transform.root;
            // A direct child of the root canvas, with a clear full-screen catcher that
            // closes the list on a click anywhere else.
            open = new GameObject("Torrara dropdown", typeof(RectTransform));
            RectTransform list = (RectTransform)open.transform;
            list.SetParent(parent, false);
            list.anchorMin = Vector2.zero;
            list.anchorMax = Vector2.one;
            list.offsetMin = list.offsetMax = Vector2.zero;
            Image shade = open.AddComponent<Image>();
            shade.color = new Color(0, 0, 0, 0);
            shade.raycastTarget = true;
            Button catcher = open.AddComponent<Button>();
            catcher.transition = Selectable.Transition.None;
            catcher.onClick.AddListener(Close);

            // Placed from the button's corners on screen, just under it.
            RectTransform tile = (RectTransform)transform;
            // Each row is 4 px shorter than the tile: a 40 px tile with 3 choices gives 36 px rows
            // and a 116 px body.
            float width = tile.rect.width;
            float height = tile.rect.height - 4f;
            RectTransform body = Ui.Rect(list, "List", 0f, 0f, width, 8f + Choices.Length * height);
            Vector3[] corners = new Vector3[4];
            tile.GetWorldCorners(corners);
            // The body is placed at the tile's bottom-left world corner, then moved 4 units down.
            body.position = corners[0];
            body.anchoredPosition += new Vector2(0f, -4f);

            Image outline = Ui.Picture(body, Ui.SmallLine, Color.white);
            Ui.Sliced(outline, 2.5f);
            // Catches clicks on the list's frame so they don't reach the full-screen catcher and
            // close it.
            outline.raycastTarget = true;
            Ui.Picture(Ui.Fill(body, "Black", 3f), null, new Color(0.02f, 0.02f, 0.02f, 0.97f)).transform.SetAsFirstSibling();

            for (int i = 0; i < Choices.Length; i++)
            {
                // A per-iteration copy so each row's callback keeps its own index.
                int pick = i;
                UiButton choice = Ui.Button(body, Choices[i], Size, () =>
                {
                    SetChoice(pick);
                    // Forces a relabel even if the stored index equals the one shown.
                    shown = -1;
                    Show();
                    Close();
                    return;
                }, 4f, 4f + i * height, width - 8f, height, TextAlignmentOptions.MidlineLeft, true, 0.01f);
                // Highlights the row for the current value.
                choice.On = i == Mathf.Clamp(Get(), 0, Choices.Length - 1);
                choice.Refresh();
            }
            Ui.Refont(list);
        }

        public void Close()
        {
            if (open != null)
            {
                Destroy(open);
            }
            open = null;
        }

        /// <summary>
        /// The list is a separate object under the canvas, so it is destroyed here rather than left
        /// open after the dropdown hides.
        /// </summary>
        private void OnDisable()
        {
            Close();
        }
    }

    // Rows faded in, staggered top to bottom.
    internal sealed class UiReveal : MonoBehaviour
    {
        /// <summary>
        /// Delay per row step; Fade is each row's fade length. A row on step 2 starts at 0.07 s and
        /// is fully shown at 0.15 s.
        /// </summary>
        private const float Step = 0.035f;
        private const float Fade = 0.08f;

        private readonly List<(CanvasGroup g, RectTransform r, float delay, Vector2 resting)> items = new List<(CanvasGroup, RectTransform, float, Vector2)>();
        private float started = -1f;

        public void Play(Transform[] containers)
        {
            // Restores any reveal still running first, so resting positions are read from settled
            // rows, not mid-slide ones.
            Finish();
            List<(RectTransform r, float top, float left)> all = new List<(RectTransform, float, float)>();
            Vector3[] corners = new Vector3[4];
            foreach (Transform container in containers)
            {
                if (container == null)
                {
                    continue;
                }
                foreach (Transform child in container)
                {
                    // Only direct children of each container are animated, and marked rows are
                    // left alone.
                    if (!(child is RectTransform r) || child.GetComponent<UiRevealSkip>() != null)
                    {
                        continue;
                    }
                    r.GetWorldCorners(corners);
                    // Corner 1 is the top-left; it is taken in this object's space so rows from
                    // different containers compare.
                    Vector3 top = transform.InverseTransformPoint(corners[1]);
                    all.Add((r, top.y, top.x));
                }
            }
            // Sorted by descending top edge, so from the top down.
            all.Sort((a, b) => b.top.CompareTo(a.top));
            int fromTop = -1;
            // Starting at MaxValue makes the first row open step 0.
            float lastTop = float.MaxValue;
            foreach ((RectTransform r, float top, float left) in all)
            {
                // a new delay step when a row's top edge is more than 12px below the last
                // step's
                if (lastTop - top > 12f)
                {
                    // Rows are measured against the first row of the current step, not the
                    // previous row: tops 100, 95 and 80 give steps 0, 0 and 1.
                    fromTop++;
                    lastTop = top;
                }
                CanvasGroup group = r.GetComponent<CanvasGroup>();
                if (group == null)
                {
                    group = r.gameObject.AddComponent<CanvasGroup>();
                }
                group.alpha = 0f;
                // the tile's own position is the layout's to set while a group is in
                // control; only loose rows get moved.
                bool laidOut = r.parent != null && r.parent.GetComponent<LayoutGroup>() != null;
                // A null rect means the row is only faded, not moved.
                items.Add((group, laidOut ? null : r, fromTop * Step, r.anchoredPosition));
            }
            started = Time.unscaledTime;
            // Applied at once so every row starts hidden and 6 units above its place on this
            // frame.
            Update();
        }

        private void Update()
        {
            if (started < 0f)
            {
                return;
            }
            float age = Time.unscaledTime - started;
            bool done = true;
            foreach ((CanvasGroup g, RectTransform r, float delay, Vector2 resting) in items)
            {
                if (g == null)
                {
                    continue;
                }
                // Rows whose delay hasn't passed stay at 0.
                float t = Mathf.Clamp01((age - delay) / Fade);
                g.alpha = t;
                if (r != null)
                {
                    r.anchoredPosition = resting + new Vector2(0f, 6f * (1f - t));
                }
                // The reveal ends only when every remaining row is fully shown; destroyed rows are
                // skipped.
                done &= t >= 1f;
            }
            if (done)
            {
                Finish();
            }
        }

        // Puts every row back at full opacity and its resting place.
        public void Finish()
        {
            foreach ((CanvasGroup g, RectTransform r, float delay, Vector2 resting) in items)
            {
                if (g != null)
                {
                    g.alpha = 1f;
                }
                if (r != null)
                {
                    r.anchoredPosition = resting;
                }
            }
            items.Clear();
            started = -1f;
        }

        private void OnDisable()
        {
            Finish();
        }
    }

    // A row that opts out of the staggered reveal.
    internal sealed class UiRevealSkip : MonoBehaviour
    {
    }

    // A panel's opening: fades in and grows slightly to full size.
    internal sealed class UiOpenEffect : MonoBehaviour
    {
        /// <summary>
        /// Found or added on the first Play and kept.
        /// </summary>
        private CanvasGroup group;
        private const float Length = 0.16f;
        private float at = -1f;

        /// <summary>
        /// Restarts from the beginning even if an opening is still running.
        /// </summary>
        public void Play()
        {
            if (group == null)
            {
                group = GetComponent<CanvasGroup>();
                if (group == null)
                {
                    group = gameObject.AddComponent<CanvasGroup>();
                }
            }
            at = Time.unscaledTime;
            Apply(0f);
        }

        private void Update()
        {
            if (at < 0f)
            {
                return;
            }
            float t = Mathf.Clamp01((Time.unscaledTime - at) / Length);
            Apply(t);
            if (t >= 1f)
            {
                at = -1f;
            }
        }

        // Cubic ease-out, reaching full at Length.
        private void Apply(float t)
        {
            // At t = 0.5, p is 0.875, giving a scale of about 0.993.
            float p = 1f - Mathf.Pow(1f - t, 3f);
            group.alpha = p;
            // An object with its own Canvas is only faded, not scaled.
            if (GetComponent<Canvas>() == null)
            {
                transform.localScale = Vector3.one * Mathf.Lerp(0.94f, 1f, p);
            }
        }

        /// <summary>
        /// A panel hidden mid-opening comes back fully shown at normal size.
        /// </summary>
        private void OnDisable()
        {
            if (group != null)
            {
                group.alpha = 1f;
            }
            transform.localScale = Vector3.one;
            at = -1f;
        }
    }

    // A slider: a handle travelling along an area, with a fill behind it.
    internal sealed class UiSlider : MonoBehaviour, IPointerDownHandler, IEventSystemHandler, IDragHandler
    {
        public RectTransform Area;
        public RectTransform FillRect;
        public RectTransform HandleRect;
        public Action<float> Changed;
        public float Value { get; private set; }

        /// <summary>
        /// Starts true so the first LateUpdate places the handle for whatever Value was set before
        /// layout.
        /// </summary>
        private bool pending = true;

        public void Set(float v)
        {
            Value = Mathf.Clamp01(v);
            if (Area == null)
            {
                return;
            }
            float width = Area.rect.width;
            if (width <= 1f)
            {
                // Not laid out yet: LateUpdate lands it the frame sizes are real; without
                // this the thumb spent its first frames at the left.
                pending = true;
                return;
            }
            float handle = HandleRect != null ? HandleRect.rect.width : 0f;
            // How far the handle's left edge travels: width 200, handle 20 and value 0.5 give 90,
            // and the fill then reaches 100, the handle's centre.
            float inside = Value * Mathf.Max(0f, width - handle);
            if (HandleRect != null)
            {
                HandleRect.anchoredPosition = new Vector2(inside, HandleRect.anchoredPosition.y);
            }
            if (FillRect != null)
            {
                FillRect.sizeDelta = new Vector2(Mathf.Max(0f, inside + handle * 0.5f), FillRect.sizeDelta.y);
                // Under 2 px the fill is hidden, so a value near zero shows no sliver.
                FillRect.gameObject.SetActive(inside + handle * 0.5f > 2f);
            }
        }

        private void LateUpdate()
        {
            if (pending)
            {
                pending = false;
                Set(Value);
            }
        }

        public void OnPointerDown(PointerEventData e)
        {
            Drag(e);
        }

        public void OnDrag(PointerEventData e)
        {
            Drag(e);
        }

        /// <summary>
        /// Centres the handle under the pointer: with xMin -100, width 200 and a 20 px handle, a
        /// point at x 0 gives (0 + 100 - 10) / 180 = 0.5; Set clamps points beyond either end, and
        /// the Max keeps the divisor at least 1.
        /// </summary>
        private void Drag(PointerEventData e)
        {
            Vector2 point;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(Area, e.position, e.pressEventCamera, out point))
            {
                return;
            }
            Rect r = Area.rect;
            float handle = HandleRect != null ? HandleRect.rect.width : 0f;
            Set((point.x - r.xMin - handle * 0.5f) / Mathf.Max(1f, r.width - handle));
            try
            {
                // Fires on every press and drag event, even when the value hasn't changed.
                Changed?.Invoke(Value);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("menu: a slider failed (" + ex.Message + ")");
            }
        }
    }
}
