// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, Unity.Mathematics): only the
// members that src/ calls, as plain holders, plus the internal hooks that the Player, as host, drives.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;

[assembly: InternalsVisibleTo("Player"), InternalsVisibleTo("Tests")]

namespace UnityEngine
{
    public class Object
    {
        public static T FindObjectOfType<T>() where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault();

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            GameObject.All.Where(g => g.activeSelf || findObjectsInactive == FindObjectsInactive.Include)
                .SelectMany(g => g.Components).OfType<T>().ToArray();
    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        /// <summary>
        /// Kept outside Components with no gameObject set, so GetComponent&lt;Transform&gt;() gives
        /// null in this stub, while Unity returns the object's Transform.
        /// </summary>
        internal readonly Transform transform = new Transform();
        public string name;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            // Only OnEnable is sent; Unity first calls Awake, which this stub never sends.
            if (activeSelf && component is Behaviour behaviour) behaviour.Send("OnEnable");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            foreach (var behaviour in Components.OfType<Behaviour>().Where(b => b.enabled).ToList())
                behaviour.Send(value ? "OnEnable" : "OnDisable");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 forward { get; set; } = new Vector3(0, 0, 1);
    }

    public class Behaviour : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject.activeSelf) Send(value ? "OnEnable" : "OnDisable");
            }
        }

        /// <summary>Calls a message method found by name, the most derived first, as Unity does.</summary>
        internal void Send(string message)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var type = GetType(); type != typeof(Behaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, flags, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(this, null); }
                catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
                return;
            }
        }
    }

    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }

    public class Light : Behaviour
    {
        public float intensity = 1f;
        public Color color = new Color(1f, 1f, 1f);
    }

    public class Terrain : Behaviour
    {
        public bool drawTreesAndFoliage = true;
    }

    public static class RenderSettings
    {
        public static float ambientIntensity = 1f;
        public static float fogDensity = 0.01f;
    }

    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class RenderTexture : Texture { }
    public class Material : Object { }
    public class TextAsset : Object { }

    public record struct Rect(float x, float y, float width, float height);

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 here; Unity reports the current screen or window width.
        /// </summary>
        public static int width => 1920;
    }

    public enum EventType { Layout, Repaint }

    /// <summary>The event that OnGUI is called for; the Player sends a layout event, then a repaint, each frame.</summary>
    public class Event
    {
        public static Event current;
        public EventType type;
    }

    public static class Graphics
    {
        internal static readonly List<(Rect Rect, Texture Texture, Material Material)> Drawn = new();
        /// <summary>
        /// Only records the call in Drawn; Unity draws the texture in screen coordinates.
        /// </summary>
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) => Drawn.Add((screenRect, texture, mat));
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator -(Vector3 v) => new Vector3(-v.x, -v.y, -v.z);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    }

    public record struct Color(float r, float g, float b, float a = 1f)
    {
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class ExecuteInEditMode : Attribute { }

    public enum RuntimeInitializeLoadType { BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>
        /// The load type is not kept, so it changes nothing in this stub.
        /// </summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public enum RuntimePlatform { WindowsPlayer, OSXPlayer, OSXEditor, LinuxPlayer, LinuxEditor, Android, IPhonePlayer, WebGLPlayer }

    public static class Application
    {
        internal static bool quitRequested;

        /// <summary>
        /// Only the three desktop players are reported, chosen from the host OS; Unity reports the
        /// editor values when running in the editor.
        /// </summary>
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>The host may set it; tests use a temporary folder.</summary>
        public static string persistentDataPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Launcher");

        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        /// <summary>
        /// Only sets the flag that the Player's loops check; Unity's Quit shuts the player down and
        /// is ignored in the editor.
        /// </summary>
        public static void Quit() => quitRequested = true;
    }

    public static class Time
    {
        /// <summary>
        /// The clock starts when this class is initialized, not at game start as Unity counts.
        /// </summary>
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    /// <summary>Kept as JSON in a file under persistentDataPath; SetString waits for Save.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, string> Unsaved = new Dictionary<string, string>();
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, string> Read()
        {
            var prefs = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                : new Dictionary<string, string>();
            foreach (var pair in Unsaved) prefs[pair.Key] = pair.Value;
            return prefs;
        }

        public static string GetString(string key, string defaultValue) => Read().TryGetValue(key, out var value) ? value : defaultValue;
        /// <summary>
        /// Values stay in memory until Save. Unity also writes them when the application quits, but
        /// unsaved values here are lost.
        /// </summary>
        public static void SetString(string key, string value) => Unsaved[key] = value;

        public static void Save()
        {
            var prefs = Read();
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs));
            Unsaved.Clear();
        }
    }

    /// <summary>The main thread's queue: what is posted during a frame runs at the start of the next.</summary>
    internal sealed class UnitySynchronizationContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> _queue = new();

        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

        internal void Run()
        {
            for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out var work); n--)
            {
                try { work.Callback(work.State); }
                catch (Exception e) { Debug.LogError(e); }
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene _active;
        public static Scene GetActiveScene() => _active;

        /// <summary>Makes the scene the one that the host builds next.</summary>
        public static void LoadScene(string sceneName) => _active = new Scene { name = sceneName };
    }
}

#pragma warning disable CS8981 // Unity.Mathematics names it so
namespace Unity.Mathematics
{
    public static class math
    {
        public static float smoothstep(float a, float b, float x)
        {
            float t = Math.Clamp((x - a) / (b - a), 0f, 1f);
            return t * t * (3f - 2f * t);
        }
    }
}
