using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace CrimeAndPunishmentLauncher;

/// <summary>String lookup for the launcher UI. The table is the embedded Strings.csv —
/// one row per key, one column per language.</summary>
internal static class L
{
	/// <summary>Two-letter codes with a column in the table, in the order of those columns.
	/// The first one is the fallback.</summary>
	public static readonly string[] Languages = ["en", "ru"];

	/// <summary>
	/// Static initializers run in textual order, and LoadTable reads Languages.Length, so this
	/// field must stay below Languages or it would see null.
	/// </summary>
	private static readonly Dictionary<string, string[]> Table = LoadTable();

	// Fixed separators, independent of the system culture.
	private static readonly NumberFormatInfo RuNumbers = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = " " };

	/// <summary>Raised when the language changes, so the UI can retranslate.</summary>
	public static event Action? Changed;

	/// <summary>
	/// Volatile so a read on another thread sees the latest SetLanguage.
	/// </summary>
	private static volatile string _language = "en";

	public static string Language => _language;

	/// <summary>Number formatting to go with the UI language: Russian uses a decimal comma,
	/// everything else the invariant format.</summary>
	public static NumberFormatInfo Numbers
		=> _language == "ru" ? RuNumbers : NumberFormatInfo.InvariantInfo;

	public static void SetLanguage(string language)
	{
		var lang = Normalize(language) ?? "en";
		// Setting the current language again raises no Changed event.
		if (lang == _language) return;
		_language = lang;
		Changed?.Invoke();
	}

	public static string? Normalize(string? language)
	{
		// "en-US" and "en_US" name the language, not the region — only the two letters count.
		var code = language?.Trim().ToLowerInvariant() ?? "";
		var cut = code.IndexOfAny(['-', '_']);
		if (cut > 0) code = code[..cut];
		return Array.IndexOf(Languages, code) >= 0 ? code : null;
	}

	/// <summary>
	/// An unknown key comes back as the key itself. An empty cell falls back to the first column. A
	/// language missing from Languages gives index -1, which is clamped to 0.
	/// </summary>
	public static string T(string key)
		=> !Table.TryGetValue(key, out var cells)
			? key
			: cells[Math.Max(0, Array.IndexOf(Languages, _language))] is { Length: > 0 } text
				? text
				: cells[0];

	public static string F(string key, params object?[] args)
		=> string.Format(Numbers, T(key), args);

	/// <summary>
	/// The low 10 bits of a layout id are the primary language. Any installed layout with primary
	/// language 0x19 selects "ru".
	/// </summary>
	public static string DetectLanguage()
		=> KeyboardLanguages().Any(id => (id & 0x3FF) == 0x19) ? "ru" : "en";

	/// <summary>Ids without the device bits — the language and sub-language are all the table needs.</summary>
	private static List<int> KeyboardLanguages()
	{
		// A test override, as hex layout ids.
		if (LaunchOptions.KeyboardLayouts is { } forced)
			return [.. forced.Split(',', StringSplitOptions.RemoveEmptyEntries)
				.Select(id => int.TryParse(id,
							NumberStyles.HexNumber, null, out var n) ? n & 0xFFFF : 0)];

		// The first call with no buffer returns the count. The list can change before the second
		// call, so only the returned count is used.
		var count = GetKeyboardLayoutList(0, null);
		if (count <= 0) return [];
		var list = new nint[count];
		count = GetKeyboardLayoutList(count, list);
		return [.. list.Take(Math.Max(0, count)).Select(h => (int)(h & 0xFFFF))];
	}

	[DllImport("user32.dll")]
	private static extern int GetKeyboardLayoutList(int nBuff, [Out] nint[]? lpList);

	/// <summary>Reads the embedded Strings.csv, skipping its header row.</summary>
	private static Dictionary<string, string[]> LoadTable()
	{
		var table = new Dictionary<string, string[]>(StringComparer.Ordinal);
		using var stream = typeof(L).Assembly.GetManifestResourceStream("Strings.csv");
		if (stream == null) return table;

		using var reader = new StreamReader(stream, Encoding.UTF8);
		foreach (var row in ParseCsv(reader.ReadToEnd()).Skip(1))
		{
			// Only rows naming a key and at least one translation count.
			if (row.Count < 2 || row[0].Length == 0) continue;
			var cells = new string[Languages.Length];
			for (var i = 0; i < cells.Length; i++)
				cells[i] = i + 1 < row.Count ? row[i + 1] : "";
			// With a duplicate key, the later row wins.
			table[row[0]] = cells;
		}
		return table;
	}

	private static List<List<string>> ParseCsv(string text)
	{
		var rows = new List<List<string>>();
		var row = new List<string>();
		var cell = new StringBuilder();
		var quoted = false;
		for (var i = 0; i < text.Length; i++)
		{
			var ch = text[i];
			if (quoted)
			{
				// Inside quotes, a doubled quote is one literal quote. Commas, newlines and \r
				// stay in the cell.
				if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
				else if (ch == '"') quoted = false;
				else cell.Append(ch);
				continue;
			}
			switch (ch)
			{
				case '"': quoted = true; break;
				case ',': row.Add(cell.ToString()); cell.Clear(); break;
				case '\n':
					row.Add(cell.ToString());
					cell.Clear();
					rows.Add(row);
					row = [];
					break;
				// Dropping \r outside quotes lets CRLF files parse like LF files.
				case '\r': break;
				default: cell.Append(ch); break;
			}
		}
		// Keeps a final row with no trailing newline. A trailing newline adds no empty row.
		if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
		return rows;
	}
}
