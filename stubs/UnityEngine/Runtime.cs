// Stand-in for the Unity engine: time, screen, application, prefs, resources, logging.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class Time
    {
        internal static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height start at a fixed 1280 by 720 in this stub and change only through its
        /// internal setter, whereas Unity reports the real window size.
        /// </summary>
        public static int width { get; internal set; } = 1280;
        public static int height { get; internal set; } = 720;
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public static class Application
    {
        /// <summary>
        /// This stub always reports LinuxPlayer, whereas Unity reports the platform the game is
        /// actually running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string persistentDataPath { get; internal set; } = "";
        public static string absoluteURL { get; internal set; } = "";
        public static event Action<string> deepLinkActivated;
        public static void Quit() => Quit(0);
        /// <summary>
        /// This stub only records the first exit code asked for and lets the program keep running,
        /// whereas Unity's player shuts down.
        /// </summary>
        public static void Quit(int exitCode) { Engine.quitCode ??= exitCode; }
        internal static void RaiseDeepLink(string url) { absoluteURL = url; deepLinkActivated?.Invoke(url); }
        internal static void ClearDeepLink() { deepLinkActivated = null; absoluteURL = ""; }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, int> ints;
        static Dictionary<string, string> strings;
        static string Path => System.IO.Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        sealed class Store
        {
            public Dictionary<string, int> ints { get; set; }
            public Dictionary<string, string> strings { get; set; }
        }

        static void Load()
        {
            if (ints != null) return;
            ints = new Dictionary<string, int>();
            strings = new Dictionary<string, string>();
            if (!File.Exists(Path)) return;
            var s = JsonSerializer.Deserialize<Store>(File.ReadAllText(Path));
            if (s?.ints != null) ints = s.ints;
            if (s?.strings != null) strings = s.strings;
        }

        internal static void Reset() { ints = null; strings = null; }

        public static int GetInt(string key, int defaultValue) { Load(); return ints.TryGetValue(key, out var v) ? v : defaultValue; }
        public static void SetInt(string key, int value) { Load(); strings.Remove(key); ints[key] = value; }
        public static string GetString(string key, string defaultValue) { Load(); return strings.TryGetValue(key, out var v) ? v : defaultValue; }
        public static void SetString(string key, string value) { Load(); ints.Remove(key); strings[key] = value; }
        public static void DeleteKey(string key) { Load(); ints.Remove(key); strings.Remove(key); }
        public static void Save()
        {
            if (ints == null) return;
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(Path, JsonSerializer.Serialize(new Store { ints = ints, strings = strings }));
        }
    }

    public class TextAsset : Object
    {
        public string text { get; }
        public TextAsset(string text) { this.text = text; }
    }

    public static class Resources
    {
        internal static string root = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            string b = System.IO.Path.Combine(root, path);
            if (typeof(T).IsAssignableFrom(typeof(TextAsset)))
                foreach (var ext in new[] { ".json", ".txt", ".bytes" })
                    if (File.Exists(b + ext)) return (T)(Object)new TextAsset(File.ReadAllText(b + ext)) { name = System.IO.Path.GetFileName(path) };
            if (typeof(T).IsAssignableFrom(typeof(Texture2D)) && File.Exists(b + ".png"))
            {
                // Size from the PNG header; pixels stay blank (no art is drawn).
                var h = new byte[24];
                using (var f = File.OpenRead(b + ".png")) f.ReadExactly(h, 0, 24);
                int w = h[16] << 24 | h[17] << 16 | h[18] << 8 | h[19];
                int ht = h[20] << 24 | h[21] << 16 | h[22] << 8 | h[23];
                return (T)(Object)new Texture2D(w, ht) { name = System.IO.Path.GetFileName(path) };
            }
            return null;
        }
    }

    public static class Debug
    {
        static readonly object gate = new object();
        static void Write(string s)
        {
            lock (gate) { Console.Out.WriteLine(s); Console.Out.Flush(); }
        }
        public static void Log(object message) => Write(message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Write("warn: " + (message?.ToString() ?? "Null"));
        public static void LogError(object message) => Write("error: " + (message?.ToString() ?? "Null"));
        internal static void LogException(Exception e) => Write("error: " + e);
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// This stub gives a blank texture of the screen's size, whereas Unity captures the
        /// rendered frame.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height) { name = "Screenshot" };
    }
}
