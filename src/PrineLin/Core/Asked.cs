namespace PrineLin.Core;

/// <summary>A question of the engine, from its <c>ask {json}</c> line.</summary>
public sealed class Asked
{
    public string Title { get; init; } = "";
    public string Hint { get; init; } = "";
    public string Label { get; init; } = "";
    public bool Secret { get; init; }
    public string Ok { get; init; } = "";
}
