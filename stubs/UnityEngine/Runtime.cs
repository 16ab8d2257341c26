// Stands in for Unity's runtime services (UnityEngine.Time, Application, Debug, Screen, SystemInfo,
// QualitySettings, FrameTimingManager): plain values a headless player would report; Debug writes to standard output.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        static bool _inFixedStep;
        /// <summary>
        /// Unlike Unity, where Time.time read inside FixedUpdate returns fixedTime, this stub's
        /// time keeps its per-frame value during a fixed step.
        /// </summary>
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float unscaledDeltaTime { get; private set; }
        public static double realtimeSinceStartupAsDouble => Clock.Elapsed.TotalSeconds;
        static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        static float _deltaTime;
        public static float deltaTime => _inFixedStep ? fixedDeltaTime : _deltaTime;

        internal static void BeginFrame(float unscaled)
        {
            unscaledDeltaTime = unscaled;
            unscaledTime += unscaled;
            _deltaTime = Mathf.Min(unscaled, maximumDeltaTime) * timeScale;
            time += _deltaTime;
        }

        internal static void BeginFixedStep() { _inFixedStep = true; fixedTime += fixedDeltaTime; }
        internal static void EndFixedStep() => _inFixedStep = false;

        internal static void Reset()
        {
            time = unscaledTime = fixedTime = _deltaTime = unscaledDeltaTime = 0f;
            timeScale = 1f;
        }
    }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "0.1";

        /// <summary>UNITY_PERSISTENT_DATA_PATH moves it (tests do); else a MimeLin folder in the user's data folder.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "MimeLin");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => PlayerLoop.Quit(exitCode);
    }

    public static class Debug
    {
        /// <summary>
        /// Always true in this stub; Unity reports true only in a development build.
        /// </summary>
        public static bool isDebugBuild => true;
        public static void Log(object message) => Write(message);
        public static void LogWarning(object message) => Write(message);
        public static void LogError(object message) => Write(message);
        public static void LogError(object message, Object context) => Write(message);
        public static void LogException(Exception exception) => Write(exception);

        /// <summary>
        /// Log, warning, error and exception calls all come here, so nothing tells the log types
        /// apart and any context object is dropped, unlike Unity, which keeps each entry's LogType.
        /// </summary>
        static void Write(object message)
        {
            lock (Console.Out) Console.Out.WriteLine(message);
        }
    }

    public enum ScreenOrientation { LandscapeLeft = 3 }

    public static class Screen
    {
        /// <summary>
        /// Fixed size and dpi whatever the display, where Unity reports the real window.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
        public static float dpi => 96f;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
    }

    public static class QualitySettings
    {
        static int _level;
        public static int vSyncCount { get; set; }
        public static string[] names { get; } = { "Low", "Medium", "High" };
        public static int GetQualityLevel() => _level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => _level = index;
    }

    public struct FrameTiming
    {
        public double cpuFrameTime;
        public double gpuFrameTime;
    }

    /// <summary>No device timings are captured: GetLatestTimings reports none, as an unsupported device does.</summary>
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static int systemMemorySize => 8192;
        public static int graphicsMemorySize => 0;
        public static string graphicsDeviceName => "Null";
        public static string graphicsDeviceVersion => "Null";
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }
}
