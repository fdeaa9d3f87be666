using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Post-processing & chất lượng render cho toàn bộ viewer — gắn vào cùng GameObject
/// với Main Camera. Tự dựng Volume + VolumeProfile lúc chạy (không cần tạo asset),
/// tinh chỉnh thẳng trong Inspector.
///
/// Tonemapping, Bloom (tuỳ chọn, chỉ vùng sáng vượt ngưỡng mới loé ra), chỉnh màu và
/// Vignette. Vẫn cần <see cref="UniversalAdditionalCameraData"/>
/// (render post-processing) mới hiện ở Game — tự bật luôn. Ở cấp pipeline:
/// MSAA và render scale riêng cho desktop/mobile.
/// </summary>
[DisallowMultipleComponent]
public sealed class ViewerPostFx : MonoBehaviour
{
    /// <summary>
    /// None adds no Tonemapping override at all, rather than adding a neutral one.
    /// </summary>
    public enum ToneMap { Neutral, ACES, None }
    // ----- Thiết lập rê vào Inspector -----
    [Header("Tonemapping")]
    [SerializeField] ToneMap toneMapping = ToneMap.ACES;
    [Header("Bloom — chỉ nên để nhẹ, đủ làm vùng sáng loé ra")]
    [SerializeField] bool bloom;
    [SerializeField, Range(0, 3)] float bloomThreshold = 1.1f;
    [SerializeField, Range(0, 2)] float bloomIntensity = 0.25f;
    [SerializeField, Range(0, 1)] float bloomScatter = 0.6f;
    [Header("Chỉnh màu")]
    [SerializeField, Range(-2, 2)] float postExposure;
    [SerializeField, Range(-30, 30)] float contrast = 8f;
    [SerializeField, Range(-30, 30)] float saturation = 5f;

    [Header("Vignette — tối nhẹ 4 góc, mắt dồn vào model")]
    [SerializeField] bool vignette = true;
    [SerializeField, Range(0, 1)] float vignetteIntensity = 0.2f;
    [SerializeField, Range(0.01f, 1)] float vignetteSmoothness = 0.4f;

    [Header("Khử răng cưa")]
    [Tooltip("TAA nét nhất khi camera đứng yên nhưng dễ để lại vệt mờ trên model đang chạy animation.")]
    [SerializeField] bool useTemporalAA;
    [SerializeField] int desktopMsaa = 4;
    [SerializeField] int mobileMsaa = 1;

    [Header("Độ phân giải render")]
    [SerializeField, Range(0.5f, 2f)] float desktopRenderScale = 1f;
    [SerializeField, Range(0.5f, 2f)] float mobileRenderScale = 1f;

    // =====================================================================
    static bool IsMobile => Application.isMobilePlatform;

    Volume volume;
    VolumeProfile profile;

    void OnEnable()
    {
        ApplyCamera();
        ApplyPipeline();
        BuildVolume();
    }

    void OnDisable()
    {
        // The runtime volume and profile exist only while the component is enabled, and OnEnable
        // builds them again.
        if (volume != null) Destroy(volume.gameObject);
        if (profile != null) Destroy(profile);
    }

    void OnValidate()
    {
        // Chạy thử đổi thông số realtime trong lúc xem Scene/Game, không cần tắt bật hay build lại.
        if (Application.isPlaying && isActiveAndEnabled && volume != null)
        {
            ApplyCamera();
            ApplyPipeline();
            BuildVolume();
        }
    }

    void ApplyCamera()
    {
        Camera cam = Camera.main;
        if (cam == null) return;
        // HDR keeps values above 1, which the default bloom threshold of 1.1 needs in order to
        // catch anything.
        cam.allowHDR = true;

        // This acts on the camera tagged MainCamera, which need not be the one on this GameObject.
        var data = cam.GetUniversalAdditionalCameraData();
        // Khử răng cưa: TAA là tuỳ chọn thử nghiệm vì chỉ an toàn khi camera và model
        // đứng yên; mặc định dùng SMAA.
        data.renderPostProcessing = true;
        data.antialiasing = useTemporalAA ? AntialiasingMode.TemporalAntiAliasing
                                          : AntialiasingMode.SubpixelMorphologicalAntiAliasing;
        data.antialiasingQuality = AntialiasingQuality.High;
    }

    void ApplyPipeline()
    {
        var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        if (asset == null) return;
        // URP tắt TAA khi MSAA đang bật: chọn TAA thì bỏ MSAA.
        asset.msaaSampleCount = useTemporalAA ? 1 : Mathf.Max(1, IsMobile ? mobileMsaa : desktopMsaa);
        // This writes the active pipeline asset, so it affects every camera that renders with it.
        asset.renderScale = IsMobile ? mobileRenderScale : desktopRenderScale;
    }

    // ---------------------------------------------------------------------
    // Dựng Volume + Profile lúc chạy (tránh phụ thuộc asset tạo tay trong Editor)
    // ---------------------------------------------------------------------
    void BuildVolume()
    {
        // Clearing first means repeated OnValidate calls do not stack volumes or leak profiles.
        if (volume != null) Destroy(volume.gameObject);
        if (profile != null) Destroy(profile);

        profile = ScriptableObject.CreateInstance<VolumeProfile>();

        if (toneMapping != ToneMap.None)
        {
            var tone = profile.Add<Tonemapping>(true);
            tone.mode.value = toneMapping == ToneMap.ACES ? TonemappingMode.ACES : TonemappingMode.Neutral;
        }

        // Bloom is always added. When it is turned off, its intensity is set to 0 so that it does
        // nothing.
        var bl = profile.Add<Bloom>(true);
        bl.threshold.value = bloomThreshold;
        bl.intensity.value = bloom ? bloomIntensity : 0f;
        bl.scatter.value = bloomScatter;
        bl.highQualityFiltering.value = !IsMobile;

        // A zero-intensity MotionBlur overrides any motion blur coming from lower-priority
        // volumes.
        profile.Add<MotionBlur>(true).intensity.value = 0f;

        var color = profile.Add<ColorAdjustments>(true);
        color.postExposure.value = postExposure;
        color.contrast.value = contrast;
        color.saturation.value = saturation;

        if (vignette)
        {
            var vg = profile.Add<Vignette>(true);
            vg.intensity.value = vignetteIntensity;
            vg.smoothness.value = vignetteSmoothness;
        }

        // Không tạo Film Grain: giảm tốc viewer là quyết định riêng vì đổi hiệu năng.

        var go = new GameObject("Viewer Post FX Volume");
        go.transform.SetParent(transform, false);
        // Chỉ là plumbing nội bộ — không lưu vào scene.
        go.hideFlags = HideFlags.DontSave;
        volume = go.AddComponent<Volume>();
        volume.isGlobal = true;
        // Priority 100 lets these overrides win over global volumes with a lower priority.
        volume.priority = 100f;
        volume.profile = profile;
    }
}
