using System.Text.Json;
using System.Text.RegularExpressions;

namespace PrineLin.Core;

/// <summary>
/// Preset JSON has three value forms: a <c>pick</c> selector, a <c>toggle</c> pair, and a direct
/// <c>values</c> assignment. All form logic belongs here.
/// </summary>
public static class Presets
{
    /// <summary>
    /// A preset has a state to show only when it toggles or assigns and picks nothing.
    /// </summary>
    public static bool HasState(Preset preset) =>
        preset.Pick.Count == 0 && (preset.Toggle.Count > 0 || preset.Values.Count > 0);

    /// <summary>
    /// Every atom of a state against the live value: an array against the set of lines, anything else
    /// against its text. The text comes through <see cref="FieldKinds.Text"/> on both sides:
    /// a number <c>20</c> in the json and "20" in the field is the same state.
    /// </summary>
    public static bool IsActive(Preset preset, Values values)
    {
        // A pick preset never reports itself as active, even when its selection happens to match.
        if (!HasState(preset)) return false;
        foreach (var (id, marker) in preset.Toggle.Concat(preset.Values))
        {
            var live = values.Get(id);
            if (marker.ValueKind is JsonValueKind.Array)
            {
                var paths = marker.EnumerateArray().Select(FieldKinds.Text).ToHashSet();
                // Order and blank lines are ignored: "a\nb" and "b\n\na" match the array
                // ["a","b"].
                if (paths.SetEquals(live.Split(Values.ListSeparator, StringSplitOptions.RemoveEmptyEntries))) continue;
            }
            else if (live == FieldKinds.Text(marker))
            {
                continue;
            }
            return false;
        }
        return true;
    }

    /// <summary>What to watch on the toggles: which fields this state tags.</summary>
    public static IEnumerable<string> Watched(Preset preset) => preset.Toggle.Keys.Concat(preset.Values.Keys).Distinct();

    /// <summary>
    /// Words that mark a version as not stable (beta/preview/alpha and the like); <c>latest_stable</c> skips them.
    /// </summary>
    static readonly Regex Unstable = new(@"\b(beta|preview|insider|rc|alpha|dev)\d*\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <param name="optionsOf">the option list of a selector field.</param>
    public static void Press(Preset preset, Values values, Func<Field, IEnumerable<Option>> optionsOf)
    {
        // Direct values go first, so a toggle or pick on the same field overrides them.
        foreach (var (id, marker) in preset.Values)
        {
            var field = values.Find(id);
            if (field != null) values.Set(field, Values.TextOf(marker));
        }
        // all toggles on: every one goes back to its default; otherwise every one is set to its marker
        if (preset.Toggle.Count > 0)
        {
            // The all-on test runs before any toggle is written; checking inside the loop would
            // see its own changes.
            var on = preset.Toggle.All(flag => values.Get(flag.Key) == Values.TextOf(flag.Value));
            foreach (var (id, marker) in preset.Toggle)
            {
                var field = values.Find(id);
                // A toggle id that has no field is skipped but still takes part in the all-on test
                // above.
                if (field != null) values.Set(field, on ? Values.DefaultOf(field) : Values.TextOf(marker));
            }
        }
        foreach (var (id, how) in preset.Pick)
        {
            var field = values.Find(id);
            if (field == null) continue;
            // Header rows are separators and are never chosen; "latest" assumes the list comes
            // newest first.
            var options = optionsOf(field).Where(option => !option.Header).ToList();
            IEnumerable<Option> chosen = how switch
            {
                "all" => options,
                "latest" => options.Take(1),
                // channels like v1.16.4-beta1 sort above v1.15.16: skip them, not just take the top row
                "latest_stable" => options.Where(option => !option.Beta && !Unstable.IsMatch(option.Name)).Take(1),
                "golden" => options.Where(option => option.Label.Contains('★') || option.LabelRu.Contains('★')),
                _ => Enumerable.Empty<Option>(),
            };
            // Picks are stored as keys joined by newline, the same form IsActive splits.
            values.Set(field, string.Join(Values.ListSeparator, chosen.Select(option => option.Key)));
        }
    }

    /// <summary>
    /// What a toggle preset carries into each list field that depends on its toggles: a tag of every
    /// picked row — the portable id when pressing turns the toggles on, otherwise the installer id
    /// (the portable one when there is none). Fields without portable ids or without picks are skipped.
    /// </summary>
    public static Dictionary<string, List<string>> Carried(Preset preset, Values values, IEnumerable<Field> fields,
        Func<Field, IEnumerable<Option>> optionsOf)
    {
        var carried = new Dictionary<string, List<string>>();
        if (preset.Toggle.Count == 0) return carried;
        // pressing turns the toggles on when they are not all on yet
        var keepPortable = !preset.Toggle.All(flag => values.Get(flag.Key) == Values.TextOf(flag.Value));
        foreach (var field in fields.Where(field => Values.IsList(field) && field.DependsOn.Any(preset.Toggle.ContainsKey)))
        {
            var options = optionsOf(field).Where(option => !option.Header).ToList();
            if (!options.Any(option => option.PortableId.Length > 0)) continue;
            var picked = values.Picked(field);
            if (picked.Count == 0) continue;
            var tags = new List<string>();
            foreach (var option in options.Where(option => picked.Contains(option.Key)))
            {
                var tag = keepPortable ? option.PortableId
                    : option.InstallerId.Length > 0 ? option.InstallerId : option.PortableId;
                // Two rows with the same tag carry it only once, keeping first-seen order.
                if (tag.Length > 0 && !tags.Contains(tag)) tags.Add(tag);
            }
            carried[field.Id] = tags;
        }
        return carried;
    }

    /// <summary>
    /// Chooses in the field those carried keys that exist among its options (headers excluded).
    /// </summary>
    public static void Land(Values values, Field field, IEnumerable<string> carried, IEnumerable<Option> options)
    {
        var picked = options.Where(option => !option.Header).Select(option => option.Key).ToHashSet();
        // Carried keys missing from the options are dropped; carried order is kept.
        values.Choose(field, string.Join(Values.ListSeparator, carried.Where(picked.Contains)));
    }
}
