/*
 * Turns an installer project into deliverables. It publishes the app, optionally signs the
 * published executables and DLLs, makes a portable copy, makes a ZIP with a SHA-256 sidecar, and
 * finally builds either a wizard setup executable or a Velopack setup, never both. Each stage
 * reports Running, Succeeded or Failed progress with a step index counted against the list
 * GetStepNames builds, so the two must follow the same conditions and order. Output from
 * publishing, signing, the installer and Velopack is appended to one raw log, and short message
 * parts are joined into the result message. The wizard setup is a copied installer stub (prebuilt
 * or built with dotnet publish) with the payload zip, installer.json, EULA and logo appended after
 * a length trailer. Only publish failure, payload signing failure and Velopack setup signing
 * failure end the build as unsuccessful.
 */
using System.IO.Compression;
using System.Text.Json;
using cydetra.installbuilder.Core.Interfaces;
using cydetra.installbuilder.Core.Models;

namespace cydetra.installbuilder.Core.Services;

public sealed class BuildService : IBuildService
{
    private readonly IPublishService _publishService;
    private readonly IZipService _zipService;
    private readonly IHashService _hashService;
    private readonly IVelopackService _velopackService;
    private readonly IProcessRunner _processRunner;
    private readonly ISigningService _signingService;

    /// <summary>
    /// All six collaborators are stored as given with no null checks, so a missing one only
    /// surfaces when its stage runs.
    /// </summary>
    public BuildService(
        IPublishService publishService,
        IZipService zipService,
        IHashService hashService,
        IVelopackService velopackService,
        IProcessRunner processRunner,
        ISigningService signingService)
    {
        _publishService = publishService;
        _zipService = zipService;
        _hashService = hashService;
        _velopackService = velopackService;
        _processRunner = processRunner;
        _signingService = signingService;
    }

