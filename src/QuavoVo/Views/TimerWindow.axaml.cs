/*
 * Code-behind for a window that lists TrackingEntry rows of a TimerWindowViewModel and lets each
 * row's duration and description be edited in place. Focus loss is the commit point: Enter, or the
 * shortcut modifier with Enter, and Escape clear focus, and the LostFocus handlers then save or
 * discard. Escape sets a discard flag in a KeyDown handler that the matching LostFocus handler
 * reads and resets. The description text is captured on GotFocus so LostFocus can restore it or
 * detect a change. Button handlers forward to the view model's async methods, and the window keeps
 * at most one subscription to the view model's Entries collection, dropped on data context change
 * and on close.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Fenlevex.TimeClient.Models;
using Fenlevex.TimeClient.ViewModels;

namespace Fenlevex.TimeClient.Views;

public partial class TimerWindow : Window
{
    /// <summary>
    /// Meta is the Command key on macOS, so the commit shortcut is Command+Enter there and
    /// Ctrl+Enter elsewhere.
    /// </summary>
    private static readonly KeyModifiers ShortcutModifier = OperatingSystem.IsMacOS()
        ? KeyModifiers.Meta
        : KeyModifiers.Control;

    private void DescriptionKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: TrackingEntry } || DataContext is not TimerWindowViewModel vm)
            return;

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // The flag is set before focus is cleared, so DescriptionLostFocus sees it when the
            // box loses focus.
            _discardingDescription = true;
            ClearFocus();
            return;
        }

        if (e.Key != Key.Enter)
            return;

        // With ExtDescEnabled off, plain Enter commits; with it on, only Enter plus
        // ShortcutModifier commits, and a plain Enter stays unhandled so the box receives it.
        if (!vm.ExtDescEnabled || e.KeyModifiers.HasFlag(ShortcutModifier))
        {
            e.Handled = true;
            ClearFocus();
        }
    }

    private void DurationDisplayPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: TrackingEntry entry, Parent: Panel parent })
            return;
        if (!entry.CanEditDuration)
            return;
        // The duration editor is the first TextBox in the same panel as the display that was
        // pressed.
        var input = parent.Children.OfType<TextBox>().FirstOrDefault();
        if (input is null)
            return;

        e.Handled = true;
        entry.IsEditingDuration = true;
        // Focus is queued on the UI thread rather than set inside this pointer event.
        Dispatcher.UIThread.Post(() => input.Focus(), DispatcherPriority.Input);
    }

    private void DurationGotFocus(object? sender, GotFocusEventArgs e)
    {
        if (sender is not TextBox { DataContext: TrackingEntry entry } input)
            return;

        // The box is refilled from the entry's current duration and fully selected, so typing
        // replaces it.
        input.Text = TrackedTimeInput.Format(entry.Duration);
        input.SelectAll();
        entry.IsEditingDuration = true;
    }

    private async void DurationLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is not TextBox { DataContext: TrackingEntry entry } input)
            return;

        entry.IsEditingDuration = false;
        var text = input.Text;
        // The box is emptied after reading, so it holds no text between edits.
        input.Text = null;

        // After Escape the typed text is dropped and nothing is saved.
        if (_discardingDuration)
        {
            _discardingDuration = false;
            return;
        }

        if (DataContext is TimerWindowViewModel vm)
            await vm.SetTrackedTimeAsync(entry, text);
    }

    private void DurationKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox)
            return;

        // Escape and Enter both end the edit by clearing focus; only Escape sets the flag, so
        // Enter leads to a save in DurationLostFocus.
        if (e.Key == Key.Escape)
            _discardingDuration = true;
        else if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        ClearFocus();
    }

    private void WindowClosed(object? sender, EventArgs e)
    {
        // Removes the collection handler so the view model keeps no reference to the closed
        // window.
        DetachVm();
    }

    private TimerWindowViewModel? _subscribedVm;
    /// <summary>
    /// Both flags are set on Escape by the KeyDown handlers and reset by the matching LostFocus
    /// handler.
    /// </summary>
    private bool _discardingDescription;
    private bool _discardingDuration;
    /// <summary>
    /// Text the box held when it gained focus, the baseline for DescriptionLostFocus.
    /// </summary>
    private string _descriptionBeforeEdit = string.Empty;

    public TimerWindow()
    {
        InitializeComponent();
        // Each listed model type is shown through a text element from BoundTextTemplates.
        DataTemplates.Add(new FuncDataTemplate<BcCustomer>((_, _) => BoundTextTemplates.CreateCustomerText()));
        DataTemplates.Add(new FuncDataTemplate<BcProject>((_, _) => BoundTextTemplates.CreateProjectText()));
        DataTemplates.Add(new FuncDataTemplate<BcTask>((_, _) => BoundTextTemplates.CreateTaskText()));
        DataTemplates.Add(new FuncDataTemplate<BcWorkType>((_, _) => BoundTextTemplates.CreateWorkTypeText()));
        DataTemplates.Add(new FuncDataTemplate<BcWorkItem>((_, _) => BoundTextTemplates.CreateWorkItemText()));
        DataTemplates.Add(new FuncDataTemplate<BcResourceGroup>((_, _) => BoundTextTemplates.CreateResourceGroupText()));
        // The detail box takes Enter for a new line itself, so its keys are handled on their way in.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Source is TextBox { Name: "DetailDescriptionBox" } box)
                DescriptionKeyDown(box, e);
        }, RoutingStrategies.Tunnel);
        DataContextChanged += (_, _) =>
        {
            // The old subscription is dropped first, so a context that is not a
            // TimerWindowViewModel leaves none.
            DetachVm();
            if (DataContext is not TimerWindowViewModel vm)
                return;
            _subscribedVm = vm;
            vm.Entries.CollectionChanged += OnEntriesCollectionChanged;
        };
    }

    private void DetachVm()
    {
        if (_subscribedVm is not null)
            _subscribedVm.Entries.CollectionChanged -= OnEntriesCollectionChanged;
        _subscribedVm = null;
    }

    /// <summary>
    /// With no focus manager this does nothing, and no LostFocus handler runs.
    /// </summary>
    private void ClearFocus() => FocusManager?.ClearFocus();

    private async void NewEntryClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TimerWindowViewModel vm)
            await vm.CreateEntryAsync();
    }

    private async void StartStopClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: TrackingEntry entry } && DataContext is TimerWindowViewModel vm)
            await vm.ToggleTimerAsync(entry);
    }

    // The first press asks for confirmation, the second deletes.
    private async void DeleteClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: TrackingEntry entry } || DataContext is not TimerWindowViewModel vm)
            return;
        if (!entry.IsConfirmingDelete)
            entry.IsConfirmingDelete = true;
        else
            await vm.DeleteEntryAsync(entry);
    }

    private void DescriptionDisplayPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: TrackingEntry entry })
            return;
        // An edit in the detail box ends first, so the row's own box comes in for this edit.
        ClearFocus();
        entry.IsEditingDescription = true;
    }

    private void DescriptionGotFocus(object? sender, GotFocusEventArgs e)
    {
        if (sender is not TextBox { DataContext: TrackingEntry entry } box)
            return;
        _descriptionBeforeEdit = box.Text ?? string.Empty;
        // While the detail box is edited, the row's own description gets the detailEditing class,
        // removed again in DescriptionLostFocus.
        if (box.Name == "DetailDescriptionBox")
            RowDescription(box)?.Classes.Add("detailEditing");
        entry.IsEditingDescription = true;
    }

    // The row's own description, in the row that holds the box.
    private static ContentControl? RowDescription(Control box) =>
        box.FindAncestorOfType<StackPanel>()?.GetVisualDescendants().OfType<ContentControl>()
            .FirstOrDefault(c => c.Classes.Contains("description"));

    // Leaving the box saves what was typed; after Esc it puts the text from before the edit back.
    // Either way EndDescriptionEdit decides whether a description BC sent meanwhile is shown.
    private async void DescriptionLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is not TextBox { DataContext: TrackingEntry entry } box || DataContext is not TimerWindowViewModel vm)
            return;
        if (_discardingDescription)
        {
            _discardingDescription = false;
            box.Text = _descriptionBeforeEdit;
        }
        // With "a" before the edit, an Escape restores "a", so changed is false and nothing is
        // saved; typing "ab" and leaving saves.
        var changed = (box.Text ?? string.Empty) != _descriptionBeforeEdit;
        entry.EndDescriptionEdit(changed);
        RowDescription(box)?.Classes.Remove("detailEditing");
        if (changed)
            await vm.SaveDescriptionAsync(entry, box.Name == "DetailDescriptionBox");
    }

    private async void CalendarClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TimerWindowViewModel vm && await vm.GetCalendarUrlAsync() is { } url)
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void AboutClicked(object? sender, RoutedEventArgs e) =>
        new AboutWindow { DataContext = DataContext }.ShowDialog(this);
}
