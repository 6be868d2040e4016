using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PrineLin.Core;

/// <summary>
/// Recent source/destination paths, kept in one file. Notices go through <see cref="Told"/>,
/// which the window wires to its log.
/// Dropdown, <c>▾</c> on the path row: an entry for every run
/// (<see cref="Remember"/>), pin <c>★</c> is toggled from the dropdown
/// (<see cref="SetPinned"/>),
/// "Clear non-★" drops the rest (<see cref="ClearKeepPins"/>). Order: ★ first, then how often, then recency.
/// </summary>
public sealed class PathHistory(string file)
{
    /// <summary>
    /// Normalize trims each list to this many entries after sorting, so low-ranked unpinned entries
    /// drop off first.
    /// </summary>
    public const int Limit = 100;

    /// <summary>Where a notice goes — wired by the window (its log).</summary>
    public static event Action<string>? Told;

    public static string Key(bool source) => source ? "sources" : "targets";

    /// <summary>
    /// Both keys always exist, so data["sources"] and data["targets"] never throw.
    /// </summary>
    private static Dictionary<string, List<HistoryEntry>> Empty() => new()
    {
        ["sources"] = [],
        ["targets"] = []
    };

    /// <summary>
    /// null — file unreadable (writing now would erase the list), or a broken file that could not be set aside;
    /// otherwise a broken file is set aside and the history starts clean.
    /// </summary>
    private Dictionary<string, List<HistoryEntry>>? Load()
    {
        var result = Empty();
        string text;
        try
        {
            if (!File.Exists(file)) return result;
            text = File.ReadAllText(file);
        }
        catch
        {
            // A read failure returns null rather than an empty history, so callers skip saving and
            // the file on disk is left alone.
            return null;
        }

        try
        {
            // old shape: a bare list, read as sources; new shape: { "sources": [...], "targets": [...] }
            if (JsonNode.Parse(text) is JsonArray legacy)
            {
                result["sources"] = Normalize(legacy);
                return result;
            }
            // The text is parsed a second time here; a parse error goes to the catch below like
            // any other bad shape.
            if (JsonNode.Parse(text) is not JsonObject table)
                throw new JsonException("neither a list nor a table");
            // The singular keys are read when the plural ones are absent.
            result["sources"] = Normalize(table["sources"] ?? table["source"]);
            result["targets"] = Normalize(table["targets"] ?? table["target"]);
            return result;
        }
        catch (Exception exception)
        {
            // The timestamp in the name keeps an earlier set-aside copy from being overwritten.
            var aside = $"{file}.broken-{DateTime.Now:yyyyMMdd-HHmmss}";
            // If the broken file cannot be moved, null stops any save from writing over it.
            try { File.Move(file, aside); } catch { return null; }
            Told?.Invoke(Lang.F("[окно] {0} испорчен ({1}); отложен как {2}, история начата с чистого", Path.GetFileName(file), exception.Message, Path.GetFileName(aside)));
            return Empty();
        }
    }

