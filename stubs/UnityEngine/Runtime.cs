// Stand-in for the Unity engine: time, application, device, settings, logging and the plain
// components (camera, light, audio, renderer) that hold their values for the scripts in src/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)EngineHost.clock.Elapsed.TotalSeconds;

        internal static void Reset()
        {
            time = 0; deltaTime = 0; unscaledDeltaTime = 0; unscaledTime = 0; timeScale = 1f; frameCount = 0;
        }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }

    public enum RuntimePlatform { LinuxPlayer, WindowsPlayer, OSXPlayer, LinuxServer }

    public static class Application
    {
        private static bool? batchOverride;
        public static bool isBatchMode
        {
            get => batchOverride ?? Environment.GetCommandLineArgs().Contains("-batchmode");
            set => batchOverride = value;
        }
        /// <summary>
        /// These are fixed strings, where Unity reads the version and product name from the build's
        /// player settings.
        /// </summary>
        public static string version => "1.0.0";
        public static string productName => "Skaffa City";
        public static RuntimePlatform platform => isBatchMode ? RuntimePlatform.LinuxServer : RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Always true here; in Unity this is false in edit mode.
        /// </summary>
        public static bool isPlaying => true;
        public static void Quit() => Quit(0);
        /// <summary>
        /// Only sets the host's exit flags; Unity shuts the player down.
        /// </summary>
        public static void Quit(int exitCode)
        {
            EngineHost.ExitCode = exitCode;
            EngineHost.QuitRequested = true;
        }
    }

    public static class SystemInfo
    {
        /// <summary>Stable on a machine; SKAFFA_DEVICE_ID gives a second client on it another identity.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                string forced = Environment.GetEnvironmentVariable("SKAFFA_DEVICE_ID");
                if (!string.IsNullOrEmpty(forced)) return forced;
                string seed = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
                byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(seed + Environment.UserName));
                return Convert.ToHexString(hash).ToLowerInvariant();
            }
        }
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Application.isBatchMode ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.OpenGLCore;
    }

    /// <summary>Kept in a JSON file per device under SKAFFA_DATA_DIR (or the user's local data folder).</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> values;
        private static string loadedFor;

        private static string FilePath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("SKAFFA_DATA_DIR");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SkaffaCity");
                return Path.Combine(dir, $"playerprefs-{SystemInfo.deviceUniqueIdentifier}.json");
            }
        }

        private static Dictionary<string, object> Values
        {
            get
            {
                string path = FilePath;
                if (values == null || loadedFor != path)
                {
                    loadedFor = path;
                    values = File.Exists(path)
                        ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path)) ?? new Dictionary<string, object>()
                        : new Dictionary<string, object>();
                }
                return values;
            }
        }

        internal static void Reload() { values = null; }

        public static void SetString(string key, string value) => Values[key] = value;
        public static void SetInt(string key, int value) => Values[key] = (long)value;
        public static void SetFloat(string key, float value) => Values[key] = (double)value;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is long l ? (int)l : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v is double d ? (float)d : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void DeleteAll() => Values.Clear();

        /// <summary>The engine's own display settings, kept in the same file as the player does.</summary>
        internal static void Keep(string key, int value)
        {
            SetInt(key, value);
            Save();
        }

        public static void Save()
        {
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(Values, Formatting.Indented));
        }
    }

    public static class Debug
    {
        public static bool isDebugBuild => false;
        public static void Log(object message) => EngineHost.Print(message?.ToString());
        public static void LogWarning(object message) => EngineHost.Print("WARNING: " + message);
        public static void LogError(object message) => EngineHost.Print("ERROR: " + message);
        public static void LogException(Exception e) => EngineHost.Print("EXCEPTION: " + e);
    }

    public static class Screen
    {
        /// <summary>
        /// Read from the saved settings rather than from a window, unlike Unity, where this is the
        /// current window size.
        /// </summary>
        public static int width => PlayerPrefs.GetInt("engine.screenWidth", 1920);
        public static int height => PlayerPrefs.GetInt("engine.screenHeight", 1080);
        public static bool fullScreen
        {
            get => PlayerPrefs.GetInt("engine.fullScreen", 1) == 1;
            set => PlayerPrefs.Keep("engine.fullScreen", value ? 1 : 0);
        }
        public static void SetResolution(int w, int h, bool fullscreen)
        {
            PlayerPrefs.SetInt("engine.screenWidth", w);
            PlayerPrefs.SetInt("engine.screenHeight", h);
            fullScreen = fullscreen; // keeps all three in one write
            EngineHost.Print($"[screen] resolution {w}x{h}{(fullscreen ? " fullscreen" : " windowed")}");
        }
    }

    public static class QualitySettings
    {
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int vSyncCount { get; set; } = 1;
        public static int GetQualityLevel() => PlayerPrefs.GetInt("engine.qualityLevel", 3);
        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);
        /// <summary>
        /// applyExpensiveChanges is ignored, and the level is only clamped and stored; Unity
        /// applies the quality settings.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) =>
            PlayerPrefs.Keep("engine.qualityLevel", Mathf.Clamp(index, 0, names.Length - 1));
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    /// <summary>There are no asset files: nothing is found.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { doneFlag = true };
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Uses Json.NET, which also handles public properties and dictionaries; Unity's
        /// JsonUtility handles only serializable fields.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj);
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => EngineHost.FindAll<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera") && c.enabled);
        public float fieldOfView = 60f;
    }

    public sealed class Light : Behaviour
    {
        public float intensity = 1f;
        public Color color = Color.white;
    }

    public sealed class AudioClip : Object { }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioSource : Behaviour
    {
        public float volume = 1f;
        public float spatialBlend;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public AudioClip clip;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop is called; Unity clears it when a clip that does not
        /// loop ends. PlayOneShot does nothing here.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip c) { }
    }

    public class Material
    {
        public Color color = Color.white;
        /// <summary>
        /// Only "_Color" counts as a property in this stub, whatever the shader.
        /// </summary>
        public bool HasProperty(string property) => property == "_Color";
    }

    public class Renderer : Component
    {
        private Material[] mats = { new Material() };
        public bool enabled = true;
        /// <summary>
        /// Returns the stored material itself; in Unity, the first read gives this renderer its own
        /// copy.
        /// </summary>
        public Material material { get => mats[0]; set => mats[0] = value; }
        public Material[] materials { get => mats; set => mats = value; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class ParticleSystem : Component
    {
        public struct MainModule
        {
            internal ParticleSystem owner;
            public Color startColor { get => owner.startColorValue; set => owner.startColorValue = value; }
        }
        internal Color startColorValue = Color.white;
        public MainModule main => new MainModule { owner = this };
    }

    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    /// <summary>No rigid-body simulation: forces are accepted and summed.</summary>
    public sealed class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        /// <summary>
        /// mode is ignored, and neither mass nor the time step applies; Unity scales Force by the
        /// time step and mass, and only VelocityChange adds the vector directly.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => velocity += force;
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => angularVelocity += torque;
    }

    public sealed class TextMesh : Component
    {
        private string value = "";
        public Color color = Color.white;
        public string text
        {
            get => value;
            set
            {
                if (this.value == value) return;
                this.value = value;
                // Printing each change of text is this stub's own behaviour; Unity's TextMesh only
                // renders the text.
                if (gameObject.IsLive) EngineHost.Print($"[screen] {gameObject.name}: {value}");
            }
        }
    }

    public class RectTransform : Component { }

    public sealed class CanvasGroup : Component
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, OpenGLCore, Vulkan }
}
