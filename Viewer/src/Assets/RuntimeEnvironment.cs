#nullable disable
using Cysharp.Threading.Tasks;
using System;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Serialization;

/// <summary>
/// HDR environment cho model glTF lúc runtime — Ctrl+R chạy là model có ánh sáng nền.
///
/// Three.js `RGBELoader` + `PMREMGenerator` + `scene.environment` (với `background={false}`):
///   - environment.hdr decode thành texture HDR latlong runtime
///   - Ánh sáng khuếch tán → Environment Lighting intensity (độ sáng tổng thể của model)
///   - Phản xạ HDR        → Reflection Probe (lớp phản chiếu khi nhìn xiên)
///   - Cảnh nền           → Skybox/Panoramic, gán vào RenderSettings.skybox
///   - Mặt trời           → cụm sáng mạnh trong .hdr thành Directional Light (ánh sáng đổ + bóng)
///
/// Ánh sáng = ánh sáng: ambient đi theo HDR đã xoay, reflection probe xoay theo skybox,
/// đèn mặt trời xoay theo. Kéo Rotation là cả 3 theo nhau — không phải ba cái chỉnh riêng.
///
/// Độ sáng chỉnh ĐỘC LẬP với hiển thị skybox:
///   - Ánh sáng khuếch tán = Environment Lighting intensity (RenderSettings.ambientIntensity + DynamicGI.UpdateEnvironment)
///   - Mặt trời           = độ rọi của vùng sáng tách ra (áp trực tiếp lên Light.intensity)
///   - Phản xạ            = Reflection Probe.intensity
///   - Hiển thị skybox    = Camera.clearFlags (tắt → chỉ chiếu sáng)
///
///   ⚠ RenderSettings.ambientIntensity chỉ ăn khi ambient source là
///     "Skybox" (ambientMode = Skybox) — Apply tự đặt.
/// </summary>
public sealed class RuntimeEnvironment : MonoBehaviour
{
    const float SkyboxRotation = 180f; // hằng số trục đứng của Skybox/Panoramic — không liên quan env.hdr của bài học

    [Tooltip("Dùng khi Load On Start, hoặc khi lesson data không có environment.hdr.")]
    [SerializeField] string hdrUrl = "https://cdn.viewer.example/images/env.hdr";
    [Tooltip("Tắt khi ViewerUI lấy env từ Lesson API rồi gọi LoadEnvironment().")]
    [SerializeField] bool loadOnStart = false;

    [Header("Cường độ")]
    [Tooltip("Ánh sáng khuếch tán từ HDR — độ sáng tổng thể của model (three: environmentIntensity).")]
    [FormerlySerializedAs("environmentIntensity")]
    [SerializeField] float diffuseIntensity = 1.2f;
    [Tooltip("Phản xạ HDR trên bề mặt — lớp 'bạc bạc' khi nhìn xiên. Hạ xuống nếu model trông như phủ bạc.")]
    [SerializeField] float reflectionIntensity = 1f;

    [Header("Mặt trời")]
    [Tooltip("Pixel sáng hơn mức này bị kẹp lại (giữ nguyên màu). 0 = không kẹp. Đổi lúc Play sẽ xử lý lại ảnh.")]
    [SerializeField] float maxRadiance = 24f;
    [Tooltip("Phần năng lượng bị kẹp chuyển thành Directional Light theo hướng mặt trời.")]
    [SerializeField] bool sunFromHdr = true;
    [SerializeField, Range(0f, 10f)] float sunIntensityScale = 1f;
    [SerializeField] LightShadows sunShadows = LightShadows.Soft;

    [Header("Hướng")]
    [Tooltip("Xoay HDR quanh trục đứng (độ) — đổi hướng ánh sáng, đèn mặt trời xoay theo. Đổi lúc Play áp ngay.")]
    [SerializeField, Range(0f, 360f)] float rotation = 0f;

    [Header("Hiển thị")]
    [Tooltip("false = giống background={false}: env chỉ chiếu sáng, camera không vẽ skybox.")]
    [SerializeField] bool showAsBackground = false;
    [SerializeField] Camera targetCamera;
    [SerializeField] Shader panoramicShader;

