/*
 * Runs full builds of the sample app through the services that TestSupport wires together, with
 * one test per output kind, and then checks the files each build writes to disk. Every build test
 * starts from a fresh temporary directory and a project with all outputs off, then turns on just
 * the output it needs. The wizard test reads the setup exe back from its end to find the embedded
 * sections. The last test saves settings with the JSON store and loads them back.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using cydetra.installbuilder.Core.Models;
using cydetra.installbuilder.Core.Services;

namespace cydetra.installbuilder.Core.Tests;

/// <summary>
/// One test per output kind, each publishing the sample app through the real services.
/// </summary>
public class BuildJobTests
{
    [Fact]
    public async Task PortableFolderAndZip_AreBuiltWithTheZipHash()
    {
        var output = TestSupport.NewTempDirectory();
        var project = TestSupport.SampleProject(output);
        project.CreatePortable = true;
        project.CreateZip = true;

        var result = await TestSupport.CreateBuildService().BuildAsync(project, new AppSettings(), CancellationToken.None);

        // The raw build log is the failure message, so a failed publish shows its output in the
        // test report.
        Assert.True(result.Succeeded, result.RawLog);
        // The portable copy sits next to the build's output directory, named with a "-portable"
        // suffix.
        Assert.True(File.Exists(Path.Combine(result.OutputDirectory + "-portable", "SampleApp.exe")));
        // The zip goes under artifacts and is named Name-Version, built from "SampleApp" and
        // "1.2.3" in SampleProject.
        Assert.Equal(Path.Combine(output, "artifacts", "SampleApp-1.2.3.zip"), result.ZipPath);
        var expectedHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(result.ZipPath))).ToLowerInvariant();
        Assert.Equal(expectedHash, result.ZipSha256);
        // The .sha256 file must hold the lowercase hex digest and nothing else, because
        // ReadAllText is compared with no trimming.
        Assert.Equal(expectedHash, File.ReadAllText(result.ZipPath + ".sha256"));
        using var zip = ZipFile.OpenRead(result.ZipPath);
        Assert.Contains(zip.Entries, e => e.FullName == "SampleApp.exe");
    }

    [Fact]
    public async Task WizardInstaller_EmbedsPayloadConfigEulaAndLogoBehindTheTrailer()
    {
        var output = TestSupport.NewTempDirectory();
        var eula = Path.Combine(output, "license.txt");
        File.WriteAllText(eula, "Lizenztext");
        var logo = Path.Combine(output, "brand.png");
        File.WriteAllBytes(logo, new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });
        var project = TestSupport.SampleProject(output);
        project.CreateCustomInstaller = true;
        // A single-file framework-dependent publish is chosen here, so the payload zip has the
        // main exe at its root.
        project.PublishMode = "SingleFileFrameworkDependent";
        project.EulaPath = eula;
        project.LogoPath = logo;

        var result = await TestSupport.CreateBuildService().BuildAsync(project, new AppSettings(), CancellationToken.None);

        Assert.True(result.Succeeded, result.RawLog);
        Assert.Equal(Path.Combine(output, "installer", "SampleApp-Setup.exe"), result.SetupExePath);
        Assert.Equal(File.ReadAllText(result.SetupExePath + ".sha256"), result.SetupSha256);

        // The trailer, as BundleReader reads it: four Int64 lengths, then the marker.
        var bytes = File.ReadAllBytes(result.SetupExePath);
        // The file must end with this 8-byte ASCII marker.
        Assert.Equal("RSKBNDL1", Encoding.ASCII.GetString(bytes, bytes.Length - 8, 8));
        // The four lengths fill the 32 bytes before the marker, from length - 40 up to length - 8,
        // and are read in the machine's byte order.
        var lengths = Enumerable.Range(0, 4).Select(i => BitConverter.ToInt64(bytes, bytes.Length - 40 + i * 8)).ToArray();
        // The sections lie directly before the lengths. For example, with lengths 100, 20, 10 and
        // 7 the first section starts at length - 40 - 137.
        var start = bytes.Length - 40 - lengths.Sum();
        var sections = new List<byte[]>();
        foreach (var length in lengths)
        {
            // The sections are sliced in the order payload, config, EULA, logo, and each one
            // starts where the previous one ended.
            sections.Add(bytes[(int)start..(int)(start + length)]);
            start += length;
        }

        using (var payload = new ZipArchive(new MemoryStream(sections[0])))
        {
            Assert.Contains(payload.Entries, e => e.FullName == "SampleApp.exe");
            // The payload must hold only the app, with no installer-stub files.
            Assert.DoesNotContain(payload.Entries, e => e.FullName.StartsWith("installer-stub", StringComparison.Ordinal));
        }

        var config = JsonSerializer.Deserialize<InstallerConfig>(sections[1])!;
        Assert.Equal("SampleApp.exe", config.MainExe);
        // The config uses fixed names for the EULA and logo whatever the source files were called,
        // here license.txt and brand.png.
        Assert.Equal("eula.txt", config.EulaFile);
        Assert.Equal("logo.png", config.LogoFile);
        Assert.Equal("Lizenztext", Encoding.UTF8.GetString(sections[2]));
        Assert.Equal(File.ReadAllBytes(logo), sections[3]);
        // The loose files are embedded, so only the setup exe is left to ship.
        Assert.False(File.Exists(Path.Combine(output, "installer", "installer.json")));
    }

    [Fact]
    public async Task VelopackSetup_IsBuiltThroughTheVpkStandIn()
    {
        var output = TestSupport.NewTempDirectory();
        var project = TestSupport.SampleProject(output);
        project.CreateVelopack = true;
        // The vpk tool is taken from the stubs folder in the repository.
        var settings = new AppSettings { VpkPath = Path.Combine(TestSupport.RepositoryRoot, "stubs", "vpk") };

        var result = await TestSupport.CreateBuildService().BuildAsync(project, settings, CancellationToken.None);

        Assert.True(result.Succeeded, result.RawLog);
        Assert.Contains("Velopack setup created", result.Message);
        Assert.EndsWith("-Setup.exe", result.SetupExePath);
        var expectedHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(result.SetupExePath))).ToLowerInvariant();
        Assert.Equal(expectedHash, result.SetupSha256);
    }

    [Fact]
    public async Task Settings_AreSavedAndLoaded_WithLegacyColoursUpgraded()
    {
        // The settings folder is not created here, so SaveAsync has to create it.
        var path = Path.Combine(TestSupport.NewTempDirectory(), "settings", "settings.json");
        var store = new JsonSettingsStore(path);
        await store.SaveAsync(new AppSettings
        {
            VpkPath = "/opt/vpk",
            DefaultHeaderBackgroundColor = "#ffeee7de",
            DefaultPrimaryButtonBackgroundColor = "#FF005B5C",
            DefaultSecondaryButtonBackgroundColor = "#FFE7ECEA",
            DefaultSecondaryButtonTextColor = "#FF005B5C",
            DefaultHeaderTextColor = "#FF123456"
        }, CancellationToken.None);

        var loaded = await store.LoadAsync(CancellationToken.None);

        Assert.Equal("/opt/vpk", loaded.VpkPath);
        // On load, the four saved button and header background colours come back as other values,
        // while the header text colour keeps the value it was saved with.
        Assert.Equal("#FFF4E6F2", loaded.DefaultHeaderBackgroundColor);
        Assert.Equal("#FF6D3FA9", loaded.DefaultPrimaryButtonBackgroundColor);
        Assert.Equal("#FFFFFFFF", loaded.DefaultSecondaryButtonBackgroundColor);
        Assert.Equal("#FF6D3FA9", loaded.DefaultSecondaryButtonTextColor);
        Assert.Equal("#FF123456", loaded.DefaultHeaderTextColor);
    }
}
