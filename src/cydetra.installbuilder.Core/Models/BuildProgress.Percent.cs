namespace cydetra.installbuilder.Core.Models;

/// <summary>
/// Reports progress of a multi-step operation.
/// </summary>
public sealed partial record BuildProgress
{
    /// <summary>Current step index (1-based).</summary>
    public int CurrentStep => StepIndex;

    /// <summary>0–100 representing overall percentage; a step counts once it has ended.</summary>
    public int Percent => TotalSteps <= 0
        ? 0
        : (State is BuildStepState.Succeeded or BuildStepState.Failed ? StepIndex : StepIndex - 1) * 100 / TotalSteps;
}
