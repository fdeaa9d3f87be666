using System;
using GLTFast.Materials;
using UnityEngine;
using UnityEngine.Video;

/// <summary>
/// Decor video: VideoPlayer phát url của decor vào một RenderTexture hiện trên tấm phẳng, có collider để click bật/tắt.
/// </summary>
public sealed class DecorVideo : MonoBehaviour
{
    private VideoPlayer player;
    private MeshRenderer plane;
    private Material material;
    private RenderTexture texture;
    private bool playing;
    private bool frozen;
    private bool failed;

    /// <summary>Gọi khi video được cho phát (để dừng các video khác).</summary>
    public event Action<DecorVideo> PlaybackStarted;

    /// <summary>Đang phát (hoặc chờ tải xong để phát); không tính lúc bị đóng băng.</summary>
    public bool IsPlaying => playing;

    /// <summary>True khi video đã chuẩn bị xong hoặc đã lỗi.</summary>
    public bool IsDone => failed || player.isPrepared;

    public bool IsFailed => failed;

    /// <summary>Đóng băng hình (khi cảnh bị tạm dừng) mà không đổi IsPlaying; bỏ đóng băng thì phát tiếp.</summary>
    public bool Frozen
    {
        set
        {
            frozen = value;
            UpdatePlayer();
        }
    }

    /// <summary>Texture khung hình của video; null khi chưa chuẩn bị xong.</summary>
    public Texture Frame => texture;

    /// <summary>Độ dài video (giây); 0 khi chưa biết.</summary>
    public double Length => player.length;

    public double PlaybackTime => player.time;

    /// <summary>Hướng video nhìn ra, trên mặt bằng; null nếu video gần như nằm ngang.</summary>
    public Vector3? Front => DecorInteractive.FrontOf(transform);

    /// <summary>Dựng video từ decor trong dữ liệu space và bắt đầu chuẩn bị; null nếu không dựng được.</summary>
    public static DecorVideo Create(SpaceDecorDto data, Transform parent)
    {
        if (string.IsNullOrEmpty(data.FileUrl))
        {
            Debug.LogWarning($"[Decor] Video {data.Id} không có fileUrl, bỏ qua.");
            return null;
        }
        if (!DecorPlacement.TryRead(data, out DecorPlacement placement))
        {
            Debug.LogWarning($"[Decor] Video {data.Id} không có coordinates, bỏ qua.");
            return null;
        }
        Material material = DecorPlane.CreateMaterial(transparent: false);
        if (material == null)
        {
            Debug.LogWarning($"[Decor] Video {data.Id}: không tạo được material unlit của glTFast, bỏ qua.");
            return null;
        }

        GameObject go = new GameObject($"DecorVideo {data.Id}");
        go.transform.SetParent(parent, false);
        placement.ApplyTo(go.transform);
        material.name = go.name;

        DecorVideo video = go.AddComponent<DecorVideo>();
        video.material = material;
        video.plane = DecorPlane.AddTo(go, material);
        BoxCollider box = go.AddComponent<BoxCollider>();
        // The box is thin so clicks hit the plane from either side. It is a trigger, so it blocks
        // nothing physically; picking raycasts with QueryTriggerInteraction.Collide.
        box.size = new Vector3(1f, 1f, 0.02f);
        box.isTrigger = true;
        video.Prepare(data.FileUrl);
        return video;
    }

    private void Prepare(string url)
    {
        player = gameObject.AddComponent<VideoPlayer>();
        // Nothing plays until Play is called; Prepare only loads the video.
        player.playOnAwake = false;
        player.isLooping = false;
        player.source = VideoSource.Url;
        player.url = url;
        player.renderMode = VideoRenderMode.RenderTexture;
        // Width and height are known only after preparation. UpdatePlayer then applies any Play or
        // Frozen set while preparing.
        player.prepareCompleted += _ =>
        {
            // RenderTexture theo kích thước thật của video.
            texture = new RenderTexture((int)player.width, (int)player.height, 0);
            player.targetTexture = texture;
            material.SetTexture(MaterialProperty.BaseColorTexture, texture);
            UpdatePlayer();
        };
        // Hết video thì dừng ở cảnh cuối, click để phát lại.
        player.loopPointReached += _ => playing = false;
        player.errorReceived += (_, message) =>
        {
            // Failure is permanent: Play returns early, and IsDone reports true so loading does
            // not wait on this video.
            failed = true;
            playing = false;
            Debug.LogWarning($"[Decor] Video lỗi: {message} ({url})", this);
        };
        player.Prepare();
    }

    public void Play()
    {
        if (failed)
        {
            return;
        }
        playing = true;
        UpdatePlayer();
        // Raised even before preparation finishes, so other videos pause at once.
        PlaybackStarted?.Invoke(this);
    }

    public void Pause()
    {
        playing = false;
        UpdatePlayer();
    }

    public void Toggle()
    {
        if (playing)
        {
            Pause();
        }
        else
        {
            Play();
        }
    }

    /// <summary>Tua tới vị trí theo tỉ lệ 0..1 của độ dài video.</summary>
    public void Seek(float fraction)
    {
        // The fraction is not clamped. Example: 0.25 of a 120 s video seeks to 30 s.
        if (!player.isPrepared || !player.canSetTime || player.length <= 0)
        {
            return;
        }
        player.time = fraction * player.length;
    }

    /// <summary>Hộp bao tấm video.</summary>
    public Bounds GetBounds()
    {
        return plane.bounds;
    }

    /// <summary>Cho VideoPlayer phát khi đang phát và không bị đóng băng, còn lại thì tạm dừng.</summary>
    private void UpdatePlayer()
    {
        // Before preparation only the flags change; the prepareCompleted handler applies them
        // later.
        if (!player.isPrepared)
        {
            return;
        }
        if (playing && !frozen)
        {
            player.Play();
        }
        else if (player.isPlaying)
        {
            player.Pause();
        }
    }

    private void OnDestroy()
    {
        if (texture != null)
        {
            // Release frees the GPU surface and Destroy frees the object. The material was created
            // for this video alone; the quad mesh is shared and stays.
            texture.Release();
            Destroy(texture);
        }
        if (material != null)
        {
            Destroy(material);
        }
    }
}
