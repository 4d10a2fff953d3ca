/*
 * Tests BuildService and PublishService in temporary folders: each test builds a sample project
 * from TestSupport and checks the BuildResult, the progress reports or the recorded process calls.
 * The failure tests check that a failed publish or a missing signing thumbprint stops the build
 * before any packaging folder appears, and that a setup exe whose bundling fails is not reported.
 * The success tests swap in fakes. FixedPublishService returns a prepared folder instead of
 * running dotnet, AcceptingSigningService records the files it is asked to sign, and
 * RecordingProcessRunner keeps each call. CreatePublishFolderAndStub prepares the folder and stub
 * those fakes rely on.
 */
using cydetra.installbuilder.Core.Interfaces;
using cydetra.installbuilder.Core.Models;
using cydetra.installbuilder.Core.Services;

namespace cydetra.installbuilder.Core.Tests;

/// <summary>
/// The rules the build jobs rest on: early failures, publish arguments and step numbering.
/// </summary>
public class BuildBranchTests
{
    [Fact]
    public async Task FailedPublish_EndsTheBuild()
    {
        var output = TestSupport.NewTempDirectory();
        var project = TestSupport.SampleProject(output);
        // A project file that does not exist makes the real publish fail, even though CreateZip
        // asks for a later step.
        project.SourcePath = Path.Combine(output, "Missing", "Missing.csproj");
        project.CreateZip = true;
        var progress = new ProgressLog();

        var result = await TestSupport.CreateBuildService().BuildAsync(project, new AppSettings(), CancellationToken.None, progress);

        Assert.False(result.Succeeded);
        Assert.Equal("dotnet publish failed", result.Message);
        Assert.Equal(string.Empty, result.ZipPath);
        // The missing artifacts folder under the output path shows that no packaging step ran
        // after the failure.
        Assert.False(Directory.Exists(Path.Combine(output, "artifacts")));
        // ^1 takes the final report, which must name the step that failed.
        var last = progress.Reports[^1];
        Assert.Equal(("Publish", BuildStepState.Failed), (last.StepName, last.State));
    }

    [Fact]
    public async Task SigningWithoutThumbprint_FailsBeforeAnyPackaging()
    {
        var output = TestSupport.NewTempDirectory();
        var project = TestSupport.SampleProject(output);
        project.EnableCodeSigning = true;
        project.CreatePortable = true;
        project.CreateZip = true;

        // With no thumbprint set, signing the published payload fails, and the portable and ZIP
        // steps must never start.
        var result = await TestSupport.CreateBuildService().BuildAsync(project, new AppSettings(), CancellationToken.None);

        Assert.False(result.Succeeded);
        Assert.Equal("Payload signing failed", result.Message);
        Assert.Contains("no certificate thumbprint", result.RawLog);
        // Neither the output folder with the -portable suffix nor the artifacts folder may exist.
        Assert.False(Directory.Exists(result.OutputDirectory + "-portable"));
        Assert.False(Directory.Exists(Path.Combine(output, "artifacts")));
    }

    /// <summary>
    /// Each expected string starts with a space because it follows the runtime identifier directly;
    /// Custom adds no single-file switch at all.
    /// </summary>
    [Theory]
    [InlineData("SingleFileSelfContained", " -p:PublishSingleFile=true -p:SelfContained=true")]
    [InlineData("SingleFileFrameworkDependent", " -p:PublishSingleFile=true -p:SelfContained=false")]
    [InlineData("None", " -p:PublishSingleFile=false")]
    [InlineData("Custom", "")]
    public async Task PublishMode_SetsTheSingleFileArguments(string mode, string expected)
    {
        var runner = new RecordingProcessRunner();
        var project = TestSupport.SampleProject(TestSupport.NewTempDirectory());
        project.PublishMode = mode;

        await new PublishService(runner).PublishAsync(project, new AppSettings(), CancellationToken.None);

        // Assert.Single checks that publishing started exactly one process and returns that call.
        var (fileName, arguments) = Assert.Single(runner.Calls);
        Assert.Equal("dotnet", fileName);
        // For example, mode None must give arguments ending in -r "win-x64"
        // -p:PublishSingleFile=false --nologo.
        Assert.EndsWith("-r \"win-x64\"" + expected + " --nologo", arguments);
    }

    [Fact]
    public async Task PublishMode_FallsBackToTheSettingsDefault()
    {
        var runner = new RecordingProcessRunner();
        // The project's own PublishMode is left as SampleProject sets it, so the switches must
        // come from the settings' DefaultPublishMode.
        var project = TestSupport.SampleProject(TestSupport.NewTempDirectory());

        await new PublishService(runner).PublishAsync(project, new AppSettings { DefaultPublishMode = "SingleFileSelfContained" }, CancellationToken.None);

        Assert.Contains("-p:SelfContained=true", runner.Calls[0].Arguments);
    }

