// Part of the Business Central stand-in: the API routes the program calls, on in-memory entries and
// the master data from data.json, answering as BC does (401 without a token, 404 for an unknown id
// or an endpoint the setup says is not installed, BC's error envelope for a refused write).
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BcStandIn;

public sealed partial class StandIn
{
    [GeneratedRegex(@"^/v2\.0/(?<tenant>[^/]+)/(?<env>[^/]+)/api/(?:v2\.0|fenlevex/quavoVo/(?<version>v[0-9.]+))/companies\((?<company>[^)]+)\)(?:/(?<entity>\w+)(?:\((?<id>[^)]+)\))?(?:/Microsoft\.NAV\.(?<action>\w+))?)?$")]
    private static partial Regex BcPath();

    [GeneratedRegex(@"assignedToResourceFilter eq '((?:[^']|'')*)'")]
    private static partial Regex ResourceFilter();

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);

    private static IResult NotFound(string what) =>
        Error(404, "BadRequest_NotFound", $"The {what} does not exist. CorrelationId: {Guid.NewGuid()}.");

    private async Task<IResult> BcApi(HttpContext http)
    {
        var auth = http.Request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || !_tokens.ContainsKey(auth["Bearer ".Length..]))
            return Error(401, "Unauthorized", "The credentials provided are incorrect");

        var path = BcPath().Match(http.Request.Path.Value ?? string.Empty);
        var company = _data["company"]!.AsObject();
        if (!path.Success || path.Groups["tenant"].Value != (string?)_data["tenantId"]
            || path.Groups["env"].Value != (string?)_data["environment"] || path.Groups["company"].Value != (string?)company["id"])
            return NotFound("requested resource");

        var entity = path.Groups["entity"].Value;
        if (!path.Groups["version"].Success)
            return entity == string.Empty ? Results.Json(company) : NotFound("requested resource");
        if ((entity.StartsWith("pgs", StringComparison.Ordinal) && string.IsNullOrEmpty((string?)_setup["ptOnPgsVersion"]))
            || (entity == "workItems" && string.IsNullOrEmpty((string?)_setup["projWorkVersion"])))
            return NotFound($"endpoint '{entity}'");

        var id = path.Groups["id"].Success ? path.Groups["id"].Value : null;
        var body = http.Request.ContentLength > 0 ? JsonNode.Parse(await new StreamReader(http.Request.Body).ReadToEndAsync()) as JsonObject : null;
        lock (_lock)
        {
            return (entity, http.Request.Method, id) switch
            {
                ("timeTrackingEntries", "POST", null) => CreateEntry(body ?? []),
                ("timeTrackingEntries" or "pgsTimeTrackingEntries", _, { } entryId) => EntryById(http.Request.Method, entryId, path.Groups["action"].Value, body ?? []),
                (_, "GET", null) => List(entity, http.Request.Query),
                _ => NotFound("requested resource"),
            };
        }
    }

    private IResult List(string entity, IQueryCollection query)
    {
        IEnumerable<JsonObject>? rows = entity switch
        {
            "quavoVoSetups" => [_setup],
            "timeTrackingEntries" => _entries,
            "projects" or "pgsProjects" => Rows("projects"),
            "tasks" or "pgsTasks" => Rows("tasks"),
            "workItems" => WorkItems(query["$filter"].ToString()),
            "customers" or "workTypes" or "workTypeSets" or "resourceGroups" => Rows(entity),
            _ => null,
        };
        if (rows is null)
            return NotFound($"endpoint '{entity}'");
        try
        {
            rows = rows.Where(ODataFilter.Parse(query["$filter"]));
        }
        catch (FormatException ex)
        {
            return Error(400, "BadRequest", ex.Message);
        }
        if (query["$orderby"].ToString() is { Length: > 0 } orderBy)
            rows = rows.OrderBy(r => r[orderBy.Split(' ')[0]]?.ToString(), StringComparer.Ordinal);
        if (int.TryParse(query["$top"], out var top))
            rows = rows.Take(top);
        return Results.Json(new { value = rows.ToArray() });
    }

    private IEnumerable<JsonObject> Rows(string name) => _data[name]!.AsArray().OfType<JsonObject>();

    private JsonObject? Row(string name, string field, string value, string? projectNo = null) =>
        Rows(name).FirstOrDefault(r => (string?)r[field] == value && (projectNo is null || (string?)r["projectNo"] == projectNo));

    // BC's flow filter: the resource in the filter decides whether an item "was assigned" to it.
    private IEnumerable<JsonObject> WorkItems(string filter)
    {
        var resource = ResourceFilter().Match(filter) is { Success: true } m ? m.Groups[1].Value.Replace("''", "'") : null;
        foreach (var item in Rows("workItems"))
        {
            var row = item.DeepClone().AsObject();
            row["assignedToResourceFilter"] = resource;
            row["wasAssignedToResource"] = resource is not null && item["assignedResources"]!.AsArray().Any(r => (string?)r == resource);
            yield return row;
        }
    }

    private IResult CreateEntry(JsonObject body)
    {
        var entry = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["date"] = (string?)body["date"] ?? DateOnly.FromDateTime(UtcNow()).ToString("yyyy-MM-dd"),
            ["timeStart"] = (string?)body["timeStart"] ?? string.Empty,
            ["description"] = (string?)body["description"] ?? string.Empty,
            ["extendedDescription"] = string.Empty,
            ["lineType"] = string.Empty,
            ["customerNo"] = string.Empty, ["customerName"] = string.Empty,
            ["projectNo"] = string.Empty, ["projectDescription"] = string.Empty,
            ["taskNo"] = string.Empty, ["taskDescription"] = string.Empty,
            ["workTypeCode"] = string.Empty, ["workItemNo"] = string.Empty,
            ["resourceNo"] = (string?)_data["resourceNo"], ["resourceGroupNo"] = string.Empty,
            ["trackedDurationInMilliseconds"] = 0L,
            ["running"] = false,
            ["runningSince"] = null,
            ["timezone"] = (int?)body["timezone"] ?? 0,
        };
        _entries.Add(entry);
        return Results.Json(entry, statusCode: 201);
    }

    private IResult EntryById(string method, string id, string action, JsonObject body)
    {
        var entry = _entries.FirstOrDefault(e => (string?)e["id"] == id);
        if (entry is null)
            return NotFound($"Time Tracking Entry '{id}'");
        switch (method, action)
        {
            case ("GET", ""):
                return Results.Json(entry);
            case ("DELETE", ""):
                _entries.Remove(entry);
                return Results.NoContent();
            case ("POST", "start" or "stop"):
                var running = (bool)entry["running"]!;
                if (running == (action == "start"))
                    return Error(400, "Internal_ValidationError", $"The timer is already {(running ? "running" : "stopped")}.");
                if (running)
                    entry["trackedDurationInMilliseconds"] = (long)entry["trackedDurationInMilliseconds"]!
                        + (long)(UtcNow() - DateTime.Parse((string)entry["runningSince"]!).ToUniversalTime()).TotalMilliseconds;
                entry["running"] = !running;
                entry["runningSince"] = running ? null : UtcNow().ToString("yyyy-MM-ddTHH:mm:ssZ");
                return Results.NoContent();
            case ("PATCH", ""):
                var copy = entry.DeepClone().AsObject();
                if (Patch(copy, body) is { } refusal)
                    return Error(400, "Internal_ValidationError", refusal + $"  CorrelationId: {Guid.NewGuid()}.");
                foreach (var (name, value) in copy.ToList())
                    entry[name] = value?.DeepClone();
                return Results.Json(entry);
            default:
                return NotFound("requested resource");
        }
    }

    // Applies a write to an entry as BC validates it; the reason when it refuses.
    private string? Patch(JsonObject entry, JsonObject body)
    {
        string? Text(string name) => body.ContainsKey(name) ? (string?)body[name] ?? string.Empty : null;

        if (Text("lineType") is { } lineType)
            entry["lineType"] = lineType;
        foreach (var name in new[] { "description", "extendedDescription" })
            if (Text(name) is { } text)
                entry[name] = text;
        if (body["timezone"] is { } timezone)
            entry["timezone"] = (int)timezone;
        if (Text("customerNo") is { } customerNo && customerNo != (string?)entry["customerNo"])
        {
            if (customerNo.Length > 0 && Row("customers", "no", customerNo) is null)
                return $"The field Customer No. of table Time Tracking Entry contains a value ({customerNo}) that cannot be found in the related table (Customer).";
            entry["customerNo"] = customerNo;
            entry["customerName"] = (string?)Row("customers", "no", customerNo)?["name"] ?? string.Empty;
            if ((string?)Row("projects", "no", (string)entry["projectNo"]!)?["sellToCustomerNo"] is { } owner && owner != customerNo)
                foreach (var name in new[] { "projectNo", "projectDescription", "taskNo", "taskDescription" })
                    entry[name] = string.Empty;
        }
        if (Text("projectNo") is { } projectNo && projectNo != (string?)entry["projectNo"])
        {
            var project = Row("projects", "no", projectNo);
            if (projectNo.Length > 0 && project is null)
                return $"The field Project No. of table Time Tracking Entry contains a value ({projectNo}) that cannot be found in the related table (Project).";
            if (projectNo.Length > 0 && (string?)entry["lineType"] != "Job")
                return "Line Type must be equal to 'Job' in Time Tracking Entry.\nValidation results:\n--- Line Type";
            entry["projectNo"] = projectNo;
            entry["projectDescription"] = (string?)project?["description"] ?? string.Empty;
            entry["taskNo"] = string.Empty;
            entry["taskDescription"] = string.Empty;
            if ((string?)project?["sellToCustomerNo"] is { Length: > 0 } owner)
            {
                entry["customerNo"] = owner;
                entry["customerName"] = (string?)Row("customers", "no", owner)?["name"] ?? string.Empty;
            }
        }
        if (Text("taskNo") is { } taskNo && taskNo != (string?)entry["taskNo"])
        {
            var task = Row("tasks", "taskNo", taskNo, (string)entry["projectNo"]!);
            if (taskNo.Length > 0 && task is null)
                return $"The Project Task does not exist. Identification fields and values: Project No.='{entry["projectNo"]}',Project Task No.='{taskNo}'";
            entry["taskNo"] = taskNo;
            entry["taskDescription"] = (string?)task?["description"] ?? string.Empty;
        }
        if (Text("workTypeCode") is { } workType)
        {
            if (workType.Length > 0 && Row("workTypes", "code", workType) is null)
                return $"The Work Type does not exist. Identification fields and values: Code='{workType}'";
            entry["workTypeCode"] = workType;
        }
        if (Text("workItemNo") is { } workItem)
        {
            if (workItem.Length > 0 && Row("workItems", "no", workItem) is null)
                return $"The Work Item does not exist. Identification fields and values: No.='{workItem}'";
            entry["workItemNo"] = workItem;
        }
        if (Text("resourceGroupNo") is { } group)
        {
            if (group.Length > 0 && Row("resourceGroups", "no", group) is null)
                return $"The Resource Group does not exist. Identification fields and values: No.='{group}'";
            entry["resourceGroupNo"] = group;
        }
        if (body["trackedDurationInMilliseconds"] is { } tracked)
        {
            if ((bool)entry["running"]!)
                return "You cannot change the tracked time while the timer is running.";
            entry["trackedDurationInMilliseconds"] = (long)tracked;
        }
        return null;
    }
}
