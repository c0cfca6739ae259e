// Stand-in for Unity's player loop, Time, Input, Cursor and SceneManagement; Engine is this stand-in's own driver that a host calls once a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>
        /// Every frame advances the clock by exactly this step, so time moves at 60 frames a second
        /// whatever the host does; Unity measures the real time that has passed instead.
        /// </summary>
        public const float FrameStep = 1f / 60f;

        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void AddBehaviour(MonoBehaviour behaviour) => Behaviours.Add(behaviour);
        internal static void RemoveBehaviour(MonoBehaviour behaviour) => Behaviours.Remove(behaviour);

        // Runs one frame: Start for new behaviours, then Update, LateUpdate and the canvas pre-render event.
        public static void Frame(IEnumerable<KeyCode> held, Vector2 scroll, Vector2 mouse)
        {
            Time.Advance(FrameStep);
            Input.BeginFrame(held, scroll, mouse);
            MonoBehaviour[] current = Behaviours.ToArray();
            foreach (MonoBehaviour behaviour in current)
            {
                if (Runnable(behaviour) && !behaviour.started)
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
            }
            // Only Start, Update and LateUpdate are sent here; Unity's frame also runs
            // FixedUpdate, coroutines and rendering.
            foreach (MonoBehaviour behaviour in current)
            {
                if (Runnable(behaviour) && behaviour.started) Send(behaviour, "Update");
            }
            foreach (MonoBehaviour behaviour in current)
            {
                if (Runnable(behaviour) && behaviour.started) Send(behaviour, "LateUpdate");
            }
            Canvas.RaiseWillRenderCanvases();
        }

        // Destroys every GameObject except the given roots, and starts the clock, input and scenes anew.
        public static void Reset(params GameObject[] keep)
        {
            foreach (GameObject go in Object.Live.Values.OfType<GameObject>().ToArray())
            {
                if (go != null && go.transform.parent == null && !keep.Contains(go)) Object.Destroy(go);
            }
            Time.Reset();
            Input.BeginFrame(Array.Empty<KeyCode>(), Vector2.zero, Vector2.zero);
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            SceneManager.ResetScenes();
        }

        private static bool Runnable(MonoBehaviour behaviour) => behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy;

        // Calls a message method by name, as Unity does; an exception is logged and the frame goes on.
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = FindMessage(behaviour.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            Messages[(type, message)] = found;
            return found;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float step)
        {
            frameCount++;
            unscaledDeltaTime = step;
            deltaTime = step * timeScale;
            unscaledTime += step;
            time += deltaTime;
        }

        internal static void Reset()
        {
            time = unscaledTime = deltaTime = unscaledDeltaTime = 0f;
            timeScale = 1f;
        }
    }

    public static class Input
    {
        private static HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _previous = new HashSet<KeyCode>();
        private static Vector2 _mouse;

        public static Vector2 mouseScrollDelta { get; private set; }

        internal static void BeginFrame(IEnumerable<KeyCode> held, Vector2 scroll, Vector2 mouse)
        {
            _previous = _held;
            _held = new HashSet<KeyCode>(held);
            mouseScrollDelta = scroll;
            _mouse = mouse;
        }

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _held.Contains(key) && !_previous.Contains(key);

        // "Mouse X" and "Mouse Y" give this frame's mouse movement.
        public static float GetAxis(string axisName) => axisName switch
        {
            "Mouse X" => _mouse.x,
            "Mouse Y" => _mouse.y,
            _ => 0f,
        };
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined,
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    /// <summary>
    /// The members here are numbered in order from 0, unlike Unity's KeyCode, where for example
    /// Space is 32 and A is 97, so casting a key to int gives different numbers.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftBracket, RightBracket, Backslash, Semicolon, Quote, Comma, Period, Slash, BackQuote, Minus, Equals,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, CapsLock,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    public readonly struct Scene : IEquatable<Scene>
    {
        internal Scene(string name, int handle) { this.name = name; this.handle = handle; }

        public string name { get; }
        public int handle { get; }

        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        private static int _nextHandle = 1;
        private static Scene _active = new Scene("SampleScene", _nextHandle++);
        internal static readonly Scene DontDestroyOnLoadScene = new Scene("DontDestroyOnLoad", -1);

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        // Loads a new scene: the old scene's objects go, those kept by DontDestroyOnLoad stay.
        public static void LoadScene(string sceneName)
        {
            // The load happens at once and sceneLoaded fires before this returns; Unity's
            // LoadScene finishes the load in the next frame.
            Scene old = _active;
            _active = new Scene(sceneName, _nextHandle++);
            foreach (GameObject go in Object.Live.Values.OfType<GameObject>().ToArray())
            {
                if (go != null && go.transform.parent == null && go.scene == old) Object.Destroy(go);
            }
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }

        internal static void ResetScenes() => _active = new Scene("SampleScene", _nextHandle++);
    }
}