    public bool IsDone { get; private set; }
    public float Rotation
    {
        get => rotation;
        set
        {
            rotation = Mathf.Repeat(value, 360f);
            // Before the first load there is no skybox material or probe. The stored value is
            // applied when Apply runs.
            if (envTexture == null) return;
            ApplyRotation();
            ApplyLighting(); // đèn mặt trời theo skybox — kéo Rotation là ba ánh sáng xoay cùng nhau
        }
    }

    Texture2D envTexture;
    Material skyboxMaterial;
    ReflectionProbe probe;
    Light sunLight;
    SunEstimate sun;
    byte[] hdrBytes;
    CancellationTokenSource loadCts;
    Color? backgroundColor;
    Color defaultBackgroundColor;
    /// <summary>
    /// -1 means nothing has been decoded yet, so the first OnValidate comparison differs from any
    /// real cap.
    /// </summary>
    float processedMaxRadiance = -1f;

    void Reset()
    {
        panoramicShader = Shader.Find("Skybox/Panoramic");
        targetCamera = Camera.main;
    }

    void Awake()
    {
        // Kept so ApplyBackground can restore the scene's own colour after
        // SetBackgroundColor(null).
        if (targetCamera != null) defaultBackgroundColor = targetCamera.backgroundColor;
    }

    void Start()
    {
        if (loadOnStart && !string.IsNullOrEmpty(hdrUrl)) LoadEnvironment(hdrUrl);
    }

    // ── Public ────────────────────────────────────────────
    // Bộ 3 tham số cho dữ liệu bài học: env.hdr, cường độ, góc xoay.
    public void LoadEnvironment(string url, float intensity, float rotationDegrees)
    {
        diffuseIntensity = intensity;
        rotation = Mathf.Repeat(rotationDegrees, 360f); // chỉ đổi giá trị — ProcessAsync áp đèn ở cuối
        LoadEnvironment(string.IsNullOrEmpty(url) ? hdrUrl : url);
    }
    public void SetBackgroundColor(Color? color)
    {
        backgroundColor = color;
        ApplyBackground();
    }
    /// <summary>
    /// Each call cancels the load still running. The token also cancels when this component is
    /// destroyed.
    /// </summary>
    public void LoadEnvironment(string url) => LoadEnvironmentAsync(url, AsyncUtil.Restart(ref loadCts, destroyCancellationToken)).Forget();

    async UniTaskVoid LoadEnvironmentAsync(string url, CancellationToken ct)
    {
        IsDone = false;
        using (var request = UnityWebRequest.Get(url))
        {
            // Only request failures are caught. Cancellation propagates and leaves IsDone false,
            // and the replacing load sets it again.
            try { await request.SendWebRequest().WithCancellation(ct); }
            catch (UnityWebRequestException e)
            {
                Debug.LogError($"Tải env thất bại: {e.Error} ({url})", this);
                IsDone = true;
                return;
            }
            // Raw bytes are kept so a maxRadiance change can be decoded again without downloading.
            hdrBytes = request.downloadHandler.data;
        }
        // Decode + tách mặt trời chạy trên thread pool để không chặn main thread;
        // processedMaxRadiance ghi lại mức kẹp đã dùng để OnValidate biết khi nào phải chạy lại.
        await ProcessAsync(ct);

        IsDone = true;
    }

