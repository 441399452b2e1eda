using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Fenlevex.TimeClient.Models;
using Fenlevex.TimeClient.ViewModels;
using Fenlevex.TimeClient.Views;
using Xunit;

namespace QuavoVo.Tests;

public class EntryJobTests
{
    /// <summary>
    /// Creates an entry through the view model and returns the last item of Entries, which is where
    /// the first test proves a new entry goes.
    /// </summary>
    private static async Task<(TimerWindowViewModel Vm, TrackingEntry Entry)> NewEntryAsync()
    {
        var vm = await Bc.LoadedViewModelAsync();
        await vm.CreateEntryAsync();
        return (vm, vm.Entries[^1]);
    }

    /// <summary>
    /// Reads the entry back by its BcId. The result is null once BC no longer holds the entry, and
    /// the delete test relies on that.
    /// </summary>
    private static async Task<BcTimeTrackingEntry?> InBcAsync(TrackingEntry entry) => await Bc.NewApi().GetEntryAsync(entry.BcId!.Value);

    [AvaloniaFact]
    public async Task ANewEntryIsCreatedInBcAndAddedAtTheEndReadyForItsDescription()
    {
        var vm = await Bc.LoadedViewModelAsync();
        var before = vm.Entries.ToList();
        await vm.CreateEntryAsync();
        var entry = vm.Entries[^1];

        // The list must be the old list with the new entry appended, so creating an entry neither
        // reorders nor replaces earlier ones.
        Assert.Equal([.. before, entry], vm.Entries);
        Assert.NotNull(await InBcAsync(entry));
        Assert.True(entry.IsEditingDescription);
        Assert.True(entry.DurationEditable);
    }

    [AvaloniaFact]
    public async Task StartThenStopRunsTheTimerOnBcsClock()
    {
        var (vm, entry) = await NewEntryAsync();

        await vm.ToggleTimerAsync(entry);
        Assert.True(entry.IsRunning);
        Assert.False(entry.CanEditDuration);

        // The clock is pinned 90 s after a moment taken after the start call returned, so the stop
        // sees at least 90 s plus the short gap since the real start. The 85–95 range below leaves
        // room for that gap.
        var started = DateTime.UtcNow;
        Bc.StandIn.UtcNow = () => started.AddSeconds(90);
        try
        {
            await vm.ToggleTimerAsync(entry);
        }
        finally
        {
            Bc.StandIn.UtcNow = () => DateTime.UtcNow;
        }
        Assert.False(entry.IsRunning);
        Assert.InRange(entry.Duration.TotalSeconds, 85, 95);
        // The shown duration must equal BC's stored milliseconds exactly, so after stopping the
        // entry carries BC's figure.
        Assert.Equal(entry.Duration, TimeSpan.FromMilliseconds((await InBcAsync(entry))!.TrackedDurationInMilliseconds));
    }

    [AvaloniaFact]
    public async Task DescriptionsAreSavedToBc()
    {
        var (vm, entry) = await NewEntryAsync();
        entry.Description = "Short";
        entry.ExtendedDescription = "Line one\nLine two";

        // Each call writes one field: extended false sends Description and extended true sends
        // ExtendedDescription. The newline in the second value survives the round trip.
        await vm.SaveDescriptionAsync(entry, extended: false);
        await vm.SaveDescriptionAsync(entry, extended: true);

        var bc = await InBcAsync(entry);
        Assert.Equal("Short", bc!.Description);
        Assert.Equal("Line one\nLine two", bc.ExtendedDescription);
    }

    [AvaloniaFact]
    public async Task TrackedTimeIsSetFromClockOrDecimalInput()
    {
        var (vm, entry) = await NewEntryAsync();

        // A comma reads as a decimal separator, so 1,5 hours is 90 minutes, or 5,400,000 ms in BC.
        await vm.SetTrackedTimeAsync(entry, "1,5");

        Assert.Equal(TimeSpan.FromMinutes(90), entry.Duration);
        Assert.Equal(5_400_000, (await InBcAsync(entry))!.TrackedDurationInMilliseconds);
        Assert.False(vm.HasErrorDetails);
    }

    /// <summary>
    /// Each bad text gives its own message: abc fails the hh:mm form and 24:00 is a full day, which
    /// is too long. A null Exception marks the error as a validation message, and BC's tracked time
    /// stays at zero.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("abc", "Enter the tracked time as hh:mm")]
    [InlineData("24:00", "less than 24 hours")]
    public async Task TrackedTimeThatCantBeReadShowsItsOwnErrorAndSavesNothing(string text, string message)
    {
        var (vm, entry) = await NewEntryAsync();

        await vm.SetTrackedTimeAsync(entry, text);

        Assert.Contains(message, vm.Error!.Message);
        Assert.Null(vm.Error.Exception);
        Assert.Equal(0, (await InBcAsync(entry))!.TrackedDurationInMilliseconds);
    }

