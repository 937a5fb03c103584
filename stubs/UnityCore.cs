// Stand-in for Unity's object model (UnityEngine): Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, ScriptableObject, Resources, Application, Time, Input, Cursor, Screen,
// and the scene (UnityEngine.SceneManagement). Messages are found by name, as Unity does.
// PlayerLoop is the stand-in's one entry that Unity lacks: it runs the frames. A prefab is an
// inactive GameObject kept by DontDestroyOnLoad: no messages, in no instance list; Instantiate
// names its copy "Name(Clone)", and whoever spawns the copy activates it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        internal static readonly List<Object> pending = new List<Object>();
        internal bool destroyed;
        string objectName = "";
        public Object() { live.Add(this); }
        public virtual string name { get => objectName; set => objectName = value; }
        public override string ToString() => name;
        public static implicit operator bool(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>Destroyed at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj && !pending.Contains(obj)) pending.Add(obj);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (obj) obj.Dispose();
        }
        internal virtual void Dispose()
        {
            destroyed = true;
            live.Remove(this);
        }
        internal static void FlushDestroyed()
        {
            while (pending.Count > 0)
            {
                var obj = pending[0];
                pending.RemoveAt(0);
                if (obj) obj.Dispose();
            }
        }
        /// <summary>
        /// Here the root of any object's hierarchy is kept, even when a child is passed. Unity
        /// keeps only root GameObjects, or components on them, and only warns for other objects.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.persistent = true;
        }
        public static T[] FindObjectsOfType<T>() where T : Object =>
            live.OfType<T>().Where(o => o is Component c ? c.gameObject.activeInHierarchy : !(o is GameObject g) || g.activeInHierarchy).ToArray();
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = source.Clone(null, map);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.Remap(map);
            copy.Activate();
            return (T)map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        bool activeSelf = true;
        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }
        public GameObject() : this("New Game Object") { }
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeInHierarchy => activeSelf && !destroyed && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            if (!value) foreach (var b in Behaviours()) b.Disable();
            activeSelf = value;
            if (value) Activate();
        }
        internal IEnumerable<Behaviour> Behaviours() =>
            transform.Hierarchy().SelectMany(t => t.gameObject.components.OfType<Behaviour>()).ToList();
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (var b in Behaviours()) b.Wake();
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            if (component is Behaviour behaviour && activeInHierarchy) behaviour.Wake();
            return component;
        }
        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.Hierarchy().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.Where(c => c).OfType<T>()).ToArray();
        internal GameObject Clone(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(transform.parent ? name : name + "(Clone)") { layer = layer, activeSelf = activeSelf };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            if (parent) copy.transform.SetParent(parent, false);
            foreach (var component in components.Skip(1).Where(c => c))
            {
                var made = (Component)Activator.CreateInstance(component.GetType());
                made.gameObject = copy;
                copy.components.Add(made);
                map[component] = made;
                foreach (var field in Fields(component.GetType()))
                {
                    var value = field.GetValue(component);
                    // Copies only public fields that are not readonly. A list gets a new list
                    // holding the same items, while arrays and other references are shared. Unity
                    // instead deep-copies each serialized field, including arrays and private ones
                    // marked for serialization.
                    if (value is System.Collections.IList list && !(value is Array))
                    {
                        var fresh = (System.Collections.IList)Activator.CreateInstance(value.GetType());
                        foreach (var item in list) fresh.Add(item);
                        value = fresh;
                    }
                    field.SetValue(made, value);
                }
                if (component is Behaviour b) ((Behaviour)made).enabled = b.enabled;
            }
            foreach (var child in transform.children.ToList()) child.gameObject.Clone(copy.transform, map);
            return copy;
        }
        /// <summary>Public fields are copied, as Unity serializes them; private state starts anew.</summary>
        static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (; type != null && type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!field.IsInitOnly) yield return field;
        }
        internal void Remap(Dictionary<Object, Object> map)
        {
            foreach (var t in transform.Hierarchy())
                foreach (var component in t.gameObject.components.Skip(1))
                    foreach (var field in Fields(component.GetType()))
                        if (field.GetValue(component) is Object o && map.TryGetValue(o, out var mapped))
                            field.SetValue(component, mapped);
        }
        internal override void Dispose()
        {
            if (destroyed) return;
            var own = transform;
            foreach (var child in own.children.ToList()) child.gameObject.Dispose();
            foreach (var component in components.ToList()) component.Dispose();
            if (own.parent) own.parent.children.Remove(own);
            base.Dispose();
        }
    }

    public class Component : Object
    {
        GameObject owner;
        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        /// <summary>
        /// Searches inactive parents too. Unity's form without arguments returns components only
        /// from active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var found = new List<T>();
            for (var t = transform; t; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    found.AddRange(t.gameObject.components.Where(c => c).OfType<T>());
            return found.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(gameObject.GetComponentsInChildren<T>(includeInactive));
        }
        internal override void Dispose()
        {
            if (destroyed) return;
            if (this is Behaviour behaviour) behaviour.Disable();
            if (this is MonoBehaviour mono && mono.awake) mono.Send("OnDestroy");
            gameObject.components.Remove(this);
            base.Dispose();
        }
    }

    public class Behaviour : Component
    {
        bool enabledSelf = true;
        internal bool awake, running;
        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                if (!value) Disable();
                else if (gameObject && gameObject.activeInHierarchy) Wake();
            }
        }
        public bool isActiveAndEnabled => this && enabledSelf && gameObject.activeInHierarchy;
        internal void Wake()
        {
            if (!awake)
            {
                awake = true;
                (this as MonoBehaviour)?.Send("Awake");
                if (!this) return;
            }
            if (enabledSelf && !running && gameObject.activeInHierarchy)
            {
                running = true;
                OnEnabled();
                (this as MonoBehaviour)?.Send("OnEnable");
            }
        }
        internal void Disable()
        {
            if (!running) return;
            running = false;
            (this as MonoBehaviour)?.Send("OnDisable");
            OnDisabled();
        }
        /// <summary>Where the stand-in's own engine types join and leave their lists.</summary>
        internal virtual void OnEnabled() { }
        internal virtual void OnDisabled() { }
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<MonoBehaviour> running = new List<MonoBehaviour>();
        internal bool started;
        internal override void OnEnabled() { running.Add(this); }
        internal override void OnDisabled() { running.Remove(this); }
        internal static MethodInfo Message(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out var method)) return method;
            for (var t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, message)] = method;
        }
        internal void Send(string message)
        {
            var method = Message(GetType(), message);
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException error)
            {
                Console.Error.WriteLine("Exception in " + GetType().Name + "." + message + ": " + error.InnerException);
            }
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => parentTransform;
        public Transform root => parentTransform ? parentTransform.root : this;
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            if (parentTransform) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent) newParent.children.Add(this);
            if (!worldPositionStays) return;
            this.position = position;
            this.rotation = rotation;
            var p = parentTransform ? parentTransform.lossyScale : Vector3.one;
            localScale = new Vector3(scale.x / p.x, scale.y / p.y, scale.z / p.z);
        }
        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;
        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(rotation) * (point - position);
            var s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        internal IEnumerable<Transform> Hierarchy()
        {
            yield return this;
            foreach (var child in children.ToList())
                foreach (var t in child.Hierarchy()) yield return t;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Sends no Awake or OnEnable to the new object. Unity sends both when it creates a
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
    }

    public static class Application
    {
        /// <summary>
        /// Fixed at false. Unity reports true when the player is started in batch mode.
        /// </summary>
        public static bool isBatchMode => false;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        /// <summary>
        /// Stored only: time here advances by 0.02 s each frame whatever this holds. In Unity the
        /// time scale slows or speeds the scaled time and its delta times.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// Fixed at 0.02 and cannot be set. In Unity, 0.02 is only the default and scripts may
        /// change it.
        /// </summary>
        public static float fixedDeltaTime => .02f;
    }

    public enum KeyCode
    {
        None = 0, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public static class Input
    {
        internal static KeyCode down;
        /// <summary>
        /// Only one key can be down in a frame here. Unity reports each key pressed during the
        /// frame.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && key == down;
    }

    public static class Cursor
    {
        /// <summary>
        /// Stored only, with no effect. In Unity, setting it shows or hides the hardware cursor.
        /// </summary>
        public static bool visible { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080. Unity reports the current size of the game window or screen.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>
    /// The stand-in's player loop, an entry Unity lacks: each frame is one fixed step of 0.02 s.
    /// </summary>
    public static class PlayerLoop
    {
        /// <summary>Holds the key down for the next frame.</summary>
        public static void PressKey(KeyCode key) { Input.down = key; }
        public static void Run(float seconds)
        {
            for (int frame = 0; frame < Math.Max(1, (int)Math.Round(seconds / Time.fixedDeltaTime)); frame++) Frame();
        }
        public static void Frame()
        {
            Time.time += Time.fixedDeltaTime;
            Networking.NetworkServer.Deliver();
            foreach (var b in MonoBehaviour.running.ToList())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Send("Start"); }
            Each("FixedUpdate");
            Each("Update");
            foreach (var camera in Camera.allCameras.ToList())
            {
                if (!camera.isActiveAndEnabled) continue;
                Camera.onPreCull?.Invoke(camera);
                foreach (var component in camera.gameObject.components.OfType<MonoBehaviour>().ToList())
                    if (component.isActiveAndEnabled) component.Send("OnPreCull");
                var layer = camera.GetComponent<Rendering.PostProcessing.PostProcessLayer>();
                if (layer && layer.isActiveAndEnabled) layer.Render();
            }
            GUI.Begin();
            Each("OnGUI");
            GUI.End();
            Input.down = KeyCode.None;
            Object.FlushDestroyed();
        }
        static void Each(string message)
        {
            foreach (var b in MonoBehaviour.running.ToList())
                if (b.isActiveAndEnabled && MonoBehaviour.Message(b.GetType(), message) != null) b.Send(message);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object obj) => obj is Scene s && s == this;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static Scene active = new Scene { handle = 0, name = "" };
        public static Scene GetActiveScene() => active;
        /// <summary>Destroys every object of the scene left, save those kept by DontDestroyOnLoad.</summary>
        public static void LoadScene(string sceneName)
        {
            // The old scene's objects are destroyed and the new scene becomes active at once.
            // Unity finishes a single-mode load only in the next frame, so the old objects still
            // exist until then.
            foreach (var go in Object.live.OfType<GameObject>().Where(g => !g.transform.parent && !g.persistent).ToList())
                Object.DestroyImmediate(go);
            active = new Scene { handle = active.handle + 1, name = sceneName };
        }
    }
}
