/*
 * Keeps the channels DataGrid's column sort in step with app settings, scrolls once to the first
 * selected item, and sends Tab from the grid into the visible details control. A user sort raises
 * Sorting, which queues SaveSort to write settings. Settings changes flow back through
 * WatchSavedSort into RestoreSort. Each DataContext change disposes both subscriptions and
 * rebuilds them against the new view model.
 */
namespace ObsaNo.UI.Views.Navigation;

using System.Reactive.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ObsaNo.UI.Interfaces.Common;
using ObsaNo.UI.ViewModels.Navigation.Pages;
using ObsaNo.UI.Reactive;
using ReactiveUI;
using Avalonia.VisualTree;

public partial class ChannelsPageView : UserControl
{
    /// <summary>
    /// Held so the next DataContext change can dispose them, which stops an earlier view model from
    /// driving this grid.
    /// </summary>
    private IDisposable? _sortSubscription;
    private IDisposable? _scrollSubscription;

    public ChannelsPageView()
    {
        InitializeComponent(true);

        // Move focus into the details pane when Tab is pressed inside the DataGrid.
        ChannelsDataGrid.AddHandler(KeyDownEvent, OnDataGridKeyDown, RoutingStrategies.Tunnel);

        // Persist the column sort the user chose once the grid has applied it.
        ChannelsDataGrid.Sorting += (_, _) =>
            Dispatcher.UIThread.Post(SaveSort, DispatcherPriority.Background);

        // If the new context is not a ChannelsPageViewModel, both subscriptions are only disposed
        // and nothing is rebuilt.
        DataContextChanged += (_, _) =>
        {
            WatchSavedSort();
            ScrollToRestoredSelection();
        };
    }

    // Re-applies the persisted sort whenever it changes in the settings.
    private void WatchSavedSort()
    {
        _sortSubscription?.Dispose();

        if (DataContext is not ChannelsPageViewModel vm)
            return;

        // WhenAnyValue emits the current values at once, so the saved sort is applied on attach. A
        // sort the user makes is saved by SaveSort and echoes back here, and RestoreSort's
        // equality check then leaves the grid unchanged.
        _sortSubscription = vm.AppSettings
            .WhenAnyValue(x => x.ChannelsPage_SortProperty, x => x.ChannelsPage_SortDescending)
            .ObserveOn(UiScheduler.Instance)
            .Subscribe(sort =>
                Dispatcher.UIThread.Post(() => RestoreSort(sort.Property1, sort.Property2),
                    DispatcherPriority.Background));
    }

    // Scrolls the DataGrid to the first selection that becomes available.
    private void ScrollToRestoredSelection()
    {
        _scrollSubscription?.Dispose();

        if (DataContext is not ChannelsPageViewModel vm)
            return;

        // Take(1) means only the first non-null selection scrolls the grid, and later selections
        // do not move it.
        _scrollSubscription = vm
            .WhenAnyValue(x => x.SelectedItem)
            .WhereNotNull()
            .Take(1)
            .ObserveOn(UiScheduler.Instance)
            .Subscribe(channel => 
                Dispatcher.UIThread.Post(() => 
                    ChannelsDataGrid.ScrollIntoView(channel, column: null), 
                    DispatcherPriority.Background));
    }

    private void OnDataGridKeyDown(object? sender, KeyEventArgs e)
    {
        // The handler is registered for tunnelling, so it runs before the grid handles Tab.
        // Shift+Tab, or Tab with nothing selected, falls through to normal navigation.
        if (e.Key == Key.Tab && e.KeyModifiers == KeyModifiers.None && ChannelsDataGrid.SelectedItem is not null)
        {
            // IsGroupSelected decides which control is visible, and the first focusable, visible,
            // enabled descendant is taken in visual-tree order.
            var details = GroupDetails.IsVisible ? GroupDetails : (Control)ChannelDetails;
            var focusable = details.GetVisualDescendants()
                .OfType<InputElement>()
                .FirstOrDefault(element =>
                    element.Focusable && element.IsEffectivelyVisible && element.IsEffectivelyEnabled);

            // The event stays unhandled here, so the default Tab behaviour still runs.
            if (focusable is null)
                return;

            focusable.Focus(NavigationMethod.Tab);
            e.Handled = true;
        }
    }

    // Captures the grid's current column sort and writes it to settings.
    private void SaveSort()
    {
        if (DataContext is not ChannelsPageViewModel vm)
            return;

        var view = ChannelsDataGrid.CollectionView;
        if (view is null)
            return;

        // Only the first sort description is stored. With no sort, the path becomes null and
        // descending becomes false, and RestoreSort then ignores the null path.
        var sort = view.SortDescriptions.FirstOrDefault();
        vm.AppSettings.ChannelsPage_SortProperty = sort?.PropertyPath;
        vm.AppSettings.ChannelsPage_SortDescending = sort?.Direction == System.ComponentModel.ListSortDirection.Descending;
    }

    // Applies a single persisted column sort to the grid, validating the property path first.
    private void RestoreSort(string? propertyPath, bool descending)
    {
        if (string.IsNullOrEmpty(propertyPath))
            return;

        var view = ChannelsDataGrid.CollectionView;
        if (view is null)
            return;

        // The lookup is by a single public property name, so a dotted path such as "A.B" finds
        // nothing and is skipped.
        if (typeof(IChannelListItem).GetProperty(propertyPath) is null)
            return; // stale or unknown column; leave the default sort in place.

        var direction = descending
            ? System.ComponentModel.ListSortDirection.Descending
            : System.ComponentModel.ListSortDirection.Ascending;

        // Leave the grid alone when it already sorts by exactly this column and direction.
        var current = view.SortDescriptions.FirstOrDefault();
        if (view.SortDescriptions.Count == 1
            && current?.PropertyPath == propertyPath
            && current.Direction == direction)
        {
            return;
        }

        // Clearing first leaves exactly one active sort, matching the single column stored in
        // settings.
        view.SortDescriptions.Clear();
        view.SortDescriptions.Add(DataGridSortDescription.FromPath(propertyPath, direction));
    }

}
