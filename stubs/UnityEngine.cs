// Sustituto de UnityEngine: aquí no corre ningún motor. El anfitrión pone el reloj (Time) y las teclas
// pulsadas (Input); AddComponent crea el componente y llama a su Awake, y SendMessage llama a un método
// de cada componente, como hace el motor; GUI escribe en la consola lo que pinta.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;
        public string name;

        /// <summary>
        /// Only this conversion treats a destroyed object as gone; == and != still compare
        /// references, unlike Unity, where they report a destroyed object as null.
        /// </summary>
        public static implicit operator bool(Object o) => o != null && !o._destroyed;

        public static void Destroy(Object obj) => obj._destroyed = true;

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // The clone gets no components here, unlike Unity, which copies the original's
            // components and children.
            var copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name) => this.name = name;

        public Transform transform { get; } = new Transform();

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            _components.Add(component);
            // Only Awake is called here; Unity also calls OnEnable and, before the first Update,
            // Start.
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public void SendMessage(string methodName)
        {
            foreach (var component in _components.ToList()) Call(component, methodName);
        }

        private static void Call(Component component, string methodName) =>
            component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation;
        public Transform parent;

        public Vector3 eulerAngles => rotation.eulerAngles;

        public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b)
        {
            var d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
    }

    /// <summary>Only keeps the Euler angles it was made from.</summary>
    public struct Quaternion
    {
        public Vector3 eulerAngles;

        public static Quaternion identity => default;

        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp01(float value) => Math.Min(1f, Math.Max(0f, value));
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    /// <summary>The host's clock: it advances it each frame.</summary>
    public static class Time
    {
        public static double timeAsDouble;
        public static float deltaTime;
        public static float time => (float)timeAsDouble;
    }

    public static class Input
    {
        /// <summary>The keys that the host holds down.</summary>
        public static readonly HashSet<KeyCode> heldKeys = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => heldKeys.Contains(key);
    }

    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public class Camera : Component
    {
        public static Camera main { get; private set; }

        /// <summary>
        /// Camera.main is the last camera made here, whatever its tag, unlike Unity, which picks
        /// the enabled camera tagged MainCamera.
        /// </summary>
        private void Awake() => main = this;

        /// <summary>Perspective projection looking along +z from the camera, with a 60° vertical field of view.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var d = position - transform.position;
            float focal = Screen.height / 2f / (float)Math.Tan(Math.PI / 6);
            return new Vector3(Screen.width / 2f + focal * d.x / d.z, Screen.height / 2f + focal * d.y / d.z, d.z);
        }
    }

    /// <summary>The stand-in renderer: each label drawn is written to the console with its place.</summary>
    public static class GUI
    {
        public static void Label(Rect position, string text, GUIStyle style) =>
            System.Console.WriteLine($"[GUI {position.x:0},{position.y:0}] {text}");
    }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
    }

    public enum TextAnchor
    {
        MiddleCenter
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }
}
