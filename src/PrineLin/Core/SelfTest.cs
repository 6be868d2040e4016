/*
 * Runs the start-up checks behind --self-test and writes their report. Each check is a delegate
 * that returns null on success or a reason on failure, and a local helper turns every result into
 * one report line while keeping an overall pass flag. The checks run in a fixed order: door,
 * schema, release.
 */
using System.IO;
using System.Text.Json;

namespace PrineLin.Core;

/// <summary>
/// <c>--self-test</c>: one report line a check (<c>ok name</c> or <c>FAIL name: why</c>), to
/// <see cref="ReportFile"/> when given, else to stdout.
/// </summary>
public static class SelfTest
{
    public static string? ReportFile { get; set; }
    /// <summary>Run from the build output rather than from App\.</summary>
    public static bool JustBuilt { get; set; }

    /// <summary>True when no check failed.</summary>
    public static bool Run()
    {
        var lines = new List<string>();
        var passed = true;
        // A thrown exception counts as a failure, with its message as the reason. Because of the
        // &=, a single failure anywhere makes Run return false.
        void Check(string name, Func<string?> why)
        {
            string? failure;
            try { failure = why(); }
            catch (Exception ex) { failure = ex.Message; }
            lines.Add(failure == null ? "ok " + name : $"FAIL {name}: {failure}");
            passed &= failure == null;
        }

        Check("door", () =>
        {
            // When Paths.Python is set, the door script is checked; otherwise the door itself is
            // checked.
            var door = Paths.Python.Length > 0 ? Paths.DoorScript : Paths.Door;
            return File.Exists(door) ? null : "missing " + door;
        });
        Check("schema", () =>
        {
            var schema = Schema.Load();
            if (!schema.Pages.Any()) return "no pages";
            var store = new ValueStore(schema.Shared);
            foreach (var page in schema.Pages)
            {
                var values = store.Open(page);
                foreach (var node in page.Operations)
                {
                    // Every operation of every page gets a launch built from the values a fresh
                    // store opens for that page. The launch's third-from-last argument names a
                    // file, which must parse as JSON, so any operation whose values do not
                    // serialise fails the schema check.
                    var launch = Launch.Of(node.Id, values.ForDoor(node), Paths.Full("input"), Paths.Full("output"));
                    using var _ = JsonDocument.Parse(File.ReadAllText(launch.Args[^3]));
                }
            }
            return null;
        });
        // Passes when the program runs as released or when JustBuilt marks a run from the build
        // output.
        Check("release", () => Paths.Released || JustBuilt ? null : "not run from App");

        var report = string.Join(Environment.NewLine, lines) + Environment.NewLine;
        if (string.IsNullOrEmpty(ReportFile)) Console.Out.Write(report);
        else File.WriteAllText(ReportFile, report);
        return passed;
    }
}
