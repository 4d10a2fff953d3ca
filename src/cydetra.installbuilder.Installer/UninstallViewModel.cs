using System.Collections.ObjectModel;
using System.Windows;

namespace cydetra.installbuilder.Installer;

/// <summary>
/// Drives the uninstall window: runs InstallerUninstall off the UI thread and lists its progress
/// messages as they come; after a successful uninstall the program exits, after a failed one the
/// window stays open with the outcome.
/// </summary>
public sealed class UninstallViewModel : ObservableObject
{
    private readonly string _appName;
    private bool _isRunning;
    private bool _isFinished;
    private string _statusMessage = string.Empty;

    public UninstallViewModel(string appName)
    {
        _appName = appName;
        UninstallCommand = new AsyncRelayCommand(UninstallAsync, () => !IsRunning && !IsFinished, ex => StatusMessage = ex.Message);
        CloseCommand = new RelayCommand(() => Application.Current.Shutdown(), () => !IsRunning);
        StatusMessage = "Klicken Sie auf \"Deinstallieren\", um den Vorgang zu starten.";
    }

    public string TitleText => $"{_appName} deinstallieren";

    public string DescriptionText => $"{_appName} wird mit allen Dateien, Verknüpfungen und dem Eintrag in der Programmliste von diesem Computer entfernt.";

    public ObservableCollection<string> Messages { get; } = new();

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            if (SetProperty(ref _isRunning, value))
            {
                CloseCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsFinished
    {
        get => _isFinished;
        private set => SetProperty(ref _isFinished, value);
    }

    public AsyncRelayCommand UninstallCommand { get; }
    public RelayCommand CloseCommand { get; }

    private async Task UninstallAsync()
    {
        IsRunning = true;
        StatusMessage = "Deinstallation läuft...";
        try
        {
            // Progress<T> posts each message back to the UI thread in the order it was reported.
            IProgress<string> progress = new Progress<string>(message => Messages.Add(message));
            var succeeded = await Task.Run(() => InstallerUninstall.Uninstall(_appName, progress.Report));
            if (succeeded)
            {
                // The scheduled deletion of the install folder waits about a second for this
                // process, which may run from inside that folder, to exit.
                Application.Current.Shutdown();
                return;
            }
            StatusMessage = "Deinstallation fehlgeschlagen.";
        }
        finally
        {
            IsRunning = false;
            IsFinished = true;
        }
    }
}
