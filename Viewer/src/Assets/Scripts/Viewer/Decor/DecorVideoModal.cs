using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Modal xem video toàn màn hình: hình lấy từ video trong model, nút phát / tạm dừng, thanh tiến trình,
/// thời gian và trạng thái tải.
/// </summary>
public sealed class DecorVideoModal
{
    private readonly VisualElement modal;
    private readonly VisualElement surface;
    private readonly VisualElement playIcon;
    private readonly Label status;
    private readonly Label time;
    private readonly Slider progress;

    private DecorVideo video;
    private Texture shownFrame;
    private bool scrubbing;

    /// <summary>
    /// Open state is tracked by the video reference, not by the CSS class.
    /// </summary>
    public bool IsOpen => video != null;

    /// <summary>true khi mở modal, false khi đóng.</summary>
    public event Action<bool> OpenChanged;

    public DecorVideoModal(VisualElement root)
    {
        modal = root.Q("videoModal");
        surface = root.Q("videoSurface");
        playIcon = root.Q("videoPlayIcon");
        status = root.Q<Label>("videoStatus");
        time = root.Q<Label>("videoTime");
        progress = root.Q<Slider>("videoProgress");

        root.Q<Button>("videoCloseButton").clicked += Close;
        root.Q<Button>("videoPlayButton").clicked += Toggle;
        surface.RegisterCallback<ClickEvent>(_ => Toggle());
        // Only user drags reach here; Update writes with SetValueWithoutNotify, so its own updates
        // do not loop back into a seek.
        progress.RegisterValueChangedCallback(evt => video?.Seek(evt.newValue));
        // Đang kéo thanh trượt thì không ghi đè giá trị; nhả chuột ở bất kỳ đâu trong modal là hết kéo.
        progress.RegisterCallback<PointerDownEvent>(_ => scrubbing = true, TrickleDown.TrickleDown);
        modal.RegisterCallback<PointerUpEvent>(_ => scrubbing = false, TrickleDown.TrickleDown);
        // Bấm ra nền ngoài trình phát là đóng modal.
        modal.RegisterCallback<ClickEvent>(evt =>
        {
            if (ReferenceEquals(evt.target, modal))
            {
                Close();
            }
        });
    }

    public void Open(DecorVideo target)
    {
        if (target == null)
        {
            return;
        }

        video = target;
        shownFrame = null;
        surface.style.backgroundImage = StyleKeyword.None;
        progress.SetValueWithoutNotify(0f);
        time.text = "0:00";
        modal.RemoveFromClassList("video-modal--hidden");
        video.Play();
        // Runs at once so the status, clock and icon are correct on the opening frame rather than
        // one frame late.
        Update();
        OpenChanged?.Invoke(true);
    }

    public void Close()
    {
        // So sánh tham chiếu: video của model đã bị xóa vẫn phải đóng được.
        if (ReferenceEquals(video, null))
        {
            return;
        }

        video = null;
        shownFrame = null;
        scrubbing = false;
        surface.style.backgroundImage = StyleKeyword.None;
        modal.AddToClassList("video-modal--hidden");
        OpenChanged?.Invoke(false);
    }

    /// <summary>Mỗi khung hình.</summary>
    public void Update()
    {
        // A destroyed video compares equal to null with == but is not a null reference.
        // ReferenceEquals separates "closed" from "destroyed" so the check below can still close
        // the modal.
        if (ReferenceEquals(video, null))
        {
            return;
        }
        if (!video)
        {
            // Model bị xóa khi đang xem: đóng modal.
            Close();
            return;
        }

        // Chỉ gán lại nền khi texture khung hình của video đổi.
        if (video.Frame != shownFrame && video.Frame is RenderTexture frame)
        {
            shownFrame = frame;
            surface.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(frame));
        }

        if (video.IsFailed)
        {
            ShowStatus("Không phát được video");
        }
        else if (shownFrame == null)
        {
            ShowStatus("Đang tải video…");
        }
        else
        {
            // Đã có hình: ẩn trạng thái.
            status.AddToClassList("video-status--hidden");
        }

        var duration = video.Length;
        var elapsed = video.PlaybackTime;
        if (!scrubbing)
        {
            progress.SetValueWithoutNotify(duration > 0 ? (float)(elapsed / duration) : 0f);
        }
        // For example, 75 s of 200 s shows "1:15 / 3:20"; when the length is unknown, only the
        // elapsed time is shown.
        time.text = duration > 0 ? Format(elapsed) + " / " + Format(duration) : Format(elapsed);
        playIcon.EnableInClassList("icon--pause", video.IsPlaying);
        playIcon.EnableInClassList("icon--play", !video.IsPlaying);
    }

    private void Toggle()
    {
        video?.Toggle();
    }

    private void ShowStatus(string text)
    {
        status.text = text;
        status.RemoveFromClassList("video-status--hidden");
    }

    private static string Format(double seconds)
    {
        // Fractions are truncated and minutes never roll into hours, so 3725 s shows "62:05".
        var total = (int)seconds;
        return total / 60 + ":" + (total % 60).ToString("00");
    }
}
