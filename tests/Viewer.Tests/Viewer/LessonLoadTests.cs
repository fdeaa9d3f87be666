/*
 * Builds lesson test data and checks the lesson load flow. Lesson assembles a GLB model, a
 * Radiance .hdr environment and the space JSON, and Serve puts all three on a new LocalServer
 * under spaces/{id}, files/boat.glb and files/env.hdr. LessonLoadTests opens a ViewerScene on that
 * server and follows the start overlay through the loading status and the model status to a ready
 * start button. Each failure case swaps one route, waits for the button to turn into a retry, then
 * restores the route and retries. Server delays keep intermediate states long enough to be seen
 * frame by frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Viewer.Tests.Viewer
{
    /// Test data of a lesson: a small GLB, a .hdr and the space JSON served by a LocalServer.
    static class Lesson
    {
        /// Nodes: 0 Hull (mesh; children 1,2,3), 1 Part, 2 Part, 3 Mast; animation "Bob" moves Hull's y 0→1 over 1 s.
        public static byte[] Glb()
        {
            // Nodes are numbered in Add order, so Hull's children 1, 2, 3 are the next three nodes
            // added.
            var g = new Glb();
            g.Add("materials", new { name = "Hull" });
            g.Add("nodes", new { name = "Hull", mesh = g.Mesh(2, 0), children = new[] { 1, 2, 3 } });
            g.Add("nodes", new { name = "Part", translation = new[] { 1f, 0, 0 } });
            g.Add("nodes", new { name = "Part", translation = new[] { 2f, 0, 0 } });
            g.Add("nodes", new { name = "Mast", translation = new[] { 0f, 3, 0 } });
            g.Add("scenes", new { nodes = new[] { 0 } });
            g.Json["scene"] = 0;
            // Key times 0 and 1 with two translation values, (0,0,0) then (0,1,0).
            g.Node("Bob", 0, "translation", new[] { 0f, 1f }, new[] { 0f, 0, 0, 0, 1, 0 });
            return g.ToBytes();
        }

        /// Radiance .hdr of w×h pixels; rle: new-style RLE scanlines (runs and literals), else flat RGBE.
        public static byte[] Hdr(int w, int h, Func<int, int, byte[]> rgbe, bool rle, string header = "#?RADIANCE\nFORMAT=32-bit_rle_rgbe\n")
        {
            // Header lines, a blank line, then the resolution line; -Y h +X w means rows run top
            // to bottom and pixels left to right.
            var o = new List<byte>(Encoding.ASCII.GetBytes($"{header}\n-Y {h} +X {w}\n"));
            for (int y = 0; y < h; y++)
            {
                var row = Enumerable.Range(0, w).Select(x => rgbe(x, y)).ToArray();
                // Flat form: the four RGBE bytes of each pixel in order.
                if (!rle) { foreach (var p in row) o.AddRange(p); continue; }
                // RLE scanline marker: bytes 2 and 2, then the width as a high and a low byte.
                o.AddRange(new byte[] { 2, 2, (byte)(w >> 8), (byte)w });
                // Each of the four channels is written across the whole row in turn: R for every
                // pixel, then G, B and E.
                for (int c = 0; c < 4; c++)
                    for (int x = 0; x < w;)
                    {
                        // n counts equal bytes from x, capped at 127 so the count byte 128 + n
                        // stays within 255.
                        int n = 1;
                        while (x + n < w && n < 127 && row[x + n][c] == row[x][c]) n++;
                        // A run is a count byte 128 + n and one value; an unrepeated byte becomes
                        // a literal of length 1. Channel values 5,5,5,7 give 131,5 then 1,7.
                        if (n > 1) o.AddRange(new[] { (byte)(128 + n), row[x][c] });
                        else o.AddRange(new[] { (byte)1, row[x][c] });
                        x += n;
                    }
            }
            return o.ToArray();
        }

        /// <summary>
        /// A null model writes a JSON null urlModel instead of a quoted string; {base} is kept in
        /// the string as given.
        /// </summary>
        public static string Space(int type = 4, string model = "{base}files/boat.glb", string controls = "{\"controlsType\":1}") =>
            $"{{\"type\":{type},\"label\":\"Con thuyền\",\"urlModel\":{(model == null ? "null" : $"\"{model}\"")},\"controls\":{controls}}}";

        /// <summary>
        /// Every pixel of the 8×4 environment has the same bytes, so each channel of each row
        /// becomes one run: count 136 (128 + 8) and the value.
        /// </summary>
        public static LocalServer Serve(string space = null, int id = 4961) => new LocalServer()
            .Add($"spaces/{id}", space ?? Space())
            .Add("files/boat.glb", Glb())
            .Add("files/env.hdr", Hdr(8, 4, (x, y) => new byte[] { 128, 128, 128, 129 }, true));
    }

    public sealed class LessonLoadTests : IDisposable
    {
        readonly LocalServer server = Lesson.Serve();

        public LessonLoadTests() { PlayerLoopHost.Reset(); PlayerLoopHost.Install(); }
        public void Dispose() { PlayerLoopHost.Reset(); server.Dispose(); }

        ViewerScene Scene() => new ViewerScene(server, hdrUrl: server.Base + "files/env.hdr");

        static string Status(ViewerScene s) => s.Q<Label>("startStatus").text;
        static Button Start(ViewerScene s) => s.Q<Button>("startButton");

        [Fact]
        public void LoadsLessonModelAndEnvironmentThenStarts()
        {
            server.Delay = 50; // the model takes frames to come, so its status shows in one of them
            var s = Scene();
            // One step starts the space request without finishing it.
            PlayerLoopHost.Step();
            Assert.Equal("ĐANG TẢI BÀI HỌC", Status(s));
            Assert.False(Start(s).enabledSelf);
            var seen = new HashSet<string>();
            // Statuses are collected every frame because the model status lasts only while the
            // model downloads.
            Assert.True(PlayerLoopHost.RunUntil(() => { seen.Add(Status(s)); return Start(s).enabledSelf; }));
            Assert.Contains("ĐANG TẢI MÔ HÌNH", seen);
            Assert.Equal("Con thuyền", s.Q<Label>("titleLabel").text);
            Assert.Equal("Con thuyền", s.Q<Label>("startTitle").text);
            Assert.Equal(Length.Percent(100), s.Q("startProgressBar").style.width.value);
            Assert.True(s.Q("startOverlay").ClassListContains("start--ready"));
            Assert.Equal(DisplayStyle.None, s.Q("startStatus").resolvedStyle.display); // Viewer.uss: the status goes once ready
            Assert.NotNull(s.Loader.Model);
            Assert.NotNull(RenderSettings.skybox);
            Assert.Equal(1, server.Count("files/env.hdr"));
            Assert.Equal("BẮT ĐẦU", Start(s).text);
            Assert.True(PanelHost.Click(Start(s)));
            Assert.True(s.Q("startOverlay").ClassListContains("start-overlay--leaving"));
            Assert.True(PlayerLoopHost.RunUntil(() => s.Q("startOverlay").ClassListContains("start-overlay--hidden"), 2f));
        }

        [Theory]
        [InlineData("404", "KHÔNG TÌM THẤY BÀI HỌC")]
        [InlineData("no server", "KHÔNG KẾT NỐI ĐƯỢC MÁY CHỦ")]
        [InlineData("500", "KHÔNG TẢI ĐƯỢC BÀI HỌC")]
        [InlineData("type 3", "BÀI HỌC CHƯA ĐƯỢC HỖ TRỢ")]
        [InlineData("no model", "KHÔNG TẢI ĐƯỢC BÀI HỌC")]
        [InlineData("model 404", "KHÔNG TẢI ĐƯỢC MÔ HÌNH")]
        public void FailureShowsStatusAndRetryLoads(string fault, string status)
        {
            // Kept so the good space can be restored before the retry.
            var good = server.Routes["spaces/4961"];
            // A disposed server gives a base URL with nothing listening, for the no-server case.
            var down = new LocalServer();
            down.Dispose();
            if (fault == "404") server.Routes.TryRemove("spaces/4961", out _);
            if (fault == "500") server.Add("spaces/4961", "oops", 500);
            if (fault == "type 3") server.Add("spaces/4961", Lesson.Space(type: 3));
            if (fault == "no model") server.Add("spaces/4961", Lesson.Space(model: null));
            if (fault == "model 404") server.Add("spaces/4961", Lesson.Space(model: "{base}files/missing.glb"));
            server.Delay = 50;
            var s = Scene();
            // Set after the scene is built; SpaceApi.BaseUrl is static, so it is reset below
            // before the retry.
            if (fault == "no server") SpaceApi.BaseUrl = down.Base;
            // After a failure the start button is enabled again, now as the retry.
            Assert.True(PlayerLoopHost.RunUntil(() => Start(s).enabledSelf));
            Assert.Equal(status, Status(s));
            Assert.Equal("THỬ LẠI", Start(s).text);

            server.Routes["spaces/4961"] = good;
            SpaceApi.BaseUrl = server.Base;
            Assert.True(PanelHost.Click(Start(s)));
            // Clicking retry restarts loading at once, before any frame runs.
            Assert.Equal("ĐANG TẢI BÀI HỌC", Status(s));
            Assert.False(Start(s).enabledSelf);
            Assert.True(PlayerLoopHost.RunUntil(() => Start(s).enabledSelf));
            Assert.Equal("BẮT ĐẦU", Start(s).text);
            Assert.True(s.Q("startOverlay").ClassListContains("start--ready"));
            Assert.NotNull(s.Loader.Model);
        }
    }
}
