// Stand-in for the engine's object model (UnityEngine): objects, components and their lifecycle as
// the engine runs them, and their copies. Destroyed objects compare equal to null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Each GameObject registers with Engine on construction and always keeps its transform in
    /// components[0]. A component reaches its object through owner, and enabling, activation,
    /// destroying and coroutines are handed to Engine. Instantiate rebuilds a copy inactive, field
    /// by field through reflection, then activates it.
    /// </summary>
    public enum Space { Self }
    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string objectName;
        public HideFlags hideFlags;

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;

        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !Alive(this);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Carried out at the end of the frame, as the engine does.</summary>
        public static void Destroy(Object obj) { if (Alive(obj)) Engine.QueueDestroy(obj); }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) Engine.DestroyNow(obj); }

        public static T FindAnyObjectByType<T>() where T : Object => Engine.Live<T>().FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.Live<T>().ToArray();

        /// <summary>A copy of a GameObject (or of a component's, returning the copy's component), made as the
        /// engine makes it: named "(Clone)", its children copied too, each component with its fields (a
        /// script's serialized ones) copied and object references kept as they are; it wakes once whole.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.Clone(go.name + "(Clone)");
            var c = (Component)(Object)original;
            return (T)(Object)c.gameObject.Clone(c.gameObject.name + "(Clone)").components[c.gameObject.components.IndexOf(c)];
        }

        /// <summary>The root object (of the component) stays when the next scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? ((Component)target).gameObject;
            if (go.transform.parent != null) Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
            else go.keptAcrossScenes = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keptAcrossScenes;
        public bool activeSelf { get; private set; } = true;
        public string tag = "Untagged";
        public int layer;

        /// <summary>With the components given; a RectTransform among them is its transform.</summary>
        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            Engine.Register(this);
            AddComponent(Array.Find(components, typeof(Transform).IsAssignableFrom) ?? typeof(Transform));
            foreach (Type type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            bool before = activeInHierarchy;
            activeSelf = value;
            if (before != activeInHierarchy) Engine.ActiveChanged(this, activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(need.m_Type0) == null) AddComponent(need.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            // A RectTransform takes the plain transform's place, its pose, parent and children.
            if (c is Transform t && components.Count > 0)
            {
                components[0].destroyed = true;
                t.TakePlaceOf(transform);
                components[0] = c;
                return c;
            }
            components.Add(c);
            Engine.Added(c);
            return c;
        }

        /// <summary>
        /// Only whole names are matched, so a path with '/' is never walked down a hierarchy as
        /// Unity's GameObject.Find walks it.
        /// </summary>
        public static GameObject Find(string name) => Engine.Live<GameObject>().FirstOrDefault(g => g.name == name);
        public static GameObject FindWithTag(string tag) => Engine.Live<GameObject>().FirstOrDefault(g => g.tag == tag);

        /// <summary>Built inactive so that nothing wakes before the copy is whole; then as active as this one.</summary>
        internal GameObject Clone(string cloneName)
        {
            var copy = new GameObject(cloneName, transform.GetType()) { tag = tag, layer = layer };
            copy.SetActive(false);
            Transform t = copy.transform;
            (t.localPosition, t.localRotation, t.localScale) = (transform.localPosition, transform.localRotation, transform.localScale);
            CopyFields(transform, t, typeof(Transform));
            // In their order, so that a component's required ones are there before it (and not added twice).
            foreach (Component c in components.Skip(1).Where(c => !c.destroyed))
            {
                Component twin = copy.AddComponent(c.GetType());
                CopyFields(c, twin, c is MonoBehaviour ? typeof(MonoBehaviour) : c is Behaviour ? typeof(Behaviour) : typeof(Component));
                if (c is Behaviour b) ((Behaviour)twin).enabled = b.enabled;
            }
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.Clone(child.gameObject.name).transform.SetParent(t, false);
            copy.SetActive(activeSelf);
            return copy;
        }

        /// <summary>The fields declared below the given base type (all of an engine component's, a script's
        /// serialized ones), as the engine's serialization copies them: values, texts and object references as
        /// they are, arrays and lists as copies; any other object (an event's listeners added at run time,
        /// say) stays the new component's own.</summary>
        static void CopyFields(Component from, Component to, Type below)
        {
            bool script = from.GetType().Assembly != typeof(Object).Assembly;
            const System.Reflection.BindingFlags declared = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly;
            for (Type type = from.GetType(); type != below; type = type.BaseType)
                foreach (var f in type.GetFields(declared))
                {
                    if (f.IsInitOnly || (script && (!(f.IsPublic || f.IsDefined(typeof(SerializeField), false)) || f.IsDefined(typeof(NonSerializedAttribute), false))))
                        continue;
                    object value = f.GetValue(from);
                    if (value is Array array) f.SetValue(to, array.Clone());
                    else if (value is IList && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                        f.SetValue(to, Activator.CreateInstance(f.FieldType, value));
                    else if (value == null || value is string || value is Object || f.FieldType.IsValueType) f.SetValue(to, value);
                }
        }

        /// <summary>With the engine's mesh, a renderer with the default material, and a collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            go.AddComponent<Collider>();
            return go;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        /// <summary>On this object and its descendants, depth first; inactive ones only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            (includeInactive || activeInHierarchy ? components.Where(c => !c.destroyed).OfType<T>() : Enumerable.Empty<T>())
                .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        /// <summary>On this object or an active child, depth first.</summary>
        public T GetComponentInChildren<T>() where T : Component =>
            GetComponent<T>() ?? transform.children.Where(c => c.gameObject.activeInHierarchy)
                .Select(c => c.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                if (gameObject.activeInHierarchy) Engine.EnabledChanged(this, value);
            }
        }
        public bool isActiveAndEnabled => isEnabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, onEnableCalled;
        /// <summary>Each running coroutine with the frame it last ran in.</summary>
        internal readonly Dictionary<IEnumerator, int> coroutines = new Dictionary<IEnumerator, int>();

        /// <summary>Runs to its first yield now; the frame loop resumes it after Update in a later frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // Nothing is returned, whereas Unity's StartCoroutine gives back a Coroutine handle
            // that StopCoroutine can take.
            bool more = false;
            Engine.Call(() => more = routine.MoveNext());
            if (more) coroutines[routine] = Time.frameCount;
        }
    }

    public class Transform : Component, IEnumerable
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal void TakePlaceOf(Transform old)
        {
            (localPosition, localRotation, localScale) = (old.localPosition, old.localRotation, old.localScale);
            parentTransform = old.parentTransform;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform child in children) child.parentTransform = this;
        }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            // Like the engine, a parent inside this object's own hierarchy is refused.
            if (p != null && p.IsChildOf(this)) { Debug.LogError($"Cannot make {p.name} the parent of {name}: it is inside it"); return; }
            Vector3 pos = position;
            Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentTransform) if (t == parent) return true;
            return false;
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            position = pos;
            rotation = rot;
        }

        public Matrix4x4 localToWorldMatrix =>
            parentTransform == null ? Matrix4x4.TRS(localPosition, localRotation, localScale)
                : parentTransform.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        /// <summary>A child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        /// <summary>
        /// This applies scale, then rotation, then position, and lossyScale here is a plain product
        /// of local scales. Unity works through the full matrix, which also keeps the skew a
        /// rotated parent with uneven scale gives, so the results differ from Unity there.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        /// <summary>
        /// relativeTo is ignored, so the turn is always about local axes. Unity with Space.World
        /// turns about world axes, and this stub has no World value at all.
        /// </summary>
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            localRotation = localRotation * Quaternion.Euler(eulers);
        }

        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here. Unity's CreateInstance also calls Awake and OnEnable on
        /// the new instance, and it needs no new() constraint.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type type) { m_Type0 = type; }
    }

    /// <summary>
    /// AddComponent here never looks at this attribute, so a second component of such a type is
    /// added, where Unity refuses it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteAlways : Attribute { }

    /// <summary>
    /// The tooltip, header text, range limits and menu item name given to these attributes are
    /// dropped, while Unity's attributes keep them in public fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
}
