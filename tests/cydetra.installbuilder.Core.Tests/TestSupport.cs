using cydetra.installbuilder.Core.Interfaces;
using cydetra.installbuilder.Core.Models;
using cydetra.installbuilder.Core.Services;

// The tests publish the same sample project, so they must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cydetra.installbuilder.Core.Tests;

/// <summary>
/// Joins the real services as a caller of the library does, around the sample app in TestData.
/// </summary>
internal static class TestSupport
{
    public static string RepositoryRoot { get; } = FindRepositoryRoot();

    public static string SampleAppProject => Path.Combine(RepositoryRoot, "tests", "cydetra.installbuilder.Core.Tests", "TestData", "SampleApp", "SampleApp.csproj");

    public static string NewTempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "cydetra.installbuilder.tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// A project for the sample app with every output kind off; each test turns on its own.
    /// </summary>
    public static InstallerProject SampleProject(string outputPath) => new()
    {
        Name = "SampleApp",
        SourcePath = SampleAppProject,
        OutputPath = outputPath,
        TargetFramework = "net10.0",
        RuntimeIdentifier = "win-x64",
        Version = "1.2.3",
        CreatePortable = false,
        CreateZip = false,
        CreateVelopack = false
    };

    public static BuildService CreateBuildService(IProcessRunner? processRunner = null)
    {
        var runner = processRunner ?? new ProcessRunner();
        return new BuildService(
            new PublishService(runner),
            new ZipService(),
            new HashService(),
            new VelopackService(runner),
            runner,
            new SigningService(runner));
    }

    private static string FindRepositoryRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "cydetra.installbuilder.sln")))
        {
            dir = dir.Parent;
        }

        return dir?.FullName ?? throw new InvalidOperationException("cydetra.installbuilder.sln not found above " + AppContext.BaseDirectory);
    }
}

/// <summary>
/// Collects progress reports synchronously, in the order they are made.
/// </summary>
internal sealed class ProgressLog : IProgress<BuildProgress>
{
    public List<BuildProgress> Reports { get; } = new();

    public void Report(BuildProgress value) => Reports.Add(value);
}

/// <summary>
/// Records each command line and answers with a fixed exit code, without starting anything.
/// </summary>
internal sealed class RecordingProcessRunner : IProcessRunner
{
    private readonly int _exitCode;

    public RecordingProcessRunner(int exitCode = 0) => _exitCode = exitCode;

    public List<(string FileName, string Arguments)> Calls { get; } = new();

    public Task<(int ExitCode, string Output)> RunAsync(string fileName, string arguments, string? workingDirectory, CancellationToken cancellationToken)
    {
        Calls.Add((fileName, arguments));
        return Task.FromResult((_exitCode, string.Empty));
    }
}
