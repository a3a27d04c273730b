/*
 * A toolbar control that exposes grouping, sort, search text, grid-view and filter state as
 * dependency properties, so a host can bind to them, and reports user actions through four events.
 * The selection handlers forward the newly selected string through GroupingChanged or SortChanged.
 * The button handlers raise RefreshRequested or ClearFilterRequested. HandCursorButton is a Button
 * that shows a hand cursor.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;

namespace SyreTo.Winui3.Controls;


public sealed partial class GalleryToolbar : UserControl
{
    /// <summary>
    /// Defaults to "Date". The grouping selection handler never writes this property; it only
    /// raises GroupingChanged.
    /// </summary>
    public static readonly DependencyProperty SelectedGroupingProperty =
        DependencyProperty.Register("SelectedGrouping", typeof(string), typeof(GalleryToolbar), new PropertyMetadata("Date"));

    public static readonly DependencyProperty SelectedSortProperty =
        DependencyProperty.Register("SelectedSort", typeof(string), typeof(GalleryToolbar), new PropertyMetadata("DateTaken"));

    public static readonly DependencyProperty SearchTextProperty =
        DependencyProperty.Register("SearchText", typeof(string), typeof(GalleryToolbar), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IsGridViewProperty =
        DependencyProperty.Register("IsGridView", typeof(bool), typeof(GalleryToolbar), new PropertyMetadata(true));

    public static readonly DependencyProperty IsFilteredProperty =
        DependencyProperty.Register("IsFiltered", typeof(bool), typeof(GalleryToolbar), new PropertyMetadata(false));

    public string SelectedGrouping
    {
        get => (string)GetValue(SelectedGroupingProperty);
        set => SetValue(SelectedGroupingProperty, value);
    }

    public string SelectedSort
    {
        get => (string)GetValue(SelectedSortProperty);
        set => SetValue(SelectedSortProperty, value);
    }

    public string SearchText
    {
        get => (string)GetValue(SearchTextProperty);
        set => SetValue(SearchTextProperty, value);
    }

    public bool IsGridView
    {
        get => (bool)GetValue(IsGridViewProperty);
        set => SetValue(IsGridViewProperty, value);
    }

    public bool IsFiltered
    {
        get => (bool)GetValue(IsFilteredProperty);
        set => SetValue(IsFilteredProperty, value);
    }

    /// <summary>
    /// Both string events carry the newly selected item itself, not the value of SelectedGrouping
    /// or SelectedSort.
    /// </summary>
    public event EventHandler<string> GroupingChanged;
    public event EventHandler<string> SortChanged;
    public event EventHandler RefreshRequested;
    public event EventHandler ClearFilterRequested;

    public GalleryToolbar()
    {
        this.InitializeComponent();
    }

    private void GroupingComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // AddedItems is empty when the selection is cleared, and items that are not strings (such
        // as ComboBoxItem wrappers) fail the pattern match, so no event fires in either case.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is string grouping)
        {
            GroupingChanged?.Invoke(this, grouping);
        }
    }

    private void SortingComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is string sort)
        {
            SortChanged?.Invoke(this, sort);
        }
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ClearFilterButton_Click(object sender, RoutedEventArgs e)
    {
        // SearchText is emptied before the event is raised, so subscribers that read SearchText
        // already see the cleared value.
        SearchText = string.Empty;
        ClearFilterRequested?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Button with pointer (hand) cursor
/// </summary>
public class HandCursorButton : Button
{
    public HandCursorButton()
    {
        // ProtectedCursor is protected on UIElement, so it can only be set from a derived class
        // like this one.
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
    }
}
