namespace Torrara;

using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The scrubber. A raw Slider would chase its own handle while you dragged it, so we keep our
/// own fraction and tell the game only when the user lets go.
/// </summary>
internal sealed class UiTimeline : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler {
	public float Held => at;
	public Action<float> Seek;

	/// <summary>
	/// -1 means no press is active, and Held reports it as such.
	/// </summary>
	float at = -1f;

	float Fraction(PointerEventData e) {
		var r = (RectTransform)transform;
		RectTransformUtility.ScreenPointToLocalPointInRectangle(r, e.position, e.pressEventCamera, out var p);
		// Max avoids dividing by a zero width; clamping keeps drags past either edge within 0..1.
		// 50 units into a 200-wide bar gives 0.25.
		return Mathf.Clamp01((p.x - r.rect.xMin) / Mathf.Max(1f, r.rect.width));
	}

	public void OnPointerDown(PointerEventData e) { at = Fraction(e); }
	public void OnDrag(PointerEventData e) { at = Fraction(e); }
	public void OnPointerUp(PointerEventData e) {
		if (at >= 0f) Seek?.Invoke(at);
		at = -1f;
	}
}
