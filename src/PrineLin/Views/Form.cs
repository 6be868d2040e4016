/*
 * Builds the controls for one schema page and keeps them in sync with that page's values, in both
 * directions. Build picks a control for each field kind, and each control registers its refreshers
 * through Watch, which also runs them at once so the control starts out showing the current value.
 * A person's edits reach the values through Edit, but only when no refresh is running. This stops
 * a value set by a refresh from being written back as if someone had typed it. List rows and
 * preset buttons add two extra paths: running one row alone, and presets that set several fields
 * at once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using PrineLin.Core;
using Page = PrineLin.Core.Page;

namespace PrineLin.Views;

/// <summary>
/// The field controls of one page, bound to that page's <see cref="Values"/>: a person's edit goes
/// through <see cref="Values.Set"/>, and a control is refreshed whenever <see cref="Values.Changed"/>
/// names its field, whoever changed it.
/// </summary>
public sealed class Form
{
    public Values Values { get; }
    private readonly Page _page;
    private readonly Action<Node, Field, Option> _runRow;
    /// <summary>
    /// Maps a field id to every refresher that has to run when Changed names that id. One id can
    /// have several entries, for example one per radio button or one per watching toggle.
    /// </summary>
    private readonly Dictionary<string, List<Action>> _refresh = [];
    /// <summary>
    /// Records the outer control of each built field so that InSight can check whether it is
    /// visible.
    /// </summary>
    private readonly Dictionary<string, Control> _shown = [];
    /// <summary>The small buttons that run an operation for one row of a list.</summary>
    public readonly List<Button> RowButtons = [];
    private bool _refreshing;

    public Form(Page page, Values values, Action<Node, Field, Option> runRow)
    {
        _page = page;
        Values = values;
        _runRow = runRow;
        // Changes to fields that this form never watched are ignored.
        values.Changed += id =>
        {
            if (!_refresh.TryGetValue(id, out var refreshers)) return;
            foreach (var refresh in refreshers) Quietly(refresh);
        };
    }

    /// <summary>Whether the person can see the field's control (for <see cref="Values.TooFew"/>).</summary>
    public bool InSight(Field field) => _shown.TryGetValue(field.Id, out var control) && control.IsVisible;

    private static string Shown(Option option) =>
        Lang.Label(option.Label, option.LabelRu) is { Length: > 0 } label ? label : option.Name.Length > 0 ? option.Name : option.Key;

    private void Watch(string id, Action refresh)
    {
        if (!_refresh.TryGetValue(id, out var list)) _refresh[id] = list = [];
        list.Add(refresh);
        // Running the refresher straight away makes a new control show the stored value before
        // anyone touches it.
        Quietly(refresh);
    }

    /// <summary>A refresh sets controls without their change handlers writing back.</summary>
    private void Quietly(Action refresh)
    {
        // The previous flag is saved and restored, not cleared, so a refresh that starts inside
        // another refresh does not end the outer one's quiet state too early.
        var outer = _refreshing;
        _refreshing = true;
        try { refresh(); }
        finally { _refreshing = outer; }
    }

    private void Edit(Field field, string value)
    {
        if (!_refreshing) Values.Set(field, value);
    }

    /// <summary>The control of one field of an operation, with its caption.</summary>
    public Control Build(Node node, Field field)
    {
        var label = Lang.Label(field.Label, field.LabelRu);
        Control control = field.Kind switch
        {
            "number" or "text" => Text(field),
            "checkbox" => Check(field, label),
            "radio" => Radio(field),
            "tabs" => Tabs(field),
            "select" => Select(field),
            "checkboxes" => List(node, field),
            "profile_buttons" or "toggle_buttons" => Presets(field),
            _ => Text(field),
        };
        _shown[field.Id] = control;
        // A check box shows its label as its own content and needs no caption, and a field whose
        // label is empty gets no caption either.
        if (field.Kind == "checkbox" || label.Length == 0) return control;
        var caption = new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 4) }.Ink(TextBlock.ForegroundProperty, "TextMuted");
        return new StackPanel { Margin = new Thickness(0, 0, 0, 10), Children = { caption, control } };
    }

    private Control Text(Field field)
    {
        var box = new TextBox { Name = field.Id };
        box.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) Edit(field, box.Text ?? ""); };
        Watch(field.Id, () => box.Text = Values.Get(field));
        return box;
    }

    private Control Check(Field field, string label)
    {
        var box = new CheckBox { Name = field.Id, Content = label, Margin = new Thickness(0, 0, 0, 10) };
        box.IsCheckedChanged += (_, _) => Edit(field, box.IsChecked == true ? "true" : "false");
        Watch(field.Id, () => box.IsChecked = Values.IsOn(field));
        return box;
    }

    private Control Radio(Field field)
    {
        var panel = new StackPanel { Name = field.Id };
        // Every radio field gets a group name of its own, so buttons from different fields, or
        // from different forms, never uncheck one another.
        var group = Guid.NewGuid().ToString();
        foreach (var option in field.Options)
        {
            var button = new RadioButton { Content = Shown(option), GroupName = group };
            // Only the button that becomes checked writes a value. Unchecking the button chosen
            // before also raises IsCheckedChanged, and that event is ignored.
            button.IsCheckedChanged += (_, _) => { if (button.IsChecked == true) Edit(field, option.Key); };
            Watch(field.Id, () => button.IsChecked = Values.Get(field) == option.Key);
            panel.Children.Add(button);
        }
        return panel;
    }

    /// <summary>An <see cref="EvenRow"/> of toggle buttons, one checked.</summary>
    private Control Tabs(Field field)
    {
        var row = new EvenRow { Name = field.Id, Spacing = 4 };
        foreach (var option in field.Options)
        {
            var button = new ToggleButton { Content = Shown(option), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
            button.Click += (_, _) =>
            {
                Edit(field, option.Key);
                // A ToggleButton flips itself when clicked. Setting it again from the stored value
                // keeps a tab that was already chosen from going unchecked when it is clicked a
                // second time.
                button.IsChecked = Values.Get(field) == option.Key;
            };
            Watch(field.Id, () => button.IsChecked = Values.Get(field) == option.Key);
            row.Children.Add(button);
        }
        return row;
    }

    private Control Select(Field field)
    {
        var box = new ComboBox { Name = field.Id, ItemsSource = field.Options.Select(Shown).ToList(), MinWidth = 200 };
        // A refresh that finds no matching key sets the index to -1, which clears the selection.
        // The guard keeps that cleared state from being written back.
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) Edit(field, field.Options[box.SelectedIndex].Key); };
        // FindIndex returns -1 when the stored value matches no option key, so the box then shows
        // nothing selected.
        Watch(field.Id, () => box.SelectedIndex = field.Options.FindIndex(option => option.Key == Values.Get(field)));
        return box;
    }

    /// <summary>A check box a row, header rows shown as captions, each row with a button that runs the operation for it alone.</summary>
    private Control List(Node node, Field field)
    {
        var panel = new StackPanel { Name = field.Id };
        foreach (var option in field.Options)
        {
            if (option.Header)
            {
                // Header rows are captions only and have no check box and no run button.
                panel.Children.Add(new TextBlock { Text = Shown(option), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 2) });
                continue;
            }
            var box = new CheckBox { Content = Shown(option) };
            box.IsCheckedChanged += (_, _) =>
            {
                var picked = Values.Picked(field);
                if (box.IsChecked == true) picked.Add(option.Key); else picked.Remove(option.Key);
                // The stored list follows the order of the schema's options, not the order of the
                // clicks. With options a, b and c, c picked, and then a ticked, the value becomes
                // a, the separator, and then c. Keys that are not among the options are left out.
                Edit(field, string.Join(Values.ListSeparator, field.Options.Select(each => each.Key).Where(picked.Contains)));
            };
            Watch(field.Id, () => box.IsChecked = Values.Picked(field).Contains(option.Key));
            var run = new Button { Content = "▶", Padding = new Thickness(6, 0), FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(run, Lang.T("Выполнить только для этой строки"));
            run.Click += (_, _) => _runRow(node, field, option);
            // RowButtons is kept public so that code outside the form can get at every per-row run
            // button.
            RowButtons.Add(run);
            panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { run, box } });
        }
        return panel;
    }

    /// <summary>
    /// profile_buttons: a button a preset; toggle_buttons: a toggle button a preset, checked while
    /// the preset is active.
    /// </summary>
    private Control Presets(Field field)
    {
        var row = new EvenRow { Name = field.Id, Spacing = 4 };
        foreach (var preset in field.Presets)
        {
            var label = Lang.Label(preset.Label, preset.LabelRu);
            // A profile button has no state of its own and only applies its preset.
            if (field.Kind == "profile_buttons")
            {
                var button = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
                button.Click += (_, _) => Press(preset);
                row.Children.Add(button);
                continue;
            }
            var toggle = new ToggleButton { Content = label, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
            toggle.Click += (_, _) =>
            {
                Press(preset);
                // The toggle has already flipped itself on the click, so its checked state is
                // worked out again from whether the preset is now active.
                toggle.IsChecked = Core.Presets.IsActive(preset, Values);
            };
            // The toggle refreshes whenever any field the preset looks at changes, whether a
            // person or another preset changed it.
            foreach (var id in Core.Presets.Watched(preset))
                Watch(id, () => toggle.IsChecked = Core.Presets.IsActive(preset, Values));
            row.Children.Add(toggle);
        }
        return row;
    }

    /// <summary>Carried is taken before the press, which clears the lists that depend on the toggles.</summary>
    private void Press(Preset preset)
    {
        // Carried looks at the fields of every operation on the page, not just one operation.
        var carried = Core.Presets.Carried(preset, Values, _page.Operations.SelectMany(node => node.Fields), field => field.Options);
        Core.Presets.Press(preset, Values, field => field.Options);
        // Ids that Values.Find does not resolve to a field are skipped.
        foreach (var (id, keys) in carried)
            if (Values.Find(id) is { } field)
                Core.Presets.Land(Values, field, keys, field.Options);
    }
}
