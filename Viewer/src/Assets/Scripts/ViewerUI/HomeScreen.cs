using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Màn hình chính: danh mục học liệu (<see cref="CatalogNav"/>) và bài học của danh mục đang chọn.
/// Hiện khi app mở mà không có bài học nào được yêu cầu và không chạy nhúng; chọn bài thì mở bằng LessonLink.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public sealed class HomeScreen : MonoBehaviour
{
    private static HomeScreen instance;

    private bool showing;
    private CatalogNav nav;
    private VisualElement lessons;
    private List<CatalogCategoryDto> categories = new List<CatalogCategoryDto>();
    private CancellationTokenSource loadCts;

    /// <summary>Scene có màn hình chính (để có chỗ quay về).</summary>
    public static bool Present => instance != null;

    /// <summary>Màn hình chính đang hiện thay cho bài học.</summary>
    public static bool Showing => instance != null && instance.showing;

    private void Awake()
    {
        instance = this;
        showing = !LessonLink.HostControlled && !LessonLink.ResolveStartProjectId().HasValue;
    }

    private void Start()
    {
        VisualElement root = GetComponent<UIDocument>().rootVisualElement;
        root.Q("homeScreen").EnableInClassList("home-screen--hidden", !showing);
        if (!showing)
        {
            return;
        }

        lessons = root.Q("homeLessons");
        nav = new CatalogNav(root);
        nav.RetryRequested += () => LoadCategoriesAsync().Forget();
        nav.SelectionChanged += _ => ShowLessons();
        LoadCategoriesAsync().Forget();
    }

    private async UniTaskVoid LoadCategoriesAsync()
    {
        CancellationToken ct = AsyncUtil.Restart(ref loadCts, destroyCancellationToken);
        nav.ShowLoading();
        try
        {
            categories = await SpaceApi.GetCategories(ct) ?? new List<CatalogCategoryDto>();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Debug.LogWarning($"[Home] Tải danh mục thất bại: {e.Message}", this);
            nav.ShowError();
            return;
        }

        Debug.Log($"[Home] {categories.Count} danh mục.", this);
        nav.SetCategories(categories);
        ShowLessons();
    }

    /// <summary>Liệt kê bài của danh mục đang chọn ("Tất cả học liệu" = mọi bài, mỗi bài một lần).</summary>
    private void ShowLessons()
    {
        lessons.Clear();
        HashSet<int> shown = new HashSet<int>();
        foreach (CatalogCategoryDto category in categories)
        {
            if (nav.Selected != null && category.Code != nav.Selected)
            {
                continue;
            }
            foreach (CatalogLessonDto lesson in category.Lessons ?? new List<CatalogLessonDto>())
            {
                if (!shown.Add(lesson.Id))
                {
                    continue;
                }
                int id = lesson.Id;
                Button button = new Button(() => LessonLink.OpenLesson(id)) { name = $"homeLesson{id}", text = lesson.Label, focusable = false };
                button.AddToClassList("home-lesson");
                lessons.Add(button);
            }
        }
    }

    private void OnDestroy()
    {
        AsyncUtil.Cancel(ref loadCts);
    }
}
