/*
 * Resolves the latest game version and its download from either a GitHub repository's latest
 * release or a custom update server, with the repository taking precedence whenever it is set. The
 * installed version is read from settings, falling back to the presence of the game executable,
 * and is written back after a successful install. An update downloads the archive to a temp folder
 * with progress reports, extracts it into the game folder on a worker thread, then records the
 * version. Most failures are caught and reported as StatusChanged text rather than thrown, and
 * both events can fire off the UI thread.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using Newtonsoft.Json;

namespace StarmadeRemake.Launcher;

/// <summary>
/// Handles checking for updates and downloading/installing them.
/// </summary>
public class UpdateService
{
    private readonly LauncherSettings _settings;
    /// <summary>
    /// One client is reused for every request; the GitHub API refuses requests that lack a
    /// User-Agent header.
    /// </summary>
    private readonly HttpClient _httpClient;

    public event EventHandler<ProgressEventArgs>? ProgressChanged;
    public event EventHandler<string>? StatusChanged;

    public UpdateService(LauncherSettings settings)
    {
        _settings = settings;
        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "GarsaBex");
    }

    /// <summary>
    /// The game executable in the game folder.
    /// </summary>
    public string GameExecutablePath => Path.Combine(_settings.GamePath, "StarmadeRemake.exe");

    /// <summary>
    /// Gets the currently installed game version.
    /// </summary>
    public Version? GetInstalledVersion()
    {
        // First check if we have a stored version in settings
        if (!string.IsNullOrEmpty(_settings.InstalledVersion) &&
            Version.TryParse(_settings.InstalledVersion, out var savedVersion))
        {
            // Only a stored string that parses wins, such as "1.4.2"; an unparseable string falls
            // through to the file check.
            return savedVersion;
        }

        // Check for game executable to see if game is installed but we don't know the version
        if (File.Exists(GameExecutablePath))
        {
            // Game is installed but version is unknown - return 0.0.0 so update is notified
            return new Version(0, 0, 0);
        }

        // Null means nothing is installed, which MainWindow treats as needing an update.
        return null;
    }

    /// <summary>
    /// Stores the installed version after successful update.
    /// </summary>
    public void SetInstalledVersion(Version version)
    {
        // Saved at once, without waiting for the settings dialog.
        _settings.InstalledVersion = version.ToString();
        _settings.Save();
    }

    /// <summary>
    /// Gets the latest available version from GitHub or update server.
    /// </summary>
    public async Task<Version?> GetLatestVersionAsync()
    {
        try
        {
            if (!string.IsNullOrEmpty(_settings.GitHubRepo))
            {
                // When a repository is set the update server is never asked for the version, even
                // if it is configured too.
                return await GetLatestVersionFromGitHubAsync();
            }

            // With no source configured the installed version comes back, so MainWindow reports it
            // as up to date, or as an error when nothing is installed.
            if (!string.IsNullOrEmpty(_settings.UpdateServerUrl))
            {
                return await GetLatestVersionFromServerAsync();
            }

            // No update source configured - return current version
            return GetInstalledVersion();
        }
        catch (Exception ex)
        {
            // Any network or JSON failure, including on the GitHub path, becomes a status message
            // and a null result, which MainWindow shows as an error.
            StatusChanged?.Invoke(this, $"Could not check for updates: {ex.Message}");
            return null;
        }
    }

    private async Task<Version?> GetLatestVersionFromGitHubAsync()
    {
        var url = $"{_settings.GitHubApiUrl.TrimEnd('/')}/repos/{_settings.GitHubRepo}/releases/latest";
        var response = await _httpClient.GetStringAsync(url);
        var release = JsonConvert.DeserializeObject<GitHubRelease>(response);

        // TrimStart removes every leading v or V, so tag "v1.4.2" parses as 1.4.2; a single-number
        // tag such as "v2" fails Version.TryParse and yields null.
        if (release?.TagName != null && Version.TryParse(release.TagName.TrimStart('v', 'V'), out var version))
        {
            return version;
        }

        return null;
    }

    private async Task<Version?> GetLatestVersionFromServerAsync()
    {
        // Try the API endpoint first, then fallback to static JSON
        var baseUrl = _settings.UpdateServerUrl.TrimEnd('/');

        // The API path is tried first; the static file is used only if the first throws or has no
        // parseable version.
        var endpoints = new[]
        {
            $"{baseUrl}/api/version.json",
            $"{baseUrl}/version.json"        // Static fallback
        };

        // Holds only the most recent exception; if both endpoints answer but neither has a valid
        // version, null is returned with no status message.
        Exception? lastError = null;
        foreach (var url in endpoints)
        {
            try
            {
                var response = await _httpClient.GetStringAsync(url);
                var versionInfo = JsonConvert.DeserializeObject<VersionInfo>(response);

                if (versionInfo?.Version != null && Version.TryParse(versionInfo.Version, out var version))
                {
                    return version;
                }
            }
            catch (Exception ex)
            {
                // Try next endpoint
                lastError = ex;
            }
        }

        if (lastError != null)
        {
            StatusChanged?.Invoke(this, $"Could not check for updates: {lastError.Message}");
        }
        return null;
    }

    /// <summary>
    /// Gets recent changelogs from the update server.
    /// </summary>
    public async Task<List<VersionInfo>> GetChangelogsAsync(int limit = 5)
    {
        try
        {
            if (string.IsNullOrEmpty(_settings.UpdateServerUrl))
                return new List<VersionInfo>();

            // Changelogs come only from the update server, so with only a GitHub repository
            // configured the list stays empty.
            var url = $"{_settings.UpdateServerUrl.TrimEnd('/')}/api/versions";
            var response = await _httpClient.GetStringAsync(url);
            var versions = JsonConvert.DeserializeObject<List<VersionInfo>>(response);
            // Keeps the first limit entries in the server's order, five by default; nothing is
            // sorted here.
            return versions?.Take(limit).ToList() ?? new List<VersionInfo>();
        }
        catch
        {
            // Any failure yields an empty list, so the changelog view is cleared instead of the
            // check failing.
            return new List<VersionInfo>();
        }
    }

    /// <summary>
    /// Downloads and installs the update.
    /// </summary>
    public async Task<bool> DownloadAndInstallUpdateAsync()
    {
        try
        {
            string? downloadUrl = null;
            string? fileName = null;
            // Looked up first because this is the version recorded after a successful install; if
            // it is null the stored version is left unchanged.
            var latestVersion = await GetLatestVersionAsync();

            // Same precedence as GetLatestVersionAsync, so the archive comes from the source whose
            // version was read.
            if (!string.IsNullOrEmpty(_settings.GitHubRepo))
            {
                (downloadUrl, fileName) = await GetGitHubDownloadUrlAsync();
            }
            else if (!string.IsNullOrEmpty(_settings.UpdateServerUrl))
            {
                downloadUrl = $"{_settings.UpdateServerUrl.TrimEnd('/')}/files/game.zip";
                fileName = "game.zip";
            }

            // Also reached when the GitHub release has no .zip asset.
            if (string.IsNullOrEmpty(downloadUrl))
            {
                StatusChanged?.Invoke(this, "No download URL available");
                return false;
            }

            // Download to temp
            var tempDir = Path.Combine(Path.GetTempPath(), "GarsaBex");
            Directory.CreateDirectory(tempDir);
            var tempFile = Path.Combine(tempDir, fileName ?? "update.zip");

            StatusChanged?.Invoke(this, "Downloading...");
            // Exceptions from download or extraction propagate to the outer catch, so the version
            // is recorded only when both finish.
            await DownloadFileAsync(downloadUrl, tempFile);

            StatusChanged?.Invoke(this, "Installing...");
            await ExtractUpdateAsync(tempFile);

            // Save the new version
            if (latestVersion != null)
            {
                SetInstalledVersion(latestVersion);
            }

            // Cleanup
            try
            {
                // Deletion failures are swallowed so cleanup cannot turn a completed install into
                // a reported failure.
                if (File.Exists(tempFile)) File.Delete(tempFile);
            }
            catch { }

            StatusChanged?.Invoke(this, "Update complete!");
            return true;
        }
        catch (Exception ex)
        {
            // Returning false leaves MainWindow in its Error state with this message still shown.
            StatusChanged?.Invoke(this, $"Update failed: {ex.Message}");
            return false;
        }
    }

    private async Task<(string?, string?)> GetGitHubDownloadUrlAsync()
    {
        var url = $"{_settings.GitHubApiUrl.TrimEnd('/')}/repos/{_settings.GitHubRepo}/releases/latest";
        var response = await _httpClient.GetStringAsync(url);
        var release = JsonConvert.DeserializeObject<GitHubRelease>(response);

        if (release?.Assets != null)
        {
            // Takes the first asset whose name ends in .zip, ignoring case, in the order the
            // release lists them.
            var asset = release.Assets.FirstOrDefault(a => a.Name?.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) == true);
            if (asset != null)
            {
                return (asset.BrowserDownloadUrl, asset.Name);
            }
        }

        return (null, null);
    }

    private async Task DownloadFileAsync(string url, string destinationPath)
    {
        // ResponseHeadersRead returns once headers arrive, so the body is streamed in chunks with
        // progress instead of being buffered whole.
        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        // -1 marks an unknown length; progress is then never reported, though the download still
        // completes.
        var totalBytes = response.Content.Headers.ContentLength ?? -1L;
        var downloadedBytes = 0L;

        await using var contentStream = await response.Content.ReadAsStreamAsync();
        // FileMode.Create truncates any file left from an earlier attempt; the final true requests
        // asynchronous I/O.
        await using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

        var buffer = new byte[8192];
        int bytesRead;

        while ((bytesRead = await contentStream.ReadAsync(buffer)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
            downloadedBytes += bytesRead;

            if (totalBytes > 0)
            {
                // For example 5,242,880 of 20,971,520 bytes gives 25 and the text "Downloading...
                // 5.0 MB / 20.0 MB".
                var percentage = (double)downloadedBytes / totalBytes * 100;
                ProgressChanged?.Invoke(this, new ProgressEventArgs(percentage,
                    $"Downloading... {downloadedBytes / 1024.0 / 1024.0:F1} MB / {totalBytes / 1024.0 / 1024.0:F1} MB"));
            }
        }
    }

    private async Task ExtractUpdateAsync(string zipPath)
    {
        // Creates the game folder on first install so the prefix check and extraction have a
        // target.
        Directory.CreateDirectory(_settings.GamePath);

        // Runs on a worker thread so extraction does not block the UI, which is why
        // ProgressChanged arrives off the UI thread here.
        await Task.Run(() =>
        {
            using var archive = ZipFile.OpenRead(zipPath);
            var total = archive.Entries.Count;
            var processed = 0;

            foreach (var entry in archive.Entries)
            {
                // Skip directories
                if (string.IsNullOrEmpty(entry.Name))
                {
                    // Directory entries have an empty Name; they still count toward processed so
                    // the percentage reaches 100 at the last entry.
                    processed++;
                    continue;
                }

                // Strip common wrapper folders and normalize paths
                var entryPath = entry.FullName;

                // Handle paths that start with publish/ or Output/ or similar wrapper folders
                // e.g., "publish/StarmadeRemake.exe" -> "StarmadeRemake.exe"
                var parts = entryPath.Split('/', '\\');
                // Only the first segment is checked, and only when the entry sits in a folder,
                // case-insensitively; "Build/data/a.pak" becomes "data\a.pak" on Windows.
                if (parts.Length > 1)
                {
                    var firstPart = parts[0].ToLowerInvariant();
                    // Strip common wrapper folder names
                    if (firstPart == "publish" || firstPart == "output" || firstPart == "game" || firstPart == "build")
                    {
                        entryPath = string.Join(Path.DirectorySeparatorChar.ToString(), parts.Skip(1));
                    }
                }

                var destinationPath = Path.GetFullPath(Path.Combine(_settings.GamePath, entryPath));
                // Compares against the full game path plus a trailing separator, so with a game
                // folder C:\Games an entry resolving to C:\x.dll or C:\GamesOld\x.dll throws;
                // files extracted before the throw stay in place.
                if (!destinationPath.StartsWith(Path.GetFullPath(_settings.GamePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    throw new IOException($"The update entry {entry.FullName} lies outside the game folder");
                }
                var destDir = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrEmpty(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                // Existing files are replaced in place; files absent from the archive are left
                // untouched.
                entry.ExtractToFile(destinationPath, overwrite: true);
                processed++;

                var percentage = (double)processed / total * 100;
                ProgressChanged?.Invoke(this, new ProgressEventArgs(percentage, $"Installing... {processed}/{total} files"));
            }
        });
    }
}

/// <summary>
/// Carries a percentage from 0 to 100 and a ready-made status line, which MainWindow assigns
/// directly to the progress bar and status text.
/// </summary>
public class ProgressEventArgs : EventArgs
{
    public double ProgressPercentage { get; }
    public string StatusText { get; }

    public ProgressEventArgs(double progressPercentage, string statusText)
    {
        ProgressPercentage = progressPercentage;
        StatusText = statusText;
    }
}

/// <summary>
/// Mapped from the update server's JSON both for the version endpoints and for each changelog item;
/// the JsonProperty names must match the server's field names.
/// </summary>
public class VersionInfo
{
    [JsonProperty("version")]
    public string? Version { get; set; }

    [JsonProperty("releaseDate")]
    public DateTime? ReleaseDate { get; set; }

    [JsonProperty("changelog")]
    public string? Changelog { get; set; }
}

/// <summary>
/// Subset of the GitHub release JSON; only the tag and assets are read here, and missing fields
/// deserialize as null.
/// </summary>
public class GitHubRelease
{
    [JsonProperty("tag_name")]
    public string? TagName { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("body")]
    public string? Body { get; set; }

    [JsonProperty("published_at")]
    public DateTime? PublishedAt { get; set; }

    [JsonProperty("assets")]
    public List<GitHubAsset>? Assets { get; set; }
}

public class GitHubAsset
{
    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("browser_download_url")]
    public string? BrowserDownloadUrl { get; set; }

    [JsonProperty("size")]
    public long Size { get; set; }
}
