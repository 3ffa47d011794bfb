// Stand-in for Unity's UnityEngine core types (plain, no engine): Object ("fake null"), Component,
// Behaviour, MonoBehaviour, GameObject, Transform, RectTransform. Destroy acts at once; Awake,
// OnDestroy and SendMessage targets are found by reflection.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine {
    public class Object {
        public string name;
        internal bool destroyed;

        /// <summary>
        /// Destroy acts at once, whereas Unity defers destruction until after the current frame's
        /// update. OnDisable is never sent here, and OnDestroy reaches every MonoBehaviour removed,
        /// while Unity sends it only to objects that were once active.
        /// </summary>
        public static void Destroy(Object obj) {
            if (!obj) return;
            // Unity logs an error for a Transform here instead of throwing.
            if (obj is Transform) throw new InvalidOperationException("Destroy the GameObject, not its Transform.");
            var doomed = new List<Object>();
            if (obj is GameObject go) { go.transform.Detach(); go.Collect(doomed); }
            else { if (obj is Component c) c.gameObject?.components.Remove(c); doomed.Add(obj); }
            foreach (var o in doomed) o.destroyed = true;
            foreach (var o in doomed) if (o is MonoBehaviour) Call(o, "OnDestroy");
        }

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        /// <summary>
        /// This compares references only, unlike Unity, whose Equals also counts a destroyed object
        /// as equal to null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        // Calls the parameterless method of that name (any visibility, runtime type or a base); exceptions propagate.
        private protected static void Call(object target, string method) {
            for (var t = target.GetType(); t != null; t = t.BaseType) {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); return; }
            }
        }
    }

    public class Component : Object {
        internal bool awakePending;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public T GetComponent<T>() => gameObject is null ? default : gameObject.GetComponent<T>();
    }

    public class Behaviour : Component {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject is not null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public Transform transform { get; }
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components) {
            this.name = name;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = rect ? new RectTransform() : new Transform();
            Attach(transform);
            if (components != null)
                foreach (var t in components)
                    if (t != typeof(Transform) && t != typeof(RectTransform)) Add(t);
        }

        /// <summary>
        /// This only runs deferred Awake calls, while Unity also sends OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) { active = value; Wake(); }
        public T AddComponent<T>() where T : Component => (T)Add(typeof(T));

        public T GetComponent<T>() {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        /// <summary>
        /// A missing receiver is silently skipped here, while Unity logs an error by default. This
        /// stub also calls components that are not MonoBehaviours.
        /// </summary>
        public void SendMessage(string methodName) {
            foreach (var c in components.ToArray()) if (!c.destroyed) Call(c, methodName);
        }

        void Attach(Component c) { c.gameObject = this; c.name = name; components.Add(c); }

        Component Add(Type type) {
            var c = (Component)Activator.CreateInstance(type, nonPublic: true);
            Attach(c);
            if (activeInHierarchy) Call(c, "Awake"); else c.awakePending = true;
            return c;
        }

        // Runs deferred Awake calls, parents first, once active in the hierarchy.
        internal void Wake() {
            if (destroyed || !activeInHierarchy) return;
            foreach (var c in components.ToArray())
                if (c.awakePending && !c.destroyed && activeInHierarchy) { c.awakePending = false; Call(c, "Awake"); }
            foreach (var child in transform.children.ToArray()) child.gameObject.Wake();
        }

        internal void Collect(List<Object> doomed) {
            doomed.Add(this);
            doomed.AddRange(components);
            components.Clear();
            foreach (var child in transform.children.ToArray()) child.gameObject.Collect(doomed);
        }
    }

    public class Transform : Component {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform() { }
        public Transform parent => parentTransform;
        /// <summary>World position; a plain Transform sits at its parent's.</summary>
        public virtual Vector3 position => parentTransform is null ? Vector3.zero : parentTransform.position;

        public void SetParent(Transform parent, bool worldPositionStays) {
            for (var p = parent; p is not null; p = p.parentTransform) if (ReferenceEquals(p, this)) throw new InvalidOperationException("cycle");
            Detach();
            parentTransform = parent;
            parent?.children.Add(this);
            gameObject?.Wake();
        }

        internal void Detach() { parentTransform?.children.Remove(this); parentTransform = null; }

        /// <summary>
        /// This matches a direct child's name only, while Unity's Find also accepts a
        /// slash-separated path.
        /// </summary>
        public Transform Find(string name) {
            foreach (var c in children) if (c.gameObject.name == name) return c;
            return null;
        }

        /// <summary>
        /// This only subtracts the position, while Unity also undoes rotation and scale.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 position) => position - this.position;
    }

    public sealed class RectTransform : Transform {
        internal RectTransform() { }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin {
            get => anchoredPosition - sizeDelta * pivot;
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += d * (Vector2.one - pivot); }
        }
        public Vector2 offsetMax {
            get => anchoredPosition + sizeDelta * (Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += d * pivot; }
        }

        public Rect rect {
            get {
                Vector2 ps = parent is RectTransform p ? p.rect.size : Vector2.zero;
                float w = ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        // Pivot world position: parent's pivot + anchor reference point in the parent's rect + anchoredPosition.
        public override Vector3 position {
            get {
                if (!(parent is RectTransform p)) return new Vector3(anchoredPosition.x, anchoredPosition.y, 0f);
                Rect r = p.rect; Vector3 o = p.position;
                float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x, ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
                return new Vector3(o.x + r.x + r.width * ax + anchoredPosition.x, o.y + r.y + r.height * ay + anchoredPosition.y, 0f);
            }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray) {
            Vector3 o = position; Rect r = rect;
            fourCornersArray[0] = new Vector3(o.x + r.xMin, o.y + r.yMin, 0f);
            fourCornersArray[1] = new Vector3(o.x + r.xMin, o.y + r.yMax, 0f);
            fourCornersArray[2] = new Vector3(o.x + r.xMax, o.y + r.yMax, 0f);
            fourCornersArray[3] = new Vector3(o.x + r.xMax, o.y + r.yMin, 0f);
        }
    }
}