    async UniTask ProcessAsync(CancellationToken ct)
    {
        byte[] bytes = hdrBytes;
        float cap = maxRadiance; // chụp tại đây — giá trị đổi giữa chừng thì lần sau xử lý lại
        ushort[] halves;
        int width, height;
        SunEstimate found;
        try
        {
            (halves, width, height, found) = await UniTask.RunOnThreadPool(() =>
            {
                var pixels = DecodeRgbe(bytes, cap, out int w, out int hh, out SunEstimate s);
                return (pixels, w, hh, s);
            }, true, ct);
        }
        // Huỷ không phải lỗi đọc file — để OperationCanceledException đi tiếp.
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Debug.LogError($"Đọc file .hdr thất bại: {e.Message}", this);
            return;
        }
        ct.ThrowIfCancellationRequested(); // lần tải mới đã thay lần này — bỏ kết quả decode cũ
        processedMaxRadiance = cap;
        sun = found;
        Apply(halves, width, height);
    }

    // ── Áp texture ───────────────────────────────────────
    //   RGB                                   — giữ nguyên radiance HDR
    //   Wrap u=Repeat, v=Clamp                — y KHÔNG wrap (nối y=0 và y=h-1 là nối hai CỰC)
    //   Filter Bilinear, không mipmap
    void Apply(ushort[] halves, int width, int height)
    {
        // The old texture is destroyed on reload. The skybox material is reused and just gets the
        // new texture.
        if (envTexture != null) Destroy(envTexture);

        envTexture = new Texture2D(width, height, TextureFormat.RGBAHalf, false, linear: true)
        {
            wrapModeU = TextureWrapMode.Repeat,
            wrapModeV = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            name = "RuntimeEnvironment",
        };
        envTexture.SetPixelData(halves, 0);
        // Frees the CPU copy, so the pixels cannot be read back afterwards.
        envTexture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

        if (skyboxMaterial == null)
        {
            skyboxMaterial = new Material(panoramicShader != null ? panoramicShader : Shader.Find("Skybox/Panoramic"));
            skyboxMaterial.EnableKeyword("_MAPPING_LATITUDE_LONGITUDE_LAYOUT");
            skyboxMaterial.SetFloat("_Mapping", 1f);   // 1 = Latitude Longitude Layout
            skyboxMaterial.SetFloat("_ImageType", 0f); // 0 = 360 Degrees
        }
        skyboxMaterial.SetTexture("_MainTex", envTexture);
        skyboxMaterial.SetFloat("_Exposure", 1f);

        // Skybox của scene = material runtime này.
        RenderSettings.skybox = skyboxMaterial;
        RenderSettings.ambientMode = AmbientMode.Skybox; // skybox float → Environment Lighting (three: scene.environment)

        EnsureProbe();
        ApplyRotation();
        ApplyLighting();
        ApplyBackground();

        if (sun.Found)
        {
            float elev = Mathf.Asin(Mathf.Clamp(sun.Direction.y, -1f, 1f)) * Mathf.Rad2Deg;
            Debug.Log($"[Env] Tách mặt trời: cao {elev:F0}°, độ rọi {sun.Irradiance:F1}, pixel sáng nhất {sun.Peak:F1}.", this);
        }
        else if (maxRadiance > 0f)
        {
            Debug.Log($"[Env] Phần sáng hơn {maxRadiance} quá ít để thành đèn (pixel sáng nhất {sun.Peak:F1}) — HDR này không có mặt trời rõ. " +
                      $"Muốn tách vùng sáng nhất thành đèn thì hạ maxRadiance xuống khoảng {sun.Peak * 0.25f:F1}.", this);
        }
    }

    /// <summary>Xoay skybox (Skybox/Panoramic._Rotation) rồi render lại probe.
    /// Hằng 180 = trục gốc của Skybox/Panoramic; slider luôn là offset từ đó, không phải giá trị thô của shader.</summary>
    void ApplyRotation()
    {
        skyboxMaterial.SetFloat("_Rotation", SkyboxRotation + rotation);
        // Needs probe and skyboxMaterial. Apply creates both before calling this, and OnValidate
        // only calls it once envTexture exists.
        probe.RenderProbe(); // probe chỉ vẽ lại khi được gọi — mỗi lần xoay vẽ lại thủ công
    }

    /// <summary>Hướng tới mặt trời sau khi xoay env — khớp skybox đã xoay.</summary>
    Vector3 SunDirectionWorld =>
        Quaternion.Euler(0f, -rotation, 0f) * sun.Direction;

    /// <summary>Ánh sáng. Skybox (ambient + reflection) và đèn mặt trời RIÊNG BIỆT —
    /// cùng một HDR, bật/tắt "Ánh sáng từ mặt trời" sẽ không đổi ánh sáng môi trường xung quanh.</summary>
    void ApplyLighting()
    {
        RenderSettings.ambientIntensity = diffuseIntensity;
        // Without this the ambient lighting keeps its old skybox and intensity.
        DynamicGI.UpdateEnvironment();
        if (probe != null) probe.intensity = reflectionIntensity;
        ApplySun();
    }

    void ApplySun()
    {
        if (!sunFromHdr || !sun.Found)
        {
            if (sunLight != null) sunLight.enabled = false;
            return;
        }

        if (sunLight == null)
        {
            var go = new GameObject("HDR Sun");
            go.transform.SetParent(transform, false);
            sunLight = go.AddComponent<Light>();
            sunLight.type = LightType.Directional;
        }

        sunLight.enabled = true;
        sunLight.shadows = sunShadows;

        // three: sunLight.position.copy(sunDirection).multiplyScalar(10) — chiếu theo -L
        Vector3 dir = -SunDirectionWorld;
        // LookRotation degenerates when dir is parallel to up, so near-vertical suns use forward
        // as up.
        Vector3 up = Mathf.Abs(dir.y) > 0.99f ? Vector3.forward : Vector3.up;
        sunLight.transform.rotation = Quaternion.LookRotation(dir, up);

        sunLight.color = sun.Color.gamma;            // màu HDR là linear, Light.color mặc định Gamma
        // Example: irradiance 31.4 with diffuse 1.2 and scale 1 gives an intensity of about 12.
        // diffuseIntensity scales the sun too, so both brighten together.
        sunLight.intensity = sun.Irradiance / Mathf.PI * diffuseIntensity * sunIntensityScale;
    }

    /// <summary>Reflection Probe realtime HDR — phản chiếu env lên bề mặt vật thể.
    /// Chỉ render lại khi script gọi RenderProbe (ApplyRotation).</summary>
    void EnsureProbe()
    {
        // This is a global quality setting, not per-probe.
        QualitySettings.realtimeReflectionProbes = true; // probe Realtime mà setting này tắt thì không bao giờ render
        if (probe != null) return; // đã có probe thì thôi
        probe = gameObject.AddComponent<ReflectionProbe>();
        probe.mode = ReflectionProbeMode.Realtime;
        probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting; // render khi ApplyRotation gọi RenderProbe
        probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.NoTimeSlicing; // cả lúc xoay (RenderProbe thủ công ở ApplyRotation) không bị trễ 1-2 frame
        probe.clearFlags = ReflectionProbeClearFlags.Skybox;
        probe.cullingMask = 0;                        // chỉ vẽ skybox, không vẽ object nào
        // The large box puts every object in the scene inside this probe's influence volume.
        probe.size = Vector3.one * 10000f;
        probe.boxProjection = false;                  // env ở vô cực
        probe.resolution = 256;
        probe.hdr = true;
    }

    void ApplyBackground()
    {
        if (targetCamera == null) return;

        // An explicit colour wins over showAsBackground.
        if (backgroundColor is Color color)
        {
            targetCamera.clearFlags = CameraClearFlags.SolidColor;
            targetCamera.backgroundColor = color;
            return;
        }

        targetCamera.clearFlags = showAsBackground ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
        targetCamera.backgroundColor = defaultBackgroundColor;
    }

    // ── Inspector ────────────────────────────────────────
    void OnValidate()
    {
        // Acts only in Play mode and after at least one successful load.
        if (!Application.isPlaying || envTexture == null) return;
        ApplyBackground();
        ApplyRotation();
        // Decodes again only when the cap changed. The return skips ApplyLighting because Apply
        // calls it after decoding.
        if (hdrBytes != null && !Mathf.Approximately(maxRadiance, processedMaxRadiance))
        {
            // Shares loadCts with downloads, so this also cancels a download still in flight.
            ProcessAsync(AsyncUtil.Restart(ref loadCts, destroyCancellationToken)).Forget();
            return;
        }
        ApplyLighting();
    }

    // ── Giải mã Radiance .hdr → half-float RGBA ──────────
    // Radiance HDR là scanline RLE theo 4 kênh đã chuyển vị: R R R …, rồi G, B, E.
    // Hàng đầu của file ghi vào hàng cuối của texture.
    static ushort[] DecodeRgbe(byte[] data, float cap, out int width, out int height, out SunEstimate sun)
    {
        int pos = 0;
        string ReadLine()
        {
            var sb = new StringBuilder();
            while (pos < data.Length && data[pos] != '\n') sb.Append((char)data[pos++]);
            // Skips the '\n'. At the end of data, what was read so far is returned.
            pos++;
            return sb.ToString();
        }

        if (!ReadLine().StartsWith("#?")) throw new Exception("Không phải file Radiance HDR.");
        string line;
        // The header ends at the first empty line. A missing FORMAT line is accepted.
        while ((line = ReadLine()).Length > 0)
            if (line.StartsWith("FORMAT=") && line != "FORMAT=32-bit_rle_rgbe") throw new Exception("Chưa hỗ trợ " + line + ".");

        // Dòng độ phân giải: "-Y <cao> +X <rộng>"
        var dims = ReadLine().Split(' ', StringSplitOptions.None);
        // The split uses single spaces, so doubled spaces make extra entries and fail this check.
        if (dims.Length != 4 || dims[0] != "-Y" || dims[2] != "+X") throw new Exception("Chưa hỗ trợ hướng ảnh này.");
        if (!int.TryParse(dims[1], out height) || !int.TryParse(dims[3], out width) || width <= 0 || height <= 0)
            throw new Exception("Độ phân giải không hợp lệ.");

        // Mỗi hàng tốn ít nhất: RLE mới = 4 byte đầu + mỗi kênh một cặp (mã, giá trị) cho tối đa 127 pixel; không RLE = 4 byte/pixel.
        long minRowBytes = width >= 8 && width < 0x8000 ? 4L + 8L * ((width + 126) / 127) : 4L * width;
        // Rejects oversized or truncated input before any large allocation.
        if ((long)width * height * 4 > int.MaxValue || height * minRowBytes > data.Length - pos)
            throw new Exception("Kích thước ảnh không khớp dữ liệu.");

        var exp2 = new float[256];             // E → 2^(E-136); E = 0 giữ 0 — tra bảng, không tính lũy thừa theo pixel
        // Example: E = 129 gives 2^-7, so a mantissa of 128 decodes to 1.0.
        for (int i = 1; i < 256; i++) exp2[i] = MathF.Pow(2f, i - 136); // = ldexp(1, E-(128+8))

        var halves = new ushort[width * height * 4];
        var scanline = new byte[width * 4]; // RGBE xen kẽ theo pixel (x*4+c)
        double sx = 0, sy = 0, sz = 0, cx = 0, cy = 0, cz = 0; // hướng (s) và màu (c) của phần năng lượng bị kẹp — chuyển thành ánh sáng mặt trời
        float peak = 0f;                                       // pixel sáng nhất thô — chẩn đoán lý do không tách được mặt trời
        // Pixel area at the equator. Example: 1024x512 gives (2π/1024)(π/512) ≈ 3.77e-5 sr.
        float dTheta = 2f * MathF.PI / width * (MathF.PI / height);
        // Hướng pixel xoay thêm sunYaw quanh trục đứng.
        const float sunYaw = MathF.PI;
        float sunCos = MathF.Cos(sunYaw), sunSin = MathF.Sin(sunYaw);

        for (int y = 0; y < height; y++)
        {
            // Scanline RLE mới: 2 2 + độ rộng, rồi từng kênh RLE riêng.
            if (width >= 8 && width < 0x8000 && data[pos] == 2 && data[pos + 1] == 2 && (data[pos + 2] & 0x80) == 0)
            {
                if (((data[pos + 2] << 8) | data[pos + 3]) != width) throw new Exception("Scanline sai độ rộng.");
                pos += 4;

                for (int c = 0; c < 4; c++)
                {
                    int x = 0;
                    while (x < width)
                    {
                        int code = data[pos++];
                        if (code > 128)
                        {
                            // A code above 128 repeats the next byte code-128 times. Otherwise
                            // code literal bytes follow. A zero literal is rejected so every step
                            // advances x.
                            int count = code - 128;
                            if (count > width - x) throw new Exception("Scanline RLE vượt độ rộng.");
                            byte value = data[pos++];
                            for (int i = count; i > 0; i--) scanline[x++ * 4 + c] = value;
                        }
                        else
                        {
                            if (code == 0 || code > width - x) throw new Exception("Scanline RLE vượt độ rộng.");
                            for (int i = code; i > 0; i--) scanline[x++ * 4 + c] = data[pos++];
                        }
                    }
                }
            }
            else
            {
                // Scanline không RLE: đọc thẳng RGBE thô
                System.Buffer.BlockCopy(data, pos, scanline, 0, scanline.Length);
                pos += scanline.Length;
            }

            // Angle from the top pole at the row centre. Row 0 is near the top, where rowCos ≈ 1
            // points up.
            float rowSin = MathF.Sin((y + 0.5f) / height * MathF.PI);
            float rowCos = MathF.Cos((y + 0.5f) / height * MathF.PI);
            float pixelSolidAngle = dTheta * rowSin; // diện tích lưới latlong cầu đơn vị
            // Flips vertically, because texture row 0 is the bottom.
            int rowStart = (height - 1 - y) * width * 4;

            for (int x = 0; x < width; x++)
            {
                int p = x * 4;
                float scale = exp2[scanline[p + 3]];
                float r = scanline[p] * scale;
                float g = scanline[p + 1] * scale;
                float b = scanline[p + 2] * scale;

                float peakAt = MathF.Max(r, MathF.Max(g, b));
                peak = MathF.Max(peak, peakAt);
                // A cap of 0 turns off both clamping and sun extraction.
                if (cap > 0f && peakAt > cap)
                {
                    // Example: (48, 24, 12) with cap 24 gives k = 0.5, keeps (24, 12, 6), and
                    // moves (24, 12, 6) into the sun.
                    float k = cap / peakAt;            // scale chung giữ nguyên tỉ lệ R:G:B → giữ tông màu của vùng sáng nhất
                    float er = r * (1f - k), eg = g * (1f - k), eb = b * (1f - k);
                    cx += er * pixelSolidAngle; cy += eg * pixelSolidAngle; cz += eb * pixelSolidAngle; // tổng phần bị kẹp = màu mặt trời

                    // Hướng tới pixel (y hướng lên), xoay theo sunYaw.
                    float yaw = (0.5f - (x + 0.5f) / width) * 2f * MathF.PI;
                    float localX = rowSin * MathF.Cos(yaw), localZ = rowSin * MathF.Sin(yaw);
                    float dx = sunCos * localX - sunSin * localZ;
                    float dz = sunSin * localX + sunCos * localZ;
                    // Trọng số = độ chói phần bị kẹp × góc khối của pixel.
                    float weight = (0.2126f * er + 0.7152f * eg + 0.0722f * eb) * pixelSolidAngle;
                    sx += dx * weight;
                    sy += rowCos * weight;
                    sz += dz * weight;

                    r *= k; g *= k; b *= k;
                }

                int h = rowStart + p;
                halves[h] = ToHalf(r);
                halves[h + 1] = ToHalf(g);
                halves[h + 2] = ToHalf(b);
                halves[h + 3] = ToHalf(1f);
            }
        }

        sun = default;
        sun.Peak = peak;
        // Dividing by the largest channel gives the colour a peak channel of 1, with brightness in
        // Irradiance.
        double irradiance = System.Math.Max(cx, System.Math.Max(cy, cz));
        double len = System.Math.Sqrt(sx * sx + sy * sy + sz * sz);
        // No sun when too little energy was clipped, or when clipped directions cancel each other
        // out.
        if (irradiance > 1e-2 && len > 1e-9)
        {
            sun.Found = true;
            sun.Direction = new Vector3((float)(sx / len), (float)(sy / len), (float)(sz / len));
            sun.Color = new Color((float)(cx / irradiance), (float)(cy / irradiance), (float)(cz / irradiance));
            sun.Irradiance = (float)irradiance;
        }
        return halves;
    }

    // Thu hẹp float32 → half (IEEE 754 binary16), cắt bớt mantissa
    static ushort ToHalf(float value)
    {
        int f = BitConverter.SingleToInt32Bits(value);
        // Rebiases the exponent from float (127) to half (15).
        int exp = ((f >> 23) & 0xFF) - 127 + 15;
        int mant = f & 0x7FFFFF;
        if (exp <= 0)
        {
            // Values below the smallest subnormal become 0. The mantissa is truncated, never
            // rounded.
            if (exp < -10) return 0;
            // Example: exp 0 shifts the mantissa, with its implicit bit, right by 14.
            return (ushort)((mant | 0x800000) >> (14 - exp)); // dưới-chuẩn
        }
        // Inf and NaN inputs land here too. The sign bit is never carried, and the callers here
        // pass only non-negative values.
        if (exp >= 0x1F) return 0x7BFF;              // kẹp về half lớn nhất (65504) thay vì INF
        return (ushort)((exp << 10) | (mant >> 13));
    }

    void OnDestroy()
    {
        AsyncUtil.Cancel(ref loadCts);
        // The probe and sun light are components or children of this object and go with it. The
        // texture and material are created in code and are destroyed explicitly.
        if (envTexture != null) Destroy(envTexture);
        if (skyboxMaterial != null) Destroy(skyboxMaterial);
    }

    struct SunEstimate
    {
        /// <summary>
        /// Peak is filled even when Found is false. The other fields are set only when a sun is
        /// found.
        /// </summary>
        public bool Found;
        public Vector3 Direction;
        public Color Color;
        public float Irradiance;
        public float Peak;
    }
}
