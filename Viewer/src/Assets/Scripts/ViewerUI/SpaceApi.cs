using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine.Networking;

/// <summary>
/// Gọi Space API: dữ liệu một space và danh mục học liệu. Địa chỉ gốc lấy từ argument
/// --api-base &lt;url&gt;, không có thì dùng địa chỉ production.
/// </summary>
public static class SpaceApi
{
    private const string DefaultBaseUrl = "https://api.viewer.example/";

    private static string baseUrl;

    /// <summary>Địa chỉ gốc của API; các đường dẫn endpoint tính từ đây.</summary>
    public static string BaseUrl
    {
        get => baseUrl ??= LessonLink.CommandLineValue("--api-base") ?? DefaultBaseUrl;
        set => baseUrl = value;
    }

    /// <summary>GET spaces/{id}: dữ liệu space để xem.</summary>
    public static UniTask<SpaceViewDto> GetSpace(int id, CancellationToken ct)
    {
        return GetAsync<SpaceViewDto>($"spaces/{id}", ct);
    }

    /// <summary>GET catalog/categories: danh mục học liệu kèm bài học của từng danh mục.</summary>
    public static UniTask<List<CatalogCategoryDto>> GetCategories(CancellationToken ct)
    {
        return GetAsync<List<CatalogCategoryDto>>("catalog/categories", ct);
    }

    private static async UniTask<T> GetAsync<T>(string path, CancellationToken ct)
    {
        string url = BaseUrl.TrimEnd('/') + "/" + path;
        using var request = UnityWebRequest.Get(url);
        try
        {
            await request.SendWebRequest().WithCancellation(ct);
        }
        catch (UnityWebRequestException e)
        {
            bool network = e.Result == UnityWebRequest.Result.ConnectionError;
            throw new ApiException(network
                    ? $"Không kết nối được {url}: {e.Error}"
                    : $"{url} trả về {e.ResponseCode}: {e.Error}",
                e.ResponseCode, network);
        }
        return JsonConvert.DeserializeObject<T>(request.downloadHandler.text);
    }
}

/// <summary>Lỗi gọi Space API: không tìm thấy (404) hoặc không kết nối được máy chủ.</summary>
public sealed class ApiException : Exception
{
    private readonly long statusCode;

    public ApiException(string message, long statusCode, bool networkError) : base(message)
    {
        this.statusCode = statusCode;
        IsNetworkError = networkError;
    }

    public bool IsNotFound => statusCode == 404;

    public bool IsNetworkError { get; }
}
