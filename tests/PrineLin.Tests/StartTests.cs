/*
 * Start-up checks that launch separate processes: the window title carries the version, a held
 * OneWindow claim makes a second start give up, SelfTest writes a report that fails on a broken
 * schema, and the bundled PowerShell host runs a command.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using PrineLin.Core;

namespace PrineLin.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void The_window_carries_the_version_and_a_second_one_does_not_start()
    {
        var window = new MainWindow();
        Assert.Equal("PrineLin 1.4.0", window.Title);
        // This process holds the window's name: another start gives up at once, without a display.
        Assert.True(OneWindow.Claim("PrineLin"));
        using var second = Process.Start("dotnet", Path.Combine(AppContext.BaseDirectory, "PrineLin.dll"));
        Assert.True(second.WaitForExit(30_000));
        Assert.Equal(0, second.ExitCode);
    }

    [Fact]
    public void The_self_test_passes_and_fails_on_a_broken_schema()
    {
        var report = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        // The report goes to a unique temp file, and each of the three checks writes one line in
        // order.
        SelfTest.ReportFile = report;
        SelfTest.JustBuilt = true;
        Assert.True(SelfTest.Run());
        Assert.Equal(["ok door", "ok schema", "ok release"], File.ReadAllLines(report));

        var schema = Schema.File;
        var kept = File.ReadAllText(schema);
        try
        {
            // Writes truncated JSON over the schema file; the finally block restores the real
            // text, so later tests still find a valid schema.
            File.WriteAllText(schema, "{ \"sections\": [");
            Assert.False(SelfTest.Run());
            Assert.StartsWith("FAIL schema: ", File.ReadAllLines(report)[1]);
        }
        finally
        {
            File.WriteAllText(schema, kept);
        }
    }

    [Theory]
    [InlineData("1+1", 0, "2")]
    [InlineData("exit 7", 7, "")]
    public void The_PowerShell_host_runs_a_command(string command, int code, string output)
    {
        // "1+1" prints 2 with code 0, and "exit 7" prints nothing with code 7. Output is read to
        // the end before WaitForExit so that a full pipe cannot block the child.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "BriterelPs.dll"), "-NoProfile", "-Command", command })
            start.ArgumentList.Add(arg);
        using var shell = Process.Start(start)!;
        var printed = shell.StandardOutput.ReadToEnd();
        shell.WaitForExit();
        Assert.Equal(code, shell.ExitCode);
        Assert.Equal(output, printed.Trim());
    }
}
