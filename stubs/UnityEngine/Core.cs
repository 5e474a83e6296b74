// Stand-in for the game engine's object model (the engine cannot be had here): objects, game
// objects, components and their life cycle, Instantiate, coroutines, time, logging, layers,
// resources, scenes and the host's frame loop. Plain code written from the scripts' calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity also offers InstanceID sorting; here results always come in object creation order.
    /// </summary>
    public enum FindObjectsSortMode { None }
    public enum FindObjectsInactive { Exclude, Include }
    /// <summary>
    /// Only three log types exist in this stub; Unity also has Assert and Log.
    /// </summary>
    public enum LogType { Error, Warning = 2, Exception = 4 }
    /// <summary>
    /// Unity also has Confined; this stub has only None and Locked.
    /// </summary>
    public enum CursorLockMode { None, Locked }

    /// <summary>Lets a stand-in type read itself from a file of the build's Resources folder.</summary>
    internal interface IResourceFile { bool LoadFile(string path); }

    public partial class Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public override string ToString() => $"{name} ({GetType().Name})";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>Destruction is deferred to the end of the frame (or t seconds later).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!IsNull(obj)) EngineHost.pendingDestroys.Add((obj, Time.timeAsDouble + Math.Max(0f, t)));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            // A Transform passed here destroys its whole game object in this stub, unlike Unity,
            // which refuses to destroy a Transform and logs an error.
            if (obj is GameObject go) go.DestroyTree(true);
            else if (obj is Transform t) DestroyImmediate(t.gameObject);
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (go.destroyed || (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
                if (go is T self) found.Add(self);
                foreach (Component c in go.components) if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }

        // ---- Instantiate: copies like the engine's serializer ----

        private static Object Clone(Object original, Transform parent)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component))
            {
                // Assets (scriptable objects, materials, meshes) are copied field by field.
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject source = original is GameObject g ? g : ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            Transform rt = root.transform;
            if (parent != null) rt.SetParentSilently(parent, false);
            else { rt.localPosition = source.transform.position; rt.localRotation = source.transform.rotation; }
            if (root.activeInHierarchy) GameObject.Activate(root);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, false) { layer = source.layer, isStatic = source.isStatic };
            map[source] = copy;
            Transform st = source.transform, ct = copy.transform;
            map[st] = ct;
            ct.localPosition = st.localPosition; ct.localRotation = st.localRotation; ct.localScale = st.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component made = copy.AddComponentRaw(c.GetType());
                if (c is Behaviour b) ((Behaviour)made).enabledField = b.enabledField;
                map[c] = made;
            }
            foreach (Transform child in st.children.ToArray())
                CloneTree(child.gameObject, map).transform.SetParentSilently(ct, false);
            copy.activeField = source.activeField;
            return copy;
        }

        private static readonly Type[] EngineBases = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject) };

        private protected static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            for (Type t = from.GetType(); t != null && Array.IndexOf(EngineBases, t) < 0; t = t.BaseType)
            {
                bool standIn = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || !IsSerializable(f.FieldType)) continue;
                    if (!standIn && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField))))) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map, depth));
                }
            }
        }

        private static bool IsSerializable(Type t)
        {
            // Any struct counts as serializable here, unlike Unity, which copies only its own
            // built-in value types and structs marked [Serializable].
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return IsSerializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(t.GetGenericArguments()[0]);
            return t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                    Array arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(CopyValue(array.GetValue(i), map, depth), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) listCopy.Add(CopyValue(item, map, depth));
                    return listCopy;
            }
            if (value.GetType().IsValueType) return value;
            // The engine's serializer stops at a fixed depth; so does this copy.
            if (depth > 10) return null;
            object copy = Activator.CreateInstance(value.GetType(), true);
            CopyFields(value, copy, map, depth + 1);
            return copy;
        }
    }

    public sealed partial class GameObject : Object
    {
        [NonSerialized] internal static readonly List<GameObject> all = new List<GameObject>();
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeField = true;
        public int layer;
        public bool isStatic;

        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool active)
        {
            this.name = name;
            activeField = active;
            all.Add(this);
            AddComponentRaw(typeof(Transform));
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeField;
        public bool activeInHierarchy => activeField && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (destroyed || activeField == value) return;
            bool was = activeInHierarchy;
            activeField = value;
            bool now = activeInHierarchy;
            if (!was && now) Activate(this);
            else if (was && !now) Deactivate(this);
        }

        /// <summary>Runs Awake and OnEnable, parents first, for an object that became active in the hierarchy.</summary>
        internal static void Activate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is Behaviour b && go.activeInHierarchy) b.Wake();
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeField && go.activeInHierarchy) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is Behaviour b) { b.CallDisable(); EngineHost.StopCoroutines(b); }
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeField) Deactivate(child.gameObject);
        }

        internal void DestroyTree(bool detach)
        {
            if (destroyed) return;
            if (activeInHierarchy) Deactivate(this);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree(false);
            foreach (Component c in components.ToArray())
            {
                if (c is Behaviour b) b.Retire();
                c.destroyed = true;
            }
            if (detach) transform.SetParentSilently(null, true);
            destroyed = true;
            all.Remove(this);
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b) b.Retire();
            c.destroyed = true;
            components.Remove(c);
        }

        internal Component AddComponentRaw(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            if (c is Behaviour b) EngineHost.behaviours.Add(b);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type needed in req.types)
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            Component c = AddComponentRaw(type);
            if (c is Behaviour b && activeInHierarchy) b.Wake();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectChildren(this, includeInactive, found);
            return found.ToArray();
        }
        private static void CollectChildren<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.children) CollectChildren(child.gameObject, includeInactive, found);
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public partial class Behaviour : Component
    {
        [NonSerialized] internal bool enabledField = true, awoken, enableCalled, started;

        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (destroyed || !awoken || !gameObject.activeInHierarchy) return;
                if (value) CallEnable();
                else CallDisable();
            }
        }

        public bool isActiveAndEnabled => !destroyed && enabledField && owner != null && owner.activeInHierarchy;

        /// <summary>Awake once, then OnEnable, for a behaviour whose object is active in the hierarchy.</summary>
        internal void Wake()
        {
            if (destroyed) return;
            if (!awoken) { awoken = true; EngineHost.Send(this, "Awake"); }
            CallEnable();
        }

        internal void CallEnable()
        {
            if (!enabledField || enableCalled || destroyed || !gameObject.activeInHierarchy) return;
            enableCalled = true;
            EngineHost.Send(this, "OnEnable");
        }

        /// <summary>OnDisable (if enabled), coroutines stopped, OnDestroy (if awoken), out of the frame loop.</summary>
        internal void Retire()
        {
            CallDisable();
            EngineHost.StopCoroutines(this);
            if (awoken) EngineHost.Send(this, "OnDestroy");
            EngineHost.behaviours.Remove(this);
        }

        internal void CallDisable()
        {
            if (!enableCalled) return;
            enableCalled = false;
            EngineHost.Send(this, "OnDisable");
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!", this);
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            EngineHost.coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        /// <summary>
        /// Only the Coroutine-handle form exists here; Unity can also stop a coroutine by its
        /// IEnumerator or method name, and has StopAllCoroutines.
        /// </summary>
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>A running coroutine: a stack of enumerators, resumed by the frame loop.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        private int resumeFrame;
        private double resumeTime;
        private Coroutine awaited;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal bool Ready => !done && Time.frameCount >= resumeFrame && Time.timeAsDouble >= resumeTime - 1e-6 && (awaited == null || awaited.done);

        internal void Advance()
        {
            awaited = null;
            while (!done && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { done = true; Debug.LogException(e); return; }
                if (done) return;
                if (!more) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSeconds wait: resumeFrame = Time.frameCount + 1; resumeTime = Time.timeAsDouble + wait.seconds; return;
                    case Coroutine other: awaited = other; resumeFrame = Time.frameCount + 1; return;
                    default: resumeFrame = Time.frameCount + 1; return;
                }
            }
            done = true;
        }
    }

    public static partial class Time
    {
        /// <summary>
        /// deltaTime always equals unscaledDeltaTime in this stub, which has no timeScale; in
        /// Unity, Time.timeScale scales deltaTime and time.
        /// </summary>
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; internal set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static double unscaledTimeAsDouble { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static partial class Application
    {
        /// <summary>
        /// A fixed true here; in Unity it is false for code running in the editor outside play
        /// mode.
        /// </summary>
        public static bool isPlaying => true;
        public static bool CanStreamedLevelBeLoaded(string sceneName) => EngineHost.scenes.ContainsKey(sceneName ?? "");
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// The stack trace passed to listeners is always empty here, unlike Unity, which passes the
        /// trace of the logged message.
        /// </summary>
        internal static void Report(string message, LogType type) => logMessageReceived?.Invoke(message, "", type);
    }

    public static partial class Debug
    {
        /// <summary>
        /// This stub has no Debug.Log; each message also goes to the console, prefixed with its
        /// type.
        /// </summary>
        public static void LogWarning(object message, Object context = null) => Write(LogType.Warning, message);
        public static void LogError(object message, Object context = null) => Write(LogType.Error, message);
        public static void LogException(Exception exception, Object context = null) => Write(LogType.Exception, exception);

        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine($"[{type}] {text}");
            Application.Report(text, type);
        }
    }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>Layers: the names listed in ProjectSettings/TagManager.asset (built-in and user layers).</summary>
    [Serializable]
    public partial struct LayerMask
    {
        [SerializeField] private int m_Mask;
        [NonSerialized] private static string[] names;

        public int value => m_Mask;
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int value) => new LayerMask { m_Mask = value };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int layer = NameToLayer(n); if (layer >= 0) mask |= 1 << layer; }
            return mask;
        }

        private static string[] Names
        {
            get
            {
                if (names != null) return names;
                var list = new string[32];
                string path = Path.Combine(AppContext.BaseDirectory, "ProjectSettings", "TagManager.asset");
                if (File.Exists(path))
                {
                    bool inLayers = false; int index = 0;
                    foreach (string line in File.ReadAllLines(path))
                    {
                        if (line.Trim() == "layers:") { inLayers = true; continue; }
                        if (!inLayers) continue;
                        if (!line.TrimStart().StartsWith("-")) break;
                        string n = line.Trim().Substring(1).Trim();
                        if (index < 32) list[index] = n;
                        index++;
                    }
                }
                for (int i = 0; i < 32; i++) list[i] ??= "";
                return names = list;
            }
        }
    }

    public static partial class Resources
    {
        [NonSerialized] private static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        /// <summary>Finds Resources/&lt;path&gt;.* in the build output and reads it as a T.</summary>
        public static T Load<T>(string path) where T : Object
        {
            if (loaded.TryGetValue((path, typeof(T)), out Object cached) && cached) return (T)cached;
            string folder = Path.Combine(AppContext.BaseDirectory, "Resources");
            string directory = Path.Combine(folder, Path.GetDirectoryName(path) ?? "");
            // Only types that implement IResourceFile can be read; any other type gives null in
            // this stub, unlike Unity, which loads any asset type found under Resources.
            if (!Directory.Exists(directory) || typeof(T).IsAbstract) return null;
            foreach (string file in Directory.GetFiles(directory, Path.GetFileName(path) + ".*"))
            {
                var asset = (T)Activator.CreateInstance(typeof(T), true);
                if (!(asset is IResourceFile reader) || !reader.LoadFile(file)) continue;
                asset.name = Path.GetFileName(path);
                loaded[(path, typeof(T))] = asset;
                return asset;
            }
            return null;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (loaded.TryGetValue((path, typeof(T)), out Object cached) && cached) return (T)cached;
            // Any path gives an empty asset of the requested type in this stub, unlike Unity,
            // whose built-in resources carry their own content.
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = path;
            loaded[(path, typeof(T))] = asset;
            return asset;
        }
    }

    /// <summary>Mesh data is reduced to its bounds, which the host sets.</summary>
    public sealed partial class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed partial class Font : Object { }

    /// <summary>
    /// The host's side of the engine: the build's scene list, scene loading and the frame loop
    /// (Start, Update, coroutines, LateUpdate, deferred destruction, input flags).
    /// </summary>
    public static class EngineHost
    {
        internal static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object, double)> pendingDestroys = new List<(Object, double)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static string pendingScene;
        private static bool inFrame;

        public static string ActiveScene { get; private set; } = "";

        /// <summary>Adds a scene to the build list; build creates its objects in code.</summary>
        public static void RegisterScene(string name, Action build) => scenes[name] = build;

        /// <summary>Replaces every object of the current scene with the named scene's objects (at the end of the frame when called from a script).</summary>
        public static void LoadScene(string name)
        {
            if (!scenes.TryGetValue(name ?? "", out Action build))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            if (inFrame) { pendingScene = name; return; }
            DestroyAll();
            coroutines.Clear();
            pendingDestroys.Clear();
            ActiveScene = name;
            build();
        }

        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime;
            Time.unscaledTimeAsDouble += deltaTime;
            Time.timeAsDouble += Time.deltaTime;
            inFrame = true;
            try
            {
                foreach (Behaviour b in behaviours.ToArray())
                    if (!b.started && b.awoken && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
                // No FixedUpdate pass exists in this stub, unlike Unity, which also calls
                // FixedUpdate on fixed physics steps.
                foreach (Behaviour b in behaviours.ToArray())
                    if (b.started && b.isActiveAndEnabled) Send(b, "Update");
                foreach (Coroutine c in coroutines.ToArray())
                {
                    if (c.done) continue;
                    if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                    if (c.Ready) c.Advance();
                }
                coroutines.RemoveAll(c => c.done);
                foreach (Behaviour b in behaviours.ToArray())
                    if (b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");
                foreach (var (obj, due) in pendingDestroys.ToArray())
                    if (Time.timeAsDouble >= due - 1e-9) { pendingDestroys.Remove((obj, due)); Object.DestroyImmediate(obj); }
            }
            finally { inFrame = false; }
            if (pendingScene != null) { string next = pendingScene; pendingScene = null; LoadScene(next); }
            InputSystem.InputHost.EndFrame();
        }

        /// <summary>Destroys every object and forgets the scene list, time and input (for tests).</summary>
        public static void Reset()
        {
            DestroyAll();
            GameObject.all.Clear();
            behaviours.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            scenes.Clear();
            pendingScene = null;
            ActiveScene = "";
            Time.frameCount = 0;
            Time.timeAsDouble = Time.unscaledTimeAsDouble = 0;
            Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            InputSystem.InputHost.ReleaseAll();
        }

        private static void DestroyAll()
        {
            foreach (GameObject go in GameObject.all.ToArray())
                if (!go.destroyed && go.transform.parent == null) go.DestroyTree(true);
        }

        internal static void StopCoroutines(Behaviour owner)
        {
            foreach (Coroutine c in coroutines) if (ReferenceEquals(c.owner, owner)) c.done = true;
        }

        /// <summary>Calls a message method (any access) by name, as the engine does; exceptions are logged.</summary>
        internal static void Send(Behaviour target, string message)
        {
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
        }
    }

    // ---- Attributes the scripts put on their classes and fields ----
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type[] types;
        public RequireComponent(Type type, Type type2 = null, Type type3 = null) { types = new[] { type, type2, type3 }; }
    }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute
    {
        public readonly string menuItem;
        public ContextMenu(string itemName) { menuItem = itemName; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute { public FormerlySerializedAsAttribute(string oldName) { } }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public static class SceneManager
    {
        /// <summary>
        /// The mode is ignored, and only Single exists here; Unity's LoadSceneMode also has
        /// Additive, which keeps the scenes already open.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => EngineHost.LoadScene(sceneName);
    }
}
