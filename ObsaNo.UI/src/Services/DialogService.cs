/*
 * Builds and shows modal FluentAvalonia content dialogs and turns their button results into plain
 * return values. Each public method creates its own controls and dialog, so calls share no state
 * apart from two constants. The progress dialog is shown without waiting for it. It runs the
 * supplied work on the thread pool, then rewrites its own content, button text and style classes
 * to show the outcome. The group picker wires text, list and key events to local functions. These
 * re-rank the known names through MatchGroupNames and keep the primary button's label and enabled
 * state in step with the current choice.
 */
using Avalonia.Controls;
using FluentAvalonia.UI.Controls;
using ObsaNo.UI.Interfaces.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObsaNo.UI.Services;

public class DialogService : IDialogService
{
    /// <summary>
    /// Caps the rows put into the picker list after ranking; every group name is still ranked, only
    /// the shown list is cut.
    /// </summary>
    private const int MaxGroupPickerResults = 50;
    /// <summary>
    /// Characters treated as word breaks when comparing group names, so "News - Sports" splits into
    /// "News" and "Sports".
    /// </summary>
    private static readonly char[] GroupNameWordSeparators = [' ', '-', '_', '|', ':', '.', ',', '(', ')', '[', ']', '/'];

    /// <summary>
    /// Returns true only when Delete is chosen; Cancel or closing the dialog any other way gives
    /// false.
    /// </summary>
    public async Task<bool> ShowDeleteConfirmationDialogAsync(
        string itemName,
        string? additionalInformation = null)
    {
        StackPanel panel = new StackPanel();
        panel.Classes.Add("dialog-content");
        panel.Children.Add(new TextBlock
        {
            Text = $"Are you sure you want to delete this {itemName}?"
        });
        // The second line is added only for non-empty text, so a null or empty value leaves just
        // the question.
        if (!string.IsNullOrEmpty(additionalInformation))
        {
            panel.Children.Add(new TextBlock
            {
                Text = additionalInformation
            });
        }
        
        FAContentDialog dialog = new FAContentDialog
        {
            CloseButtonText = "Cancel",
            PrimaryButtonText = "Delete",
            DefaultButton = FAContentDialogButton.Primary,
            Title = $"Delete {itemName} Confirmation"
        };
        dialog.Classes.Add("dialog");
        dialog.Classes.Add("delete");
        dialog.Content = panel;

        FAContentDialogResult result = await dialog.ShowAsync();
        return result == FAContentDialogResult.Primary;
    }

    /// <summary>
    /// Returns once doWork finishes and leaves the dialog open showing the result; the user closes
    /// it with the same button that cancelled the work.
    /// </summary>
    public async Task ShowProgressDialogAsync(
        string title,
        Func<CancellationToken, Task<(bool IsError, string Detail)>> doWork)
    {
        // The Cancel button signals this token; doWork must observe it for cancelling to stop
        // anything.
        CancellationTokenSource cts = new();
        CancellationToken cancellationToken = cts.Token;

        FAContentDialog dialog = new FAContentDialog
        {
            CloseButtonText = "Cancel",
            DefaultButton = FAContentDialogButton.Close,
            Title = title
        };
        dialog.Classes.Add("dialog");
        dialog.Classes.Add("progress");
        // "running" is swapped for "complete" plus "success" or "error" once the work returns.
        dialog.Classes.Add("running");
        dialog.CloseButtonClick += (_, _) => cts.Cancel();
        dialog.ShowAsync(); // no await — non-blocking

        (bool isError, string detail) = await Task.Run(
            async () => await doWork(cancellationToken),
            cancellationToken);

        // The detail string replaces the dialog content and Cancel becomes Close, so the same open
        // dialog now reports the result.
        dialog.Content = detail;
        dialog.CloseButtonText = "Close";
        // Clearing first removes "running"; an error result, for example, leaves the classes
        // dialog, progress, complete and error.
        dialog.Classes.Clear();
        dialog.Classes.AddRange(["dialog", "progress", "complete", isError ? "error" : "success"]);
    }

