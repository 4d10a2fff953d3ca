using System;

namespace cydetra.installbuilder.Core.Models;

/// <summary>
/// One stored entry of a project's build history, linked to its project through ProjectId.
/// </summary>
public sealed class BuildLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Defaults to "Succeeded" while Succeeded defaults to false, so a new log disagrees with
    /// itself until both are set.
    /// </summary>
    public string Status { get; set; } = "Succeeded";
    public string Summary { get; set; } = "";
    public bool Succeeded { get; set; }
    public string? ArtifactsJson { get; set; }
}
