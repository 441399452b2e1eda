/*
 * Builds a plain-text report of an error: timestamp and message, app and runtime details,
 * connection and setup details when an API service is given, the first Business Central response
 * found in the exception chain, and the full exception text. Private helpers write section
 * headings and aligned label/value lines, and empty values print as a dash.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Fenlevex.TimeClient.Models;

namespace Fenlevex.TimeClient.Services;

public static class ErrorDetails
{
    public static string Build(AppError error, BcApiService? api, string companyName)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Fenlevex Go error details");
        sb.AppendLine("======================");
        // The timestamp appears with its own offset and again converted to UTC, both in invariant
        // culture so the format does not depend on the user's locale.
        Line(sb, "Timestamp", $"{error.Timestamp.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)} (UTC {error.Timestamp.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)})");
        Line(sb, "Message", error.Message);
        // Context is skipped when it is null or just repeats the message.
        if (error.Context != null && error.Context != error.Message)
            Line(sb, "Context", error.Context);

        Section(sb, "App");
        Line(sb, "App version", BcApiService.ClientVersion);
        Line(sb, "Operating system", $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
        Line(sb, ".NET", RuntimeInformation.FrameworkDescription);

        Section(sb, "Connection");
        // With no API service only a single line is written, and the setup section is left out.
        if (api == null)
        {
            sb.AppendLine("Not connected to Business Central.");
        }
        else
        {
            var config = api.Config;
            Line(sb, "Tenant ID", config.AzureAd.TenantId);
            Line(sb, "Client ID", config.AzureAd.ClientId);
            Line(sb, "BC environment", config.BusinessCentral.Environment);
            Line(sb, "Company ID", config.BusinessCentral.CompanyId);
            Line(sb, "Company name", companyName);
            Line(sb, "Company display name", api.CompanyDisplayName);
            Line(sb, "User name", api.CurrentUserName);

            var capabilities = api.Capabilities;
            var setup = api.Setup;
            Section(sb, "QuavoVo setup");
            Line(sb, "QuavoVo version", capabilities.PtVersion);
            Line(sb, "QuavoVo on PGS version", capabilities.PgsInstalled ? capabilities.PtOnPgsVersion : "not installed");
            Line(sb, "Project Work version", capabilities.ProjWorkInstalled ? capabilities.ProjWorkVersion : "not installed");
            // Setup may be null; Line prints a dash for the null value.
            Line(sb, "Language", setup?.Language);
            Line(sb, "Extended description", setup == null ? null : YesNo(setup.ExtDescEnabled));
            Line(sb, "UTC offset (minutes)", api.BcUtcOffsetMinutes.ToString(CultureInfo.InvariantCulture));
            Line(sb, "PT projects/tasks API", capabilities.PtProjectsApiVersion + " / " + capabilities.PtTasksApiVersion);
            // When PGS is not installed the value is null and shows as a dash.
            Line(sb, "PGS projects/tasks API", capabilities.PgsInstalled
                ? capabilities.PgsProjectsApiVersion + " / " + capabilities.PgsTasksApiVersion : null);
            Line(sb, "Delete entries", YesNo(capabilities.CanDelete));
            Line(sb, "Work items", YesNo(capabilities.WorkItemsSupported));
            Line(sb, "Resource group", YesNo(capabilities.ResourceGroupNoSupported));
            if (api.SetupError is { } setupError)
                Line(sb, "Setup load failed", setupError.Message);
        }

        // Walks from the outer exception inward and reports only the first BcApiException it
        // finds, then stops.
        for (var ex = error.Exception; ex != null; ex = ex.InnerException)
        {
            if (ex is BcApiException bcEx)
            {
                Section(sb, "Business Central response");
                Line(sb, "Operation", bcEx.Operation);
                Line(sb, "Request", bcEx.Method + " " + bcEx.Url);
                Line(sb, "Status", bcEx.StatusCode.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("Response body:");
                sb.AppendLine(string.IsNullOrEmpty(bcEx.ResponseBody) ? "(empty)" : bcEx.ResponseBody);
                break;
            }
        }

        Section(sb, "Exception");
        // A null exception marks an error that came from a validation message.
        sb.AppendLine(error.Exception?.ToString() ?? "(none: validation message)");
        return sb.ToString();
    }

    private static void Section(StringBuilder sb, string title)
    {
        sb.AppendLine();
        sb.AppendLine($"-- {title} --");
    }

    private static void Line(StringBuilder sb, string label, string? value)
        => sb.AppendLine($"{label + ":",-27}{(string.IsNullOrEmpty(value) ? "-" : value)}");

    private static string YesNo(bool value) => value ? "yes" : "no";
}
