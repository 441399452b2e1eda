/*
 * Unit tests of pure rules: reading and formatting tracked time, turning installed versions into
 * capabilities, and reading translation labels. They also cover how a TrackingEntry holds back BC
 * descriptions during an edit and filters its lookups. None of them touches BC or the UI thread,
 * so they use plain Fact and Theory.
 */
using Fenlevex.TimeClient.Models;
using Xunit;

namespace QuavoVo.Tests;

public class TrackedTimeInputTests
{
    /// <summary>
    /// 1:30 is 5,400 s, and 1:02:03 is 3,600 + 120 + 3 = 3,723 s. 1,25 is decimal hours with a
    /// comma: 1.25 × 3,600 = 4,500 s.
    /// </summary>
    [Theory]
    [InlineData("1:30", 5400)]
    [InlineData("1:02:03", 3723)]
    [InlineData("1,25", 4500)]
    public void ReadsClockAndDecimalForms(string text, int seconds)
    {
        Assert.True(TrackedTimeInput.TryParse(text, out var value, out var error));
        Assert.Equal(TimeSpan.FromSeconds(seconds), value);
        Assert.Equal(TrackedTimeError.None, error);
    }

    /// <summary>
    /// A full day is refused in both clock and decimal form. 23.99999 hours is just under 86,400 s,
    /// yet it is refused too.
    /// </summary>
    [Theory]
    [InlineData("24:00")]
    [InlineData("24")]
    [InlineData("23.99999")]
    public void RefusesADayOrMoreAsTooLong(string text)
    {
        Assert.False(TrackedTimeInput.TryParse(text, out _, out var error));
        Assert.Equal(TrackedTimeError.TooLong, error);
    }

    /// <summary>
    /// Blank input, letters, 60 minutes, any sign and four colon parts are all format errors, and
    /// the out value is left at zero.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("abc")]
    [InlineData("1:60")]
    [InlineData("-1")]
    [InlineData("+1:00")]
    [InlineData("1:2:3:4")]
    public void RefusesBadInputAsInvalidFormat(string? text)
    {
        Assert.False(TrackedTimeInput.TryParse(text, out var value, out var error));
        Assert.Equal(TrackedTimeError.InvalidFormat, error);
        Assert.Equal(TimeSpan.Zero, value);
    }

    /// <summary>
    /// 25.5 hours keeps 25 in the hour field instead of rolling over into a day.
    /// </summary>
    [Fact]
    public void FormatsHoursPastADayWithoutWrapping() =>
        Assert.Equal("25:30:00", TrackedTimeInput.Format(TimeSpan.FromHours(25.5)));
}

public class CapabilityTests
{
    /// <summary>
    /// PT 13.0 uses projects API v1.0, and 13.1 moves it to v1.1. Delete appears at 14.0 and
    /// setting tracked time at 15.0. A version that cannot be read gets the lowest settings.
    /// </summary>
    [Theory]
    [InlineData("13.0", "v1.0", false, false)]
    [InlineData("13.1", "v1.1", false, false)]
    [InlineData("14.0", "v1.1", true, false)]
    [InlineData("15.0", "v1.1", true, true)]
    [InlineData("not a version", "v1.0", false, false)]
    public void PtVersionTurnsFeaturesOnAtItsThresholds(string pt, string projectsApi, bool canDelete, bool canSetTrackedTime)
    {
        var capabilities = PtCapabilities.Resolve(pt, string.Empty, string.Empty);
        Assert.Equal(projectsApi, capabilities.PtProjectsApiVersion);
        Assert.Equal(canDelete, capabilities.CanDelete);
        Assert.Equal(canSetTrackedTime, capabilities.CanSetTrackedTime);
    }

    /// <summary>
    /// Work items need both PT 14.1 or higher and a non-empty third argument; missing either turns
    /// them off.
    /// </summary>
    [Fact]
    public void WorkItemsNeedPt141AndProjectWork()
    {
        Assert.True(PtCapabilities.Resolve("14.1", "", "1.0").WorkItemsSupported);
        Assert.False(PtCapabilities.Resolve("14.1", "", "").WorkItemsSupported);
        Assert.False(PtCapabilities.Resolve("14.0", "", "1.0").WorkItemsSupported);
    }

    /// <summary>
    /// PT is fixed at 15.0. PGS 13.0 gives no PGS API version, while 13.10 gives v1.0 for both
    /// projects and tasks. Resource groups come at 14.1, and PgsInstalled is true for each PGS
    /// version shown.
    /// </summary>
    [Theory]
    [InlineData("13.0", "", false)]
    [InlineData("13.10", "v1.0", false)]
    [InlineData("14.1", "v1.0", true)]
    public void PgsVersionSelectsItsApiAndResourceGroups(string pgs, string pgsApi, bool resourceGroups)
    {
        var capabilities = PtCapabilities.Resolve("15.0", pgs, "");
        Assert.Equal(pgsApi, capabilities.PgsProjectsApiVersion);
        Assert.Equal(pgsApi, capabilities.PgsTasksApiVersion);
        Assert.Equal(resourceGroups, capabilities.ResourceGroupNoSupported);
        Assert.True(capabilities.PgsInstalled);
    }
}

