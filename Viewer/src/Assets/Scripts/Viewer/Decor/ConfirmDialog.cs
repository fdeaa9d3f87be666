/*
 * Drives a modal confirmation dialog, found by name under the given root, that is shown and hidden
 * by toggling the update-dialog--hidden class. Show fills in the texts and stores the confirm
 * callback. Confirming, cancelling and clicking the backdrop all go through Close, which clears
 * the callback, and only confirming invokes it.
 */
using System;
using UnityEngine.UIElements;

/// <summary>
/// Hộp thoại xác nhận: tiêu đề, nội dung, nút xác nhận và nút hủy.
/// </summary>
public sealed class ConfirmDialog
{
    private readonly VisualElement dialog;
    private readonly Label titleLabel;
    private readonly Label messageLabel;
    private readonly Button confirmButton;
    private readonly Button cancelButton;

    private Action onConfirm;

    /// <summary>
    /// The open state is read from the class list, so it also reflects class changes made
    /// elsewhere.
    /// </summary>
    public bool IsOpen => !dialog.ClassListContains("update-dialog--hidden");

    public ConfirmDialog(VisualElement root)
    {
        dialog = root.Q("confirmDialog");
        titleLabel = root.Q<Label>("confirmTitle");
        messageLabel = root.Q<Label>("confirmMessage");
        confirmButton = root.Q<Button>("confirmOkButton");
        cancelButton = root.Q<Button>("confirmCancelButton");

        confirmButton.clicked += () =>
        {
            // The callback is copied before Close clears it, so it runs once after the dialog is
            // hidden, and a callback that calls Show again is not wiped.
            var action = onConfirm;
            Close();
            action?.Invoke();
        };
        cancelButton.clicked += Close;

        // Bấm ra nền ngoài hộp thoại tức là hủy.
        dialog.RegisterCallback<ClickEvent>(evt =>
        {
            // Clicks on child elements have a different target and are ignored.
            if (ReferenceEquals(evt.target, dialog))
            {
                Close();
            }
        });
    }

    public void Show(string title, string message, string confirmText, string cancelText, Action confirmed)
    {
        titleLabel.text = title;
        messageLabel.text = message;
        confirmButton.text = confirmText;
        cancelButton.text = cancelText;
        // Replaces any pending callback; the earlier one is dropped without running.
        onConfirm = confirmed;
        dialog.RemoveFromClassList("update-dialog--hidden");
    }

    public void Close()
    {
        onConfirm = null;
        dialog.AddToClassList("update-dialog--hidden");
    }
}
