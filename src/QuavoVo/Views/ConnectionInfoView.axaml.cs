/*
 * Copies the error details of a TimerWindowViewModel data context to the clipboard on a button
 * click, then briefly shows CopiedText.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Fenlevex.TimeClient.ViewModels;

namespace Fenlevex.TimeClient.Views;

public partial class ConnectionInfoView : UserControl
{
    public ConnectionInfoView()
    {
        InitializeComponent();
    }

    private async void CopyErrorDetailsClicked(object sender, RoutedEventArgs e) // calling it from xmal file button, so signature here
    {
        // Does nothing when the data context isn't that view model or has no details.
        if (DataContext is not TimerWindowViewModel vm || vm.GetErrorDetails() is not { } details)
            return;

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
            return;

        // A failed clipboard write ends the handler without showing the note.
        try
        {
            await clipboard.SetTextAsync(details);
        }
        catch (Exception)
        {
            return;
        }

        // Show "Copied" for a short time
        CopiedText.IsVisible = true;
        await Task.Delay(TimeSpan.FromSeconds(2));
        CopiedText.IsVisible = false;
    }
}
