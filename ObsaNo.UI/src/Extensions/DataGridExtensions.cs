/*
 * Attached SelectedItems for a DataGrid: the bound list is refilled from the grid's selection each
 * time the selection changes, so a view model can act on several selected rows.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;

namespace ObsaNo.UI.Extensions;

public static class DataGridExtensions
{
    public static readonly AttachedProperty<IList?> SelectedItemsProperty =
        AvaloniaProperty.RegisterAttached<DataGrid, IList?>("SelectedItems", typeof(DataGridExtensions));

    static DataGridExtensions()
    {
        SelectedItemsProperty.Changed.AddClassHandler<DataGrid>((grid, _) =>
        {
            grid.SelectionChanged -= OnSelectionChanged;
            grid.SelectionChanged += OnSelectionChanged;
        });
    }

    public static IList? GetSelectedItems(DataGrid grid) => grid.GetValue(SelectedItemsProperty);

    public static void SetSelectedItems(DataGrid grid, IList? value) => grid.SetValue(SelectedItemsProperty, value);

    private static void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not DataGrid grid || GetSelectedItems(grid) is not { } selectedItems)
        {
            return;
        }

        selectedItems.Clear();
        foreach (object? item in grid.SelectedItems)
        {
            selectedItems.Add(item);
        }
    }
}
