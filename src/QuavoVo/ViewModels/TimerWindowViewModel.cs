using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Fenlevex.TimeClient.Models;
using Fenlevex.TimeClient.Services;

namespace Fenlevex.TimeClient.ViewModels;

/// <summary>
/// Today's entries of the configured BC company, kept in step with BC by a poll, and every job the
/// timer window does on them. Without an API service the program is not set up and does nothing.
/// </summary>
public class TimerWindowViewModel : ViewModelBase
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
    private readonly BcApiService? _api;
    private readonly DispatcherTimer _tickTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _pollTimer = new() { Interval = PollInterval };

    public TimerWindowViewModel(BcApiService? api)
    {
        _api = api;
        _tickTimer.Tick += (_, _) => TickRunningEntries();
        _pollTimer.Tick += async (_, _) => await PollAsync();
    }

    public ObservableCollection<TrackingEntry> Entries { get; } = new();
    public ObservableCollection<BcCustomer> Customers { get; } = new();
    public ObservableCollection<BcResourceGroup> ResourceGroups { get; } = new();

    public bool IsConfigured => _api is not null;
    public PtCapabilities Capabilities => _api?.Capabilities ?? PtCapabilities.Unknown;
    public LocalizedLabels Localization => new(_api?.Labels ?? TrackerLabels.Empty);
    public string AppVersion => BcApiService.ClientVersion;
    public string? Environment => _api?.Environment;

    private string? _loginMessage;
    public string? LoginMessage
    {
        get => _loginMessage;
        set => SetProperty(ref _loginMessage, value);
    }

    private bool _extDescEnabled;
    public bool ExtDescEnabled
    {
        get => _extDescEnabled;
        private set => SetProperty(ref _extDescEnabled, value);
    }

    private string? _companyName;
    public string? CompanyName
    {
        get => _companyName;
        private set => SetProperty(ref _companyName, value);
    }

    private string? _companyDisplayName;
    public string? CompanyDisplayName
    {
        get => _companyDisplayName;
        private set => SetProperty(ref _companyDisplayName, value);
    }

    private string? _userName;
    public string? UserName
    {
        get => _userName;
        private set => SetProperty(ref _userName, value);
    }

    private AppError? _error;
    public AppError? Error
    {
        get => _error;
        private set
        {
            if (SetProperty(ref _error, value))
                OnPropertyChanged(nameof(HasErrorDetails));
        }
    }

    public bool HasErrorDetails => Error is not null;

    public string? GetErrorDetails() => Error is null ? null : ErrorDetails.Build(Error, _api, CompanyName ?? string.Empty);

    /// <summary>Loads the setup, the company and today's entries, then keeps them in step with BC.</summary>
    public async Task LoadEntriesAsync()
    {
        if (_api is null)
            return;
        try
        {
            await _api.LoadCapabilitiesAsync();
            ExtDescEnabled = _api.Setup?.ExtDescEnabled ?? false;
            OnPropertyChanged(nameof(Capabilities));
            OnPropertyChanged(nameof(Localization));
            CompanyName = await _api.GetCompanyNameAsync();
            CompanyDisplayName = _api.CompanyDisplayName;
            UserName = _api.CurrentUserName;
            await RefreshEntriesAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex, "Loading today's entries");
        }
        _tickTimer.Start();
        _pollTimer.Start();
    }

    private async Task PollAsync()
    {
        try
        {
            await RefreshEntriesAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex, "Refreshing today's entries");
        }
    }

    // Brings the list in step with BC's entries of today. An entry written to while the request was
    // out, or whose timer is being started or stopped, keeps what the write gave it.
    private async Task RefreshEntriesAsync()
    {
        var versions = Entries.ToDictionary(e => e, e => e.WriteVersion);
        var fresh = await _api!.GetTodayEntriesAsync();
        bool Untouched(TrackingEntry e) =>
            versions.TryGetValue(e, out var v) && v == e.WriteVersion && e.TimerGate.CurrentCount > 0;

        foreach (var gone in Entries.Where(e => Untouched(e) && fresh.All(bc => bc.Id != e.BcId)).ToList())
            Entries.Remove(gone);
        foreach (var bc in fresh)
        {
            var entry = Entries.FirstOrDefault(e => e.BcId == bc.Id);
            if (entry is null)
                Entries.Add(Track(ApplyBcEntry(new TrackingEntry(), bc)));
            else if (Untouched(entry))
                ApplyBcEntry(entry, bc);
        }
    }

    private TrackingEntry ApplyBcEntry(TrackingEntry entry, BcTimeTrackingEntry bc)
    {
        entry.BcId = bc.Id;
        entry.Date = bc.Date;
        entry.BcStartTime = bc.TimeStart;
        entry.ResourceNo = bc.ResourceNo;
        entry.ApplyBcDescription(bc.Description, bc.ExtendedDescription);
        entry.CustomerNo = bc.CustomerNo;
        entry.CustomerName = bc.CustomerName;
        entry.ProjectNo = bc.ProjectNo;
        entry.ProjectName = bc.ProjectDescription;
        entry.TaskNo = bc.TaskNo;
        entry.TaskName = bc.TaskDescription;
        entry.WorkType = bc.WorkTypeCode;
        entry.WorkItemNo = bc.WorkItemNo;
        entry.ResourceGroupNo = bc.ResourceGroupNo;
        entry.BaseDuration = TimeSpan.FromMilliseconds(bc.TrackedDurationInMilliseconds);
        entry.RunningBaseline = bc.Running ? bc.RunningSince : null;
        entry.IsRunning = bc.Running;
        entry.DurationEditable = Capabilities.CanSetTrackedTime;
        UpdateDuration(entry);
        SyncSelections(entry);
        return entry;
    }

    private void TickRunningEntries()
    {
        foreach (var entry in Entries.Where(e => e.IsRunning))
            UpdateDuration(entry);
    }

    private static void UpdateDuration(TrackingEntry entry) =>
        entry.Duration = entry.RunningBaseline is { } since
            ? entry.BaseDuration + (DateTime.UtcNow - DateTime.SpecifyKind(since, DateTimeKind.Utc))
            : entry.BaseDuration;

    private TrackingEntry Track(TrackingEntry entry)
    {
        entry.PropertyChanged += OnEntryPropertyChanged;
        return entry;
    }

    private void ShowError(Exception ex, string context) => Error = new AppError(DateTimeOffset.Now, ex.Message, context, ex);

    // Runs one write to BC for an entry and shows what BC returned; a failure shows as the error.
    private async Task WriteAsync(TrackingEntry entry, string context, Func<Guid, Task<BcTimeTrackingEntry?>> write)
    {
        if (entry.BcId is not { } id)
            return;
        entry.WriteVersion++;
        try
        {
            if (await write(id) is { } bc)
                ApplyBcEntry(entry, bc);
        }
        catch (Exception ex)
        {
            ShowError(ex, context);
        }
    }

    /// <summary>Creates an entry in BC and adds it at the end of the list, ready for its description.</summary>
    public async Task CreateEntryAsync()
    {
        if (_api is null)
            return;
        try
        {
            var id = await _api.CreateEntryAsync(string.Empty);
            var entry = Track(new TrackingEntry { BcId = id, DurationEditable = Capabilities.CanSetTrackedTime, IsEditingDescription = true });
            if (await _api.GetEntryAsync(id) is { } bc)
                ApplyBcEntry(entry, bc);
            Entries.Add(entry);
        }
        catch (Exception ex)
        {
            ShowError(ex, "Creating an entry");
        }
    }

    /// <summary>Starts a stopped timer or stops a running one; a second call while one is under way is dropped.</summary>
    public async Task ToggleTimerAsync(TrackingEntry entry)
    {
        if (_api is not { } api || !await entry.TimerGate.WaitAsync(0))
            return;
        try
        {
            var running = entry.IsRunning;
            await WriteAsync(entry, running ? "Stopping the timer" : "Starting the timer", async id =>
            {
                await (running ? api.StopEntryAsync(id) : api.StartEntryAsync(id));
                return await api.GetEntryAsync(id);
            });
        }
        finally
        {
            entry.TimerGate.Release();
        }
    }

    /// <summary>Saves the entry's description, or its extended description, as the user left it.</summary>
    public Task SaveDescriptionAsync(TrackingEntry entry, bool extended) =>
        WriteAsync(entry, "Saving the description", id => extended
            ? _api!.UpdateExtendedDescriptionAsync(id, entry.ExtendedDescription)
            : _api!.UpdateDescriptionAsync(id, entry.Description));

    /// <summary>Sets the tracked time from what the user typed; input it can't read shows as the error.</summary>
    public async Task SetTrackedTimeAsync(TrackingEntry entry, string? text)
    {
        if (_api is null)
            return;
        if (!TrackedTimeInput.TryParse(text, out var value, out var error))
        {
            var message = error == TrackedTimeError.TooLong
                ? _api.Labels["TrackedTimeTooLong"] ?? "The tracked time must be less than 24 hours."
                : _api.Labels["TrackedTimeInvalid"] ?? "Enter the tracked time as hh:mm or as decimal hours, e.g. 1:30 or 1.5.";
            Error = new AppError(DateTimeOffset.Now, message, "Setting the tracked time", null);
            return;
        }
        if (value == entry.Duration)
            return;
        await WriteAsync(entry, "Setting the tracked time", id => _api.SetTrackedTimeAsync(id, value));
    }

    /// <summary>Deletes the entry in BC and takes it off the list.</summary>
    public async Task DeleteEntryAsync(TrackingEntry entry)
    {
        entry.IsConfirmingDelete = false;
        if (_api is null || entry.BcId is not { } id)
            return;
        entry.WriteVersion++;
        try
        {
            await _api.DeleteEntryAsync(id);
            Entries.Remove(entry);
        }
        catch (Exception ex)
        {
            ShowError(ex, "Deleting an entry");
        }
    }

    public async Task<string?> GetCalendarUrlAsync() =>
        _api is null ? null : await _api.GetTimeTrackingCalendarUrlAsync();

    // A pick in one of the entry's lookups writes to BC; opening the detail loads the lookups.
    private async void OnEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not TrackingEntry entry || entry.IsLoadingLookups || _api is not { } api)
            return;
        Func<Guid, Task<BcTimeTrackingEntry?>>? write = e.PropertyName switch
        {
            nameof(TrackingEntry.SelectedCustomer) when entry.SelectedCustomer is { } c && c.No != entry.CustomerNo =>
                id => api.UpdateCustomerAsync(id, c.No),
            nameof(TrackingEntry.SelectedProject) when entry.SelectedProject is { } p && p.No != entry.ProjectNo =>
                id => api.UpdateProjectAsync(id, string.IsNullOrEmpty(p.SellToCustomerNo) ? entry.CustomerNo : p.SellToCustomerNo, p.No),
            nameof(TrackingEntry.SelectedTask) when entry.SelectedTask is { } t && t.TaskNo != entry.TaskNo =>
                id => api.UpdateEntryAsync(id, entry.CustomerNo, entry.ProjectNo, t.TaskNo, t.DefaultWorkTypeCode),
            nameof(TrackingEntry.SelectedWorkType) when entry.SelectedWorkType is { } w && w.Code != entry.WorkType =>
                id => api.UpdateWorkTypeCodeAsync(id, w.Code),
            nameof(TrackingEntry.SelectedWorkItem) when entry.SelectedWorkItem is { } i && i.No != entry.WorkItemNo =>
                id => api.UpdateWorkItemAsync(id, i.No),
            nameof(TrackingEntry.SelectedResourceGroup) when entry.SelectedResourceGroup is { } g && g.No != entry.ResourceGroupNo =>
                async id => { await api.UpdateResourceGroupNoAsync(id, g.No); return await api.GetEntryAsync(id); },
            _ => null,
        };
        if (write is not null)
            await WriteAsync(entry, "Saving the " + e.PropertyName!["Selected".Length..], write);
        else if (!(e.PropertyName == nameof(TrackingEntry.IsExpanded) && entry.IsExpanded))
            return;
        await LoadLookupsAsync(entry);
    }

    /// <summary>Fills the lookups of an entry's detail from BC and selects what the entry holds.</summary>
    public async Task LoadLookupsAsync(TrackingEntry entry)
    {
        if (_api is null)
            return;
        try
        {
            Replace(Customers, await _api.GetCustomersAsync());
            Replace(ResourceGroups, await _api.GetResourceGroupsAsync());
            Replace(entry.AvailableProjects, await _api.GetProjectsAsync());
            var tasks = string.IsNullOrEmpty(entry.ProjectNo) ? [] : PostingTasks(await _api.GetTasksAsync(entry.ProjectNo));
            Replace(entry.AvailableTasks, tasks);
            var setCode = tasks.FirstOrDefault(t => t.TaskNo == entry.TaskNo)?.AllowedWorkTypeSetCode ?? string.Empty;
            var sets = string.IsNullOrEmpty(setCode) ? [] : await _api.GetWorkTypeSetsAsync();
            Replace(entry.AvailableWorkTypes, NarrowWorkTypes(await _api.GetWorkTypesAsync(), sets, setCode));
            Replace(entry.AvailableWorkItems, Capabilities.WorkItemsSupported
                ? await _api.GetWorkItemsAsync(entry.ProjectNo, entry.TaskNo, entry.ResourceNo, entry.Date, entry.CustomerNo)
                : []);
            SyncSelections(entry);
        }
        catch (Exception ex)
        {
            ShowError(ex, "Loading the lookups");
        }
    }

    /// <summary>Only posting tasks take time.</summary>
    private static BcTask[] PostingTasks(IEnumerable<BcTask> tasks) => tasks.Where(t => t.IsPostingTask).ToArray();

    /// <summary>The work types of the set <paramref name="setCode"/>; all of them when there is no set.</summary>
    private static BcWorkType[] NarrowWorkTypes(BcWorkType[] workTypes, IEnumerable<BcWorkTypeSet> sets, string setCode)
    {
        if (string.IsNullOrEmpty(setCode))
            return workTypes;
        var allowed = sets.Where(s => s.Code == setCode).Select(s => s.WorkTypeCode).ToHashSet();
        return workTypes.Where(w => allowed.Contains(w.Code)).ToArray();
    }

    // Leaves a list that already holds these items alone, so an open dropdown over it stays as it is.
    private static void Replace<T>(ObservableCollection<T> list, IReadOnlyCollection<T> items)
    {
        if (list.SequenceEqual(items))
            return;
        list.Clear();
        foreach (var item in items)
            list.Add(item);
    }

    // Points the lookups at what the entry holds in BC, without writing anything back.
    private void SyncSelections(TrackingEntry entry)
    {
        entry.IsLoadingLookups = true;
        try
        {
            entry.SelectedCustomer = Customers.FirstOrDefault(c => c.No == entry.CustomerNo);
            entry.SelectedProject = entry.AvailableProjects.FirstOrDefault(p => p.No == entry.ProjectNo);
            entry.SelectedTask = entry.AvailableTasks.FirstOrDefault(t => t.TaskNo == entry.TaskNo);
            entry.SelectedWorkType = entry.AvailableWorkTypes.FirstOrDefault(w => w.Code == entry.WorkType);
            entry.SelectedWorkItem = entry.AvailableWorkItems.FirstOrDefault(i => i.No == entry.WorkItemNo);
            entry.SelectedResourceGroup = ResourceGroups.FirstOrDefault(g => g.No == entry.ResourceGroupNo);
        }
        finally
        {
            entry.IsLoadingLookups = false;
        }
    }
}
