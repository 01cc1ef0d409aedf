/*
 * Modal dialogs: delete confirmation, progress with cancel, text prompt and group picker.
 */
namespace ObsaNo.UI.Interfaces.Services;

public interface IDialogService
{
    Task<bool> ShowDeleteConfirmationDialogAsync(string itemName, string? additionalInformation = null);

    Task ShowProgressDialogAsync(string title, Func<CancellationToken, Task<(bool IsError, string Detail)>> doWork);

    Task<(bool Confirmed, string? Value)> ShowTextPromptDialogAsync(string title, string? defaultValue = null);

    Task<string?> ShowGroupPickerDialogAsync(string title, IReadOnlyCollection<string> groupNames, string? defaultValue = null);
}
