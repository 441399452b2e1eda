/*
 * Checks the error report and the window features around it. It covers building the details text,
 * copying it to the clipboard from ConnectionInfoView, relabelling views from setup translations,
 * and the calendar link. View tests show a plain Window headlessly and run dispatcher jobs before
 * reading the visual tree.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Fenlevex.TimeClient.Models;
using Fenlevex.TimeClient.Services;
using Fenlevex.TimeClient.Views;
using Xunit;

namespace QuavoVo.Tests;

public class WindowJobTests
{
    /// <summary>
    /// The BcApiException sits inside a wrapper exception, yet its request, status and body still
    /// reach the report, with labels padded to one column. Without an api, the report says it is
    /// not connected.
    /// </summary>
    [Fact]
    public void TheErrorReportHoldsTheConnectionSetupAndBcResponse()
    {
        var api = Bc.NewApi();
        var bcError = new BcApiException("Bad value.", "UpdateEntry", "PATCH", "https://bc/entries(1)", 400, """{"error":{"message":"Bad value"}}""");
        var error = new AppError(DateTimeOffset.Now, "Bad value.", "Saving the task", new InvalidOperationException("wrapped", bcError));

        var report = ErrorDetails.Build(error, api, "CRONUS Standin");

        Assert.Contains("Context:                   Saving the task", report);
        Assert.Contains("Company name:              CRONUS Standin", report);
        Assert.Contains("-- QuavoVo setup --", report);
        Assert.Contains("Request:                   PATCH https://bc/entries(1)", report);
        Assert.Contains("Status:                    400", report);
        Assert.Contains("""{"error":{"message":"Bad value"}}""", report);
        Assert.Contains("Not connected to Business Central.", ErrorDetails.Build(error, null, ""));
    }

    /// <summary>
    /// Unreadable tracked time on a fresh entry sets an error without calling BC. The view's only
    /// button is clicked by raising its event, and the test polls up to 20 × 20 ms for CopiedText
    /// to appear.
    /// </summary>
    [AvaloniaFact]
    public async Task CopyErrorDetailsPutsTheReportOnTheClipboardAndSaysCopied()
    {
        var vm = await Bc.LoadedViewModelAsync();
        await vm.SetTrackedTimeAsync(new TrackingEntry(), "abc");
        var view = new ConnectionInfoView { DataContext = vm };
        var window = new Window { Content = view };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        view.GetVisualDescendants().OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        for (var i = 0; i < 20 && !view.FindControl<TextBlock>("CopiedText")!.IsVisible; i++)
            await Task.Delay(20);

        Assert.True(view.FindControl<TextBlock>("CopiedText")!.IsVisible);
        Assert.Equal(vm.GetErrorDetails(), await window.Clipboard!.TryGetTextAsync());
        window.Close();
    }

    /// <summary>
    /// Only the company name label is translated; a label absent from the translations keeps its
    /// English text.
    /// </summary>
    [AvaloniaFact]
    public async Task TranslationsFromTheSetupRelabelTheViews()
    {
        Bc.StandIn.Setup["translations"] = """{"CompanyNameLabel":"Firmenname"}""";
        try
        {
            var view = new ConnectionInfoView { DataContext = await Bc.LoadedViewModelAsync() };
            var window = new Window { Content = view };
            window.Show();
            Dispatcher.UIThread.RunJobs();

            var labels = view.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            Assert.Contains("Firmenname", labels);
            Assert.Contains("BC environment", labels);
            window.Close();
        }
        finally
        {
            Bc.StandIn.Setup["translations"] = null;
        }
    }

    /// <summary>
    /// The link is built from the tenant, the environment and the company name, whose space is
    /// escaped as %20, plus a fixed page number.
    /// </summary>
    [Fact]
    public async Task TheCalendarLinkOpensTheTimeTrackingPageOfTheCompany()
    {
        var url = await Bc.NewApi().GetTimeTrackingCalendarUrlAsync();

        Assert.Equal("https://businesscentral.dynamics.com/7c1f3a52-0d7e-4b8e-9a51-2f4c6d8e0a11/Production?company=CRONUS%20Standin&page=70230153", url);
    }
}
