/*
 * Runs the viewer's start screen, lesson loading and toolbar. Start picks a project id or waits
 * for one, and LoadSpaceAsync fetches the space and hands it to ApplySpace. ApplySpace checks the
 * space, sets up the walk or orbit camera, and starts the environment and model loads. Until the
 * user starts, Update polls UpdateLoading each frame: once the model is built it loads decor and
 * places the walk camera, then enables the start button. Shared flags tie the async load to this
 * polling, and camera freeze states are saved before a hold or video modal and restored after it.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Màn chờ, nút "Bắt đầu" và toolbar của viewer.
/// Sau khi tải model thì tải decor và (nếu đi bộ) đặt camera; toolbar chỉ
/// dùng được khi đã bấm bắt đầu.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public sealed class ViewerUI : MonoBehaviour
{
    /// <summary>Loại project mà viewer hỗ trợ.</summary>
    private const int SupportedSpaceType = 4;

    /// <summary>Độ cao mắt mặc định khi space không cấu hình.</summary>
    private const float DefaultCameraHeight = 1.6f;

    /// <summary>Khoảng cách từ đầu con trỏ tới mép dưới tooltip (theo pixel UI).</summary>
    private const float HintOffset = 18f;

    /// <summary>Quá số giây này mà camera chưa dừng thì vẫn hiện thanh thao tác.</summary>
    private const float FocusTimeout = 2.5f;

    /// <summary>
    /// Darkness of the edge shade at the screen edge, fading to zero. Rows is the band count: 12
    /// rows make 26 vertices and 72 indices in DrawEdgeShade.
    /// </summary>
    private const float EdgeShadeAlpha = 0.6f;
    private const int EdgeShadeRows = 12;

    /// <summary>
    /// Start overwrites this with a requested id, and sets it to 0 while waiting. OnDeepLink
    /// compares incoming ids against it.
    /// </summary>
    [Header("Bài học")]
    [Tooltip("Id project mặc định khi không mở bằng deep link hay --lesson.")]
    [SerializeField] private int projectId = 4961;
    /// <summary>
    /// Optional. Code that uses it checks for null first, and its ViewCamera is preferred over
    /// Camera.main for annotations and the action bar.
    /// </summary>
    [SerializeField] private ViewerOrbitCamera orbitCamera;

    [Tooltip("Để trống thì lấy ViewerWalkCamera gắn cùng camera với Orbit Camera.")]
    [SerializeField] private ViewerWalkCamera walkCamera;

    [Header("Màn chờ")]
    [SerializeField] private RuntimeModelLoader modelLoader;
    [SerializeField] private RuntimeEnvironment environment;

    [Tooltip("Môi trường (HDR) tải quá thời gian này thì vẫn cho vào. Model thì luôn chờ tải xong.")]
    [SerializeField] private float loadTimeout = 20f;

    /// <summary>
    /// Null until ApplySpace accepts a space. UpdateLoading, EnterViewer and the toolbar actions
    /// rely on it being set.
    /// </summary>
    private SpaceViewDto space;
    private bool walkMode;
    /// <summary>
    /// When true, the start button acts as a retry button (see OnStartClicked).
    /// </summary>
    private bool loadFailed;
    /// <summary>
    /// The button's original label, captured in OnEnable so LoadSpaceAsync can restore it after
    /// Fail changed it to the retry text.
    /// </summary>
    private string startButtonText;

    private UIDocument document;
    private VisualElement root;
    private VisualElement startOverlay;
    private VisualElement startProgressBar;
    private Button startButton;
    private Label startStatus;
    /// <summary>
    /// Loading state reset by ApplySpace. followUpStarted makes decor loading and walk entry run
    /// once per load, and walkDone becomes true at once in orbit mode.
    /// </summary>
    private float loadTime;
    private bool loadReady;
    private bool started;
    private bool followUpStarted;
    private bool walkDone;

    private SpaceDecor decor;
    private DrawingLayer drawing;
    private SettingsDrawer settings;
    private WalkJoystick joystick;
    private UpdateDialog updateDialog;
    private ConfirmDialog confirmDialog;
    private QuizView quiz;
    private VideoView video;
    private AnnotationLayer annotations;

    private Label decorHint;
    private DecorActionBar decorActions;
    private DecorVideoModal decorVideoModal;
    private DecorHoldHud holdHud;
    private DecorHolder holder;
    /// <summary>
    /// Decor item whose action bar waits until the camera finishes moving to it. focusStart is when
    /// that wait began, for FocusTimeout.
    /// </summary>
    private MonoBehaviour focusing;
    /// <summary>
    /// Separate snapshots for the video modal lock and the hold lock, so each can restore its own
    /// saved state.
    /// </summary>
    private bool walkFrozenBeforeModal;
    private bool walkFrozenBeforeHold;
    private bool orbitEnabledBeforeHold;
    private float focusStart;

    private void OnEnable()
    {
        document = GetComponent<UIDocument>();
        if (walkCamera == null && orbitCamera != null)
        {
            walkCamera = orbitCamera.GetComponent<ViewerWalkCamera>();
        }

        root = document.rootVisualElement;
        // Empty areas of the root pass clicks through to the scene. IsPointerOverUI depends on
        // this to tell real UI from background.
        root.pickingMode = PickingMode.Ignore;
        // Both shades are drawn by a custom mesh callback instead of a background image.
        root.Q("topShade").generateVisualContent =
            ctx => DrawEdgeShade(ctx, true);
        root.Q("bottomShade").generateVisualContent =
            ctx => DrawEdgeShade(ctx, false);
        startOverlay = root.Q("startOverlay");
        startProgressBar = root.Q("startProgressBar");
        startButton = root.Q<Button>("startButton");
        startStatus = root.Q<Label>("startStatus");
        decorHint = root.Q<Label>("decorHint");
        // These null guards create the helpers and their event subscriptions once, even if the
        // component is enabled again.
        if (decorActions == null)
        {
            decorActions = new DecorActionBar(root);
            decorVideoModal = new DecorVideoModal(root);
            decorActions.FullscreenRequested += decorVideoModal.Open;
            decorActions.PickUpRequested += PickUp;
            decorVideoModal.OpenChanged += OnVideoModalChanged;
            holdHud = new DecorHoldHud(root);
            holdHud.ReleaseRequested += ReleaseHeld;
        }
        // Clears both titles until ApplySpace supplies the space label.
        SetTitle("");

        startButtonText = startButton.text;
        // Stays disabled until UpdateLoading marks the load ready or Fail turns it into a retry
        // button.
        startButton.SetEnabled(false);
        startButton.clicked += OnStartClicked;

        if (settings == null)
        {
            settings = new SettingsDrawer(root, document.panelSettings);
            settings.QualityChanged += OnLodQualityChanged;
        }
        if (drawing == null)
        {
            drawing = new DrawingLayer(root);
            drawing.CloseRequested += ExitDrawMode;
            drawing.PenChanged += SetSceneFrozen;

            Button drawButton = root.Q<Button>("drawButton");
            LineIcon pencil = new LineIcon(LineIcon.Shape.Pencil);
            pencil.AddToClassList("toolbar-line-icon");
            drawButton.Add(pencil);
            drawButton.clicked += EnterDrawMode;
        }
        if (joystick == null)
        {
            joystick = new WalkJoystick(root);
        }
        if (confirmDialog == null)
        {
            confirmDialog = new ConfirmDialog(root);
            root.Q<Button>("backButton").clicked += ConfirmLeaveLesson;
            root.Q<Button>("menuButton").clicked += ConfirmLeaveLesson;
            root.Q<Button>("startBackButton").clicked += LessonLink.OpenList;
        }
        if (updateDialog == null)
        {
            // When the home screen is showing, relaunch passes no arguments. Otherwise it passes
            // the current lesson's launch arguments.
            updateDialog = new UpdateDialog(root)
            {
                RelaunchArgs = () => HomeScreen.Showing
                    ? Array.Empty<string>()
                    : LessonLink.LaunchArgs(projectId),
            };
        }

        // Chặn xoay camera khi rê con trỏ/click vào toolbar và các cửa sổ.
        if (orbitCamera != null)
        {
            orbitCamera.IsPointerOverUI = IsPointerOverUI;
        }

        // Paired with the unsubscribe in OnDisable.
        Application.deepLinkActivated += OnDeepLink;
    }

    private void OnDisable()
    {
        if (orbitCamera != null)
        {
            orbitCamera.IsPointerOverUI = null;
        }
        Application.deepLinkActivated -= OnDeepLink;
    }

    private void Start()
    {
        // Back, menu and start-back buttons are hidden when no HomeScreen is present.
        foreach (string buttonName in new[] { "backButton", "menuButton", "startBackButton" })
        {
            root.Q(buttonName).EnableInClassList("icon-button--hidden", !HomeScreen.Present);
        }

        // The update check runs in the background and is cancelled when this object is destroyed.
        updateDialog.CheckAsync(destroyCancellationToken).Forget();

        // Quiz, video mẫu và nhãn chú thích của bài học.
        quiz = new QuizView(root);
        quiz.CloseRequested += () => quiz.HideAsync(destroyCancellationToken).Forget();
        Button quizButton = root.Q<Button>("quizButton");
        LineIcon listChecks = new LineIcon(LineIcon.Shape.ListChecks);
        listChecks.AddToClassList("toolbar-line-icon");
        quizButton.Add(listChecks);
        quizButton.clicked += OpenQuiz;
        video = new VideoView(root.Q("sampleVideo"), gameObject);
        video.CloseRequested += () => { video.Pause(); video.Hide(); };
        root.Q<Button>("videoButton").clicked += OpenVideo;
        // Clicking an annotation marks it selected in the same layer.
        annotations = new AnnotationLayer(root.Q("annotationLayer"),
            orbitCamera != null ? orbitCamera.ViewCamera : Camera.main, annotation => annotations.SetSelected(annotation));

        // Id bài học từ deep link (mobile) hoặc argument --lesson.
        int? requested = LessonLink.ResolveStartProjectId();
        // With no requested id, and a host or the home screen in control, nothing loads: the
        // status shows a waiting message and a deep link must start the lesson.
        if (!requested.HasValue && (LessonLink.HostControlled || HomeScreen.Showing))
        {
            startStatus.text = "ĐANG CHỜ BÀI HỌC";
            projectId = 0; // Chưa mở bài nào: link tới bài mặc định của scene cũng phải mở nó.
            return;
        }
        projectId = requested ?? projectId;
        LoadSpaceAsync(destroyCancellationToken).Forget();
    }

    private void OnDeepLink(string url)
    {
        // Ignores links that fail to parse, and links to the lesson already open unless the home
        // screen is showing. Valid links go to LessonLink.OpenLesson instead of loading here.
        if (!LessonLink.TryParse(url, out int id) || (id == projectId && !HomeScreen.Showing))
        {
            return;
        }

        LessonLink.OpenLesson(id);
    }

    /// <summary>
    /// Also used for retries, so it first resets the button, progress bar and status left by an
    /// earlier attempt.
    /// </summary>
    private async UniTaskVoid LoadSpaceAsync(CancellationToken ct)
    {
        loadFailed = false;
        space = null;
        startButton.text = startButtonText;
        startButton.SetEnabled(false);
        startProgressBar.style.width = Length.Percent(0);
        startStatus.text = "ĐANG TẢI BÀI HỌC";

        try
        {
            SpaceViewDto data = await SpaceApi.GetSpace(projectId, ct);
            ApplySpace(data);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Debug.LogError($"[Space] Tải project {projectId} thất bại: {e.Message}", this);
            string status = e is ApiException api && api.IsNotFound
                ? "KHÔNG TÌM THẤY BÀI HỌC"
                : e is ApiException net && net.IsNetworkError
                    ? "KHÔNG KẾT NỐI ĐƯỢC MÁY CHỦ"
                    : e is NotSupportedException
                        ? "BÀI HỌC CHƯA ĐƯỢC HỖ TRỢ"
                        : "KHÔNG TẢI ĐƯỢC BÀI HỌC";
            Fail(status);
            LessonLink.NotifyLoadFinished(projectId, e.Message);
            return;
        }
        // Reported once the space is applied, while the model is still loading in the background.
        LessonLink.NotifyLoadFinished(projectId, null);
    }

    private void Fail(string status)
    {
        loadFailed = true;
        startStatus.text = status;
        startButton.text = "THỬ LẠI";
        startButton.SetEnabled(true);
    }

    /// <summary>
    /// The checks throw before any state is touched, so a rejected project leaves space null and
    /// the caller shows the matching error.
    /// </summary>
    private void ApplySpace(SpaceViewDto data)
    {
        if (data.Type != SupportedSpaceType)
        {
            throw new NotSupportedException(
                $"Project {projectId} có type {data.Type}, viewer chỉ hỗ trợ type {SupportedSpaceType}.");
        }

        // The LOD model URL is preferred, with UrlModel as the fallback.
        string url = !string.IsNullOrEmpty(data.LodModelUrl) ? data.LodModelUrl : data.UrlModel;
        if (string.IsNullOrEmpty(url))
        {
            throw new InvalidOperationException($"Project {projectId} chưa có model.");
        }

        space = data;
        SetTitle(data.Label);
        if (data.Annotations != null)
        {
            annotations.SetAnnotations(data.Annotations.ConvertAll(annotation => new AnnotationLayer.Entry(annotation)));
        }
        video.Preload(data.VideoUrl);

        var controls = data.Controls;
        // ControlsType 2 or 3 selects walk mode only if a walk camera exists. Otherwise it falls
        // back to orbit, which also accepts a null config.
        walkMode = walkCamera != null
            && (controls?.ControlsType == 2 || controls?.ControlsType == 3);
        if (walkMode)
        {
            SetupWalk(controls.ControlsConfig);
        }
        else
        {
            SetupOrbit(controls?.ControlsConfig);
        }

        if (environment != null)
        {
            environment.LoadEnvironment(null, 1.2f, 0f);
        }

        if (modelLoader != null)
        {
            // Quality is set before Load so the first load already uses the drawer's current
            // setting.
            modelLoader.LodQuality = settings.Quality;
            modelLoader.Load(url, true);
        }

        // Reset last, after all setup, so UpdateLoading starts its timer and follow-up steps fresh
        // for this space.
        loadTime = 0f;
        loadReady = false;
        followUpStarted = false;
        walkDone = false;
    }

    /// <summary>Tải decor và hotspot sau khi model đã tải xong, vì nhờ model mà biết được bounding box.</summary>
    private void LoadDecor()
    {
        if (decor == null)
        {
            // Created once and reused by later loads. Parenting with worldPositionStays false
            // keeps it in the loader's local space.
            GameObject decorObject = new GameObject("Decor");
            if (modelLoader != null)
            {
                decorObject.transform.SetParent(modelLoader.transform, false);
            }
            decor = decorObject.AddComponent<SpaceDecor>();
            decor.IsPointerOverUI = IsPointerOverUI;
            decor.SelectionChanged += OnDecorSelected;
            decor.FocusRequested += OnImageFocusRequested;

            if (walkCamera != null)
            {
                // Lets the walk camera ask whether a screen point hits clickable decor.
                walkCamera.IsPointerOnDecor = decor.IsClickableAt;
            }
        }

        GameObject modelRoot = modelLoader != null ? modelLoader.Model : null;
        // The built model root is passed so decor can be placed against its bounds.
        decor.Load(space.Decor, space.Hotspots, modelRoot, settings.Quality, true);
    }

    private void SetupWalk(SpaceControlsConfigDto config)
    {
        if (orbitCamera != null)
        {
            // Orbit is switched off and the walk camera frozen until EnterViewer, so the view
            // cannot move behind the start overlay.
            orbitCamera.enabled = false;
        }
        walkCamera.WalkOnly = true;
        walkCamera.Frozen = true;
        // Non-positive or missing speed keeps the camera's own speed. A missing height uses
        // DefaultCameraHeight, so a height of 0 becomes 1.6.
        if (config?.SpeedFps is float speed && speed > 0)
        {
            walkCamera.WalkSpeed = speed;
        }
        walkCamera.EyeHeight = config?.CameraHeight is float height && height > 0
            ? height
            : DefaultCameraHeight;
        // FOV is applied through the orbit camera even in walk mode.
        if (orbitCamera != null && config?.Fov is float fov && fov > 0)
        {
            orbitCamera.SetFixedFov(fov);
        }
    }

    private void SetupOrbit(SpaceControlsConfigDto config)
    {
        if (orbitCamera == null)
        {
            return;
        }

        if (config?.Fov is float fov && fov > 0)
        {
            orbitCamera.SetFixedFov(fov);
        }

        SpaceInitialViewDto initial = config?.InitialView;
        // Position and target each need at least three values. Otherwise UseLessonView is false
        // and the camera keeps its own limits and view.
        bool hasView = initial?.Position != null && initial.Position.Length >= 3
            && initial.Target != null && initial.Target.Length >= 3;
        orbitCamera.UseLessonView = hasView;
        if (!hasView)
        {
            return;
        }

        // Bỏ giới hạn để camera đặt đúng góc nhìn ban đầu của bài học.
        orbitCamera.CameraLimits = new ViewerOrbitCamera.Limits
        {
            MinDistance = 0f,
            MaxDistance = 100000f,
            MinPolarAngle = 0f,
            MaxPolarAngle = 180f,
            MinAzimuthAngle = -180f,
            MaxAzimuthAngle = 180f,
        };
        // Both points are converted with ViewerOrbitCamera.ThreeToUnity before being applied.
        orbitCamera.SetLookAt(ThreeToUnity(initial.Position), ThreeToUnity(initial.Target), true);
    }

    private static Vector3 ThreeToUnity(float[] values)
    {
        // Reads only the first three values. Callers check Length >= 3 first.
        return ViewerOrbitCamera.ThreeToUnity(new Vector3(values[0], values[1], values[2]));
    }

    private void SetTitle(string title)
    {
        // A null title becomes empty in both the toolbar and the start screen.
        root.Q<Label>("titleLabel").text = title ?? "";
        root.Q<Label>("startTitle").text = title ?? "";
    }

    private void Update()
    {
        // Loading is polled only until the user starts, because the start button cannot be enabled
        // after that.
        if (!started)
        {
            UpdateLoading();
        }

        UpdateJoystick();
        UpdateDecorHint();
        UpdateDecorActions();
        decorVideoModal.Update();
        // Read before video.Update, which can close the sample video on this same Esc press, so
        // the Esc chain below still knows it was open.
        bool sampleVideoOpen = video.IsOpen;
        video.Update();
        annotations.Update();
        drawing.HandleShortcuts(Keyboard.current);

        // Esc đóng lần lượt: video, vật đang cầm, chế độ vẽ, cài đặt, vật đang chọn.
        if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
        {
            // Each Esc press closes at most one thing, by the early returns and the else-if chain.
            if (decorVideoModal.IsOpen)
            {
                decorVideoModal.Close();
                return;
            }

            if (sampleVideoOpen)
            {
                // Video mẫu đã tự đóng bằng Esc này.
                return;
            }

            if (holder != null && holder.Held != null)
            {
                ReleaseHeld();
                return;
            }

            if (drawing.IsOpen)
            {
                ExitDrawMode();
            }
            else if (settings.IsOpen)
            {
                settings.SetOpen(false);
            }
            else if (decor != null && decor.Selected != null)
            {
                decor.ClearSelection();
            }
        }
    }

    /// <summary>Tooltip bám con trỏ cho vật thể đang được rê chuột và không phải đang xem chi tiết.</summary>
    private void UpdateDecorHint()
    {
        Mouse mouse = Mouse.current;
        MonoBehaviour hovered = decor != null ? decor.Hovered : null;
        // Hidden with no hover, with no mouse, or before the root is attached to a panel.
        bool visible = hovered != null
            // Video đang phát vẫn nhận hover (đổi thành nút dừng) ngay cả khi đang
            // được chọn, nên mới chặn riêng ở đây thay vì dùng luôn != decor.Selected.
            && (hovered != decor.Selected || hovered is DecorVideo)
            && mouse != null
            && root.panel != null;
        decorHint.EnableInClassList("decor-hint--hidden", !visible);
        if (!visible)
        {
            return;
        }

        decorHint.text = hovered is DecorVideo hoveredVideo
            ? (hoveredVideo.IsPlaying ? "Click để dừng video" : "Click để phát video")
            : "Click để xem chi tiết";

        // Input System coordinates start at the bottom left, so y is flipped before converting to
        // panel space.
        Vector2 screen = mouse.position.ReadValue();
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(root.panel,
            new Vector2(screen.x, Screen.height - screen.y));
        // resolvedStyle is NaN before the first layout, so the hint counts as zero-size for that
        // frame.
        float width = float.IsNaN(decorHint.resolvedStyle.width) ? 0f : decorHint.resolvedStyle.width;
        float height = float.IsNaN(decorHint.resolvedStyle.height) ? 0f : decorHint.resolvedStyle.height;
        Rect layout = root.layout;

        // Tràn mép màn hình thì lật sang phía bên kia con trỏ.
        float left = panelPos.x + HintOffset;
        // Example: panel width 1920, cursor x 1850, hint width 120. Then 1868 + 120 overflows, so
        // left becomes 1850 - 18 - 120 = 1712.
        if (left + width > layout.width)
        {
            left = panelPos.x - HintOffset - width;
        }
        float top = panelPos.y + HintOffset;
        if (top + height > layout.height)
        {
            top = panelPos.y - HintOffset - height;
        }

        decorHint.style.left = left;
        decorHint.style.top = top;
    }

    private void OnDecorSelected(MonoBehaviour selected)
    {
        // Any new selection, including null, hides the bar and cancels a pending focus wait.
        decorActions.Hide();
        focusing = null;

        Bounds bounds;
        Vector3? front;
        // Interactive items and playing videos move the camera and show the bar later. A paused
        // video shows its bar at once without moving the camera, and other types get nothing. The
        // IsPlaying case must stay above the plain DecorVideo case or it would never match.
        switch (selected)
        {
            case DecorInteractive item:
                bounds = item.GetBounds();
                front = item.Front;
                break;
            case DecorVideo { IsPlaying: true } playing:
                bounds = playing.GetBounds();
                front = playing.Front;
                break;
            case DecorVideo decorVideo:
                decorActions.Show(decorVideo);
                return;
            default:
                return;
        }

        focusing = selected;
        focusStart = Time.unscaledTime;
        FocusCamera(bounds, selected.transform, front);
    }

    private void OnImageFocusRequested(DecorImage image)
    {
        // Moves the camera only. Images never set focusing, so no action bar follows.
        FocusCamera(image.GetBounds(), image.transform, image.Front);
    }

    private void FocusCamera(Bounds bounds, Transform target, Vector3? front)
    {
        // An active walk camera takes priority. Orbit is used only when enabled, so with neither
        // the request is ignored.
        if (walkCamera != null && walkCamera.IsActive)
        {
            walkCamera.FocusOn(bounds, target, front);
        }
        else if (orbitCamera != null && orbitCamera.enabled)
        {
            orbitCamera.FocusOn(bounds, front);
        }
    }

    private void UpdateDecorActions()
    {
        // The bar appears once the camera stops. In walk mode that means not gliding, otherwise
        // orbit missing, disabled or settled. After FocusTimeout it appears anyway: focus at 10.0
        // s while still gliding at 12.6 s gives 2.6 > 2.5.
        if (focusing != null
            && ((walkCamera != null && walkCamera.IsActive
                    ? !walkCamera.IsGliding
                    : orbitCamera == null || !orbitCamera.enabled || orbitCamera.IsSettled)
                || Time.unscaledTime - focusStart > FocusTimeout))
        {
            decorActions.Show(focusing);
            focusing = null;
        }
        // Runs every frame, so an open bar follows its item on screen.
        decorActions.Update(orbitCamera != null ? orbitCamera.ViewCamera : Camera.main);
    }

    /// <summary>Cầm vật thể lên: bỏ chọn rồi giao cho DecorHolder gắn trên camera.</summary>
    private void PickUp(DecorInteractive item)
    {
        // The holder goes on the orbit camera's object, or the walk camera's if there is no orbit
        // camera. It is added once and reused.
        GameObject viewerObject = orbitCamera != null
            ? orbitCamera.gameObject
            : walkCamera != null ? walkCamera.gameObject : null;
        if (viewerObject == null || decor == null)
        {
            return;
        }

        if (holder == null)
        {
            holder = viewerObject.AddComponent<DecorHolder>();
            holder.IsPointerOverUI = IsPointerOverUI;
            holder.HoldingChanged += OnHoldingChanged;
        }

        // Selection is cleared first so the action bar and selection do not stay on the item being
        // held.
        decor.ClearSelection();
        holder.PickUp(item);
    }

    private void ReleaseHeld()
    {
        if (holder != null)
        {
            holder.Release();
        }
    }

    /// <summary>Trong lúc cầm vật thì khoá tương tác với decor và khoá camera.</summary>
    private void OnHoldingChanged(bool holding)
    {
        if (decor != null)
        {
            // Decor stays non-interactive for the whole hold, and each camera's state before the
            // hold is saved and then restored on release.
            decor.Interactable = !holding;
        }

        if (holding)
        {
            if (walkCamera != null)
            {
                walkFrozenBeforeHold = walkCamera.Frozen;
                walkCamera.Frozen = true;
            }
            if (orbitCamera != null)
            {
                orbitEnabledBeforeHold = orbitCamera.enabled;
                orbitCamera.enabled = false;
            }
        }
        else
        {
            if (walkCamera != null)
            {
                walkCamera.Frozen = walkFrozenBeforeHold;
            }
            if (orbitCamera != null)
            {
                orbitCamera.enabled = orbitEnabledBeforeHold;
            }
        }

        // The hold HUD appears only when the holder reports an object. Otherwise it is hidden.
        if (holding && holder.Held != null)
        {
            decorActions.Hide();
            holdHud.Show(holder.Held);
        }
        else
        {
            holdHud.Hide();
        }
    }

    private void OnVideoModalChanged(bool open)
    {
        // Khoá camera đi bộ khi mở video, trả lại trạng thái cũ khi đóng.
        if (walkCamera == null || !walkMode)
        {
            return;
        }
        if (open)
        {
            walkFrozenBeforeModal = walkCamera.Frozen;
            walkCamera.Frozen = true;
        }
        else
        {
            walkCamera.Frozen = walkFrozenBeforeModal;
        }
    }

    private void UpdateJoystick()
    {
        if (walkCamera == null)
        {
            return;
        }

        // Shown only after start, with the walk camera active, not drawing and not holding. Its
        // value is passed to the walk camera every frame.
        joystick.Visible = started && walkCamera.IsActive && !drawing.IsOpen
            && (holder == null || holder.Held == null);
        walkCamera.StickInput = joystick.Value;
    }

    private void UpdateLoading()
    {
        // Stops polling once ready, after a failure, or before a space is applied.
        if (loadReady || loadFailed || space == null)
        {
            return;
        }

        // Không có modelLoader/environment thì coi như phần đó đã xong.
        bool modelReady = modelLoader == null || modelLoader.IsDone;
        bool environmentReady = environment == null || environment.IsDone;
        loadTime += Time.unscaledDeltaTime;

        // The model loader finished but produced no model, which is reported as a retryable
        // failure.
        if (modelReady && modelLoader != null && modelLoader.Model == null)
        {
            // Tải xong nhưng không dựng được model: báo lỗi để có thể thử lại.
            Fail("KHÔNG TẢI ĐƯỢC MÔ HÌNH");
            return;
        }

        if (modelReady && !followUpStarted)
        {
            // Decor và chế độ đi bộ cần model đã dựng xong.
            followUpStarted = true;
            LoadDecor();
            if (modelLoader != null)
            {
                annotations.BindModel(null, modelLoader.FindNode);
            }
            if (walkMode)
            {
                EnterWalkAsync(destroyCancellationToken).Forget();
            }
            else
            {
                walkDone = true;
            }
        }

        // decor is only created in LoadDecor, so followUpStarted must be checked first.
        bool decorReady = followUpStarted && decor.IsDone;
        // Weights are model 0.5, walk 0.1, decor 0.1, environment 0.3. Example: model, walk and
        // environment done but decor still loading gives 0.9, a 90% bar.
        float progress = (modelReady ? 0.5f : 0f)
            + (walkDone ? 0.1f : 0f)
            + (decorReady ? 0.1f : 0f)
            + (environmentReady ? 0.3f : 0f);
        startProgressBar.style.width = Length.Percent(progress * 100f);
        // Status shows the first stage still unfinished, checked in the order model, walk, decor,
        // environment.
        startStatus.text = !modelReady
            ? "ĐANG TẢI MÔ HÌNH"
            : !walkDone
                ? "ĐANG CHUẨN BỊ KHÔNG GIAN"
                : !decorReady
                    ? "ĐANG TẢI VẬT THỂ"
                    : "ĐANG TẢI MÔI TRƯỜNG";

        // Model là thứ không bỏ qua được — nếu vào sớm sẽ đứng giữa không gian trống.
        if (modelReady && walkDone && ((environmentReady && decorReady) || loadTime >= loadTimeout))
        {
            loadReady = true;
            startOverlay.AddToClassList("start--ready");
            startButton.SetEnabled(true);
        }
    }

    private async UniTaskVoid EnterWalkAsync(CancellationToken ct)
    {
        // Có vị trí ban đầu thì đặt camera ở đó, không thì để camera tự tìm chỗ đứng.
        SpaceInitialViewDto initial = space.Controls?.ControlsConfig?.InitialView;
        bool placed;
        if (initial?.Position != null && initial.Position.Length >= 3)
        {
            // The target is optional. With fewer than three values the camera is placed at the
            // position with no look-at point.
            placed = await walkCamera.EnterAtAsync(
                ThreeToUnity(initial.Position),
                initial.Target is { Length: >= 3 } target ? ThreeToUnity(target) : (Vector3?)null,
                ct);
        }
        else
        {
            placed = await walkCamera.EnterAsync(ct);
        }
        if (!placed)
        {
            Debug.LogWarning($"[Space] Không vào được chế độ đi bộ ở project {projectId}.", this);
        }
        // Set even when placement fails, so loading can still finish. The failure is only logged.
        walkDone = true;
    }

    private void ConfirmLeaveLesson()
    {
        confirmDialog.Show("RỜI BÀI HỌC", "Bạn muốn rời bài này và quay về danh sách bài học?",
            "RỜI BÀI", "Ở LẠI", LessonLink.OpenList);
    }

    private void OnStartClicked()
    {
        // After a failure the same button reloads the space instead of entering.
        if (loadFailed)
        {
            LoadSpaceAsync(destroyCancellationToken).Forget();
            return;
        }
        EnterViewer();
    }

    private void EnterViewer()
    {
        // Runs once, and only after a space was applied.
        if (started || space == null)
        {
            return;
        }
        started = true;

        if (walkMode)
        {
            walkCamera.Frozen = false;
        }

        // The overlay stops catching input at once so the scene is usable while the leaving class
        // plays. The hidden class is added 420 ms later.
        startOverlay.pickingMode = PickingMode.Ignore;
        startOverlay.AddToClassList("start-overlay--leaving");
        startOverlay.schedule.Execute(() => startOverlay.AddToClassList("start-overlay--hidden"))
            .StartingIn(420);
    }

    private void OnDestroy()
    {
        // Both are null-checked, since Start may not have run before destruction.
        settings?.Restore();
        video?.Dispose();
    }

    private void OpenQuiz()
    {
        // A null or empty quiz list also blocks opening, because null > 0 is false.
        if (!started || quiz.IsOpen || !(space.Quiz?.Count > 0))
        {
            return;
        }
        quiz.ShowAsync(space.Quiz, destroyCancellationToken).Forget();
    }

    private void OpenVideo()
    {
        if (!started || string.IsNullOrEmpty(space.VideoUrl))
        {
            return;
        }
        video.Show(space.VideoUrl);
    }

    private void EnterDrawMode()
    {
        if (!started || drawing.IsOpen)
        {
            return;
        }

        // Settings, the video modal, any held object and the selection are cleared first. Freezing
        // the scene follows drawing.PenChanged, not this method.
        settings?.SetOpen(false);
        decorVideoModal.Close();
        ReleaseHeld();
        if (decor != null)
        {
            decor.ClearSelection();
        }

        root.Q("viewer").AddToClassList("viewer--drawing");
        drawing.Open();
    }

    private void ExitDrawMode()
    {
        if (!drawing.IsOpen)
        {
            return;
        }

        drawing.Close();
        root.Q("viewer").RemoveFromClassList("viewer--drawing");
        // Unfreezes explicitly, so the scene moves again even if the pen was still active when
        // drawing closed.
        SetSceneFrozen(false);
    }

    /// <summary>Khi vẽ, cảnh phải đứng yên để nét vẽ khớp với hình.</summary>
    private void SetSceneFrozen(bool frozen)
    {
        // Walk mode freezes the walk camera. Otherwise the orbit camera is disabled. Model
        // animations and decor pause as well.
        if (walkMode)
        {
            walkCamera.Frozen = frozen;
        }
        else if (orbitCamera != null)
        {
            orbitCamera.enabled = !frozen;
        }

        if (modelLoader != null && modelLoader.Animations != null)
        {
            modelLoader.Animations.Paused = frozen;
        }
        if (decor != null)
        {
            decor.Paused = frozen;
        }
    }

    private void OnLodQualityChanged(GltfLod.LodQuality quality)
    {
        // The same quality goes to the model loader and to decor.
        if (modelLoader != null)
        {
            modelLoader.LodQuality = quality;
        }
        if (decor != null)
        {
            decor.LodQuality = quality;
        }
    }

    /// <summary>Vẽ dải bóng mờ dần ở mép trên/dưới bằng mesh.</summary>
    private static void DrawEdgeShade(MeshGenerationContext ctx, bool fromTop)
    {
        Rect bounds = ctx.visualElement.contentRect;
        // Skips drawing until the element has a real size.
        if (bounds.width <= 0 || bounds.height <= 0)
        {
            return;
        }

        // Each row adds two vertices across the full width at y = ease * height. Alpha goes from
        // 0.6 at the shaded edge to 0: for the top shade, row 0 at y = 0 has 0.6 and row 12 has 0,
        // and the bottom shade is reversed.
        MeshWriteData data = ctx.Allocate((EdgeShadeRows + 1) * 2, EdgeShadeRows * 6);
        for (int i = 0; i <= EdgeShadeRows; i++)
        {
            float ease = (float)i / EdgeShadeRows;
            float alpha = Mathf.SmoothStep(EdgeShadeAlpha, 0f,
                fromTop ? ease : 1f - ease);
            Color32 shade = new Color(0f, 0f, 0f, alpha);
            float y = ease * bounds.height;
            data.SetNextVertex(new Vertex
            {
                position = new Vector3(0f, y, Vertex.nearZ),
                tint = shade,
            });
            data.SetNextVertex(new Vertex
            {
                position = new Vector3(bounds.width, y, Vertex.nearZ),
                tint = shade,
            });
        }

        // Each band between rows i and i+1 is two triangles. For i = 0 these are (0,1,2) and
        // (1,3,2).
        for (int i = 0; i < EdgeShadeRows; i++)
        {
            ushort a = (ushort)(i * 2);
            data.SetNextIndex(a);
            data.SetNextIndex((ushort)(a + 1));
            data.SetNextIndex((ushort)(a + 2));
            data.SetNextIndex((ushort)(a + 1));
            data.SetNextIndex((ushort)(a + 3));
            data.SetNextIndex((ushort)(a + 2));
        }
    }

    /// <summary>Chặn input xoay camera khi con trỏ đang ở trên UI (toolbar, cửa sổ cài đặt).</summary>
    private bool IsPointerOverUI(Vector2 screenPosition)
    {
        // With no panel, as when the root is not attached, no pointer counts as over UI.
        IPanel panel = root?.panel;
        if (panel == null)
        {
            return false;
        }

        // Screen y is flipped before the panel conversion, as in UpdateDecorHint.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPosition.x, Screen.height - screenPosition.y));
        VisualElement picked = panel.Pick(panelPos);
        // Chỉ các vật thể UI thực sự mới chặn input camera (nút, cửa sổ, thanh).
        // root ở chế độ Ignore cho phép mọi click/scroll xuyên ra scene.
        return picked != null && picked != root && root.Contains(picked);
    }
}