    /// <summary>
    /// Runs the stages in a fixed order: publish, payload signing, portable copy, ZIP, then wizard
    /// installer or Velopack. Signing comes right after publish so the portable folder, the ZIP and
    /// the installer payload all contain the signed binaries. The cancellation token reaches only
    /// the awaited services; the synchronous copy, zip and hash steps don't observe it.
    /// </summary>
    public async Task<BuildResult> BuildAsync(
        InstallerProject project,
        AppSettings settings,
        CancellationToken cancellationToken,
        IProgress<BuildProgress>? progress = null)
    {
        // totalSteps comes from the same flags that gate the branches below. For example, signing
        // plus ZIP plus wizard installer gives Publish, Sign Payload, ZIP and Installer, so
        // stepIndex runs from 1 to 4 of 4.
        var stepNames = GetStepNames(project);
        var totalSteps = stepNames.Count;
        // Publish is step 1 and each enabled optional stage pre-increments this, so the indices
        // stay consecutive whichever stages are skipped.
        var stepIndex = 1;

        ReportProgress(progress, "Publish", BuildStepState.Running, stepIndex, totalSteps, "Publish läuft");
        var publishResult = await _publishService.PublishAsync(project, settings, cancellationToken).ConfigureAwait(false);
        // On publish failure nothing else runs, but the result still carries the publish directory
        // and log for the caller.
        if (!publishResult.Succeeded)
        {
            ReportProgress(progress, "Publish", BuildStepState.Failed, stepIndex, totalSteps, "Publish fehlgeschlagen");
            return new BuildResult
            {
                Succeeded = false,
                Message = "dotnet publish failed",
                OutputDirectory = publishResult.PublishDirectory,
                RawLog = publishResult.LogOutput
            };
        }
        ReportProgress(progress, "Publish", BuildStepState.Succeeded, stepIndex, totalSteps, "Publish abgeschlossen");

        var rawLog = publishResult.LogOutput;
        var outputDir = publishResult.PublishDirectory;
        var messageParts = new List<string> { "Publish completed" };
        // These stay empty when their stage is skipped or fails, and are returned as empty strings
        // in the result.
        var setupExe = string.Empty;
        var setupSha = string.Empty;
        var zipPath = string.Empty;
        var zipSha = string.Empty;

        if (project.EnableCodeSigning)
        {
            var signStepIndex = ++stepIndex;
            ReportProgress(progress, "Sign Payload", BuildStepState.Running, signStepIndex, totalSteps, "Payload-Dateien signieren");
            // Every .exe and .dll under the publish folder, subfolders included, is signed in one
            // call with the project's certificate thumbprint.
            var payloadFilesToSign = GetPayloadFilesToSign(outputDir);
            var (payloadSignSuccess, payloadSignOutput) = await _signingService
                .SignFilesAsync(project.SigningCertificateThumbprint, payloadFilesToSign, cancellationToken)
                .ConfigureAwait(false);
            // The signer's output is appended before success is checked, so a failure result still
            // includes the signer's messages.
            rawLog += Environment.NewLine + payloadSignOutput;
            if (!payloadSignSuccess)
            {
                ReportProgress(progress, "Sign Payload", BuildStepState.Failed, signStepIndex, totalSteps, "Payload-Signierung fehlgeschlagen");
                return new BuildResult
                {
                    Succeeded = false,
                    Message = "Payload signing failed",
                    OutputDirectory = outputDir,
                    RawLog = rawLog
                };
            }
            messageParts.Add("Payload signed");
            ReportProgress(progress, "Sign Payload", BuildStepState.Succeeded, signStepIndex, totalSteps, "Payload-Dateien signiert");
        }

        if (project.CreatePortable)
        {
            var portableStepIndex = ++stepIndex;
            ReportProgress(progress, "Portable", BuildStepState.Running, portableStepIndex, totalSteps, "Portablen Ordner erstellen");
            // The portable folder is a sibling of the publish folder: C:\out\publish gives
            // C:\out\publish-portable. Existing files are overwritten, but files left from earlier
            // runs are not removed.
            var portableDir = Path.Combine(Path.GetDirectoryName(outputDir) ?? outputDir, Path.GetFileName(outputDir) + "-portable");
            Directory.CreateDirectory(portableDir);
            CopyDirectory(outputDir, portableDir);
            messageParts.Add("Portable folder created");
            ReportProgress(progress, "Portable", BuildStepState.Succeeded, portableStepIndex, totalSteps, "Portabler Ordner erstellt");
        }

        if (project.CreateZip)
        {
            var zipStepIndex = ++stepIndex;
            ReportProgress(progress, "ZIP", BuildStepState.Running, zipStepIndex, totalSteps, "ZIP erstellen");
            // The ZIP goes to an artifacts folder beside the publish folder, named from name and
            // version. For example, MyApp and 1.2.0 give MyApp-1.2.0.
            var artifactDir = Path.Combine(Path.GetDirectoryName(outputDir) ?? outputDir, "artifacts");
            zipPath = _zipService.CreateZip(outputDir, artifactDir, project.Name + "-" + project.Version);
            zipSha = _hashService.ComputeSha256(zipPath);
            // The hash string goes into a sidecar whose name is the zip path with .sha256
            // appended.
            File.WriteAllText(zipPath + ".sha256", zipSha);
            messageParts.Add("ZIP created");
            ReportProgress(progress, "ZIP", BuildStepState.Succeeded, zipStepIndex, totalSteps, "ZIP erstellt");
        }

        // The wizard installer takes precedence. When both it and Velopack are enabled, only the
        // wizard runs, which matches GetStepNames.
        if (project.CreateCustomInstaller)
        {
            var installerStepIndex = ++stepIndex;
            ReportProgress(progress, "Installer", BuildStepState.Running, installerStepIndex, totalSteps, "Wizard Installer erstellen");
            var (installerSuccess, installerPath, installerLog) = await CreateCustomInstallerAsync(project, settings, outputDir, cancellationToken)
                .ConfigureAwait(false);
            rawLog += Environment.NewLine + installerLog;

            // A failed or path-less installer is recorded only in the message and the progress
            // report. The build continues and still returns Succeeded = true.
            if (installerSuccess && !string.IsNullOrWhiteSpace(installerPath))
            {
                setupExe = installerPath;
                // CreateCustomInstallerAsync has already bundled and signed the exe, so this hash
                // covers the final file.
                setupSha = _hashService.ComputeSha256(setupExe);
                File.WriteAllText(setupExe + ".sha256", setupSha);
                messageParts.Add("Wizard installer created");
                ReportProgress(progress, "Installer", BuildStepState.Succeeded, installerStepIndex, totalSteps, "Wizard Installer erstellt");
            }
            else
            {
                messageParts.Add("Wizard installer failed");
                ReportProgress(progress, "Installer", BuildStepState.Failed, installerStepIndex, totalSteps, "Wizard Installer fehlgeschlagen");
            }
        }
        else if (project.CreateVelopack)
        {
            var velopackStepIndex = ++stepIndex;
            ReportProgress(progress, "Velopack", BuildStepState.Running, velopackStepIndex, totalSteps, "Velopack erstellen");
            var mainExe = project.MainExe;
            // Without a configured main executable, the first .exe the file system lists at the
            // top of the publish folder is used. If none is found, an empty string is passed on.
            if (string.IsNullOrWhiteSpace(mainExe))
            {
                mainExe = Directory.GetFiles(outputDir, "*.exe", SearchOption.TopDirectoryOnly).FirstOrDefault() ?? string.Empty;
            }

            // The name with spaces turned into hyphens (My App becomes My-App) and the unchanged
            // name are passed as separate arguments. Output goes to a vpk subfolder of the publish
            // folder.
            var (success, velopackSetupExe, velopackLog) = await _velopackService.PackAsync(
                settings.VpkPath,
                project.Name.Replace(' ', '-'),
                project.Version,
                project.Name,
                settings.DefaultPackAuthor,
                mainExe,
                outputDir,
                Path.Combine(outputDir, "vpk"),
                cancellationToken).ConfigureAwait(false);

            rawLog += Environment.NewLine + velopackLog;
            if (success && !string.IsNullOrWhiteSpace(velopackSetupExe))
            {
                setupExe = velopackSetupExe;
                // The Velopack setup is signed here, after packing. A signing failure fails the
                // whole build, whereas a pack failure only records a message.
                if (project.EnableCodeSigning)
                {
                    var (velopackSignSuccess, velopackSignOutput) = await _signingService
                        .SignFilesAsync(project.SigningCertificateThumbprint, new[] { setupExe }, cancellationToken)
                        .ConfigureAwait(false);
                    rawLog += Environment.NewLine + velopackSignOutput;
                    if (!velopackSignSuccess)
                    {
                        messageParts.Add("Velopack setup signing failed");
                        ReportProgress(progress, "Velopack", BuildStepState.Failed, velopackStepIndex, totalSteps, "Velopack-Signierung fehlgeschlagen");
                        return new BuildResult
                        {
                            Succeeded = false,
                            Message = "Velopack setup signing failed",
                            OutputDirectory = outputDir,
                            RawLog = rawLog
                        };
                    }
                }

                // The hash is taken after signing, so the .sha256 sidecar matches the signed file.
                setupSha = _hashService.ComputeSha256(setupExe);
                File.WriteAllText(setupExe + ".sha256", setupSha);
                messageParts.Add("Velopack setup created");
                ReportProgress(progress, "Velopack", BuildStepState.Succeeded, velopackStepIndex, totalSteps, "Velopack erstellt");
            }
            else
            {
                messageParts.Add("Velopack setup failed");
                ReportProgress(progress, "Velopack", BuildStepState.Failed, velopackStepIndex, totalSteps, "Velopack fehlgeschlagen");
            }
        }

        // Reaching here means publish and any payload or Velopack signing succeeded. Messages are
        // joined with " | ", for example "Publish completed | ZIP created | Wizard installer
        // failed".
        return new BuildResult
        {
            Succeeded = true,
            Message = string.Join(" | ", messageParts),
            OutputDirectory = outputDir,
            SetupExePath = setupExe,
            ZipPath = zipPath,
            SetupSha256 = setupSha,
            ZipSha256 = zipSha,
            RawLog = rawLog
        };
    }

