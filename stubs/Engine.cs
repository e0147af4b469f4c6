// Stand-in for the Unity engine: objects, components, transforms, cameras, textures, time, and the loop that the
// example and the tests drive in place of the engine. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        private static int made;
        private int id = ++made;
        internal bool gone;
        public virtual string name { get; set; }
        public int GetInstanceID() => id;
        internal void Renew() { id = ++made; gone = false; }
        private static bool Live(Object o) => !ReferenceEquals(o, null) && !o.gone;
        // A destroyed object compares equal to null, as in the engine.
        public static implicit operator bool(Object o) => Live(o);
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || !Live(a) && !Live(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => id;

        /// <summary>
        /// Destroy acts at once here, so the object already compares equal to null on the next
        /// line; in Unity, Destroy waits until the end of the current frame, and only
        /// DestroyImmediate removes the object at once.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o) {
            if (!Live(o)) return;
            if (o is GameObject g) g.Kill();
            else if (o is Component c) { c.gameObject.components.Remove(c); c.Gone(); }
            else o.gone = true;
        }
        public static T FindObjectOfType<T>() where T : Object => Active<T>().FirstOrDefault();
        // The components of a type on every object active in the scene.
        internal static IEnumerable<T> Active<T>() => GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>());
        // Copies the object with its children and components; references inside the copy point at the copy.
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays) {
            // Copies are not woken here; in Unity, Awake runs on the active copies during
            // Instantiate, while this stub wakes them at the next Loop.Frame.
            var map = new Dictionary<Object, Object>();
            var copy = original.Clone(map);
            foreach (var c in map.Values.OfType<Component>()) c.Remap(map);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }
    }

    public sealed class GameObject : Object {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public int layer;

        public GameObject(string name, params Type[] types) : this(name) {
            Add(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var t in types.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
        }
        private GameObject(string name) { this.name = name; all.Add(this); }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here: no OnEnable or OnDisable is called, and behaviours that have
        /// not woken wait for the next Loop.Frame, whereas Unity calls Awake and OnEnable as the
        /// object becomes active.
        /// </summary>
        public void SetActive(bool on) => active = on;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) {
            var c = Add((Component)Activator.CreateInstance(type, true));
            // Unity also calls OnEnable here; this stub never calls OnEnable or OnDisable.
            if (c is MonoBehaviour m && activeInHierarchy) m.Wake();
            return c;
        }
        private Component Add(Component c) { c.gameObject = this; components.Add(c); return c; }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        private void Collect<T>(List<T> found, bool includeInactive) {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        internal GameObject Clone(Dictionary<Object, Object> map) {
            var g = new GameObject(name) { layer = layer, active = active };
            map[this] = g;
            foreach (var c in components) map[c] = g.Add(c.Copy());
            foreach (var child in transform.children) child.gameObject.Clone(map).transform.SetParent(g.transform, false);
            return g;
        }
        internal void Kill() {
            foreach (var child in transform.children.ToArray()) child.gameObject.Kill();
            transform.SetParent(null, false);
            foreach (var c in components) c.Gone();
            gone = true;
            all.Remove(this);
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual Component Copy() {
            var c = (Component)MemberwiseClone();
            c.Renew();
            return c;
        }
        internal void Remap(Dictionary<Object, Object> map) {
            for (var t = GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(this) is Object o && map.TryGetValue(o, out var to)) f.SetValue(this, to);
        }
        internal virtual void Gone() => gone = true;
    }

    public class Behaviour : Component {
        /// <summary>
        /// A plain field here, so changing it calls neither OnEnable nor OnDisable as it does in
        /// Unity.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour {
        internal bool awake, started;
        /// <summary>
        /// Starts even on an inactive object and keeps running while that object is inactive,
        /// stopping only once the owner is destroyed; Unity refuses to start a coroutine on an
        /// inactive object and stops its coroutines when the object is deactivated.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) {
            var c = new Coroutine(this, routine);
            Loop.routines.Add(c);
            c.Step();
            return c;
        }
        internal void Wake() { awake = true; Call("Awake"); }
        internal void Call(string method) {
            var m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // The engine logs what a behaviour throws and goes on.
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException x) { Debug.Log(x.InnerException); }
        }
        internal override Component Copy() {
            var m = (MonoBehaviour)base.Copy();
            m.awake = m.started = false;
            return m;
        }
        internal override void Gone() {
            base.Gone();
            if (awake) Call("OnDestroy");
        }
    }

    public sealed class WaitForFixedUpdate { }
    public sealed class WaitForSeconds {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine {
        private readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        private object wait;
        private int frame;
        private float until;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }
        internal bool Due(bool fixedStep) {
            if (fixedStep || wait is WaitForFixedUpdate) return fixedStep && wait is WaitForFixedUpdate;
            return Time.frameCount > frame && Time.time >= until;
        }
        internal void Step() {
            try { done = !owner || !routine.MoveNext(); }
            catch (Exception x) { Debug.Log(x); done = true; }
            if (done) return;
            wait = routine.Current;
            frame = Time.frameCount;
            until = wait is WaitForSeconds s ? Time.time + s.seconds : 0f;
        }
    }

    public static class Time {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>The engine's loop, driven by the example and the tests: each frame advances time, runs the fixed
    /// steps that fit, then Update and LateUpdate, stepping coroutines where the engine does.</summary>
    public static class Loop {
        public const float FixedStep = 0.02f;
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        private static float fixedTime;

        public static void Run(float seconds, float dt = 0.02f) {
            for (int i = (int)Math.Round(seconds / dt); i > 0; i--) Frame(dt);
        }
        public static void Frame(float dt) {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            foreach (var m in Live()) {
                if (!m.awake) m.Wake();
                if (!m.started) { m.started = true; m.Call("Start"); }
            }
            while (fixedTime + FixedStep <= Time.time + 1e-5f) {
                fixedTime += FixedStep;
                Call("FixedUpdate");
                Resume(true);
            }
            Call("Update");
            Resume(false);
            Call("LateUpdate");
        }
        private static MonoBehaviour[] Live() => Object.Active<MonoBehaviour>().Where(m => m.enabled).ToArray();
        private static void Call(string method) {
            foreach (var m in Live()) if (m) m.Call(method);
        }
        private static void Resume(bool fixedStep) {
            foreach (var c in routines.ToArray()) if (c.Due(fixedStep)) c.Step();
            routines.RemoveAll(c => c.done);
        }
    }

    public class Transform : Component {
        internal List<Transform> children = new List<Transform>();
        private Transform dad;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;
        public virtual Vector3 localPosition { get; set; }
        public Transform parent => dad;
        public Vector3 position {
            get => dad ? dad.TransformPoint(localPosition) : localPosition;
            set => localPosition = dad ? dad.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation {
            get => dad ? dad.rotation * localRotation : localRotation;
            set => localRotation = dad ? Quaternion.Inverse(dad.rotation) * value : value;
        }
        public Vector3 lossyScale => dad ? Vector3.Scale(dad.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) {
            var v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return dad ? dad.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 p) {
            var v = Quaternion.Inverse(localRotation) * ((dad ? dad.InverseTransformPoint(p) : p) - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
        public void SetParent(Transform to, bool worldPositionStays = true) {
            Vector3 at = position, scale = lossyScale;
            Quaternion turned = rotation;
            if (dad) dad.children.Remove(this);
            dad = to;
            if (to) to.children.Add(this);
            if (!worldPositionStays) return;
            position = at;
            rotation = turned;
            localScale = to ? new Vector3(scale.x / to.lossyScale.x, scale.y / to.lossyScale.y, scale.z / to.lossyScale.z) : scale;
        }
        public Transform Find(string path) {
            var t = this;
            foreach (var step in path.Split('/')) if ((t = t.children.FirstOrDefault(c => c.name == step)) == null) return null;
            return t;
        }
        public int GetSiblingIndex() => dad ? dad.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int i) {
            if (!dad) return;
            dad.children.Remove(this);
            dad.children.Insert(Math.Min(Math.Max(0, i), dad.children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        internal override Component Copy() {
            var t = (Transform)base.Copy();
            t.children = new List<Transform>();
            t.dad = null;
            return t;
        }
    }

    /// <summary>A rectangle laid inside its parent's: the anchors are fractions of the parent's rectangle, and the
    /// pivot sits at anchoredPosition from the point the anchors give.</summary>
    public sealed class RectTransform : Transform {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f);
        private float depth;
        public Vector2 offsetMin {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }
        public Vector2 offsetMax {
            get => offsetMin + sizeDelta;
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }
        public Rect rect {
            get {
                var size = Vector2.Scale(Outer.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        public override Vector3 localPosition {
            get { var at = Anchor + anchoredPosition; return new Vector3(at.x, at.y, depth); }
            set { anchoredPosition = (Vector2)value - Anchor; depth = value.z; }
        }
        private Rect Outer => parent is RectTransform r ? r.rect : default;
        private Vector2 Anchor => Outer.position + Vector2.Scale(Outer.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
    }

    public sealed class Camera : Behaviour {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        public int cullingMask = -1;
        public RenderTexture targetTexture;
        /// <summary>
        /// Nothing is drawn: only the three callbacks fire, in this order, and targetTexture is
        /// left untouched, unlike Unity's Render, which draws the camera's view.
        /// </summary>
        public void Render() {
            onPreCull?.Invoke(this);
            onPreRender?.Invoke(this);
            onPostRender?.Invoke(this);
        }
    }

    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }
    public sealed class Texture2D : Texture {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        /// <summary>
        /// The pixels are dropped, so nothing set here can be read back, unlike Unity, which keeps
        /// them in the texture.
        /// </summary>
        public void SetPixels32(Color32[] pixels) { }
        public void Apply() { }
    }
    public sealed class RenderTexture : Texture {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        /// <summary>
        /// No texture is made here; this always reports success.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
        /// <summary>
        /// Always a new texture, never one taken from a pool as Unity does, so two calls with the
        /// same size never share one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) => new RenderTexture(width, height, depth, format);
        public static void ReleaseTemporary(RenderTexture texture) => Destroy(texture);
    }
    /// <summary>
    /// Blit here copies no pixels; only RenderTexture.active changes.
    /// </summary>
    public static class Graphics {
        // Copying leaves the target active, as in the engine.
        public static void Blit(Texture source, RenderTexture target) => RenderTexture.active = target;
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LightShadows { None, Hard, Soft }
    public sealed class Light : Behaviour {
        public LightType type = LightType.Point;
        public LightRenderMode renderMode;
        public LightShadows shadows;
        public float shadowStrength = 1f, intensity = 1f, range = 10f;
        public int cullingMask = -1;
        public Color color = Color.white;
    }
    public static class RenderSettings {
        public static Color ambientLight = new Color(0.2f, 0.2f, 0.2f);
    }
    public sealed class SkinnedMeshRenderer : Component {
        public bool forceMatrixRecalculationPerRender;
    }
    public sealed class Canvas : Behaviour {
        public Canvas rootCanvas {
            get {
                var top = this;
                for (var t = transform.parent; t; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c) top = c; }
                return top;
            }
        }
    }
    public sealed class CanvasGroup : Behaviour {
        public float alpha = 1f;
        public bool blocksRaycasts = true, interactable = true;
    }
    public static class Debug {
        public static void Log(object message) => Console.WriteLine(message);
    }
}
