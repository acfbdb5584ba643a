using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Torrara;

// Grows an element's height with an ease-out curve and fades its group in.
// The layout element and the parent layout follow the height on every step.
internal sealed class UiGrow : MonoBehaviour
{
    /// <summary>
    /// A negative start time marks the animation as idle.
    /// </summary>
    float from, to, at = -1f;
    CanvasGroup fade;

    const float Length = 0.24f;

    public void Play(float from, float to, CanvasGroup fade)
    {
        this.from = from;
        this.to = to;
        this.fade = fade;
        // Unscaled time keeps the animation running while timeScale is 0.
        at = Time.unscaledTime;
        Apply(0f);
    }

    void Update()
    {
        if (at < 0f)
        {
            return;
        }
        float p = Mathf.Clamp01((Time.unscaledTime - at) / Length);
        Apply(p);
        if (p >= 1f)
        {
            at = -1f;
        }
    }

    void Apply(float t)
    {
        // Cubic ease-out, so t = 0.5 already covers 87.5% of the height change.
        float e = 1f - Mathf.Pow(1f - t, 3f);
        float h = Mathf.Lerp(from, to, e);
        var rt = (RectTransform)transform;
        rt.sizeDelta = new Vector2(rt.sizeDelta.x, h);
        var le = GetComponent<LayoutElement>();
        if (le != null)
        {
            le.preferredHeight = h;
            le.minHeight = h;
        }
        if (fade != null)
        {
            // Alpha stays 0 for the first fifth of the run, then rises linearly, so t = 0.6 gives
            // 0.5.
            fade.alpha = Mathf.Clamp01((t - 0.2f) / 0.8f);
        }
        if (transform.parent is RectTransform parent)
        {
            // Marking the parent lets sibling elements move with the new height.
            LayoutRebuilder.MarkLayoutForRebuild(parent);
        }
    }
}

// Turns an armed button off again once another file is armed or three
// seconds have passed since arming.
internal sealed class UiDisarm : MonoBehaviour
{
    UiButton button;
    string file;

    public void Watch(UiButton b, string f)
    {
        button = b;
        file = f;
    }

    void Update()
    {
        if (button == null || !button.On)
        {
            return;
        }
        if (Replays.armedFile != file || Time.unscaledTime - Replays.armedAt >= 3f)
        {
            button.On = false;
            button.Refresh();
        }
    }
}
