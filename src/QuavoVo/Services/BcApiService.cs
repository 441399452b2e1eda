using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Fenlevex.TimeClient.Models;

namespace Fenlevex.TimeClient.Services;

/// <summary>
/// Executes BC QuavoVo v1.0 API calls.
/// Requires an authenticated MSAL session via AuthService.
/// </summary>
public class BcApiService
{
    private readonly HttpClient _http = new();
    private readonly AuthService _auth;
    private readonly string _tenantId;
    private readonly string _environment;
    private readonly string _serverUrl;
    private readonly string _baseUrl;
    private readonly string _standardApiBase;
    private readonly string _companyId;
    private readonly string _webClientBase;
    private readonly TelemetryService _telemetry;
    private string? _companyName;
    private string? _companyDisplayName;
    private readonly List<BcCustomer> _customerCache = [];
    private static readonly TimeSpan CustomerFullRefreshInterval = TimeSpan.FromHours(24);
    private static readonly TimeSpan CustomerIncrementalInterval = TimeSpan.FromMinutes(60);
    private ulong _customerHighestRowVersion;
    private DateTime? _customerLastFullRetrieval;
    private DateTime? _customerLastRetrieval;
    private readonly Dictionary<string, ProjectCacheEntry> _projectCaches = [];
    private static readonly TimeSpan ProjectFullRefreshInterval = TimeSpan.FromHours(24);
    private static readonly TimeSpan ProjectIncrementalInterval = TimeSpan.FromMinutes(60);
    private readonly Dictionary<string, (BcTask[] tasks, DateTime fetchedAt)> _taskCache = [];
    private static readonly TimeSpan TaskCacheTtl = TimeSpan.FromMinutes(5);
    public PtCapabilities Capabilities { get; private set; } = PtCapabilities.Unknown;
    public BcQuavoVoSetup? Setup { get; private set; }
    public Exception? SetupError { get; private set; }

    /// <summary>Tracker UI labels from the Translations setup field. Empty until <see cref="LoadCapabilitiesAsync"/> succeeds.</summary>
    public TrackerLabels Labels { get; private set; } = TrackerLabels.Empty;

    /// <summary>UTC offset (minutes) of the BC user's time zone, from setup. Falls back to the machine's current offset until
    /// <see cref="LoadCapabilitiesAsync"/> succeeds.</summary>
    public int BcUtcOffsetMinutes { get; private set; } = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes;

    /// <summary>Today in the BC user's time zone. May differ from the machine's local date by up to a day.</summary>
    public DateOnly BcToday => DateOnly.FromDateTime(DateTime.UtcNow.AddMinutes(BcUtcOffsetMinutes));

    public AppConfig Config { get; }

    /// <summary>
    /// Hook for the host app to supply its own version string.
    /// Unset falls through to the assembly lookup below.
    /// </summary>
    public static Func<string>? PlatformVersionProvider { get; set; }

    public static string ClientVersion
    {
        get
        {
            // An exception or empty string from the host's provider is ignored, and the assembly
            // lookup is used instead.
            try { if (PlatformVersionProvider?.Invoke() is { Length: > 0 } v) return v; } catch { }
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            // Any failure reading the file version falls through to the assembly version. An empty
            // string is returned when neither is available.
            try { return FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion ?? string.Empty; } catch { }
            return assembly.GetName().Version?.ToString() ?? string.Empty;
        }
    }

    public string Environment => _environment;
    public string? CurrentUserName => _auth.CurrentUserName;
    public string? CompanyDisplayName => _companyDisplayName;

    public BcApiService(AuthService auth, AppConfig config, TelemetryService telemetry)
    {
        Config = config;
        _auth = auth;
        _telemetry = telemetry;
        _tenantId = config.AzureAd.TenantId;
        _environment = config.BusinessCentral.Environment;
        _serverUrl = config.BusinessCentral.ServerUrl.TrimEnd('/');
        _baseUrl = $"{_serverUrl}/v2.0/{_tenantId}/{_environment}" +
                   "/api/fenlevex/quavoVo/v1.0";
        _standardApiBase = $"{_serverUrl}/v2.0/{_tenantId}/{_environment}/api/v2.0";
        _companyId = config.BusinessCentral.CompanyId;
        _webClientBase = $"https://businesscentral.dynamics.com/{_tenantId}/{_environment}";
    }

