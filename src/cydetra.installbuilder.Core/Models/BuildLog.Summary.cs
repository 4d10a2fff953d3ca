/*
 * Adds a status, a summary and optional artifact JSON to a build log.
 */
using System;

namespace cydetra.installbuilder.Core.Models;

public sealed partial class BuildLog
{
    public string Status { get; set; } = "Succeeded";
    public string Summary { get; set; } = "";
    public string? ArtifactsJson { get; set; }
}
