using System.Net;
using System.Net.Sockets;
using CrimeAndPunishmentLauncher.Cdc;
using UpdateServer;
using Xunit;

// LaunchOptions and L are process-wide: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrimeAndPunishmentLauncher.Tests;

/// GameUpdater against the update-server stand-in on 127.0.0.1.
public sealed class GameUpdaterTests : IDisposable
{
    private static readonly IProgress<UpdateProgress> NoProgress = new Progress<UpdateProgress>();
    private readonly string _root = Path.Combine(Path.GetTempPath(), "gu4-tests-" + Guid.NewGuid().ToString("N"));
    private readonly List<Server> _servers = [];

    [Fact]
    public async Task Install_brings_an_empty_folder_up_to_date()
    {
        var release = Folder("release");
        File.WriteAllText(Path.Combine(release, "MelleNo.exe"), "game");
        File.WriteAllText(Path.Combine(Folder("release", "Data"), "level 1.dat"), "level");
        Serve(release);
        var game = Folder("game");
        var updater = new GameUpdater();

        var before = await updater.CheckAsync(game, NoProgress, default);
        Assert.Equal((2, 2, 9L), (before.Total, before.ToDownload, before.DownloadBytes));
        Assert.NotNull(before.Built);
        var result = await updater.UpdateAsync(game, NoProgress, default);
        Assert.Equal((2, 2, 0), (result.Total, result.Downloaded, result.Removed));
        Assert.Equal("level", File.ReadAllText(Path.Combine(game, "Data", "level 1.dat")));
        Assert.Equal(0, (await updater.CheckAsync(game, NoProgress, default)).ToDownload);

        // Same size, other content: still to download.
        File.WriteAllText(GameUpdater.GameExePath(game), "gamf");
        Assert.Equal(1, (await updater.CheckAsync(game, NoProgress, default)).ToDownload);
    }

    [Fact]
    public async Task Update_patches_a_changed_big_file_and_removes_only_dropped_files()
    {
        var previous = Folder("v1");
        var data = new byte[FastCdc.MinFileSize + 12345];
        new Random(4).NextBytes(data);
        File.WriteAllBytes(Path.Combine(previous, "game.pak"), data);
        File.WriteAllText(Path.Combine(previous, "old.dat"), "dropped");
        Serve(previous);
        var game = Folder("game");
        await new GameUpdater().UpdateAsync(game, NoProgress, default);
        File.WriteAllText(Path.Combine(game, "saves.dat"), "the player's");

        var release = Folder("v2");
        data[4_000_000] ^= 0xFF;
        File.WriteAllBytes(Path.Combine(release, "game.pak"), data);
        Serve(release, previous);
        var updater = new GameUpdater();
        var check = await updater.CheckAsync(game, NoProgress, default);
        var result = await updater.UpdateAsync(game, NoProgress, default);

        Assert.Equal(check.DownloadBytes, result.DownloadedBytes);
        Assert.InRange(result.DownloadedBytes, 1, data.Length / 10);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(game, "game.pak")));
        Assert.Equal(1, result.Removed);
        Assert.False(File.Exists(Path.Combine(game, "old.dat")));
        Assert.True(File.Exists(Path.Combine(game, "saves.dat")));
    }

    [Fact]
    public async Task Failures_are_reported_by_their_kind()
    {
        LaunchOptions.Parse(["--server=http://127.0.0.1:" + FreePort()]);
        var game = Folder("game");
        await Assert.ThrowsAsync<ServerUnavailableException>(() => new GameUpdater().CheckAsync(game, NoProgress, default));

        // A file that is not the one the manifest names is refused and not installed.
        var release = Folder("release");
        File.WriteAllText(Path.Combine(release, "MelleNo.exe"), "game");
        Serve(release);
        File.WriteAllText(Path.Combine(release, "MelleNo.exe"), "evil");
        await Assert.ThrowsAsync<InvalidDataException>(() => new GameUpdater().UpdateAsync(game, NoProgress, default));
        Assert.Empty(Directory.GetFiles(game));
    }

    [Fact]
    public async Task Notes_from_the_server_are_cached_and_a_missing_file_gives_null()
    {
        var notes = Folder("notes");
        File.WriteAllText(Path.Combine(notes, "en.md"), "## Build | 2026-12-01\n- Новое");
        Serve(Folder("release"), notes: notes);

        var text = await ReleaseNotes.FetchAsync("en", default);
        Assert.Equal("## Build | 2026-12-01\n- Новое", text);
        Assert.Equal(text, ReleaseNotes.LoadLocal("en"));
        Assert.Null(await ReleaseNotes.FetchAsync("ru", default));
    }

    [Fact]
    public void A_patch_rebuilds_the_new_file_and_a_wrong_sha256_is_refused()
    {
        var dir = Folder("cdc");
        var old = new byte[2 * 1024 * 1024];
        new Random(7).NextBytes(old);
        var changed = old.Take(1_000_000).Concat(new byte[333]).Concat(old.Skip(1_000_000)).ToArray();
        string At(string name) => Path.Combine(dir, name);
        File.WriteAllBytes(At("old"), old);
        File.WriteAllBytes(At("new"), changed);
        var (oldList, _) = FastCdc.Split(At("old"));
        var (newList, newSha) = FastCdc.Split(At("new"));
        newList.Save(At("new.cdc"));

        var bytes = ChunkPatch.Write(At("new"), newList, oldList, At("new.patch"));
        Assert.InRange(bytes, 333, changed.Length / 2);
        var loaded = ChunkList.Load(At("new.cdc"));
        Assert.Throws<InvalidDataException>(() =>
            ChunkPatch.Apply(At("old"), oldList, At("new.patch"), loaded, At("out"), new string('0', 64)));
        Assert.False(File.Exists(At("out")));
        ChunkPatch.Apply(At("old"), oldList, At("new.patch"), loaded, At("out"), newSha);
        Assert.Equal(changed, File.ReadAllBytes(At("out")));
    }

    private string Folder(params string[] names)
    {
        var path = Path.Combine([_root, .. names]);
        Directory.CreateDirectory(path);
        return path;
    }

    private void Serve(string release, string? previous = null, string? notes = null)
    {
        var port = FreePort();
        var server = new Server(release, previous, notes, port);
        _servers.Add(server);
        server.Start();
        LaunchOptions.Parse([$"--server=http://127.0.0.1:{port}", "--data-dir=" + Folder("data")]);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _servers.ForEach(server => server.Dispose());
        Directory.Delete(_root, true);
    }
}