    /// <summary>
    /// Mirrors the branch conditions of BuildAsync, including the installer-over-Velopack
    /// precedence. A new stage must be added in both places, or stepIndex will run past totalSteps.
    /// </summary>
    private static List<string> GetStepNames(InstallerProject project)
    {
        var stepNames = new List<string> { "Publish" };
        if (project.EnableCodeSigning)
        {
            stepNames.Add("Sign Payload");
        }

        if (project.CreatePortable)
        {
            stepNames.Add("Portable");
        }

        if (project.CreateZip)
        {
            stepNames.Add("ZIP");
        }

        if (project.CreateCustomInstaller)
        {
            stepNames.Add("Installer");
        }
        else if (project.CreateVelopack)
        {
            stepNames.Add("Velopack");
        }

        return stepNames;
    }

    /// <summary>
    /// A null progress sink means nothing is reported.
    /// </summary>
    private static void ReportProgress(
        IProgress<BuildProgress>? progress,
        string stepName,
        BuildStepState state,
        int stepIndex,
        int totalSteps,
        string message)
    {
        progress?.Report(new BuildProgress(stepName, state, stepIndex, totalSteps, message));
    }

    /// <summary>
    /// Builds the wizard setup in an installer folder beside the publish folder (C:\out\publish
    /// gives C:\out\installer). It gets a stub, copies it as &lt;Name&gt;-Setup.exe, zips the
    /// payload, copies the EULA and logo, writes installer.json, appends everything to the exe
    /// unless the publish mode is None, then signs. It returns false with the log gathered so far
    /// at the first failing step.
    /// </summary>
    private async Task<(bool Success, string SetupPath, string Log)> CreateCustomInstallerAsync(InstallerProject project, AppSettings settings, string publishDir, CancellationToken cancellationToken)
    {
        var installerDir = Path.Combine(Path.GetDirectoryName(publishDir) ?? publishDir, "installer");
        Directory.CreateDirectory(installerDir);

        string output = string.Empty;

        // Locate a prebuilt installer stub or build it from source
        var (ok, stubExePath, stubRuntimeConfigPath, stubDepsPath, stubOutput) = await PrepareInstallerStubAsync(project, settings, publishDir, cancellationToken).ConfigureAwait(false);
        output += stubOutput;
        if (!ok || string.IsNullOrWhiteSpace(stubExePath))
        {
            return (false, string.Empty, output);
        }

        // Project name MyApp gives MyApp-Setup.exe, and the stub's runtimeconfig and deps files
        // are renamed to MyApp-Setup.* to match.
        var setupBaseName = project.Name + "-Setup";
        var setupExe = Path.Combine(installerDir, setupBaseName + ".exe");

        // Copy stub as the setup exe together with its runtime files
        CopyInstallerStubRuntime(stubExePath, stubRuntimeConfigPath, stubDepsPath, installerDir, setupExe);

        // Package app payload (without the installer stub build output)
        var payloadStage = Path.Combine(installerDir, "payload-staging");
        // The staging folder is cleared first so files from a previous build don't end up in the
        // payload.
        if (Directory.Exists(payloadStage))
        {
            Directory.Delete(payloadStage, true);
        }

        Directory.CreateDirectory(payloadStage);
        // A stub built from source lives in publishDir\installer-stub, so relative paths starting
        // with installer-stub are kept out of the payload. This matches by prefix, so
        // installer-stub-x is skipped too.
        CopyDirectoryFiltered(publishDir, payloadStage, relativePath =>
        {
            return !relativePath.StartsWith("installer-stub", StringComparison.OrdinalIgnoreCase);
        });

        // The zip named payload is written into the installer folder, and the staging copy is
        // removed right after.
        var payloadZip = _zipService.CreateZip(payloadStage, installerDir, "payload");
        Directory.Delete(payloadStage, true);

        var eulaFileName = CopyEula(project.EulaPath, installerDir);
        var logoFileName = CopyLogo(project.LogoPath, installerDir);
        // This uses the same main-exe fallback as the Velopack path. Only the file name goes into
        // the config.
        var runtimeMainExe = !string.IsNullOrWhiteSpace(project.MainExe)
            ? project.MainExe
            : Directory.GetFiles(publishDir, "*.exe", SearchOption.TopDirectoryOnly).FirstOrDefault() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(runtimeMainExe))
        {
            return (false, string.Empty, "Main executable not found for installer payload.");
        }

