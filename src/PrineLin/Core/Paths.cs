using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace PrineLin.Core;

/// <summary>Where the project lives and where its folders are.</summary>
public static class Paths
{
    /// <summary>
    /// Evaluated once on first use; every folder below is built from it, so it stays fixed for the
    /// life of the process.
    /// </summary>
    public static string Root { get; } = FindRoot();

    /// <summary>whether we run from App\ under the project root</summary>
    public static bool Released { get; } = string.Equals(
        Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\'),
        Path.Combine(Root, "App"), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks up from the executable to the first folder holding system_core\cli.py; failing that it
    /// falls back to the executable's parent, or the executable folder itself at a drive root.
    /// </summary>
    private static string FindRoot()
    {
        var exe = new DirectoryInfo(AppContext.BaseDirectory);
        for (var dir = exe; dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "system_core", "cli.py")))
                return dir.FullName;
        return exe.Parent?.FullName ?? exe.FullName;
    }

    public static string Config => Path.Combine(Root, "config");

    public static string ProjectConfig => Config;

    public static string Door => Path.Combine(Root, DoorName);
    public static string DoorName => "ocr_cli.cmd";
    public static string DoorScript => Path.Combine(Root, "system_core", "cli.py");

    /// <summary>A folder of this process under <see cref="Runtime"/>, created on demand.</summary>
    public static string Session
    {
        get
        {
            // The process id in the name is what lets DropDeadSessions tell whose folder it is.
            var dir = Path.Combine(Runtime, "window-" + Environment.ProcessId);
            // Creating on every read means a folder removed by DropSession comes back the next
            // time Session is read.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Removes the folder of this process together with everything written in it.</summary>
    public static void DropSession()
    {
        // Failures are swallowed: a file still open elsewhere must not stop the window from
        // closing.
        try { Directory.Delete(Path.Combine(Runtime, "window-" + Environment.ProcessId), true); } catch { }
    }

    /// <summary>On start the folder may also hold the remains of a window whose owner did not get around to its clean-up (TerminateProcess, power cut).</summary>
    public static void DropDeadSessions()
    {
        try
        {
            if (!Directory.Exists(Runtime)) return;
            using var self = Process.GetCurrentProcess();
            foreach (var dir in Directory.GetDirectories(Runtime, "window-*"))
            {
                // Folders whose suffix is not a number, and this process's own folder, are never
                // touched.
                if (!int.TryParse(Path.GetFileName(dir)["window-".Length..], out var pid) || pid == Environment.ProcessId)
                    continue;
                bool alive;
                try
                {
                    // the pid may have gone to another process: only one of our own name counts as alive
                    using var p = Process.GetProcessById(pid);
                    alive = string.Equals(p.ProcessName, self.ProcessName, StringComparison.OrdinalIgnoreCase);
                }
                catch (ArgumentException) { alive = false; }
                catch { alive = true; }
                if (!alive) try { Directory.Delete(dir, true); } catch { }
            }
        }
        catch { }
    }

    public static string ProgramLogs => Path.Combine(Root, "logs");

    /// <summary>The PowerShell shipped in App\, otherwise Windows PowerShell of the system.</summary>
    public static string PowerShell
    {
        get
        {
            var mine = Path.Combine(Root, "App", "BriterelPs.exe");
            return File.Exists(mine) ? mine : Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        }
    }

    public static string Short(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // The trailing separator keeps a sibling such as "Root2" from matching as a prefix of
            // Root.
            var root = Root.TrimEnd('\\') + "\\";
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full[root.Length..] : full;
        }
        catch
        {
            return path;
        }
    }

    /// <summary>Project version, to put in the title: from config/version.json, <c>null</c> — if unavailable or nothing sensible was read.</summary>
    public static string? Version
    {
        get
        {
            try
            {
                var m = Regex.Match(File.ReadAllText(Path.Combine(Config, "version.json")), "\"version\"\\s*:\\s*\"([^\"]+)\"");
                var v = m.Success ? m.Groups[1].Value : "";
                // Only a dotted three-part number with an optional -suffix or +suffix is accepted;
                // for example "1.4.0-rc1" passes and "1.4" gives null.
                return Regex.IsMatch(v, @"^\d+\.\d+\.\d+(?:[-+][0-9A-Za-z.-]+)?$") ? v : null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>Absolute path: a relative one is taken against the project root; empty stays empty.</summary>
    public static string Full(string path)
    {
        // Surrounding quotes are dropped, as when a path is pasted from Explorer's "Copy as path".
        var p = path.Trim().Trim('"');
        if (p.Length == 0) return "";
        try
        {
            return Path.GetFullPath(Path.IsPathRooted(p) ? p : Path.Combine(Root, p));
        }
        catch
        {
            return p;
        }
    }

    /// <summary>Runtime: in a release under the project root, otherwise beside the executable.</summary>
    public static string Runtime => Released ? Path.Combine(Root, "._runtime") : Path.Combine(AppContext.BaseDirectory, "._runtime");

    /// <summary>The log folder: in a release under the project root, otherwise beside the executable.</summary>
    public static string Logs => Released ? Path.Combine(Root, "logs") : Path.Combine(AppContext.BaseDirectory, "logs");

    /// <summary>Python of the project's runtime folder; empty when there is none.</summary>
    public static string Python
    {
        get
        {
            // Two layouts are tried in this order, so runtime\python.exe wins when both exist.
            foreach (var layout in new[] { "runtime\\python.exe", "runtime\\python\\python.exe" })
            {
                var full = Path.Combine(Root, layout);
                if (File.Exists(full)) return full;
            }
            return "";
        }
    }
}
