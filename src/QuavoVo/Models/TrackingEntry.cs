/*
 * Holds one tracked-time row and exposes it to a bound UI through property-change notifications.
 * Observable setters go through Set, which raises PropertyChanged only when the value differs.
 * Setters whose values feed computed properties also raise those computed names. Descriptions
 * passed to ApplyBcDescription are held back while IsEditingDescription is true and released by
 * EndDescriptionEdit, so the edit flag must be set before a description arrives for the stash to
 * apply. Four cached populator delegates filter the Available* collections by search text, putting
 * a NoResultsItem in place of an empty match list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Fenlevex.TimeClient.Models;

public class TrackingEntry : INotifyPropertyChanged
{
    /// <summary>
    /// Created with an initial and maximum count of 1, so at most one caller holds it at a time;
    /// each entry gets its own, and nothing in this class waits on it.
    /// </summary>
    internal SemaphoreSlim TimerGate { get; } = new(1, 1);

    /// <summary>
    /// This and the other plain auto-properties (RunningBaseline, BaseDuration, Date, WriteVersion,
    /// BcId, BcStartTime, IsLoadingLookups) raise no PropertyChanged, so a bound view is not told
    /// when they change.
    /// </summary>
    public string ResourceNo { get; set; } = string.Empty;
    // --- Descriptions ---
    private string _description = string.Empty;

    private string _extendedDescription = string.Empty;

    public DateTime? RunningBaseline { get; set; }

    public TimeSpan BaseDuration { get; set; }

    public DateOnly Date { get; set; }
    public string Description
    {
        get => _description;
        // Only ExtendedDescription feeds DisplayDescription, so changing Description raises just
        // its own name.
        set => Set(ref _description, value);
    }

    public string ExtendedDescription
    {
        get => _extendedDescription;
        set
        {
            // Set returns false for an unchanged value, so the three dependent notifications fire
            // only on a real change.
            if (!Set(ref _extendedDescription, value))
                return;
            PropertyChanged?.Invoke(this, new(nameof(DisplayDescription)));
            PropertyChanged?.Invoke(this, new(nameof(CollapsedDescriptionText)));
            PropertyChanged?.Invoke(this, new(nameof(HasDescription)));
        }
    }

    public string DisplayDescription
    {
        // "\r\n" is replaced before the single characters so a CRLF pair becomes one space:
        // "a\r\nb" gives "a b", whereas replacing "\r" first would give "a  b".
        get => ExtendedDescription
            .Replace("\r\n", " ")
            .Replace("\r", " ")
            .Replace("\n", " ");
    }
    /// <summary>
    /// A description holding only a line break becomes " ", which is non-empty, so this is still
    /// true.
    /// </summary>
    public bool HasDescription => !string.IsNullOrEmpty(DisplayDescription);

    public string CollapsedDescriptionText =>
        HasDescription ? DisplayDescription : "Add description…";

    // --- Tracking state ---
    private TimeSpan _duration;
    public TimeSpan Duration
    {
        get => _duration;
        set => Set(ref _duration, value);
    }

    private bool _isRunning;
    public bool IsRunning
    {
        get => _isRunning;
        set
        {
            // CanEditDuration depends on IsRunning, so a change in running state must re-notify
            // it.
            if (Set(ref _isRunning, value))
                PropertyChanged?.Invoke(this, new(nameof(CanEditDuration)));
        }
    }

    private bool _durationEditable;
    public bool DurationEditable
    {
        get => _durationEditable;
        set
        {
            if (Set(ref _durationEditable, value))
                PropertyChanged?.Invoke(this, new(nameof(CanEditDuration)));
        }
    }

    /// <summary>
    /// Editable but running gives false; the duration can only be edited once the timer stops.
    /// </summary>
    public bool CanEditDuration => DurationEditable && !IsRunning;

    private bool _isEditingDuration;
    public bool IsEditingDuration
    {
        get => _isEditingDuration;
        set => Set(ref _isEditingDuration, value);
    }

    private bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        set => Set(ref _isExpanded, value);
    }

    private bool _isEditingDescription;
    public bool IsEditingDescription
    {
        get => _isEditingDescription;
        set => Set(ref _isEditingDescription, value);
    }

    // BC description that arrived while the description box was focused, stashed so
    // a late poll cannot stomp what the user is typing. Released again by
    // EndDescriptionEdit, which decides whether it replaces their text.
    private (string Description, string ExtendedDescription)? _bcDescriptionWhileEditing;

    public void ApplyBcDescription(string description, string extendedDescription)
    {
        // While editing, the incoming pair is stashed instead of applied; a second call during the
        // same edit overwrites the first, so only the latest pair is kept.
        if (IsEditingDescription)
        {
            _bcDescriptionWhileEditing = (description, extendedDescription);
            return;
        }
        Description = description;
        ExtendedDescription = extendedDescription;
    }

    // Finishing an edit is the one place that releases a stashed BC description;
    // <paramref name="userChangedText"/> says whether to keep their text rather than
    // install it.
    public void EndDescriptionEdit(bool userChangedText)
    {
        // The flag is cleared first, so any ApplyBcDescription call after this point applies
        // directly instead of stashing.
        IsEditingDescription = false;

        // With userChangedText true, the stash is dropped and the typed text stays; with false,
        // the stashed pair replaces it, raising the usual change notifications.
        if (!userChangedText && _bcDescriptionWhileEditing is { } stashed)
        {
            Description = stashed.Description;
            ExtendedDescription = stashed.ExtendedDescription;
        }

        // Cleared on both paths, so a stash from this edit can never be installed when a later
        // edit ends.
        _bcDescriptionWhileEditing = null;
    }

    private bool _isConfirmingDelete;
    public bool IsConfirmingDelete
    {
        get => _isConfirmingDelete;
        set => Set(ref _isConfirmingDelete, value);
    }

    public int WriteVersion { get; set; }

    private string _resourceGroupNo = string.Empty;
    public string ResourceGroupNo
    {
        get => _resourceGroupNo;
        set => Set(ref _resourceGroupNo, value);
    }

    private BcResourceGroup? _selectedResourceGroup;
    public BcResourceGroup? SelectedResourceGroup
    {
        get => _selectedResourceGroup;
        set => Set(ref _selectedResourceGroup, value);
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public Guid? BcId { get; set; }

    /// <summary>
    /// Declared nullable but starts as an empty string, not null.
    /// </summary>
    public string? BcStartTime { get; set; } = string.Empty;

    // --- BC linkage ---
    private string _customerNo = string.Empty;
    public string CustomerNo
    {
        get => _customerNo;
        set => Set(ref _customerNo, value);
    }

    private string _customerName = string.Empty;
    public string CustomerName
    {
        get => _customerName;
        set
        {
            // CustomerName is part of ChipMeta, so chip notifications follow a change.
            if (Set(ref _customerName, value))
                RaiseChipChanged();
        }
    }

    // The chip auto-hides when there is no project.
    private string _projectNo = string.Empty;
    public string ProjectNo
    {
        get => _projectNo;
        set
        {
            // ProjectNo drives HasProjectChip and ChipProject.
            if (Set(ref _projectNo, value))
                RaiseChipChanged();
        }
    }

    private string _projectName = string.Empty;
    public string ProjectName
    {
        get => _projectName;
        set => Set(ref _projectName, value);
    }

    private string _taskNo = string.Empty;
    public string TaskNo
    {
        get => _taskNo;
        set => Set(ref _taskNo, value);
    }

    private string _taskName = string.Empty;
    public string TaskName
    {
        get => _taskName;
        set
        {
            if (Set(ref _taskName, value))
                RaiseChipChanged();
        }
    }

    private string _workType = string.Empty;
    public string WorkType
    {
        get => _workType;
        set => Set(ref _workType, value);
    }

    private string _workItemNo = string.Empty;
    public string WorkItemNo
    {
        get => _workItemNo;
        set => Set(ref _workItemNo, value);
    }

    public bool HasProjectChip => !string.IsNullOrEmpty(ProjectNo);
    public string? ChipProject => ProjectNo;
    /// <summary>
    /// Empty parts are skipped before joining: CustomerName "C1" with an empty TaskName gives "C1",
    /// and with TaskName "T1" gives "C1 · T1".
    /// </summary>
    public string ChipMeta => string.Join(" · ", new[] { CustomerName, TaskName }.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>
    /// All three chip names are raised together whichever input changed, which keeps the setters
    /// simple.
    /// </summary>
    private void RaiseChipChanged()
    {
        PropertyChanged?.Invoke(this, new(nameof(HasProjectChip)));
        PropertyChanged?.Invoke(this, new(nameof(ChipProject)));
        PropertyChanged?.Invoke(this, new(nameof(ChipMeta)));
    }

    public bool IsLoadingLookups { get; set; }

    // --- Selected BC lookup objects ---
    public BcCustomer? SelectedCustomer
    {
        get => _selectedCustomer;
        set => Set(ref _selectedCustomer, value);
    }

    private BcCustomer? _selectedCustomer;

    public BcProject? SelectedProject
    {
        get => _selectedProject;
        set
        {
            // ShowResourceGroup reads SelectedProject, so it is re-notified whenever the selection
            // changes.
            if (Set(ref _selectedProject, value))
                PropertyChanged?.Invoke(this, new(nameof(ShowResourceGroup)));
        }
    }

    private BcProject? _selectedProject;

    // A project with no resource-group choice hides the group lookup entirely.
    public bool ShowResourceGroup => SelectedProject?.ResourceGroupEditable ?? false;

    public BcTask? SelectedTask
    {
        get => _selectedTask;
        set => Set(ref _selectedTask, value);
    }

    private BcTask? _selectedTask;

    public BcWorkType? SelectedWorkType
    {
        get => _selectedWorkType;
        set => Set(ref _selectedWorkType, value);
    }

    private BcWorkType? _selectedWorkType;

    public BcWorkItem? SelectedWorkItem
    {
        get => _selectedWorkItem;
        set => Set(ref _selectedWorkItem, value);
    }

    private BcWorkItem? _selectedWorkItem;

    public ObservableCollection<BcProject> AvailableProjects { get; } = new();
    public ObservableCollection<BcTask> AvailableTasks { get; } = new();

    // Populators over the lookup lists, cached to keep one identity per property.
    private Func<string, CancellationToken, Task<IEnumerable<object>>>? _projectPopulator;
    /// <summary>
    /// ??= builds the delegate once, so every read returns the same instance; the lambda reads
    /// CustomerNo and AvailableProjects when it is invoked, not when it is created.
    /// </summary>
    public Func<string, CancellationToken, Task<IEnumerable<object>>> ProjectPopulator =>
        _projectPopulator ??= (search, ct) =>
        {
            ct.ThrowIfCancellationRequested();
            // Null search becomes empty and surrounding spaces are trimmed before matching.
            search = search?.Trim() ?? string.Empty;
            // With a CustomerNo set, only projects whose SellToCustomerNo equals it remain; null
            // entries pass this filter and are removed only by the search filter below.
            IEnumerable<BcProject> matches =
                string.IsNullOrEmpty(CustomerNo)
                ? AvailableProjects
                : AvailableProjects.Where(p => p == null || p.SellToCustomerNo == CustomerNo);
            IEnumerable<object> results;
            // An empty search returns the whole customer-filtered list, even when it is empty, and
            // never a NoResultsItem.
            if (string.IsNullOrEmpty(search))
                results = matches.Cast<object>();
            else
            {
                // ToList materialises the matches so Count can be checked. Matching is a
                // case-insensitive substring test on ToString, so "ab" matches "Lab Project".
                var filtered = matches.Where(p => p != null && p.ToString().Contains(search, StringComparison.OrdinalIgnoreCase)).Cast<object>().ToList();
                results = filtered.Count > 0 ? filtered : new[] { new NoResultsItem() };
            }
            // Checked again after filtering, so a search cancelled during the scan throws instead
            // of returning results.
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(results);
        };

    private Func<string, CancellationToken, Task<IEnumerable<object>>>? _workTypePopulator;
    /// <summary>
    /// Unlike the project populator, this one neither trims the search nor checks cancellation, so
    /// "  x" keeps its leading spaces when matching.
    /// </summary>
    public Func<string, CancellationToken, Task<IEnumerable<object>>> WorkTypePopulator =>
        _workTypePopulator ??= (search, _) =>
        {
            IEnumerable<object> results;
            if (string.IsNullOrEmpty(search))
                results = AvailableWorkTypes.Cast<object>();
            else
            {
                var filtered = AvailableWorkTypes.Where(w => w != null && w.ToString().Contains(search, StringComparison.OrdinalIgnoreCase)).Cast<object>().ToList();
                results = filtered.Count > 0 ? filtered : new[] { new NoResultsItem() };
            }
            return Task.FromResult(results);
        };

    private Func<string, CancellationToken, Task<IEnumerable<object>>>? _workItemPopulator;
    /// <summary>
    /// Same shape as the work-type populator, over AvailableWorkItems.
    /// </summary>
    public Func<string, CancellationToken, Task<IEnumerable<object>>> WorkItemPopulator =>
        _workItemPopulator ??= (search, _) =>
        {
            IEnumerable<object> results;
            if (string.IsNullOrEmpty(search))
                results = AvailableWorkItems.Cast<object>();
            else
            {
                var filtered = AvailableWorkItems.Where(w => w != null && w.ToString().Contains(search, StringComparison.OrdinalIgnoreCase)).Cast<object>().ToList();
                results = filtered.Count > 0 ? filtered : new[] { new NoResultsItem() };
            }
            return Task.FromResult(results);
        };

    private Func<string, CancellationToken, Task<IEnumerable<object>>>? _taskPopulator;
    /// <summary>
    /// Tasks are not filtered by project or customer here; only the search text narrows
    /// AvailableTasks.
    /// </summary>
    public Func<string, CancellationToken, Task<IEnumerable<object>>> TaskPopulator =>
        _taskPopulator ??= (search, _) =>
        {
            IEnumerable<object> results;
            if (string.IsNullOrEmpty(search))
                results = AvailableTasks.Cast<object>();
            else
            {
                var filtered = AvailableTasks.Where(t => t != null && t.ToString().Contains(search, StringComparison.OrdinalIgnoreCase)).Cast<object>().ToList();
                results = filtered.Count > 0 ? filtered : new[] { new NoResultsItem() };
            }
            return Task.FromResult(results);
        };
    /// <summary>
    /// These collections are declared after the populators but are read only when a populator runs,
    /// so the field order does not matter.
    /// </summary>
    public ObservableCollection<BcWorkType> AvailableWorkTypes { get; } = new();
    public ObservableCollection<BcWorkItem> AvailableWorkItems { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    // True when the value changed.
    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        // Uses the default equality comparer for T; for strings that is ordinal value equality, so
        // setting the same text again raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        // name is filled in by CallerMemberName with the calling property's name, so setters pass
        // no string.
        PropertyChanged?.Invoke(this, new(name));
        return true;
    }
}