        // The config stores file names, not paths, for the payload, EULA and logo; an empty EULA
        // or logo name means none was copied. The {ProgramFiles} and {AppName} placeholders are
        // written as literal text and nothing here expands them.
        var config = new InstallerConfig
        {
            AppName = project.Name,
            Version = project.Version,
            Publisher = settings.DefaultCompany,
            MainExe = Path.GetFileName(runtimeMainExe),
            DefaultInstallDir = @"{ProgramFiles}\ExampleVendor\{AppName}",
            DefaultInstallScope = "AllUsers",
            PayloadZip = Path.GetFileName(payloadZip),
            EulaFile = eulaFileName,
            LogoFile = logoFileName,
            DefaultCreateDesktopShortcut = true,
            DefaultCreateStartMenuShortcut = true
        };

        // Design values must be set before serialization, because installer.json is written once
        // and then bundled.
        ApplyDesignDefaults(config, project, settings, installerDir);

        var configJson = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
        var configPath = Path.Combine(installerDir, "installer.json");
        File.WriteAllText(configPath, configJson);

        // A blank project publish mode falls back to the settings default. Only None, in any case,
        // skips bundling, which leaves payload.zip, installer.json, eula.txt and the logo as loose
        // files next to the setup exe.
        var mode = string.IsNullOrWhiteSpace(project.PublishMode) ? settings.DefaultPublishMode : project.PublishMode;
        if (!string.Equals(mode, "None", StringComparison.OrdinalIgnoreCase))
        {
            var (bundled, bundleLog) = BundleInstaller(setupExe, installerDir, payloadZip, configPath, eulaFileName, logoFileName);
            output += Environment.NewLine + bundleLog;
            if (!bundled)
            {
                return (false, string.Empty, output);
            }
        }

        // Signing comes after bundling so the signature is applied to the final file with its
        // appended data. Appending afterwards would change the signed bytes.
        if (project.EnableCodeSigning)
        {
            var (signSuccess, signOutput) = await _signingService
                .SignFilesAsync(project.SigningCertificateThumbprint, new[] { setupExe }, cancellationToken)
                .ConfigureAwait(false);
            output += Environment.NewLine + signOutput;
            if (!signSuccess)
            {
                return (false, string.Empty, output);
            }
        }

