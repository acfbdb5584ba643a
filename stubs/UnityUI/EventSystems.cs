// Stand-in for Unity's UnityEngine.EventSystems (the host is not on this machine): only what the plugin uses, plus host clicks and drags.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        protected readonly EventSystem system;
        public BaseEventData(EventSystem eventSystem) { system = eventSystem; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button;
        public Vector2 position;
        public Vector2 delta;
        public Camera pressEventCamera;
        public RaycastResult pointerCurrentRaycast;
    }

    public class BaseInputModule : UIBehaviour { }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();
        private GameObject selected;
        private GameObject hovered;

        /// <summary>
        /// Every constructed EventSystem joins this list, while Unity adds a system only in
        /// OnEnable and drops it in OnDisable; current still skips destroyed and inactive ones.
        /// </summary>
        public EventSystem() { systems.Add(this); }

        public static EventSystem current
        {
            get
            {
                systems.RemoveAll(s => s == null);
                foreach (var s in systems) if (s.isActiveAndEnabled) return s;
                return null;
            }
        }

        public GameObject currentSelectedGameObject => selected;
        /// <summary>
        /// Only stores the object and sends no events, unlike Unity, which sends OnDeselect to the
        /// old selection and OnSelect to the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) { this.selected = selected; }
        /// <summary>
        /// True only while a host click or HostHover has left an active object marked as hovered,
        /// unlike Unity, which asks the current input module about the pointer.
        /// </summary>
        public bool IsPointerOverGameObject() => hovered != null && hovered.activeInHierarchy;

        // Host side: a full left click (enter, down, up, click, exit) on the handlers at or above target.
        public static bool HostClick(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left, Vector2? position = null)
        {
            if (!Reachable(target)) return false;
            var es = current;
            var e = new PointerEventData(es) { button = button, position = position ?? Center(target) };
            e.pointerCurrentRaycast = new RaycastResult { gameObject = target };
            Send<IPointerEnterHandler>(target, h => h.OnPointerEnter(e));
            if (es != null) es.hovered = target;
            Send<IPointerDownHandler>(target, h => h.OnPointerDown(e));
            var click = Handler<IPointerClickHandler>(target);
            if (es != null && click != null) es.SetSelectedGameObject(click);
            Send<IPointerUpHandler>(target, h => h.OnPointerUp(e));
            if (click != null) Send<IPointerClickHandler>(click, h => h.OnPointerClick(e));
            Send<IPointerExitHandler>(target, h => h.OnPointerExit(e));
            if (es != null) es.hovered = null;
            return true;
        }

        // Host side: the left button pressed on target (enter, down), or let go there (up, exit), for a held press.
        public static bool HostPress(GameObject target, bool down)
        {
            if (!Reachable(target)) return false;
            var e = new PointerEventData(current) { button = PointerEventData.InputButton.Left, position = Center(target) };
            if (down) { Send<IPointerEnterHandler>(target, h => h.OnPointerEnter(e)); Send<IPointerDownHandler>(target, h => h.OnPointerDown(e)); }
            else { Send<IPointerUpHandler>(target, h => h.OnPointerUp(e)); Send<IPointerExitHandler>(target, h => h.OnPointerExit(e)); }
            return true;
        }

        // A pointer reaches an active object unless a canvas group on the way up blocks raycasts.
        public static bool Reachable(GameObject target)
        {
            if (target == null || !target.activeInHierarchy) return false;
            for (var t = target.transform; t != null; t = t.parent)
            {
                // Only canvas groups are checked, with no Graphic or raycaster needed under the
                // pointer as in Unity's UI raycasting.
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled)
                {
                    if (!g.blocksRaycasts) return false;
                    if (g.ignoreParentGroups) break;
                }
            }
            return true;
        }

        // Host side: press at from, drag in steps to to, release.
        public static bool HostDrag(GameObject target, Vector2 from, Vector2 to, int steps = 4)
        {
            if (!Reachable(target)) return false;
            var e = new PointerEventData(current) { button = PointerEventData.InputButton.Left, position = from };
            e.pointerCurrentRaycast = new RaycastResult { gameObject = target };
            Send<IPointerDownHandler>(target, h => h.OnPointerDown(e));
            var drag = Handler<IDragHandler>(target);
            for (var i = 1; i <= Math.Max(1, steps); i++)
            {
                var next = Vector2.Lerp(from, to, (float)i / Math.Max(1, steps));
                e.delta = next - e.position;
                e.position = next;
                if (drag != null) Send<IDragHandler>(drag, h => h.OnDrag(e));
            }
            Send<IPointerUpHandler>(target, h => h.OnPointerUp(e));
            return true;
        }

        // Host side: the pointer rests over target (null: over nothing).
        public static void HostHover(GameObject target)
        {
            var es = current;
            if (es == null) return;
            var e = new PointerEventData(es);
            if (es.hovered != null && es.hovered != target) Send<IPointerExitHandler>(es.hovered, h => h.OnPointerExit(e));
            es.hovered = target;
            if (target != null) Send<IPointerEnterHandler>(target, h => h.OnPointerEnter(e));
        }

        private static GameObject Handler<T>(GameObject root) where T : class, IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                foreach (var c in t.gameObject.GetComponents<Component>())
                    if (c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)) return t.gameObject;
            return null;
        }

        private static void Send<T>(GameObject root, Action<T> call) where T : class, IEventSystemHandler
        {
            var target = Handler<T>(root);
            if (target == null || !target.activeInHierarchy) return;
            foreach (var c in target.GetComponents<Component>())
                if (c is T handler && (!(c is Behaviour b) || b.isActiveAndEnabled)) call(handler);
        }

        private static Vector2 Center(GameObject target)
        {
            if (!(target.transform is RectTransform rt)) return Vector2.zero;
            var r = rt.rect;
            var p = rt.TransformPoint(new Vector3(r.center.x, r.center.y, 0f));
            return new Vector2(p.x, p.y);
        }
    }
}
