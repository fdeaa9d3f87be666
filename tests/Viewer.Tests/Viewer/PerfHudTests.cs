/*
 * Runs PerfHud on a GameObject with persistent data redirected to a fresh temp directory, then
 * reads the CSV it leaves there. Fields are set while the object is inactive and only then is it
 * activated, so the component starts with the test's target rate, zero warmup and short benchmark.
 * StopAndReadCsv destroys the object and steps once so the deferred destroy runs. It then expects
 * exactly one perf_*.csv.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Viewer.Tests.Viewer
{
    public class PerfHudTests
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "viewer-perf-" + System.Guid.NewGuid().ToString("N"));
        readonly GameObject go;

        public PerfHudTests()
        {
            PlayerLoopHost.Reset();
            PlayerLoopHost.Install();
            Application.SetPersistentDataPath(dir);
            go = new GameObject("PerfHud");
            // Inactive so that AddComponent runs neither Awake nor OnEnable before the fields are
            // set.
            go.SetActive(false);
        }

        PerfHud Add(int targetFps = 0, float bench = 0.05f)
        {
            var hud = go.AddComponent<PerfHud>();
            (hud.targetFps, hud.warmup, hud.benchmarkDuration) = (targetFps, 0f, bench);
            go.SetActive(true);
            return hud;
        }

        string[] StopAndReadCsv()
        {
            Object.Destroy(go);
            PlayerLoopHost.Step();
            var lines = File.ReadAllLines(Directory.GetFiles(dir, "perf_*.csv").Single());
            Directory.Delete(dir, true);
            return lines;
        }

        [Fact] // a 100 ms hitch inside the benchmark shows in the CSV row and in the summary's 1% low / p99; a comma locale keeps the CSV's columns
        public void CsvRowsAndBenchmarkSummaryCatchTheSlowFrame()
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { CsvRowsAndSummary(); } finally { CultureInfo.CurrentCulture = culture; }
        }

        void CsvRowsAndSummary()
        {
            var hud = Add();
            PlayerLoopHost.Step();
            // The 0.1 s step is the 100 ms hitch, falling inside the 0.05 s benchmark.
            PlayerLoopHost.Step(0.1f);
            Assert.True(PlayerLoopHost.RunUntil(() => Serialized.Get<bool>(hud, "benchDone")));
            for (int i = 0; i < 30; i++) PlayerLoopHost.Step();
            var summary = Serialized.Get<string>(hud, "summary");
            int n = int.Parse(summary.Split("frames ")[1]);
            Assert.InRange(n, 2, 99);
            // One 100 ms frame plus n - 1 frames of 1000/60 ms; with n = 4, (100 + 3 × 16.67) / 4
            // = 37.5 ms, i.e. 26.7 fps.
            float avg = (100f + (n - 1) * 1000f / 60f) / n;
            // 1% low is 10 fps because the slowest frame took 100 ms; the string is built under
            // the German culture, so its decimals use commas as the summary's must.
            Assert.Equal($"\nRESULT 0s: avg {1000f / avg:0.0}fps ({avg:0.00}ms)  1% low {10f:0.0}fps  p99 {100f:0.0}ms  frames {n}", summary);
            var csv = StopAndReadCsv();
            Assert.Equal("time,fps,avg_ms,max_ms,cpu_ms,gpu_ms,draw_calls,setpass,tris,mem_mb", csv.First(l => !l.StartsWith("#")));
            Assert.StartsWith("# ", csv[0]);
            var row = csv.First(l => !l.StartsWith("#") && !l.StartsWith("time")).Split(',');
            // From max_ms on: the hitch's 100.00 with a dot despite the comma locale, cpu 0.00,
            // four n/a columns and -1 for memory.
            Assert.Equal(new[] { "100.00", "0.00", "n/a", "n/a", "n/a", "n/a", "-1" }, row.Skip(3));
            // The summary is also stored in the CSV as a comment line, with its leading newline
            // turned into a space.
            Assert.Contains("#" + summary.Replace("\n", " "), csv);
        }

        [Theory] // frame cap: explicit target, uncapped on desktop, refresh rate by default
        [InlineData(30, 30, "target 30")]
        [InlineData(-1, -1, "target uncapped")]
        [InlineData(0, 60, "target 60")]
        public void TargetFrameRateFollowsSetting(int target, int expected, string info)
        {
            var hud = Add(target, 0f);
            Assert.Equal(expected, Application.targetFrameRate);
            Assert.Equal(0, QualitySettings.vSyncCount);
            Assert.EndsWith(info, Serialized.Get<string>(hud, "deviceInfo"));
            // With a zero benchmark duration no RESULT line ends the CSV.
            Assert.DoesNotContain("RESULT", StopAndReadCsv().Last());
        }
    }
}
