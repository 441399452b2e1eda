using Fenlevex.TimeClient.Models;

namespace Fenlevex.TimeClient.ViewModels;

/// <summary>
/// The labels the views bind, each read from the setup's translations by its own name; null where
/// there is none, so the view's English fallback shows.
/// </summary>
public sealed class LocalizedLabels(TrackerLabels labels)
{
    public string? AppVersionLabel => labels[nameof(AppVersionLabel)];
    public string? EnvironmentLabel => labels[nameof(EnvironmentLabel)];
    public string? CompanyNameLabel => labels[nameof(CompanyNameLabel)];
    public string? CompanyDisplayNameLabel => labels[nameof(CompanyDisplayNameLabel)];
    public string? UserNameLabel => labels[nameof(UserNameLabel)];
    public string? CopyErrorDetails => labels[nameof(CopyErrorDetails)];
    public string? Copied => labels[nameof(Copied)];
    public string? NewEntry => labels[nameof(NewEntry)];
    public string? Calendar => labels[nameof(Calendar)];
    public string? About => labels[nameof(About)];
    public string? AddDescription => labels[nameof(AddDescription)];
    public string? Delete => labels[nameof(Delete)];
    public string? ConfirmDelete => labels[nameof(ConfirmDelete)];
    public string? Customer => labels[nameof(Customer)];
    public string? Project => labels[nameof(Project)];
    public string? Task => labels[nameof(Task)];
    public string? WorkType => labels[nameof(WorkType)];
    public string? WorkItem => labels[nameof(WorkItem)];
    public string? ResourceGroup => labels[nameof(ResourceGroup)];
}