    /// <summary>
    /// Confirmed is true only for Save; Value is the box's text either way, so callers must check
    /// Confirmed before using it.
    /// </summary>
    public async Task<(bool Confirmed, string? Value)> ShowTextPromptDialogAsync(
        string title,
        string? defaultValue = null)
    {
        TextBox valueTextBox = new TextBox { Text = defaultValue };
        StackPanel panel = new StackPanel();
        panel.Classes.Add("dialog-content");
        panel.Children.Add(valueTextBox);
        
        FAContentDialog dialog = new FAContentDialog
        {
            CloseButtonText = "Cancel",
            PrimaryButtonText = "Save",
            DefaultButton = FAContentDialogButton.Primary,
            Title = title,
            Content = panel
        };
        dialog.Classes.Add("dialog");
        // Focus and selection are applied once the dialog has opened, and selecting all lets
        // typing replace the default value at once.
        dialog.Opened += (_, _) =>
        {
            valueTextBox.Focus();
            valueTextBox.SelectAll();
        };
        
        FAContentDialogResult result = await dialog.ShowAsync();
        return (result == FAContentDialogResult.Primary, valueTextBox.Text);
    }

    /// <summary>
    /// Returns the chosen or typed group name, or null when cancelled; the name may be new, which
    /// the button label shows as Create Group.
    /// </summary>
    public async Task<string?> ShowGroupPickerDialogAsync(
        string title,
        IReadOnlyCollection<string> groupNames,
        string? defaultValue = null)
    {
        TextBox searchTextBox = new TextBox
        {
            Text = defaultValue,
            PlaceholderText = "Search or name a new group ..."
        };
        // MaxHeight makes the list scroll instead of growing the dialog when many names match.
        ListBox groupsListBox = new ListBox{MaxHeight = 300};
        StackPanel panel = new StackPanel();
        panel.Classes.Add("dialog-content");
        panel.Children.Add(searchTextBox);
        panel.Children.Add(groupsListBox);
        
        FAContentDialog dialog = new FAContentDialog
        {
            CloseButtonText = "Cancel",
            DefaultButton = FAContentDialogButton.Primary,
            Title = title,
            Content = panel
        };
        dialog.Classes.Add("dialog");

        // Trimmed, so "  News " and "News" are treated alike; null when the box has no text.
        string? GetTypedName() => searchTextBox.Text?.Trim();

        string? GetValue()
        {
            // A selected list item wins over the typed text, so typing "new" while "News" is
            // highlighted returns "News".
            if (groupsListBox.SelectedItem is string selected) return selected;
            // Whitespace-only text trims to empty and gives null, which disables the primary
            // button.
            return string.IsNullOrEmpty(GetTypedName()) ? null : GetTypedName();
        }

        void UpdatePrimaryButton()
        {
            string? value = GetValue();
            // Case is ignored, so typing "news" while "News" exists counts as existing and shows
            // Add to Group.
            bool existingSelected = value != null && groupNames.Contains(value, StringComparer.OrdinalIgnoreCase);
            dialog.IsPrimaryButtonEnabled = value != null;
            // With no value the button is disabled, so its label then only reads Add to Group; a
            // value not among the names reads Create Group.
            dialog.PrimaryButtonText = existingSelected || value == null
                ? "Add to Group"
                : "Create Group";
        }

        void RefreshMatches(bool preselectBestMatch)
        {
            // Ranking always starts from all names and the whole typed text, so every change
            // recomputes the list from scratch.
            List<string> matches = MatchGroupNames(groupNames, GetTypedName())
                .Take(MaxGroupPickerResults)
                .ToList();
            groupsListBox.ItemsSource = matches;
            groupsListBox.IsVisible = matches.Count > 0;
            // When opened with a default value the best-ranked match is preselected; while typing,
            // only a case-insensitive exact match is selected, so a partial search does not pick a
            // group by itself.
            groupsListBox.SelectedItem = preselectBestMatch
                ? matches.FirstOrDefault()
                : matches.FirstOrDefault(name => name.Equals(GetTypedName(), StringComparison.OrdinalIgnoreCase));
            UpdatePrimaryButton();
        }

        // Runs once before the handlers are attached, so the list and button reflect the default
        // value when the dialog opens.
        RefreshMatches(preselectBestMatch: !string.IsNullOrWhiteSpace(defaultValue));
        searchTextBox.TextChanged += (_, _) => RefreshMatches(preselectBestMatch: false);
        groupsListBox.SelectionChanged += (_, _) => UpdatePrimaryButton();
        searchTextBox.KeyDown += (_, e)=>
        {
            // Only the Down key with at least one listed item moves focus from the search box into
            // the list.
            if (e.Key != global::Avalonia.Input.Key.Down || groupsListBox.ItemCount == 0)
            {
                return;
            }
            // SelectedIndex is -1 when nothing is selected; Math.Max turns that into the first
            // item and keeps any existing selection.
            groupsListBox.SelectedIndex = Math.Max(
                groupsListBox.SelectedIndex, 0);
            // When no container exists for that index, the null check skips focusing and focus
            // stays in the box.
            groupsListBox.ContainerFromIndex(groupsListBox.SelectedIndex)?.Focus();
            // Marking the key handled stops the text box from also processing Down.
            e.Handled = true;
        };
        dialog.Opened += (_, _) =>
        {
            searchTextBox.Focus();
            searchTextBox.SelectAll();
        };

        FAContentDialogResult result = await dialog.ShowAsync();
        // Read after closing, so the value is whatever was selected or typed when Primary was
        // pressed.
        return result == FAContentDialogResult.Primary ? GetValue() : null;
    }