    /// <summary>
    /// Loads the BC setup record (PTVersion, PTOnPGSVersion, ProjWorkVersion, translations, UTC offset)
    /// and updates <see cref="Capabilities"/>. Call once before first use.
    /// </summary>
    public async Task<PtCapabilities> LoadCapabilitiesAsync()
    {
        var url = $"{CompanyUrl}/quavoVoSetups?$top=1";
        try
        {
            var records = await GetListAsync<BcQuavoVoSetup>(url, "LoadCapabilities");
            var setup = records.FirstOrDefault();
            Setup = setup;
            SetupError = null;
            // With no setup record, Capabilities, Labels and the UTC offset keep their previous
            // values. Only Setup and SetupError are updated.
            if (setup is null)
            {
                return Capabilities;
            }

            Capabilities = PtCapabilities.Resolve(
                setup.PtVersion,
                setup.PtOnPgsVersion,
                setup.ProjWorkVersion);
            Labels = TrackerLabels.FromJson(setup.Translations);
            // A setup record without an offset falls back to the machine's offset at the moment of
            // loading.
            BcUtcOffsetMinutes = setup.UtcOffsetMinutes ?? (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes;
        }
        catch (Exception ex)
        {
            // On failure every derived value is reset to its unknown or empty default, so a stale
            // setup from an earlier load is never mixed with the error.
            Setup = null;
            SetupError = ex;
            Capabilities = PtCapabilities.Unknown;
            Labels = TrackerLabels.Empty;
        }

        return Capabilities;
    }

    /// <summary>Returns the page 70230153 deep link URL for the time tracking calendar, using the cached
    /// company name.</summary>
    public async Task<string> GetTimeTrackingCalendarUrlAsync()
    {
        // The result is cached even when it is the fallback company id. After one failed lookup,
        // the link keeps using the id for the lifetime of this instance.
        _companyName ??= await FetchCompanyNameAsync();
        return $"{_webClientBase}?company={Uri.EscapeDataString(_companyName)}&page=70230153";
    }

    /// <summary>Fetches the company's name, caching it for subsequent calls.</summary>
    public async Task<string> GetCompanyNameAsync() =>
        _companyName ??= await FetchCompanyNameAsync();

    /// <summary>Best-effort lookup of the company's name and display name from
    /// /api/v2.0/companies(<c><see cref="_companyId"/></c>)?$select=name,displayName.
    /// Returns the configured id when the fetch fails.</summary>
    private async Task<string> FetchCompanyNameAsync()
    {
        const string operation = "GetCompanyName";
        try
        {
            await SetAuthHeaderAsync();
            using var response = await SendTrackedAsync(operation, () =>
                _http.GetAsync($"{_standardApiBase}/companies({_companyId})?$select=name,displayName"));
            if (response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                var company = JsonSerializer.Deserialize<BcCompany>(body);
                if (!string.IsNullOrEmpty(company?.Name))
                {
                    // The display name is only stored on a successful lookup. It stays null if the
                    // fetch fails or returns no name.
                    _companyDisplayName = company.DisplayName;
                    return company.Name;
                }
            }
        }
        catch
        {
            // fall through
        }

        // Any failure returns the configured company id, so callers always get a non-null string.
        return _companyId;
    }

    /// <summary>Retrieves a single entry by its BC system ID, or null if BC doesn't return it.</summary>
    public async Task<BcTimeTrackingEntry?> GetEntryAsync(Guid bcId)
    {
        await SetAuthHeaderAsync();
        using var response = await SendTrackedAsync("GetEntry",
            () => _http.GetAsync($"{EntriesUrl}({bcId})"),
            expectedFallbackStatus: HttpStatusCode.NotFound);
        // Because 404 is the expected fallback, a missing entry returns null without being counted
        // as a failure. Other error statuses also return null, but they are recorded as failures.
        if (!response.IsSuccessStatusCode) return null;

        var json = await response.Content.ReadAsStringAsync();
        // A body that cannot be parsed is treated like a missing entry and returns null instead of
        // throwing.
        try { return JsonSerializer.Deserialize<BcTimeTrackingEntry>(json); }
        catch { return null; }
    }

    /// <summary>Returns today's timeTrackingEntries.</summary>
    public async Task<BcTimeTrackingEntry[]> GetTodayEntriesAsync()
    {
        // The date filter uses BC's "today", which may be a day ahead of or behind the machine's
        // local date.
        var today = BcToday.ToString("yyyy-MM-dd");
        var url = $"{EntriesUrl}?$filter=date eq {today}";
        await SetAuthHeaderAsync();
        using var response = await SendTrackedAsync("GetTodayEntries", () => _http.GetAsync(url));
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
            throw BcError("GetTodayEntries", response, body);

        try
        {
            var result = JsonSerializer.Deserialize<BcODataResponse<BcTimeTrackingEntry>>(body);
            return result?.Value ?? [];
        }
        catch (Exception ex)
        {
            // Uses the translated message when setup provided one, otherwise the built-in English
            // text.
            throw new InvalidOperationException(Labels["ParseResponseFailed"] ?? "Failed to parse the response from Business Central. The app may need to be updated.", ex);
        }
    }

    /// <summary>Drops the customer cache (forces a full refetch on next GetCustomersAsync).</summary>
    public void ClearCustomerCache()
    {
        _customerCache.Clear();
        _customerHighestRowVersion = 0;
        _customerLastFullRetrieval = null;
        _customerLastRetrieval = null;
    }

    /// <summary>Drops all cached project lists.</summary>
    public void ClearProjectCache() => _projectCaches.Clear();

    /// <summary>Returns all customers, served from a cache that is fully refreshed daily and
    /// incrementally refreshed hourly.</summary>
    public async Task<BcCustomer[]> GetCustomersAsync()
    {
        var now = DateTime.UtcNow;

        // cold start: nothing cached yet, do a full fetch
        if (_customerLastRetrieval is null)
            return await FetchAllCustomersAsync(now);

        // full refresh once the last full fetch is older than 24h
        if (_customerLastFullRetrieval is null ||
            now - _customerLastFullRetrieval.Value > CustomerFullRefreshInterval)
        {
            // The cache is cleared before refetching, so a failed full fetch leaves it cold and
            // the next call retries the full fetch.
            ClearCustomerCache();
            return await FetchAllCustomersAsync(now);
        }

        // within the incremental interval: serve the cache; otherwise fetch only changed rows
        if (now - _customerLastRetrieval.Value < CustomerIncrementalInterval)
            return _customerCache.ToArray();

        return await FetchIncrementalCustomersAsync(now);
    }

    private async Task<BcCustomer[]> FetchAllCustomersAsync(DateTime now)
    {
        var customers = await GetListAsync<BcCustomer>($"{CompanyUrl}/customers?$orderby=no", "GetCustomers");
        _customerCache.Clear();
        _customerCache.AddRange(customers);
        // An empty result stores 0. The next incremental fetch then asks for every row with a row
        // version above 0.
        _customerHighestRowVersion = customers.Length == 0 ? 0 : customers.Max(c => c.SystemRowVersion);
        _customerLastFullRetrieval = now;
        _customerLastRetrieval = now;
        return _customerCache.ToArray();
    }

    private async Task<BcCustomer[]> FetchIncrementalCustomersAsync(DateTime now)
    {
        // Only rows changed since the highest row version already seen are fetched. Rows deleted
        // in BC stay cached until the next full refresh.
        var url = $"{CompanyUrl}/customers?$filter=systemRowVersion gt {_customerHighestRowVersion}&$orderby=no";
        var changed = await GetListAsync<BcCustomer>(url, "GetCustomersIncremental");
        foreach (var customer in changed)
        {
            // A changed row replaces the cached row with the same Id. Rows with a new Id are
            // appended, so duplicates are never added.
            var index = _customerCache.FindIndex(c => c.Id == customer.Id);
            if (index >= 0)
                _customerCache[index] = customer;
            else
                _customerCache.Add(customer);

            if (customer.SystemRowVersion > _customerHighestRowVersion)
                _customerHighestRowVersion = customer.SystemRowVersion;
        }
        // Appended rows land at the end of the list, so the cache is re-sorted by number. Ordinal
        // ordering may differ from the server's $orderby ordering.
        _customerCache.Sort((a, b) => string.Compare(a.No, b.No, StringComparison.Ordinal));
        _customerLastRetrieval = now;
        return _customerCache.ToArray();
    }

    /// <summary>Returns projects, optionally filtered by customer. Cached per customer when pgsProjects v1.1
    /// is available.</summary>
    public async Task<BcProject[]> GetProjectsAsync(string? customerNo = null)
    {
        // without pgsProjects v1.1 there is no cache: fetch directly
        if (Capabilities.PgsProjectsApiVersion != "v1.1")
            return await FetchProjectsFromApiAsync(customerNo);

        // A null customer and an empty customer share the same cache key, both meaning "all
        // projects".
        var key = customerNo ?? string.Empty;
        var now = DateTime.UtcNow;

        if (!_projectCaches.TryGetValue(key, out var cache))
            return await FetchAllProjectsAsync(key, customerNo, now);

        if (cache.LastFullRetrieval is null || now - cache.LastFullRetrieval.Value > ProjectFullRefreshInterval)
        {
            // The stale entry is removed first, so a failed refetch leaves no entry and the next
            // call does a full fetch again.
            _projectCaches.Remove(key);
            return await FetchAllProjectsAsync(key, customerNo, now);
        }

        // LastRetrieval is always set together with LastFullRetrieval when an entry is created, so
        // it cannot be null at this point.
        if (now - cache.LastRetrieval!.Value < ProjectIncrementalInterval)
            return cache.Projects.ToArray();

        return await FetchIncrementalProjectsAsync(key, customerNo, cache, now);
    }

    private async Task<BcProject[]> FetchAllProjectsAsync(string key, string? customerNo, DateTime now)
    {
        var projects = await FetchProjectsFromApiAsync(customerNo);
        var cache = new ProjectCacheEntry();
        cache.Projects.AddRange(projects);
        cache.HighestRowVersion = projects.Length == 0 ? 0 : projects.Max(p => p.SystemRowVersion);
        cache.LastFullRetrieval = now;
        cache.LastRetrieval = now;
        _projectCaches[key] = cache;
        return cache.Projects.ToArray();
    }

    private async Task<BcProject[]> FetchIncrementalProjectsAsync(string key, string? customerNo, ProjectCacheEntry cache, DateTime now)
    {
        var changed = await FetchProjectsFromApiAsync(customerNo, rowVersionGt: cache.HighestRowVersion);
        foreach (var project in changed)
        {
            var index = cache.Projects.FindIndex(p => p.Id == project.Id);
            if (index >= 0)
                cache.Projects[index] = project;
            else
                cache.Projects.Add(project);

            if (project.SystemRowVersion > cache.HighestRowVersion)
                cache.HighestRowVersion = project.SystemRowVersion;
        }
        cache.Projects.Sort((a, b) => string.Compare(a.No, b.No, StringComparison.Ordinal));
        cache.LastRetrieval = now;
        return cache.Projects.ToArray();
    }

    /// <summary>GETs the project list from the best available API: pgsProjects when available (a 404 falls
    /// through), then the PT projects API of the capability version, then PT v1.0 projects.</summary>
    private async Task<BcProject[]> FetchProjectsFromApiAsync(string? customerNo, ulong? rowVersionGt = default)
    {
        // Single quotes are doubled for the OData string literal, then the value is
        // percent-encoded for the URL. Reversing the order would encode the quotes before they are
        // doubled.
        var customerFilter = string.IsNullOrEmpty(customerNo) ? null
            : $"sellToCustomerNo eq '{Uri.EscapeDataString(customerNo.Replace("'", "''"))}'";
        // The row version filter is only added for incremental fetches. A full fetch passes null
        // and gets every row.
        var rowVersionFilter = rowVersionGt is null ? null : $"systemRowVersion gt {rowVersionGt.Value}";
        var filterClauses = new[] { customerFilter, rowVersionFilter }.Where(c => c is not null);
        var filter = string.Join(" and ", filterClauses);
        // Every URL built from this already contains "?$orderby=", so the filter is appended with
        // "&".
        var filterSuffix = string.IsNullOrEmpty(filter) ? string.Empty : $"&$filter={filter}";

        if (!string.IsNullOrEmpty(Capabilities.PgsProjectsApiVersion))
        {
            await SetAuthHeaderAsync();
            var pgsUrl = PgsProjectsUrl + $"?$orderby=no{filterSuffix}";
            const string operation = "GetPgsProjects";
            using var pgsResponse = await SendTrackedAsync(operation, () => _http.GetAsync(pgsUrl), expectedFallbackStatus: HttpStatusCode.NotFound);
            var pgsBody = await pgsResponse.Content.ReadAsStringAsync();
            // A 404 means the pgsProjects endpoint does not exist in this environment, so the PT
            // API is tried instead. Any other error status throws.
            if (pgsResponse.StatusCode != HttpStatusCode.NotFound)
            {
                pgsResponse.EnsureSuccessStatusCode();
                var pgsResult = JsonSerializer.Deserialize<BcODataResponse<BcProject>>(pgsBody);
                return pgsResult?.Value ?? [];
            }
        }

        var ptVersion = Capabilities.PtProjectsApiVersion;
        // When the capability version is v1.0, the probe is skipped because the final fallback
        // already uses v1.0.
        if (ptVersion != "v1.0")
        {
            var ptDirectProjects = await TryGetListAsync<BcProject>(PtCompanyUrl(ptVersion) + $"/projects?$orderby=no{filterSuffix}", "GetProjectsPt");
            // A null result means the versioned endpoint returned 404. An empty array is a real,
            // empty answer and is returned as is.
            if (ptDirectProjects is not null) return ptDirectProjects;
        }
        return await GetListAsync<BcProject>(
            PtCompanyUrl("v1.0") + $"/projects?$orderby=no{filterSuffix}",
            "GetProjectsPt");
    }

    /// <summary>Returns Project Tasks for a given project.</summary>
    public async Task<BcTask[]> GetTasksAsync(string projectNo)
    {
        var now = DateTime.UtcNow;
        // Tasks are cached per project number for five minutes, with no incremental refresh. After
        // that the whole list is fetched again.
        if (_taskCache.TryGetValue(projectNo, out var cached) && now - cached.fetchedAt < TaskCacheTtl)
            return cached.tasks;

        var tasks = await FetchTasksFromApiAsync(projectNo);
        _taskCache[projectNo] = (tasks, now);
        return tasks;
    }

    /// <summary>GETs the task list from the best available API: pgsTasks when available (a 404 falls
    /// through), otherwise the PT tasks API of the capability version.</summary>
    private async Task<BcTask[]> FetchTasksFromApiAsync(string projectNo)
    {
        // The value is quote-doubled and then URL-encoded, the same as the helper OData further
        // down.
        var projectFilter = $"projectNo eq '{Uri.EscapeDataString(projectNo.Replace("'", "''"))}'";
        if (!string.IsNullOrEmpty(Capabilities.PgsTasksApiVersion))
        {
            await SetAuthHeaderAsync();
            var pgsUrl = PgsTasksUrl + $"?$filter={projectFilter}&$orderby=taskNo";
            const string operation = "GetPgsTasks";
            using var pgsResponse = await SendTrackedAsync(operation, () => _http.GetAsync(pgsUrl), expectedFallbackStatus: HttpStatusCode.NotFound);
            var pgsBody = await pgsResponse.Content.ReadAsStringAsync();
            // A 404 from pgsTasks falls back to the PT tasks API. Any other error status throws.
            if (pgsResponse.StatusCode != HttpStatusCode.NotFound)
            {
                pgsResponse.EnsureSuccessStatusCode();
                var pgsResult = JsonSerializer.Deserialize<BcODataResponse<BcTask>>(pgsBody);
                return pgsResult?.Value ?? [];
            }
        }

        var url = PtCompanyUrl(Capabilities.PtTasksApiVersion) + $"/tasks?$filter={projectFilter}&$orderby=taskNo";
        return await GetListAsync<BcTask>(url, "GetTasksPt");
    }

    /// <summary>Returns all work types.</summary>
    public async Task<BcWorkType[]> GetWorkTypesAsync() =>
        await GetListAsync<BcWorkType>($"{CompanyUrl}/workTypes?$orderby=code", "GetWorkTypes");

    /// <summary>Returns all work type sets.</summary>
    public async Task<BcWorkTypeSet[]> GetWorkTypeSetsAsync() =>
        await GetListAsync<BcWorkTypeSet>($"{CompanyUrl}/workTypeSets", "GetWorkTypeSets");

    /// <summary>Returns work items filtered by project (or else customer), task and resource, with progress 1 or 2
    /// and no completion date or one on or after <paramref name="date"/>. Empty filters are skipped.</summary>
    public async Task<BcWorkItem[]> GetWorkItemsAsync(
        string projectNo, string taskNo = "", string resourceNo = "", DateOnly date = default, string customerNo = "")
    {
        var clauses = new List<string>();
        // The project takes precedence over the customer. The customer filter only applies when no
        // project is given.
        if (!string.IsNullOrEmpty(projectNo)) clauses.Add($"projectNo eq '{OData(projectNo)}'");
        else if (!string.IsNullOrEmpty(customerNo)) clauses.Add($"customerNo eq '{OData(customerNo)}'");
        if (!string.IsNullOrEmpty(taskNo)) clauses.Add($"projectTaskNo eq '{OData(taskNo)}'");
        clauses.Add("(progress eq 1 or progress eq 2)");
        // A default date becomes DateOnly.MinValue, so the completion-date clause accepts every
        // work item.
        var from = date == default ? DateOnly.MinValue : date;
        // The date 0001-01-01 stands for "no completion date" in this filter.
        clauses.Add($"(completionDate eq 0001-01-01 or completionDate ge {from:yyyy-MM-dd})");
        if (!string.IsNullOrEmpty(resourceNo))
        {
            clauses.Add($"assignedToResourceFilter eq '{OData(resourceNo)}'");
            clauses.Add("wasAssignedToResource eq true");
        }
        // The progress and completion clauses are always present, so the filter is never empty.
        var filter = $"&$filter={string.Join(" and ", clauses)}";
        return await GetListAsync<BcWorkItem>(WorkItemsUrl + $"?$orderby=no{filter}", "GetWorkItems");
    }

    private static string OData(string value) => Uri.EscapeDataString(value.Replace("'", "''"));

    /// <summary>Returns all resource groups, or none when <see cref="PtCapabilities.ResourceGroupNoSupported"/> is off
    /// -- saves the request.</summary>
    public async Task<BcResourceGroup[]> GetResourceGroupsAsync() =>
        Capabilities.ResourceGroupNoSupported
            ? await GetListAsync<BcResourceGroup>($"{CompanyUrl}/resourceGroups?$orderby=no", "GetResourceGroups")
            : [];

    /// <summary>Reads the environment's ExtDescEnabled setting from the setup record; false when there is no record.</summary>
    public async Task<bool> GetExtDescEnabledAsync()
    {
        var url = $"{CompanyUrl}/quavoVoSetups?$top=1";
        var records = await GetListAsync<BcQuavoVoSetup>(url, "GetExtDescEnabled");
        // Unlike LoadCapabilitiesAsync, this sends a fresh request and throws on HTTP failure.
        return records.FirstOrDefault()?.ExtDescEnabled ?? false;
    }

    /// <summary>Executes a GET, throwing with a detailed error on failure and parsing the OData response.</summary>
    private async Task<T[]> GetListAsync<T>(string url, string operation)
    {
        await SetAuthHeaderAsync();
        using var response = await SendTrackedAsync(operation, () => _http.GetAsync(url));
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
            throw BcError(operation, response, body);

        try
        {
            var result = JsonSerializer.Deserialize<BcODataResponse<T>>(body);
            return result?.Value ?? [];
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(Labels["ParseResponseFailed"] ?? "Failed to parse the response from Business Central. The app may need to be updated.", ex);
        }
    }

    /// <summary>Like <see cref="GetListAsync{T}"/>, but returns null on HTTP 404 instead of throwing.</summary>
    private async Task<T[]?> TryGetListAsync<T>(string url, string operation)
    {
        await SetAuthHeaderAsync();
        using var response = await SendTrackedAsync(operation, () => _http.GetAsync(url), expectedFallbackStatus: HttpStatusCode.NotFound);
        var body = await response.Content.ReadAsStringAsync();

        // 404 is checked before the success check, so a missing endpoint returns null while other
        // errors still throw.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        if (!response.IsSuccessStatusCode) throw BcError(operation, response, body);

        try
        {
            var result = JsonSerializer.Deserialize<BcODataResponse<T>>(body);
            return result?.Value ?? [];
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(Labels["ParseResponseFailed"] ?? "Failed to parse the response from Business Central. The app may need to be updated.", ex);
        }
    }

    /// <summary>Creates a new timeTrackingEntry and returns the assigned BC id.</summary>
    public async Task<Guid> CreateEntryAsync(string description)
    {
        await SetAuthHeaderAsync();
        // This is UTC shifted by the BC offset, not the machine's local time. The date and the
        // start time therefore match what BC shows the user.
        var now = DateTime.UtcNow.AddMinutes(BcUtcOffsetMinutes);
        // date and start time in the BC user's time zone
        var payload = new { description, date = now.ToString("yyyy-MM-dd"), timeStart = now.ToString("HH:mm:ss"), timezone = BcUtcOffsetMinutes };
        var json = JsonSerializer.Serialize(payload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await SendTrackedAsync("CreateEntry", () => _http.PostAsync(EntriesUrl, content));
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
            throw BcError("CreateEntry", response, responseBody);

        var created = JsonSerializer.Deserialize<BcTimeTrackingEntry>(responseBody);
        // An entry without a usable Id could not be patched, started or deleted later, so creation
        // is treated as failed.
        if (created is null || created.Id == Guid.Empty)
            throw new InvalidOperationException("Business Central did not return a valid entry ID after creation.");
        return created.Id;
    }

    /// <summary>Updates the Description of an entry. Returns BC's response.</summary>
    public async Task<BcTimeTrackingEntry?> UpdateDescriptionAsync(Guid bcId, string description) =>
        await PatchEntryAsync(bcId, new { description });

    /// <summary>Updates the ExtendedDescription of an entry. Returns BC's response.</summary>
    public async Task<BcTimeTrackingEntry?> UpdateExtendedDescriptionAsync(Guid bcId, string extendedDescription) =>
        await PatchEntryAsync(bcId, new { extendedDescription });

    /// <summary>Updates the CustomerNo of an entry. Returns BC's response.</summary>
    public async Task<BcTimeTrackingEntry?> UpdateCustomerAsync(Guid bcId, string customerNo)
    {
        var result = await PatchEntryAsync(bcId, new { customerNo });
        // When the PATCH response could not be parsed, the pgs task write is skipped and null is
        // returned.
        return result is null ? null : await ApplyPgsTaskAsync(bcId, result.TaskNo, result);
    }

    /// <summary>Updates the CustomerNo, ProjectNo and LineType of an entry. Returns BC's response.</summary>
    public async Task<BcTimeTrackingEntry?> UpdateProjectAsync(Guid bcId, string customerNo, string projectNo)
    {
        // BC validates TaskNo against ProjectNo -- so set lineType first
        await EnsureProjectLineTypeAsync(bcId, projectNo);
        var result = await PatchEntryAsync(bcId, new { customerNo, projectNo });
        return result is null ? null : await ApplyPgsTaskAsync(bcId, result.TaskNo, result);
    }

    /// <summary>Updates CustomerNo, ProjectNo, TaskNo and WorkTypeCode of an entry. Returns BC's response.</summary>
    public async Task<BcTimeTrackingEntry?> UpdateEntryAsync(Guid bcId, string customerNo, string projectNo, string taskNo, string workTypeCode)
    {
        // BC validates TaskNo/WorkTypeCode against ProjectNo -- so set ProjectNo and lineType Job first
        await EnsureProjectLineTypeAsync(bcId, projectNo);
        var result = await PatchEntryAsync(bcId, new { customerNo, projectNo, taskNo, workTypeCode });
        // Unlike the other update methods, this calls the pgs task write even when the PATCH
        // response was null, passing the requested taskNo.
        return await ApplyPgsTaskAsync(bcId, taskNo, result);
    }

    /// <summary>Writes the task no. via pgsTimeTrackingEntries and, when that succeeds, re-reads the entry and
    /// returns it. Falls back to <paramref name="result"/> when the endpoint is missing or the re-read fails.</summary>
    private async Task<BcTimeTrackingEntry?> ApplyPgsTaskAsync(Guid bcId, string taskNo, BcTimeTrackingEntry? result)
    {
        // When the pgs endpoint is missing (false), the standard PATCH result is returned
        // unchanged.
        if (!await TryUpdatePgsTaskAsync(bcId, taskNo)) return result;
        try
        {
            // The entry is re-read so the returned value reflects the task number written through
            // the pgs endpoint. A null re-read keeps the earlier result.
            return await GetEntryAsync(bcId) ?? result;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            return result;
        }
    }

    private async Task EnsureProjectLineTypeAsync(Guid bcId, string projectNo)
    {
        // Without a project number no line type is set, and the following PATCH runs without it.
        if (string.IsNullOrEmpty(projectNo)) return;
        // This is a separate request that completes before the main PATCH, so BC already sees the
        // Job line type when it validates the project fields.
        await PatchEntryAsync(bcId, new { lineType = "Job" });
    }

    /// <summary>Updates the WorkTypeCode of an entry. Returns BC's response.</summary>
    public async Task<BcTimeTrackingEntry?> UpdateWorkTypeCodeAsync(Guid bcId, string workTypeCode) =>
        await PatchEntryAsync(bcId, new { workTypeCode });

    /// <summary>Updates the WorkItemNo of an entry. Returns BC's response.</summary>
    public async Task<BcTimeTrackingEntry?> UpdateWorkItemAsync(Guid bcId, string workItemNo) =>
        await PatchEntryAsync(bcId, new { workItemNo });

    /// <summary>Updates the Resource Group No. of an entry via pgsTimeTrackingEntries. Throws on failure.</summary>
    public async Task UpdateResourceGroupNoAsync(Guid bcId, string resourceGroupNo)
    {
        await SetAuthHeaderAsync();
        var request = new HttpRequestMessage(HttpMethod.Patch, $"{PgsEntriesUrl}({bcId})")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { resourceGroupNo }), Encoding.UTF8, "application/json"),
        };
        // A wildcard If-Match writes regardless of the entry's current ETag, so a concurrent
        // change is overwritten instead of rejected.
        request.Headers.Add("If-Match", "*");
        using var response = await SendTrackedAsync("UpdateResourceGroupNo", () => _http.SendAsync(request));
        if (!response.IsSuccessStatusCode)
        {
            var detailBody = await response.Content.ReadAsStringAsync();
            throw BcError("UpdateResourceGroupNo", response, detailBody);
        }
    }

    /// <summary>Updates the task no. of an entry via pgsTimeTrackingEntries. Returns false on 404 (endpoint
    /// missing) so callers fall back to the original result; other failures throw.</summary>
    private async Task<bool> TryUpdatePgsTaskAsync(Guid bcId, string taskNo)
    {
        await SetAuthHeaderAsync();
        var request = new HttpRequestMessage(HttpMethod.Patch, $"{PgsEntriesUrl}({bcId})")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { taskNo }), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("If-Match", "*");
        using var response = await SendTrackedAsync("UpdatePgsTask", () => _http.SendAsync(request), expectedFallbackStatus: HttpStatusCode.NotFound);
        if (response.IsSuccessStatusCode) return true;
        var body = await response.Content.ReadAsStringAsync();
        // The body is read before this check, but it is only used in the error for statuses other
        // than 404.
        if (response.StatusCode == HttpStatusCode.NotFound) return false;
        throw BcError("UpdatePgsTask", response, body);
    }

    /// <summary>Sets the BC user's time zone offset on an entry, then starts its timer.</summary>
    public async Task StartEntryAsync(Guid bcId)
    {
        // The offset is written first so that BC evaluates the start with the user's current time
        // zone. If this PATCH fails, the start is never sent.
        await PatchEntryAsync(bcId, new { timezone = BcUtcOffsetMinutes });
        await InvokeEntryActionAsync(bcId, "start");
    }

    /// <summary>Sets the BC user's time zone offset on an entry, then stops its timer.</summary>
    public async Task StopEntryAsync(Guid bcId)
    {
        // As with start, the time zone PATCH must succeed before the stop action is sent.
        await PatchEntryAsync(bcId, new { timezone = BcUtcOffsetMinutes });
        await InvokeEntryActionAsync(bcId, "stop");
    }

    /// <summary>Sets the tracked time on an entry.</summary>
    public async Task<BcTimeTrackingEntry?> SetTrackedTimeAsync(Guid bcId, TimeSpan tracked) =>
        await PatchEntryAsync(bcId, new { timezone = BcUtcOffsetMinutes, trackedDurationInMilliseconds = (int)tracked.TotalMilliseconds });

    /// <summary>Deletes an entry. Throws with a friendly message on failure.</summary>
    public async Task DeleteEntryAsync(Guid bcId)
    {
        await SetAuthHeaderAsync();
        var request = new HttpRequestMessage(HttpMethod.Delete, $"{EntriesUrl}({bcId})");
        request.Headers.Add("If-Match", "*");
        using var response = await SendTrackedAsync("DeleteEntry", () => _http.SendAsync(request));
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw BcError("DeleteEntry", response, body);
        }
    }

    private async Task InvokeEntryActionAsync(Guid bcId, string action)
    {
        await SetAuthHeaderAsync();
        // This calls the bound OData action on the entry, for example ".../Microsoft.NAV.start".
        var url = $"{EntriesUrl}({bcId})/Microsoft.NAV.{action}";

        using var response = await SendTrackedAsync($"EntryAction:{action}", () => _http.PostAsync(url,
            new StringContent("{}", Encoding.UTF8, "application/json")));
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw BcError($"EntryAction:{action}", response, body);
        }
    }

    private async Task<BcTimeTrackingEntry?> PatchEntryAsync(Guid bcId, object payload)
    {
        await SetAuthHeaderAsync();
        var request = new HttpRequestMessage(HttpMethod.Patch, $"{EntriesUrl}({bcId})")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };
        request.Headers.Add("If-Match", "*");

        using var response = await SendTrackedAsync("UpdateEntry", () => _http.SendAsync(request));
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
            throw BcError("UpdateEntry", response, body);

        try
        {
            return JsonSerializer.Deserialize<BcTimeTrackingEntry>(body);
        }
        catch
        {
            // A successful update whose body cannot be parsed returns null. Callers treat null as
            // "no entry returned".
            return null;
        }
    }

    /// <summary>Builds an exception with the BC response included for diagnosis.</summary>
    private static BcApiException BcError(string operation, HttpResponseMessage response, string body) =>
        new(
            ExtractBcErrorMessage(body, (int)response.StatusCode),
            operation,
            response.RequestMessage?.Method.Method,
            response.RequestMessage?.RequestUri?.ToString(),
            (int)response.StatusCode,
            body);

    /// <summary>
    /// Extracts a human-readable error message from a BC response body.
    /// BC wraps user-facing errors in a <c>{"error":{"code":"...(N)","message":"..."}}</c> envelope;
    /// we parse that rather than showing the raw JSON. HTTP-status codes get user-readable fallbacks.
    /// </summary>
    private static string ExtractBcErrorMessage(string body, int statusCode)
    {
        // 401 and 404 get fixed messages before the body is parsed, so BC's own text for these
        // statuses is never shown.
        if (statusCode == 401)
            return "Authentication failed. Please restart the app to sign in again.";
        if (statusCode == 404)
            return "A required feature is not available in this Business Central environment. Contact your administrator.";

        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var errorElement) &&
                errorElement.TryGetProperty("message", out var msgElement))
            {
                var msg = msgElement.GetString() ?? string.Empty;
                // BC error messages can carry internal IDs appended after this marker -- strip the tail
                var correlationIdx = msg.IndexOf("CorrelationId", StringComparison.OrdinalIgnoreCase);
                // Only text from the marker onward is cut. A marker at position 0 leaves the
                // message whole, so it is never cut down to nothing.
                if (correlationIdx > 0)
                    msg = msg[..correlationIdx];

                // Lines starting with "Validation results" or "---" are dropped, and the remaining
                // lines are joined into one sentence.
                var parts = msg.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(l => !l.StartsWith("Validation results", StringComparison.OrdinalIgnoreCase) &&
                                !l.StartsWith("---"))
                    .ToArray();
                // Trailing punctuation is trimmed so exactly one period is appended. For example,
                // "Bad value.;" becomes "Bad value.".
                msg = string.Join(" ", parts).Trim(' ', '.', ',', ';');
                if (!string.IsNullOrEmpty(msg))
                    return msg + ".";
            }
        }
        catch { /* body not JSON - fall through */ }

        // Used when the body is not JSON, has no error message, or the cleaned message is empty.
        return "An unexpected error occurred. Please try again.";
    }

    /// <summary>PT API base URL for <paramref name="version"/>; only the version segment differs between versions.</summary>
    private string PtApiBase(string version) =>
        $"{_serverUrl}/v2.0/{_tenantId}/{_environment}/api/fenlevex/quavoVo/{version}";

    private string PtCompanyUrl(string version) => PtApiBase(version) + $"/companies({_companyId})";

    private string CompanyUrl => $"{_baseUrl}/companies({_companyId})";
    private string EntriesUrl => $"{CompanyUrl}/timeTrackingEntries";
    /// <summary>
    /// The pgs entries endpoint shares the v1.0 base, unlike the pgs project and task endpoints,
    /// which use the capability version.
    /// </summary>
    private string PgsEntriesUrl => $"{CompanyUrl}/pgsTimeTrackingEntries"; // same v1.0 base as EntriesUrl
    private string WorkItemsUrl => $"{CompanyUrl}/workItems";
    /// <summary>
    /// The version segment comes from Capabilities when the URL is built, so it follows the most
    /// recent LoadCapabilitiesAsync.
    /// </summary>
    private string PgsProjectsUrl => $"{PtApiBase(Capabilities.PgsProjectsApiVersion)}/companies({_companyId})/pgsProjects";
    private string PgsTasksUrl => $"{PtApiBase(Capabilities.PgsTasksApiVersion)}/companies({_companyId})/pgsTasks";

    private async Task SetAuthHeaderAsync()
    {
        var sw = Stopwatch.StartNew();
        string token;
        try
        {
            token = await _auth.GetAccessTokenAsync();
        }
        catch (Exception ex)
        {
            // Token failures are recorded under the single operation name "Auth" instead of the
            // calling operation, because no request has been sent yet.
            _telemetry.TrackBcCall("Auth", false, sw.ElapsedMilliseconds, ex.GetType().Name);
            throw;
        }
        // The token is written to the shared client's default headers before every call. Requests
        // therefore always carry the most recent token, and every call site must await this first.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// Runs a BC HTTP call, measures and records the latency, and classifies the outcome.
    /// A HTTP error status counts as failure unless it matches the caller's known
    /// fallback-probe outcome (a graceful-degradation 404 on optional BC features). Network
    /// and cancellation exceptions are recorded, then rethrown.
    /// </summary>
    private async Task<HttpResponseMessage> SendTrackedAsync(
        string operation, Func<Task<HttpResponseMessage>> send, HttpStatusCode? expectedFallbackStatus = null)
    {
        var sw = Stopwatch.StartNew();
        HttpResponseMessage response;
        try
        {
            response = await send();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Only network, timeout and cancellation exceptions are recorded here. Any other
            // exception from the send delegate propagates without a telemetry record.
            _telemetry.TrackBcCall(operation, false, sw.ElapsedMilliseconds, ex.GetType().Name);
            throw;
        }
        // A status that matches the caller's expected fallback (a 404 on an optional endpoint) is
        // recorded as a success, so probing for missing optional features does not show up as
        // failed calls in telemetry.
        var success = expectedFallbackStatus == response.StatusCode || response.IsSuccessStatusCode;
        // The numeric status code is recorded as the outcome, so a successful call and an expected
        // 404 can still be told apart.
        _telemetry.TrackBcCall(operation, success, sw.ElapsedMilliseconds, ((int)response.StatusCode).ToString());
        return response;
    }

    /// <summary>
    /// This is the per-customer project cache. LastRetrieval and LastFullRetrieval are always set
    /// together when an entry is created.
    /// </summary>
    private sealed class ProjectCacheEntry
    {
        public List<BcProject> Projects { get; } = [];
        /// <summary>
        /// This is the highest systemRowVersion seen. The next incremental fetch asks for rows
        /// above it.
        /// </summary>
        public ulong HighestRowVersion { get; set; }
        public DateTime? LastFullRetrieval { get; set; }
        public DateTime? LastRetrieval { get; set; }
    }
}
