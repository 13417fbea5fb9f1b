/*
 * Brings a game folder in line with the update server's manifest.json. CheckAsync and UpdateAsync
 * both fetch the manifest and build the same plan in Compare, which hashes local files and chooses
 * a whole download, a chunk patch or nothing for each file. UpdateAsync then builds each planned
 * file in a side file and swaps it in, and finally RemoveDropped deletes files the previous run
 * listed but this manifest does not. Every request goes through GetAsync, which turns network
 * failures and error statuses into ServerUnavailableException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CrimeAndPunishmentLauncher.Cdc;

namespace CrimeAndPunishmentLauncher;

/// <summary>Client of the update server: compares the game folder with the server's
/// manifest.json and brings the folder in step with it.</summary>
public sealed class GameUpdater
{
    // The paths the last update installed, kept in the game folder: only these are ever removed.
    private const string InstalledListName = "launcher-files.txt";

    /// <summary>
    /// One client serves every request. When the timeout expires it raises
    /// OperationCanceledException while ct is not cancelled, and GetAsync reports that as the
    /// server being unavailable.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Web defaults match property names case-insensitively, so manifest keys in camelCase bind to
    /// the record parameters below.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string ServerUrl => LaunchOptions.Server ?? "http://localhost:8080";

    public static string GameExePath(string folder) => Path.Combine(folder, "MelleNo.exe");

    public static string FormatSize(long bytes)
    {
        // The value is divided by 1024 until it drops below 1024 or reaches the last unit. For
        // example, 5,000,000 bytes gives 4882.8, then about 4.77 under SizeMB. The unit key and
        // value are then passed to L.F.
        string[] units = ["SizeBytes", "SizeKB", "SizeMB", "SizeGB"];
        double value = bytes;
        var unit = 0;
        for (; value >= 1024 && unit < units.Length - 1; unit++)
        {
            value /= 1024;
        }
        return L.F(units[unit], value);
    }

    public async Task<CheckResult> CheckAsync(string folder, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        var manifest = await GetManifestAsync(ct);
        var plan = Compare(folder, manifest, progress, ct);
        // The byte count is what the work will transfer, so patched files count their PatchSize
        // rather than their full size.
        return new CheckResult(manifest.Files.Count, plan.Count, plan.Sum(p => p.Bytes), manifest.Built);
    }

    public async Task<UpdateResult> UpdateAsync(string folder, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        var manifest = await GetManifestAsync(ct);
        var plan = Compare(folder, manifest, progress, ct);
        var total = plan.Sum(p => p.Bytes);
        // done accumulates across all files, so progress is a fraction of the whole plan. A total
        // of 0 reports 0 instead of dividing by zero.
        long done = 0;
        foreach (var item in plan)
        {
            var path = item.File.Path;
            var target = LocalPath(folder, path);
            // New content is built in the .download side file, and the target is replaced only
            // afterwards. A failed or cancelled transfer therefore leaves the old file in place,
            // and a whole download is hash-checked before the swap.
            var temp = target + ".download";
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var message = L.F(item.Patch ? "PhasePatching" : "PhaseDownloading", path);
            progress.Report(new UpdateProgress(message, total > 0 ? (double)done / total : 0));
            void OnBytes(long count)
            {
                done += count;
                progress.Report(new UpdateProgress(message, total > 0 ? (double)done / total : 0));
            }

            if (item.Patch)
            {
                ChunkList newList;
                // A patch needs the server's chunk list for the new version (.cdc) and the .patch
                // file. Apply also receives the local chunk list that Compare kept, the expected
                // SHA-256 and temp as its output.
                using (var cdc = await GetAsync(FileUrl(path) + ".cdc", ct))
                {
                    newList = ChunkList.Load(await cdc.Content.ReadAsStreamAsync());
                }
                var patch = target + ".patch";
                await DownloadAsync(FileUrl(path) + ".patch", patch, OnBytes, ct);
                ChunkPatch.Apply(target, item.Local!, patch, newList, temp, item.File.Sha256);
                File.Delete(patch);
            }
            else if (await DownloadAsync(FileUrl(path), temp, OnBytes, ct) != item.File.Sha256)
            {
                File.Delete(temp);
                throw new InvalidDataException(path + ": the download does not match its SHA-256");
            }
            // File.Move does not overwrite an existing file by default, so the old file is deleted
            // first. Between these two calls the target briefly does not exist.
            File.Delete(target);
            File.Move(temp, target);
        }
        // Removal runs only after every planned file is in place, so an exception earlier leaves
        // the installed list unchanged.
        var removed = RemoveDropped(folder, manifest);
        return new UpdateResult(manifest.Files.Count, plan.Count, total, removed);
    }

    /// <summary>Text at ServerUrl + path; null when the server has none or can't be reached.</summary>
    public static async Task<string?> FetchTextAsync(string path, CancellationToken ct)
    {
        // Only ServerUnavailableException is caught; cancellation through ct still propagates to
        // the caller.
        try
        {
            using var response = await GetAsync(path, ct);
            return await response.Content.ReadAsStringAsync();
        }
        catch (ServerUnavailableException)
        {
            return null;
        }
    }

    // The files that differ from the manifest, with the bytes each of them costs to bring in.
    private static List<Planned> Compare(string folder, Manifest manifest, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        var plan = new List<Planned>();
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var local = new FileInfo(LocalPath(folder, file.Path));
            // A missing file, or one whose length differs, is fetched whole without hashing. The
            // exception is an entry with PatchFrom, where a size difference is expected and the
            // hash decides.
            if (!local.Exists || (local.Length != file.Size && file.PatchFrom == null))
            {
                plan.Add(new Planned(file, false, null, file.Size));
                continue;
            }
            progress.Report(new UpdateProgress(L.F("PhaseChecking", file.Path), 0));
            // Files of at least FastCdc.MinFileSize are split into chunks, which also yields their
            // hash. Smaller files are only hashed, so they can never be patched.
            var (chunks, sha) = local.Length >= FastCdc.MinFileSize
                ? FastCdc.Split(local.FullName, ct: ct)
                : (null, HashFile(local.FullName));
            if (sha == file.Sha256)
            {
                continue;
            }
            // A patch is used only when the local content is exactly the version the server's
            // patch starts from. For example, a file hashing to an older version than PatchFrom is
            // planned at Size bytes, not PatchSize.
            var patch = chunks != null && sha == file.PatchFrom;
            plan.Add(new Planned(file, patch, chunks, patch ? file.PatchSize : file.Size));
        }
        return plan;
    }

    // Deletes what the previous update installed and this manifest no longer lists.
    private static int RemoveDropped(string folder, Manifest manifest)
    {
        var listPath = Path.Combine(folder, InstalledListName);
        var listed = manifest.Files.Select(f => f.Path).ToList();
        var removed = 0;
        if (File.Exists(listPath))
        {
            // Except compares exact strings and yields each entry once, so duplicate lines are
            // handled a single time. Blank lines are skipped by the length check.
            foreach (var path in File.ReadAllLines(listPath).Except(listed))
            {
                var local = LocalPath(folder, path);
                if (path.Length > 0 && File.Exists(local))
                {
                    File.Delete(local);
                    removed++;
                }
            }
        }
        // The list is rewritten even when nothing was removed, so the next run compares against
        // this manifest. On a first run with no list file, nothing is deleted.
        File.WriteAllLines(listPath, listed);
        return removed;
    }

    private static async Task<Manifest> GetManifestAsync(CancellationToken ct)
    {
        using var response = await GetAsync("/manifest.json", ct);
        var text = await response.Content.ReadAsStringAsync();
        try
        {
            // A JSON null body deserializes to null and is turned into an error. Every JSON error
            // is rethrown as InvalidDataException naming manifest.json.
            return JsonSerializer.Deserialize<Manifest>(text, Json) ?? throw new JsonException("empty manifest");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("manifest.json: " + ex.Message, ex);
        }
    }

    // Streams a file to disk and returns its SHA-256.
    private static async Task<string> DownloadAsync(string url, string toFile, Action<long> onBytes, CancellationToken ct)
    {
        using var response = await GetAsync(url, ct);
        using var source = await response.Content.ReadAsStreamAsync();
        // The hash is fed from the same buffers as they are written, so the file is never read
        // back. The result is lowercase hex, the same form HashFile returns, and UpdateAsync
        // compares it as a string with the manifest's Sha256.
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using (var target = File.Create(toFile))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
            {
                await target.WriteAsync(buffer, 0, read, ct);
                sha.AppendData(buffer, 0, read);
                onBytes(read);
            }
        }
        return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
    }

    // A successful answer, or ServerUnavailableException for no answer or any other.
    private static async Task<HttpResponseMessage> GetAsync(string path, CancellationToken ct)
    {
        var url = ServerUrl + path;
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so large files stream through
            // DownloadAsync instead of being buffered whole.
            response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            // When ct itself was cancelled, the cancellation passes through unchanged; only
            // network errors and timeouts become ServerUnavailableException.
            throw new ServerUnavailableException($"GET {url}: {ex.Message}", () => L.T("ServerUnavailable"));
        }
        if (response.IsSuccessStatusCode)
        {
            return response;
        }
        // The caller never receives a failed response, so it is disposed here before throwing.
        response.Dispose();
        throw new ServerUnavailableException($"GET {url}: {(int)response.StatusCode} {response.ReasonPhrase}",
            () => L.T("ServerUnavailable"));
    }

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Each path segment is escaped separately so the slashes stay separators; for example, data/my
    /// file.pak becomes /files/data/my%20file.pak.
    /// </summary>
    private static string FileUrl(string path) => "/files/" + string.Join("/", path.Split('/').Select(Uri.EscapeDataString));

    private static string LocalPath(string folder, string path) =>
        Path.Combine(folder, path.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Bytes is what the item adds to the progress total: PatchSize for a patch, else Size.
    /// </summary>
    private sealed record Planned(ManifestFile File, bool Patch, ChunkList? Local, long Bytes);

    private sealed record Manifest(DateTimeOffset? Built, List<ManifestFile> Files);

    private sealed record ManifestFile(string Path, long Size, string Sha256, string? PatchFrom, long PatchSize);
}
