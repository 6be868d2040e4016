using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;

namespace PrineLin.Core;

/// <summary>
/// Mutable user data for schema-backed fields, stored outside immutable schema DTOs.
/// Only the answers whose value is different from their schema default are retained.
/// Reset simply removes those overrides and returns every field to its schema default.
/// </summary>
public sealed class Values
{
    /// <summary>Multiple values are newline separated in the single extraction text field.</summary>
    public const char ListSeparator = '\n';
    /// <summary>
    /// Null only for the window store itself, where every id resolves to this instance.
    /// </summary>
    private readonly Values? _window;
    private readonly HashSet<string> _shared;

    public Values()
    {
        _shared = [];
    }

    /// <summary>
    /// A page store whose shared ids live in the window store.
    /// </summary>
    public Values(Values window, IEnumerable<string> shared)
    {
        _window = window;
        _shared = new(shared);
        // A shared field changed through the window, or through another page, clears this page's
        // dependents and raises this page's Changed.
        window.Changed += id => { if (_shared.Contains(id)) Told(id); };
    }

    private readonly Dictionary<string, string> _held = [];
    private readonly HashSet<string> _touched = [];
    private readonly Dictionary<string, Field> _known = [];
    private readonly Dictionary<string, List<Field>> _dependents = [];
    public event Action<string>? Changed;

    /// <summary>
    /// Shared ids are both held and marked touched in the window, so every page reads and answers
    /// them once.
    /// </summary>
    private Values Home(string id) =>
        _window != null && _shared.Contains(id) ? _window : this;

    /// <summary>Whether a field holds several values or one at a time. Kind never changes.</summary>
    public static bool IsList(Field field) => field.Kind == "checkboxes";

    /// <summary>Remembers fields so a change can be traced to whoever depends on it.</summary>
    public void Learn(IEnumerable<Field> fields)
    {
        foreach (var field in fields)
        {
            // The first registration of an id wins; Learn runs on every Set, Choose and Offer, so
            // re-learning must not add duplicate dependents.
            if (_known.ContainsKey(field.Id)) continue;
            _known[field.Id] = field;
            foreach (var source in field.DependsOn)
            {
                if (!_dependents.TryGetValue(source, out var list))
                    _dependents[source] = list = [];
                list.Add(field);
            }
        }
    }

    public Field? Find(string id) => _known.GetValueOrDefault(id);

    public bool IsTouched(Field field) => Home(field.Id)._touched.Contains(field.Id);

    public static string TextOf(JsonElement value) =>
        value.ValueKind == JsonValueKind.Array
            ? string.Join(ListSeparator, value.EnumerateArray().Select(FieldKinds.Text))
            : FieldKinds.Text(value);

    public static string DefaultOf(Field field)
    {
        var defaultElement = field.DefaultInUse;
        if (IsList(field))
        {
            // A list default that is not an array counts as no picks.
            return defaultElement.ValueKind == JsonValueKind.Array
                ? string.Join(ListSeparator, defaultElement.EnumerateArray().Select(FieldKinds.Text))
                : "";
        }

        if (defaultElement.ValueKind == JsonValueKind.Undefined || defaultElement.ValueKind == JsonValueKind.Null)
        {
            // With no usable default, a choice field starts on its first option, e.g. options [a,
            // b] give "a".
            return field.Kind == "checkbox"
                ? "false"
                : field.Kind is "radio" or "tabs" or "select" && field.Options.Count > 0
                    ? field.Options[0].Key
                    : "";
        }

        return FieldKinds.Text(defaultElement);
    }

    public string Get(Field field) => Home(field.Id)._held.TryGetValue(field.Id, out var held) ? held : DefaultOf(field);
    /// <summary>
    /// Only fields learned by this instance have a known default; any other id without an override
    /// reads as "".
    /// </summary>
    public string Get(string id) =>
        Home(id)._held.TryGetValue(id, out var shown) ? shown
        : _known.TryGetValue(id, out var known) ? DefaultOf(known) : "";
    public bool IsOn(Field field) => Get(field) == "true";
    /// <summary>
    /// Empty lines are dropped and duplicates collapse, so "a\n\na" counts as one pick.
    /// </summary>
    public HashSet<string> Picked(Field field) => Get(field).Split(ListSeparator, StringSplitOptions.RemoveEmptyEntries).ToHashSet();

    public bool IsChanged(Field field) => Get(field) != DefaultOf(field);

    public void Set(Field field, string value)
    {
        Learn([field]);
        Put(field.Id, value, DefaultOf(field), byPerson: true);
    }

    /// <summary>
    /// A person's reply to a question. Whatever they reply, the question counts as answered —
    /// even keeping what was already there — so nothing later lays it down again.
    /// </summary>
    public void Choose(Field field, string value)
    {
        Learn([field]);
        // Marked before Put, because Put returns early when the value is unchanged and the
        // question would otherwise stay unanswered.
        Home(field.Id)._touched.Add(field.Id);
        Put(field.Id, value, DefaultOf(field), byPerson: true);
    }

    /// <summary>
    /// Something other than a person settling this picking — a router disabling a branch, or a
    /// reveal dropping one it contradicts. It changes view only. The question is still outstanding,
    /// so when the picking is switched on again the answer it had already given stands, rather than
    /// the question laying itself down as though it had been decided for good.
    /// </summary>
    public void Offer(Field field, string value)
    {
        Learn([field]);
        // Once a person has answered, offers never replace that answer.
        if (IsTouched(field)) return;
        Put(field.Id, value, DefaultOf(field), byPerson: false);
    }

    public void Fix(string id, string value) =>
        Put(id, value, _known.TryGetValue(id, out var known) ? DefaultOf(known) : null, byPerson: false);

