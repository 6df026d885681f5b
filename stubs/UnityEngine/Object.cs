// Stand-in for UnityEngine.Object, GameObject, Component, Transform, Behaviour, MonoBehaviour, ScriptableObject, Resources and small components (Collider, Rigidbody, Animator).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    public class UnityException : Exception { public UnityException(string message) : base(message) { } }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public class Object
    {
        static int s_nextId;
        /// <summary>
        /// Ordered by id, so FindObjectsByType and Resources.FindObjectsOfTypeAll return objects in
        /// creation order for either sort mode. The sortMode argument is ignored, while Unity
        /// leaves the order unspecified for None.
        /// </summary>
        static readonly SortedDictionary<int, Object> s_live = new SortedDictionary<int, Object>();
        internal int u_id;
        internal bool u_destroyed;
        string u_name = "";
        public Object() => URegister(this);
        static void URegister(Object o) { lock (s_live) { o.u_id = ++s_nextId; o.u_destroyed = false; s_live[o.u_id] = o; } }
        internal static void UUnregister(Object o) { lock (s_live) s_live.Remove(o.u_id); o.u_destroyed = true; }
        internal static List<T> ULive<T>() { lock (s_live) return s_live.Values.OfType<T>().ToList(); }
        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => u_name;
        internal virtual void SetName(string v) => u_name = v ?? "";
        /// <summary>
        /// Ids count up from 1 in creation order and stay positive, unlike Unity, where objects
        /// made at runtime get negative instance IDs.
        /// </summary>
        public int GetInstanceID() => u_id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => u_id;
        public override bool Equals(object o) => o is Object u ? this == u : o == null && u_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.u_destroyed, bn = b is null || b.u_destroyed;
            if (a is null || b is null) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.u_destroyed;

        // Destroying
        public static void Destroy(Object obj, float t = 0f)
        {
            // With no delay the object is torn down before this call returns, whereas Unity defers
            // Destroy to the end of the current frame. A delayed destroy runs at the end of the
            // first StubHost.Step whose time has reached it.
            if (obj is null) return;
            if (t > 0f) StubHost.s_delayed.Add((Time.time + t, () => DestroyImmediate(obj)));
            else DestroyImmediate(obj);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.u_destroyed) return;
            if (obj is Transform) { Debug.LogError("Can't destroy Transform component of '" + obj.name + "'."); return; }
            obj.UOnDestroyObject();
            UUnregister(obj);
        }
        internal virtual void UOnDestroyObject() { }
        /// <summary>
        /// Does nothing here, since the stub has no scenes to load, while Unity moves the object
        /// into its persistent scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // Finding
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            ULive<T>().Where(o => !(o is Component c) || (c.gameObject != null && c.gameObject.activeInHierarchy)).Where(o => !(o is GameObject g) || g.activeInHierarchy).ToArray();

        // Instantiating
        public static T Instantiate<T>(T original) where T : Object => (T)UClone(original, null, true, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)UClone(original, parent, false, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)UClone(original, null, true, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)UClone(original, parent, true, true, position, rotation);

        static Object UClone(Object original, Transform parent, bool worldStays, bool hasPose, Vector3 pos, Quaternion rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) return UCloneAsset(original);
            var map = new Dictionary<Object, Object>();
            GameObject go = UCloneTree(src, map);
            foreach (var kv in map)
                if (kv.Key is Component c && !(c is Transform))
                {
                    UCopyFields(c, kv.Value, map, 0);
                    if (c is Behaviour b) ((Behaviour)kv.Value).u_enabled = b.u_enabled;
                }
            go.name = src.name + "(Clone)";
            Transform t = go.transform, st = src.transform;
            if (parent != null) t.UAttach(parent);
            if (hasPose) { t.position = pos; t.rotation = rot; }
            else if (parent == null || worldStays) { t.position = st.position; t.rotation = st.rotation; }
            if (go.activeInHierarchy) go.UActivate();
            return map[original];
        }
        static GameObject UCloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { m_active = src.m_active, layer = src.layer, tag = src.tag };
            map[src] = go;
            Transform st = src.transform;
            if (st.GetType() != typeof(Transform)) go.AddComponent(st.GetType());
            Transform t = go.transform;
            t.m_lp = st.m_lp; t.m_lr = st.m_lr; t.m_ls = st.m_ls;
            map[st] = t;
            foreach (var c in src.m_comps) if (!(c is Transform)) map[c] = go.UAttachRaw((Component)UCreateRaw(c.GetType()));
            foreach (var ch in st.m_children) UCloneTree(ch.gameObject, map).transform.UAttach(t);
            return go;
        }
        static Object UCloneAsset(Object original)
        {
            Object copy;
            if (original.GetType().Namespace?.StartsWith("UnityEngine") == true) { copy = (Object)original.MemberwiseClone(); URegister(copy); copy.UAfterClone(); }
            else { copy = (Object)UCreateRaw(original.GetType()); UCopyFields(original, copy, null, 0); }
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject so) { so.UCall("Awake"); so.UCall("OnEnable"); }
            return copy;
        }
        internal virtual void UAfterClone() { }

        // Copying what Unity serializes: public or [SerializeField] fields of serializable types; lists, arrays and plain classes by value; object references inside the copied hierarchy remapped.
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static readonly HashSet<Type> s_stop = new HashSet<Type> { typeof(object), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject) };
        internal static object UCreateRaw(Type t) => t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
        static FieldInfo[] USerializedFields(Type t)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var ty = t; ty != null && !s_stop.Contains(ty); ty = ty.BaseType)
                    foreach (var fi in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (ty.Namespace?.StartsWith("UnityEngine") == true || (!fi.IsInitOnly && !fi.IsDefined(typeof(NonSerializedAttribute)) && (fi.IsPublic || fi.IsDefined(typeof(SerializeField))) && USerializable(fi.FieldType)))
                            list.Add(fi);
                return s_fields[t] = list.ToArray();
            }
        }
        static bool USerializable(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && USerializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return USerializable(t.GetGenericArguments()[0]);
            if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsInterface || t.IsAbstract || t.IsGenericType || typeof(Delegate).IsAssignableFrom(t)) return false;
            // Any plain class outside System namespaces counts here, without the [Serializable]
            // attribute Unity requires. Nested lists, or arrays of lists, also pass here, though
            // Unity does not serialize them.
            return t.Namespace == null || !t.Namespace.StartsWith("System");
        }
        static void UCopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in USerializedFields(src.GetType())) f.SetValue(dst, UCopyValue(f.GetValue(src), map, depth));
        }
        static object UCopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            // A null field of a plain class stays null in the copy, whereas Unity serialization
            // fills such fields with a new instance.
            if (v == null) return null;
            if (v is Object o) return map != null && map.TryGetValue(o, out var c) ? c : o;
            Type t = v.GetType();
            if (t.IsValueType || v is string || t.Namespace?.StartsWith("System") == true && !(v is Array) && !(v is IList && t.IsGenericType)) return v;
            if (v is Array a) { var r = Array.CreateInstance(t.GetElementType(), a.Length); for (int i = 0; i < a.Length; i++) r.SetValue(UCopyValue(a.GetValue(i), map, depth), i); return r; }
            if (v is IList l) { var r = (IList)Activator.CreateInstance(t); foreach (var e in l) r.Add(UCopyValue(e, map, depth)); return r; }
            if (depth >= 10) return null;
            object n = UCreateRaw(t); UCopyFields(v, n, map, depth + 1); return n;
        }

        // Calling Unity messages (Awake, Start, Update...) by name, any visibility, no parameters.
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo UFindMessage(Type type, string name)
        {
            lock (s_methods)
            {
                if (s_methods.TryGetValue((type, name), out var m)) return m;
                for (var t = type; m == null && t != null && !s_stop.Contains(t); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return s_methods[(type, name)] = m;
            }
        }
        internal bool UCall(string message)
        {
            var m = UFindMessage(GetType(), message);
            if (m == null) return false;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_comps = new List<Component>();
        internal bool m_active = true, m_dying;
        public int layer;
        /// <summary>
        /// Tag and layer are plain fields that accept any value, unlike Unity, which rejects an
        /// undefined tag and layers outside 0 to 31.
        /// </summary>
        public string tag = "Untagged";
        public Transform transform { get; internal set; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)UAttachRaw(new Transform());
            foreach (var c in components) AddComponent(c);
        }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !u_destroyed && !m_dying && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (m_active == value) return;
            bool was = activeInHierarchy; m_active = value;
            if (was != activeInHierarchy) { if (value) UActivate(); else UDeactivate(); }
        }
        internal void UActivate()
        {
            foreach (var c in m_comps.ToArray()) if (!c.u_destroyed && activeInHierarchy) c.UOnActivate();
            foreach (var ch in transform.m_children.ToArray()) if (ch.gameObject.m_active && activeInHierarchy) ch.gameObject.UActivate();
        }
        internal void UDeactivate()
        {
            foreach (var c in m_comps.ToArray()) if (!c.u_destroyed) c.UOnDeactivate();
            foreach (var ch in transform.m_children.ToArray()) if (ch.gameObject.m_active) ch.gameObject.UDeactivate();
        }
        internal Component UAttachRaw(Component c)
        {
            c.u_go = this; m_comps.Add(c);
            if (c is MonoBehaviour mb) StubHost.s_behaviours.Add(mb);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)UCreateRaw(type);
            if (c is Transform nt)
            {
                // A RectTransform replaces the Transform, taking over its place in the hierarchy.
                Transform old = transform;
                nt.m_lp = old.m_lp; nt.m_lr = old.m_lr; nt.m_ls = old.m_ls; nt.m_parent = old.m_parent;
                if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = nt;
                foreach (var ch in old.m_children) { ch.m_parent = nt; nt.m_children.Add(ch); }
                nt.u_go = this; m_comps[m_comps.IndexOf(old)] = nt; transform = nt;
                UUnregister(old);
                return nt;
            }
            UAttachRaw(c);
            if (activeInHierarchy) c.UOnActivate();
            return c;
        }
        public T GetComponent<T>() => m_comps.OfType<T>().FirstOrDefault();
        public Component GetComponent(string type) => m_comps.FirstOrDefault(c => c.GetType().Name == type || c.GetType().FullName == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_comps.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(GameObject g) { if (!includeInactive && !g.activeInHierarchy) return; list.AddRange(g.m_comps.OfType<T>()); foreach (var ch in g.transform.m_children) Walk(ch.gameObject); }
            Walk(this);
            return list.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.m_parent) if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.m_comps.OfType<T>());
            return list.ToArray();
        }
        internal override void UOnDestroyObject()
        {
            if (activeInHierarchy) UDeactivate();
            m_dying = true;
            foreach (var ch in transform.m_children.ToArray()) DestroyImmediate(ch.gameObject);
            foreach (var c in m_comps.ToArray()) if (!(c is Transform)) DestroyImmediate(c);
            transform.m_parent?.m_children.Remove(transform);
            UUnregister(transform);
        }
    }

    public class Component : Object
    {
        internal GameObject u_go;
        public GameObject gameObject => u_go;
        public Transform transform => u_go?.transform;
        internal override string GetName() => u_go != null ? u_go.name : base.GetName();
        internal override void SetName(string v) { if (u_go != null) u_go.name = v; else base.SetName(v); }
        public T GetComponent<T>() => u_go.GetComponent<T>();
        public T[] GetComponents<T>() => u_go.GetComponents<T>();
        public T GetComponentInParent<T>(bool includeInactive = false) => u_go.GetComponentInParent<T>(includeInactive);
        internal virtual void UOnActivate() { }
        internal virtual void UOnDeactivate() { }
        internal override void UOnDestroyObject() => u_go?.m_comps.Remove(this);
    }

    public class Behaviour : Component
    {
        internal bool u_enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool u_awake, u_started;
        internal override void UOnActivate() { if (!u_awake) { u_awake = true; UCall("Awake"); } if (u_enabled && !u_destroyed) UCall("OnEnable"); }
        internal override void UOnDeactivate() { if (u_enabled && u_awake) UCall("OnDisable"); }
        internal override void UOnDestroyObject()
        {
            if (u_awake && u_enabled && u_go != null && u_go.activeInHierarchy) UCall("OnDisable");
            if (u_awake) UCall("OnDestroy");
            StubHost.s_behaviours.Remove(this);
            StubHost.s_invokes.RemoveAll(i => i.target == this);
            base.UOnDestroyObject();
        }
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            if (UFindMessage(GetType(), methodName) == null) { Debug.LogError("Trying to Invoke method: " + GetType().Name + "." + methodName + " couldn't be called."); return; }
            // A repeat rate of zero or less gives a one-shot call here, because Step drops any
            // invocation whose rate is not positive. Unity instead rejects a repeat rate at or
            // near zero.
            StubHost.s_invokes.Add(new StubHost.Invocation { target = this, method = methodName, due = Time.time + Math.Max(0f, time), rate = repeatRate });
        }
        public void CancelInvoke(string methodName) => StubHost.s_invokes.RemoveAll(i => i.target == this && i.method == methodName);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)UCreateRaw(type);
            so.UCall("Awake"); so.UCall("OnEnable");
            return so;
        }
        internal override void UOnDestroyObject() { UCall("OnDisable"); UCall("OnDestroy"); }
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_lp, m_ls = Vector3.one;
        internal Quaternion m_lr = Quaternion.identity;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Quaternion localRotation { get => m_lr; set => m_lr = value.normalized; }
        public Vector3 position { get => m_parent == null ? m_lp : m_parent.TransformPoint(m_lp); set => m_lp = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        public Quaternion rotation { get => m_parent == null ? m_lr : m_parent.rotation * m_lr; set => m_lr = (m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value).normalized; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies scales component by component and ignores parent rotation, so under a
        /// rotated, non-uniformly scaled parent the result differs from Unity's lossyScale.
        /// </summary>
        public Vector3 lossyScale => m_parent == null ? m_ls : Vector3.Scale(m_parent.lossyScale, m_ls);
        public Vector3 forward => rotation * Vector3.forward;
        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            bool was = gameObject.activeInHierarchy;
            UAttach(p);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p == null ? Vector3.one : p.lossyScale;
                m_ls = new Vector3(ps.x != 0 ? ws.x / ps.x : 0, ps.y != 0 ? ws.y / ps.y : 0, ps.z != 0 ? ws.z / ps.z : 0);
            }
            bool now = gameObject.activeInHierarchy;
            if (was != now) { if (now) gameObject.UActivate(); else gameObject.UDeactivate(); }
        }
        internal void UAttach(Transform p) { m_parent?.m_children.Remove(this); m_parent = p; p?.m_children.Add(this); }
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (var part in n.Split('/')) { cur = cur.m_children.FirstOrDefault(c => c.name == part); if (cur == null) return null; }
            return cur;
        }
        public Vector3 TransformPoint(Vector3 p) { var q = m_lr * Vector3.Scale(m_ls, p) + m_lp; return m_parent == null ? q : m_parent.TransformPoint(q); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_parent != null) p = m_parent.InverseTransformPoint(p);
            var q = Quaternion.Inverse(m_lr) * (p - m_lp);
            return new Vector3(m_ls.x != 0 ? q.x / m_ls.x : 0, m_ls.y != 0 ? q.y / m_ls.y : 0, m_ls.z != 0 ? q.z / m_ls.z : 0);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.ULive<T>().ToArray();
    }

    public class Collider : Component
    {
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity;
        public float mass = 1f;
        public bool isKinematic;
        /// <summary>
        /// Changes only velocity, and does so at once. Nothing in the stub turns velocity into
        /// movement, whereas Unity applies forces during its next physics step and moves the body.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            velocity += mode == ForceMode.VelocityChange ? force : mode == ForceMode.Impulse ? force / mass
                : mode == ForceMode.Acceleration ? force * Time.fixedDeltaTime : force * Time.fixedDeltaTime / mass;
        }
    }

    public sealed class Animator : Behaviour
    {
        readonly Dictionary<int, object> m_params = new Dictionary<int, object>();
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name)) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1)); }
            return (int)~crc;
        }
        /// <summary>
        /// Any id is accepted, with no controller to check against, and GetBool on an unset id
        /// gives false. Unity warns when the parameter does not exist.
        /// </summary>
        public void SetBool(int id, bool value) => m_params[id] = value;
        public bool GetBool(int id) => m_params.TryGetValue(id, out var v) && v is bool b && b;
    }
}
