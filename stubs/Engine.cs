// Stand-in for UnityEngine's core module (objects, hierarchy, lifecycle, frame loop, maths, rendering data, animator).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal int instanceId = System.Threading.Interlocked.Increment(ref nextId);
        internal static int NewId() => System.Threading.Interlocked.Increment(ref nextId);
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (ReferenceEquals(obj, null)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so any live object is destroyed at once.
        /// Unity refuses to destroy an asset through DestroyImmediate unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>
        /// For an object that sits below a parent, this stub moves its whole root hierarchy into
        /// the DontDestroyOnLoad scene. Unity accepts only root GameObjects, or components on them,
        /// and logs a warning for any other object.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.sceneHandle = Scene.DontDestroyOnLoadHandle;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, true, position, rotation);

        // Shallow copy for plain assets; overridden where a copy must own its data.
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            Cloner.Renew(copy);
            copy.name = name + "(Clone)";
            if (copy is ScriptableObject) { Lifecycle.Call(copy, "Awake"); Lifecycle.Call(copy, "OnEnable"); }
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var list = new List<Object>();
            foreach (var go in GameObject.all.ToArray())
            {
                if (!go || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsAssignableFrom(typeof(GameObject))) list.Add(go);
                foreach (var c in go.components) if (type.IsInstanceOfType(c)) list.Add(c);
            }
            return list.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformField;
        internal bool activeSelfField = true;
        internal int sceneHandle = SceneManager.activeHandle;
        public int layer;
        /// <summary>
        /// Any layer number and any tag string are accepted here. Unity throws for a tag that is
        /// not defined in the project and logs an error for a layer outside 0 to 31.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            bool rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            AttachComponent(rect ? new RectTransform() : new Transform());
            if (components != null)
                foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            all.Add(this);
            AttachComponent(transform);
        }

        public Transform transform => transformField;
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                for (var t = transformField; t != null; t = t.parentField) if (!t.gameObject.activeSelfField) return false;
                return true;
            }
        }
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            bool was = activeInHierarchy;
            activeSelfField = value;
            bool now = activeInHierarchy;
            if (was != now) Lifecycle.HierarchyActivityChanged(this, now);
        }

        internal void AttachComponent(Component c)
        {
            c.gameObjectField = this;
            if (c is Transform t)
            {
                if (transformField != null) components.Remove(transformField);
                transformField = t;
                components.Insert(0, t);
            }
            else components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract) return null;
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType)) return null;
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transformField)) return null;
                var nt = (Transform)Activator.CreateInstance(componentType, true);
                var old = transformField;
                nt.localPositionField = old.localPositionField; nt.localRotationField = old.localRotationField; nt.localScaleField = old.localScaleField;
                nt.parentField = old.parentField; nt.children.AddRange(old.children);
                foreach (var ch in nt.children) ch.parentField = nt;
                if (old.parentField != null) { int i = old.parentField.children.IndexOf(old); old.parentField.children[i] = nt; }
                old.destroyed = true;
                AttachComponent(nt);
                return nt;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(c);
            if (activeInHierarchy) Lifecycle.Activate(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (component as Object) != null; }
        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                foreach (var c in t.gameObject.components) if (!c.destroyed && type.IsInstanceOfType(c)) list.Add(c);
                foreach (var ch in t.children.ToArray()) Walk(ch);
            }
            Walk(transformField);
            return list.ToArray();
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive) => GetComponentsInParent(type, includeInactive).FirstOrDefault();
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            for (var t = transformField; t != null; t = t.parentField)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.components) if (!c.destroyed && type.IsInstanceOfType(c)) list.Add(c);
            }
            return list.ToArray();
        }

        /// <summary>
        /// The argument is compared with each name as a whole, so a '/' is not treated specially.
        /// Unity treats '/' in the argument as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (var go in all) if (go && go.activeInHierarchy && go.name == name) return go;
            return null;
        }

        internal override void DestroyNow() => Lifecycle.DestroyGameObject(this);
    }

    public class Component : Object
    {
        internal GameObject gameObjectField;
        internal bool awoken;
        public GameObject gameObject => gameObjectField;
        public Transform transform => gameObjectField?.transformField;
        public override string name { get => gameObjectField != null ? gameObjectField.name : base.name; set { if (gameObjectField != null) gameObjectField.name = value; else base.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void DestroyNow() => Lifecycle.DestroyComponent(this);
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;
        internal bool enableCalled;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (destroyed || gameObject == null || !gameObject.activeInHierarchy) return;
                if (value) { if (!awoken) Lifecycle.Activate(this); else Lifecycle.Enable(this); }
                else Lifecycle.Disable(this);
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabledField && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal long creationOrder = Lifecycle.NextOrder();
        internal Lifecycle.Messages messages;
        public MonoBehaviour() { Lifecycle.Register(this); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.Call(so, "Awake");
            Lifecycle.Call(so, "OnEnable");
            return so;
        }
    }

    // Deep copy used by Object.Instantiate (CONTRACTS: references into the copied hierarchy point at the copies).
    internal static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly HashSet<Type> engineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        internal static void Renew(Object copy)
        {
            copy.instanceId = Object.NewId();
            copy.destroyed = false;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (var fi in Fields(copy.GetType())) { var v = Map(fi.GetValue(copy), map); if (!fi.IsInitOnly) fi.SetValue(copy, v); }
        }

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var asset = original.CloneAsset();
                return asset;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            GameObject root = CopyStructure(source.transform, map, pairs);
            root.name = source.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            var rt = root.transform;
            if (position.HasValue)
            {
                rt.localPositionField = position.Value; rt.localRotationField = rotation.Value;
                if (parent != null) { rt.SetParentRaw(parent, true); rt.localScaleField = source.transform.localScaleField; }
            }
            else if (parent != null)
            {
                if (worldStays) { rt.localPositionField = source.transform.position; rt.localRotationField = source.transform.rotation; rt.localScaleField = source.transform.lossyScale; rt.SetParentRaw(parent, true); }
                else rt.SetParentRaw(parent, false);
            }
            if (parent == null) root.sceneHandle = SceneManager.activeHandle;
            if (root.activeInHierarchy) Lifecycle.HierarchyActivityChanged(root, true);
            if (original is Component oc) return (Object)map[oc];
            return root;
        }

        static GameObject CopyStructure(Transform src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var t = (Transform)Activator.CreateInstance(src.GetType(), true);
            var go = new GameObject(src.gameObject.name, t) { layer = src.gameObject.layer, tag = src.gameObject.tag, activeSelfField = src.gameObject.activeSelfField };
            t.localPositionField = src.localPositionField; t.localRotationField = src.localRotationField; t.localScaleField = src.localScaleField;
            map[src.gameObject] = go;
            map[src] = t;
            pairs.Add((src, t));
            foreach (var c in src.gameObject.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AttachComponent(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var ch in src.children)
            {
                if (ch.destroyed) continue;
                var chGo = CopyStructure(ch, map, pairs);
                chGo.transform.parentField = t;
                t.children.Add(chGo.transform);
            }
            return go;
        }

        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                if (engineBases.Contains(t)) continue;
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            }
            return fieldCache[type] = list.ToArray();
        }

        // Unity copies serialized data only: delegates and System collections other than List keep the copy's own constructor value.
        static readonly object Keep = new object();

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            if (from is Behaviour fb) ((Behaviour)to).enabledField = fb.enabledField;
            // Every instance field declared below the engine base types is copied here, whether it
            // is public, private, marked SerializeField or marked NonSerialized. Unity copies
            // serialized fields only, so a private unmarked field keeps its constructor value in a
            // real clone but is carried over by this stub.
            foreach (var fi in Fields(from.GetType()))
            {
                var v = Map(fi.GetValue(from), map, true);
                if (v != Keep) fi.SetValue(to, v);
            }
        }

        static bool IsSystem(Type t) => t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System."));
        static bool Deep(Type t) => (t.Attributes & TypeAttributes.Serializable) != 0 && !IsSystem(t);

        static object Map(object value, Dictionary<object, object> map, bool field = false)
        {
            if (value == null) return null;
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string) return value;
            if (value is Object uo) return map.TryGetValue(uo, out var m) ? m : uo;
            if (value is Delegate) return field ? Keep : value;
            if (type.IsValueType)
            {
                if (IsSystem(type)) return value;
                var fields = Fields(type);
                if (fields.Length == 0) return value;
                object copy = RuntimeHelpers.GetUninitializedObject(type);
                foreach (var fi in fields) { var v = Map(fi.GetValue(value), map); fi.SetValue(copy, v); }
                return copy;
            }
            if (map.TryGetValue(value, out var done)) return done;
            if (value is Array arr)
            {
                var na = (Array)arr.Clone();
                map[value] = na;
                if (arr.Rank == 1) for (int i = 0; i < na.Length; i++) na.SetValue(Map(arr.GetValue(i), map), i);
                return na;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(type);
                map[value] = nl;
                foreach (var item in (IList)value) nl.Add(Map(item, map));
                return nl;
            }
            if (Deep(type))
            {
                var copy = RuntimeHelpers.GetUninitializedObject(type);
                map[value] = copy;
                foreach (var fi in Fields(type)) fi.SetValue(copy, Map(fi.GetValue(value), map));
                return copy;
            }
            return field && IsSystem(type) ? Keep : value;
        }

        sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }
    }

    // Unity messages (Awake, OnEnable, Start, updates, OnDisable, OnDestroy) found by name and called in order.
    internal static class Lifecycle
    {
        static long orderCounter;
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static bool sortDirty;
        static readonly Dictionary<Type, MethodInfo[]> messageCache = new Dictionary<Type, MethodInfo[]>();
        static readonly string[] messageNames = { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
        internal const int Awake = 0, OnEnable = 1, Start = 2, FixedUpdate = 3, Update = 4, LateUpdate = 5, OnDisable = 6, OnDestroy = 7;

        internal sealed class Messages { public MethodInfo[] methods; public int order; }

        internal static long NextOrder() => ++orderCounter;
        internal static void Register(MonoBehaviour b) { behaviours.Add(b); sortDirty = true; }
        static MethodInfo Find(Type type, string name)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        internal static Messages Of(MonoBehaviour b)
        {
            if (b.messages != null) return b.messages;
            var type = b.GetType();
            if (!messageCache.TryGetValue(type, out var methods))
                messageCache[type] = methods = messageNames.Select(n => Find(type, n)).ToArray();
            var attr = (DefaultExecutionOrder)type.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault();
            return b.messages = new Messages { methods = methods, order = attr?.order ?? 0 };
        }

        internal static void Call(object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m != null) Invoke(target, m);
        }

        static void Invoke(object target, MethodInfo m)
        {
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Send(MonoBehaviour b, int message)
        {
            var m = Of(b).methods[message];
            if (m != null) Invoke(b, m);
        }

        internal static bool Has(MonoBehaviour b, int message) => Of(b).methods[message] != null;

        // Component on an object active in the hierarchy: Awake once, then OnEnable when enabled.
        internal static void Activate(Component c)
        {
            if (c.destroyed) return;
            if (!c.awoken)
            {
                c.awoken = true;
                if (c is MonoBehaviour mb) Send(mb, Awake);
                if (c.destroyed || !c.gameObject.activeInHierarchy) return;
            }
            if (c is Behaviour b && b.enabledField) Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            if (b.enableCalled || b.destroyed) return;
            b.enableCalled = true;
            if (b is MonoBehaviour mb) Send(mb, OnEnable);
            // An animator starts its default states afresh when enabled (a new instance, or unless it keeps its state).
            else if (b is Animator animator && !animator.keepAnimatorStateOnDisable) animator.Rebind();
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.enableCalled) return;
            b.enableCalled = false;
            if (b is MonoBehaviour mb) Send(mb, OnDisable);
        }

        internal static void HierarchyActivityChanged(GameObject go, bool active)
        {
            var objects = new List<GameObject>();
            void Collect(Transform t)
            {
                if (t.gameObject != go && !t.gameObject.activeSelfField) return;
                objects.Add(t.gameObject);
                foreach (var ch in t.children) Collect(ch);
            }
            Collect(go.transform);
            foreach (var o in objects)
                foreach (var c in o.components.ToArray())
                {
                    if (active) { if (o.activeInHierarchy && !c.destroyed) Activate(c); }
                    else if (c is Behaviour b) Disable(b);
                }
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.destroyed) return;
            var objects = go.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
            foreach (var o in objects) foreach (var c in o.components.ToArray()) if (c is Behaviour b) Disable(b);
            foreach (var o in objects)
                foreach (var c in o.components.ToArray())
                    if (c.awoken && c is MonoBehaviour mb && !mb.destroyed) Send(mb, OnDestroy);
            foreach (var o in objects)
            {
                foreach (var c in o.components) c.destroyed = true;
                o.destroyed = true;
                GameObject.all.Remove(o);
            }
            var parent = go.transform.parentField;
            if (parent != null) { parent.children.Remove(go.transform); go.transform.parentField = null; }
            behaviours.RemoveAll(b => b.destroyed);
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Transform) { Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead."); return; }
            if (c is Behaviour b) Disable(b);
            if (c.awoken && c is MonoBehaviour mb) Send(mb, OnDestroy);
            c.destroyed = true;
            c.gameObject?.components.Remove(c);
            if (c is MonoBehaviour m2) behaviours.Remove(m2);
        }

        internal static void EnsureStarted(MonoBehaviour b)
        {
            if (b.started || !b.isActiveAndEnabled) return;
            b.started = true;
            Send(b, Start);
        }

        internal static MonoBehaviour[] Ordered()
        {
            behaviours.RemoveAll(b => b.destroyed);
            if (sortDirty)
            {
                var sorted = behaviours.OrderBy(b => Of(b).order).ThenBy(b => b.creationOrder).ToList();
                behaviours.Clear(); behaviours.AddRange(sorted);
                sortDirty = false;
            }
            return behaviours.ToArray();
        }
    }

    // Stand-in only: the frame loop the example host and tests drive (see CONTRACTS).
    public static class EngineLoop
    {
        struct Pending { public Object target; public double due; }
        static readonly List<Pending> pendingDestroy = new List<Pending>();
        public static event Action beforeFixedUpdate;
        public static bool inFrame { get; private set; }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            pendingDestroy.Add(new Pending { target = obj, due = Time.timeDouble + Math.Max(0f, delay) });
        }

        public static void Step(int frames) { for (int i = 0; i < frames; i++) Step(); }

        public static void Step()
        {
            inFrame = true;
            try
            {
                Time.Advance();
                foreach (var b in Lifecycle.Ordered()) Lifecycle.EnsureStarted(b);
                beforeFixedUpdate?.Invoke();
                Time.inFixed = true;
                // Each Step runs FixedUpdate exactly once and advances time by one fixedDeltaTime.
                // Unity runs FixedUpdate zero or more times per frame, depending on how much time
                // has passed.
                Pass(Lifecycle.FixedUpdate);
                Time.inFixed = false;
                Pass(Lifecycle.Update);
                Pass(Lifecycle.LateUpdate);
                ProcessDestroy();
                Input.EndFrame();
            }
            finally { inFrame = false; Time.inFixed = false; }
        }

        static void Pass(int message)
        {
            foreach (var b in Lifecycle.Ordered())
            {
                if (b.destroyed || !b.isActiveAndEnabled || !Lifecycle.Has(b, message) && b.started) continue;
                Lifecycle.EnsureStarted(b);
                if (!b.destroyed && b.isActiveAndEnabled) Lifecycle.Send(b, message);
            }
        }

        static void ProcessDestroy()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = pendingDestroy.Where(p => p.due <= Time.timeDouble + 1e-6).ToList();
                if (due.Count == 0) return;
                pendingDestroy.RemoveAll(p => p.due <= Time.timeDouble + 1e-6);
                foreach (var p in due) if (Object.Alive(p.target)) p.target.DestroyNow();
            }
        }
    }

    public static class Time
    {
        internal static double timeDouble, unscaledDouble;
        internal static bool inFixed;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Both delta times are fixed to fixedDeltaTime in this stub, so every frame lasts the same
        /// and there is no timeScale. In Unity, deltaTime outside FixedUpdate is the measured frame
        /// time scaled by timeScale, and unscaledDeltaTime is the measured time without that
        /// scaling.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;
        public static float unscaledDeltaTime => fixedDeltaTime;
        public static float fixedTime => (float)timeDouble;
        public static double fixedTimeAsDouble => timeDouble;
        public static float unscaledTime => (float)unscaledDouble;
        public static int frameCount { get; private set; }
        internal static void Advance() { timeDouble += fixedDeltaTime; unscaledDouble += fixedDeltaTime; frameCount++; }
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 localPositionField;
        internal Quaternion localRotationField = Quaternion.identity;
        internal Vector3 localScaleField = Vector3.one;
        internal Transform parentField;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get => localPositionField; set => localPositionField = value; }
        public Quaternion localRotation { get => localRotationField; set => localRotationField = value.normalized; }
        public Vector3 localScale { get => localScaleField; set => localScaleField = value; }
        public Vector3 position
        {
            get => parentField != null ? parentField.TransformPoint(localPositionField) : localPositionField;
            set => localPositionField = parentField != null ? parentField.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentField != null ? parentField.rotation * localRotationField : localRotationField;
            set => localRotationField = (parentField != null ? Quaternion.Inverse(parentField.rotation) * value : value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentField != null ? Vector3.Scale(parentField.lossyScale, localScaleField) : localScaleField;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix => parentField != null ? parentField.localToWorldMatrix * Matrix4x4.TRS(localPositionField, localRotationField, localScaleField) : Matrix4x4.TRS(localPositionField, localRotationField, localScaleField);
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var own = Matrix4x4.Scale(Vector3.Inv(localScaleField)) * Matrix4x4.Rotate(Quaternion.Inverse(localRotationField)) * Matrix4x4.Translate(-localPositionField);
                return parentField != null ? own * parentField.worldToLocalMatrix : own;
            }
        }

        public Transform parent { get => parentField; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentField != null) t = t.parentField; return t; } }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentField) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentField) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("SetParent would create a cycle"); return; }
            bool was = gameObject.activeInHierarchy;
            SetParentRaw(p, worldPositionStays);
            bool now = gameObject.activeInHierarchy;
            if (was != now) Lifecycle.HierarchyActivityChanged(gameObject, now);
        }

        internal void SetParentRaw(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            if (parentField != null) parentField.children.Remove(this);
            parentField = p;
            if (p != null) { p.children.Add(this); gameObject.sceneHandle = p.root.gameObject.sceneHandle; }
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                localScaleField = p != null ? Vector3.Scale(scale, Vector3.Inv(p.lossyScale)) : scale;
            }
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localPositionField + localRotationField * Vector3.Scale(localScaleField, p);
            return parentField != null ? parentField.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = parentField != null ? parentField.InverseTransformPoint(p) : p;
            return Vector3.Scale(Vector3.Inv(localScaleField), Quaternion.Inverse(localRotationField) * (q - localPositionField));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v)
        {
            var r = localRotationField * Vector3.Scale(localScaleField, v);
            return parentField != null ? parentField.TransformVector(r) : r;
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            var q = parentField != null ? parentField.InverseTransformVector(v) : v;
            return Vector3.Scale(Vector3.Inv(localScaleField), Quaternion.Inverse(localRotationField) * q);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 up => new Vector2(0, 1);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public bool Equals(Vector2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is Vector2 v && Equals(v);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 back => new Vector3(0, 0, -1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => Normalize(this);
        public void Normalize() => this = Normalize(this);
        public static Vector3 Normalize(Vector3 v) { float m = v.magnitude; return m > 1e-5f ? v / m : zero; }
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (d < 1e-15f) return 0f;
            return (float)Math.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis) => Angle(from, to) * (Dot(axis, Cross(from, to)) < 0 ? -1f : 1f);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Inv(Vector3 s) => new Vector3(s.x != 0 ? 1f / s.x : 0f, s.y != 0 ? 1f / s.y : 0f, s.z != 0 ? 1f / s.z : 0f);
        public static Vector3 Project(Vector3 v, Vector3 n) { float s = Dot(n, n); return s < 1e-15f ? zero : n * (Dot(v, n) / s); }
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 n) => v - Project(v, n);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector4 : IEquatable<Vector4>
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => new Vector4(0, 0, 0, 0);
        public static Vector4 one => new Vector4(1, 1, 1, 1);
        public bool Equals(Vector4 o) => x == o.x && y == o.y && z == o.z && w == o.w;
        public override bool Equals(object o) => o is Vector4 v && Equals(v);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2}, {w:F2})";
    }

    public struct Quaternion : IEquatable<Quaternion>
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static Quaternion Inverse(Quaternion q) { float n = Dot(q, q); return n > 0 ? new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity; }
        public static Quaternion Normalize(Quaternion q)
        {
            float m = (float)Math.Sqrt(Dot(q, q));
            return m < 1e-6f ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }
        public Quaternion normalized => Normalize(this);
        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return d > 0.999999f ? 0f : (float)Math.Acos(d) * 2f * Mathf.Rad2Deg;
        }
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis = axis.normalized;
            if (axis == Vector3.zero) return identity;
            float h = angle * Mathf.Deg2Rad * 0.5f, s = (float)Math.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h));
        }
        // Unity applies Z, then X, then Y.
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public Vector3 eulerAngles
        {
            get
            {
                var q = Normalize(this);
                float m12 = 2f * (q.y * q.z - q.w * q.x);
                float ex, ey, ez;
                if (Math.Abs(m12) < 0.99999f)
                {
                    float m02 = 2f * (q.x * q.z + q.w * q.y), m22 = 1f - 2f * (q.x * q.x + q.y * q.y);
                    float m10 = 2f * (q.x * q.y + q.w * q.z), m11 = 1f - 2f * (q.x * q.x + q.z * q.z);
                    ex = (float)Math.Asin(-m12); ey = (float)Math.Atan2(m02, m22); ez = (float)Math.Atan2(m10, m11);
                }
                else
                {
                    float m20 = 2f * (q.x * q.z - q.w * q.y), m00 = 1f - 2f * (q.y * q.y + q.z * q.z);
                    ex = m12 < 0 ? Mathf.PI / 2 : -Mathf.PI / 2; ey = (float)Math.Atan2(-m20, m00); ez = 0;
                }
                return new Vector3(Mathf.Repeat(ex * Mathf.Rad2Deg, 360f), Mathf.Repeat(ey * Mathf.Rad2Deg, 360f), Mathf.Repeat(ez * Mathf.Rad2Deg, 360f));
            }
            set => this = Euler(value);
        }
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var f = forward.normalized;
            if (f == Vector3.zero) return identity;
            var r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-10f) return FromToRotation(Vector3.forward, f);
            r = r.normalized;
            var u = Vector3.Cross(f, r);
            return FromMatrix(r, u, f);
        }
        static Quaternion FromMatrix(Vector3 c0, Vector3 c1, Vector3 c2)
        {
            float m00 = c0.x, m10 = c0.y, m20 = c0.z, m01 = c1.x, m11 = c1.y, m21 = c1.z, m02 = c2.x, m12 = c2.y, m22 = c2.z;
            float tr = m00 + m11 + m22;
            Quaternion q;
            if (tr > 0) { float s = (float)Math.Sqrt(tr + 1f) * 2f; q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s); }
            else if (m00 > m11 && m00 > m22) { float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f; q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
            else if (m11 > m22) { float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f; q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s); }
            else { float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f; q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s); }
            return Normalize(q);
        }
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            var a = from.normalized; var b = to.normalized;
            if (a == Vector3.zero || b == Vector3.zero) return identity;
            float d = Vector3.Dot(a, b);
            if (d < -0.999999f)
            {
                var axis = Vector3.Cross(Vector3.right, a);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
                return AngleAxis(180f, axis);
            }
            var c = Vector3.Cross(a, b);
            return Normalize(new Quaternion(c.x, c.y, c.z, 1f + d));
        }
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float d = Dot(a, b);
            if (d < 0) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); d = -d; }
            if (d > 0.9995f) return Normalize(new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t));
            float th = (float)Math.Acos(d), s = (float)Math.Sin(th);
            float wa = (float)Math.Sin((1 - t) * th) / s, wb = (float)Math.Sin(t * th) / s;
            return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
        }
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            return angle == 0f ? to : SlerpUnclamped(from, to, Math.Min(1f, maxDegreesDelta / angle));
        }
        public bool Equals(Quaternion o) => x == o.x && y == o.y && z == o.z && w == o.w;
        public override bool Equals(object o) => o is Quaternion q && Equals(q);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
        public override string ToString() => $"({x:F5}, {y:F5}, {z:F5}, {w:F5})";
    }

    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
        public float this[int row, int column]
        {
            get => this[row + column * 4];
            set => this[row + column * 4] = value;
        }
        public float this[int i]
        {
            get { switch (i) { case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30; case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31; case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32; case 12: return m03; case 13: return m13; case 14: return m23; case 15: return m33; default: throw new IndexOutOfRangeException(); } }
            set { switch (i) { case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break; case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break; case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break; case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break; default: throw new IndexOutOfRangeException(); } }
        }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    float s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    r[i, j] = s;
                }
            return r;
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
        public static Matrix4x4 Translate(Vector3 v) { var m = identity; m.m03 = v.x; m.m13 = v.y; m.m23 = v.z; return m; }
        public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { m00 = v.x, m11 = v.y, m22 = v.z, m33 = 1 };
        public static Matrix4x4 Rotate(Quaternion q)
        {
            var c0 = q * Vector3.right; var c1 = q * Vector3.up; var c2 = q * Vector3.forward;
            return new Matrix4x4 { m00 = c0.x, m10 = c0.y, m20 = c0.z, m01 = c1.x, m11 = c1.y, m21 = c1.z, m02 = c2.x, m12 = c2.y, m22 = c2.z, m33 = 1 };
        }
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => Translate(pos) * Rotate(q) * Scale(s);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static readonly float Epsilon = float.Epsilon;
        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Asin(float f) => (float)Math.Asin(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
        public static float MoveTowards(float current, float target, float maxDelta) => Math.Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
        public static float MoveTowardsAngle(float current, float target, float maxDelta)
        {
            float d = DeltaAngle(current, target);
            if (-maxDelta < d && d < maxDelta) return target;
            return MoveTowards(current, current + d, maxDelta);
        }
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
        public static float DeltaAngle(float current, float target) { float d = Repeat(target - current, 360f); if (d > 180f) d -= 360f; return d; }
        public static float SmoothDamp(float current, float target, ref float velocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            smoothTime = Math.Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime, x = omega * deltaTime, exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = current - target, original = target, maxChange = maxSpeed * smoothTime;
            change = Clamp(change, -maxChange, maxChange);
            target = current - change;
            float temp = (velocity + omega * change) * deltaTime;
            velocity = (velocity - omega * temp) * exp;
            float output = target + (change + temp) * exp;
            if (original - current > 0f == output > original) { output = original; velocity = (output - original) / deltaTime; }
            return output;
        }
    }

    public static class Random
    {
        static System.Random rng = new System.Random();
        /// <summary>
        /// This uses a System.Random created without a seed, so results differ from run to run and
        /// nothing here can reseed it. NextDouble never returns 1, while Unity's Random.value and
        /// float Range can return their upper bound.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
    }

    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            if (type == LogType.Log) Console.WriteLine(text); else Console.Error.WriteLine("[" + type + "] " + text);
            Application.RaiseLog(text, message is Exception e ? e.StackTrace ?? "" : "", type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string text, string trace, LogType type) => logMessageReceived?.Invoke(text, trace, type);
        /// <summary>
        /// These are fixed values in this stub: never batch mode, always playing and focused, and a
        /// constant version string. Unity reports the real state of the running player or editor.
        /// </summary>
        public static bool isBatchMode => false;
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static string unityVersion => "2021.3.33f1";
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        // Stand-in only: the host presses and releases keys; Down/Up stay true until the end of the next frame.
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed) { if (held.Add(key)) down.Add(key); }
            else if (held.Remove(key)) up.Add(key);
        }
        internal static void EndFrame() { down.Clear(); up.Clear(); }
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color black => new Color(0, 0, 0, 1);
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color cyan => new Color(0, 1, 1, 1);
        public static Color Lerp(Color a, Color b, float t) { t = Mathf.Clamp01(t); return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t); }
        public static Color HSVToRGB(float h, float s, float v) => HSVToRGB(h, s, v, true);
        public static Color HSVToRGB(float h, float s, float v, bool hdr)
        {
            if (s == 0) return new Color(v, v, v);
            h = Mathf.Repeat(h, 1f) * 6f; int i = (int)Math.Floor(h); float f = h - i;
            float p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
            switch (i % 6)
            {
                case 0: return new Color(v, t, p);
                case 1: return new Color(q, v, p);
                case 2: return new Color(p, v, t);
                case 3: return new Color(p, q, v);
                case 4: return new Color(t, p, v);
                default: return new Color(v, p, q);
            }
        }
        public static Color operator *(Color a, float d) => new Color(a.r * d, a.g * d, a.b * d, a.a * d);
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => r.GetHashCode() ^ (g.GetHashCode() << 2) ^ (b.GetHashCode() >> 2) ^ (a.GetHashCode() >> 1);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        static byte B(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size { get => new Vector2(width, height); set { width = value.x; height = value.y; } }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public struct Bounds : IEquatable<Bounds>
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min { get => center - extents; set => SetMinMax(value, max); }
        public Vector3 max { get => center + extents; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5f; center = min + extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        public bool Equals(Bounds b) => center.Equals(b.center) && extents.Equals(b.extents);
        public static bool operator ==(Bounds a, Bounds b) => a.center == b.center && a.extents == b.extents;
        public static bool operator !=(Bounds a, Bounds b) => !(a == b);
        public override bool Equals(object o) => o is Bounds b && center.Equals(b.center) && extents.Equals(b.extents);
        public override int GetHashCode() => center.GetHashCode() ^ (extents.GetHashCode() << 2);
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public struct Ray
    {
        Vector3 originField, directionField;
        public Ray(Vector3 origin, Vector3 direction) { originField = origin; directionField = direction.normalized; }
        public Vector3 origin { get => originField; set => originField = value; }
        public Vector3 direction { get => directionField; set => directionField = value.normalized; }
        public Vector3 GetPoint(float distance) => originField + directionField * distance;
        public override string ToString() => $"Origin: {originField}, Dir: {directionField}";
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = (keys ?? new Keyframe[0]).OrderBy(k => k.time).ToArray(); }
        public AnimationCurve() : this(new Keyframe[0]) { }
        public int length => keys.Length;
        // Cubic Hermite between neighbouring keys using their out/in tangents; clamped outside the key range.
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            if (time >= keys[keys.Length - 1].time) return keys[keys.Length - 1].value;
            int i = 0;
            while (time > keys[i + 1].time) i++;
            Keyframe a = keys[i], b = keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * dt * a.outTangent + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }

    // ---- Animation ----
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
        public int nameHash => Animator.StringToHash(name);
    }

    public class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public bool legacy { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        // Stand-in only: the controller's layout (layers with their state names, parameters) as the bundle describes it.
        public sealed class State { public string name = ""; public string clip; public float speed = 1f; }
        public sealed class Layer { public string name = ""; public List<State> states = new List<State>(); }
        public List<Layer> layers = new List<Layer>();
        public List<AnimatorControllerParameter> parameterList = new List<AnimatorControllerParameter>();
        public List<AnimationClip> clips = new List<AnimationClip>();
        public AnimationClip[] animationClips { get => clips.ToArray(); set => clips = new List<AnimationClip>(value ?? new AnimationClip[0]); }
        public void AddLayer(string layer) { if (!layers.Any(l => l.name == layer)) layers.Add(new Layer { name = layer }); }
        public void AddState(string layer, string state, string clip)
        {
            AddLayer(layer);
            layers.First(l => l.name == layer).states.Add(new State { name = state, clip = clip });
        }
        public void AddParameter(string name, AnimatorControllerParameterType type) => parameterList.Add(new AnimatorControllerParameter { name = name, type = type });
    }

    public struct AnimatorStateInfo
    {
        internal int shortHash, fullHash;
        internal float normalized, lengthField, speedField;
        internal string layerName, stateName;
        public int shortNameHash => shortHash;
        public float normalizedTime => normalized;
        public float length => lengthField;
        public bool IsName(string name) => name == stateName || name == layerName + "." + stateName;
    }

    public class Animator : Behaviour
    {
        [Serializable]
        sealed class LayerState
        {
            public RuntimeAnimatorController.State current, next;
            public double start, nextStart, transitionEnd;
            public float startNormalized, nextNormalized;
            public float weight;
        }
        RuntimeAnimatorController controller;
        LayerState[] layerStates = new LayerState[0];
        /// <summary>
        /// Parameter values are only stored and read back here. No transitions exist, so setting a
        /// parameter never changes the playing state; only Play and CrossFadeInFixedTime do. In
        /// Unity, the controller's transitions react to these values.
        /// </summary>
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;
        public Avatar avatar;
        float speedField = 1f;
        // Changing the speed keeps the time already played.
        public float speed
        {
            get => speedField;
            set
            {
                for (int i = 0; i < layerStates.Length; i++)
                {
                    var l = layerStates[i];
                    Settle(l);
                    if (l.current != null) { l.startNormalized = Info(i, l.current, l.start, l.startNormalized).normalized; l.start = Time.timeDouble; }
                    if (l.next != null) { l.nextNormalized = Info(i, l.next, l.nextStart, l.nextNormalized).normalized; l.nextStart = Time.timeDouble; }
                }
                speedField = value;
            }
        }
        public bool keepAnimatorStateOnDisable;
        public bool logWarnings = true;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; Rebind(); }
        }
        public bool isInitialized => controller && isActiveAndEnabled;
        public AnimatorControllerParameter[] parameters => controller ? controller.parameterList.ToArray() : new AnimatorControllerParameter[0];

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return (int)~crc;
        }

        public void Rebind()
        {
            values.Clear();
            if (!controller) { layerStates = new LayerState[0]; return; }
            foreach (var p in controller.parameterList)
                values[p.nameHash] = p.type == AnimatorControllerParameterType.Float ? p.defaultFloat : p.type == AnimatorControllerParameterType.Int ? (object)p.defaultInt : p.defaultBool;
            layerStates = controller.layers.Select((l, i) => new LayerState { current = l.states.FirstOrDefault(), start = Time.timeDouble, weight = i == 0 ? 1f : 0f }).ToArray();
        }

        public int GetLayerIndex(string layerName) => controller ? controller.layers.FindIndex(l => l.name == layerName) : -1;
        public void SetLayerWeight(int layerIndex, float weight) { var l = Layer(layerIndex); if (l != null) l.weight = weight; }
        LayerState Layer(int index) => index >= 0 && index < layerStates.Length ? layerStates[index] : null;

        RuntimeAnimatorController.State FindState(int layer, int hash, out int layerIndex)
        {
            layerIndex = layer;
            if (!controller) return null;
            for (int i = 0; i < controller.layers.Count; i++)
            {
                if (layer >= 0 && i != layer) continue;
                var l = controller.layers[i];
                var s = l.states.FirstOrDefault(st => StringToHash(st.name) == hash || StringToHash(l.name + "." + st.name) == hash);
                if (s != null) { layerIndex = i; return s; }
            }
            return null;
        }

        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            var s = FindState(layer, stateNameHash, out int index);
            var l = Layer(index);
            if (s == null || l == null) { if (logWarnings) Debug.LogWarning("Animator.Play: state could not be found"); return; }
            Settle(l);
            bool same = l.current == s;
            l.next = null; l.transitionEnd = 0;
            if (same && float.IsNegativeInfinity(normalizedTime)) return;
            l.current = s; l.start = Time.timeDouble;
            l.startNormalized = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
        }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer) => CrossFadeInFixedTime(StringToHash(stateName), fixedTransitionDuration, layer, 0f);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            var s = FindState(layer, stateHashName, out int index);
            var l = Layer(index);
            if (s == null || l == null) { if (logWarnings) Debug.LogWarning("Animator.CrossFade: state could not be found"); return; }
            Settle(l);
            if (fixedTransitionDuration <= 0f) { l.current = s; l.start = Time.timeDouble; l.startNormalized = fixedTimeOffset / ClipLength(s); l.next = null; return; }
            l.next = s; l.nextStart = Time.timeDouble; l.nextNormalized = fixedTimeOffset / ClipLength(s);
            l.transitionEnd = Time.timeDouble + fixedTransitionDuration;
        }

        float ClipLength(RuntimeAnimatorController.State s)
        {
            if (s == null || controller == null || s.clip == null) return 1f;
            var clip = controller.clips.FirstOrDefault(c => c.name == s.clip);
            return clip != null && clip.length > 0 ? clip.length : 1f;
        }
        void Settle(LayerState l)
        {
            if (l.next != null && Time.timeDouble + 1e-6 >= l.transitionEnd)
            {
                l.current = l.next; l.start = l.nextStart; l.startNormalized = l.nextNormalized; l.next = null;
            }
        }
        AnimatorStateInfo Info(int layerIndex, RuntimeAnimatorController.State s, double start, float startNormalized)
        {
            if (s == null) return default;
            float len = ClipLength(s);
            var layerName = controller.layers[layerIndex].name;
            return new AnimatorStateInfo
            {
                shortHash = StringToHash(s.name), fullHash = StringToHash(layerName + "." + s.name),
                normalized = startNormalized + (float)(Time.timeDouble - start) * speedField * s.speed / len,
                lengthField = len, speedField = s.speed, layerName = layerName, stateName = s.name
            };
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var l = Layer(layerIndex);
            if (l == null) return default;
            Settle(l);
            return Info(layerIndex, l.current, l.start, l.startNormalized);
        }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            var l = Layer(layerIndex);
            if (l == null) return default;
            Settle(l);
            return l.next != null ? Info(layerIndex, l.next, l.nextStart, l.nextNormalized) : default;
        }
        public bool IsInTransition(int layerIndex) { var l = Layer(layerIndex); if (l == null) return false; Settle(l); return l.next != null; }
        /// <summary>
        /// deltaTime is ignored. This call only completes cross-fades whose end time has passed on
        /// the shared clock. Unity's Animator.Update advances the whole animator by the given
        /// deltaTime.
        /// </summary>
        public void Update(float deltaTime) { foreach (var l in layerStates) Settle(l); }

        public void SetFloat(string name, float value) => values[StringToHash(name)] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime)
        {
            float current = GetFloat(name);
            float velocity = 0f;
            SetFloat(name, dampTime > 0 ? Mathf.SmoothDamp(current, value, ref velocity, dampTime, float.PositiveInfinity, deltaTime) : value);
        }
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetBool(string name, bool value) => values[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => values[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => values.TryGetValue(id, out var v) && v is bool b && b;
        /// <summary>
        /// A trigger is stored as true and stays set, because nothing in this stub consumes it. In
        /// Unity, a transition that fires on a trigger resets that trigger.
        /// </summary>
        public void SetTrigger(string name) => values[StringToHash(name)] = true;
    }

    public class Avatar : Object { }

    public class AnimationState
    {
        public string name;
        public AnimationClip clip;
        public float time, speed = 1f;
        public bool enabled;
        public float length => clip ? clip.length : 0f;
    }

    public class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> states = new List<AnimationState>();
        public AnimationClip clip;
        public AnimationState this[string name]
        {
            get
            {
                var s = states.FirstOrDefault(st => st.name == name);
                if (s == null && clip && clip.name == name) states.Add(s = new AnimationState { name = name, clip = clip });
                return s;
            }
        }
        public bool Play() => clip && Play(clip.name);
        public bool Play(string animation)
        {
            var s = this[animation];
            if (s == null) return false;
            foreach (var other in states) other.enabled = false;
            s.enabled = true; s.time = 0f;
            return true;
        }
        /// <summary>
        /// This body is empty in the stub. Unity's Animation.Sample applies the current state of
        /// all its animations to the object.
        /// </summary>
        public void Sample() { }
        public IEnumerator GetEnumerator() { if (clip) _ = this[clip.name]; return states.ToList().GetEnumerator(); }
    }

    // ---- Rendering data (no drawing) ----
    public enum MotionVectorGenerationMode { Camera = 0 }
    public enum SkinQuality { Auto = 0 }
    public enum MeshTopology { Triangles = 0 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum ParticleSystemCullingMode { Automatic = 0, AlwaysSimulate = 3 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCurveMode { Constant = 0 }
    public enum ParticleSystemRenderMode { Billboard = 0, Mesh = 4 }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public bool isEmpty => values.Count == 0;
    }

    public class Renderer : Component
    {
        internal Material[] materialsField = new Material[0];
        internal MaterialPropertyBlock block;
        public bool enabled = true;
        public bool forceRenderingOff;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Rendering.LightProbeUsage lightProbeUsage = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage = Rendering.ReflectionProbeUsage.BlendProbes;
        public Transform probeAnchor;
        public GameObject lightProbeProxyVolumeOverride;
        public MotionVectorGenerationMode motionVectorGenerationMode;
        public bool allowOcclusionWhenDynamic = true;
        public uint renderingLayerMask = 1;
        public int rendererPriority;
        public int sortingLayerID;
        public int sortingOrder;
        public int lightmapIndex = -1;
        public Vector4 lightmapScaleOffset = new Vector4(1, 1, 0, 0);
        public int realtimeLightmapIndex = -1;
        public Vector4 realtimeLightmapScaleOffset = new Vector4(1, 1, 0, 0);

        public Material sharedMaterial
        {
            get => materialsField.Length > 0 ? materialsField[0] : null;
            set { if (materialsField.Length == 0) materialsField = new Material[1]; else materialsField = (Material[])materialsField.Clone(); materialsField[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])materialsField.Clone(); set => materialsField = value != null ? (Material[])value.Clone() : new Material[0]; }
        // Like Unity: the first access gives this renderer its own copies of its materials.
        public Material material { get { return materials.Length > 0 ? materials[0] : null; } set => sharedMaterial = value; }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < materialsField.Length; i++)
                    if (materialsField[i] && !materialsField[i].instanceOf.Contains(this))
                    {
                        var copy = new Material(materialsField[i]) { name = materialsField[i].name + " (Instance)" };
                        copy.instanceOf.Add(this);
                        materialsField[i] = copy;
                    }
                return (Material[])materialsField.Clone();
            }
            set => sharedMaterials = value;
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(materialsField); }
        public bool HasPropertyBlock() => block != null && !block.isEmpty;
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.values.Clear(); if (block != null) foreach (var kv in block.values) dest.values[kv.Key] = kv.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock();
            foreach (var kv in properties.values) block.values[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        readonly List<float> blendWeights = new List<float>();
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public SkinQuality quality;
        public bool updateWhenOffscreen;
        public bool skinnedMotionVectors = true;
        public float GetBlendShapeWeight(int index) => index < blendWeights.Count ? blendWeights[index] : 0f;
        public void SetBlendShapeWeight(int index, float value)
        {
            while (blendWeights.Count <= index) blendWeights.Add(0f);
            blendWeights[index] = value;
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace = true;
        public bool loop;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < Math.Min(positions.Length, points.Length); i++) points[i] = positions[i]; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public Mesh mesh;
    }

    public class ParticleSystem : Component
    {
        internal float simulationSpeedValue = 1f, startLifetimeMultiplierValue = 1f, durationValue = 5f;
        internal ParticleSystemCullingMode cullingModeValue;
        internal ParticleSystemSimulationSpace simulationSpaceValue;
        internal MinMaxCurve startLifetimeValue = 5f, startDelayValue = 0f;
        internal bool playing, emitting;
        internal float timeValue;

        public MainModule main => new MainModule(this);

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        /// <summary>
        /// Play only sets flags. No particles exist, and nothing advances timeValue from frame to
        /// frame; it changes only through Simulate and Stop. Unity's particle systems emit and
        /// simulate while playing.
        /// </summary>
        public void Play(bool withChildren) { foreach (var p in Systems(withChildren)) { p.playing = true; p.emitting = true; } }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Systems(withChildren)) { p.emitting = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { p.playing = false; p.timeValue = 0f; } }
        }
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (var p in Systems(withChildren)) { p.timeValue = (restart ? 0f : p.timeValue) + t; p.playing = false; }
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float simulationSpeed { get => ps.simulationSpeedValue; set => ps.simulationSpeedValue = value; }
            public ParticleSystemCullingMode cullingMode { get => ps.cullingModeValue; set => ps.cullingModeValue = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpaceValue; set => ps.simulationSpaceValue = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetimeValue; set => ps.startLifetimeValue = value; }
            public float startLifetimeMultiplier { get => ps.startLifetimeMultiplierValue; set => ps.startLifetimeMultiplierValue = value; }
            public MinMaxCurve startDelay { get => ps.startDelayValue; set => ps.startDelayValue = value; }
            public float duration { get => ps.durationValue; set => ps.durationValue = value; }
        }
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constant; constantMax = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<Shader> registry = new List<Shader>();
        internal readonly HashSet<string> properties = new HashSet<string>();
        /// <summary>
        /// This is a fixed value in this stub. Unity reports whether the shader can run on the
        /// current hardware.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue = 2000;
        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        }
        internal static string IdToName(int id) { lock (ids) return ids.FirstOrDefault(kv => kv.Value == id).Key; }
        // The game's shaders all exist: an unknown name gives a new shader with no declared properties.
        public static Shader Find(string name) => registry.LastOrDefault(s => s && s.name == name) ?? Create(name);
        // Stand-in only: a shader with its declared property names (Find then finds it by name); AddProperty declares one more.
        public static Shader Create(string name, params string[] propertyNames)
        {
            var s = new Shader { name = name };
            foreach (var p in propertyNames) s.properties.Add(p);
            registry.Add(s);
            return s;
        }
        public void AddProperty(string name) => properties.Add(name);
    }

    public class Material : Object
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        internal readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        internal readonly HashSet<string> keywords = new HashSet<string>();
        internal readonly HashSet<Renderer> instanceOf = new HashSet<Renderer>();
        int renderQueueField = -1;
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            CopyPropertiesFromMaterial(source);
        }
        internal override Object CloneAsset() => new Material(this) { name = name + "(Clone)" };
        public void CopyPropertiesFromMaterial(Material source)
        {
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            foreach (var kv in source.tags) tags[kv.Key] = kv.Value;
            keywords.Clear(); keywords.UnionWith(source.keywords);
            renderQueueField = source.renderQueueField;
        }

        public int renderQueue { get => renderQueueField >= 0 ? renderQueueField : shader ? shader.renderQueue : 2000; set => renderQueueField = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// A property counts as present once any value has been set under its id, even if the
        /// shader never declared it. Unity's HasProperty looks only at the shader's properties.
        /// </summary>
        public bool HasProperty(int id) => values.ContainsKey(id) || shader && shader.properties.Contains(Shader.IdToName(id));
        T Get<T>(int id, T fallback) => values.TryGetValue(id, out var v) && v is T t ? t : fallback;
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        /// <summary>
        /// A property that was never set gives zero here, and GetColor and GetVector give zero
        /// values the same way, because shaders in this stub hold no defaults. Unity returns the
        /// value the material got from the shader's default.
        /// </summary>
        public float GetFloat(int id) => values.TryGetValue(id, out var v) ? v is float f ? f : v is int i ? i : 0f : 0f;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => values.TryGetValue(id, out var v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
        public void SetVector(string name, Vector4 value) => values[Shader.PropertyToID(name)] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => values.TryGetValue(id, out var v) ? v is Vector4 w ? w : v is Color c ? (Vector4)c : default : default;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => Get<Texture>(id, null);
        public void SetTextureOffset(string name, Vector2 value) => values[Shader.PropertyToID(name + "_ST.offset")] = value;
        public Vector2 GetTextureOffset(string name) => Get(Shader.PropertyToID(name + "_ST.offset"), Vector2.zero);
        public void SetTextureScale(string name, Vector2 value) => values[Shader.PropertyToID(name + "_ST.scale")] = value;
        public Vector2 GetTextureScale(string name) => Get(Shader.PropertyToID(name + "_ST.scale"), Vector2.one);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public class Texture : Object
    {
        internal int widthField, heightField;
        public virtual int width { get => widthField; set => widthField = value; }
        public virtual int height { get => heightField; set => heightField = value; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        internal Color32[] pixels;
        internal bool readable = true;
        public TextureFormat format;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            widthField = width; heightField = height; format = textureFormat;
            pixels = new Color32[Math.Max(0, width * height)];
        }
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white) { white = new Texture2D(4, 4) { name = "UnityWhite" }; white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); }
                return white;
            }
        }
        internal override Object CloneAsset()
        {
            var copy = (Texture2D)base.CloneAsset();
            copy.pixels = (Color32[])pixels?.Clone();
            return copy;
        }
        /// <summary>
        /// Only the overlap of the two arrays is copied, and the other pixels keep their old
        /// values. Unity fails when the array holds fewer pixels than the texture needs.
        /// </summary>
        public void SetPixels(Color[] colors) { for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i]; }
        /// <summary>
        /// updateMipmaps is ignored and nothing is uploaded; only the readable flag can change.
        /// Unity's Apply uploads the pixel data to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) readable = false; }
        public bool Reinitialize(int width, int height) { widthField = width; heightField = height; pixels = new Color32[width * height]; return true; }
    }

    public static class ImageConversion
    {
        // Reads the size from a PNG's IHDR header; pixels stay blank.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG data passes this check. Unity's LoadImage also accepts JPG data and decodes
            // the pixels into the texture.
            if (tex == null || data == null || data.Length < 24) return false;
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Reinitialize(w, h);
            tex.format = TextureFormat.RGBA32;
            if (markNonReadable) tex.readable = false;
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (!texture) return null;
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height) { Debug.LogError("Could not create sprite: rect outside the texture"); return null; }
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name };
        }
    }

    public sealed class Mesh : Object
    {
        Vector3[] verticesField = new Vector3[0];
        Rendering.SubMeshDescriptor[] subMeshes = new Rendering.SubMeshDescriptor[0];
        Rendering.VertexAttributeDescriptor[] attributes = { new Rendering.VertexAttributeDescriptor(Rendering.VertexAttribute.Position, Rendering.VertexAttributeFormat.Float32, 3, 0) };
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public Bounds bounds;
        public int blendShapeCount { get; set; }
        /// <summary>
        /// This is a fixed value in this stub. In Unity it is false for a mesh whose CPU-side data
        /// is not kept, such as one imported without read/write enabled.
        /// </summary>
        public bool isReadable => true;
        public Mesh() { name = ""; }
        public Vector3[] vertices { get => (Vector3[])verticesField.Clone(); set { verticesField = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int vertexCount => verticesField.Length;
        public int subMeshCount
        {
            get => subMeshes.Length;
            set => Array.Resize(ref subMeshes, Math.Max(0, value));
        }
        /// <summary>
        /// The getter returns an array of the right length filled with zeros, and the setter keeps
        /// only the index count as one submesh. Unity stores and returns the actual triangle
        /// indices.
        /// </summary>
        public int[] triangles { get => new int[subMeshes.Sum(s => s.indexCount)]; set => SetSubMeshes(new[] { new Rendering.SubMeshDescriptor(0, value.Length) }); }
        public Rendering.SubMeshDescriptor GetSubMesh(int index) => subMeshes[index];
        public void SetSubMeshes(Rendering.SubMeshDescriptor[] desc, Rendering.MeshUpdateFlags flags = 0) { subMeshes = desc.Select(d => Fill(d, flags)).ToArray(); }
        Rendering.SubMeshDescriptor Fill(Rendering.SubMeshDescriptor d, Rendering.MeshUpdateFlags flags)
        {
            if ((flags & Rendering.MeshUpdateFlags.DontRecalculateBounds) == 0) { d.bounds = bounds; d.firstVertex = 0; d.vertexCount = vertexCount; }
            return d;
        }
        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].indexCount;
        public MeshTopology GetTopology(int submesh) => subMeshes[submesh].topology;
        public Rendering.VertexAttributeDescriptor[] GetVertexAttributes() => (Rendering.VertexAttributeDescriptor[])attributes.Clone();
        public void RecalculateBounds()
        {
            if (verticesField.Length == 0) { bounds = default; return; }
            var b = new Bounds(verticesField[0], Vector3.zero);
            foreach (var v in verticesField) b.Encapsulate(v);
            bounds = b;
        }
        internal override Object CloneAsset()
        {
            var copy = (Mesh)base.CloneAsset();
            copy.verticesField = (Vector3[])verticesField.Clone();
            copy.subMeshes = (Rendering.SubMeshDescriptor[])subMeshes.Clone();
            copy.attributes = (Rendering.VertexAttributeDescriptor[])attributes.Clone();
            copy.bindposes = (Matrix4x4[])bindposes.Clone();
            return copy;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Here mesh returns and replaces the shared mesh itself. Unity's MeshFilter.mesh getter
        /// makes a copy owned by this filter on first access, so edits through it do not reach
        /// other users of the shared mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        public string text => System.Text.Encoding.UTF8.GetString(data);
        public override string ToString() => text;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f), sizeDelta = new Vector2(100, 100);
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
    }

    public class CanvasRenderer : Component
    {
        public Color color = Color.white;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal const int DontDestroyOnLoadHandle = -1;
        readonly int handleField;
        internal Scene(int handle) { handleField = handle; }
        public int handle => handleField;
        public string name => SceneManager.NameOf(handleField);
        public bool Equals(Scene o) => handleField == o.handleField;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handleField;
        public override string ToString() => name;
    }

    public static class SceneManager
    {
        static readonly Dictionary<int, string> names = new Dictionary<int, string> { { 1, "Init" }, { Scene.DontDestroyOnLoadHandle, "DontDestroyOnLoad" } };
        internal static int activeHandle = 1;
        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;
        internal static string NameOf(int handle) => names.TryGetValue(handle, out var n) ? n : null;
        public static Scene GetActiveScene() => new Scene(activeHandle);
        // Stand-in for a scene load: a new active scene that build fills, then activeSceneChanged(old, new).
        internal static void LoadScene(string sceneName, Action build)
        {
            var old = GetActiveScene();
            names[activeHandle = names.Keys.Max() + 1] = sceneName;
            build();
            activeSceneChanged?.Invoke(old, GetActiveScene());
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontRecalculateBounds = 8 }
    public enum VertexAttribute { Position = 0 }
    public enum VertexAttributeFormat { Float32 = 0 }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex, firstVertex, vertexCount;
        public MeshTopology topology;
        public Bounds bounds;
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; baseVertex = 0; firstVertex = 0; vertexCount = 0; bounds = default; }
    }

    public struct VertexAttributeDescriptor : IEquatable<VertexAttributeDescriptor>
    {
        public VertexAttribute attribute;
        public VertexAttributeFormat format;
        public int dimension, stream;
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
        public bool Equals(VertexAttributeDescriptor o) => attribute == o.attribute && format == o.format && dimension == o.dimension && stream == o.stream;
        public override bool Equals(object o) => o is VertexAttributeDescriptor v && Equals(v);
        public override int GetHashCode() => (int)attribute * 31 + (int)format * 7 + dimension * 3 + stream;
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)] public sealed class PreserveAttribute : Attribute { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
