namespace Fenlevex.TimeClient.Services;

/// <summary>A failed Business Central call, with the request and response kept for the error report.</summary>
public class BcApiException(string message, string operation, string? method, string? url, int statusCode, string responseBody)
    : Exception(message)
{
    public string Operation { get; } = operation;
    public string? Method { get; } = method;
    public string? Url { get; } = url;
    public int StatusCode { get; } = statusCode;
    public string ResponseBody { get; } = responseBody;
}
