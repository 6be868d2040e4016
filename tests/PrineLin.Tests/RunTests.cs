/*
 * End-to-end tests of runs. The window's run buttons launch the engine at Paths.Door, and each
 * test watches the Log text block until a finishing line appears. Until pumps the UI dispatcher,
 * Shown resets the path history file and shows a window, and Owned waits for a dialog the window
 * owns. The last tests call MainWindowViewModel.RunAsync directly with /bin/sh to check output
 * lines, questions answered on stdin, exit codes, and a clean-up that ends a whole process tree.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using PrineLin.Core;
using PrineLin.ViewModels;
using PrineLin.Views;
using static PrineLin.Tests.PageTests;

namespace PrineLin.Tests;

/// <summary>Runs through the stand-in engine's door, from the window's run buttons.</summary>
public class RunTests
{
    /// <summary>
    /// Polls done and runs pending dispatcher jobs between 10 ms sleeps, so UI updates posted from
    /// the engine's output are applied while the test waits. After 20 seconds the final assert
    /// fails the test.
    /// </summary>
    internal static void Until(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(20);
        while (!done() && DateTime.Now < end)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    /// <summary>
    /// Gives "" when the log has no text yet, so Contains checks work on a fresh window.
    /// </summary>
    internal static string Log(MainWindow window) => window.Find<SelectableTextBlock>("Log").Text ?? "";

    /// <summary>A shown window, with the history given or none: the rows start at the first entry.</summary>
    internal static MainWindow Shown(string? history = null)
    {
        // Deletes the history file so each window starts from no history, then writes the given
        // history when there is one.
        var file = Path.Combine(Paths.Config, "path_history.json");
        File.Delete(file);
        if (history != null) File.WriteAllText(file, history);
        var window = new MainWindow();
        // The window is shown so that dialogs and toasts can open as windows it owns.
        window.Show();
        return window;
    }

    static T Owned<T>(MainWindow window) where T : Window
    {
        // Waits for at least one owned window of type T and takes the newest, since earlier
        // dialogs may still be listed.
        Until(() => window.OwnedWindows.OfType<T>().Any());
        return window.OwnedWindows.OfType<T>().Last();
    }

    [AvaloniaFact]
    public void A_run_logs_the_command_the_changed_values_and_the_engines_lines()
    {
        var window = Shown();
        var page = Page(window, 0);
        // With row 0 unchecked and row 2 checked, the picks are p2 and p3. The log then holds the
        // "> door recognize" command, the changed values as "  key = value" lines with lists
        // joined by commas, and the engine's own lines. The button is disabled while the run lasts
        // and enabled again at the end.
        Rows(page, "pages")[2].IsChecked = true;
        Rows(page, "pages")[0].IsChecked = false;
        var run = page.Find<Button>("Run_recognize");
        Click(run);
        Assert.False(run.IsEnabled);
        Until(() => Log(window).Contains("Распознать: готово"));
        var log = Log(window);
        Assert.Contains("> " + Paths.Door + " recognize ", log);
        Assert.Contains("  pages = p2,p3", log);
        Assert.Contains("  mode = ocr", log);
        Assert.Contains("pages = [\"p2\", \"p3\"]", log);
        Assert.Contains("file: page-1.txt", log);
        Assert.True(run.IsEnabled);
        Assert.Contains(window.OwnedWindows, owned => owned is Toast);
    }

    [AvaloniaFact]
    public void Too_few_picks_name_the_field_and_nothing_runs()
    {
        var window = Shown();
        // Unchecking row 0 leaves one pick, below the minimum of 2. The dialog names the field,
        // and no "> " command line reaches the log.
        Rows(Page(window, 0), "pages")[0].IsChecked = false;
        Click(Page(window, 0).Find<Button>("Run_recognize"));
        var dialog = Owned<AskDialog>(window);
        Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(), text => text.Inlines?.Text == "Страницы: выберите не меньше 2");
        Assert.DoesNotContain("> ", Log(window));
    }

    [AvaloniaFact]
    public void A_secret_question_takes_the_answer_or_the_cancel()
    {
        var window = Shown();
        var page = Page(window, 0);
        // Turning protect on makes the engine ask a secret question, and the prompt masks the
        // typed text with '•'. The engine reports the answer's length: "secret" has 6 characters.
        page.Find<CheckBox>("protect").IsChecked = true;
        Click(page.Find<Button>("Run_recognize"));
        var prompt = Owned<PromptDialog>(window);
        var box = prompt.Find<TextBox>("PromptBox");
        Assert.Equal('•', box.PasswordChar);
        box.Text = "secret";
        Click(prompt.Find<Button>("PromptOk"));
        Until(() => Log(window).Contains("Распознать: готово"));
        Assert.Contains("password: 6 characters", Log(window));

        Click(page.Find<Button>("Run_recognize"));
        // Waits for a prompt other than the first one, because the earlier dialog can still be
        // among the owned windows. Cancelling ends the run with code 3.
        Until(() => window.OwnedWindows.OfType<PromptDialog>().Any(dialog => dialog != prompt));
        Click(window.OwnedWindows.OfType<PromptDialog>().Last().Find<Button>("PromptCancel"));
        Until(() => Log(window).Contains("Распознать: ошибка, код 3"));
        Assert.Contains("cancelled", Log(window));
    }

    [AvaloniaFact]
    public void A_row_runs_alone()
    {
        var window = Shown();
        // Each row has a "▶" button. Clicking the third runs only p3, so both the logged value and
        // the engine's list hold that single row.
        var rows = Page(window, 0).Find<StackPanel>("pages").GetLogicalDescendants().OfType<Button>().Where(button => button.Content is "▶").ToList();
        Click(rows[2]);
        Until(() => Log(window).Contains("Распознать: готово"));
        Assert.Contains("  pages = p3", Log(window));
        Assert.Contains("pages = [\"p3\"]", Log(window));
    }

    [AvaloniaFact]
    public void A_missing_source_fails_with_the_engines_error()
    {
        var window = Shown();
        // Source is a window-level box, not a page field. The export fails with code 2, and the
        // engine reports the path expanded by Paths.Full.
        window.Find<TextBox>("Source").Text = "no such folder";
        Click(Page(window, 1).Find<Button>("Run_export"));
        Until(() => Log(window).Contains("Выгрузить: ошибка, код 2"));
        Assert.Contains("error: no source folder: " + Paths.Full("no such folder"), Log(window));
    }

    [AvaloniaFact]
    public void The_shutdowns_clean_up_ends_a_waiting_engine()
    {
        var window = Shown();
        var page = Page(window, 0);
        page.Find<CheckBox>("protect").IsChecked = true;
        Click(page.Find<Button>("Run_recognize"));
        Owned<PromptDialog>(window);
        // The engine waits for the answer: its command line names this window's session folder.
        var engines = System.Diagnostics.Process.GetProcesses().Where(process =>
        {
            try { return File.ReadAllText($"/proc/{process.Id}/cmdline").Contains(Paths.Session); }
            catch { return false; }
        }).ToList();
        Assert.NotEmpty(engines);
        // App does this on shutdown.
        _ = ((MainWindowViewModel)window.DataContext!).CleanupServerAsync();
        Until(() => engines.All(engine => engine.HasExited));
    }

    [Fact]
    public async Task Clean_up_kills_the_engine_with_its_children()
    {
        var model = new MainWindowViewModel();
        var child = new TaskCompletionSource<int>();
        // sh starts sleep in the background, prints its process id and waits. The first output
        // line is parsed as that id, and the question callback answers null.
        var run = model.RunAsync(new Launch { Exe = "/bin/sh", Args = ["-c", "sleep 60 & echo $!; wait"] }, line => child.TrySetResult(int.Parse(line)), _ => Task.FromResult<string?>(null));
        // Holds the sleeping child by id, so the test can check that it ended too and not just the
        // shell.
        using var sleeper = System.Diagnostics.Process.GetProcessById(await child.Task);
        await model.CleanupServerAsync();
        Assert.NotEqual(0, await run);
        // Left alone, the child would sleep for 60 seconds, so exiting within 5 seconds shows the
        // clean-up killed it.
        Assert.True(sleeper.WaitForExit(5000));
    }

    [Fact]
    public void Launch_quotes_empty_and_spaced_arguments()
    {
        // Launch.Of writes the JSON text "{}" to go.json in the session folder and passes that
        // path as the second argument. In CommandLine, the empty argument appears as "" and the
        // spaced one is quoted, and Shown shortens the file path with Paths.Short.
        var launch = Launch.Of("go", "{}", "", "/a b");
        Assert.Null(launch.Input);
        Assert.Equal([Paths.Door], [launch.Exe]);
        Assert.Equal(["go", Path.Combine(Paths.Session, "go.json"), "", "/a b"], launch.Args);
        Assert.Equal($"{Paths.Door} go {Path.Combine(Paths.Session, "go.json")} \"\" \"/a b\"", launch.CommandLine);
        Assert.EndsWith($" go {Paths.Short(launch.Args[1])} \"\" \"/a b\"", launch.Shown);
        Assert.Equal("{}", File.ReadAllText(launch.Args[1]));
    }

    [Fact]
    public async Task Ask_lines_become_questions_and_the_answer_reaches_stdin()
    {
        var launch = new Launch
        {
            Exe = "/bin/sh",
            Args = ["-c", "echo 'ask {\"title\": \"T\", \"secret\": true, \"ok\": \"Go\"}'; read answer; echo \"got $answer\" >&2; exit 4"],
        };
        var lines = new List<string>();
        Asked? asked = null;
        // The line callback may run off the test thread, hence the lock. The check shows that
        // stderr lines also reach it, and the missing hint comes back as "".
        var code = await new MainWindowViewModel().RunAsync(launch, line => { lock (lines) lines.Add(line); }, question => { asked = question; return Task.FromResult<string?>("yes"); });
        Assert.Equal(4, code);
        Assert.Equal(("T", true, "Go", ""), (asked!.Title, asked.Secret, asked.Ok, asked.Hint));
        Assert.Contains("got yes", lines);
    }
}
