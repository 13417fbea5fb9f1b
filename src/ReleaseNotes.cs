using System.Globalization;
using System.Text;

namespace CrimeAndPunishmentLauncher;

/// Строка внутри блока: пункт списка или продолжение абзаца.
public sealed record ReleaseNoteLine(bool Bullet, string Text);

/// Блок заметок под одной шапкой «## заголовок | yyyy-MM-dd». Строки до
/// первой шапки идут в блок без заголовка.
public sealed record ReleaseNote(string Title, DateTime? Date, List<ReleaseNoteLine> Lines);

/// Заметки о выпуске — свой файл на язык, /launcher/notes/<язык>.md на сервере.
/// Сервер может не отдавать файла — тогда берём то, что уже лежит локально.
static class ReleaseNotes
{
    public static string ServerPath(string language) => "/launcher/notes/" + language + ".md";

    // Последние заметки, полученные с сервера.
    static string CachePath(string language) =>
        Path.Combine(LauncherSettings.SettingsDir, "notes." + language + ".md");

    /// Кэш, если заметки уже приходили с сервера, иначе ресурс, встроенный в сборку;
    /// пустая строка, если нет и его.
    public static string? LoadLocal(string language)
    {
        try
        {
            var cache = CachePath(language);
            if (File.Exists(cache)) return File.ReadAllText(cache, Encoding.UTF8);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // The manifest resource name must match "notes.<language>.md" exactly.
        using var fromBuild = typeof(ReleaseNotes).Assembly.GetManifestResourceStream(
            "notes." + language + ".md");
        // Never returns null, only an empty string.
        if (fromBuild == null) return "";
        using var reader = new StreamReader(fromBuild, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// null — файла для этого языка на сервере нет.
    public static async Task<string?> FetchAsync(string language, CancellationToken ct)
    {
        var text = await GameUpdater.FetchTextAsync(ServerPath(language), ct);
        // The cache is left untouched, so previously received notes stay available.
        if (text == null) return null;
        try
        {
            Directory.CreateDirectory(LauncherSettings.SettingsDir);
            // Written without a BOM. A failed write is ignored and the fetched text is still
            // returned.
            File.WriteAllText(CachePath(language), text, new UTF8Encoding(false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return text;
    }

    /// Разбор упрощённой разметки: «## » открывает блок, «- » и «* » — пункты списка,
    /// строка с отступом продолжает предыдущую, прочие строки с «#» пропускаются.
    public static List<ReleaseNote> Parse(string text)
    {
        var result = new List<ReleaseNote>();
        ReleaseNote? current = null;
        // CR characters are removed, so both CRLF and LF files split into the same lines.
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.TrimEnd();
            var trimmed = line.TrimStart();
            if (trimmed.Length == 0) continue;
            if (trimmed.StartsWith("## ", StringComparison.Ordinal))
            {
                var title = trimmed[3..];
                DateTime? date = null;
                // LastIndexOf lets the title itself contain '|'. An unparsable date leaves Date
                // null, but the text after '|' is still dropped from the title.
                int sep = title.LastIndexOf('|');
                if (sep >= 0)
                {
                    if (DateTime.TryParseExact(title[(sep + 1)..].Trim(), "yyyy-MM-dd",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) date = d;
                    title = title[..sep];
                }
                current = new ReleaseNote(title.Trim(), date, new List<ReleaseNoteLine>());
                result.Add(current);
            }
            else if (trimmed.StartsWith('#')) { }
            else
            {
                // The untitled block exists only if content appears before the first heading.
                current ??= new ReleaseNote("", null, new List<ReleaseNoteLine>());
                // Record equality includes the Lines list instance, so only this block matches and
                // it is added once.
                if (!result.Contains(current)) result.Add(current);
                if (trimmed.StartsWith("- ", StringComparison.Ordinal) ||
                    trimmed.StartsWith("* ", StringComparison.Ordinal))
                {
                    current.Lines.Add(new ReleaseNoteLine(true, trimmed[2..].Trim()));
                }
                else if (line.StartsWith(' ') && current.Lines.Count > 0)
                {
                    var last = current.Lines[^1];
                    current.Lines[^1] = last with { Text = last.Text + " " + trimmed };
                }
                else
                {
                    current.Lines.Add(new ReleaseNoteLine(false, trimmed));
                }
            }
        }
        return result;
    }
}
