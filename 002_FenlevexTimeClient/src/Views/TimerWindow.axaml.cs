using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Fenlevex.TimeClient.Models;
using Fenlevex.TimeClient.ViewModels;

namespace Fenlevex.TimeClient.Views;

public partial class TimerWindow : Window
{
    /// <summary>
    /// Command on macOS, Control elsewhere.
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
            // The flag is set before ClearFocus so the description's lost-focus handling sees it
            // and discards.
            _discardingDescription = true;
            ClearFocus();
            return;
        }

        if (e.Key != Key.Enter)
            return;

        // With extended descriptions, a bare Enter stays in the box so it can add a line; only the
        // shortcut modifier commits.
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
        var input = parent.Children.OfType<TextBox>().FirstOrDefault();
        if (input is null)
            return;

        e.Handled = true;
        entry.IsEditingDuration = true;
        // Posted at Input priority so focus moves after the press finishes; focusing inside the
        // handler could be undone by the ongoing pointer handling.
        Dispatcher.UIThread.Post(() => input.Focus(), DispatcherPriority.Input);
    }

    private void DurationGotFocus(object? sender, GotFocusEventArgs e)
    {
        if (sender is not TextBox { DataContext: TrackingEntry entry } input)
            return;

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
        // Cleared before the discard check so a discarded edit leaves no stale text; GotFocus
        // refills it from the entry next time.
        input.Text = null;

        // Escape in DurationKeyDown sets this flag before ClearFocus, so the lost-focus that
        // follows skips saving; the flag is reset so the next edit saves normally.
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

        if (e.Key == Key.Escape)
            _discardingDuration = true;
        else if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        ClearFocus();
    }

    private void WindowClosed(object? sender, EventArgs e)
    {
        DetachVm();
    }
}
