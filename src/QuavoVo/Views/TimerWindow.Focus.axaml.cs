/*
 * Moves keyboard focus and scroll position in the timer window. When an item is added to the
 * entries collection, two callbacks are posted at Loaded priority: one scrolls to the end, the
 * other focuses the first text box in the new item's container. Focusing an entry's autocomplete
 * clears and opens it, then restores the old selection if it closes without a pick. Description
 * boxes take focus once attached to the visual tree.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Fenlevex.TimeClient.Models;

namespace Fenlevex.TimeClient.Views;

public partial class TimerWindow : Window
{
    private void OnEntriesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Removes, resets, replaces and moves are ignored.
        if (e.Action != NotifyCollectionChangedAction.Add || e.NewItems is null)
            return;

        // If one change adds several entries, only the last is scrolled to and focused.
        var newEntry = e.NewItems.Cast<TrackingEntry>().LastOrDefault();
        if (newEntry is null) return;

        // Defer to after the layout pass so the new container exists.
        Dispatcher.UIThread.Post(() =>
        {
            EntriesScrollViewer.ScrollToEnd();
        }, DispatcherPriority.Loaded);

        Dispatcher.UIThread.Post(() =>
        {
            // The index is looked up when the callback runs, not when the event fires, because the
            // entry may have moved or been removed by then.
            var idx = _subscribedVm?.Entries.IndexOf(newEntry) ?? -1;
            if (idx < 0) return;
            var container = EntriesList.ContainerFromIndex(idx);
            if (container is null) return;

            var textBox = container
                .GetVisualDescendants()
                .OfType<TextBox>()
                .FirstOrDefault();
            textBox?.Focus();
        }, DispatcherPriority.Loaded);
    }

    // Clicking into an entry's autocomplete clears its text so the whole
    // list shows; if the dropdown closes without a pick, the previous
    // selection is put back.
    private void EntryAutoComplete_GotFocus(object? sender, GotFocusEventArgs e)
    {
        if (sender is not AutoCompleteBox acb) return;
        var entry = acb.DataContext as TrackingEntry;
        // The selection is captured now because clearing the text in the posted callback can drop
        // it.
        object? savedItem = acb.SelectedItem;

        Dispatcher.UIThread.Post(() =>
        {
            if (entry is not null) entry.IsLoadingLookups = true;
            acb.Text = string.Empty;
            acb.IsDropDownOpen = true;
            if (entry is not null) entry.IsLoadingLookups = false;
            // The handler removes itself on the first close, so it runs once per focus.
            acb.DropDownClosed += RestoreIfNothingPicked;
        });

        void RestoreIfNothingPicked(object? s, EventArgs ev)
        {
            acb.DropDownClosed -= RestoreIfNothingPicked;
            if (acb.SelectedItem is not null) return;
            if (savedItem is null) return;
            if (entry is not null) entry.IsLoadingLookups = true;
            try
            {
                // The finally block lowers IsLoadingLookups again even if setting the selection
                // throws.
                acb.SelectedItem = savedItem;
            }
            finally
            {
                if (entry is not null) entry.IsLoadingLookups = false;
            }
        }
    }

    private void DescriptionBox_AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not TextBox textBox) return;
        Dispatcher.UIThread.Post(() => textBox.Focus(), DispatcherPriority.Loaded);
    }

    private void DetailDescriptionBox_AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not TextBox textBox) return;
        Dispatcher.UIThread.Post(() => textBox.Focus(), DispatcherPriority.Loaded);
    }
}
