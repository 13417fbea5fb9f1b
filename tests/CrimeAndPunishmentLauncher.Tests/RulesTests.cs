using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;

namespace CrimeAndPunishmentLauncher.Tests;

/// The rules the window rests on: strings, options, settings, release notes.
public sealed class RulesTests
{
    [Fact]
    public void L_normalises_codes_detects_the_language_and_formats_russian_numbers()
    {
        Assert.Equal("ru", L.Normalize(" RU-ru"));
        Assert.Equal("en", L.Normalize("en_US"));
        Assert.Null(L.Normalize("de"));
        LaunchOptions.Parse(["--keyboard-layouts=0409, 0419"]);
        Assert.Equal("ru", L.DetectLanguage());
        LaunchOptions.Parse(["--keyboard-layouts=0409,zz"]);
        Assert.Equal("en", L.DetectLanguage());

        L.SetLanguage("ru");
        try
        {
            Assert.Equal("NoSuchKey", L.T("NoSuchKey"));
            Assert.Equal("Обзор", L.T("Browse"));
            Assert.Equal("1,5 КБ", GameUpdater.FormatSize(1536));
        }
        finally
        {
            L.SetLanguage("en");
        }
        Assert.Equal("1.5 KB", GameUpdater.FormatSize(1536));
    }

    [Fact]
    public void LaunchOptions_ignore_malformed_and_out_of_range_switches()
    {
        LaunchOptions.Parse(["--ui-scale=2", "--server=http://host:1/"]);
        LaunchOptions.Parse(["--ui-scale=9", "--ui-scale=big", "-server=x", "--server", "server=y"]);
        Assert.Equal(2f, LaunchOptions.UiScale);
        Assert.Equal("http://host:1", LaunchOptions.Server);
    }

    [Fact]
    public void Settings_survive_a_save_and_a_broken_or_unreadable_file_gives_the_defaults()
    {
        var dir = Path.Combine(Path.GetTempPath(), "gu4-settings-" + Guid.NewGuid().ToString("N"));
        LaunchOptions.Parse(["--data-dir=" + dir]);
        try
        {
            new LauncherSettings { GameFolder = "/games/gu4", Language = "ru" }.Save();
            var loaded = LauncherSettings.Load();
            Assert.Equal(("/games/gu4", "ru"), (loaded.GameFolder, loaded.Language));

            File.WriteAllText(Path.Combine(dir, "settings.json"), "{broken");
            var defaults = LauncherSettings.Load();
            Assert.Equal(LauncherSettings.DefaultGameFolder, defaults.GameFolder);
            Assert.Null(defaults.Language);

            // A file this user may not read or write: defaults, and a save that is not fatal.
            // Root reads every file, so the file system user is switched for this thread.
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"GameFolder\":\"/games/gu4\"}");
            Process.Start("chmod", "000 " + Path.Combine(dir, "settings.json"))!.WaitForExit();
            setfsuid(65534);
            try
            {
                Assert.Equal(LauncherSettings.DefaultGameFolder, LauncherSettings.Load().GameFolder);
                new LauncherSettings().Save();
            }
            finally
            {
                setfsuid(0);
            }
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [DllImport("libc")]
    private static extern int setfsuid(uint fsuid);

    [Fact]
    public void ReleaseNotes_parse_headers_bullets_and_continued_lines()
    {
        var notes = ReleaseNotes.Parse("Intro\r\n# skipped\n## 0.4 | 2026-12-01\n- one\n  more\n* two\nText\n## Plain\n");

        Assert.Equal(3, notes.Count);
        Assert.Equal("", notes[0].Title);
        Assert.Equal("Intro", notes[0].Lines.Single().Text);
        Assert.Equal("0.4", notes[1].Title);
        Assert.Equal(new DateTime(2026, 12, 1), notes[1].Date);
        Assert.Equal([(true, "one more"), (true, "two"), (false, "Text")], notes[1].Lines.Select(l => (l.Bullet, l.Text)));
        Assert.Equal("Plain", notes[2].Title);
        Assert.Null(notes[2].Date);
    }
}
