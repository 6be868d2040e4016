namespace PrineLin.Core;

/// <summary>What to launch: the engine door with its arguments, and the command line as shown.</summary>
public sealed class Launch
{
    public string? Input { get; init; }
    /// <summary>
    /// Exe and Args are what gets run; CommandLine and Shown are text only and are not parsed back.
    /// </summary>
    public string Exe { get; init; } = "";
    public List<string> Args { get; init; } = [];
    public string CommandLine { get; init; } = "";
    public string Shown { get; init; } = "";
}
