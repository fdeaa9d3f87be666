/*
 * Runs the app updater end to end. A local server serves a hand-built manifest at
 * updates/latest.json, a new ViewerScene fetches it, and the tests drive the update dialog by
 * clicking its buttons. AppUpdater.Dismissed is static, so it is cleared in both the constructor
 * and Dispose; otherwise one test choosing "later" would hide the dialog in the next. The
 * persistent data path is a fresh temp directory, which holds downloaded installers under Updates
 * and the record of a failed install between launches.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Viewer.Tests.Viewer
{
    public sealed class UpdateTests : IDisposable
    {
        readonly LocalServer server = Lesson.Serve();
        /// <summary>
        /// The directory is created new for each test instance, and Dispose deletes it recursively.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("viewer-update-").FullName;
        ViewerScene scene;

        public UpdateTests()
        {
            PlayerLoopHost.Reset();
            PlayerLoopHost.Install();
            Application.SetPersistentDataPath(dir);
            AppUpdater.Dismissed = false;
        }

        public void Dispose() { PlayerLoopHost.Reset(); server.Dispose(); AppUpdater.Dismissed = false; Directory.Delete(dir, true); }

        /// <summary>
        /// The sha256 field is the uppercase hex SHA-256 of the installer text passed in, so a
        /// download matches only if the served bytes equal that text. A test can serve different
        /// bytes to force a mismatch.
        /// </summary>
        static string Manifest(string version = "9.9.0", bool required = false, string installer = "", string url = "{base}files/setup.sh") =>
            $"{{\"version\":\"{version}\",\"notes\":\"Sửa lỗi.\",\"required\":{(required ? "true" : "false")},\"url\":\"{url}\","
            + $"\"sha256\":\"{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(installer)))}\",\"manualUrl\":\"https://viewer.example/download\"}}";

        /// <summary>
        /// The dialog counts as shown whenever it lacks the hidden class.
        /// </summary>
        bool Shown => !scene.Q("updateDialog").ClassListContains("update-dialog--hidden");
        string Status => scene.Q<Label>("updateStatus").text;
        Button Primary => scene.Q<Button>("updatePrimaryButton");
        Button Secondary => scene.Q<Button>("updateSecondaryButton");

        void Open(string manifest, int status = 200)
        {
            // A null manifest leaves the route unregistered.
            if (manifest != null) server.Add("updates/latest.json", manifest, status);
            scene = new ViewerScene(server);
            // The RunUntil result is ignored, so tests that expect no dialog simply wait out the 2
            // seconds after the manifest has been fetched.
            PlayerLoopHost.RunUntil(() => server.Count("updates/latest.json") > 0 && Shown, 2f);
        }

        [Fact]
        public void NewerVersionIsOfferedAndLaterHidesItForTheSession()
        {
            Open(Manifest());
            Assert.True(Shown);
            // The installed version 1.0.0 is compared with the manifest's 9.9.0.
            Assert.Equal("Phiên bản 9.9.0 · đang dùng 1.0.0", scene.Q<Label>("updateVersion").text);
            Assert.Equal("Sửa lỗi.", scene.Q<Label>("updateNotes").text);
            Assert.Equal(("CẬP NHẬT", "ĐỂ SAU"), (Primary.text, Secondary.text));
            Assert.True(PanelHost.Click(Secondary));
            Assert.False(Shown);
            Assert.True(AppUpdater.Dismissed);
            PlayerLoopHost.Reset();
            scene = new ViewerScene(server);
            // Running on the same server for half a second must not fetch the manifest again,
            // because Dismissed stays true for the session.
            PlayerLoopHost.RunUntil(() => false, 0.5f);
            Assert.Equal(1, server.Count("updates/latest.json"));
            Assert.False(Shown);
        }

        [Theory]
        [InlineData("1.0.0", 200)]
        [InlineData("not json", 200)]
        [InlineData("9.9.0", 404)]
        public void NoDialogWithoutANewerReadableRelease(string version, int status)
        {
            // There are three ways to get no dialog: a version equal to the current one, JSON that
            // does not parse, or a newer version served with 404. In each case the manifest is
            // requested exactly once.
            Open(version == "not json" ? "{version" : Manifest(version), status);
            Assert.Equal(1, server.Count("updates/latest.json"));
            Assert.False(Shown);
        }

        [Fact]
        public void RequiredUpdateOnlyQuits()
        {
            Open(Manifest(required: true));
            Assert.Equal("Bản đang dùng đã cũ, cần cập nhật để tiếp tục.", Status);
            Assert.Equal("THOÁT", Secondary.text);
            PanelHost.Click(Secondary);
            Assert.True(Application.QuitRequested);
            // The secondary button asks to quit, and the dialog stays visible.
            Assert.True(Shown);
        }

        [Theory]
        [InlineData(null, "Tải bản cập nhật thất bại")]
        [InlineData("garbage", "Không chạy được bộ cài")]
        [InlineData("#!/bin/sh\nexit 3\n", "Bộ cài báo lỗi (mã 3).")]
        public void FailedDownloadOrInstallOffersRetryAndManualDownload(string installer, string error)
        {
            // With a null installer no file is served, so the download fails. The manifest still
            // carries a hash, of the empty text.
            if (installer != null) server.Add("files/setup.sh", installer);
            Open(Manifest(installer: installer ?? ""));
            Assert.True(PanelHost.Click(Primary));
            // The primary button stays disabled while downloading or installing and comes back
            // when the attempt fails.
            Assert.False(Primary.enabledSelf);
            Assert.True(PlayerLoopHost.RunUntil(() => Primary.enabledSelf));
            Assert.StartsWith(error, Status);
            Assert.True(scene.Q<Label>("updateStatus").ClassListContains("update-status--error"));
            Assert.Equal("THỬ LẠI", Primary.text);
            // The failed-install flag is set only when a file was downloaded and run; a failed
            // download leaves it false.
            Assert.Equal(installer != null, AppUpdater.LastInstallFailed);
            if (installer != null) Assert.True(File.Exists(Path.Combine(dir, "Updates", "setup.sh")));
            Assert.True(PanelHost.Click(scene.Q<Button>("updateManualButton")));
            Assert.Contains("https://viewer.example/download", Application.OpenedUrls);
            if (installer == null) return;
            // Reset and the same data path act as a relaunch, and the failure kept in that
            // directory changes the status text and offers a retry.
            PlayerLoopHost.Reset(); // next launch remembers the failed install
            Application.SetPersistentDataPath(dir);
            Open(Manifest(installer: installer));
            Assert.StartsWith("Lần cập nhật trước chưa cài được", Status);
            Assert.Equal("THỬ LẠI", Primary.text);
        }

        [Theory] // an installer from an insecure address, or changed on the way, is never saved or run
        [InlineData("http://viewer.example/setup.sh", "Địa chỉ bộ cài không an toàn")]
        [InlineData("{base}files/setup.sh", "Bộ cài tải về không khớp mã kiểm tra.")]
        public void InstallerFromAnInsecureAddressOrNotMatchingItsHashNeverRuns(string url, string error)
        {
            // The served script differs from the one the manifest hashes. The https case therefore
            // fails the checksum, and the http case is rejected by its address.
            server.Add("files/setup.sh", "#!/bin/sh\nexit 3\n");
            Open(Manifest(installer: "#!/bin/sh\nexit 0\n", url: url));
            Assert.True(PanelHost.Click(Primary));
            Assert.True(PlayerLoopHost.RunUntil(() => Primary.enabledSelf));
            Assert.StartsWith(error, Status);
            // In both cases nothing is written to Updates, and the failure is not recorded as a
            // failed install.
            Assert.False(File.Exists(Path.Combine(dir, "Updates", "setup.sh")));
            Assert.False(AppUpdater.LastInstallFailed);
        }
    }
}
