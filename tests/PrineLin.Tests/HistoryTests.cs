/*
 * Drives the history dropdowns of the source and target rows through the window, then tests
 * PathHistory directly on temporary files. The window tests start from the project's
 * path_history.json, and the direct tests use files of their own.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using PrineLin.Core;
using PrineLin.Views;
using static PrineLin.Tests.PageTests;
using static PrineLin.Tests.RunTests;

namespace PrineLin.Tests;

/// <summary>The source and target rows with their history dropdown, and the rules of PathHistory.</summary>
public class HistoryTests
{
    static readonly string File_ = Path.Combine(Paths.Config, "path_history.json");

    /// <summary>The dropdown's rows as (path, pin, forget, choose) after opening it.</summary>
    static List<(string Path, Button Pin, Button Forget, Button Choose)> Rows(MainWindow window, bool source = true)
    {
        // The flyout is shown first so that its content exists before the rows are read.
        var open = window.Find<Button>(source ? "SourceMenu" : "TargetMenu");
        open.Flyout!.ShowAt(open);
        var list = (StackPanel)((Flyout)open.Flyout).Content!;
        // Each row is a DockPanel of three buttons. The one at index 0 forgets the path, index 1
        // pins it, and index 2 chooses it and shows the path as its content.
        return list.Children.OfType<DockPanel>().Select(row => row.Children.Cast<Button>().ToList())
            .Select(buttons => ((string)buttons[2].Content!, buttons[1], buttons[0], buttons[2])).ToList();
    }

    static void RunFrom(MainWindow window, string source)
    {
        window.Find<TextBox>("Source").Text = source;
        Click(Page(window, 1).Find<Button>("Run_export"));
        // The wait ends on either outcome, the success line or a line ending in exit code 2, so
        // the history gets recorded whichever way the run ends.
        Until(() => Log(window).EndsWith("Выгрузить: готово\n") || Log(window).EndsWith("код 2\n"));
        // The log is cleared so that the next RunFrom does not match the previous run's final
        // line.
        window.Find<SelectableTextBlock>("Log").Text = "";
    }

    [AvaloniaFact]
    public void The_first_start_shows_the_default_folders_and_keeps_them()
    {
        var window = Shown();
        Assert.Equal(Paths.Full("input"), window.Find<TextBox>("Source").Text);
        Assert.Equal(Paths.Full("output"), window.Find<TextBox>("Target").Text);
        Assert.Equal([Paths.Full("input")], new PathHistory(File_).Entries(true).Select(entry => entry.Path));
        Assert.Equal([Paths.Full("output")], new PathHistory(File_).Entries(false).Select(entry => entry.Path));
    }

    [AvaloniaFact]
    public void Runs_list_their_sources_the_more_used_first_and_a_pick_fills_the_row()
    {
        var window = Shown();
        RunFrom(window, "elsewhere");
        RunFrom(window, Paths.Full("input"));
        RunFrom(window, Paths.Full("input"));
        var rows = Rows(window);
        // The input folder was used twice and "elsewhere" only once, so the higher count puts
        // input first.
        Assert.Equal([Paths.Full("input"), "elsewhere"], rows.Select(row => row.Path));
        Click(rows[1].Choose);
        Assert.Equal("elsewhere", window.Find<TextBox>("Source").Text);
        // Row 0 is still the input folder, so forgetting it leaves only "elsewhere".
        Click(Rows(window)[0].Forget);
        Assert.Equal(["elsewhere"], Rows(window).Select(row => row.Path));
    }

    [AvaloniaFact]
    public void Clearing_keeps_only_the_pinned_once_confirmed()
    {
        // The argument starts the window with this history: sources a and b, target c.
        var window = Shown("""{"sources": ["a", "b"], "targets": ["c"]}""");
        Click(Rows(window)[1].Pin);
        // Once pinned, b moves to the top even though it comes after a in the file.
        Assert.Equal(["b", "a"], Rows(window).Select(row => row.Path));

        var clear = window.Find<Button>("SourceMenu").Flyout is Flyout flyout ? ((StackPanel)flyout.Content!).Find<Button>("ClearKeepPins") : null;
        Click(clear!);
        var ask = window.OwnedWindows.OfType<AskDialog>().Last();
        Click(ask.Find<Button>("AskCancel"));
        Until(() => !ask.IsVisible);
        // After a cancel, both source entries are still on disk.
        Assert.Equal(2, new PathHistory(File_).Entries(true).Count);

        Click(clear!);
        Click(window.OwnedWindows.OfType<AskDialog>().Last().Find<Button>("AskYes"));
        Until(() => window.OwnedWindows.OfType<Toast>().Any());
        Assert.Equal("В истории осталось: 1", ((TextBlock)((Border)window.OwnedWindows.OfType<Toast>().Last().Content!).Child!).Text);
        // Only the pinned b is left. The unpinned target c is gone as well, because clearing
        // covers both lists.
        Assert.Equal(["b"], Rows(window).Select(row => row.Path));
        Assert.Empty(Rows(window, source: false));
    }

    [AvaloniaFact]
    public void A_broken_history_is_set_aside_and_told_in_the_log()
    {
        // Older broken copies are deleted first so that Single counts only the copy this start
        // makes.
        foreach (var old in Directory.GetFiles(Paths.Config, "path_history.json.broken-*")) File.Delete(old);
        var window = Shown("{ not json");
        Assert.Contains("path_history.json испорчен", Log(window));
        Assert.Single(Directory.GetFiles(Paths.Config, "path_history.json.broken-*"));
        // Once the broken file is set aside, the history begins again with the default input
        // folder.
        Assert.Equal([Paths.Full("input")], new PathHistory(File_).Entries(true).Select(entry => entry.Path));
    }

    static PathHistory With(string text)
    {
        // A name made from a Guid gives every test a history file of its own.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        File.WriteAllText(file, text);
        return new PathHistory(file);
    }

    [Fact]
    public void Old_shapes_are_read_and_duplicates_merged()
    {
        // A bare array is read as sources, and the blank entry is dropped.
        Assert.Equal(["x", "y"], With("""["x", " ", "y"]""").Entries(true).Select(entry => entry.Path));
        // The singular keys "source" and "target" are accepted, and "pinned": "yes" is read as
        // true.
        var singular = With("""{"source": ["s"], "target": [{"path": "t", "pinned": "yes"}]}""");
        Assert.Equal("s", singular.Entries(true).Single().Path);
        Assert.True(singular.Entries(false).Single().Pinned);

        // The two paths differ only in case, so they merge into one entry. The count "x" cannot be
        // read and counts as 1, so 2 + 1 = 3. The merged entry takes the later entry's spelling
        // and its later last_used.
        var merged = With("""{"sources": [{"path": "C:\\A", "count": 2, "last_used": "2026-01-01T00:00:00"}, {"path": "c:\\a", "count": "x", "last_used": "2026-02-01T00:00:00"}]}""").Entries(true);
        Assert.Equal(("c:\\a", 3, "2026-02-01T00:00:00"), (merged.Single().Path, merged.Single().Count, merged.Single().LastUsed));
    }

    [Fact]
    public void Entries_go_pinned_then_by_count_then_by_date_up_to_the_limit()
    {
        var history = With("""
            {"sources": [
              {"path": "old", "count": 5, "last_used": "2026-01-01T00:00:00"},
              {"path": "new", "count": 5, "last_used": "2026-03-01T00:00:00"},
              {"path": "pin", "count": 1, "pinned": true},
              {"path": "more", "count": 9}
            ]}
            """);
        // "pin" comes first despite its count of 1, and "more" comes next with 9. "new" and "old"
        // tie at 5, so the more recent date goes first.
        Assert.Equal(["pin", "more", "new", "old"], history.Entries(true).Select(entry => entry.Path));
        // Remembering Limit + 5 distinct targets still leaves exactly Limit entries.
        for (var i = 0; i < PathHistory.Limit + 5; i++) history.Remember(false, "t" + i);
        Assert.Equal(PathHistory.Limit, history.Entries(false).Count);
    }

    [Fact]
    public void An_unreadable_history_is_left_untouched()
    {
        // A file that is there but gives an error on reading, even to root.
        var history = new PathHistory("/proc/self/mem");
        var told = new List<string>();
        // Told is static, so the handler is removed again right after the calls under test.
        PathHistory.Told += told.Add;
        history.Remember(true, "x");
        history.SetPinned(true, "x", true);
        PathHistory.Told -= told.Add;
        Assert.Empty(history.Entries(true));
        // Nothing could be read, so nothing is cleared and the count is 0.
        Assert.Equal(0, history.ClearKeepPins());
        // Nothing tried to write over it.
        Assert.Empty(told);
    }
}
