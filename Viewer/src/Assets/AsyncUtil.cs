using System.Threading;

/// <summary>
/// Quản lý CancellationTokenSource của một tác vụ chạy lại nhiều lần: mỗi lần chạy hủy lần trước.
/// </summary>
public static class AsyncUtil
{
    /// <summary>Hủy source cũ rồi tạo source mới (nối với linked nếu có); trả về token của lần chạy mới.</summary>
    public static CancellationToken Restart(ref CancellationTokenSource cts, CancellationToken linked = default)
    {
        Cancel(ref cts);
        // Links only when the outer token can actually cancel. A fresh source is enough otherwise.
        cts = linked.CanBeCanceled
            ? CancellationTokenSource.CreateLinkedTokenSource(linked)
            : new CancellationTokenSource();
        return cts.Token;
    }

    /// <summary>Hủy, giải phóng và bỏ source; không có thì thôi.</summary>
    public static void Cancel(ref CancellationTokenSource cts)
    {
        CancellationTokenSource old = cts;
        if (old == null)
        {
            return;
        }
        // The field is cleared before Cancel, so code run by cancellation callbacks never sees a
        // source that is about to be disposed.
        cts = null;
        old.Cancel();
        old.Dispose();
    }
}
