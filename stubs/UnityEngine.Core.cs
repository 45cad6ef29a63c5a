// Stand-in for the Unity engine's core: objects, components, transforms, behaviours, scenes,
// resources, time, input, random and the frame loop. Written from the plugin's calls; a host (the
// example or a test) drives it with EngineLoop.Step in place of the engine's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { DontSave = 52, HideAndDontSave = 61 }

    public enum PrimitiveType { Cube }

    public class Object
    {
        internal bool destroyed;
        string _name = "";

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        /// <summary>
        /// Destroy acts at once in this stub, so the object compares equal to null straight after
        /// the call. Unity delays destruction until after the current Update loop. A Transform is
        /// only flagged as destroyed here, whereas Unity refuses to destroy a Transform and logs an
        /// error.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;
            if (obj is GameObject gameObject)
                gameObject.DestroyTree();
            else if (obj is Component component && !(component is Transform))
                component.DestroyComponent();
            else
                obj.destroyed = true;
        }

        /// <summary>
        /// The root of the target's whole hierarchy is kept across loads here, even when the target
        /// is a child. Unity keeps only root objects and logs a warning for the others.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target is Component component ? component.gameObject : target as GameObject;
            if (gameObject != null)
                gameObject.transform.root.gameObject.sceneHandle = Scene.DontDestroyOnLoadHandle;
        }

        /// <summary>
        /// Only GameObjects are accepted here, whereas Unity also clones a component or any other
        /// object. Every component of the clone wakes, even on an inactive object; Unity defers
        /// Awake until the object is activated.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject clone = GameObject.Clone(original as GameObject
                                                ?? throw new ArgumentException("Only game objects are instantiated here."));
            clone.transform.SetPositionAndRotation(position, rotation);
            clone.AwakeTree();
            return (T)(Object)clone;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.SceneObjects().Where(gameObject => gameObject.activeInHierarchy)
                .SelectMany(gameObject => gameObject.components).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal int sceneHandle;
        bool _active = true;

        static readonly List<GameObject> Roots = new List<GameObject>();

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            sceneHandle = Scene.Active;
            Roots.Add(this);
            foreach (Type type in components.Where(type => type != typeof(RectTransform)))
                AddComponent(type);
        }

        GameObject(string name, Transform transform, int scene)
        {
            this.name = name;
            Attach(transform);
            sceneHandle = scene;
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);
        internal bool IsAsset => transform.root.gameObject.sceneHandle == Scene.AssetHandle;

        /// <summary>
        /// Only the flag changes here. In Unity, activating an object runs Awake on components that
        /// have not yet woken and then OnEnable, and deactivating it runs OnDisable.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.Tree(includeInactive).SelectMany(t => t.gameObject.components).OfType<T>().ToArray();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Awake runs here even when the object is inactive, unlike Unity, which waits until the
        /// object is activated.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            component.OnAdded();
            if (!IsAsset)
                component.AwakeOnce();
            return component;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var cube = new GameObject("Cube");
            cube.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube;
            cube.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            cube.AddComponent<BoxCollider>();
            return cube;
        }

        void Attach(Component component)
        {
            component.attachedTo = this;
            components.Add(component);
        }

        /// <summary>Makes this root a prefab: an asset outside every scene, which never wakes.</summary>
        internal void MakeAsset()
        {
            Roots.Remove(this);
            sceneHandle = Scene.AssetHandle;
        }

        internal void ParentChanged(Transform oldParent, Transform newParent)
        {
            if (oldParent == null && newParent != null)
                Roots.Remove(this);
            else if (oldParent != null && newParent == null)
            {
                sceneHandle = oldParent.root.gameObject.sceneHandle;
                if (sceneHandle != Scene.AssetHandle)
                    Roots.Add(this);
            }
        }

        internal static IEnumerable<GameObject> SceneObjects() =>
            Roots.ToList().SelectMany(root => root.transform.Tree(true)).Select(t => t.gameObject);

        internal static List<GameObject> RootsOf(int scene) => Roots.Where(root => root.sceneHandle == scene).ToList();

        internal static GameObject Clone(GameObject source)
        {
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(source, null, map);
            clone.name = source.name + "(Clone)";
            foreach (Component component in clone.transform.Tree(true).SelectMany(t => t.gameObject.components))
                component.RemapReferences(map);
            return clone;
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var transform = (Transform)source.transform.ShallowCopy();
            transform.ResetCopy();
            var clone = new GameObject(source.name, transform, Scene.Active) { layer = source.layer, _active = source._active };
            map[source] = clone;
            map[source.transform] = transform;
            if (parent == null)
                Roots.Add(clone);
            else
            {
                transform.parentTransform = parent;
                parent.children.Add(transform);
            }

            foreach (Component component in source.components.Skip(1))
            {
                // Every field is copied as it stands, and afterwards only Object references and
                // generic lists are remapped, so arrays and other references stay shared with the
                // source. Unity's Instantiate copies serialized arrays and classes, and it does
                // not copy fields that are not serialized.
                var copy = (Component)component.ShallowCopy();
                copy.ResetCopy();
                clone.Attach(copy);
                map[component] = copy;
            }

            foreach (Transform child in source.transform.children)
                CloneTree(child.gameObject, transform, map);
            return clone;
        }

        internal void AwakeTree()
        {
            foreach (Component component in transform.Tree(true).SelectMany(t => t.gameObject.components).ToList())
                component.AwakeOnce();
        }

        internal void DestroyTree()
        {
            if (destroyed)
                return;
            foreach (Transform child in transform.children.ToList())
                child.gameObject.DestroyTree();
            foreach (Component component in components.Skip(1).ToList())
                component.DestroyComponent();
            destroyed = true;
            transform.destroyed = true;
            if (transform.parent is Transform parent)
                parent.children.Remove(transform);
            Roots.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject attachedTo;

        public GameObject gameObject => attachedTo;
        public Transform transform => attachedTo.transform;

        public override string name { get => attachedTo.name; set => attachedTo.name = value; }

        public T GetComponent<T>() => attachedTo.GetComponent<T>();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform current = transform; current != null; current = current.parent)
                if (includeInactive || current.gameObject.activeInHierarchy)
                    if (current.gameObject.GetComponent<T>() is T found && found != null)
                        return found;
            return default;
        }

        public T GetComponentInChildren<T>() => attachedTo.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => attachedTo.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => attachedTo.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => attachedTo.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Called once when AddComponent adds the component, never for a copy.</summary>
        internal virtual void OnAdded() { }

        internal virtual void ResetCopy() => destroyed = false;

        internal virtual void AwakeOnce() { }

        internal virtual void DestroyComponent()
        {
            destroyed = true;
            attachedTo.components.Remove(this);
        }

        /// <summary>
        /// Points a copy's references to objects of the copied hierarchy at their copies, and gives it
        /// its own lists, as instantiating does.
        /// </summary>
        internal void RemapReferences(Dictionary<Object, Object> map)
        {
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public
                                                           | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(this);
                    if (value is Object reference && map.TryGetValue(reference, out Object copy))
                        field.SetValue(this, copy);
                    else if (value is IList list && !(value is Array) && field.FieldType.IsGenericType)
                    {
                        var fresh = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object item in list)
                            fresh.Add(item is Object element && map.TryGetValue(element, out Object mapped) ? mapped : item);
                        field.SetValue(this, fresh);
                    }
                }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing enabled here calls neither OnEnable nor OnDisable, as Unity does.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            coroutine.Resume();
            return coroutine;
        }

        internal override void ResetCopy()
        {
            base.ResetCopy();
            awoken = started = false;
            coroutines = new List<Coroutine>();
        }

        internal override void AwakeOnce()
        {
            if (awoken)
                return;
            awoken = true;
            Message("Awake");
        }

        /// <summary>
        /// OnDisable is not called before OnDestroy here, unlike Unity, which calls it for an
        /// enabled behaviour.
        /// </summary>
        internal override void DestroyComponent()
        {
            if (destroyed)
                return;
            base.DestroyComponent();
            coroutines.Clear();
            if (awoken)
                Message("OnDestroy");
        }

        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a message method such as Update, private or not, as the engine does.</summary>
        internal void Message(string method)
        {
            if (!Messages.TryGetValue((GetType(), method), out MethodInfo info))
            {
                for (Type type = GetType(); info == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                                                  | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(GetType(), method)] = info;
            }

            if (info == null)
                return;
            // An exception thrown by a message escapes to the caller here, which stops the rest of
            // the frame's calls. Unity logs the exception and carries on with the other
            // behaviours.
            try
            {
                info.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public sealed class Coroutine
    {
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        object _waitingFor;
        float _resumeAt;
        int _frame;
        internal bool done;

        internal Coroutine(IEnumerator routine) => _stack.Push(routine);

        internal bool Ready => Time.frameCount > _frame && (!(_waitingFor is WaitForSeconds) || Time.time >= _resumeAt);

        /// <summary>Runs the routine, and the routines it yields, up to its next wait.</summary>
        internal void Resume()
        {
            _frame = Time.frameCount;
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                if (!top.MoveNext())
                {
                    _stack.Pop();
                    continue;
                }

                if (top.Current is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }

                // Any yielded value other than WaitForSeconds or an IEnumerator waits for one
                // frame here. A yielded Coroutine therefore does not wait for that coroutine to
                // finish, as it does in Unity.
                _waitingFor = top.Current;
                if (_waitingFor is WaitForSeconds wait)
                    _resumeAt = Time.time + wait.seconds;
                return;
            }

            done = true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform == null ? this : parentTransform.root;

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

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Matrix4x4 localToWorldMatrix =>
            parentTransform == null ? Matrix4x4.TRS(localPosition, localRotation, localScale)
                : parentTransform.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Matrix4x4 worldToLocalMatrix =>
            parentTransform == null ? Matrix4x4.InverseTRS(localPosition, localRotation, localScale)
                : Matrix4x4.InverseTRS(localPosition, localRotation, localScale) * parentTransform.worldToLocalMatrix;

        public Vector3 forward => rotation * Vector3.forward;

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentTransform))
                return;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            Transform old = parentTransform;
            old?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            gameObject.ParentChanged(old, parent);
            if (!worldPositionStays)
                return;
            position = worldPosition;
            rotation = worldRotation;
            Vector3 parentScale = parent == null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform current = this; current != null; current = current.parentTransform)
                if (ReferenceEquals(current, parent))
                    return true;
            return false;
        }

        /// <summary>
        /// Only a direct child with exactly this name is found here. Unity's Find also follows
        /// paths separated by '/'.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(child => child.name == name);

        internal IEnumerable<Transform> Tree(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy)
                yield break;
            yield return this;
            foreach (Transform child in children.ToList())
                foreach (Transform descendant in child.Tree(includeInactive))
                    yield return descendant;
        }

        internal override void ResetCopy()
        {
            base.ResetCopy();
            parentTransform = null;
            children = new List<Transform>();
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        // With the anchors together, as on the plugin's texts, the rect is sizeDelta in size.
        public Rect rect => new Rect(sizeDelta.y);
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> Registered = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object =>
            path != null && Registered.TryGetValue(path, out Object found) ? found as T : null;

        /// <summary>Puts an asset under a resource path, as the game's build does.</summary>
        internal static void Add(string path, Object asset) => Registered[path] = asset;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static float fixedDeltaTime { get; private set; } = 0.02f;
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            frameCount++;
            // The fixed step always equals the frame step here, so FixedUpdate runs exactly once
            // per frame. Unity keeps its own fixed timestep, 0.02 s by default, and can run
            // FixedUpdate zero or several times in a frame.
            deltaTime = fixedDeltaTime = seconds;
            time += seconds;
            fixedTime += seconds;
        }
    }

    // The keys a player binds, with the engine's numbers.
    public enum KeyCode
    {
        None = 0,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        static readonly Dictionary<KeyCode, int> Held = new Dictionary<KeyCode, int>();
        static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();

        public static bool GetKey(KeyCode key) => Held.ContainsKey(key);
        public static bool GetKeyDown(KeyCode key) => Held.TryGetValue(key, out int frame) && frame == Time.frameCount;
        /// <summary>
        /// An axis that was never set reads 0 here. Unity throws an ArgumentException for an axis
        /// that is not defined in its input settings.
        /// </summary>
        public static float GetAxis(string axisName) => Axes.TryGetValue(axisName, out float value) ? value : 0f;

        /// <summary>Presses or releases a key; a press reads as down during the next frame.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (!held)
                Held.Remove(key);
            else if (!Held.ContainsKey(key))
                Held[key] = Time.frameCount + 1;
        }

        /// <summary>Sets what an axis, such as "Mouse X", reads from now on.</summary>
        public static void SetAxis(string axisName, float value) => Axes[axisName] = value;
    }

    public static class Random
    {
        static readonly System.Random _random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);
    }

    /// <summary>
    /// The engine's player loop, run by the host a frame at a time: Start before a behaviour's first
    /// Update, then FixedUpdate, Update and the coroutines of every active behaviour.
    /// </summary>
    public static class EngineLoop
    {
        public static void Step(float seconds = 0.02f)
        {
            Time.Advance(seconds);
            List<MonoBehaviour> behaviours = Running();
            foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.started))
                if (Live(behaviour))
                {
                    behaviour.started = true;
                    behaviour.Message("Start");
                }

            // LateUpdate is never called here, unlike Unity, which calls it after Update every
            // frame.
            foreach (string message in new[] { "FixedUpdate", "Update" })
                foreach (MonoBehaviour behaviour in behaviours)
                    if (Live(behaviour))
                        behaviour.Message(message);

            foreach (MonoBehaviour behaviour in Running())
                foreach (Coroutine coroutine in behaviour.coroutines.ToList())
                    if (!behaviour.destroyed && coroutine.Ready)
                    {
                        coroutine.Resume();
                        if (coroutine.done)
                            behaviour.coroutines.Remove(coroutine);
                    }
        }

        public static void Run(float seconds, float step = 0.02f)
        {
            for (float run = 0f; run < seconds - step / 2f; run += step)
                Step(step);
        }

        static bool Live(MonoBehaviour behaviour) =>
            !behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy;

        static List<MonoBehaviour> Running() =>
            GameObject.SceneObjects().Where(gameObject => gameObject.activeInHierarchy)
                .SelectMany(gameObject => gameObject.components).OfType<MonoBehaviour>().Where(Live).ToList();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal const int AssetHandle = 0, DontDestroyOnLoadHandle = -1;
        internal static int Active = 1;
        readonly int _handle;

        internal Scene(int handle) => _handle = handle;

        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public override bool Equals(object other) => other is Scene scene && scene == this;
        public override int GetHashCode() => _handle;
    }

    public static class SceneManager
    {
        /// <summary>
        /// Unloads the active scene: every root object goes, but those kept across loads and those
        /// flagged not to be saved; new objects then belong to a fresh scene.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            // The scene name is ignored and nothing is loaded here, and the roots are destroyed at
            // once. Unity loads the named scene's content and finishes a single-mode load on the
            // next frame.
            foreach (GameObject root in GameObject.RootsOf(Scene.Active))
                if ((root.hideFlags & HideFlags.DontSave) == 0)
                    Object.Destroy(root);
            Scene.Active++;
        }
    }
}
