/*
 * Edits the settings object passed in by the caller: its values are copied into the controls on
 * construction and copied back only when Save is pressed, after which DialogResult true tells the
 * caller to persist them. Cancel and the close button both set DialogResult false and leave the
 * object untouched.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace StarmadeRemake.Launcher;

public partial class SettingsWindow : Window
{
    private readonly LauncherSettings _settings;

    public SettingsWindow(LauncherSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        LoadSettings();
    }

    private void LoadSettings()
    {
        GamePathTextBox.Text = _settings.GamePath;
        GitHubRepoTextBox.Text = _settings.GitHubRepo;
        UpdateServerTextBox.Text = _settings.UpdateServerUrl;
        CloseOnLaunchCheckBox.IsChecked = _settings.CloseOnLaunch;
        CheckUpdatesCheckBox.IsChecked = _settings.CheckUpdatesOnStartup;
    }

    private void SaveSettings()
    {
        _settings.GamePath = GamePathTextBox.Text;
        _settings.GitHubRepo = GitHubRepoTextBox.Text;
        _settings.UpdateServerUrl = UpdateServerTextBox.Text;
        // An indeterminate checkbox (null) is stored as true.
        _settings.CloseOnLaunch = CloseOnLaunchCheckBox.IsChecked ?? true;
        _settings.CheckUpdatesOnStartup = CheckUpdatesCheckBox.IsChecked ?? true;
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        // Opens at the currently typed path; the chosen folder only replaces the text box value
        // and is not stored until Save.
        var dialog = new OpenFolderDialog
        {
            Title = "Select Game Installation Folder",
            InitialDirectory = GamePathTextBox.Text
        };

        if (dialog.ShowDialog() == true)
        {
            GamePathTextBox.Text = dialog.FolderName;
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        SaveSettings();
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so only left presses start moving the
        // window.
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }
}
