// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// MonoBehaviour, ...) and its frame loop. Only what the plugin, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere = 0, Cube = 3 }

    public class Object
    {
        internal bool destroyed, keepOnLoad;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags;
        /// <summary>
        /// A destroyed object tests false here, but the stub defines no == operator, so unlike
        /// Unity it does not compare equal to null.
        /// </summary>
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static void Destroy(Object o, float t = 0)
        {
            if (t > 0) { EngineLoop.doomed.Add((o, Time.unscaledTime + t)); return; }
            // Without a delay the object is destroyed at once, whereas Unity waits until the end
            // of the frame.
            if (!o) return;
            o.destroyed = true;
            if (o is Component c) c.gameObject.components.Remove(c);
            if (o is not GameObject g) return;
            EngineLoop.objects.Remove(g);
            foreach (Transform child in g.transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component part in g.components) part.destroyed = true;
            g.transform.SetParent(null);
        }
        /// <summary>
        /// The flag is set on any object, whereas Unity honours DontDestroyOnLoad only for root
        /// objects.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) => ((o as Component)?.gameObject ?? (GameObject)o).keepOnLoad = true;

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
            => EngineLoop.objects.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        /// <summary>Copies the object's whole hierarchy. References between its own parts point at the copies.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            // Unlike Unity, copies keep the source's name without a "(Clone)" suffix, get no Awake
            // call, and take the original's local position as their world position.
            Copy((original as GameObject) ?? ((Component)(Object)original).gameObject, null, map);
            foreach (Component c in map.Values.OfType<Component>())
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                        else if (f.GetValue(c) is Object[] array)
                        {
                            var copy = (Object[])array.Clone();
                            for (int i = 0; i < copy.Length; i++) if (copy[i] is not null && map.TryGetValue(copy[i], out Object m)) copy[i] = m;
                            f.SetValue(c, copy);
                        }
            return (T)map[original];
        }
        static void Copy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            g.SetActive(source.activeSelf);
            map[source] = g; map[source.transform] = g.transform;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = source.transform.localPosition;
            g.transform.localRotation = source.transform.localRotation;
            g.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components.Where(c => c is not Transform))
            {
                // MemberwiseClone is shallow, so lists and other non-Object fields are shared by
                // the original and the copy, unlike Unity's copy of serialized fields.
                var copy = (Component)c.MemberwiseClone(); copy.gameObject = g; g.components.Add(copy); map[c] = copy;
            }
            foreach (Transform child in source.transform.children) Copy(child.gameObject, g.transform, map);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            EngineLoop.objects.Add(this);
        }
        /// <summary>
        /// Only the flag changes; no OnEnable, OnDisable or first Awake is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // Awake runs even on an inactive object, whereas Unity defers it until the object is
            // first active.
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this; components.Add(c);
            EngineLoop.Send(c, "Awake");
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Cube) g.AddComponent<BoxCollider>(); else g.AddComponent<SphereCollider>();
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform t = transform; t; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.components.OfType<T>());
            return found.ToArray();
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return Array.Empty<T>();
            return gameObject.components.OfType<T>()
                .Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition, localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;
        public Transform parent => parentTransform;

        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            Vector3 p = position; Quaternion r = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = value; value?.children.Add(this);
            // Only position and rotation are kept; localScale is not adjusted as Unity does.
            if (worldPositionStays) SetPositionAndRotation(p, r);
        }
        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentTransform ? parentTransform.TransformPoint(inParent) : inParent;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentTransform ? parentTransform.InverseTransformPoint(p) : p;
            Vector3 q = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t; t = t.parentTransform) if (t == other) return true;
            return false;
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Props", "Room", "Colliders", "Terrain", "LineOfSight" };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
        public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    /// <summary>
    /// The frame loop that the engine runs: Step advances the clock, then calls Update and LateUpdate
    /// on the enabled behaviours of active objects, and runs the destroys that are due.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(Object target, float at)> doomed = new List<(Object, float)>();
        /// <summary>Printed before every line this game prints, so two games in one process can be told apart.</summary>
        public static string Name = "";

        public static void Print(string text) => Console.WriteLine(Name.Length > 0 ? $"[{Name}] {text}" : text);

        /// <summary>
        /// No Start, FixedUpdate or physics step ever runs here, unlike Unity's frame.
        /// </summary>
        public static void Step(float seconds = 1 / 60f)
        {
            Time.unscaledTime += seconds;
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (MonoBehaviour b in objects.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray())
                    if (b && b.enabled) Send(b, message);
            foreach (var due in doomed.Where(d => d.at <= Time.unscaledTime).ToArray()) { doomed.Remove(due); Object.Destroy(due.target); }
        }

        /// <summary>Calls the named method, public or not, declared on the component's class or a base class.</summary>
        internal static void Send(Component c, string message)
        {
            for (Type t = c.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(c, null); return; }
            }
        }

        /// <summary>Unloads the scene: destroys every root object not kept by DontDestroyOnLoad or hidden.</summary>
        public static void ClearScene()
        {
            foreach (GameObject g in objects.Where(g => g.transform.parent is null && !g.keepOnLoad && g.hideFlags == HideFlags.None).ToArray()) Object.Destroy(g);
        }
    }
}
