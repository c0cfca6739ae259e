// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, RectTransform, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        // Every live object, in creation order.
        internal static readonly SortedDictionary<int, Object> Live = new SortedDictionary<int, Object>();

        private int _id;
        private string _name = string.Empty;
        internal bool destroyed;

        protected Object()
        {
            Register();
        }

        internal void Register()
        {
            _id = ++_nextId;
            destroyed = false;
            Live[_id] = this;
        }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        public int GetInstanceID() => _id;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        // A destroyed object equals null, as Unity's do.
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>
        /// In this stub destruction happens at once, so the object compares equal to null straight
        /// after the call; Unity defers Destroy until after the current frame's update.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    go.DestroyTree();
                    break;
                case Transform:
                    Debug.LogError("Destroying the Transform component is not permitted.");
                    break;
                case Component component:
                    component.DestroyComponent();
                    break;
                default:
                    obj.MarkDestroyed();
                    break;
            }
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(_id);
        }

        /// <summary>
        /// This stub quietly moves the root of whatever hierarchy the target belongs to into the
        /// DontDestroyOnLoad scene; Unity only works on root GameObjects or their components and
        /// logs a warning otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.ownScene = SceneManager.DontDestroyOnLoadScene;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>
        /// In this stub only GameObjects and components can be copied. Any other Object, such as a
        /// ScriptableObject, throws the same ArgumentException as a null original, while Unity
        /// clones it.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject copy = GameObject.CloneTree(source, parent);
            copy.name = source.name + "(Clone)";
            copy.AwakeTree();
            if (original is GameObject) return copy as T;
            return copy.GetComponent(original.GetType()) as T;
        }
    }

    // Marks a component type that needs another one on the same GameObject.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public sealed class GameObject : Object
    {
        [ThreadStatic] internal static GameObject constructing;

        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        internal Scene ownScene;

        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            ownScene = SceneManager.GetActiveScene();
            AttachComponent(typeof(Transform));
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public Scene scene => transform.root.gameObject.ownScene;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            if (activeInHierarchy) AwakeTree();
        }

        public static GameObject Find(string name) =>
            Live.Values.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) ReplaceTransform();
                return transform;
            }
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
            {
                if (GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
            }
            Component component = AttachComponent(type);
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.CallAwake();
            return component;
        }

        private Component AttachComponent(Type type)
        {
            GameObject previous = constructing;
            constructing = this;
            try
            {
                Component component = (Component)Activator.CreateInstance(type, true);
                component.gameObject = this;
                components.Add(component);
                return component;
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                constructing = previous;
            }
        }

        private void ReplaceTransform()
        {
            Transform old = transform;
            RectTransform rect = (RectTransform)AttachComponent(typeof(RectTransform));
            components.Remove(rect);
            components[0] = rect;
            rect.CopyFrom(old);
            old.MarkDestroyed();
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        // Awake for behaviours that became active for the first time.
        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToArray()) behaviour.CallAwake();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.AwakeTree();
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component component in components.ToArray())
            {
                if (component is MonoBehaviour behaviour) behaviour.CallOnDestroy();
            }
            transform.DetachFromParent();
            foreach (Component component in components) component.MarkDestroyed();
            MarkDestroyed();
        }

        internal static GameObject CloneTree(GameObject source, Transform parent)
        {
            GameObject copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy._activeSelf = source._activeSelf;
            if (source.transform is RectTransform) copy.ReplaceTransform();
            copy.transform.CopyLocal(source.transform);
            copy.transform.SetParent(parent, false);
            foreach (Component component in source.components.Skip(1))
            {
                Component clone = component.CloneFor(copy);
                copy.components.Add(clone);
            }
            foreach (Transform child in source.transform.children) CloneTree(child.gameObject, copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        protected Component()
        {
            gameObject = GameObject.constructing;
        }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set { if (gameObject != null) gameObject.name = value; }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual Component CloneFor(GameObject owner)
        {
            Component clone = (Component)MemberwiseClone();
            clone.Register();
            clone.gameObject = owner;
            return clone;
        }

        internal void DestroyComponent()
        {
            if (this is MonoBehaviour behaviour) behaviour.CallOnDestroy();
            gameObject.components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// In this stub this is a plain flag, so setting it runs no OnEnable or OnDisable as
        /// toggling it does in Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal Coroutine() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        /// <summary>
        /// This is empty in this stub; Unity stops every coroutine running on this behaviour.
        /// </summary>
        public void StopAllCoroutines() { }

        internal void CallAwake()
        {
            if (awoken) return;
            awoken = true;
            Engine.AddBehaviour(this);
            Engine.Send(this, "Awake");
        }

        internal void CallOnDestroy()
        {
            if (!awoken || destroyed) return;
            Engine.RemoveBehaviour(this);
            Engine.Send(this, "OnDestroy");
        }

        internal override Component CloneFor(GameObject owner)
        {
            MonoBehaviour clone = (MonoBehaviour)base.CloneFor(owner);
            clone.awoken = false;
            clone.started = false;
            return clone;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        private Vector3 _localPosition;

        public virtual Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal Transform() { }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        /// <summary>
        /// With worldPositionStays, this stub keeps only world position and rotation; Unity also
        /// changes local scale to keep the world scale.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            DetachFromParent();
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        internal void DetachFromParent()
        {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }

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

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// For a root transform this stub always gives 0, and SetSiblingIndex does nothing; Unity
        /// orders root transforms among their scene's roots.
        /// </summary>
        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            List<Transform> siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (t == other) return true;
            }
            return false;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal void CopyLocal(Transform other)
        {
            localPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
            if (this is RectTransform rect && other is RectTransform source) rect.CopyRect(source);
        }

        internal void CopyFrom(Transform other)
        {
            CopyLocal(other);
            parentTransform = other.parentTransform;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(other)] = this;
            children = other.children;
            foreach (Transform child in children) child.parentTransform = this;
        }

        internal override Component CloneFor(GameObject owner) => throw new InvalidOperationException("Transforms are cloned with their GameObject.");
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        private float _z;

        internal RectTransform() { }

        // The pivot's place in the parent: the anchor reference point plus anchoredPosition. A root canvas sits at the screen's centre.
        public override Vector3 localPosition
        {
            get
            {
                if (parent == null && GetComponent<Canvas>() != null) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                Vector2 point = AnchorReference() + anchoredPosition;
                return new Vector3(point.x, point.y, _z);
            }
            set
            {
                anchoredPosition = (Vector2)value - AnchorReference();
                _z = value.z;
            }
        }

        private Vector2 AnchorReference()
        {
            if (parent is not RectTransform p) return Vector2.zero;
            Rect area = p.rect;
            Vector2 low = area.min + Vector2.Scale(area.size, anchorMin);
            Vector2 high = area.min + Vector2.Scale(area.size, anchorMax);
            return low + Vector2.Scale(high - low, pivot);
        }

        // The rectangle in local space: the parent's size stretched by the anchors, plus sizeDelta.
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentSize());
                if (parent is not RectTransform && GetComponent<Canvas>() != null) size = new Vector2(Screen.width, Screen.height);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 ParentSize() => parent is RectTransform p ? p.rect.size : Vector2.zero;

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        internal void CopyRect(RectTransform other)
        {
            anchorMin = other.anchorMin;
            anchorMax = other.anchorMax;
            pivot = other.pivot;
            sizeDelta = other.sizeDelta;
            anchoredPosition = other.anchoredPosition;
        }
    }

    public static class Resources
    {
        // Live objects of the type, inactive ones and assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.Values.OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Values.Where(type.IsInstanceOfType).ToArray();
    }

    public static class Screen
    {
        /// <summary>
        /// In this stub the screen size is fixed at 1920 by 1080, unlike Unity, which reports the
        /// actual window or display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine("[Error  :   Unity Log] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Error  :   Unity Log] " + exception);
    }
}
