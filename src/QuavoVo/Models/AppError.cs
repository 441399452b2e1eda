namespace Fenlevex.TimeClient.Models;

// An application error: when it happened, what the user saw, what was being done, and the underlying exception.
public sealed record AppError(
    DateTimeOffset Timestamp,
    string Message,
    string? Context,
    Exception? Exception);