        return (true, setupExe, output);
    }

    /// <summary>
    /// Prefers a prebuilt stub: first the configured path, then tools\installer-stub under the
    /// app's base folder. Otherwise it finds the installer project by walking up to the solution
    /// and publishes it into publishDir\installer-stub. The returned runtimeconfig and deps paths
    /// may name files that don't exist; the later copy skips those.
    /// </summary>
    private async Task<(bool Success, string StubExePath, string StubRuntimeConfigPath, string StubDepsPath, string Log)> PrepareInstallerStubAsync(InstallerProject project, AppSettings settings, string publishDir, CancellationToken cancellationToken)
    {
        var configuredStubPath = settings.InstallerStubPath;
        var prebuiltStubExe = ResolvePrebuiltInstallerStubExecutable(configuredStubPath);
        if (!string.IsNullOrWhiteSpace(prebuiltStubExe))
        {
            // The sidecar names come from the exe name: Stub.exe gives Stub.runtimeconfig.json,
            // Stub.deps.json and Stub.dll in the same folder.
            var stubRuntimeConfig = Path.ChangeExtension(prebuiltStubExe, ".runtimeconfig.json");
            var stubDeps = Path.ChangeExtension(prebuiltStubExe, ".deps.json");
            var stubBaseName = Path.GetFileNameWithoutExtension(prebuiltStubExe);
            var stubDir = Path.GetDirectoryName(prebuiltStubExe) ?? string.Empty;
            var stubDll = string.IsNullOrWhiteSpace(stubDir)
                ? string.Empty
                : Path.Combine(stubDir, stubBaseName + ".dll");
            var hasRuntimeConfig = File.Exists(stubRuntimeConfig);
            var hasDeps = File.Exists(stubDeps);
            var hasAssemblyDll = !string.IsNullOrWhiteSpace(stubDll) && File.Exists(stubDll);
            // A Stub.dll next to the exe marks a framework-dependent layout, which needs both
            // sidecars. With no dll the exe counts as single-file and missing sidecars are fine.
            // For example, dll and deps present but no runtimeconfig fails here.
            if ((!hasRuntimeConfig || !hasDeps) && hasAssemblyDll)
            {
                var stubLayoutError = string.Join(Environment.NewLine,
                    "Prebuilt installer stub appears to be framework-dependent but is missing required sidecar files: " + prebuiltStubExe,
                    "Expected files next to the stub executable for framework-dependent layout:",
                    "- " + Path.GetFileName(stubRuntimeConfig),
                    "- " + Path.GetFileName(stubDeps),
                    "If you want a single-file stub, provide the published EXE without the sidecar files.");
                return (false, string.Empty, string.Empty, string.Empty, stubLayoutError);
            }

            var stubLayout = hasAssemblyDll ? "framework-dependent" : "single-file";
            return (true, prebuiltStubExe, stubRuntimeConfig, stubDeps, "Using prebuilt installer stub (" + stubLayout + "): " + prebuiltStubExe);
        }

        var installerProject = ResolveInstallerProjectPath();
        if (string.IsNullOrWhiteSpace(installerProject))
        {
            return (false, string.Empty, string.Empty, string.Empty, "Installer stub not found. Configure Settings > Installer Stub path, or include src/cydetra.installbuilder.Installer.");
        }

        var stubOutput = Path.Combine(publishDir, "installer-stub");
        // The runtime identifier defaults to win-x64 and goes unquoted into the argument string,
        // so only letters, digits, hyphen and dot are accepted. win-x64 passes, while "win x64" is
        // rejected for its space.
        var stubRid = string.IsNullOrWhiteSpace(project.RuntimeIdentifier) ? "win-x64" : project.RuntimeIdentifier;
        if (!stubRid.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.'))
        {
            return (false, string.Empty, string.Empty, string.Empty, "Invalid runtime identifier: " + stubRid);
        }

        // Publishes a framework-dependent single-file stub in Release. The project and output
        // paths are wrapped in quotes so folders with spaces stay one argument.
        var stubArgs = string.Join(" ", new[]
        {
            "publish",
            "\"" + installerProject + "\"",
            "-c Release",
            "-o \"" + stubOutput + "\"",
            "-r " + stubRid,
            "-p:PublishSingleFile=true",
            "-p:SelfContained=false",
            "--nologo"
        });

        // Runs in the project's folder, or in the publish folder if the project path has none. A
        // nonzero exit code returns the process log as the failure log.
        var (stubCode, stubLog) = await _processRunner.RunAsync(
            "dotnet",
            stubArgs,
            Path.GetDirectoryName(installerProject) ?? publishDir,
            cancellationToken).ConfigureAwait(false);

        if (stubCode != 0)
        {
            return (false, string.Empty, string.Empty, string.Empty, stubLog);
        }

        // The expected exe name is fixed, so its presence is checked explicitly even after a zero
        // exit code.
        var stubExe = Path.Combine(stubOutput, "cydetra.installbuilder.Installer.exe");
        if (!File.Exists(stubExe))
        {
            return (false, string.Empty, string.Empty, string.Empty, "Installer stub not found at " + stubExe);
        }

        var builtStubRuntimeConfigPath = Path.Combine(stubOutput, "cydetra.installbuilder.Installer.runtimeconfig.json");
        var builtStubDepsPath = Path.Combine(stubOutput, "cydetra.installbuilder.Installer.deps.json");
        var log = "Built installer stub from source: " + installerProject + Environment.NewLine + stubLog;
        return (true, stubExe, builtStubRuntimeConfigPath, builtStubDepsPath, log);
    }

    /// <summary>
    /// For a framework-dependent stub (dll present), this first copies the stub folder's DLL, JSON
    /// and runtimes content into the installer folder. It then copies the exe under the setup name
    /// and renames the sidecars to match. A single-file stub gets only the exe copied. Existing
    /// targets are overwritten.
    /// </summary>
    private static void CopyInstallerStubRuntime(string stubExePath, string stubRuntimeConfigPath, string stubDepsPath, string installerDir, string setupExePath)
    {
        var stubDir = Path.GetDirectoryName(stubExePath) ?? installerDir;
        var stubBaseName = Path.GetFileNameWithoutExtension(stubExePath);
        var setupBaseName = Path.GetFileNameWithoutExtension(setupExePath);
        var stubDll = Path.Combine(stubDir, stubBaseName + ".dll");
        var hasAssemblyDll = File.Exists(stubDll);

        if (hasAssemblyDll)
        {
            CopyDirectoryFiltered(stubDir, installerDir, relativePath =>
            {
                return IncludeStubRuntimePath(relativePath, stubBaseName);
            });
        }

        File.Copy(stubExePath, setupExePath, true);
        CopyRenamedIfExists(stubRuntimeConfigPath, Path.Combine(installerDir, setupBaseName + ".runtimeconfig.json"));
        CopyRenamedIfExists(stubDepsPath, Path.Combine(installerDir, setupBaseName + ".deps.json"));
    }

    /// <summary>
    /// Filter for copying the stub folder. The stub's own exe, runtimeconfig and deps are excluded
    /// because they are copied under the setup name, and .pdb, .xml and .md files are dropped.
    /// Under runtimes\ it keeps .dll, .json and .dat, elsewhere only .dll and .json. For example,
    /// runtimes\win\lib\x.dll and Stub.dll are kept, Stub.pdb is not.
    /// </summary>
    private static bool IncludeStubRuntimePath(string relativePath, string stubBaseName)
    {
        // Forward slashes become backslashes so the runtimes\ prefix test works with either
        // separator.
        var normalized = relativePath.Replace('/', '\\');
        var fileName = Path.GetFileName(normalized);
        var ext = Path.GetExtension(fileName);

        if (string.IsNullOrWhiteSpace(fileName))
        {
            return normalized.StartsWith("runtimes\\", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "runtimes", StringComparison.OrdinalIgnoreCase);
        }

        if (string.Equals(fileName, stubBaseName + ".exe", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, stubBaseName + ".runtimeconfig.json", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, stubBaseName + ".deps.json", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.Equals(ext, ".pdb", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".xml", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".md", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (normalized.StartsWith("runtimes\\", StringComparison.OrdinalIgnoreCase))
        {
            return string.Equals(ext, ".dll", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".json", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".dat", StringComparison.OrdinalIgnoreCase);
        }

        // Folder paths such as runtimes have no extension and end up false here.
        // CopyDirectoryFiltered still creates them when it copies an included file inside them.
        return string.Equals(ext, ".dll", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The EULA is always copied as eula.txt whatever its source extension. A blank or missing path
    /// returns an empty name, which becomes an empty config entry and a zero-length bundle section.
    /// </summary>
    private static string CopyEula(string eulaPath, string installerDir)
    {
        if (string.IsNullOrWhiteSpace(eulaPath) || !File.Exists(eulaPath))
        {
            return string.Empty;
        }

        var target = Path.Combine(installerDir, "eula.txt");
        File.Copy(eulaPath, target, true);
        return Path.GetFileName(target);
    }

    /// <summary>
    /// Keeps the source extension, so the target is logo.png or logo.ico, for example. It follows
    /// the same empty-name rule as CopyEula.
    /// </summary>
    private static string CopyLogo(string logoPath, string installerDir)
    {
        if (string.IsNullOrWhiteSpace(logoPath) || !File.Exists(logoPath))
        {
            return string.Empty;
        }

        var ext = Path.GetExtension(logoPath);
        var target = Path.Combine(installerDir, "logo" + ext);
        File.Copy(logoPath, target, true);
        return Path.GetFileName(target);
    }

    /// <summary>
    /// Each value is taken from the project, else the settings default, else a built-in literal.
    /// The header image follows the same order but is copied as header-bg plus its extension only
    /// if the chosen file exists. It stays a separate file in the installer folder, since
    /// BundleInstaller appends only the payload, config, EULA and logo.
    /// </summary>
    private static void ApplyDesignDefaults(InstallerConfig config, InstallerProject project, AppSettings settings, string installerDir)
    {
        config.HeaderBackgroundColor = SelectValue(project.HeaderBackgroundColor, settings.DefaultHeaderBackgroundColor, "#FFF4E6F2");
        config.HeaderTextColor = SelectValue(project.HeaderTextColor, settings.DefaultHeaderTextColor, "#FF1F2A2A");
        config.PrimaryButtonBackgroundColor = SelectValue(project.PrimaryButtonBackgroundColor, settings.DefaultPrimaryButtonBackgroundColor, "#FF6D3FA9");
        config.PrimaryButtonTextColor = SelectValue(project.PrimaryButtonTextColor, settings.DefaultPrimaryButtonTextColor, "#FFFFFFFF");
        config.SecondaryButtonBackgroundColor = SelectValue(project.SecondaryButtonBackgroundColor, settings.DefaultSecondaryButtonBackgroundColor, "#FFFFFFFF");
        config.SecondaryButtonTextColor = SelectValue(project.SecondaryButtonTextColor, settings.DefaultSecondaryButtonTextColor, "#FF6D3FA9");

        config.WelcomeText = SelectValue(project.WelcomeText, settings.DefaultWelcomeText, "Willkommen");
        config.WelcomeBodyText = SelectValue(project.WelcomeBodyText, settings.DefaultWelcomeBodyText, "Willkommen bei {AppName}. Dieser Assistent installiert die Anwendung.");
        config.EulaTitleText = SelectValue(project.EulaTitleText, settings.DefaultEulaTitleText, "Lizenzvereinbarung");
        config.InstallText = SelectValue(project.InstallText, settings.DefaultInstallText, "Installation");
        config.AdminText = SelectValue(project.AdminText, settings.DefaultAdminText, "Admin-Modus");
        config.FinishText = SelectValue(project.FinishText, settings.DefaultFinishText, "Fertig");

        var headerImagePath = SelectValue(project.HeaderBackgroundImagePath, settings.DefaultHeaderBackgroundImagePath, string.Empty);
        if (!string.IsNullOrWhiteSpace(headerImagePath) && File.Exists(headerImagePath))
        {
            var ext = Path.GetExtension(headerImagePath);
            var baseTarget = Path.Combine(installerDir, "header-bg" + ext);
            File.Copy(headerImagePath, baseTarget, true);
            config.HeaderBackgroundImageFile = Path.GetFileName(baseTarget);
        }
    }

    /// <summary>
    /// Whitespace counts as unset at both levels. A project value of "  " with a default of ""
    /// yields the fallback, while "" with "#FF000000" yields the default.
    /// </summary>
    private static string SelectValue(string? projectValue, string defaultValue, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(projectValue))
        {
            return projectValue!;
        }

        if (!string.IsNullOrWhiteSpace(defaultValue))
        {
            return defaultValue;
        }

        return fallback;
    }

    /// <summary>
    /// Appends the payload, config, EULA and logo bytes to the end of the setup exe, then a 40-byte
    /// trailer. The trailer holds four 64-bit lengths in that order, written little-endian by
    /// BinaryWriter, followed by the 8-byte ASCII marker RSKBNDL1, so the sections can be located
    /// by counting back from the end. For example, payload 1000, config 500, no EULA and logo 200
    /// give lengths 1000, 500, 0 and 200.
    /// </summary>
    private static (bool Success, string Log) BundleInstaller(string setupExe, string installerDir, string payloadZip, string configPath, string eulaFileName, string logoFileName)
    {
        try
        {
            // The exe, payload and config are required, while a missing EULA or logo just becomes
            // a zero-length section.
            if (!File.Exists(setupExe) || !File.Exists(payloadZip) || !File.Exists(configPath))
            {
                return (false, "Bundle: missing setup/config/payload file.");
            }

            var payload = File.ReadAllBytes(payloadZip);
            var config = File.ReadAllBytes(configPath);
            var eulaPath = string.IsNullOrWhiteSpace(eulaFileName) ? string.Empty : Path.Combine(installerDir, eulaFileName);
            var logoPath = string.IsNullOrWhiteSpace(logoFileName) ? string.Empty : Path.Combine(installerDir, logoFileName);
            // File.Exists on an empty path returns false, so an absent EULA or logo is read as an
            // empty array.
            var eula = File.Exists(eulaPath) ? File.ReadAllBytes(eulaPath) : Array.Empty<byte>();
            var logo = File.Exists(logoPath) ? File.ReadAllBytes(logoPath) : Array.Empty<byte>();
            var magic = System.Text.Encoding.ASCII.GetBytes("RSKBNDL1");

            // Append mode starts writing at the end of the copied stub, so the stub's own bytes
            // stay intact in front of the sections.
            using var stream = new FileStream(setupExe, FileMode.Append, FileAccess.Write, FileShare.None);
            stream.Write(payload, 0, payload.Length);
            stream.Write(config, 0, config.Length);
            stream.Write(eula, 0, eula.Length);
            stream.Write(logo, 0, logo.Length);

            // The writer leaves the stream open and is flushed explicitly. Both are disposed when
            // the try block exits, which closes the exe before the caller signs it.
            using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true);
            writer.Write((long)payload.Length);
            writer.Write((long)config.Length);
            writer.Write((long)eula.Length);
            writer.Write((long)logo.Length);
            writer.Write(magic);
            writer.Flush();

            // The files are now embedded in the setup exe; keep only the exe as single deliverable.
            File.Delete(payloadZip);
            File.Delete(configPath);
            if (!string.IsNullOrWhiteSpace(eulaPath) && File.Exists(eulaPath))
            {
                File.Delete(eulaPath);
            }

            if (!string.IsNullOrWhiteSpace(logoPath) && File.Exists(logoPath))
            {
                File.Delete(logoPath);
            }

            return (true, "Bundle: embedded payload in setup exe.");
        }
        catch (Exception exception)
        {
            // Any exception fails the installer; its message goes to the log.
            return (false, "Bundle failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Walks up from the app's base directory to the first folder containing the solution file and
    /// checks for the installer project under src there. If that project is missing it returns null
    /// without searching higher folders.
    /// </summary>
    private static string? ResolveInstallerProjectPath()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null)
        {
            if (File.Exists(Path.Combine(dir.FullName, "cydetra.installbuilder.sln")))
            {
                var path = Path.Combine(dir.FullName, "src", "cydetra.installbuilder.Installer", "cydetra.installbuilder.Installer.csproj");
                return File.Exists(path) ? path : null;
            }

            dir = dir.Parent;
        }

        return null;
    }

    /// <summary>
    /// The configured value is trimmed first. A configured path that yields no exe falls back to
    /// the bundled tools\installer-stub copy, and an empty result makes the caller build the stub
    /// from source.
    /// </summary>
    private static string ResolvePrebuiltInstallerStubExecutable(string? configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            var configuredExe = ResolveStubExecutableFromPath(configuredPath.Trim());
            if (!string.IsNullOrWhiteSpace(configuredExe))
            {
                return configuredExe;
            }
        }

        var bundled = Path.Combine(AppContext.BaseDirectory, "tools", "installer-stub", "cydetra.installbuilder.Installer.exe");
        return File.Exists(bundled) ? bundled : string.Empty;
    }

    /// <summary>
    /// Accepts an .exe file directly, while any other file type returns empty. For a folder, the
    /// expected stub name wins over whatever .exe the folder lists first.
    /// </summary>
    private static string ResolveStubExecutableFromPath(string path)
    {
        if (File.Exists(path) && string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }

        if (Directory.Exists(path))
        {
            var inferred = Path.Combine(path, "cydetra.installbuilder.Installer.exe");
            if (File.Exists(inferred))
            {
                return inferred;
            }

            return Directory.GetFiles(path, "*.exe", SearchOption.TopDirectoryOnly).FirstOrDefault() ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Directories are created first so empty subfolders are reproduced. Files overwrite existing
    /// targets, and nothing extra in the destination is deleted.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destinationDir)
    {
        foreach (var directory in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, directory);
            Directory.CreateDirectory(Path.Combine(destinationDir, relative));
        }

        foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, file);
            var target = Path.Combine(destinationDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target) ?? destinationDir);
            File.Copy(file, target, true);
        }
    }

    /// <summary>
    /// Copies sourceDir\sourceFileName to destinationDir\targetFileName, overwriting, and does
    /// nothing if the source is absent.
    /// </summary>
    private static void CopyRenamedIfExists(string sourceDir, string destinationDir, string sourceFileName, string targetFileName)
    {
        var sourcePath = Path.Combine(sourceDir, sourceFileName);
        if (!File.Exists(sourcePath))
        {
            return;
        }

        var destinationPath = Path.Combine(destinationDir, targetFileName);
        File.Copy(sourcePath, destinationPath, true);
    }

    /// <summary>
    /// Missing optional files, such as the sidecars of a single-file stub, are skipped without
    /// error.
    /// </summary>
    private static void CopyRenamedIfExists(string sourcePath, string targetPath)
    {
        if (!File.Exists(sourcePath))
        {
            return;
        }

        File.Copy(sourcePath, targetPath, true);
    }

    /// <summary>
    /// The predicate gets paths relative to sourceDir for folders and files alike. A rejected
    /// folder isn't created up front, but an accepted file inside it still creates its parents, so
    /// files must be rejected individually. The installer-stub prefix does that, since every file
    /// under that folder starts with it too.
    /// </summary>
    private static void CopyDirectoryFiltered(string sourceDir, string destinationDir, Func<string, bool> include)
    {
        foreach (var directory in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, directory);
            if (!include(relative))
            {
                continue;
            }

            Directory.CreateDirectory(Path.Combine(destinationDir, relative));
        }

        foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, file);
            if (!include(relative))
            {
                continue;
            }

            var target = Path.Combine(destinationDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target) ?? destinationDir);
            File.Copy(file, target, true);
        }
    }

    /// <summary>
    /// Returns all .exe files, then all .dll files, at any depth. A missing publish folder gives an
    /// empty list, which is still passed to the signer.
    /// </summary>
    private static IReadOnlyList<string> GetPayloadFilesToSign(string publishDir)
    {
        var files = new List<string>();
        if (!Directory.Exists(publishDir))
        {
            return files;
        }

        files.AddRange(Directory.GetFiles(publishDir, "*.exe", SearchOption.AllDirectories));
        files.AddRange(Directory.GetFiles(publishDir, "*.dll", SearchOption.AllDirectories));
        return files;
    }
}
