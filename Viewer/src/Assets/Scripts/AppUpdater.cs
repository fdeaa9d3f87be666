using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

/// <summary>
/// Finds a newer release in the update manifest, downloads its installer and runs it, then
/// relaunches the app. The manifest url is a setting: --update-url &lt;url&gt; overrides the default.
/// </summary>
public static class AppUpdater
{
    private const string DefaultManifestUrl = "https://cdn.viewer.example/updates/latest.json";
    private const string InstallFailedKey = "update.installFailed";

    private static string manifestUrl;

    /// <summary>A release offered by the manifest.</summary>
    public sealed class Update
    {
        [JsonProperty("version")] public string Version { get; set; }

        [JsonProperty("notes")] public string Notes { get; set; }

        /// <summary>The running version can't go on without it.</summary>
        [JsonProperty("required")] public bool Required { get; set; }

        /// <summary>The installer.</summary>
        [JsonProperty("url")] public string Url { get; set; }

        /// <summary>SHA-256 of the installer, in hex; a download that doesn't match it never runs.</summary>
        [JsonProperty("sha256")] public string Sha256 { get; set; }

        /// <summary>Page to download and install by hand.</summary>
        [JsonProperty("manualUrl")] public string ManualUrl { get; set; }
    }

    public static string ManifestUrl
    {
        // The command line is read once and cached; the setter overrides it for the rest of the
        // session.
        get => manifestUrl ??= LessonLink.CommandLineValue("--update-url") ?? DefaultManifestUrl;
        set => manifestUrl = value;
    }

    /// <summary>The user put the update off for this session.</summary>
    public static bool Dismissed { get; set; }

    /// <summary>The last install did not run; kept across launches.</summary>
    public static bool LastInstallFailed
    {
        get => PlayerPrefs.GetInt(InstallFailedKey, 0) == 1;
        private set
        {
            // Saved at once so the flag survives even if the app exits right after.
            PlayerPrefs.SetInt(InstallFailedKey, value ? 1 : 0);
            PlayerPrefs.Save();
        }
    }

    /// <summary>The manifest's release when it is newer than the running app; null otherwise or when it can't be read.</summary>
    public static async UniTask<Update> CheckAsync(CancellationToken ct)
    {
        string url = ManifestUrl;
        using var request = UnityWebRequest.Get(url);
        try
        {
            await request.SendWebRequest().WithCancellation(ct);
        }
        catch (UnityWebRequestException e)
        {
            Debug.LogWarning($"[Update] Không kiểm tra được bản mới: {e.Error} ({url})");
            return null;
        }

        Update update;
        try
        {
            update = JsonConvert.DeserializeObject<Update>(request.downloadHandler.text);
        }
        catch (JsonException e)
        {
            Debug.LogWarning($"[Update] Manifest không hợp lệ: {e.Message} ({url})");
            return null;
        }

        // A version that System.Version can't parse, in the manifest or in Application.version,
        // counts as not newer. Components compare as numbers, so 1.10.0 > 1.9.0.
        bool newer = update != null
            && Version.TryParse(update.Version, out Version offered)
            && Version.TryParse(Application.version, out Version running)
            && offered > running;
        Debug.Log(newer
            ? $"[Update] Có bản {update.Version} (đang dùng {Application.version})."
            : $"[Update] Đang dùng bản mới nhất ({Application.version}).");
        return newer ? update : null;
    }

    /// <summary>
    /// Downloads the installer to the app's data folder, reporting progress (0..1); returns its path.
    /// Throws when the installer's address is not https (or this machine), or its bytes don't match the manifest's hash.
    /// </summary>
    public static async UniTask<string> DownloadAsync(Update update, Action<float> progress, CancellationToken ct)
    {
        string folder = Path.Combine(Application.persistentDataPath, "Updates");
        Uri source = new Uri(update.Url);
        // LocalPath excludes the query, so a url such as .../setup.exe?sig=x saves as setup.exe.
        string path = Path.Combine(folder, Path.GetFileName(source.LocalPath));
        // Plain http is accepted only for loopback hosts.
        if (source.Scheme != Uri.UriSchemeHttps && !source.IsLoopback)
        {
            throw new Exception($"Địa chỉ bộ cài không an toàn: {update.Url}");
        }

        using var request = UnityWebRequest.Get(update.Url);
        UnityWebRequestAsyncOperation operation = request.SendWebRequest();
        // Progress is reported at most once per frame while the request runs; ct only cancels the
        // per-frame wait.
        while (!operation.isDone)
        {
            progress?.Invoke(request.downloadProgress);
            await UniTask.NextFrame(ct);
        }
        if (request.result != UnityWebRequest.Result.Success)
        {
            throw new Exception($"Tải bản cập nhật thất bại: {request.error}");
        }

        byte[] data = request.downloadHandler.data;
        // Convert.ToHexString yields uppercase, so the manifest's hash may use either case. A
        // missing hash never matches, so the download throws.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(data)), update.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new Exception("Bộ cài tải về không khớp mã kiểm tra.");
        }

        // The installer reaches disk only after its hash has matched.
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(path, data);
        progress?.Invoke(1f);
        Debug.Log($"[Update] Đã tải bộ cài về {path}.");
        return path;
    }

    /// <summary>
    /// Runs the installer and waits for it; when it succeeds, starts the app again with relaunchArgs.
    /// Throws (and remembers the failure) when the installer can't run or reports an error.
    /// </summary>
    public static async UniTask InstallAsync(string path, string[] relaunchArgs, CancellationToken ct)
    {
        int exitCode;
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                // A downloaded file has no execute bit on macOS or Linux, so it is added for the
                // user before starting it.
                File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
            }
            using Process installer = Process.Start(new ProcessStartInfo(path) { UseShellExecute = false });
            await installer.WaitForExitAsync(ct);
            exitCode = installer.ExitCode;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            LastInstallFailed = true;
            throw new Exception($"Không chạy được bộ cài: {e.Message}");
        }
        if (exitCode != 0)
        {
            LastInstallFailed = true;
            throw new Exception($"Bộ cài báo lỗi (mã {exitCode}).");
        }

        // Cleared only when the installer exited with code 0.
        LastInstallFailed = false;
        ProcessStartInfo relaunch = new ProcessStartInfo(Environment.ProcessPath) { UseShellExecute = false };
        // The relaunched app keeps this run's server settings, and stays in the host app when it runs there.
        if (ReactNativeLessonBridge.IsHosted)
        {
            relaunch.ArgumentList.Add("--hosted");
        }
        // Forwarded settings go before relaunchArgs.
        foreach (string setting in new[] { "--api-base", "--update-url" })
        {
            string value = LessonLink.CommandLineValue(setting);
            if (value != null)
            {
                relaunch.ArgumentList.Add(setting);
                relaunch.ArgumentList.Add(value);
            }
        }
        foreach (string arg in relaunchArgs ?? Array.Empty<string>())
        {
            relaunch.ArgumentList.Add(arg);
        }
        Debug.Log($"[Update] Đã cài xong, mở lại: {Environment.ProcessPath} {string.Join(" ", relaunch.ArgumentList)}");
        Process.Start(relaunch);
    }
}
