using System.IO;
using System.Text;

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

    /// <summary>
    /// Writes the actions into Session/&lt;operation&gt;.json and builds the door's command line:
    /// Python with the door script when the project has Python, else the door itself.
    /// </summary>
    public static Launch Of(string operation, string actions, string source, string target)
    {
        var file = Path.Combine(Paths.Session, operation + ".json");
        File.WriteAllText(file, actions, new UTF8Encoding(false));
        var python = Paths.Python;
        var exe = python.Length > 0 ? python : Paths.Door;
        List<string> args = python.Length > 0 ? [Paths.DoorScript] : [];
        args.AddRange([operation, file, source, target]);
        return new Launch
        {
            Input = source.Length > 0 ? source : null,
            Exe = exe,
            Args = args,
            CommandLine = Join([exe, .. args]),
            // The operation id is no path; every other part is shown short.
            Shown = Join([Paths.Short(exe), .. args.Select(arg => arg == operation ? arg : Paths.Short(arg))]),
        };
    }

    /// <summary>An argument is quoted when it holds a space or is empty.</summary>
    private static string Join(IEnumerable<string> parts) =>
        string.Join(" ", parts.Select(part => part.Length == 0 || part.Contains(' ') ? $"\"{part}\"" : part));
}
