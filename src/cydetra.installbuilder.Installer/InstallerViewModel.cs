/*
 * Drives a step-by-step WPF setup wizard. It loads an installer.json configuration, either from
 * beside the executable or from an extracted bundle, then applies its colours, texts and default
 * choices and exposes them as bindable properties and commands. Navigation moves CurrentStep
 * forward and back; CanGoNext gates the Eula and Location steps. At the Shortcuts step the wizard
 * either starts the install or switches to Elevation when an all-users install lacks admin rights.
 * InstallAsync runs on a worker thread: it unzips the payload, creates shortcuts, copies the
 * running executable in as the uninstaller, registers it, and then moves to the Finish step.
 * ApplyInstallRequest and StartInstall let a caller preset the choices and begin without the
 * wizard pages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using cydetra.installbuilder.Core.Models;

namespace cydetra.installbuilder.Installer;

public sealed class InstallerViewModel : ObservableObject
{
    private InstallerConfig _config = new();
    /// <summary>
    /// Directory that every relative file name from the config resolves against. It starts as the
    /// application directory and is replaced by the extraction directory when the configuration
    /// comes from a bundle.
    /// </summary>
    private string _baseDirectory;
    /// <summary>
    /// Set only when LoadConfig takes its configuration from BundleReader, to the directory the
    /// bundle was extracted into.
    /// </summary>
    private string? _bundleDirectory;
    private InstallerStep _currentStep;
    private bool _isEulaAccepted;
    private string _installDirectory = string.Empty;
    private bool _createDesktopShortcut;
    private bool _createStartMenuShortcut;
    private bool _installForAllUsers;
    private string _eulaText = string.Empty;
    private string _logoPath = string.Empty;
    private Brush _headerBackgroundBrush = Brushes.Transparent;
    private Brush _headerTextBrush = Brushes.Black;
    private Brush _primaryButtonBackgroundBrush = Brushes.Teal;
    private Brush _primaryButtonTextBrush = Brushes.White;
    private Brush _secondaryButtonBackgroundBrush = Brushes.LightGray;
    private Brush _secondaryButtonTextBrush = Brushes.Black;
    private string _welcomeTitleText = "Willkommen";
    private string _welcomeBodyText = string.Empty;
    private string _startInstallText = "Klicken Sie auf \"Weiter\", um mit der Installation zu beginnen.";
    private string _eulaTitleText = "Lizenzvereinbarung";
    private string _installTitleText = "Installation";
    private string _adminTitleText = "Admin-Modus";
    private string _finishTitleText = "Fertig";
    private string _statusMessage = string.Empty;
    private bool _isInstalling;
    private bool _installSucceeded;
    /// <summary>
    /// True once the user or a caller has chosen a path. While it is set, switching the install
    /// scope no longer replaces InstallDirectory with the scope's default.
    /// </summary>
    private bool _installPathManuallyChanged;
    /// <summary>
    /// Raised only around SetInstallDirectoryAuto, so the InstallDirectory setter can tell a
    /// default it computed itself from a user edit.
    /// </summary>
    private bool _isAutoPathUpdate;

    public InstallerViewModel()
    {
        // The configuration has to be loaded after the commands are built. LoadConfig sets
        // properties whose setters call RaiseCommandStates, and that dereferences the commands.
        _baseDirectory = AppContext.BaseDirectory;
        NextCommand = new RelayCommand(GoNext, CanGoNext);
        BackCommand = new RelayCommand(GoBack, () => CurrentStep > InstallerStep.Welcome && CurrentStep != InstallerStep.Progress);
        CancelCommand = new RelayCommand(() => Application.Current.Shutdown());
        BrowseCommand = new RelayCommand(BrowseFolder);
        // When InstallAsync throws, this handler is what writes the exception's message into
        // StatusMessage for the UI.
        InstallCommand = new AsyncRelayCommand(InstallAsync, () => !IsInstalling, ex => StatusMessage = ex.Message);
        LoadConfig();
    }

    public InstallerStep CurrentStep
    {
        get => _currentStep;
        set
        {
            // NextButtonText and IsFinishStep are computed from CurrentStep, so they are announced
            // by hand. The commands are re-queried because both CanGoNext and BackCommand depend
            // on the step.
            if (SetProperty(ref _currentStep, value))
            {
                OnPropertyChanged(nameof(NextButtonText));
                OnPropertyChanged(nameof(IsFinishStep));
                RaiseCommandStates();
            }
        }
    }

    public bool IsFinishStep => CurrentStep == InstallerStep.Finish;

    public string AppName => _config.AppName;
    public string Version => _config.Version;

    public bool IsEulaAccepted
    {
        get => _isEulaAccepted;
        set
        {
            if (SetProperty(ref _isEulaAccepted, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public string InstallDirectory
    {
        get => _installDirectory;
        set
        {
            if (SetProperty(ref _installDirectory, value))
            {
                // Any assignment that does not come through SetInstallDirectoryAuto, such as a
                // binding edit or BrowseFolder, counts as a manual choice.
                if (!_isAutoPathUpdate)
                {
                    _installPathManuallyChanged = true;
                }
                // Re-queries Next, because the Location step may only advance when the path is
                // non-blank.
                RaiseCommandStates();
            }
        }
    }

    public bool CreateDesktopShortcut
    {
        get => _createDesktopShortcut;
        set => SetProperty(ref _createDesktopShortcut, value);
    }

    public bool CreateStartMenuShortcut
    {
        get => _createStartMenuShortcut;
        set => SetProperty(ref _createStartMenuShortcut, value);
    }

    public bool InstallForAllUsers
    {
        get => _installForAllUsers;
        set
        {
            if (SetProperty(ref _installForAllUsers, value))
            {
                // A path the user typed or picked survives a scope change. Otherwise the path
                // follows the scope, for example switching to all users moves it under Program
                // Files.
                if (!_installPathManuallyChanged)
                {
                    SetInstallDirectoryAuto(ResolveDefaultInstallDir(_installForAllUsers));
                }
                RaiseCommandStates();
            }
        }
    }

    /// <summary>
    /// Gives the inverse view of InstallForAllUsers, so one bool backs both the current-user and
    /// the all-users choice.
    /// </summary>
    public bool InstallForCurrentUser
    {
        get => !InstallForAllUsers;
        set => InstallForAllUsers = !value;
    }

    public string EulaText
    {
        get => _eulaText;
        set => SetProperty(ref _eulaText, value);
    }

    public string LogoPath
    {
        get => _logoPath;
        set
        {
            if (SetProperty(ref _logoPath, value))
            {
                OnPropertyChanged(nameof(HasLogo));
            }
        }
    }

    /// <summary>
    /// LogoPath is set to empty when the logo file is missing, so this also reports whether the
    /// file existed at load time.
    /// </summary>
    public bool HasLogo => !string.IsNullOrWhiteSpace(LogoPath);

    public Brush HeaderBackgroundBrush
    {
        get => _headerBackgroundBrush;
        private set => SetProperty(ref _headerBackgroundBrush, value);
    }

    public Brush HeaderTextBrush
    {
        get => _headerTextBrush;
        private set => SetProperty(ref _headerTextBrush, value);
    }

    public Brush PrimaryButtonBackgroundBrush
    {
        get => _primaryButtonBackgroundBrush;
        private set => SetProperty(ref _primaryButtonBackgroundBrush, value);
    }

    public Brush PrimaryButtonTextBrush
    {
        get => _primaryButtonTextBrush;
        private set => SetProperty(ref _primaryButtonTextBrush, value);
    }

    public Brush SecondaryButtonBackgroundBrush
    {
        get => _secondaryButtonBackgroundBrush;
        private set => SetProperty(ref _secondaryButtonBackgroundBrush, value);
    }

    public Brush SecondaryButtonTextBrush
    {
        get => _secondaryButtonTextBrush;
        private set => SetProperty(ref _secondaryButtonTextBrush, value);
    }

    public string WelcomeTitleText
    {
        get => _welcomeTitleText;
        private set => SetProperty(ref _welcomeTitleText, value);
    }

    public string WelcomeBodyText
    {
        get => _welcomeBodyText;
        private set => SetProperty(ref _welcomeBodyText, value);
    }

    public string StartInstallText
    {
        get => _startInstallText;
        private set => SetProperty(ref _startInstallText, value);
    }

    public string EulaTitleText
    {
        get => _eulaTitleText;
        private set => SetProperty(ref _eulaTitleText, value);
    }

    public string InstallTitleText
    {
        get => _installTitleText;
        private set => SetProperty(ref _installTitleText, value);
    }

    public string AdminTitleText
    {
        get => _adminTitleText;
        private set => SetProperty(ref _adminTitleText, value);
    }

    public string FinishTitleText
    {
        get => _finishTitleText;
        private set => SetProperty(ref _finishTitleText, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public bool IsInstalling
    {
        get => _isInstalling;
        set
        {
            if (SetProperty(ref _isInstalling, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public bool InstallSucceeded
    {
        get => _installSucceeded;
        set => SetProperty(ref _installSucceeded, value);
    }

    public RelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand BrowseCommand { get; }
    public AsyncRelayCommand InstallCommand { get; }

    /// <summary>
    /// The label tells the user what Next will do at this step: start the install at Shortcuts,
    /// restart elevated at Elevation, close the wizard at Finish.
    /// </summary>
    public string NextButtonText => CurrentStep switch
    {
        InstallerStep.Shortcuts => "Installieren",
        InstallerStep.Elevation => "Weiter im Admin-Modus",
        InstallerStep.Finish => "Fertig!",
        _ => "Weiter"
    };

    public void ApplyInstallRequest(InstallRequest request)
    {
        // The directory is applied before the scope so that the manual flag is already set. The
        // InstallForAllUsers setter then keeps this path instead of swapping in the scope's
        // default.
        if (request.InstallDirectory != null)
        {
            InstallDirectory = request.InstallDirectory;
            _installPathManuallyChanged = true;
        }
        // When the request gives no directory and the path has not been changed by hand, setting
        // the scope here also resets InstallDirectory to that scope's default.
        if (request.AllUsers)
        {
            InstallForAllUsers = true;
        }
        else
        {
            InstallForAllUsers = false;
        }
        CreateDesktopShortcut = request.CreateDesktopShortcut;
        CreateStartMenuShortcut = request.CreateStartMenuShortcut;
    }

    public void StartInstall()
    {
        // Moving to Progress first disables Next and Back, because CanGoNext returns false there
        // and BackCommand excludes that step.
        CurrentStep = InstallerStep.Progress;
        InstallCommand.Execute(null);
    }

    private void LoadConfig()
    {
        var configPath = Path.Combine(_baseDirectory, "installer.json");
        // A loose installer.json beside the executable takes precedence over a bundle. When
        // neither exists, the defaults of a new InstallerConfig and the fallbacks below are used.
        if (File.Exists(configPath))
        {
            var json = File.ReadAllText(configPath);
            _config = JsonSerializer.Deserialize<InstallerConfig>(json) ?? new InstallerConfig();
        }
        else if (BundleReader.TryExtractBundle(out var extractedDir, out var config))
        {
            _bundleDirectory = extractedDir;
            _baseDirectory = extractedDir;
            // From here on, relative files such as the EULA, logo, header image and payload are
            // looked up in the extraction directory.
            _config = config ?? new InstallerConfig();
            configPath = Path.Combine(_baseDirectory, "installer.json");
        }
        if (string.IsNullOrWhiteSpace(_config.AppName))
        {
            _config.AppName = "Application";
        }
        if (string.IsNullOrWhiteSpace(_config.Version))
        {
            _config.Version = "1.0.0";
        }
        if (string.IsNullOrWhiteSpace(_config.DefaultInstallScope))
        {
            _config.DefaultInstallScope = "AllUsers";
        }
        // Setting the scope already runs the setter's auto-path logic. The explicit
        // SetInstallDirectoryAuto call below makes sure the default is applied even when the scope
        // value did not change and the setter did nothing.
        InstallForAllUsers = string.Equals(_config.DefaultInstallScope, "AllUsers", StringComparison.OrdinalIgnoreCase);
        _installPathManuallyChanged = false;
        SetInstallDirectoryAuto(ResolveDefaultInstallDir(InstallForAllUsers));
        CreateDesktopShortcut = _config.DefaultCreateDesktopShortcut;
        CreateStartMenuShortcut = _config.DefaultCreateStartMenuShortcut;
        // The flag is cleared again after all the default assignments, so loading never counts as
        // a manual path choice.
        _installPathManuallyChanged = false;

        // When EulaFile is null, the combined path is the base directory itself. File.Exists
        // returns false for a directory, so the placeholder text is shown.
        var eulaPath = Path.Combine(_baseDirectory, _config.EulaFile ?? string.Empty);
        EulaText = File.Exists(eulaPath) ? File.ReadAllText(eulaPath) : "EULA file not found.";

        var logoPath = Path.Combine(_baseDirectory, _config.LogoFile ?? string.Empty);
        // An empty LogoPath makes HasLogo false.
        LogoPath = File.Exists(logoPath) ? logoPath : string.Empty;
        ApplyDesign();
        CurrentStep = InstallerStep.Welcome;
    }

    /// <summary>
    /// Must run after _config is final, because the texts substitute AppName and Version. It ends
    /// by pushing the colours into application-wide resources.
    /// </summary>
    private void ApplyDesign()
    {
        HeaderBackgroundBrush = BuildHeaderBackgroundBrush();
        HeaderTextBrush = BuildBrush(_config.HeaderTextColor, Colors.Black);
        PrimaryButtonBackgroundBrush = BuildBrush(_config.PrimaryButtonBackgroundColor, (Color)ColorConverter.ConvertFromString("#FF6D3FA9"));
        PrimaryButtonTextBrush = BuildBrush(_config.PrimaryButtonTextColor, Colors.White);
        SecondaryButtonBackgroundBrush = BuildBrush(_config.SecondaryButtonBackgroundColor, (Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
        SecondaryButtonTextBrush = BuildBrush(_config.SecondaryButtonTextColor, (Color)ColorConverter.ConvertFromString("#FF6D3FA9"));

        // Only {AppName} and {Version} are substituted. For example, the default title with
        // AppName "Foo" becomes "Willkommen beim Setup-Assistenten von Foo".
        WelcomeTitleText = string.IsNullOrWhiteSpace(_config.WelcomeText)
            ? "Willkommen beim Setup-Assistenten von {AppName}"
            : _config.WelcomeText;
        WelcomeTitleText = ReplacePlaceholders(WelcomeTitleText);

        var bodyRaw = string.IsNullOrWhiteSpace(_config.WelcomeBodyText)
            ? "{AppName} wird auf dem Computer installiert. Klicken Sie auf \"Weiter\", um den Vorgang fortzusetzen, oder auf \"Abbrechen\", um den Setup-Assistenten zu beenden."
            : _config.WelcomeBodyText;
        WelcomeBodyText = ReplacePlaceholders(bodyRaw);
        StartInstallText = "Wählen Sie hier aus, welche Verknüpfungen der Installer erstellen soll. Klicken Sie dann auf \"Installieren\", um mit der Installation zu beginnen.";
        EulaTitleText = string.IsNullOrWhiteSpace(_config.EulaTitleText) ? "Lizenzvereinbarung" : _config.EulaTitleText;
        InstallTitleText = string.IsNullOrWhiteSpace(_config.InstallText) ? "Installation" : _config.InstallText;
        AdminTitleText = string.IsNullOrWhiteSpace(_config.AdminText) ? "Admin-Modus" : _config.AdminText;
        FinishTitleText = string.IsNullOrWhiteSpace(_config.FinishText) ? "Fertig" : _config.FinishText;

        UpdateStyleResources();
    }

    /// <summary>
    /// A header image takes priority over the header colour, but only when its file exists under
    /// the base directory. Otherwise the configured colour is used, or the built-in fallback when
    /// that colour is invalid.
    /// </summary>
    private Brush BuildHeaderBackgroundBrush()
    {
        if (!string.IsNullOrWhiteSpace(_config.HeaderBackgroundImageFile))
        {
            var imagePath = Path.Combine(_baseDirectory, _config.HeaderBackgroundImageFile);
            if (File.Exists(imagePath))
            {
                var imageBrush = new ImageBrush(new System.Windows.Media.Imaging.BitmapImage(new Uri(imagePath)));
                // UniformToFill keeps the image's aspect ratio and crops it instead of leaving
                // empty bands in the header.
                imageBrush.Stretch = Stretch.UniformToFill;
                return imageBrush;
            }
        }
        return BuildBrush(_config.HeaderBackgroundColor, (Color)ColorConverter.ConvertFromString("#FFEEE7DE"));
    }

    /// <summary>
    /// Accepts anything ColorConverter understands, such as "#FF0000" or a named colour like "Red".
    /// A blank value, or one that makes the converter throw, yields the fallback colour.
    /// </summary>
    private static Brush BuildBrush(string? hex, Color fallback)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(hex))
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            }
        }
        catch
        {
            // ignore invalid colors
        }
        return new SolidColorBrush(fallback);
    }

    /// <summary>
    /// Writes the configured brushes into Application.Current.Resources under fixed keys, so shared
    /// styles that look up these keys get the configured colours. Hover and pressed states get the
    /// same brush as the normal state. The Color entries are set only when the primary brush is a
    /// solid colour. When there is no current Application, the method returns without changes.
    /// </summary>
    private void UpdateStyleResources()
    {
        var resources = Application.Current?.Resources;
        if (resources == null)
        {
            return;
        }
        resources["PrimaryBrush"] = PrimaryButtonBackgroundBrush;
        resources["PrimaryHoverBrush"] = PrimaryButtonBackgroundBrush;
        resources["PrimaryPressedBrush"] = PrimaryButtonBackgroundBrush;
        resources["SecondaryBrush"] = SecondaryButtonTextBrush;
        resources["SurfaceBrush"] = SecondaryButtonBackgroundBrush;
        if (PrimaryButtonBackgroundBrush is SolidColorBrush pbrush)
        {
            resources["PrimaryColor"] = pbrush.Color;
            resources["PrimaryHoverColor"] = pbrush.Color;
        }
    }

    private string ReplacePlaceholders(string text)
    {
        // Blank input returns empty rather than the whitespace it received.
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }
        return text.Replace("{AppName}", AppName, StringComparison.OrdinalIgnoreCase)
            .Replace("{Version}", Version, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Expands a path template. Blank input falls back to a per-user Programs folder; the named
    /// placeholders are replaced case-insensitively; then %VAR% environment variables are expanded.
    /// For example, "{LocalAppData}\Programs\{AppName}" with AppName "Foo" becomes
    /// "C:\Users\&lt;user&gt;\AppData\Local\Programs\Foo" on a typical system.
    /// </summary>
    private string ResolvePath(string? path)
    {
        var resolved = path ?? string.Empty;
        if (string.IsNullOrWhiteSpace(resolved))
        {
            resolved = @"{LocalAppData}\Programs\{AppName}";
        }
        resolved = resolved.Replace("{AppName}", _config.AppName, StringComparison.OrdinalIgnoreCase);
        resolved = resolved.Replace("{LocalAppData}", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringComparison.OrdinalIgnoreCase);
        resolved = resolved.Replace("{ProgramFiles}", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase);
        resolved = resolved.Replace("{ProgramFilesX86}", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), StringComparison.OrdinalIgnoreCase);
        resolved = Environment.ExpandEnvironmentVariables(resolved);
        return resolved;
    }

    /// <summary>
    /// Wraps the assignment in _isAutoPathUpdate so the InstallDirectory setter does not mark the
    /// path as manually chosen.
    /// </summary>
    private void SetInstallDirectoryAuto(string path)
    {
        _isAutoPathUpdate = true;
        InstallDirectory = path;
        _isAutoPathUpdate = false;
    }

    /// <summary>
    /// All-users installs default under Program Files and per-user installs under the user's
    /// LocalAppData Programs folder, each ending in the app's name.
    /// </summary>
    private string ResolveDefaultInstallDir(bool allUsers)
    {
        var template = allUsers
            ? @"{ProgramFiles}\ruesken.net\{AppName}"
            : @"{LocalAppData}\Programs\melvavan.net\{AppName}";
        return ResolvePath(template);
    }

    /// <summary>
    /// The branches are checked in a fixed order: Finish closes the app, Elevation tries an
    /// elevated restart, Shortcuts starts the install, and only steps before Shortcuts simply
    /// advance. At any other step, Next does nothing.
    /// </summary>
    private void GoNext()
    {
        if (CurrentStep == InstallerStep.Finish)
        {
            Application.Current.Shutdown();
            return;
        }
        if (CurrentStep == InstallerStep.Elevation)
        {
            // On success this instance shuts down and leaves the work to the elevated process
            // started with the same choices. If the user declines the UAC prompt, the wizard stays
            // on the Elevation step with a message.
            if (TryRelaunchElevated())
            {
                Application.Current.Shutdown();
            }
            else
            {
                StatusMessage = "Admin-Start fehlgeschlagen oder abgebrochen.";
            }
            return;
        }
        if (CurrentStep == InstallerStep.Shortcuts)
        {
            // A per-user install, or a process that is already elevated, skips the Elevation step
            // and starts installing right away.
            if (InstallForAllUsers && !IsAdministrator())
            {
                StatusMessage = "Adminrechte erforderlich für die Installation für alle Benutzer.";
                CurrentStep = InstallerStep.Elevation;
                return;
            }
            StartInstall();
            return;
        }
        if (CurrentStep < InstallerStep.Shortcuts)
        {
            CurrentStep++;
        }
    }

    /// <summary>
    /// Repeats the BackCommand condition, so Back cannot leave the Progress step or go below
    /// Welcome.
    /// </summary>
    private void GoBack()
    {
        if (CurrentStep > InstallerStep.Welcome && CurrentStep != InstallerStep.Progress)
        {
            CurrentStep--;
        }
    }

    /// <summary>
    /// Eula needs the checkbox, Location needs a non-blank path, and Progress never allows Next, so
    /// the install cannot be restarted while it runs.
    /// </summary>
    private bool CanGoNext()
    {
        return CurrentStep switch
        {
            InstallerStep.Eula => IsEulaAccepted,
            InstallerStep.Location => !string.IsNullOrWhiteSpace(InstallDirectory),
            InstallerStep.Progress => false,
            _ => true
        };
    }

    /// <summary>
    /// Uses the WinForms folder dialog. A path picked here goes through the normal setter and
    /// therefore counts as a manual choice.
    /// </summary>
    private void BrowseFolder()
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select installation folder",
            UseDescriptionForTitle = true
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            InstallDirectory = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// The checks and file work run on a thread-pool thread. The finally block clears IsInstalling
    /// and moves to Finish whether the work succeeded or threw. Exceptions leave this method and
    /// reach the command's error handler. InstallSucceeded tells the Finish page which outcome it
    /// is showing.
    /// </summary>
    private async Task InstallAsync()
    {
        IsInstalling = true;
        InstallSucceeded = false;
        StatusMessage = "Installing...";
        try
        {
            await Task.Run(() =>
            {
                if (InstallForAllUsers && !IsAdministrator())
                {
                    if (TryRelaunchElevated())
                    {
                        // Shutdown has to run on the UI thread, so it is sent through the
                        // dispatcher. The relaunched elevated process carries on with the install.
                        Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
                        return;
                    }
                    throw new InvalidOperationException("Für die Installation für alle Benutzer sind Administratorrechte erforderlich.");
                }
                // PayloadZip is relative to the base directory and defaults to "payload.zip".
                var payloadPath = Path.Combine(_baseDirectory, _config.PayloadZip ?? "payload.zip");
                if (!File.Exists(payloadPath))
                {
                    throw new FileNotFoundException("Payload not found.", payloadPath);
                }
                if (InstallForAllUsers && !IsAdministrator())
                {
                    throw new InvalidOperationException("Für die Installation für alle Benutzer sind Administratorrechte erforderlich.");
                }
                Directory.CreateDirectory(InstallDirectory);
                // The true argument lets extraction overwrite files that already exist, so
                // installing over a previous version replaces its files.
                ZipFile.ExtractToDirectory(payloadPath, InstallDirectory, true);
                // MainExe is a path inside the extracted payload. Finding it there confirms that
                // the archive matched the configuration before any shortcuts point at it.
                var exePath = Path.Combine(InstallDirectory, _config.MainExe);
                if (!File.Exists(exePath))
                {
                    throw new FileNotFoundException("Main executable not found.", exePath);
                }
                // An all-users install puts its shortcuts into the public desktop and Start Menu,
                // so every user gets them.
                if (CreateDesktopShortcut)
                {
                    CreateShortcut(Environment.GetFolderPath(InstallForAllUsers ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory), exePath);
                }
                if (CreateStartMenuShortcut)
                {
                    // The Start Menu folder is named after AppName sanitised, as the uninstaller
                    // name is.
                    var startMenuFolder = Path.Combine(Environment.GetFolderPath(InstallForAllUsers ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs), ToSafeFileName(_config.AppName));
                    Directory.CreateDirectory(startMenuFolder);
                    CreateShortcut(startMenuFolder, exePath);
                }
                // The uninstaller is copied before registration because its path is part of what
                // RegisterUninstall records.
                var uninstallerPath = CopyUninstaller(InstallDirectory);
                InstallerRegistry.RegisterUninstall(_config, InstallDirectory, uninstallerPath, InstallForAllUsers);
                InstallSucceeded = true;
                StatusMessage = "Installation abgeschlossen.";
            });
        }
        finally
        {
            IsInstalling = false;
            CurrentStep = InstallerStep.Finish;
        }
    }

    /// <summary>
    /// Restarts the current executable through the shell with the "runas" verb, which shows the UAC
    /// prompt. Declining the prompt makes Process.Start throw, and that is reported here as false.
    /// True means only that the new process was started, not that it installed anything.
    /// </summary>
    private bool TryRelaunchElevated()
    {
        var exe = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(exe))
        {
            return false;
        }
        var args = BuildInstallArgs();
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                UseShellExecute = true,
                Verb = "runas"
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Encodes the current choices as switches. For an all-users install with both shortcuts it
    /// produces: /install /allusers /desktop /startmenu /dir "C:\Program Files\X". The final Trim
    /// removes the trailing space left by the last switch.
    /// </summary>
    private string BuildInstallArgs()
    {
        var sb = new StringBuilder();
        sb.Append("/install ");
        if (InstallForAllUsers)
        {
            sb.Append("/allusers ");
        }
        if (CreateDesktopShortcut)
        {
            sb.Append("/desktop ");
        }
        if (CreateStartMenuShortcut)
        {
            sb.Append("/startmenu ");
        }
        if (!string.IsNullOrWhiteSpace(InstallDirectory))
        {
            sb.Append("/dir ");
            sb.Append('"').Append(EscapeQuotedArgument(InstallDirectory)).Append("\" ");
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Windows argument parsing treats backslashes before a closing quote as escaping it. Doubling
    /// the trailing backslashes keeps the quote intact: C:\Apps\ becomes C:\Apps\\ inside the
    /// quotes and is parsed back as C:\Apps\. Embedded quotes are removed, since a path cannot
    /// contain them.
    /// </summary>
    private static string EscapeQuotedArgument(string value)
    {
        var escaped = value.Replace("\"", string.Empty);
        var trailingBackslashes = escaped.Length - escaped.TrimEnd('\\').Length;
        return escaped + new string('\\', trailingBackslashes);
    }

    /// <summary>
    /// Reports whether the current token is in the Administrators role. Under UAC a non-elevated
    /// admin account reports false here. Any failure to query the identity also counts as not
    /// admin.
    /// </summary>
    private static bool IsAdministrator()
    {
        try
        {
            var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(id);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The running installer executable is copied into the install directory as
    /// "&lt;AppName&gt;-Uninstall.exe", so it serves as the uninstaller. Returns an empty string
    /// when the executable's path cannot be found, and the caller still registers with that value.
    /// </summary>
    private string CopyUninstaller(string installDir)
    {
        var sourceExe = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
        if (string.IsNullOrWhiteSpace(sourceExe) || !File.Exists(sourceExe))
        {
            return string.Empty;
        }

        var uninstallName = ToSafeFileName(_config.AppName) + "-Uninstall";
        var destinationExe = Path.Combine(installDir, uninstallName + ".exe");
        File.Copy(sourceExe, destinationExe, true);

        // These sidecar files sit next to a framework-dependent .NET executable.
        // Path.ChangeExtension turns "Setup.exe" into "Setup.runtimeconfig.json", and the copy is
        // renamed to match the uninstaller's name.
        CopySidecarIfExists(sourceExe, destinationExe, ".runtimeconfig.json");
        CopySidecarIfExists(sourceExe, destinationExe, ".deps.json");

        return destinationExe;
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '-', so "My:App" becomes
    /// "My-App". A result that is empty or only whitespace becomes "App". The Start Menu folder,
    /// the shortcut names and the uninstaller name all use it, so they stay consistent.
    /// </summary>
    internal static string ToSafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(name.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "App" : sanitized;
    }

    private static void CopySidecarIfExists(string sourceExe, string targetExe, string extension)
    {
        var source = Path.ChangeExtension(sourceExe, extension);
        if (!File.Exists(source))
        {
            return;
        }

        var target = Path.ChangeExtension(targetExe, extension);
        File.Copy(source, target, true);
    }

    /// <summary>
    /// Creates the .lnk through the WScript.Shell COM object with late binding. When that ProgID is
    /// not registered, no shortcut is made and no error is raised. An existing shortcut with the
    /// same name is overwritten on Save.
    /// </summary>
    private void CreateShortcut(string folder, string targetExe)
    {
        var shortcutPath = Path.Combine(folder, ToSafeFileName(_config.AppName) + ".lnk");
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType == null)
        {
            return;
        }
        dynamic? shell = Activator.CreateInstance(shellType);
        dynamic shortcut = shell!.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetExe;
        shortcut.WorkingDirectory = Path.GetDirectoryName(targetExe);
        shortcut.IconLocation = targetExe;
        shortcut.Description = _config.AppName;
        shortcut.Save();
    }

    /// <summary>
    /// Every property that a CanExecute check reads calls this after it changes, so buttons are
    /// enabled or disabled at once instead of waiting for WPF to query again.
    /// </summary>
    private void RaiseCommandStates()
    {
        NextCommand.RaiseCanExecuteChanged();
        BackCommand.RaiseCanExecuteChanged();
        InstallCommand.RaiseCanExecuteChanged();
    }
}
