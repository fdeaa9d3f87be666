/*
 * Runs an update prompt: CheckAsync asks AppUpdater for a release and shows the dialog, and
 * InstallAsync downloads and installs it, then quits so the app can relaunch. The downloading flag
 * and downloadCts are shared with OnSecondaryClicked, which makes the secondary button cancel
 * during a download, quit when the update is required, and dismiss the dialog otherwise.
 * ShowPrompt returns the buttons to their idle state after a check, a cancel or a failure.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Checks for a newer release and, when there is one, offers to download and install it
/// in place. Required updates have no way to go on.
/// </summary>
public sealed class UpdateDialog
{
    private readonly VisualElement dialog;
    private readonly VisualElement progress;
    private readonly VisualElement progressBar;
    private readonly Label versionLabel;
    private readonly Label notesLabel;
    private readonly Label statusLabel;
    private readonly Button primaryButton;
    private readonly Button secondaryButton;
    private readonly Button manualButton;

    /// <summary>
    /// Set by CheckAsync and read by every button handler; the dialog is only unhidden once this
    /// value is non-null.
    /// </summary>
    private AppUpdater.Update update;
    private CancellationTokenSource downloadCts;
    private bool downloading;

    /// <summary>Arguments to relaunch the app with.</summary>
    public Func<string[]> RelaunchArgs { get; set; }

    public UpdateDialog(VisualElement root)
    {
        dialog = root.Q("updateDialog");
        progress = root.Q("updateProgress");
        progressBar = root.Q("updateProgressBar");
        versionLabel = root.Q<Label>("updateVersion");
        notesLabel = root.Q<Label>("updateNotes");
        statusLabel = root.Q<Label>("updateStatus");
        primaryButton = root.Q<Button>("updatePrimaryButton");
        secondaryButton = root.Q<Button>("updateSecondaryButton");
        manualButton = root.Q<Button>("updateManualButton");

        primaryButton.clicked += () => InstallAsync().Forget();
        secondaryButton.clicked += OnSecondaryClicked;
        manualButton.clicked += () => Application.OpenURL(update.ManualUrl);
    }

    /// <summary>
    /// Checks for an update and shows the dialog when one needs offering.
    /// </summary>
    public async UniTaskVoid CheckAsync(CancellationToken ct)
    {
        if (AppUpdater.Dismissed) return;

        update = await AppUpdater.CheckAsync(ct);
        if (update == null) return;

        versionLabel.text = "Phiên bản " + update.Version + " · đang dùng " + Application.version;

        var notes = update.Notes;
        notesLabel.text = notes ?? "";
        // Null or whitespace notes hide the notes label.
        notesLabel.EnableInClassList("update-notes--hidden", string.IsNullOrWhiteSpace(notes));

        dialog.RemoveFromClassList("update-dialog--hidden");

        // After a failed install, the prompt opens in the error state, which also shows the manual
        // download button.
        if (AppUpdater.LastInstallFailed)
        {
            ShowPrompt("Lần cập nhật trước chưa cài được. Bạn có thể thử lại hoặc tải về cài tay.", isError: true);
        }
        else
        {
            ShowPrompt(update.Required ? "Bản đang dùng đã cũ, cần cập nhật để tiếp tục." : "", isError: false);
        }
    }

    private void ShowPrompt(string status, bool isError)
    {
        downloading = false;
        SetStatus(status, isError);
        progress.AddToClassList("update-progress--hidden");
        // The manual download button appears only in the error state, and a required update turns
        // the secondary button into a quit button.
        manualButton.EnableInClassList("update-button--hidden", !isError);

        primaryButton.text = isError ? "THỬ LẠI" : "CẬP NHẬT";
        primaryButton.SetEnabled(true);
        secondaryButton.text = update.Required ? "THOÁT" : "ĐỂ SAU";
        secondaryButton.SetEnabled(true);
    }

    private void OnSecondaryClicked()
    {
        // While a download runs, this button cancels it; the cancel lands in InstallAsync's
        // OperationCanceledException handler, which restores the prompt.
        if (downloading)
        {
            AsyncUtil.Cancel(ref downloadCts);
            return;
        }

        if (update.Required)
        {
            Application.Quit();
            return;
        }

        // Marks the offer as dismissed on AppUpdater, which CheckAsync checks first, so later
        // checks stay silent.
        AppUpdater.Dismissed = true;
        dialog.AddToClassList("update-dialog--hidden");
    }

    private async UniTaskVoid InstallAsync()
    {
        // The token comes from downloadCts, the same source that OnSecondaryClicked cancels.
        var ct = AsyncUtil.Restart(ref downloadCts);
        downloading = true;

        primaryButton.SetEnabled(false);
        secondaryButton.text = "HUỶ";
        manualButton.AddToClassList("update-button--hidden");
        progress.RemoveFromClassList("update-progress--hidden");
        SetProgress(0f);

        try
        {
            var path = await AppUpdater.DownloadAsync(update, SetProgress, ct);
            // Clearing downloading and disabling the secondary button leave no way to cancel the
            // install step, which also runs with CancellationToken.None.
            downloading = false;

            secondaryButton.SetEnabled(false);
            SetStatus("Đang cài đặt…", false);
            // If RelaunchArgs is unset, null is passed.
            await AppUpdater.InstallAsync(path, RelaunchArgs?.Invoke(), CancellationToken.None);

            SetStatus("Đang mở lại ứng dụng…", false);
            Application.Quit();
        }
        catch (OperationCanceledException)
        {
            ShowPrompt("", false);
        }
        catch (Exception e)
        {
            // Any other failure shows its message in the error state, which offers a retry and a
            // manual download.
            Debug.LogWarning("[Update] " + e.Message);
            ShowPrompt(e.Message, isError: true);
        }
    }

    private void SetProgress(float value)
    {
        // Clamped so out-of-range reports stay inside the bar; for example, 0.456 sets a 45.6%
        // width and shows 45%.
        var percent = Mathf.Clamp01(value) * 100f;
        progressBar.style.width = Length.Percent(percent);
        SetStatus("Đang tải… " + Mathf.FloorToInt(percent) + "%", false);
    }

    private void SetStatus(string text, bool isError)
    {
        statusLabel.text = text ?? "";
        statusLabel.EnableInClassList("update-status--error", isError);
    }
}
