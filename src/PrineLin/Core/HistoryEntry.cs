namespace PrineLin.Core;

/// <summary>One path of the source or target history.</summary>
public sealed class HistoryEntry
{
    public string Path { get; set; } = "";
    public int Count { get; set; } = 1;
    public string LastUsed { get; set; } = "";
    public bool Pinned { get; set; }
}
