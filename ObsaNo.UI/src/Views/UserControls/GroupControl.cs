/*
 * Holds a loaded channel group and keeps the template's PART_ChannelsGrid sorted by VideoQuality,
 * highest first. Each ItemsSource change queues a re-sort on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using ObsaNo.UI.ViewModels.Channel;

namespace ObsaNo.UI.Views.UserControls;

public class GroupControl : TemplatedControl
{
    public static readonly StyledProperty<LoadedGroupViewModel> LoadedGroupProperty =
        AvaloniaProperty.Register<GroupControl, LoadedGroupViewModel>(nameof(LoadedGroup));

    public LoadedGroupViewModel LoadedGroup
    {
        get => GetValue(LoadedGroupProperty);
        set => SetValue(LoadedGroupProperty, value);
    }

    private IDisposable? _itemsSourceSubscription;

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Drops the watch on a previous template's grid, so re-applying the template leaves no old
        // grid subscribed.
        _itemsSourceSubscription?.Dispose();

        if (e.NameScope.Find<DataGrid>("PART_ChannelsGrid") is not { } grid)
            return;

        _itemsSourceSubscription = grid.GetObservable(DataGrid.ItemsSourceProperty).Subscribe(_ =>
        {
            // Background priority defers the sort until the current ItemsSource change has been
            // processed.
            Dispatcher.UIThread.Post(() => SortByQuality(grid), DispatcherPriority.Background);
        });
    }

    private static void SortByQuality(DataGrid grid)
    {
        if (grid.CollectionView is not { } view)
            return;

        // Clearing first discards any earlier sort, leaving VideoQuality as the only sort key.
        view.SortDescriptions.Clear();
        view.SortDescriptions.Add(DataGridSortDescription.FromPath("VideoQuality", ListSortDirection.Descending));
    }
}
