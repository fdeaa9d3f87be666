// Test data and driving for the viewer tests of a decorated lesson: a lesson with decor of each kind, a quiz, annotations and a sample
// video (double-sided quads so ray tests hit from either side, a tiny MP4 header), served by a LocalServer.
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace Viewer.Tests.Viewer
{
    /// A test of the decorated lesson: fresh loop and PlayerPrefs folder, the lesson served on 127.0.0.1.
    public abstract class DecoratedLessonTest : System.IDisposable
    {
        protected readonly LocalServer server;
        /// <summary>
        /// Fresh runs before Serve, so the loop and the per-test PlayerPrefs folder exist before
        /// any scene is built on this server.
        /// </summary>
        protected DecoratedLessonTest(JObject space = null) { DecoratedLesson.Fresh(); server = DecoratedLesson.Serve(space); }
        /// <summary>
        /// Deletes the whole GUID folder chosen by Fresh, recursively, so no stored UI size reaches
        /// the next test.
        /// </summary>
        public void Dispose() { PlayerLoopHost.Reset(); server.Dispose(); System.IO.Directory.Delete(Application.persistentDataPath, true); }
    }

    static class DecoratedLesson
    {
        /// Node 0 `name`: a 1×1 quad (material `material`) centred on it, child node 1 "Mast" at y 1; anim moves node 0 down 1 per second (its chip never crosses the decor).
        public static byte[] Quad(string name, string material, bool anim = false)
        {
            var g = new Glb();
            g.Add("materials", new { name = material });
            // Four corners of the 1×1 quad in the z = 0 plane, three floats each, centred on the
            // node.
            int pos = g.Floats(3, -.5f, -.5f, 0, .5f, -.5f, 0, -.5f, .5f, 0, .5f, .5f, 0);
            // Twelve indices. The last six repeat the first two triangles with reversed winding,
            // so the quad is double-sided. 5123 is the glTF unsigned-short component type,
            // matching Bytes<ushort>.
            int idx = g.Accessor(g.View(Glb.Bytes<ushort>(0, 1, 2, 2, 1, 3, 0, 2, 1, 2, 3, 1)), 5123, "SCALAR", 12);
            g.Add("meshes", JObject.FromObject(new { primitives = new[] { new { attributes = new { POSITION = pos }, indices = idx, material = 0 } } }));
            g.Add("nodes", new { name, mesh = 0, children = new[] { 1 } });
            g.Add("nodes", new { name = "Mast", translation = new[] { 0f, 1, 0 } });
            g.Add("scenes", new { nodes = new[] { 0 } });
            g.Json["scene"] = 0;
            // Keys at 0 s and 10 s move translation from 0 to y -10, which is 1 unit per second
            // downward.
            if (anim) g.Node("Bob", 0, "translation", new[] { 0f, 10 }, new[] { 0f, 0, 0, 0, -10, 0 });
            return g.ToBytes();
        }

        /// <summary>
        /// Big-endian 32-bit words, e.g. BE(1000) gives 00 00 03 E8.
        /// </summary>
        static byte[] BE(params int[] v) => v.SelectMany(x => new[] { (byte)(x >> 24), (byte)(x >> 16), (byte)(x >> 8), (byte)x }).ToArray();
        static byte[] Box(string type, params byte[][] parts)
        {
            var body = parts.SelectMany(p => p).ToArray();
            // The box size counts its own 8-byte header (4 size bytes, 4 type bytes) plus the
            // body.
            return BE(8 + body.Length).Concat(Encoding.ASCII.GetBytes(type)).Concat(body).ToArray();
        }

        /// MP4 header only (moov: mvhd, video trak with tkhd size, mdhd, hdlr, stts): what the VideoPlayer reads.
        public static byte[] Mp4(int w, int h, int frames, int fps) =>
            Box("moov", Box("mvhd", BE(0, 0, 0, 1000, frames * 1000 / fps)), Box("trak", Box("tkhd", new byte[76], BE(w << 16, h << 16)),
                Box("mdia", Box("mdhd", BE(0, 0, 0, fps, frames)), Box("hdlr", BE(0, 0), Encoding.ASCII.GetBytes("vide")),
                    Box("minf", Box("stbl", Box("stts", BE(0, 1, frames, 1)))))));

        /// <summary>
        /// confixExpanded is a JSON string inside the JSON, not a nested object. fileUrl keeps the
        /// "{base}" placeholder. A null pos leaves coordinates null, as for the material decor 105.
        /// </summary>
        public static JObject Decor(int id, int type, string file, float[] pos, object config = null, string label = null, string content = null) =>
            JObject.FromObject(new
            {
                id, type, label, content, fileUrl = file == null ? null : "{base}files/" + file,
                coordinates = pos == null ? null : new { position = pos, rotation = new[] { 0f, 0, 0 }, scale = new[] { 1f, 1, 1 } },
                confixExpanded = config == null ? null : JsonConvert.SerializeObject(config)
            });

        /// Camera at three (0,0,6) looking at the origin; decor: model (101, link) at three x 2, image (102) at x -2,
        /// video (103) above, text (104) below, material image on "Hull" (105), an unknown type (106); hotspot icon + unknown type.
        public static JObject Space() => JObject.FromObject(new
        {
            type = 4, label = "Con thuyền", urlModel = "{base}files/lesson.glb",
            controls = new { controlsType = 1, controlsConfig = new { fov = 45, initialView = new { position = new[] { 0f, 0, 6 }, target = new[] { 0f, 0, 0 } } } },
            decor = new[]
            {
                Decor(101, 1, "oar.glb", new[] { 2f, 0, 0 }, new { isShow = true, linkUrlDecor = " https://viewer.example/l/1 " }, "Mái chèo", "<p>Đẩy <strong>thuyền</strong></p>đi &amp; về"),
                Decor(102, 2, "poster.png", new[] { -2f, 0, 0 }),
                Decor(103, 3, "clip.mp4", new[] { 0f, 1.6f, 0 }, new { typeDecor = 3 }),
                Decor(104, 4, null, new[] { 0f, -1.6f, 0 }, new { fontSize = 0.3f, color = "#ff0000" }, content: "Thân thuyền"),
                Decor(105, 5, "poster.png", null, new { typeDecor = 2, materials = "Hull" }),
                Decor(106, 9, "poster.png", new[] { 0f, 0, 0 }),
            },
            hotspots = new object[] { new { id = 201, type = 1, imageUrl = "{base}files/icon.png", position = new[] { 0f, -1, 0 } }, new { id = 202, type = 2, imageUrl = "{base}files/icon.png", position = new[] { 0f, 0, 0 } } },
            quiz = new[]
            {
                new { question = "Bộ phận nào giữ thuyền nổi?", options = new[] { new { id = "A", text = "Thân" }, new { id = "B", text = "Mái chèo" } }, correctAnswer = "A", explanation = "Thân rỗng." },
                new { question = "Mái chèo để làm gì?", options = new[] { new { id = "A", text = "Trang trí" }, new { id = "B", text = "Đẩy" } }, correctAnswer = "B", explanation = "Đẩy nước." },
            },
            annotations = new object[]
            {
                new { label = "Thân", node = 0, nodeName = "", position = new[] { 0f, 0, 0 }, follow = true },
                new { label = "Cột", node = 5, nodeName = "Mast", position = new[] { 0f, 0, 0 }, direction = new[] { 1f, 0, 0 }, length = 0.5f },
                new { label = "Nước", labelPosition = new[] { 1f, -1, 0 } },
                new { label = "Mất", node = 7, nodeName = "Keel", position = new[] { 0f, 0, 0 } },
            },
            videoUrl = "{base}files/sample.mp4",
        });

        /// <summary>
        /// Lesson.glb is the animated "Hull" quad. clip.mp4 is 100 frames at 10 fps (10 s) and
        /// sample.mp4 is 50 frames at 10 fps (5 s).
        /// </summary>
        public static LocalServer Serve(JObject space = null) => new LocalServer()
            .Add("spaces/4961", (space ?? Space()).ToString())
            .Add("files/lesson.glb", Quad("Hull", "Hull", anim: true))
            .Add("files/oar.glb", Quad("Oar", "Oar"))
            .Add("files/poster.png", Glb.Png(64, 32))
            .Add("files/icon.png", Glb.Png(8, 8))
            .Add("files/clip.mp4", Mp4(320, 180, 100, 10))
            .Add("files/sample.mp4", Mp4(640, 360, 50, 10));

        /// The player's scene on the lesson, loaded and entered with the start button (overlay gone).
        public static ViewerScene Enter(LocalServer server)
        {
            // Lesson 4961 must match the "spaces/4961" path registered in Serve.
            var s = new ViewerScene(server, env: false, lesson: 4961);
            Assert.True(PlayerLoopHost.RunUntil(() => s.Q<Button>("startButton").enabledSelf));
            Assert.True(PanelHost.Click(s.Q("startButton")));
            // The overlay must finish hiding within 2 seconds after the click.
            Assert.True(PlayerLoopHost.RunUntil(() => s.Q("startOverlay").ClassListContains("start-overlay--hidden"), 2f));
            return s;
        }

        /// Fresh player loop, and a fresh PlayerPrefs folder (the drawer stores the UI size there on every start).
        public static void Fresh()
        {
            PlayerLoopHost.Reset();
            PlayerLoopHost.Install();
            // A fresh GUID path per test, so PlayerPrefs written by one test never leak into
            // another.
            Application.SetPersistentDataPath(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "viewer-lesson-" + System.Guid.NewGuid().ToString("N")));
        }

        /// Panel position of a world point (what the app's overlays use): screen y flipped, divided by the panel scale.
        public static Vector2 Panel(ViewerScene s, Vector3 world)
        {
            var p = s.Camera.WorldToScreenPoint(world);
            // Screen y grows upward and panel y downward, hence the flip before scaling.
            return new Vector2(p.x, Screen.height - p.y) / s.Document.panelSettings.scale; // constant pixel size
        }

        public static SpaceDecor Decor(ViewerScene s) => Serialized.Get<SpaceDecor>(s.UI, "decor");
        public static GameObject Item(ViewerScene s, string name) => Decor(s).transform.Find(name).gameObject;
        public static Vector2 OnScreen(ViewerScene s, Vector3 world) => s.Camera.WorldToScreenPoint(world);

        /// Every element under e, depth first (buttons the app adds without names).
        public static System.Collections.Generic.IEnumerable<VisualElement> All(VisualElement e) => e.Children().SelectMany(c => All(c).Prepend(c));

        /// <summary>
        /// The tolerance is inclusive, so a distance equal to tol passes.
        /// </summary>
        public static void Near(Vector2 expected, Vector2 actual, float tol) => Assert.True(Vector2.Distance(expected, actual) <= tol, $"{expected} vs {actual}");

        public static void Frames(int n = 1) { for (int i = 0; i < n; i++) PlayerLoopHost.Step(); }

        public static void Point(Vector2 p) { InputHost.SetMousePosition(p); Frames(); }

        /// Mouse click on the 3D view (press, release next frame).
        public static void Click(Vector2 p)
        {
            Point(p);
            // Press and release each get their own frame, so the app sees a full click.
            foreach (var down in new[] { true, false }) { InputHost.SetMouseButton(0, down); Frames(); }
        }

        public static void Press(Key key, params Key[] held)
        {
            // All keys go down in one frame and up in the next. The modifiers are set before the
            // key, so the shortcut sees them held.
            foreach (var down in new[] { true, false }) { foreach (var k in held.Append(key)) InputHost.SetKey(k, down); Frames(); }
        }
    }
}
