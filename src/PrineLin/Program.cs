/*
 * Parses the command line, then either runs a headless self-test or starts the desktop app. The
 * normal start claims the single window and exits with 0 if that fails. It then calls
 * Paths.DropDeadSessions, applies the saved language and sets the Windows taskbar app ID; the last
 * two may fail silently. Finally it runs Avalonia and returns the lifetime's exit code, or 1 after
 * Guard.StartFailed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Logging;
using System;

namespace PrineLin;

internal class Program
{
    /// <summary>
    /// Read once; only the exact value 1 turns it on.
    /// </summary>
    public static bool Walk { get; } = Environment.GetEnvironmentVariable("BRITEREL_WALK") == "1";

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [STAThread]
    public static int Main(string[] args)
    {
        bool selfTest = false;
        // Flags compare case-insensitively; --to consumes the next argument as the report file,
        // trimmed of spaces and quotes, and is ignored when it is the last argument.
        for (int i = 0; i < args.Length; i++)
        if (Is(args[i], "--self-test"))
            selfTest = true;
        else if (Is(args[i], "--to") && i + 1 < args.Length)
            Core.SelfTest.ReportFile = args[++i].Trim().Trim('"');
        else if (Is(args[i], "--just-built"))
            Core.SelfTest.JustBuilt = true;

        if (selfTest) return SelfTest();

        if (!Core.OneWindow.Claim("PrineLin")) return 0;

        Core.Paths.DropDeadSessions();

        try
        {
            Core.Lang.Set(Core.Settings.Load().LanguageInUse);
        }
        catch
        {
        }

        // shell32 exists only on Windows; elsewhere the call throws and the exception is ignored.
        try { SetCurrentProcessExplicitAppUserModelID("Briterel.GetTools"); }
        catch { }

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            return Environment.ExitCode;
        }
        catch (Exception ex)
        {
            Core.Guard.StartFailed(ex);
            return 1;
        }
    }

    private static bool Is(string arg, string word)
    {
        return string.Equals(arg, word, StringComparison.OrdinalIgnoreCase);
    }

    private static int SelfTest()
    {
        try
        {
            BuildAvaloniaApp().SetupWithoutStarting();
            new MainWindow();
            // Builds the window to exercise its constructor, then returns 0 when the self-test
            // passes and 2 when it fails or anything throws.
            return Core.SelfTest.Run() ? 0 : 2;
        }
        catch (Exception ex)
        {
            try { Console.Error.WriteLine(ex); }
            catch { }
            return 2;
        }
        finally
        {
            Core.Paths.DropSession();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .ConfigureFonts(fonts => fonts.AddFontCollection(new Avalonia.Media.Fonts.EmbeddedFontCollection(
                new Uri("fonts:JetBrainsMono"),
                new Uri("avares://PrineLin/Assets/Fonts/JetBrainsMono"))))
            .With(new Avalonia.Win32PlatformOptions { OverlayPopups = true })
            .LogToTrace(LogEventLevel.Warning);
}
