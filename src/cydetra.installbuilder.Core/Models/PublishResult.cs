namespace cydetra.installbuilder.Core.Models;

/// <summary>
/// Result of a publish operation, including log output.
/// </summary>
public sealed class PublishResult
{
    /// <summary>
    /// When false, LogOutput holds the text needed to diagnose the failure.
    /// </summary>
    public bool Succeeded { get; init; }
    public string PublishDirectory { get; init; } = "";
    public string LogOutput { get; init; } = "";
}
