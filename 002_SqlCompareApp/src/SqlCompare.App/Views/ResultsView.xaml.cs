/*
 * Drives the grouped results grid: a sticky overlay that repeats the header of the group owning
 * the topmost visible row, right-click row selection with a hand-opened context menu, and
 * click-to-toggle group headers. Scroll, size and data context changes, plus every toggle, funnel
 * into UpdateStickyHeader, which walks the live visual tree to measure column headers, rows and
 * group header borders. Toggles go to the view model by group name. The overlay refresh after a
 * toggle is queued at Background priority so it measures the regenerated layout.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SqlCompare.App.Converters;
using SqlCompare.App.Services;
using SqlCompare.App.ViewModels;

namespace SqlCompare.App.Views;

/// <summary>
/// The grouped result view: sticky group header bar plus collapsible groups
/// (header click toggles; collapse state lives in the view model and survives
/// re-sync/filter/sort refreshes).
/// </summary>
public partial class ResultsView : UserControl
{
    /// <summary>
    /// Shared converter instance, used only to compute the overlay's tinted background.
    /// </summary>
    private static readonly KindToBrushConverter KindBrush = new();
    /// <summary>
    /// Group name the overlay currently stands for, or null while it is hidden; the sticky header
    /// click toggles this group.
    /// </summary>
    private string? _stickyGroup;

    public ResultsView()
    {
        InitializeComponent();

        // ScrollChanged bubbles up from the grid's inner ScrollViewer, so a routed handler on the
        // grid sees every scroll.
        ResultsGrid.AddHandler(
            ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler((_, _) => UpdateStickyHeader()));
        ResultsGrid.SizeChanged += (_, _) => UpdateStickyHeader();

        // Select the row under the cursor on right-click, so the context menu
        // and its copy commands target what was clicked.
        ResultsGrid.PreviewMouseRightButtonDown += ResultsGrid_PreviewMouseRightButtonDown;
        ResultsGrid.ContextMenuOpening += ResultsGrid_ContextMenuOpening;
        CopyGuard.Attach(this,
            () => ViewModel?.License.IsAllowed ?? true,
            () => _ = ViewModel?.RequireLicenseAsync("Copying"));

        // Queued at Background so the new items are laid out before the overlay measures rows.
        DataContextChanged += (_, _) => Dispatcher.BeginInvoke(
            DispatcherPriority.Background, new System.Action(UpdateStickyHeader));

        // Diagnostic: time from view model creation to the first layout of
        // this view. Only logged when debug logging is on.
        Loaded += (_, _) =>
        {
            // Skips the dispatch when logging is off or no results view model is bound.
            if (!DebugLog.Enabled || ViewModel is not { } vm)
                return;
            // ContextIdle runs after pending layout and render work, so the elapsed time
            // approximates the first completed layout.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle,
                new System.Action(() => DebugLog.Write(
                    $"results view first layout: {vm.Created.Elapsed.TotalMilliseconds:0} ms after view model")));
        };
    }

    private ResultsViewModel? ViewModel => DataContext as ResultsViewModel;

    private void ResultsGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Climbs from the clicked element to a row or the grid itself; clicks on headers or empty
        // space stop at the DataGrid and select nothing.
        var dep = e.OriginalSource as DependencyObject;
        while (dep is not null && dep is not DataGridRow && dep is not DataGrid)
            dep = VisualTreeHelper.GetParent(dep);

        // An already selected row is left alone, so right-clicking inside a multi-row selection
        // keeps that selection.
        if (dep is DataGridRow { IsSelected: false } row)
        {
            ResultsGrid.SelectedItem = row.Item;
            row.Focus();
        }
    }

    private void ResultsGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // A ContextMenu lives in its own popup, so the grid's DataContext and placement are set
        // explicitly each time before it opens.
        e.Handled = true;
        if (ResultsGrid.ContextMenu is not { } menu)
            return;
        menu.PlacementTarget = ResultsGrid;
        menu.DataContext = DataContext;
        menu.IsOpen = true;
    }

    private void GroupHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is CollectionViewGroup group
            && ViewModel is { } vm)
        {
            // A group with a null name is toggled under the empty string.
            vm.ToggleGroup(group.Name?.ToString() ?? "");
            e.Handled = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(UpdateStickyHeader));
        }
    }

    private void StickyHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Nothing to toggle while the overlay is hidden.
        if (_stickyGroup is null || ViewModel is not { } vm)
            return;
        vm.ToggleGroup(_stickyGroup);
        e.Handled = true;
        // The null check covers a group whose item is not currently in the visual tree.
        FindGroupItem(_stickyGroup)?.BringIntoView();
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(UpdateStickyHeader));
    }

    /// <summary>
    /// Shows the sticky header whenever the topmost visible row belongs to a
    /// group whose own header is not visible below the column headers. Called
    /// on scroll, size change, data context change and group toggles.
    /// </summary>
    private void UpdateStickyHeader()
    {
        ResultsViewModel? vm = ViewModel;
        // Until the grid is loaded there are no rows to measure, so the overlay stays hidden.
        if (vm is null || !ResultsGrid.IsLoaded)
        {
            StickyHeader.Visibility = Visibility.Collapsed;
            return;
        }

        System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter? headerPresenter =
            FindChild<System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter>(ResultsGrid);
        // Bottom edge of the column headers in grid coordinates; it stays 0 when the presenter is
        // missing or not yet measured.
        double headerBottom = 0;
        if (headerPresenter is { ActualHeight: > 0 })
            headerBottom = headerPresenter.TransformToAncestor(ResultsGrid)
                .Transform(new Point(0, headerPresenter.ActualHeight)).Y;

        // Topmost visible row (below the column headers).
        DataGridRow? topRow = null;
        // Rows come in visual-tree order, not screen order, so the smallest top offset is tracked.
        var bestY = double.MaxValue;
        foreach (DataGridRow row in FindChildren<DataGridRow>(ResultsGrid))
        {
            if (row.ActualHeight <= 0 || !row.IsVisible)
                continue;
            var top = row.TransformToAncestor(ResultsGrid).Transform(new Point(0, 0)).Y;
            // Rows that end at or above the header edge plus one pixel are hidden behind the
            // headers. With a header edge of 30, a row at 8 with height 22 ends at 30 and is
            // skipped, while a row at 10 ending at 32 counts.
            if (top + row.ActualHeight <= headerBottom + 1)
                continue;
            if (top < bestY)
            {
                bestY = top;
                topRow = row;
            }
        }

        var rowVm = topRow?.Item as ResultRowViewModel;
        var groupHeaderVisible = false;
        if (topRow is not null)
        {
            // If the topmost visible row belongs to a group whose own header
            // is visible below the column header, no overlay is needed.
            DependencyObject? p = topRow;
            while (p is not null && p is not System.Windows.Controls.GroupItem)
                p = VisualTreeHelper.GetParent(p);
            // The first Border under the GroupItem is treated as the group header. Its bottom edge
            // must lie below the column headers for the header to count as visible.
            if (p is System.Windows.Controls.GroupItem groupItem
                && FindChild<Border>(groupItem) is { IsVisible: true } headerBorder)
            {
                var headerTop = headerBorder.TransformToAncestor(ResultsGrid)
                    .Transform(new Point(0, headerBorder.ActualHeight)).Y;
                groupHeaderVisible = headerTop > headerBottom + 1;
            }
        }

        // The overlay is hidden when there is no top row, when the row is not a result row, or
        // when its group's own header already shows.
        if (rowVm is null || groupHeaderVisible)
        {
            _stickyGroup = null;
            StickyHeader.Visibility = Visibility.Collapsed;
            return;
        }

        // The row's Status is the group key, the same value passed to ToggleGroup and GroupCount.
        _stickyGroup = rowVm.Status;
        StickyName.Text = rowVm.Status;
        StickyCount.Text = vm.GroupCount(rowVm.Status).ToString();
        // The solid brush colours the border and count pill. The same status, converted with the
        // "tint" parameter, supplies the bar background.
        var brush = KindToBrushConverter.Solid(rowVm.Status);
        StickyBar.BorderBrush = brush;
        StickyBar.Background = (Brush)KindBrush.Convert(
            rowVm.Status, typeof(Brush), "tint", CultureInfo.InvariantCulture);
        StickyCountPill.Background = brush;

        // Keep the overlay clear of a visible vertical scrollbar.
        var vBar = FindChild<System.Windows.Controls.Primitives.ScrollBar>(
            ResultsGrid, s => s.Orientation == Orientation.Vertical);
        // The right margin reserves a visible vertical scrollbar's width, and the top margin pins
        // the overlay just under the column headers.
        var rightReserve = vBar is not null && vBar.Visibility == Visibility.Visible
            ? vBar.ActualWidth
            : 0;
        StickyHeader.Margin = new Thickness(0, headerBottom, rightReserve, 0);
        StickyHeader.Visibility = Visibility.Visible;
    }

    private GroupItem? FindGroupItem(string group)
    {
        // Uses an ordinal comparison of the group name, so a case difference is no match; returns
        // null when no GroupItem matches.
        return FindChild<GroupItem>(ResultsGrid, gi =>
            gi.DataContext is CollectionViewGroup g &&
            string.Equals(g.Name?.ToString(), group, StringComparison.Ordinal));
    }

    /// <summary>
    /// Lazy depth-first pre-order walk yielding every descendant of type T, including matches
    /// nested inside other matches; the parent itself is not yielded.
    /// </summary>
    private static IEnumerable<T> FindChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t)
                yield return t;
            foreach (var descendant in FindChildren<T>(child))
                yield return descendant;
        }
    }

    /// <summary>
    /// Depth-first search for the first descendant of type T that passes the predicate, or any T
    /// when none is given. The parent itself is never tested, and null means no match.
    /// </summary>
    private static T? FindChild<T>(
            DependencyObject parent, System.Func<T, bool>? predicate = null)
        where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t && (predicate is null || predicate(t)))
                return t;
            if (FindChild(child, predicate) is { } hit)
                return hit;
        }
        return null;
    }
}
