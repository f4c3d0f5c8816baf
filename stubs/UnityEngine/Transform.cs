// Stand-in for the Unity engine: the transform tree, RectTransform layout math, canvases and the
// screen-point tests. Screen space is the root canvas's space with its origin at the bottom-left corner.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal List<Transform> children = new List<Transform>();

        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value.x, value.y, value.z); }

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        // Direct children by name, inactive ones included; "a/b" walks down.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null)
                    return null;
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public virtual void SetParent(Transform p, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            GameObject.Wake(this);
        }

        internal Transform ReplaceWith(Transform t)
        {
            t.parentTransform = parentTransform;
            t.children = children;
            t.localScale = localScale;
            t.localRotation = localRotation;
            foreach (var child in children)
                child.parentTransform = t;
            if (parentTransform != null)
                parentTransform.children[parentTransform.children.IndexOf(this)] = t;
            gameObject.components[0] = t;
            Kill();
            return t;
        }
    }

    // Unity's model: the anchors span a region of the parent rect; sizeDelta is the size beyond that region,
    // anchoredPosition places the pivot relative to the anchors' reference point.
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // A root (no RectTransform parent, e.g. the canvas) has a zero parent rect, so its size is sizeDelta.
        Rect ParentRect => parentTransform is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                var p = ParentRect;
                var size = Vector2.Scale(new Vector2(p.width, p.height), anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 PivotInParent
        {
            get
            {
                var p = ParentRect;
                var anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return new Vector2(p.x, p.y) + Vector2.Scale(new Vector2(p.width, p.height), anchor) + anchoredPosition;
            }
        }

        static Vector2 Rotate(Vector2 v, float degrees)
        {
            var r = degrees * Math.PI / 180;
            float c = (float)Math.Cos(r), s = (float)Math.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        internal Vector2 LocalToScreen(Vector2 local)
        {
            if (!(parentTransform is RectTransform p))
                return local - new Vector2(rect.x, rect.y);
            var inParent = PivotInParent + Rotate(Vector2.Scale(local, localScale), localEulerAngles.z);
            return p.LocalToScreen(inParent);
        }

        internal Vector2 ScreenToLocal(Vector2 screen)
        {
            if (!(parentTransform is RectTransform p))
                return screen + new Vector2(rect.x, rect.y);
            var v = Rotate(p.ScreenToLocal(screen) - PivotInParent, -localEulerAngles.z);
            return new Vector2(v.x / localScale.x, v.y / localScale.y);
        }

        // With worldPositionStays the pivot keeps its screen position (size and scale are not adjusted).
        public override void SetParent(Transform p, bool worldPositionStays)
        {
            var before = LocalToScreen(Vector2.zero);
            base.SetParent(p, worldPositionStays);
            if (worldPositionStays && p is RectTransform)
                anchoredPosition += ((RectTransform)p).ScreenToLocal(before) - ((RectTransform)p).ScreenToLocal(LocalToScreen(Vector2.zero));
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // cam is ignored, so points are always mapped as for a Screen Space Overlay canvas,
            // for which Unity also expects a null camera. Unity returns false when the screen ray
            // misses the rect's plane, while here the result is false only for a NaN or infinite
            // local point.
            localPoint = rect.ScreenToLocal(screenPoint);
            return !float.IsNaN(localPoint.x + localPoint.y) && !float.IsInfinity(localPoint.x + localPoint.y);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        /// <summary>
        /// Empty here, while Unity uses this call to run pending canvas and layout updates. This
        /// stub needs none, because rect is computed again on every read.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class Camera : Behaviour { }
}
