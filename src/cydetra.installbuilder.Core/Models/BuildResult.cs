/*
 * The immutable outcome of one build: every property is init-only, and every string defaults to
 * empty rather than null.
 */
namespace cydetra.installbuilder.Core.Models;

public sealed partial class BuildResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = "";
    public string OutputDirectory { get; init; } = "";
    public string SetupExePath { get; init; } = "";
    public string ZipPath { get; init; } = "";
    public string SetupSha256 { get; init; } = "";
    public string ZipSha256 { get; init; } = "";
    public string RawLog { get; init; } = "";
}