    private void Save(Dictionary<string, List<HistoryEntry>> data)
    {
        var root = new JsonObject();
        foreach (var key in new[] { "sources", "targets" })
        {
            var array = new JsonArray();
            foreach (var entry in data[key])
                array.Add(new JsonObject
                {
                    ["path"] = entry.Path,
                    ["count"] = entry.Count,
                    ["last_used"] = entry.LastUsed,
                    ["pinned"] = entry.Pinned
                });
            root[key] = array;
        }
        // cyrillic as written: \uXXXX is not escaped
        var text = root.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            IndentSize = 2,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var tmp = file + ".tmp";
            // Writing to .tmp and then moving it over the file means a crash mid-write leaves the
            // old file whole.
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            File.Move(tmp, file, true);
        }
        catch (Exception exception)
        {
            Told?.Invoke(Lang.F("[окно] не сохранилось {0}: {1}", Path.GetFileName(file), exception.Message));
        }
    }

    /// <summary>a history element in either shape: a plain path, or an object from the dropdown era.</summary>
    private static HistoryEntry? Coerce(JsonNode item)
    {
        if (item is JsonValue value && value.TryGetValue<string>(out var text))
            return text.Trim().Length > 0 ? new HistoryEntry { Path = text.Trim() } : null;
        if (item is not JsonObject node) return null;
        var path = (node["path"]?.ToString() ?? "").Trim();
        if (path.Length == 0) return null;
        var count = 1;
        // A count that is missing, non-numeric or below 1 becomes 1.
        try { count = Math.Max(1, int.Parse(node["count"]?.ToString() ?? "1")); } catch { }
        // booleans after hand-editing may read as "1", "yes", "on" or "pinned"; anything else is not pinned
        var pinned = (node["pinned"]?.ToString() ?? "").Trim().ToLowerInvariant()
            is "true" or "1" or "yes" or "on" or "pinned";
        return new HistoryEntry { Path = path, Count = count, LastUsed = (node["last_used"]?.ToString() ?? "").Trim(), Pinned = pinned };
    }

    /// <summary>one list: paths without duplicates (the notation is not its own record), counters and dates summed.</summary>
    private static List<HistoryEntry> Normalize(JsonNode? entries)
    {
        var raw = new List<HistoryEntry>();
        if (entries is JsonArray list)
            foreach (var item in list)
            {
                var entry = Coerce(item);
                if (entry != null) raw.Add(entry);
            }
        return Normalize(raw);
    }

    private static List<HistoryEntry> Normalize(IEnumerable<HistoryEntry> entries)
    {
        var merged = new Dictionary<string, HistoryEntry>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (var entry in entries)
        {
            if (!merged.TryGetValue(entry.Path, out var accumulated))
            {
                merged[entry.Path] = entry;
                order.Add(entry.Path);
                continue;
            }
            accumulated.Count += entry.Count;
            accumulated.Pinned |= entry.Pinned;
            // On a tie in date the later entry's spelling wins, so the most recent casing of a
            // path is kept.
            if (string.CompareOrdinal(entry.LastUsed, accumulated.LastUsed) >= 0) accumulated.Path = entry.Path;
            accumulated.LastUsed = string.CompareOrdinal(entry.LastUsed, accumulated.LastUsed) > 0
                ? entry.LastUsed
                : accumulated.LastUsed;
        }
        // The dates are compared as text, which matches time order because Now writes a
        // fixed-width yyyy-MM-ddTHH:mm:ss.
        return order.Select(path => merged[path])
            .OrderByDescending(entry => entry.Pinned)
            .ThenByDescending(entry => entry.Count)
            .ThenByDescending(entry => entry.LastUsed, StringComparer.Ordinal)
            .Take(Limit)
            .ToList();
    }

    private static string Now => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

    /// <summary>the text of an entry without leading/trailing spaces (so one path doesn't become two entries)</summary>
    private static string Clean(string path) => (path ?? "").Trim();

    /// <summary>
    /// An unreadable file shows as empty here while staying untouched on disk.
    /// </summary>
    public List<HistoryEntry> Entries(bool source) => (Load() ?? Empty())[Key(source)];
    public bool IsPinned(bool source, string path) => Entries(source)
        .Any(entry => entry.Pinned && string.Equals(entry.Path, Clean(path), StringComparison.OrdinalIgnoreCase));

    /// <summary>an empty history gets the current paths, so the user sees them in the dropdown right away</summary>
    public void EnsureInitial(string input, string output)
    {
        var data = Load();
        if (data == null) return;
        // A missing file is written even when nothing was added, so it exists from then on.
        var created = !File.Exists(file);
        // Input and output are added as given, not trimmed like paths in Remember.
        if (data["sources"].Count == 0) { data["sources"].Add(new HistoryEntry { Path = input }); created = true; }
        if (data["targets"].Count == 0) { data["targets"].Add(new HistoryEntry { Path = output }); created = true; }
        if (created) Save(data);
    }

    /// <summary>run start: the counter (and the record date) goes up for the found entry, otherwise a new one.</summary>
    public void Remember(bool source, string path)
    {
        path = Clean(path);
        if (path.Length == 0) return;
        var data = Load();
        if (data == null) return;
        var entries = data[Key(source)];
        var entry = entries.FirstOrDefault(entry => string.Equals(entry.Path, path, StringComparison.OrdinalIgnoreCase));
        // The entry takes the new spelling, so changing only the case updates the stored path.
        if (entry != null) { entry.Path = path; entry.Count += 1; entry.LastUsed = Now; }
        else entries.Add(new HistoryEntry { Path = path, LastUsed = Now });
        data[Key(source)] = Normalize(entries);
        Save(data);
    }

    /// <summary>pin <c>★</c> in the <c>▾</c> dropdown: on/off; an entry absent from the list is created already pinned or unpinned.</summary>
    public void SetPinned(bool source, string path, bool pinned)
    {
        path = Clean(path);
        if (path.Length == 0) return;
        var data = Load();
        if (data == null) return;
        var entries = data[Key(source)];
        var entry = entries.FirstOrDefault(entry => string.Equals(entry.Path, path, StringComparison.OrdinalIgnoreCase));
        // Pinning counts as use: its date is refreshed, which moves it up among entries with equal
        // counts.
        if (entry != null) { entry.Path = path; entry.Pinned = pinned; entry.LastUsed = Now; }
        else entries.Add(new HistoryEntry { Path = path, LastUsed = Now, Pinned = pinned });
        data[Key(source)] = Normalize(entries);
        Save(data);
    }

    /// <summary>
    /// An empty path matches no entry, yet the list is still normalized and saved.
    /// </summary>
    public void Forget(bool source, string path)
    {
        path = Clean(path);
        var data = Load();
        if (data == null) return;
        data[Key(source)] = Normalize(data[Key(source)]
            .Where(entry => !string.Equals(entry.Path, path, StringComparison.OrdinalIgnoreCase)));
        Save(data);
    }

    /// <summary>Dropdown <c>☆ Clear non-★</c>: both lists go down to their pinned entries. Returns how many remained (for the notice).</summary>
    public int ClearKeepPins()
    {
        var data = Load();
        if (data == null) return 0;
        var kept = 0;
        foreach (var key in new[] { "sources", "targets" })
        {
            // The pins are kept with their counts and dates, so their order among themselves stays
            // the same.
            data[key] = Normalize(data[key].Where(entry => entry.Pinned));
            kept += data[key].Count;
        }
        Save(data);
        return kept;
    }
}
