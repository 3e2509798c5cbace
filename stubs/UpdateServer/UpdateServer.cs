// Stand-in for the game's update server and the GitHub releases API, so that the launcher can be run
// and tested on a machine that reaches neither. It serves a folder of releases, <version>.zip with an
// optional <version>.txt changelog beside it, and works every answer out of that folder.
// Start: dotnet run --project stubs/UpdateServer -- <releases folder> <address on 127.0.0.1>
using System.Net;
using System.Text.Json;

namespace UpdateServerStub;

/// <summary>
/// Serves a folder of release zips over HttpListener on a background loop, working out each answer
/// from the folder on every request: version info, a versions list, a GitHub-style latest release
/// and zip downloads, with anything else getting 404.
/// </summary>
public sealed class UpdateServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;
    private readonly string _address;

    public static void Main(string[] args)
    {
        using var server = new UpdateServer(args[0], args[1]);
        Console.WriteLine($"Serving the releases in {args[0]} at {args[1]}");
        Thread.Sleep(Timeout.Infinite);
    }

    public UpdateServer(string folder, string address)
    {
        _folder = folder;
        _address = address.TrimEnd('/');
        _listener.Prefixes.Add(_address + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            try
            {
                await AnswerAsync(context);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        var releases = Releases();
        var latest = releases.FirstOrDefault();
        var file = Path.Combine(_folder, path == "/files/game.zip" && latest != null ? latest.Name + ".zip" : Path.GetFileName(path));

        if (path is "/api/version.json" or "/version.json" && latest != null)
        {
            await WriteJsonAsync(context, Info(latest));
        }
        else if (path == "/api/versions")
        {
            await WriteJsonAsync(context, releases.Select(Info));
        }
        else if (path.StartsWith("/repos/") && path.EndsWith("/releases/latest") && latest != null)
        {
            await WriteJsonAsync(context, new
            {
                tag_name = $"v{latest.Version}",
                body = Changelog(latest),
                assets = new[] { new { name = latest.Name + ".zip", browser_download_url = $"{_address}/files/{latest.Name}.zip" } }
            });
        }
        else if (path.StartsWith("/files/") && File.Exists(file))
        {
            context.Response.ContentType = "application/zip";
            context.Response.ContentLength64 = new FileInfo(file).Length;
            await using var stream = File.OpenRead(file);
            await stream.CopyToAsync(context.Response.OutputStream);
        }
        else
        {
            context.Response.StatusCode = 404;
        }
    }

    /// <summary>
    /// The releases in the folder, newest version first.
    /// </summary>
    private List<Release> Releases() => Directory.GetFiles(_folder, "*.zip")
        .Select(Path.GetFileNameWithoutExtension)
        .Select(name => Version.TryParse(name, out var version) ? new Release(version, name!) : null)
        .OfType<Release>()
        .OrderByDescending(release => release.Version)
        .ToList();

    private string? Changelog(Release release)
    {
        var file = Path.Combine(_folder, release.Name + ".txt");
        return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
    }

    private object Info(Release release) => new
    {
        version = release.Version.ToString(),
        releaseDate = File.GetLastWriteTimeUtc(Path.Combine(_folder, release.Name + ".zip")),
        changelog = Changelog(release)
    };

    private static Task WriteJsonAsync(HttpListenerContext context, object value)
    {
        context.Response.ContentType = "application/json";
        return context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(value)).AsTask();
    }

    private sealed record Release(Version Version, string Name);
}