    /// <summary>
    /// Splits a group name into words so groups can be matched regardless of the
    /// word order.
    /// </summary>
    private static string[] SplitIntoWords(string text) =>
        text.Split(GroupNameWordSeparators, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Returns the group names that match the search text, best match first:
    /// exact matches, then names whose words all occur in the search text,
    /// names that contain the search text, and names that have a word starting
    /// with each word of the search text. Ties are ordered by the number of words
    /// (most first), then alphabetically. Without search text all names are
    /// returned alphabetically.
    /// </summary>
    private static IEnumerable<string> MatchGroupNames(IEnumerable<string> groupNames, string? searchText)
    {
        // Blank search text lists every name alphabetically, with no filtering.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return groupNames.Order(StringComparer.OrdinalIgnoreCase);
        }
        string search = searchText.Trim();
        string[] searchWords = SplitIntoWords(search);
        return groupNames
            .Select(name =>
            {
                // A name made only of separators yields no words; the Length check below keeps it
                // from matching every search through rank 1.
                string[] nameWords = SplitIntoWords(name);
                // Example with search "sports news": "Sports News" ranks 0. "News" ranks 1, as its
                // only word occurs in the search. "Daily Sports News" ranks 2 by containment.
                // "Sportsnet Newsroom" ranks 3 by word prefixes. "Weather" gets null and is
                // dropped.
                int? rank =
                    name.Equals(search, StringComparison.OrdinalIgnoreCase) ? 0
                    : nameWords.Length > 0 && nameWords.All(w => searchWords.Contains(w, StringComparer.OrdinalIgnoreCase)) ? 1
                    : name.Contains(search, StringComparison.OrdinalIgnoreCase) ? 2
                    : searchWords.All(sw => nameWords.Any(w => w.StartsWith(sw, StringComparison.OrdinalIgnoreCase))) ? 3
                    : null;
                // The word count breaks ties; for search "news sports extra", "Sports News" (2
                // words) comes before "News" (1 word), both rank 1.
                return (Name: name, Rank: rank, Count: nameWords.Length);
            })
            .Where(match => match.Rank != null)
            .OrderBy(match => match.Rank)
            .ThenByDescending(match => match.Count)
            .ThenBy(match => match.Name, StringComparer.OrdinalIgnoreCase)
            .Select(match => match.Name);
    }
}
