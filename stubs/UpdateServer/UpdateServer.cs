// Stand-in for the game's update server, which this project does not hold. It publishes a
// release folder by the protocol the launcher speaks (manifest.json, files, .cdc chunk lists
// and .patch files made with the launcher's own Cdc code, release notes) on 127.0.0.1 only.
using System.Net;
using System.Text.Json;
using CrimeAndPunishmentLauncher.Cdc;

namespace UpdateServer;

public sealed class Server : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, string> _routes = new(StringComparer.Ordinal); // URL path -> file
    private readonly byte[] _manifest;
    private readonly string _work = Path.Combine(Path.GetTempPath(), "UpdateServer-" + Guid.NewGuid().ToString("N"));

    /// Builds the manifest of `release`; where `previous` holds an older copy of a big file,
    /// also its chunk list and the patch from the older copy.
    public Server(string release, string? previous, string? notes, int port)
    {
        Directory.CreateDirectory(_work);
        var files = new List<Dictionary<string, object>>();
        var built = new DateTime(0, DateTimeKind.Utc);
        foreach (var file in Directory.GetFiles(release, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            var path = file.Substring(release.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
            var (chunks, sha) = FastCdc.Split(file);
            var entry = new Dictionary<string, object> { ["path"] = path, ["size"] = chunks.FileSize, ["sha256"] = sha };
            var old = previous == null ? "" : Path.Combine(previous, path.Replace('/', Path.DirectorySeparatorChar));
            if (chunks.FileSize >= FastCdc.MinFileSize && File.Exists(old))
            {
                var (oldChunks, oldSha) = FastCdc.Split(old);
                if (oldSha != sha)
                {
                    var stem = Path.Combine(_work, files.Count.ToString());
                    chunks.Save(stem + ".cdc");
                    ChunkPatch.Write(file, chunks, oldChunks, stem + ".patch");
                    entry["patchFrom"] = oldSha;
                    entry["patchSize"] = new FileInfo(stem + ".patch").Length;
                    _routes["/files/" + path + ".cdc"] = stem + ".cdc";
                    _routes["/files/" + path + ".patch"] = stem + ".patch";
                }
            }
            _routes["/files/" + path] = file;
            files.Add(entry);
            var written = File.GetLastWriteTimeUtc(file);
            if (written > built) built = written;
        }
        _manifest = JsonSerializer.SerializeToUtf8Bytes(new { built = new DateTimeOffset(built), files });
        foreach (var language in new[] { "en", "ru" })
        {
            var text = notes == null ? "" : Path.Combine(notes, language + ".md");
            if (File.Exists(text)) _routes["/launcher/notes/" + language + ".md"] = text;
        }
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add($"http://localhost:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.GetContext();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return; // stopped
            }
            var response = context.Response;
            var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            try
            {
                if (context.Request.HttpMethod != "GET")
                {
                    response.StatusCode = 404;
                }
                else if (path == "/manifest.json")
                {
                    response.ContentType = "application/json";
                    response.ContentLength64 = _manifest.Length;
                    response.OutputStream.Write(_manifest, 0, _manifest.Length);
                }
                else if (_routes.TryGetValue(path, out var file))
                {
                    response.ContentType = file.EndsWith(".md") ? "text/markdown; charset=utf-8" : "application/octet-stream";
                    using var source = File.OpenRead(file);
                    response.ContentLength64 = source.Length;
                    source.CopyTo(response.OutputStream);
                }
                else
                {
                    response.StatusCode = 404;
                }
                response.Close();
            }
            catch (Exception ex) when (ex is IOException or HttpListenerException)
            {
                Console.Error.WriteLine($"GET {path}: {ex.Message}"); // the client went away
                response.Abort();
            }
        }
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(_work, true);
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        var options = args.Where(a => a.StartsWith("--") && a.IndexOf('=') > 2)
            .ToDictionary(a => a.Substring(2, a.IndexOf('=') - 2), a => a.Substring(a.IndexOf('=') + 1));
        if (!options.TryGetValue("release", out var release))
        {
            Console.Error.WriteLine("usage: UpdateServer --release=DIR [--previous=DIR] [--notes=DIR] [--port=8080]");
            Environment.Exit(2);
        }
        var port = options.TryGetValue("port", out var number) ? int.Parse(number) : 8080;
        using var server = new Server(Path.GetFullPath(release).TrimEnd(Path.DirectorySeparatorChar),
            options.TryGetValue("previous", out var previous) ? previous : null,
            options.TryGetValue("notes", out var notes) ? notes : null, port);
        server.Start();
        Console.WriteLine($"Serving {release} on http://127.0.0.1:{port}/ until stopped");
        Thread.Sleep(Timeout.Infinite);
    }
}
