namespace cydetra.installbuilder.Core.Models;

/// <summary>
/// Reports progress of a multi-step operation.
/// </summary>
/// <param name="CurrentStep">Current step index (1-based).</param>
/// <param name="TotalSteps">Total number of steps.</param>
/// <param name="StepName">Human-readable name of the current step.</param>
/// <param name="Percent">0–100 representing overall percentage.</param>
public sealed record BuildProgress(
    int CurrentStep,
    int TotalSteps,
    string StepName,
    int Percent);