public class TrackerLabelsTests
{
    /// <summary>
    /// An empty value counts as missing, so both it and an absent key give null.
    /// </summary>
    [Fact]
    public void ReadsALabelByItsKeyAndNullForMissingOrEmptyOnes()
    {
        var labels = TrackerLabels.FromJson("""{"CompanyNameLabel":"Firma","Copied":""}""");
        Assert.Equal("Firma", labels["CompanyNameLabel"]);
        Assert.Null(labels["Copied"]);
        Assert.Null(labels["UserNameLabel"]);
    }

    /// <summary>
    /// Null, JSON null, text that is not JSON and a non-string value all return the one shared
    /// Empty instance, which Assert.Same checks by reference.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("null")]
    [InlineData("not json")]
    [InlineData("""{"Copied":5}""")]
    public void UnreadableTranslationsGiveNoLabels(string? json) =>
        Assert.Same(TrackerLabels.Empty, TrackerLabels.FromJson(json));
}

public class TrackingEntryTests
{
    /// <summary>
    /// A description that arrives from BC during an edit is stashed rather than shown. A second one
    /// replaces the first, and ending the edit without user changes applies the latest pair.
    /// </summary>
    [Fact]
    public void ADescriptionFromBcWhileEditingWaitsForTheEditToEnd()
    {
        var entry = new TrackingEntry { IsEditingDescription = true };
        entry.ApplyBcDescription("first", "");
        entry.ApplyBcDescription("from BC", "more");
        Assert.Equal(string.Empty, entry.Description);

        entry.EndDescriptionEdit(userChangedText: false);
        Assert.Equal("from BC", entry.Description);
        Assert.Equal("more", entry.ExtendedDescription);
    }

    /// <summary>
    /// When the user changed the text, ending the edit keeps it and drops the stash. A later edit
    /// that changes nothing then does not bring the stashed text back.
    /// </summary>
    [Fact]
    public void TheUsersTextWinsOverAStashedDescriptionAndTheStashIsDropped()
    {
        var entry = new TrackingEntry { IsEditingDescription = true };
        entry.ApplyBcDescription("from BC", "");
        entry.Description = "typed";
        entry.EndDescriptionEdit(userChangedText: true);
        Assert.Equal("typed", entry.Description);

        entry.IsEditingDescription = true;
        entry.EndDescriptionEdit(userChangedText: false);
        Assert.Equal("typed", entry.Description);
    }

    /// <summary>
    /// Only projects of the entry's customer C1 are offered. The search matches the description
    /// regardless of case, and Other, which belongs to C2, gives a single NoResultsItem.
    /// </summary>
    [Fact]
    public async Task TheProjectLookupOffersOnlyTheEntrysCustomersProjects()
    {
        var entry = new TrackingEntry { CustomerNo = "C1" };
        entry.AvailableProjects.Add(new BcProject { No = "P1", Description = "Mine", SellToCustomerNo = "C1" });
        entry.AvailableProjects.Add(new BcProject { No = "P2", Description = "Other", SellToCustomerNo = "C2" });

        var all = await entry.ProjectPopulator("", CancellationToken.None);
        var found = await entry.ProjectPopulator("mine", CancellationToken.None);
        var other = await entry.ProjectPopulator("Other", CancellationToken.None);

        Assert.Equal(["P1"], all.Cast<BcProject>().Select(p => p.No));
        Assert.Equal(["P1"], found.Cast<BcProject>().Select(p => p.No));
        Assert.IsType<NoResultsItem>(Assert.Single(other));
    }

    /// <summary>
    /// Each populator returns its one item for an empty search, and a single placeholder whose text
    /// is No matches when nothing fits.
    /// </summary>
    [Fact]
    public async Task ALookupSearchThatFindsNothingShowsNoMatches()
    {
        var entry = new TrackingEntry();
        entry.AvailableTasks.Add(new BcTask { TaskNo = "100", Description = "Design" });
        entry.AvailableWorkTypes.Add(new BcWorkType { Code = "DEV", Description = "Development" });
        entry.AvailableWorkItems.Add(new BcWorkItem { No = "WI-1", Description = "Mock-ups" });

        foreach (var populator in new[] { entry.TaskPopulator, entry.WorkTypePopulator, entry.WorkItemPopulator })
        {
            Assert.Single(await populator("", CancellationToken.None));
            Assert.Equal("No matches", Assert.Single(await populator("zzz", CancellationToken.None)).ToString());
        }
    }
}
