/*
 * Checks the lookups of an expanded entry. Picking a customer, project, task, work type, work item
 * or resource group writes the choice to BC and narrows the lists that depend on it. A pick is set
 * as a property and its write runs on its own, so the tests poll with UntilAsync until BC's answer
 * shows in the entry. Entries are first made through the API, optionally with customer C10000 and
 * a project and task, then loaded into a view model and opened. Plain Fact tests call BcApiService
 * directly, for incremental customer fetches and work-item filtering.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Fenlevex.TimeClient.Models;
using Fenlevex.TimeClient.ViewModels;
using Xunit;

namespace QuavoVo.Tests;

public class LookupTests
{
    // An entry with its detail open, so its lookups are loaded, and optionally a project and task already set in BC.
    private static async Task<(TimerWindowViewModel Vm, TrackingEntry Entry)> OpenEntryAsync(string projectNo = "", string taskNo = "")
    {
        var api = Bc.NewApi();
        await api.LoadCapabilitiesAsync();
        var id = await api.CreateEntryAsync("Lookups");
        // Without a project no update is sent, so the entry starts with an empty customer;
        // ProgrammaticLookupChangesWriteNothing checks that it stays empty.
        if (projectNo != "")
            await api.UpdateEntryAsync(id, "C10000", projectNo, taskNo, "");
        var vm = await Bc.LoadedViewModelAsync();
        // The entry is found by the id the API returned, because the loaded list can also hold
        // other entries.
        var entry = vm.Entries.Single(e => e.BcId == id);
        entry.IsExpanded = true;
        await vm.LoadLookupsAsync(entry);
        return (vm, entry);
    }

    private static async Task<BcTimeTrackingEntry> InBcAsync(TrackingEntry entry) => (await Bc.NewApi().GetEntryAsync(entry.BcId!.Value))!;

    // A pick's write runs from the property change; the test waits for BC's answer to reach the entry.
    private static async Task UntilAsync(Func<bool> done)
    {
        // Polls up to 100 times at 20 ms, about two seconds, then asserts once more so that a
        // write which never lands fails here.
        for (var i = 0; i < 100 && !done(); i++)
            await Task.Delay(20);
        Assert.True(done());
    }

    [AvaloniaFact]
    public async Task PickingACustomerWritesItAndNarrowsTheProjects()
    {
        var (vm, entry) = await OpenEntryAsync();

        // C20000 is written to BC, and the entry's CustomerName follows BC's answer. The project
        // lookup then offers only P2001.
        entry.SelectedCustomer = vm.Customers.Single(c => c.No == "C20000");
        await UntilAsync(() => entry.CustomerName == "Trey Research");

        Assert.Equal("C20000", (await InBcAsync(entry)).CustomerNo);
        Assert.Equal(["P2001"], (await entry.ProjectPopulator("", CancellationToken.None)).Cast<BcProject>().Select(p => p.No));
    }

    [AvaloniaFact]
    public async Task PickingAProjectWritesItWithItsCustomerAndOffersItsPostingTasks()
    {
        var (_, entry) = await OpenEntryAsync();

        // The project pick also writes its customer C10000 and the line type Job. Once BC answers,
        // the task list fills with 100 and 210.
        entry.SelectedProject = entry.AvailableProjects.Single(p => p.No == "P1001");
        await UntilAsync(() => entry.AvailableTasks.Count > 0);

        var bc = await InBcAsync(entry);
        Assert.Equal(("P1001", "C10000", "Job"), (bc.ProjectNo, bc.CustomerNo, bc.LineType));
        Assert.Equal("P1001", entry.ChipProject);
        Assert.Equal(["100", "210"], entry.AvailableTasks.Select(t => t.TaskNo));
        Assert.True(entry.ShowResourceGroup);
    }

    [AvaloniaFact]
    public async Task PickingATaskWritesItWithItsDefaultWorkTypeAndNarrowsTheWorkTypesToItsSet()
    {
        var (_, entry) = await OpenEntryAsync("P1001");

        // Task 100 brings its default work type DESIGN and narrows the work types to DESIGN and
        // REVIEW. ChipMeta joins the customer name and the task description with a middle dot.
        entry.SelectedTask = entry.AvailableTasks.Single(t => t.TaskNo == "100");
        await UntilAsync(() => entry.AvailableWorkTypes.Count == 2);

        var bc = await InBcAsync(entry);
        Assert.Equal(("100", "DESIGN"), (bc.TaskNo, bc.WorkTypeCode));
        Assert.Equal(["DESIGN", "REVIEW"], entry.AvailableWorkTypes.Select(w => w.Code));
        Assert.Equal("Adatum Corporation · Design", entry.ChipMeta);
    }

    [AvaloniaFact]
    public async Task PickingAWorkTypeWorkItemAndResourceGroupWritesEach()
    {
        // With task 210 already set, all four work types stay available and WI-004 is the only
        // work item.
        var (vm, entry) = await OpenEntryAsync("P1001", "210");
        Assert.Equal(4, entry.AvailableWorkTypes.Count);
        Assert.Equal(["WI-004"], entry.AvailableWorkItems.Select(i => i.No));

        entry.SelectedWorkType = entry.AvailableWorkTypes.Single(w => w.Code == "REVIEW");
        await UntilAsync(() => entry.WorkType == "REVIEW");
        entry.SelectedWorkItem = entry.AvailableWorkItems.Single();
        await UntilAsync(() => entry.WorkItemNo == "WI-004");
        entry.SelectedResourceGroup = vm.ResourceGroups.Single(g => g.No == "DEVS");
        await UntilAsync(() => entry.ResourceGroupNo == "DEVS");

        var bc = await InBcAsync(entry);
        Assert.Equal(("REVIEW", "WI-004", "DEVS"), (bc.WorkTypeCode, bc.WorkItemNo, bc.ResourceGroupNo));
    }

    [AvaloniaFact]
    public async Task APickThatBcRefusesShowsTheErrorAndTheLookupFallsBack()
    {
        var (vm, entry) = await OpenEntryAsync("P1001", "100");

        // Task 999 does not exist, so BC refuses it. The error shows BC's message, and the
        // selection falls back to 100, the task BC still holds.
        entry.SelectedTask = new BcTask { ProjectNo = "P1001", TaskNo = "999", Description = "Gone" };
        await UntilAsync(() => vm.HasErrorDetails);

        Assert.StartsWith("The Project Task does not exist", vm.Error!.Message);
        await UntilAsync(() => entry.SelectedTask?.TaskNo == "100");
    }

    [AvaloniaFact]
    public async Task ProgrammaticLookupChangesWriteNothing()
    {
        var (vm, entry) = await OpenEntryAsync();

        // IsLoadingLookups marks the change as programmatic, so no write should follow. The 200 ms
        // wait gives any write time to land before BC's empty customer is checked.
        entry.IsLoadingLookups = true;
        entry.SelectedCustomer = vm.Customers.Single(c => c.No == "C30000");
        entry.IsLoadingLookups = false;
        await Task.Delay(200);

        Assert.Equal("", (await InBcAsync(entry)).CustomerNo);
    }

    /// <summary>
    /// Renames C20000 with a higher systemRowVersion, adds C40000, and sets the private
    /// _customerLastRetrieval two hours back so that the second fetch is incremental. The changed
    /// row must keep its Id and its new name, and the list stays in number order with C40000 last.
    /// The finally block restores the row and removes the added one.
    /// </summary>
    [Fact]
    public async Task AnIncrementalCustomerFetchReplacesChangedRowsByIdAndAddsNewOnes()
    {
        var api = Bc.NewApi();
        var first = await api.GetCustomersAsync();
        var customers = Bc.StandIn.Table("customers");
        var trey = customers.OfType<JsonObject>().Single(c => (string?)c["no"] == "C20000");
        var (name, rowVersion) = ((string?)trey["name"], (int?)trey["systemRowVersion"]);
        trey["name"] = "Trey Research Labs";
        trey["systemRowVersion"] = 150;
        customers.Add(new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["no"] = "C40000", ["name"] = "New Customer", ["systemRowVersion"] = 151 });
        try
        {
            typeof(Fenlevex.TimeClient.Services.BcApiService).GetField("_customerLastRetrieval", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(api, DateTime.UtcNow.AddHours(-2));

            var second = await api.GetCustomersAsync();

            Assert.Equal(["C10000", "C20000", "C30000", "C40000"], second.Select(c => c.No));
            Assert.Equal("Trey Research Labs", second[1].Name);
            Assert.Equal(first[1].Id, second[1].Id);
        }
        finally
        {
            trey["name"] = name;
            trey["systemRowVersion"] = rowVersion;
            customers.RemoveAt(customers.Count - 1);
        }
    }

    /// <summary>
    /// P1001 with task 210, resource R0010 and an in-range date gives WI-004, and the same on a
    /// later date gives nothing. With no project, customer C10000 gives WI-001 and WI-004. P1001
    /// alone gives three items. The numbers are joined with commas in the order returned.
    /// </summary>
    [Theory]
    [InlineData("P1001", "210", "R0010", "2026-12-14", "", "WI-004")]
    [InlineData("P1001", "210", "R0010", "2027-04-01", "", "")]
    [InlineData("", "", "R0010", "2026-12-14", "C10000", "WI-001,WI-004")]
    [InlineData("P1001", "", "", "2026-12-14", "", "WI-001,WI-003,WI-004")]
    public async Task WorkItemsAreFilteredByProjectOrCustomerTaskResourceAndDate(
        string projectNo, string taskNo, string resourceNo, string date, string customerNo, string expected)
    {
        var api = Bc.NewApi();
        await api.LoadCapabilitiesAsync();

        var items = await api.GetWorkItemsAsync(projectNo, taskNo, resourceNo, DateOnly.Parse(date), customerNo);

        Assert.Equal(expected, string.Join(",", items.Select(i => i.No)));
    }
}
