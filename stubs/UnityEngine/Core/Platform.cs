// Stand-in for Unity's UnityEngine.Time, Screen, Resolution, Application, Debug and SystemInfo (engine not rebuilt): state driven by PlayerLoopHost and the host's setters.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine;
public static class Time {
    static readonly Stopwatch clock = Stopwatch.StartNew();
    public static float deltaTime { get; private set; } = 0.02f;
    public static float unscaledDeltaTime { get; private set; } = 0.02f;
    public static double timeAsDouble { get; private set; }
    public static float unscaledTime => (float)unscaledTimeAsDouble;
    public static double unscaledTimeAsDouble { get; private set; }
    public static int frameCount { get; private set; }
    public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    public static float timeScale { get; set; } = 1f;
    public static float maximumDeltaTime { get; set; } = 1f / 3f;
    /// <summary>
    /// Time moves only by the dt the host passes for each frame, not by measured elapsed time as in
    /// Unity; realtimeSinceStartup alone reads a real clock.
    /// </summary>
    internal static void Advance(float dt) {
        dt = MathF.Max(0f, dt);
        unscaledDeltaTime = dt;
        deltaTime = MathF.Min(dt, maximumDeltaTime) * timeScale;
        timeAsDouble += deltaTime;
        unscaledTimeAsDouble += dt;
        frameCount++;
    }
    internal static void ResetState() {
        deltaTime = unscaledDeltaTime = 0.02f;
        timeAsDouble = unscaledTimeAsDouble = 0;
        frameCount = 0; timeScale = 1f;
    }
}

public struct RefreshRate {
    public uint numerator, denominator;
    public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    public override string ToString() => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}

public struct Resolution {
    public int width, height;
    public RefreshRate refreshRateRatio;
    public override string ToString() => $"{width} x {height} @ {refreshRateRatio}Hz";
}

public static class Screen {
    public static int width { get; private set; } = 1280;
    public static int height { get; private set; } = 720;
    public static float dpi { get; private set; } = 96f;
    public static Rect safeArea => new Rect(0, 0, width, height);
    /// <summary>
    /// The refresh rate is fixed at 60 Hz here, while Unity reports the display's actual rate.
    /// </summary>
    public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
    /// <summary>
    /// The fullscreen argument is ignored and the size changes at once, while Unity switches the
    /// fullscreen mode and applies the change when the frame ends.
    /// </summary>
    public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = Math.Max(1, width); Screen.height = Math.Max(1, height); }
    // Stand-in only: the host sets the dots per inch.
    public static void SetDpi(float value) => dpi = value;
    internal static void ResetState() { width = 1280; height = 720; dpi = 96f; }
}
public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

public static class Application {
    static string s_DataPath = Path.Combine(Path.GetTempPath(), "UnityViewer", "persistent");
    public static bool isPlaying => true;
    public static bool isMobilePlatform { get; private set; }
    public static bool isFocused { get; private set; } = true;
    public static int targetFrameRate { get; set; } = -1;
    public static string version { get; private set; } = "1.0.0";
    public static string absoluteURL { get; private set; } = "";
    public static string persistentDataPath { get { Directory.CreateDirectory(s_DataPath); return s_DataPath; } }
    public static event Action<string> deepLinkActivated;
    // Stand-in only: what the host reads or sets.
    public static bool QuitRequested { get; private set; }
    public static int ExitCode { get; private set; }
    public static List<string> OpenedUrls { get; } = new();
    public static void SetPersistentDataPath(string path) { s_DataPath = Path.GetFullPath(path); PlayerPrefs.ClearCache(); }
    public static void RaiseDeepLink(string url) { absoluteURL = url; deepLinkActivated?.Invoke(url); }
    public static void Quit() => Quit(0);
    /// <summary>
    /// Quit only records the request and exit code and saves prefs, so the process keeps running
    /// for the host, while a Unity player shuts down.
    /// </summary>
    public static void Quit(int exitCode) {
        if (QuitRequested) return;
        QuitRequested = true; ExitCode = exitCode;
        Debug.Log("[Application] Quit requested");
        try { PlayerPrefs.Save(); } catch (Exception e) { Debug.LogException(e); }
    }
    public static void OpenURL(string url) { lock (OpenedUrls) OpenedUrls.Add(url); Debug.Log("[Application] OpenURL " + url); }
    internal static void ResetState() {
        QuitRequested = false; ExitCode = 0; absoluteURL = ""; deepLinkActivated = null;
        isFocused = true; isMobilePlatform = false; targetFrameRate = -1; version = "1.0.0";
        lock (OpenedUrls) OpenedUrls.Clear();
    }
}

public static class Debug {
    public static void Log(object message) => Write(LogType.Log, message, null);
    public static void Log(object message, Object context) => Write(LogType.Log, message, null);
    public static void LogWarning(object message) => Write(LogType.Warning, message, null);
    public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, null);
    public static void LogError(object message) => Write(LogType.Error, message, null);
    public static void LogError(object message, Object context) => Write(LogType.Error, message, null);
    public static void LogException(Exception exception) => Write(LogType.Exception, exception, exception);
    public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception, exception);
    static void Write(LogType type, object message, Exception e) {
        string text = e != null ? $"{e.GetType().Name}: {e.Message}" : message?.ToString() ?? "Null";
        string prefix = type switch { LogType.Warning => "[Warning] ", LogType.Error => "[Error] ", LogType.Exception => "[Exception] ", LogType.Assert => "[Assert] ", _ => "" };
        Console.Out.WriteLine(prefix + (e != null ? e.ToString() : text));
    }
}

public static class SystemInfo {
    static string s_Model, s_Cpu;
    public static int processorCount => Environment.ProcessorCount;
    public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    public static string deviceModel => s_Model ??= ReadFirst("/sys/devices/virtual/dmi/id/product_name", null) ?? Environment.MachineName;
    public static string processorType => s_Cpu ??= CpuName();
    /// <summary>
    /// The GPU name and type are fixed values here, while Unity reports the real graphics device.
    /// </summary>
    public static string graphicsDeviceName => "Null Device";
    public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType => UnityEngine.Rendering.GraphicsDeviceType.Null;
    static string CpuName() {
        var win = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
        if (!string.IsNullOrEmpty(win)) return win;
        try {
            if (File.Exists("/proc/cpuinfo"))
                foreach (var line in File.ReadLines("/proc/cpuinfo"))
                    if (line.StartsWith("model name")) return line.Substring(line.IndexOf(':') + 1).Trim();
        }
        catch (Exception) { }
        return RuntimeInformation.ProcessArchitecture.ToString();
    }
    static string ReadFirst(string path, string fallback) {
        try { if (File.Exists(path)) { var s = File.ReadAllText(path).Trim(); if (s.Length > 0) return s; } } catch (Exception) { }
        return fallback;
    }
}
