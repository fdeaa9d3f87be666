using System;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Gửi tin cho app chủ (React Native) khi viewer chạy nhúng, tức được mở với argument --hosted.
/// Mỗi tin là một dòng JSON trên stdout, bắt đầu bằng <see cref="Prefix"/>, để app chủ đọc.
/// Không nhúng thì link mở bằng trình duyệt của hệ thống.
/// </summary>
public static class ReactNativeLessonBridge
{
    private const string Prefix = "@host ";

    private static bool? hosted;

    /// <summary>Viewer đang chạy trong app chủ.</summary>
    public static bool IsHosted => hosted ??= Array.IndexOf(Environment.GetCommandLineArgs(), "--hosted") >= 0;

    /// <summary>Mở link: app chủ mở nếu đang nhúng, không thì Application.OpenURL.</summary>
    public static void OpenLink(string url)
    {
        if (!IsHosted)
        {
            Application.OpenURL(url);
            return;
        }
        Send(new { type = "openLink", url });
    }

    /// <summary>Báo bài học tải xong; error null là thành công.</summary>
    public static void LessonLoaded(int lessonId, string error)
    {
        Send(new { type = "lessonLoaded", lessonId, error });
    }

    /// <summary>Xin app chủ hiện danh sách bài học của nó.</summary>
    public static void OpenList()
    {
        Send(new { type = "openList" });
    }

    private static void Send(object message)
    {
        string json = JsonConvert.SerializeObject(message);
        Debug.Log($"[Bridge] Gửi app chủ: {json}");
        Console.Out.WriteLine(Prefix + json);
        Console.Out.Flush();
    }
}
