/*
 * Builds the main window in code: a strip of system-info badges, a source row and a target row
 * (each a path box with a history dropdown), one tab per schema page, and a log pane at the
 * bottom. Each page becomes a PageView whose Form renders the operations' fields over values
 * opened from the shared ValueStore. Run buttons, and row buttons raised by a Form, go through
 * Run. Run checks minimum selections, records both paths in PathHistory, builds a Launch and
 * awaits the view model, while Running locks every run and row button on all pages. Log can be
 * called from any thread and moves itself onto the UI thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Collections.Generic;
using PrineLin.Core;
using PrineLin.Views;
using PrineLin.ViewModels;
using PrineLin.Controls;
using Page = PrineLin.Core.Page;

namespace PrineLin;

public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _model = new();
    /// <summary>
    /// Assigned in the constructor from the schema's shared part; Build opens each page's values
    /// from it.
    /// </summary>
    private readonly ValueStore _store;
    /// <summary>
    /// Source and target path history, stored as path_history.json in the config folder; the path
    /// boxes, their dropdowns and each run read and write it.
    /// </summary>
    private readonly PathHistory _history = new(System.IO.Path.Combine(Paths.Config, "path_history.json"));
    private readonly TextBox _source = new() { Name = "Source" };
    private readonly TextBox _target = new() { Name = "Target" };
    private readonly WrapPanel _badges = new() { Name = "Badges" };
    /// <summary>
    /// The badge for the drive that holds the target, kept so that ShowTargetBadge can remove it
    /// before adding the next one; null when no drive matched.
    /// </summary>
    private Control? _targetBadge;
    private readonly TabControl _tabs = new() { Name = "Pages" };
    /// <summary>
    /// Every page's view in tab order; Running walks it to lock or unlock buttons on all pages at
    /// once.
    /// </summary>
    private readonly List<PageView> _views = new();
    private readonly LogPage _log = new() { Name = "Log", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4) };
    /// <summary>
    /// Set near the end of the constructor, after Log is already subscribed to PathHistory.Told,
    /// which is why Log reaches it with ?.
    /// </summary>
    private readonly ScrollViewer _logScroll;

    public MainWindow()
    {
        DataContext = _model;
        Title = "PrineLin" + (Paths.Version is { } version ? " " + version : "");
        Width = 1000;
        Height = 760;
        this.Ink(BackgroundProperty, "AppBg").Ink(ForegroundProperty, "TextMain").Ink(FontFamilyProperty, "FontUi");
        FontSize = 13;

        var schema = Schema.Load();
        _store = new ValueStore(schema.Shared);
        // Told is static, so its subscriber list would keep this window reachable; the Closed
        // handler removes the subscription.
        PathHistory.Told += Log;
        Closed += (_, _) =>
        {
            PathHistory.Told -= Log;
            Paths.DropSession();
        };

        // Each box starts at the first entry of its history; with an empty history it falls back
        // to the input or output folder resolved by Paths.Full.
        _source.Text = _history.Entries(true).FirstOrDefault()?.Path ?? Paths.Full("input");
        _target.Text = _history.Entries(false).FirstOrDefault()?.Path ?? Paths.Full("output");
        _history.EnsureInitial(_source.Text, _target.Text);

        var ru = Lang.Ru;
        if (OperatingSystem.IsWindows())
        {
            // They read the registry and the firmware tables, which only Windows has.
            foreach (var badge in new[] { SystemInfo.Windows(ru), SystemInfo.Machine(ru), SystemInfo.Processor(ru) }
                .Concat(SystemInfo.VideoCards(ru)).Append(SystemInfo.Memory(ru)))
                AddBadge(badge);
        }
        AddBadge(SystemInfo.Drive(SystemInfo.SystemDrive, ru, false));
        ShowTargetBadge();
        // Fires on every edit of the target text, so the drive badge follows the path as it is
        // typed.
        _target.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) ShowTargetBadge(); };

        // One tab per page across all sections, in schema order; the view is kept in _views so
        // that Running can reach its buttons.
        foreach (var section in schema.Sections)
            foreach (var page in section.Pages)
            {
                var view = Build(page);
                _views.Add(view);
                _tabs.Items.Add(new TabItem { Header = Lang.Label(page.Label, page.LabelRu), Content = view.Root });
            }

        _log.Ink(FontFamilyProperty, "FontMono");
        _logScroll = new ScrollViewer { Height = 190, Content = _log };
        var top = new StackPanel { Spacing = 6, Margin = new Thickness(10, 8), Children = { _badges, PathRow(true), PathRow(false) } };
        var bottom = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Child = _logScroll }.Ink(Border.BorderBrushProperty, "BorderSoft");
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        // A DockPanel fills the remaining space with its last child, so the tabs must come after
        // the top and bottom strips.
        Content = new DockPanel { Children = { top, bottom, _tabs } };
    }

    /// <summary>A line at the end of the log.</summary>
    private void Log(string line)
    {
        // Lines arrive through RunAsync's log callback and through PathHistory.Told, possibly off
        // the UI thread; such calls are posted to the dispatcher and run Log again there.
        if (!_log.CheckAccess())
        {
            _log.Dispatcher.Post(() => Log(line));
            return;
        }
        // The log text only grows: each line is appended with a newline, and the view then scrolls
        // to the end.
        _log.Text += line + "\n";
        _logScroll?.ScrollToEnd();
    }

    private Control? AddBadge(Badge? badge)
    {
        // SystemInfo may return no badge; then nothing is added and null is returned, which
        // ShowTargetBadge stores to mean that no target badge is shown.
        if (badge == null) return null;
        var text = new TextBlock { Text = badge.Text };
        text.Ink(TextBlock.ForegroundProperty, badge.Warn ? "Warn" : "TextMain");
        var border = new Border { Child = text, Padding = new Thickness(8, 3), Margin = new Thickness(0, 0, 6, 4), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1) }
            .Ink(Border.BackgroundProperty, "PanelBg").Ink(Border.BorderBrushProperty, badge.Warn ? "Warn" : "BorderSoft");
        ToolTip.SetTip(border, badge.Tip);
        _badges.Children.Add(border);
        // The border is returned so that the caller can later remove this exact badge.
        return border;
    }

    /// <summary>The badge of the drive that holds the target; none when it cannot be read.</summary>
    private void ShowTargetBadge()
    {
        // The previous target badge is removed first, so at most one target badge is shown.
        if (_targetBadge != null) _badges.Children.Remove(_targetBadge);
        // An empty path skips the drive lookup. Example on Linux with mounts / and /mnt/data: the
        // target /mnt/data/out starts with both / and /mnt/data/, and the longer name, /mnt/data,
        // wins; a target that is exactly /mnt/data matches through the equality test. Case is
        // ignored in both tests.
        var target = Paths.Full(_target.Text ?? "");
        // The mount (on Windows, the drive) holding the target: the longest drive name it starts with.
        var root = target.Length == 0 ? null : System.IO.DriveInfo.GetDrives().Select(drive => drive.Name)
            .Where(name => target.StartsWith(name.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || string.Equals(target, name, StringComparison.OrdinalIgnoreCase))
            .MaxBy(name => name.Length);
        _targetBadge = root == null ? null : AddBadge(SystemInfo.Drive(root, Lang.Ru, true));
    }

    /// <summary>A text box with its history dropdown.</summary>
    private Control PathRow(bool source)
    {
        var box = source ? _source : _target;
        var list = new StackPanel { Spacing = 2 };
        var flyout = new Flyout { Content = list, Placement = PlacementMode.BottomEdgeAlignedRight };
        var open = new Button { Name = source ? "SourceMenu" : "TargetMenu", Content = "▾", Flyout = flyout, MinWidth = 32, HorizontalContentAlignment = HorizontalAlignment.Center };
        // The list is rebuilt each time the flyout opens, so it shows the history as it is at that
        // moment, including paths recorded by the latest run.
        flyout.Opening += (_, _) => FillHistory(list, box, source, flyout);
        var caption = new TextBlock { Name = source ? "SourceCaption" : "TargetCaption", Text = Lang.T(source ? "Откуда" : "Куда"), Width = 70, VerticalAlignment = VerticalAlignment.Center }
            .Ink(TextBlock.ForegroundProperty, "TextMuted");
        DockPanel.SetDock(caption, Dock.Left);
        DockPanel.SetDock(open, Dock.Right);
        // The caption docks left and the button right; the text box, added last, fills the rest.
        return new DockPanel { Children = { caption, open, box } };
    }

    /// <summary>The dropdown: ★ first; choose, pin or unpin, forget an entry; clear all but the ★.</summary>
    private void FillHistory(StackPanel list, TextBox box, bool source, Flyout flyout)
    {
        // Cleared and rebuilt on each call; pin and forget call this method again, so the open
        // dropdown redraws without closing.
        list.Children.Clear();
        foreach (var entry in _history.Entries(source))
        {
            var choose = new Button { Content = entry.Path, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Background = Brushes.Transparent };
            choose.Click += (_, _) => { box.Text = entry.Path; flyout.Hide(); };
            ToolTip.SetTip(choose, Lang.F("Использован {0} раз, последний {1}", entry.Count, entry.LastUsed));
            var pin = new Button { Content = entry.Pinned ? "★" : "☆", Background = Brushes.Transparent };
            ToolTip.SetTip(pin, Lang.T(entry.Pinned ? "Открепить" : "Закрепить"));
            // entry.Pinned is the value captured when the list was filled; the immediate refill
            // gives the next click a fresh entry.
            pin.Click += (_, _) => { _history.SetPinned(source, entry.Path, !entry.Pinned); FillHistory(list, box, source, flyout); };
            var forget = new Button { Content = "✕", Background = Brushes.Transparent };
            ToolTip.SetTip(forget, Lang.T("Забыть"));
            forget.Click += (_, _) => { _history.Forget(source, entry.Path); FillHistory(list, box, source, flyout); };
            DockPanel.SetDock(pin, Dock.Right);
            DockPanel.SetDock(forget, Dock.Right);
            list.Children.Add(new DockPanel { Children = { forget, pin, choose } });
        }
        var clear = new Button { Name = "ClearKeepPins", Content = Lang.T("☆ Очистить без ★"), Margin = new Thickness(0, 6, 0, 0) };
        // The flyout is hidden before the dialog opens. ClearKeepPins takes no source flag, and
        // the toast shows the count it returns.
        clear.Click += async (_, _) =>
        {
            flyout.Hide();
            if (!await AskDialog.YesNo(this, "Очистить историю", "Убрать из обоих списков все пути без ★?")) return;
            Toast.Show(this, Lang.F("В истории осталось: {0}", _history.ClearKeepPins()));
        };
        list.Children.Add(clear);
    }

    /// <summary>A card an operation with its fields, then a run button an operation and the page's reset.</summary>
    private PageView Build(Page page)
    {
        // Values for this page; the Form and the reset button both work on this same object.
        var values = _store.Open(page);
        // The Form's row callback needs the view, and the view needs the Form, so view is declared
        // first; it is only dereferenced when a row run is clicked, after it has been assigned.
        PageView? view = null;
        var form = new Form(page, values, (node, list, only) => _ = Run(view!, node, list, only));
        var cards = new StackPanel { Spacing = 10, Margin = new Thickness(10) };
        view = new PageView { Page = page, Form = form, Root = new ScrollViewer { Content = cards }, Cards = cards };
        // One card per operation: a heading with the operation's label, then each of its fields as
        // the Form builds them.
        foreach (var node in page.Operations)
        {
            var body = new StackPanel { Children = { new TextBlock { Text = Lang.Label(node.Label, node.LabelRu), FontSize = 15, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 10) } } };
            foreach (var field in node.Fields)
                body.Children.Add(form.Build(node, field));
            cards.Children.Add(new Border { Child = body, Padding = new Thickness(14, 10), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) }
                .Ink(Border.BackgroundProperty, "PanelBg").Ink(Border.BorderBrushProperty, "BorderSoft"));
        }
        // The run buttons and the reset button share one EvenRow band, appended as the last card.
        var bands = new EvenRow { Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };
        foreach (var node in page.Operations)
        {
            var run = new Button { Name = "Run_" + node.Id, Content = Lang.Label(node.Label, node.LabelRu), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
            run.Click += (_, _) => _ = Run(view, node, null, null);
            view.RunButtons.Add(run);
            bands.Children.Add(run);
        }
        // Reset covers every field of every operation on the page; the handler reads
        // view.ResetFields at click time, so a later reassignment changes what is reset.
        view.ResetFields = page.Operations.SelectMany(node => node.Fields).ToList();
        var reset = new Button { Name = "Reset_" + page.Id, Content = Lang.T("Сбросить"), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        reset.Click += (_, _) => values.Reset(view.ResetFields);
        bands.Children.Add(reset);
        view.Bands = bands;
        cards.Children.Add(bands);
        return view;
    }

    /// <summary>
    /// Runs an operation through the engine's door; with <paramref name="list"/> and
    /// <paramref name="only"/>, for that one row of the list alone.
    /// </summary>
    private async Task Run(PageView view, Node node, Field? list, Option? only)
    {
        // Only fields the Form reports as in sight are held to their minimum; the first field
        // short of its minimum stops the run with a message naming that minimum.
        var values = view.Form.Values;
        // A row run sends its list with that one row, so that list's minimum does not hold.
        if (values.TooFew(node, field => field != list && view.Form.InSight(field)) is { } few)
        {
            await AskDialog.Ok(this, "Мало выбрано", Lang.F("{0}: выберите не меньше {1}", Lang.Label(few.Label, few.LabelRu), few.MinSelected));
            return;
        }
        var source = _source.Text ?? "";
        var target = _target.Text ?? "";
        // Both paths are recorded before launching, so they enter the history even if the run
        // fails or throws.
        _history.Remember(true, source);
        _history.Remember(false, target);
        // For a row run, only must be non-null whenever list is; its Key narrows both the actions
        // and the logged changes to that one row.
        var actions = list == null ? values.ForDoor(node) : values.ForDoor(node, list.Id, only!.Key);
        var changed = list == null ? values.ChangedOf(node) : values.ChangedOf(node, list.Id, only!.Key);
        var launch = Launch.Of(node.Id, actions, Paths.Full(source), Paths.Full(target));
        // The launch is logged as its Shown text, followed by one indented id = value line for
        // each changed value.
        Log("> " + launch.Shown);
        foreach (var (id, value) in changed)
            Log($"  {id} = {value}");
        // Locks the run and row buttons; the finally block unlocks them whether the engine call
        // returns or throws.
        Running(true);
        int code;
        try
        {
            code = await _model.RunAsync(launch, Log, asked => PromptDialog.Ask(this, asked));
        }
        catch (Exception ex)
        {
            // An exception from the engine call is logged and treated as exit code -1.
            Log(ex.Message);
            code = -1;
        }
        finally
        {
            Running(false);
        }
        var name = Lang.Label(node.Label, node.LabelRu);
        // Zero means success; any other code, such as 3 or the -1 from an exception, gives the
        // error message with that code, both in the log and as a toast.
        var said = code == 0 ? Lang.F("{0}: готово", name) : Lang.F("{0}: ошибка, код {1}", name, code);
        Log(said);
        Toast.Show(this, said);
    }

    /// <summary>No run starts while the engine runs.</summary>
    private void Running(bool running)
    {
        // Covers buttons on every page, not only the visible one; the reset buttons are never
        // added to RunButtons, so they stay enabled.
        foreach (var view in _views)
            foreach (var button in view.RunButtons.Concat(view.Form.RowButtons))
                button.IsEnabled = !running;
    }

    /// <summary>
    /// Per-page handles that Build fills in: the page, its Form, the scroll root shown in the tab,
    /// the card stack and the button band; Running reads RunButtons and Form.RowButtons.
    /// </summary>
    sealed class PageView
    {
        public required Page Page;
        public required Form Form;
        public required ScrollViewer Root;
        public required StackPanel Cards;
        public bool HasBar;
        public Control Bands = null!;
        public readonly List<Button> RunButtons = new();
        public string BarTitle = "";
        public readonly List<Button> BarButtons = new();
        public List<Field> ResetFields = new();
        public bool Stale = true;
    }
}
