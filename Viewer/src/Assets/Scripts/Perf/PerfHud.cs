/*
 * Shows a live overlay of frame rate, frame times, CPU and GPU time, render counters and memory,
 * refreshed every `sampleInterval` seconds. `Awake` sets the frame cap and builds a device
 * description used by the log, the CSV header and the overlay. `Update` collects per-frame data,
 * and `Sample` turns each interval into text and a CSV row. When `benchmarkDuration` is positive,
 * frames after `warmup` are recorded; `FinishBenchmark` then runs once to produce the summary that
 * `Sample` appends.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Profiling overlay for device testing: frame times, CPU/GPU time, render counters and memory,
/// with an optional timed benchmark and a CSV log.
/// </summary>
public class PerfHud : MonoBehaviour
{
    public float sampleInterval = 0.5f;

    [Tooltip("0 = theo tần số quét | -1 = không giới hạn (chỉ desktop) | >0 = giá trị cụ thể")]
    public int targetFps = 0;
    public float warmup = 3f;
    public float benchmarkDuration = 30f;
    public bool showHud = true;
    public bool writeCsv = true;

    private ProfilerRecorder drawCalls, setPass, tris, totalMem;
    private float intervalTime;
    private float intervalMaxMs;
    private int intervalFrames;
    private double cpuMs, gpuMs;
    private readonly FrameTiming[] timings = new FrameTiming[1];

    private float startTime;
    private readonly List<float> benchFrames = new List<float>(8192);
    private bool benchDone;
    private string summary = "", deviceInfo;

    private GUIStyle style;
    private GUIContent hudContent = new GUIContent("");
    private StreamWriter csv;

    private void Awake()
    {
        // vSync must be off, or `targetFrameRate` below would be ignored.
        QualitySettings.vSyncCount = 0;
        int refresh = Mathf.RoundToInt((float)Screen.currentResolution.refreshRateRatio.value);
        // A positive value is used as-is. A negative value uncaps only off mobile. Zero, or a
        // negative value on mobile, falls back to the display refresh rate.
        if (targetFps > 0)
            Application.targetFrameRate = targetFps;
        else if (targetFps < 0 && !Application.isMobilePlatform)
            Application.targetFrameRate = -1;
        else
            Application.targetFrameRate = refresh;

        var urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        // Render scale is reported only when the active pipeline is a URP asset; otherwise 1 is
        // shown.
        float scale = urp != null ? urp.renderScale : 1f;
        string cap = Application.targetFrameRate < 0 ? "uncapped" : Application.targetFrameRate.ToString();
        deviceInfo = SystemInfo.deviceModel + "\n" +
                     $"{SystemInfo.graphicsDeviceName} | {SystemInfo.graphicsDeviceType}\n" +
                     $"{SystemInfo.processorType} x{SystemInfo.processorCount} | RAM {SystemInfo.systemMemorySize}MB\n" +
                     $"{Screen.width}x{Screen.height} @{refresh}Hz | renderScale {scale:0.##} | target {cap}";
    }

    private void OnEnable()
    {
        // Recorders run only while enabled and are disposed in `OnDisable`; `Rec` shows "n/a" for
        // any counter that is not valid.
        drawCalls = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count");
        setPass = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count");
        tris = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count");
        totalMem = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "Total Used Memory");
    }

    private void OnDisable()
    {
        drawCalls.Dispose();
        setPass.Dispose();
        tris.Dispose();
        totalMem.Dispose();
        // `Start` runs once, so after a disable the CSV stays closed and no more rows are written.
        csv?.Dispose();
        csv = null;
    }

    private void Start()
    {
        // Warmup and benchmark timing are measured from here in real time, so `Time.timeScale` has
        // no effect on them.
        startTime = Time.realtimeSinceStartup;
        Debug.Log($"[Perf] {deviceInfo.Replace("\n", " | ")}");
        if (writeCsv)
        {
            string path = System.IO.Path.Combine(Application.persistentDataPath,
                $"perf_{System.DateTime.Now:yyyyMMdd_HHmmss}.csv");
            csv = new StreamWriter(path);
            foreach (string line in deviceInfo.Split('\n'))
                csv.WriteLine($"# {line}");
            // Column order must match the row written in `Sample`.
            csv.WriteLine("time,fps,avg_ms,max_ms,cpu_ms,gpu_ms,draw_calls,setpass,tris,mem_mb");
            Debug.Log($"[Perf] CSV: {path}");
        }
    }

    private void Update()
    {
        // Unscaled delta keeps frame times real even when the game is paused or slowed.
        float ms = Time.unscaledDeltaTime * 1000f;
        intervalTime += Time.unscaledDeltaTime;
        intervalFrames++;
        if (ms > intervalMaxMs)
            intervalMaxMs = ms;

        // Capture has to run before `GetLatestTimings`. If no timing is returned, the previous
        // CPU/GPU values stay on display.
        FrameTimingManager.CaptureFrameTimings();
        if (FrameTimingManager.GetLatestTimings(1, timings) > 0)
        {
            cpuMs = timings[0].cpuFrameTime;
            gpuMs = timings[0].gpuFrameTime;
        }

        float elapsed = Time.realtimeSinceStartup - startTime;
        // For example, with warmup 3 and duration 30, frames from 3 s to 33 s are kept.
        // `benchDone` stops recording after the summary is built.
        if (benchmarkDuration > 0 && !benchDone && elapsed > warmup)
        {
            benchFrames.Add(ms);
            if (elapsed > warmup + benchmarkDuration)
                FinishBenchmark();
        }

        if (intervalTime >= sampleInterval)
            Sample(elapsed);
    }

    private static string Rec(ProfilerRecorder r) => r.Valid ? r.LastValue.ToString() : "n/a";

    private void Sample(float elapsed)
    {
        // For example, 30 frames in 0.5 s gives 60 fps and an average of 16.67 ms.
        float fps = intervalFrames / intervalTime;
        float avgMs = intervalTime * 1000f / intervalFrames;
        float memMb = totalMem.Valid ? totalMem.LastValue / 1048576f : -1f;
        // Zero GPU time is shown as "n/a". It is formatted invariantly here because it is inserted
        // as ready text.
        string gpu = gpuMs > 0 ? gpuMs.ToString("0.00", CultureInfo.InvariantCulture) : "n/a";

        // Before the result exists, shows the seconds left in warmup or in the benchmark.
        string bench = benchmarkDuration <= 0 ? ""
            : benchDone ? summary
            : elapsed < warmup ? $"\nWarmup... {warmup - elapsed:0}s"
            : $"\nBenchmark... {warmup + benchmarkDuration - elapsed:0}s";

        hudContent.text =
            $"FPS {fps:0.0}  avg {avgMs:0.00}ms  max {intervalMaxMs:0.0}ms\n" +
            $"CPU {cpuMs:0.00}ms  GPU {gpu}ms\n" +
            $"Draw {Rec(drawCalls)}  SetPass {Rec(setPass)}  Tris {Rec(tris)}\n" +
            $"Mem {memMb:0}MB\n" +
            deviceInfo + bench;

        if (csv != null)
        {
            // Invariant numbers: in the CSV a comma only separates fields.
            csv.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"{elapsed:0.00},{fps:0.0},{avgMs:0.00},{intervalMaxMs:0.00},{cpuMs:0.00},{gpu}," +
                $"{Rec(drawCalls)},{Rec(setPass)},{Rec(tris)},{memMb:0}"));
            csv.Flush();
        }

        // Reset so the next interval's average and max cover only its own frames.
        intervalTime = 0f;
        intervalFrames = 0;
        intervalMaxMs = 0f;
    }

    private void FinishBenchmark()
    {
        benchDone = true;
        // Sorting a copy puts the slowest frames at the end for the 1% low and p99.
        var sorted = new List<float>(benchFrames);
        sorted.Sort();
        double sum = 0;
        foreach (float f in sorted) sum += f;
        float avg = (float)(sum / sorted.Count);

        // The 1% low averages the slowest hundredth of frames. With 3000 frames that is the 30
        // slowest; if they average 25 ms, 1% low is 40 fps. Below 100 frames it uses the single
        // slowest.
        int worst = Mathf.Max(1, sorted.Count / 100);
        double worstSum = 0;
        for (int i = sorted.Count - worst; i < sorted.Count; i++)
            worstSum += sorted[i];
        float low1 = 1000f / (float)(worstSum / worst);
        // With 3000 frames this is index 2970. With 50 frames it is index 49, the last element.
        float p99 = sorted[Mathf.Min(sorted.Count - 1, (int)(sorted.Count * 0.99f))];

        summary = $"\nRESULT {benchmarkDuration:0}s: avg {1000f / avg:0.0}fps ({avg:0.00}ms)  1% low {low1:0.0}fps  p99 {p99:0.0}ms  frames {sorted.Count}";
        Debug.Log($"[Perf]{summary.Replace("\n", " ")}");
        csv?.WriteLine("#" + summary.Replace("\n", " "));
        csv?.Flush();
    }

    private void OnGUI()
    {
        if (!showHud)
            return;
        // The style is built lazily here because `GUI.skin` is only usable inside `OnGUI`. Font
        // size scales with screen height, for example 1080 / 55 gives 19.
        if (style == null)
        {
            style = new GUIStyle(GUI.skin.box)
            {
                fontSize = Mathf.Max(12, Screen.height / 55),
                alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(10, 10, 8, 8)
            };
            style.normal.textColor = Color.white;
        }
        Rect safe = Screen.safeArea;
        // Converts the safe area's top inset to GUI coordinates, which start at the top.
        float topGap = Screen.height - safe.yMax; // safeArea uses bottom-left origin
        Vector2 size = style.CalcSize(hudContent);
        GUI.Box(new Rect(safe.x + 8, topGap + 8, size.x, size.y), hudContent, style);
    }
}
