using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using StarmadeRemake.Launcher;
using UpdateServerStub;
using Xunit;

namespace Launcher.Tests;

/// <summary>
/// UpdateService and LauncherSettings, created as the main window creates them, against the stand-in
/// serving two releases. The application-data folder is a temp folder, so the user's settings stay untouched.
/// </summary>
public sealed class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own uniquely named folder, so tests never share releases, game files
    /// or settings.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("launcher-tests").FullName;
    private readonly string _address = $"http://127.0.0.1:{FreePort()}";
    private readonly UpdateServer _server;
    private readonly List<string> _statuses = new();

    public UpdateServiceTests()
    {
        // On Unix, .NET takes the ApplicationData folder from XDG_CONFIG_HOME, and SettingsPath is
        // re-read on every Load and Save, so from here on settings go under this root.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
        var releases = Directory.CreateDirectory(Path.Combine(_root, "releases")).FullName;
        // 1.9.0 is placed beside 1.10.0 because string order would put 1.9.0 first ('9' is greater
        // than '1') while Version order puts 1.10.0 first, so the tests check that versions are
        // compared numerically.
        WriteZip(Path.Combine(releases, "1.9.0.zip"), "StarmadeRemake.exe");
        // These entries sit under publish/, yet the install test expects them at the top of the
        // game folder.
        WriteZip(Path.Combine(releases, "1.10.0.zip"), "publish/StarmadeRemake.exe", "publish/data/level.txt");
        File.WriteAllText(Path.Combine(releases, "1.10.0.txt"), "New level");
        _server = new UpdateServer(releases, _address);
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, true);
    }

    [Theory]
    [InlineData("server")]
    [InlineData("github")]
    public async Task LatestVersionIsTheNewestRelease(string source)
    {
        // Both sources must name 1.10.0 as the newest, not 1.9.0.
        Assert.Equal(new Version(1, 10, 0), await Service(Settings(source, _address)).GetLatestVersionAsync());
    }

    [Fact]
    public async Task ChangelogsListTheReleasesNewestFirst()
    {
        var service = Service(Settings("server", _address));

        var changelogs = await service.GetChangelogsAsync();

        Assert.Equal(new[] { "1.10.0", "1.9.0" }, changelogs.Select(c => c.Version));
        Assert.Equal("New level", changelogs[0].Changelog);
        Assert.NotNull(changelogs[0].ReleaseDate);
        // Passing 1 is expected to cap the list at a single release.
        Assert.Single(await service.GetChangelogsAsync(1));
    }

    [Theory]
    [InlineData("server")]
    [InlineData("github")]
    public async Task InstallExtractsTheNewestReleaseIntoTheGameFolder(string source)
    {
        var settings = Settings(source, _address);
        var service = Service(settings);
        var progress = new List<double>();
        service.ProgressChanged += (_, e) => progress.Add(e.ProgressPercentage);

        Assert.True(await service.DownloadAndInstallUpdateAsync());

        // Each entry holds its zip's name, so reading "1.10.0.zip" proves the newest zip was
        // installed rather than 1.9.0.
        Assert.Equal("1.10.0.zip", File.ReadAllText(Path.Combine(settings.GamePath, "StarmadeRemake.exe")));
        Assert.True(File.Exists(Path.Combine(settings.GamePath, "data", "level.txt")));
        // Load reads the file under the temp config folder, so this checks that the install saved
        // the new version.
        Assert.Equal("1.10.0", LauncherSettings.Load().InstalledVersion);
        Assert.Equal(100, progress.Last());
    }

    [Fact]
    public async Task InstallFailsOnAnEntryOutsideTheGameFolderAndWritesNothingThere()
    {
        // 1.11.0 becomes the newest release; GamePath is _root/game, so "../outside.txt" would
        // land at _root/outside.txt.
        WriteZip(Path.Combine(_root, "releases", "1.11.0.zip"), "StarmadeRemake.exe", "../outside.txt");

        Assert.False(await Service(Settings("server", _address)).DownloadAndInstallUpdateAsync());
        Assert.False(File.Exists(Path.Combine(_root, "outside.txt")));
    }

    [Fact]
    public void SettingsHaveDefaultsAndAreSavedAndLoadedBack()
    {
        var settings = LauncherSettings.Load();
        Assert.True(settings.CloseOnLaunch && settings.CheckUpdatesOnStartup);
        // Both defaults are empty, so their concatenation is "".
        Assert.Equal("", settings.GitHubRepo + settings.UpdateServerUrl);

        settings.GamePath = "games/one";
        settings.UpdateServerUrl = _address;
        settings.CloseOnLaunch = false;
        settings.InstalledVersion = "1.2.3";
        settings.Save();

        var loaded = LauncherSettings.Load();
        Assert.Equal(("games/one", _address, false, "1.2.3"),
            (loaded.GamePath, loaded.UpdateServerUrl, loaded.CloseOnLaunch, loaded.InstalledVersion));
    }

    [Fact]
    public void InstalledVersionIsTheStoredOneElseZeroWhenTheGameIsThere()
    {
        // "none" sets only GamePath and leaves every update source at its default.
        var settings = Settings("none", _address);
        var service = Service(settings);
        Assert.Null(service.GetInstalledVersion());

        Directory.CreateDirectory(settings.GamePath);
        // An empty file is enough; only its presence is expected to turn a missing version into
        // 0.0.0.
        File.WriteAllText(service.GameExecutablePath, "");
        Assert.Equal(new Version(0, 0, 0), service.GetInstalledVersion());

        // The service keeps this same settings object, so the change is seen without saving or
        // reloading.
        settings.InstalledVersion = "1.2.3";
        Assert.Equal(new Version(1, 2, 3), service.GetInstalledVersion());
    }

    [Fact]
    public async Task WithNoSourceTheLatestIsTheInstalledOneAndNothingInstalls()
    {
        var settings = Settings("none", _address);
        var service = Service(settings);
        Assert.Null(await service.GetLatestVersionAsync());

        settings.InstalledVersion = "1.2.3";
        Assert.Equal(new Version(1, 2, 3), await service.GetLatestVersionAsync());
        Assert.False(await service.DownloadAndInstallUpdateAsync());
        Assert.Contains("No download URL available", _statuses);
    }

    [Theory]
    [InlineData("server")]
    [InlineData("github")]
    public async Task ASourceThatDoesNotAnswerGivesNoVersionAndFailsTheInstall(string source)
    {
        // A second free port with nothing listening, so every request to it fails to connect.
        var service = Service(Settings(source, $"http://127.0.0.1:{FreePort()}"));

        Assert.Null(await service.GetLatestVersionAsync());
        Assert.False(await service.DownloadAndInstallUpdateAsync());
        Assert.Contains(_statuses, s => s.StartsWith("Update failed"));
    }

    private LauncherSettings Settings(string source, string address)
    {
        // Starting from Load picks up whatever an earlier step in the same test saved under the
        // temp config.
        var settings = LauncherSettings.Load();
        settings.GamePath = Path.Combine(_root, "game");
        if (source == "server")
        {
            settings.UpdateServerUrl = address;
        }
        else if (source == "github")
        {
            settings.GitHubRepo = "owner/game";
            settings.GitHubApiUrl = address;
        }
        return settings;
    }

    private UpdateService Service(LauncherSettings settings)
    {
        var service = new UpdateService(settings);
        // Every service made in one test reports into the same list.
        service.StatusChanged += (_, message) => _statuses.Add(message);
        return service;
    }

    /// <summary>
    /// A release zip whose entries each hold the zip's name.
    /// </summary>
    private static void WriteZip(string path, params string[] entries)
    {
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
            // The zip's own file name, such as "1.10.0.zip", becomes the content of every entry.
            writer.Write(Path.GetFileName(path));
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system choose an unused port, which is read back and released
        // so the server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
