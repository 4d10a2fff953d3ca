namespace cydetra.installbuilder.Core.Models;

/// <summary>
/// StepIndex is set against TotalSteps to report build progress.
/// </summary>
public sealed partial record BuildProgress(string StepName, BuildStepState State, int StepIndex, int TotalSteps, string Message);