    [AvaloniaFact]
    public async Task ARefusalFromBcShowsAsTheErrorWithItsDetails()
    {
        var (vm, entry) = await NewEntryAsync();
        // While the timer runs, BC refuses a tracked-time change. The view model shows BC's own
        // sentence and keeps BC's response in the error details.
        await vm.ToggleTimerAsync(entry);

        await vm.SetTrackedTimeAsync(entry, "1:00");

        Assert.Equal("You cannot change the tracked time while the timer is running.", vm.Error!.Message);
        Assert.Contains("-- Business Central response --", vm.GetErrorDetails());
    }

    [AvaloniaFact]
    public async Task DeletingTakesTheEntryOutOfTheListAndBc()
    {
        var (vm, entry) = await NewEntryAsync();

        await vm.DeleteEntryAsync(entry);

        Assert.DoesNotContain(entry, vm.Entries);
        Assert.Null(await InBcAsync(entry));
    }

    // The window over a new entry, and the row that shows it.
    private static async Task<(TimerWindow Window, Control Row, TrackingEntry Entry)> ShowNewEntryAsync()
    {
        var (vm, entry) = await NewEntryAsync();
        var window = new TimerWindow { DataContext = vm };
        window.Show();
        // RunJobs after Show lets layout build the item containers, so ContainerFromIndex can find
        // the new entry's row.
        Dispatcher.UIThread.RunJobs();
        // The window has a single ItemsControl, and the new entry's row is its container at the
        // last index.
        return (window, (Control)window.GetVisualDescendants().OfType<ItemsControl>().Single().ContainerFromIndex(vm.Entries.Count - 1)!, entry);
    }

    // Types into a box of the window and ends with a key; waits for what the key starts to finish.
    private static async Task TypeAsync(TimerWindow window, TextBox box, string text, PhysicalKey key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        // Pending layout runs first, so a box shown by a just-set editing flag exists and can take
        // focus. Focus must succeed, or the key would go to another control.
        Dispatcher.UIThread.RunJobs();
        Assert.True(box.Focus());
        // The text is set directly rather than typed, and only the closing key is pressed.
        box.Text = text;
        window.KeyPressQwerty(key, modifiers);
        // The key starts an asynchronous save. The delay lets BC answer, and RunJobs then applies
        // what was posted to the UI thread.
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task InTheWindowEnterSavesTheTrackedTimeAndEscDiscardsIt()
    {
        var (window, row, entry) = await ShowNewEntryAsync();
        // The duration box is told apart as the only TextBox whose parent is a Panel.
        var box = row.GetVisualDescendants().OfType<TextBox>().Single(t => t.Parent is Panel);

        // Edit mode is set by hand before each typing because Escape ends it. The discarded 2:15
        // leaves the duration at zero.
        entry.IsEditingDuration = true;
        await TypeAsync(window, box, "2:15", PhysicalKey.Escape);
        Assert.Equal(TimeSpan.Zero, entry.Duration);
        entry.IsEditingDuration = true;
        // Enter saves 1:30 as 90 minutes, which is 5,400,000 ms in BC.
        await TypeAsync(window, box, "1:30", PhysicalKey.Enter);
        Assert.Equal(TimeSpan.FromMinutes(90), entry.Duration);
        Assert.Equal(5_400_000, (await InBcAsync(entry))!.TrackedDurationInMilliseconds);
        window.Close();
    }

    [AvaloniaFact]
    public async Task InTheWindowEscDiscardsADescriptionAndTheShortcutSavesIt()
    {
        var (window, row, entry) = await ShowNewEntryAsync();
        TextBox DescriptionBox() => row.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "DescriptionBox");

        // Escape drops the typed text and leaves edit mode, so the description stays empty.
        await TypeAsync(window, DescriptionBox(), "Dropped", PhysicalKey.Escape);
        Assert.Equal(("", false), (entry.Description, entry.IsEditingDescription));

        entry.IsEditingDescription = true;
        // A plain Enter in the description box does not end the edit; only Ctrl+Enter saves the
        // text and closes the edit.
        await TypeAsync(window, DescriptionBox(), "Kept", PhysicalKey.Enter);
        Assert.True(entry.IsEditingDescription);
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.Control);
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();
        Assert.False(entry.IsEditingDescription);
        Assert.Equal("Kept", (await InBcAsync(entry))!.Description);
        window.Close();
    }

    [AvaloniaFact]
    public async Task InTheWindowTheDetailBoxTakesLinesAndTheShortcutSavesThemAsTheExtendedDescription()
    {
        var (window, row, entry) = await ShowNewEntryAsync();
        // Expanding the entry and running jobs makes the detail box exist before it is looked up
        // by name.
        entry.IsExpanded = true;
        Dispatcher.UIThread.RunJobs();
        var detail = row.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "DetailDescriptionBox");

        Assert.True(detail.Focus());
        // KeyTextInput types into the focused box. The plain Enter between the lines becomes the
        // newline seen in BC. Ctrl+Enter saves the text as the extended description, and the short
        // description stays empty.
        window.KeyTextInput("Agenda: pricing");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        window.KeyTextInput("Next: send offer");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.Control);
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();

        var bc = await InBcAsync(entry);
        Assert.Equal(("", "Agenda: pricing\nNext: send offer"), (bc!.Description, bc.ExtendedDescription));
        Assert.Equal(("", false), (entry.Description, entry.IsEditingDescription));
        window.Close();
    }
}
