/*
 * Defines the four states a build step can be in, and gives a build result its kind, log lines,
 * artifact list, optional SHA-256 and duration.
 */
using System;
using System.Collections.Generic;

namespace cydetra.installbuilder.Core.Models;

/// <summary>
/// Execution status of a single build step.
/// </summary>
public enum BuildStepState
{
    Pending,
    Running,
    Succeeded,
    Failed
}

public sealed partial class BuildResult
{
    public BuildResultKind Kind { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null.
    /// </summary>
    public IReadOnlyList<string> Logs { get; init; } = new List<string>();

    public IReadOnlyList<string> Artifacts { get; init; } = new List<string>();

    public string? Sha256 { get; init; }

    public TimeSpan Duration { get; init; }
}