    private void Put(string id, string value, string? fallback, bool byPerson)
    {
        var home = Home(id);
        // An unknown id with no override reads as "", which is not a real value, so it is stored
        // even when equal.
        if (Get(id) == value && (home._held.ContainsKey(id) || _known.ContainsKey(id))) return;
        if (byPerson) home._touched.Add(id);
        // Only values that differ from the default are kept; choosing the default again drops the
        // override.
        if (value == fallback) home._held.Remove(id);
        else home._held[id] = value;
        // Told runs on the owning store so shared changes reach every page through the window's
        // Changed.
        home.Told(id);
    }

    private void Told(string id)
    {
        if (_dependents.TryGetValue(id, out var list))
        {
            foreach (var dependent in list)
            {
                var home = Home(dependent.Id);
                bool overridden = home._held.Remove(dependent.Id);
                bool adopted = home._touched.Remove(dependent.Id);
                if (overridden || adopted)
                {
                    // Raised on the store that holds the dependent, so its own listeners hear it.
                    if (ReferenceEquals(home, this)) Changed?.Invoke(dependent.Id); else home.Changed?.Invoke(dependent.Id);
                }
            }
        }

        // Raised after dependents are cleared, so listeners already read their defaults.
        Changed?.Invoke(id);
    }

    public void Reset(IEnumerable<Field> fields)
    {
        foreach (var field in fields)
        {
            var home = Home(field.Id);
            bool overridden = home._held.Remove(field.Id);
            bool adopted = home._touched.Remove(field.Id);
            // A field already at its default and unanswered raises nothing.
            if (overridden || adopted) home.Told(field.Id);
        }
    }

    /// <summary>
    /// A list that has to hold at least MinSelected — only the ones the person can see, since
    /// one hidden behind the radio not chosen will never have been asked. Null when every list
    /// shown is big enough.
    /// </summary>
    public Field? TooFew(Node node, Func<Field, bool> inSight)
    {
        if (!node.ValidatesFields) return null;
        return node.Fields.FirstOrDefault(field =>
            IsList(field) && field.MinSelected > 0 && inSight(field) && Picked(field).Count < field.MinSelected);
    }

    public string ForDoor(Node node) => ForDoor(node, "", "");

    /// <summary>The actions a node runs with. `list`/`only` sends one checkboxes field with a
    /// single value, while every other field goes out at its schema default unless someone
    /// changed it.</summary>
    public string ForDoor(Node node, string list, string only)
    {
        var data = new JsonObject();
        foreach (var field in node.Fields)
        {
            if (field.Kind is "profile_buttons" or "toggle_buttons") continue;
            // The length check keeps the empty default from matching a field whose id is empty.
            data[field.Id] = field.Id == list && list.Length > 0
                ? new JsonArray(JsonValue.Create(only))
                : Json(field);
        }
        // Fixed entries are written last and replace a field with the same id.
        if (node.Page != null)
            foreach (var (key, element) in node.Page.Fixed)
                data[key] = JsonNode.Parse(element.GetRawText());
        // Indented, with relaxed escaping so non-ASCII text goes out as written.
        return data.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>Native JSON for one field.</summary>
    private JsonNode? Json(Field field)
    {
        // An unchanged field keeps the default's JSON type, e.g. 3 stays a number rather than "3".
        if (!IsChanged(field))
        {
            // Untouched: the schema's default as collected, native type intact; a list default that
            // is not an array counts as no picks and goes out as an empty array below.
            var fallback = field.DefaultInUse;
            if (fallback.ValueKind != JsonValueKind.Undefined && fallback.ValueKind != JsonValueKind.Null
                && (!IsList(field) || fallback.ValueKind == JsonValueKind.Array))
                return JsonNode.Parse(fallback.GetRawText());
        }

        var text = Get(field);
        return field.Kind switch
        {
            "checkbox" => JsonValue.Create(text == "true"),
            "number" => Number(text),
            "checkboxes" => new JsonArray(text.Split(ListSeparator, StringSplitOptions.RemoveEmptyEntries).Select(item => (JsonNode?)JsonValue.Create(item)).ToArray()),
            "radio" or "tabs" or "select" => field.Options.FirstOrDefault(option => option.Key == text) is { } match
                ? JsonNode.Parse(match.Value.GetRawText())
                : JsonValue.Create(text),
            _ => JsonValue.Create(text),
        };
    }

    private static JsonNode? Number(string text)
    {
        // Unparsable or non-finite text (NaN, Infinity, 1e400) is sent as a string, which JSON can hold.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
            return JsonValue.Create(text);
        // Whole numbers below 1e15 go out as integers, e.g. "2.0" becomes 2 and "2.5" stays 2.5.
        return value == Math.Floor(value) && Math.Abs(value) < 1e15 ? JsonValue.Create((long)value) : JsonValue.Create(value);
    }

    /// <summary>Field id to value for the activity log: changed fields only, list items comma-joined.</summary>
    public Dictionary<string, string> ChangedOf(Node node) => ChangedOf(node, "", "");

    public Dictionary<string, string> ChangedOf(Node node, string list, string only)
    {
        var log = new Dictionary<string, string>();
        if (node.Page != null)
            foreach (var (key, element) in node.Page.Fixed)
                log[key] = FieldKinds.Text(element);
        // Fields are written after fixed entries, so a field with the same id replaces it in the
        // log.
        foreach (var field in node.Fields)
        {
            if (field.Kind is "profile_buttons" or "toggle_buttons") continue;
            if (field.Id == list && list.Length > 0)
                log[field.Id] = only;
            else if (IsChanged(field))
                log[field.Id] = Get(field).Replace(ListSeparator, ',');
        }
        return log;
    }
}
