using System.Diagnostics;
using System.Text;
using System.Text.Json;
using PrineLin.Core;

namespace PrineLin.ViewModels;

/// <summary>The window's DataContext: runs the engine's door, one run at a time.</summary>
public sealed class MainWindowViewModel
{
    private Process? _engine;

    private static readonly JsonSerializerOptions AskedJson = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>
    /// Runs the launch from the project root. Every line the engine prints goes to <paramref name="line"/>
    /// as it comes; a stdout line <c>ask {json}</c> goes to <paramref name="ask"/>, whose answer is written
    /// to the engine's stdin, and whose null (cancelled) closes it. Returns the exit code.
    /// </summary>
    public async Task<int> RunAsync(Launch launch, Action<string> line, Func<Asked, Task<string?>> ask)
    {
        var start = new ProcessStartInfo(launch.Exe)
        {
            WorkingDirectory = Paths.Root,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var arg in launch.Args) start.ArgumentList.Add(arg);
        using var engine = Process.Start(start) ?? throw new InvalidOperationException(launch.Exe);
        _engine = engine;
        try
        {
            var errors = Pump(engine.StandardError, line);
            while (await engine.StandardOutput.ReadLineAsync() is { } text)
            {
                line(text);
                if (!text.StartsWith("ask ", StringComparison.Ordinal)) continue;
                var answer = await ask(JsonSerializer.Deserialize<Asked>(text[4..], AskedJson) ?? new Asked());
                if (answer == null) engine.StandardInput.Close();
                else
                {
                    await engine.StandardInput.WriteLineAsync(answer);
                    await engine.StandardInput.FlushAsync();
                }
            }
            await errors;
            await engine.WaitForExitAsync();
            return engine.ExitCode;
        }
        finally
        {
            _engine = null;
        }
    }

    private static async Task Pump(StreamReader reader, Action<string> line)
    {
        while (await reader.ReadLineAsync() is { } text) line(text);
    }

    /// <summary>Kills a running engine with its process tree and waits for it.</summary>
    public async Task CleanupServerAsync()
    {
        if (_engine is not { } engine) return;
        try
        {
            engine.Kill(true);
            await engine.WaitForExitAsync();
        }
        catch (InvalidOperationException)
        {
            // It ended on its own meanwhile.
        }
    }
}
