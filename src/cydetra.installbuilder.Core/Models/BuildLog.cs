/*
 * A stored record of one build run for a project, holding its outcome, output paths, file hashes
 * and raw tool log.
 */
namespace cydetra.installbuilder.Core.Models;

public sealed partial class BuildLog
{
    /// <summary>
    /// Each new instance gets a fresh Id and the current UTC time.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public bool Succeeded { get; set; }
    public string Message { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public string SetupExePath { get; set; } = "";
    public string ZipPath { get; set; } = "";
    public string SetupSha256 { get; set; } = "";
    public string ZipSha256 { get; set; } = "";
    public string RawLog { get; set; } = "";
}
