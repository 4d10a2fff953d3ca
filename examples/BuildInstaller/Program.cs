// The caller's part of cydetra.installbuilder.Core: read a project and the settings, wire the
// services into BuildService, build, and report progress and the result.
// Usage: dotnet run --project examples/BuildInstaller -- PROJECT.json [SETTINGS.json]
using System.Text.Json;
using cydetra.installbuilder.Core.Interfaces;
using cydetra.installbuilder.Core.Models;
using cydetra.installbuilder.Core.Services;

if (args.Length < 1)
{
    Console.Error.WriteLine("Usage: BuildInstaller PROJECT.json [SETTINGS.json]");
    return 2;
}

var projectFile = Path.GetFullPath(args[0]);
var project = JsonSerializer.Deserialize<InstallerProject>(File.ReadAllText(projectFile)) ?? new InstallerProject();

// Paths in PROJECT.json are taken relative to its folder.
var projectFolder = Path.GetDirectoryName(projectFile)!;
string Resolve(string path) => string.IsNullOrWhiteSpace(path) ? path : Path.GetFullPath(path, projectFolder);
project.SourcePath = Resolve(project.SourcePath);
project.OutputPath = Resolve(project.OutputPath);
project.EulaPath = Resolve(project.EulaPath);
project.LogoPath = Resolve(project.LogoPath);
project.HeaderBackgroundImagePath = Resolve(project.HeaderBackgroundImagePath);

ISettingsStore? settingsStore = args.Length > 1 ? new JsonSettingsStore(args[1]) : null;
var settings = settingsStore is null ? new AppSettings() : await settingsStore.LoadAsync(CancellationToken.None);

var processRunner = new ProcessRunner();
IBuildService buildService = new BuildService(
    new PublishService(processRunner),
    new ZipService(),
    new HashService(),
    new VelopackService(processRunner),
    processRunner,
    new SigningService(processRunner));

var result = await buildService.BuildAsync(project, settings, CancellationToken.None, new ConsoleProgress());

Console.WriteLine();
Console.WriteLine($"Succeeded: {result.Succeeded}");
Console.WriteLine($"Message:   {result.Message}");
Console.WriteLine($"Output:    {result.OutputDirectory}");
if (!string.IsNullOrEmpty(result.SetupExePath))
{
    Console.WriteLine($"Setup:     {result.SetupExePath}");
    Console.WriteLine($"  SHA-256: {result.SetupSha256}");
}

if (!string.IsNullOrEmpty(result.ZipPath))
{
    Console.WriteLine($"ZIP:       {result.ZipPath}");
    Console.WriteLine($"  SHA-256: {result.ZipSha256}");
}

if (!result.Succeeded)
{
    Console.WriteLine();
    Console.WriteLine(result.RawLog);
}

return result.Succeeded ? 0 : 1;

/// <summary>
/// Prints each step as it is reported, on the reporting thread, so the lines keep their order.
/// </summary>
sealed class ConsoleProgress : IProgress<BuildProgress>
{
    public void Report(BuildProgress value)
        => Console.WriteLine($"[{value.StepIndex}/{value.TotalSteps}] {value.StepName}: {value.State} - {value.Message}");
}
