/*
 * Runs the launcher window as a small state machine held in _status: each check compares the
 * installed and latest versions, and the single action button then plays, updates or retries.
 * SetStatus is the only place that maps a state to button label, enablement and progress bar
 * visibility. UpdateService does the network and file work and reports text and progress back
 * through its events. The settings object is shared with UpdateService and SettingsWindow, so
 * dialog edits apply to the next check.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace StarmadeRemake.Launcher;

public enum StatusType
{
    Ready,
    Checking,
    Updating,
    NeedsUpdate,
    Error
}

/// <summary>
/// Checks for updates, shows the changelogs, installs updates and launches the game.
/// </summary>
public partial class MainWindow : Window
{
    private readonly LauncherSettings _settings;
    private readonly UpdateService _updateService;
    private StatusType _status;

    public MainWindow()
    {
        InitializeComponent();
        _settings = LauncherSettings.Load();
        _updateService = new UpdateService(_settings);

        // Both events may be raised from worker threads
        _updateService.StatusChanged += (_, message) => Dispatcher.Invoke(() => StatusText.Text = message);
        _updateService.ProgressChanged += (_, e) => Dispatcher.Invoke(() =>
        {
            UpdateProgressBar.Value = e.ProgressPercentage;
            StatusText.Text = e.StatusText;
        });

        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (_settings.CheckUpdatesOnStartup)
        {
            await CheckForUpdatesAsync();
        }
        else
        {
            // Without a network check, a missing install (null) still offers the Update button,
            // while any detected install, even of unknown version, is treated as ready to play.
            SetStatus(_updateService.GetInstalledVersion() == null ? StatusType.NeedsUpdate : StatusType.Ready,
                "Update check skipped");
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        SetStatus(StatusType.Checking, "Checking for updates...");
        var installedVersion = _updateService.GetInstalledVersion();
        var latestVersion = await _updateService.GetLatestVersionAsync();
        ChangelogList.ItemsSource = await _updateService.GetChangelogsAsync();

        // A null installed version always counts as outdated; installed 1.2.0 against latest 1.3.0
        // gives NeedsUpdate, and equal versions give Ready.
        if (latestVersion == null)
            SetStatus(StatusType.Error, "Could not find the latest version");
        else if (installedVersion == null || installedVersion < latestVersion)
            SetStatus(StatusType.NeedsUpdate, $"Version {latestVersion} is available");
        else
            SetStatus(StatusType.Ready, $"Version {installedVersion} is up to date");
    }

    private async Task UpdateAsync()
    {
        // No text is passed, so the status line keeps whatever UpdateService reports through
        // StatusChanged, including its failure message.
        SetStatus(StatusType.Updating);
        UpdateProgressBar.Value = 0;

        // On success the check is rerun so the newly stored installed version is compared again
        // and the button switches to Play.
        if (await _updateService.DownloadAndInstallUpdateAsync())
            await CheckForUpdatesAsync();
        else
            SetStatus(StatusType.Error);
    }

    private void LaunchGame()
    {
        try
        {
            Process.Start(new ProcessStartInfo(_updateService.GameExecutablePath) { WorkingDirectory = _settings.GamePath });
        }
        catch (Win32Exception ex)
        {
            // Process.Start raises Win32Exception when the executable cannot be started, for
            // example when it is missing from the game folder; the window then stays open.
            SetStatus(StatusType.Error, $"Could not start the game: {ex.Message}");
            return;
        }

        if (_settings.CloseOnLaunch)
            Close();
    }

    private void SetStatus(StatusType status, string? text = null)
    {
        _status = status;
        if (text != null)
            StatusText.Text = text;

        ActionButton.IsEnabled = SettingsButton.IsEnabled = status is not (StatusType.Checking or StatusType.Updating);
        ActionButton.Content = status switch
        {
            StatusType.Ready => "Play",
            StatusType.NeedsUpdate => "Update",
            StatusType.Error => "Retry",
            _ => "Please wait..."
        };
        UpdateProgressBar.Visibility = status == StatusType.Updating ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        // Checking and Updating have no case, matching the button being disabled in those states.
        switch (_status)
        {
            case StatusType.NeedsUpdate:
                await UpdateAsync();
                break;
            case StatusType.Ready:
                LaunchGame();
                break;
            case StatusType.Error:
                await CheckForUpdatesAsync();
                break;
        }
    }

    private async void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var settingsWindow = new SettingsWindow(_settings) { Owner = this };
        // SettingsWindow writes into the shared settings object only when Save is pressed, so a
        // cancelled dialog leaves nothing to persist or re-check.
        if (settingsWindow.ShowDialog() == true)
        {
            _settings.Save();
            await CheckForUpdatesAsync();
        }
    }
}