    [Fact]
    public async Task SigningAndInstaller_AddNumberedSteps()
    {
        var (root, publishDir, stub) = CreatePublishFolderAndStub();
        var signing = new AcceptingSigningService();
        var runner = new RecordingProcessRunner();
        // Publish and signing are faked, while ZipService and HashService work on real files; the
        // runner would record any Velopack process call.
        var service = new BuildService(new FixedPublishService(publishDir), new ZipService(), new HashService(), new VelopackService(runner), runner, signing);
        var project = TestSupport.SampleProject(root);
        project.EnableCodeSigning = true;
        // Any thumbprint text passes, because AcceptingSigningService never looks at it.
        project.SigningCertificateThumbprint = "AB CD";
        project.CreatePortable = true;
        project.CreateZip = true;
        project.CreateVelopack = true;
        project.CreateCustomInstaller = true;
        var progress = new ProgressLog();

        var result = await service.BuildAsync(project, new AppSettings { InstallerStubPath = stub }, CancellationToken.None, progress);

        Assert.True(result.Succeeded, result.RawLog);
        var finished = progress.Reports.Where(p => p.State == BuildStepState.Succeeded).ToList();
        // Only succeeded reports are compared, so each step appears once with its index. Signing
        // takes step 2 and the installer step 5, and Velopack gets no number.
        Assert.Equal(
            new[] { ("Publish", 1), ("Sign Payload", 2), ("Portable", 3), ("ZIP", 4), ("Installer", 5) },
            finished.Select(p => (p.StepName, p.StepIndex)));
        // Every report, started or finished, carries the same total of 5.
        Assert.All(progress.Reports, p => Assert.Equal(5, p.TotalSteps));
        Assert.Equal(100, finished[^1].Percent);
        // The wizard installer wins over Velopack, and its setup exe is signed after bundling.
        Assert.Empty(runner.Calls);
        // The setup exe must be the last file signed, after the payload.
        Assert.Equal(result.SetupExePath, signing.SignedFiles[^1]);
        // App.exe is the only file in the publish folder, so it must become the installer's main
        // executable.
        Assert.Equal("App.exe", ReadEmbeddedMainExe(result.SetupExePath));
    }

    [Fact]
    public async Task WizardInstaller_WhoseBundlingFails_IsNotReportedAsCreated()
    {
        var (root, publishDir, stub) = CreatePublishFolderAndStub();
        // Something else holds the new setup exe open, as a virus scanner may, so the payload
        // cannot be appended to it.
        using var zipService = new SetupLockingZipService(Path.Combine(root, "installer", "SampleApp-Setup.exe"));
        var runner = new RecordingProcessRunner();
        var service = new BuildService(new FixedPublishService(publishDir), zipService, new HashService(), new VelopackService(runner), runner, new AcceptingSigningService());
        var project = TestSupport.SampleProject(root);
        project.CreateCustomInstaller = true;
        project.PublishMode = "SingleFileFrameworkDependent";

        var result = await service.BuildAsync(project, new AppSettings { InstallerStubPath = stub }, CancellationToken.None);

        Assert.Contains("Bundle failed", result.RawLog);
        Assert.Contains("Wizard installer failed", result.Message);
        // Both setup fields stay empty, so Program prints no Setup line for a result like this.
        Assert.Equal(string.Empty, result.SetupExePath);
        Assert.Equal(string.Empty, result.SetupSha256);
    }

    /// <summary>
    /// The root holds publish/App.exe and stub/Stub.exe, which contain short text rather than real
    /// executables.
    /// </summary>
    private static (string Root, string PublishDir, string Stub) CreatePublishFolderAndStub()
    {
        var root = TestSupport.NewTempDirectory();
        var publishDir = Path.Combine(root, "publish");
        Directory.CreateDirectory(publishDir);
        File.WriteAllText(Path.Combine(publishDir, "App.exe"), "app");
        var stub = Path.Combine(root, "stub", "Stub.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(stub)!);
        File.WriteAllText(stub, "stub");
        return (root, publishDir, stub);
    }

    /// <summary>
    /// Returns MainExe from installer.json, or null when the file holds the JSON literal null.
    /// </summary>
    private static string? ReadEmbeddedMainExe(string setupExe)
    {
        // Publish mode "None" leaves installer.json as a loose file beside the setup exe.
        var configPath = Path.Combine(Path.GetDirectoryName(setupExe)!, "installer.json");
        return System.Text.Json.JsonSerializer.Deserialize<InstallerConfig>(File.ReadAllText(configPath))?.MainExe;
    }

    private sealed class FixedPublishService : IPublishService
    {
        private readonly string _publishDirectory;

        public FixedPublishService(string publishDirectory) => _publishDirectory = publishDirectory;

        /// <summary>
        /// Reports success at once with the prepared folder, so no dotnet process starts.
        /// </summary>
        public Task<PublishResult> PublishAsync(InstallerProject project, AppSettings settings, CancellationToken cancellationToken)
            => Task.FromResult(new PublishResult { Succeeded = true, PublishDirectory = _publishDirectory, LogOutput = "published" });
    }

    /// <summary>
    /// Makes the payload ZIP for real, then opens the setup exe without sharing until disposed.
    /// </summary>
    private sealed class SetupLockingZipService : IZipService, IDisposable
    {
        private readonly string _setupExe;
        private FileStream? _lock;

        public SetupLockingZipService(string setupExe) => _setupExe = setupExe;

        public string CreateZip(string sourceDirectory, string destinationDirectory, string zipName)
        {
            var zipPath = new ZipService().CreateZip(sourceDirectory, destinationDirectory, zipName);
            // FileMode.Open needs the setup exe to exist when the ZIP is made. FileShare.None
            // keeps every other writer out until Dispose, which runs at the end of the test's
            // using.
            _lock = new FileStream(_setupExe, FileMode.Open, FileAccess.Read, FileShare.None);
            return zipPath;
        }

        public void Dispose() => _lock?.Dispose();
    }

    private sealed class AcceptingSigningService : ISigningService
    {
        public List<string> SignedFiles { get; } = new();

        /// <summary>
        /// Accepts every file and appends it to SignedFiles in call order, so a test can check
        /// which file was signed last.
        /// </summary>
        public Task<(bool Succeeded, string Message)> SignFilesAsync(string? certificateThumbprint, IReadOnlyList<string> filePaths, CancellationToken cancellationToken)
        {
            SignedFiles.AddRange(filePaths);
            return Task.FromResult((true, "signed"));
        }
    }
}
