/*
 * Creates and owns a space's decorative items under this transform and handles pointer clicks and
 * hover on them. Load restarts the load token, clears the previous items and creates each item by
 * type. Icon-type hotspots are added as images, and image and material downloads start in the
 * background, with pendingImages counting them for IsDone. Each frame, Update follows a press from
 * down to release and passes it to ClickGesture. A click raycasts for a video, an image or a
 * DecorInteractive: videos toggle, images raise FocusRequested, and anything else becomes
 * Selected. The mouse hover and the selection share one DecorOutline, with the hover shown first.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

#nullable enable

/// <summary>
/// Container chứa các vật phẩm trang trí (model 3D, ảnh, video, chữ, material) của một space.
/// </summary>
public sealed class SpaceDecor : MonoBehaviour
{
    /// <summary>
    /// Each Load call replaces it, and the token it yields goes to every background load that call
    /// starts; OnDestroy cancels it.
    /// </summary>
    private CancellationTokenSource? loadCts;
    /// <summary>
    /// Rises at the start of each background load and drops in its finally block, so it returns to
    /// zero after success, cancellation or failure.
    /// </summary>
    private int pendingImages;

    /// <summary>Có cho tương tác (click để bật/tắt) hay không.</summary>
    public bool Interactable { get; set; } = true;

    /// <summary>True khi mọi vật phẩm (kể cả ảnh đang tải nền) đã load xong.</summary>
    public bool IsDone => pendingImages == 0 && models.TrueForAll(m => m.IsDone) && videos.TrueForAll(v => v.IsDone);

    /// <summary>
    /// Write-only, and it reaches only models that already exist; models created later get the
    /// quality passed to Load.
    /// </summary>
    public GltfLod.LodQuality LodQuality
    {
        set
        {
            foreach (var model in models) model.LodQuality = value;
        }
    }

    /// <summary>
    /// Write-only: it pauses the animations of models that have them and freezes every current
    /// video.
    /// </summary>
    public bool Paused
    {
        set
        {
            foreach (var model in models)
                if (model.Animations != null) model.Animations.Paused = value;
            foreach (var video in videos) video.Frozen = value;
        }
    }

    /// <summary>Vật đang được trỏ (raycast mỗi khung) và vật được chọn sau click.</summary>
    public MonoBehaviour Hovered { get; private set; }
    /// <summary>
    /// Images never land here, because Click sends them to FocusRequested and clears the selection
    /// instead.
    /// </summary>
    public MonoBehaviour Selected { get; private set; }
    public event System.Action<MonoBehaviour> SelectionChanged;
    public event System.Action<DecorImage> FocusRequested;
    private readonly List<RuntimeModelLoader> models = new List<RuntimeModelLoader>();
    private readonly List<DecorImage> images = new List<DecorImage>();
    private readonly List<DecorVideo> videos = new List<DecorVideo>();
    private readonly List<GameObject> texts = new List<GameObject>();
    private readonly List<Texture2D> textures = new List<Texture2D>();
    /// <summary>
    /// Count of created models carrying DecorInteractive; Update uses it only to decide whether to
    /// process input.
    /// </summary>
    private int interactives;
    /// <summary>
    /// Taken lazily from Camera.main in TryPick and then cached.
    /// </summary>
    private Camera? viewCamera;
    /// <summary>
    /// Added on first need and kept afterwards, with its Target set to null rather than the
    /// component being removed.
    /// </summary>
    private DecorOutline? outline;
    private bool pointerDown;
    private bool pointerBlocked;
    private Vector2 pressPosition;
    private float pressTime;
    /// <summary>
    /// Largest distance from the press position seen during the current press.
    /// </summary>
    private float dragDistance;

    /// <summary>Có nên bỏ qua click ở điểm này vì đang chạm UI thay vì không gian 3D. Gán từ ngoài.</summary>
    public System.Func<Vector2, bool>? IsPointerOverUI { get; set; }

    // MARK: - Tương tác

    private void Update()
    {
        var pointer = UnityEngine.InputSystem.Pointer.current;
        var hasInteractive = videos.Count > 0 || interactives > 0 || images.Count > 0;
        // Disabled or empty content drops hover and any press in progress, so that press never
        // yields a click.
        if (!Interactable || !hasInteractive || pointer == null) { SetHovered(null); pointerDown = false; return; }

        var screenPosition = pointer.position.ReadValue();
        var pressed = pointer.press.isPressed;
        // Hover is frozen while pressed, so the outline stays put during a drag.
        if (!pressed) UpdateHover(pointer, screenPosition);
        if (pressed && !pointerDown)
        {
            pointerDown = true;
            // The UI check happens once at press start, so a press that begins over UI never
            // clicks, even if released over the scene.
            pointerBlocked = IsPointerOverUI?.Invoke(screenPosition) == true;
            pressPosition = screenPosition;
            pressTime = Time.unscaledTime;
            dragDistance = 0f;
        }
        else if (pressed) dragDistance = Mathf.Max(dragDistance, Vector2.Distance(screenPosition, pressPosition));
        else if (pointerDown)
        {
            pointerDown = false;
            // The click test uses the maximum drag and unscaled elapsed time, and Click raycasts
            // at the release position.
            if (!pointerBlocked && ClickGesture.IsClick(dragDistance, Time.unscaledTime - pressTime)) Click(screenPosition);
        }
    }

    /// <summary>
    /// Uses the same raycast and classification as Click but skips the UI check and the content
    /// check Update makes.
    /// </summary>
    public bool IsClickableAt(Vector2 position)
    {
        return Interactable && TryPick(position, out var hit) && Clickable(hit.collider) != null;
    }

    /// <summary>
    /// Raises SelectionChanged(null) only if something was selected.
    /// </summary>
    public void ClearSelection()
    {
        Select(null);
    }

    /// <summary>Raycast vào tọa độ pointer; click vào video thì bật/tắt phát, click vào ảnh thì yêu cầu focus.</summary>
    private void Click(Vector2 position)
    {
        MonoBehaviour item = null;
        if (TryPick(position, out var hit)) item = Clickable(hit.collider);
        // A toggled video also falls through to Select below, so it becomes the selection.
        if (item is DecorVideo video) video.Toggle();
        if (item is DecorImage image) { Select(null); FocusRequested?.Invoke(image); return; }
        // A miss reaches here with null and clears the selection.
        Select(item);
    }

    /// <summary>
    /// Checks a video, then an image on the hit collider itself, then a DecorInteractive on it or
    /// any parent; it returns null when none is found.
    /// </summary>
    private static MonoBehaviour Clickable(Collider collider)
    {
        if (collider.TryGetComponent<DecorVideo>(out var video)) return video;
        if (collider.TryGetComponent<DecorImage>(out var image)) return image;
        return collider.GetComponentInParent<DecorInteractive>();
    }

    /// <summary>
    /// Subscribed in Load so that starting one video pauses all the others.
    /// </summary>
    private void OnVideoStarted(DecorVideo started)
    {
        foreach (var video in videos)
            if (video != started) video.Pause();
    }

    /// <summary>Đổi vật được chọn, cập nhật outline và báo qua SelectionChanged.</summary>
    private void Select(MonoBehaviour? item)
    {
        // Only the null-to-null case short-circuits; any other call updates the outline and raises
        // the event.
        if (item == null && Selected == null) return;
        Selected = item;
        UpdateOutline();
        SelectionChanged?.Invoke(item);
    }

    /// <summary>Hover chỉ chạy bằng mouse; pointer khác thì luôn null.</summary>
    private void UpdateHover(UnityEngine.InputSystem.Pointer pointer, Vector2 position)
    {
        // Hover needs a mouse, a focused window, no UI under the pointer and a hit; images are
        // excluded, so they never get a hover outline.
        MonoBehaviour item = null;
        if (pointer is UnityEngine.InputSystem.Mouse && Application.isFocused
            && (IsPointerOverUI == null || !IsPointerOverUI(position)) && TryPick(position, out var hit))
        {
            item = Clickable(hit.collider);
            if (item is DecorImage) item = null;
        }
        SetHovered(item);
    }

    private void SetHovered(MonoBehaviour? item)
    {
        if (item == Hovered) return;
        Hovered = item;
        UpdateOutline();
    }

    private void UpdateOutline()
    {
        var target = Hovered ?? Selected;       // ưu tiên đang trỏ tạm; con trỏ rời đi trả về outline lựa chọn
        // The outline component is not created until something needs outlining.
        if (outline == null)
        {
            if (target == null) return;
            outline = gameObject.AddComponent<DecorOutline>();
        }
        outline!.Target = target != null ? target!.gameObject : null;
    }

    private bool TryPick(Vector2 position, out RaycastHit hit)
    {
        // Returns false when no main camera exists. Otherwise it casts an unlimited-length ray on
        // the default layers, trigger colliders included, and reports the nearest hit.
        hit = default;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;
        var ray = viewCamera!.ScreenPointToRay(position);
        return Physics.Raycast(ray, out hit, float.PositiveInfinity, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
    }

    // MARK: - Tải

    /// <summary>
    /// Dựng toàn bộ vật phẩm; trả về ngay, ảnh và material tải nền.
    /// </summary>
    public void Load(List<SpaceDecorDto>? items, List<SpaceHotspotDto>? hotspots, GameObject? spaceModel, GltfLod.LodQuality quality, bool fast)
    {
        // The token is restarted before Clear, so background loads from the previous call see
        // cancellation while their objects are destroyed.
        var ct = AsyncUtil.Restart(ref loadCts, destroyCancellationToken);
        Clear();
        var materialCount = 0;
        var hiddenCount = 0;
        // A null list counts as empty, and null entries are skipped.
        foreach (var item in items ?? new List<SpaceDecorDto>())
        {
            if (item == null) continue;
            // A missing type becomes -1, which no case matches, so it is counted as skipped.
            switch ((DecorCategory?)item.Type ?? (DecorCategory)(-1))
            {
                case DecorCategory.Model3D:
                    var model = DecorModel.Create(item, DecorConfig.Read(item.ConfixExpanded), transform, quality, fast);
                    if (model == null) break;
                    models.Add(model);
                    if (model.TryGetComponent<DecorInteractive>(out _)) interactives++;
                    break;
                case DecorCategory.Image:
                    var image = DecorImage.Create(item, transform);
                    if (image == null) break;
                    images.Add(image);
                    // Started without awaiting; failures are caught and logged inside
                    // LoadImageAsync.
                    LoadImageAsync(image, ct).Forget();
                    break;
                case DecorCategory.Video:
                    var video = DecorVideo.Create(item, transform);
                    if (video == null) break;
                    video.PlaybackStarted += OnVideoStarted;
                    videos.Add(video);
                    break;
                case DecorCategory.Text:
                    var floatingText = DecorText.Create(item, DecorConfig.Read(item.ConfixExpanded), transform);
                    if (floatingText != null) texts.Add(floatingText);
                    break;
                case DecorCategory.Materials:
                    var settings = DecorConfig.Read(item.ConfixExpanded);
                    // A material decor is applied only when its config type is Image and it names
                    // a material; any other material decor is counted as skipped. It is not kept
                    // in any item list.
                    if (settings?.TypeDecor == DecorConfig.Image && settings.Materials is { Length: > 0 } materialName)
                    {
                        materialCount++;
                        ApplyMaterialAsync(item, materialName, spaceModel, ct).Forget();
                        break;
                    }
                    hiddenCount++;
                    break;
                default:
                    hiddenCount++;
                    break;
            }
        }
        // Captured before icons are appended, so the log reports images and icons apart. The icons
        // share the images list, so clicking one raises FocusRequested like any image.
        var imageCount = images.Count;
        var iconCount = 0;
        foreach (var hotspot in hotspots ?? new List<SpaceHotspotDto>())
        {
            if (hotspot == null) continue;
            // Hotspots of any type other than Icon are counted as skipped.
            if ((HotspotType?)hotspot.Type != HotspotType.Icon) { hiddenCount++; continue; }
            var icon = DecorIconMove.Create(hotspot, transform);
            if (icon == null) continue;
            iconCount++;
            images.Add(icon);
            LoadImageAsync(icon, ct).Forget();
        }
        UnityEngine.Debug.Log($"[Decor] {models.Count} model ({interactives} tương tác được), {imageCount} ảnh, {videos.Count} video, {texts.Count} text, " +
                  $"{materialCount} ảnh gắn material, {iconCount} hotspot icon, bỏ qua {hiddenCount} decor chưa hỗ trợ.", this);
    }

    /// <summary>
    /// Cancellation is silent, while other errors are logged as warnings and leave the item in
    /// place; the finally block keeps IsDone accurate either way.
    /// </summary>
    private async UniTaskVoid LoadImageAsync(DecorImage image, CancellationToken ct)
    {
        pendingImages++;
        try { await image.LoadAsync(ct); }
        catch (System.OperationCanceledException) { }
        catch (System.Exception exception) { UnityEngine.Debug.LogWarning($"[Decor] Bỏ qua {image.name}: {exception.Message}", this); }
        finally { pendingImages--; }
    }

    /// <summary>Tải ảnh rồi gán làm material lên model của space; giữ texture để hủy khi Clear.</summary>
    private async UniTaskVoid ApplyMaterialAsync(SpaceDecorDto item, string materialName, GameObject? spaceModel, CancellationToken ct)
    {
        pendingImages++;
        // The texture is recorded only after success, so Clear can destroy it later.
        try { textures.Add(await DecorMaterial.ApplyAsync(item, materialName, spaceModel, ct)); }
        catch (System.OperationCanceledException) { }
        catch (System.Exception exception) { UnityEngine.Debug.LogWarning($"[Decor] Bỏ qua decor material {item.Id}: {exception.Message}", this); }
        finally { pendingImages--; }
    }

    /// <summary>Hủy toàn bộ vật phẩm đã dựng và texture đã tạo.</summary>
    private void Clear()
    {
        // Hover and selection are reset first so the outline and listeners drop their references
        // before the objects go. The null checks skip items Unity has already destroyed.
        SetHovered(null);
        ClearSelection();
        foreach (var model in models) if (model != null) Destroy(model.gameObject);
        models.Clear();
        interactives = 0;
        foreach (var image in images) if (image != null) Destroy(image.gameObject);
        images.Clear();
        foreach (var video in videos) if (video != null) Destroy(video.gameObject);
        videos.Clear();
        foreach (var text in texts) if (text != null) Destroy(text);
        texts.Clear();
        foreach (var texture in textures) if (texture != null) Destroy(texture);
        textures.Clear();
    }

    private void OnDestroy()
    {
        // Cancels the background loads before Clear destroys what they would write to.
        AsyncUtil.Cancel(ref loadCts);
        Clear();
    }
}
