/*
 * Works out the available features and API versions from installed extension version strings.
 * Resolve parses the QuavoVo and PGS versions, compares each against fixed version thresholds, and
 * returns an init-only result, while Unknown supplies the defaults when nothing is known.
 */
namespace Fenlevex.TimeClient.Models;

public class PtCapabilities
{
    public string PtVersion { get; init; } = string.Empty;
    public string PtOnPgsVersion { get; init; } = string.Empty;
    public string ProjWorkVersion { get; init; } = string.Empty;
    public bool PgsInstalled => !string.IsNullOrEmpty(PtOnPgsVersion);
    public bool ProjWorkInstalled => !string.IsNullOrEmpty(ProjWorkVersion);
    public string PtProjectsApiVersion { get; init; } = "v1.0";
    public string PtTasksApiVersion { get; init; } = "v1.0";
    public string PgsProjectsApiVersion { get; init; } = string.Empty;
    public string PgsTasksApiVersion { get; init; } = string.Empty;
    public bool CanDelete { get; init; }
    public bool CanSetTrackedTime { get; init; }
    public bool WorkItemsSupported { get; init; }
    public bool ResourceGroupNoSupported { get; init; }

    /// <summary>
    /// Each access returns a new instance with every flag false, PT API versions at "v1.0" and PGS
    /// API versions empty.
    /// </summary>
    public static PtCapabilities Unknown => new();

    public static PtCapabilities Resolve(string ptVersion, string pgsVersion, string projWorkVersion)
    {
        // An empty or unparseable version becomes 0.0, so every threshold check below fails for
        // it.
        var pt = Parse(ptVersion);
        var pgs = Parse(pgsVersion);

        return new PtCapabilities
        {
            PtVersion = ptVersion,
            PtOnPgsVersion = pgsVersion,
            ProjWorkVersion = projWorkVersion,
            PtProjectsApiVersion = pt >= new Version(13, 1) ? "v1.1" : "v1.0",
            PtTasksApiVersion = "v1.0",
            CanDelete = pt >= new Version(14, 0),
            WorkItemsSupported = pt >= new Version(14, 1) && !string.IsNullOrEmpty(projWorkVersion),
            CanSetTrackedTime = pt >= new Version(15, 0),
            PgsProjectsApiVersion = pgs >= new Version(13, 1) ? "v1.0" : string.Empty,
            PgsTasksApiVersion = pgs >= new Version(13, 1) ? "v1.0" : string.Empty,
            ResourceGroupNoSupported = pgs >= new Version(14, 1),
        };
    }

    /// <summary>
    /// Version.TryParse needs at least major and minor parts, so a bare "14" also falls back to
    /// 0.0.
    /// </summary>
    private static Version Parse(string v) => Version.TryParse(v, out var result) ? result : new Version(0, 0);
}
