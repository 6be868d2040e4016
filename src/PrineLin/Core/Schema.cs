using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrineLin.Core;

/// <summary>config/schema.json: the engine's operations as sections of pages of forms.</summary>
public sealed class Schema
{
    /// <summary>Field ids whose values live in the window store, the same on every page.</summary>
    public List<string> Shared { get; init; } = [];
    public List<Section> Sections { get; init; } = [];

    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static string File => Path.Combine(Paths.ProjectConfig, "schema.json");

    /// <summary>Reads the schema and sets each page's section and each operation's page.</summary>
    public static Schema Load(string? file = null)
    {
        var schema = JsonSerializer.Deserialize<Schema>(System.IO.File.ReadAllText(file ?? File), Json)
            ?? throw new JsonException("the schema is empty");
        foreach (var section in schema.Sections)
            foreach (var page in section.Pages)
            {
                page.Section = section;
                foreach (var node in page.Operations) node.Page = page;
            }
        return schema;
    }

    public IEnumerable<Page> Pages => Sections.SelectMany(section => section.Pages);
}

public sealed class Section
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string LabelRu { get; init; } = "";
    public List<Page> Pages { get; init; } = [];
}

public sealed class Page
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string LabelRu { get; init; } = "";
    /// <summary>Actions sent with every operation of the page, whatever the fields say.</summary>
    public Dictionary<string, JsonElement> Fixed { get; init; } = [];
    public List<Node> Operations { get; init; } = [];
    [JsonIgnore] public Section? Section { get; internal set; }
}

/// <summary>An operation of the engine.</summary>
public sealed class Node
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string LabelRu { get; init; } = "";
    public bool ValidatesFields { get; init; }
    public List<Field> Fields { get; init; } = [];
    [JsonIgnore] public Page? Page { get; internal set; }
}

public sealed class Field
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string LabelRu { get; init; } = "";
    public string Kind { get; init; } = "text";
    [JsonPropertyName("default")] public JsonElement DefaultInUse { get; init; }
    public List<Option> Options { get; init; } = [];
    public List<string> DependsOn { get; init; } = [];
    public int MinSelected { get; init; }
    public List<Preset> Presets { get; init; } = [];
}

public sealed class Option
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string Label { get; init; } = "";
    public string LabelRu { get; init; } = "";
    private readonly JsonElement _value;
    /// <summary>What the engine gets for this option; the key as a JSON string when the schema gives none.</summary>
    public JsonElement Value
    {
        get => _value.ValueKind == JsonValueKind.Undefined ? JsonSerializer.SerializeToElement(Key) : _value;
        init => _value = value;
    }
    public bool Header { get; init; }
    public bool Beta { get; init; }
    public string PortableId { get; init; } = "";
    public string InstallerId { get; init; } = "";
}

public sealed class Preset
{
    public string Label { get; init; } = "";
    public string LabelRu { get; init; } = "";
    /// <summary>Field id to all | latest | latest_stable | golden.</summary>
    public Dictionary<string, string> Pick { get; init; } = [];
    public Dictionary<string, JsonElement> Toggle { get; init; } = [];
    public Dictionary<string, JsonElement> Values { get; init; } = [];
}

public static class FieldKinds
{
    /// <summary>A value as a field holds it: a string's own text, true/false, a number as written.</summary>
    public static string Text(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null or JsonValueKind.Undefined => "",
        _ => value.GetRawText(),
    };
}
