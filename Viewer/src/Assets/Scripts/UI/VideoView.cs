/*
 * Shows a modal video popup inside a UI Toolkit tree, keeping one VideoPlayer and one
 * RenderTexture per URL so that a clip prepared earlier by Preload can start as soon as Show opens
 * it. Show makes one entry active. Each player's prepare, end and error callbacks change the UI
 * only when their entry is the active one. Update must run every frame while the popup is open to
 * poll Escape and refresh the slider and clock. Closing is only signalled through CloseRequested,
 * and Dispose destroys every player and texture created.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;

// Popup phát video mẫu — preload URL bài tập, mở lên play ngay khi đã prepare xong,
// điều khiển tối thiểu (play/pause + tua). Không gửi log.
public sealed class VideoView
{
    private readonly GameObject host;

    private readonly VisualElement modal;
    private readonly VisualElement surface;
    private readonly VisualElement playIcon;
    private readonly Label status;
    private readonly Label time;
    private readonly Slider progress;

    /// <summary>
    /// Keyed by the exact URL string. Entries are created on first use and stay until Dispose, so
    /// each URL gets one player for the life of the view.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Entry> entries = new System.Collections.Generic.Dictionary<string, Entry>();
    private Entry active;

    public event System.Action CloseRequested;

    public bool IsOpen => !modal.ClassListContains("video-modal--hidden");

    /// <summary>
    /// True when nothing is active, when the active clip failed, or when it is prepared and has
    /// decoded past frame 0, so a caller waiting on it is not held up by a broken clip.
    /// </summary>
    public bool IsReady => active == null || active.Failed || (active.Player.isPrepared && active.Player.frame > 0L);

    public VideoView(VisualElement root, GameObject host)
    {
        this.host = host;

        modal = root.Q("videoModal");
        surface = root.Q("videoSurface");
        playIcon = root.Q("videoPlayIcon");
        status = root.Q<Label>("videoStatus");
        time = root.Q<Label>("videoTime");
        progress = root.Q<Slider>("videoProgress");

        root.Q<Button>("videoCloseButton").clicked += () => CloseRequested?.Invoke();
        root.Q<Button>("videoPlayButton").clicked += Toggle;
        surface.RegisterCallback<ClickEvent>(_ => Toggle());
        progress.RegisterValueChangedCallback(OnSeek);

        // Clicks inside the video frame have a child as their target, so only a click on the dark
        // backdrop itself matches.
        modal.RegisterCallback<ClickEvent>(evt =>
        {
            // Tap nền tối (ngoài khung video) = đóng.
            if (evt.target == modal)
            {
                CloseRequested?.Invoke();
            }
        });
    }

    // Tải trước để lúc mở là hiện ngay — tránh giật giữa slide.
    public void Preload(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return;
        }

        var entry = GetEntry(url);
        // After an error, Preparing is false and the player is not prepared, so calling Preload
        // again retries and clears Failed.
        if (entry.Player.isPrepared || entry.Preparing)
        {
            return;
        }

        entry.Preparing = true;
        entry.Failed = false;
        entry.Player.Prepare();
    }

    public void Show(string url)
    {
        Preload(url);
        // Show needs a non-empty url: Preload returns early for an empty one and creates no entry
        // for this lookup.
        active = entries[url];

        // Texture stays null until the first prepareCompleted, so the surface is cleared rather
        // than left on the previous clip's frame; OnPrepared fills it in later.
        surface.style.backgroundImage = active.Texture != null
            ? new StyleBackground(Background.FromRenderTexture(active.Texture))
            : (StyleBackground)StyleKeyword.None;
        progress.SetValueWithoutNotify(0f);
        time.text = "0:00";
        modal.RemoveFromClassList("video-modal--hidden");

        if (active.Player.isPrepared)
        {
            HideStatus();
            SetPlaying(true);
        }
        else
        {
            // SetPlaying(false) here only sets the icon, because the player is not prepared yet.
            ShowStatus(active.Failed ? "Không phát được video" : "Đang tải video…");
            SetPlaying(false);
        }
    }

    public void Pause()
    {
        if (active != null && active.Player.isPrepared)
        {
            SetPlaying(false);
        }
    }

    public void Hide()
    {
        modal.AddToClassList("video-modal--hidden");
    }

    public void Update()
    {
        if (!IsOpen)
        {
            return;
        }
        if (UnityEngine.InputSystem.Keyboard.current != null && UnityEngine.InputSystem.Keyboard.current.escapeKey.wasPressedThisFrame)
        {
            CloseRequested?.Invoke();
            return;
        }
        if (active == null || !active.Player.isPrepared)
        {
            return;
        }

        var length = active.Player.length;
        var current = active.Player.time;
        // Without notify, so OnSeek does not seek back. For example, 45 s of 90 s gives 0.5, and
        // 75 s becomes "1:15".
        progress.SetValueWithoutNotify(length > 0 ? (float)(current / length) : 0f);
        var seconds = (int)current;
        time.text = $"{seconds / 60}:{seconds % 60:00}";
    }

    public void Dispose()
    {
        foreach (var entry in entries.Values)
        {
            if (entry.Texture != null)
            {
                entry.Texture.Release();
                Object.Destroy(entry.Texture);
            }
            // Destroying the component removes it from the host object.
            Object.Destroy(entry.Player);
        }
    }

    private Entry GetEntry(string url)
    {
        if (entries.TryGetValue(url, out var cached))
        {
            return cached;
        }

        // Every URL adds its own VideoPlayer component to the same host object.
        var player = host.AddComponent<VideoPlayer>();
        player.playOnAwake = false;
        player.isLooping = false;
        player.skipOnDrop = true;
        player.source = VideoSource.Url;
        player.url = url;
        // RenderTexture tạo theo kích thước thật của video ở lần Prepare đầu.
        player.renderMode = VideoRenderMode.RenderTexture;
        player.audioOutputMode = VideoAudioOutputMode.Direct;

        var entry = new Entry { Url = url, Player = player };
        // The lambdas capture this entry, so each callback knows which clip raised it.
        player.prepareCompleted += _ => OnPrepared(entry);
        player.loopPointReached += _ =>
        {
            // Kết thúc video thì dừng ở cảnh cuối, chờ tap (không tự đóng).
            if (entry == active)
            {
                SetPlaying(false);
            }
        };
        player.errorReceived += (_, message) =>
        {
            entry.Preparing = false;
            entry.Failed = true;
            if (entry == active)
            {
                ShowStatus("Không phát được video");
            }
            Debug.LogWarning($"Video lỗi: {message} ({url})", host);
        };

        entries.Add(url, entry);
        return entry;
    }

    private void OnPrepared(Entry entry)
    {
        entry.Preparing = false;
        if (entry.Texture == null)
        {
            // Created once, at the video's pixel size with no depth buffer; later prepares reuse
            // it.
            entry.Texture = new RenderTexture((int)entry.Player.width, (int)entry.Player.height, 0);
            entry.Player.targetTexture = entry.Texture;
        }

        // Clips that were only preloaded, or that finish preparing after the popup closed, stay
        // prepared and start when Show is called.
        if (entry != active || !IsOpen)
        {
            return;
        }
        surface.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(entry.Texture));
        HideStatus();
        SetPlaying(true);
    }

    private void Toggle()
    {
        if (active != null && active.Player.isPrepared)
        {
            SetPlaying(!active.Player.isPlaying);
        }
    }

    private void SetPlaying(bool value)
    {
        // The icon is updated even when the player is not ready, so a loading clip shows the play
        // icon.
        if (active != null && active.Player.isPrepared)
        {
            if (value)
            {
                active.Player.Play();
            }
            else
            {
                active.Player.Pause();
            }
        }
        // Icon là div CSS thuần (filled triangle / pause bars) — swap class, không parse SVG lúc runtime.
        playIcon.EnableInClassList("icon--pause", value);
        playIcon.EnableInClassList("icon--play", !value);
    }

    private void OnSeek(ChangeEvent<float> evt)
    {
        var player = active?.Player;
        if (player == null || !player.isPrepared || !player.canSetTime || player.length <= 0)
        {
            return;
        }
        // The slider runs from 0 to 1, so 0.25 on an 80 s clip seeks to 20 s.
        player.time = evt.newValue * player.length;
    }

    private void ShowStatus(string text)
    {
        status.text = text;
        status.RemoveFromClassList("video-status--hidden");
    }

    private void HideStatus()
    {
        status.AddToClassList("video-status--hidden");
    }

    private sealed class Entry
    {
        public string Url;
        public VideoPlayer Player;
        public RenderTexture Texture;
        public bool Preparing;
        public bool Failed;
    }
}
