/*
 * Immutable record types that carry serial upload outcomes, started-job identifiers, per-job
 * progress with logs, serial monitor results, and baud-rate and reset-mode choices for uploads.
 */
namespace MelraBex.WebView2;

public sealed record SerialUploadResult(
    bool Ok,
    string Message,
    IReadOnlyList<string> Logs);

public sealed record SerialUploadStarted(string JobId);

public sealed record SerialUploadProgress(
    string JobId,
    IReadOnlyList<string> Logs,
    bool Done,
    bool Ok,
    string Message);

public sealed record SerialMonitorResult(
    bool Ok,
    string Message);

internal sealed record UploadStrategy(
    int BaudRate,
    string ResetMode,
    bool Remembered);

/// <summary>
/// Pairs a baud rate and reset mode with the DateTimeOffset it was saved at.
/// </summary>
internal sealed record UploadPreference(
    int BaudRate,
    string ResetMode,
    DateTimeOffset SavedAt);
