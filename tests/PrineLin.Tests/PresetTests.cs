/*
 * Tests preset buttons on the window and the Presets rules behind them. The UI tests click buttons
 * in the named button panels of pages 0 and 2 and read the results from checked rows and fields.
 * The two plain Fact tests call Presets.IsActive, Press and Land directly on a Values that has
 * learned hand-built Fields, with J from ValuesTests turning JSON text into preset values.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using PrineLin.Core;
using static PrineLin.Tests.PageTests;
using static PrineLin.Tests.ValuesTests;

namespace PrineLin.Tests;

/// <summary>Preset buttons on the window, and the rules of Presets.</summary>
public class PresetTests
{
    /// <summary>
    /// Returns the text of each checked row in row order. A row's Content must be a string, or the
    /// cast fails.
    /// </summary>
    static List<string> Picked(Control page) =>
        Rows(page, "versions").Where(row => row.IsChecked == true).Select(row => (string)row.Content!).ToList();

    /// <summary>
    /// Takes a child of the named panel by index and casts it to Button. Because ToggleButton
    /// derives from Button, toggle presets come back through the same helper.
    /// </summary>
    static Button Preset(Control page, string row, int index) => (Button)page.Find<Avalonia.Controls.Panel>(row).Children[index];

    [AvaloniaFact]
    public void Profiles_pick_rows_of_a_list()
    {
        var page = Page(new MainWindow(), 2);
        // Each profile replaces the whole selection rather than adding to it: the first button
        // picks two rows, the second leaves one, the third picks a different one, and the fourth
        // picks 8.
        Click(Preset(page, "picks", 0));
        Assert.Equal(["1.15.16 ★", "1.14.2 ★"], Picked(page));
        Click(Preset(page, "picks", 1));
        Assert.Equal(["1.15.16 ★"], Picked(page));
        Click(Preset(page, "picks", 2));
        Assert.Equal(["1.16.4-beta1"], Picked(page));
        Click(Preset(page, "picks", 3));
        Assert.Equal(8, Picked(page).Count);
    }

    [AvaloniaFact]
    public void A_profile_with_values_sets_its_fields()
    {
        var page = Page(new MainWindow(), 0);
        // A single profile click sets both text fields at once, dpi to 150 and title to draft.
        Click(Preset(page, "profile", 1));
        Assert.Equal(("150", "draft"), (page.Find<TextBox>("dpi").Text, page.Find<TextBox>("title").Text));
    }

    [AvaloniaFact]
    public void A_toggle_sets_its_markers_goes_back_and_follows_the_fields()
    {
        var page = Page(new MainWindow(), 2);
        var toggle = (ToggleButton)Preset(page, "kinds", 0);
        var quiet = (ToggleButton)Preset(page, "kinds", 1);
        // The toggle switches portable on, then off again, and shows checked exactly while its
        // fields hold its values, including when the check box is set by hand.
        Click(toggle);
        Assert.True(page.Find<CheckBox>("portable").IsChecked);
        Assert.True(toggle.IsChecked);
        Click(toggle);
        Assert.False(page.Find<CheckBox>("portable").IsChecked);
        Assert.False(toggle.IsChecked);
        page.Find<CheckBox>("portable").IsChecked = true;
        Assert.True(toggle.IsChecked);

        // The quiet toggle needs all of its values: quiet alone leaves it unchecked, and it shows
        // checked only once threads is also 4.
        page.Find<CheckBox>("quiet").IsChecked = true;
        Assert.False(quiet.IsChecked);
        page.Find<TextBox>("threads").Text = "4";
        Assert.True(quiet.IsChecked);
    }

    [AvaloniaFact]
    public void A_toggle_carries_the_picks_to_their_portable_rows_and_back()
    {
        var page = Page(new MainWindow(), 2);
        var toggle = (ToggleButton)Preset(page, "kinds", 0);
        // Row 2 is "1.15.16 ★". Turning the toggle on moves that pick to its portable row "1.15.16
        // zip", and turning it off moves the pick back.
        Rows(page, "versions")[2].IsChecked = true;
        Click(toggle);
        Assert.Equal(["1.15.16 zip"], Picked(page));
        Click(toggle);
        Assert.Equal(["1.15.16 ★"], Picked(page));
    }

    [Fact]
    public void IsActive_compares_arrays_as_sets_and_numbers_as_text()
    {
        var list = new Field { Id = "list", Kind = "checkboxes" };
        var count = new Field { Id = "count", Kind = "number" };
        var values = new Values();
        values.Learn([list, count]);
        // The list value "b\n\na" matches ["a", "b"]: order does not matter and blank entries are
        // skipped. The number "20.0" does not match 20 because numbers are compared as text. Once
        // the preset also carries a Pick of "all", the same values no longer make it active.
        var preset = new Preset { Values = new() { ["list"] = J("""["a", "b"]"""), ["count"] = J("20") } };
        values.Set(list, "b\n\na");
        values.Set(count, "20");
        Assert.True(Presets.IsActive(preset, values));
        values.Set(count, "20.0");
        Assert.False(Presets.IsActive(preset, values));
        Assert.False(Presets.IsActive(new Preset { Pick = new() { ["list"] = "all" }, Values = preset.Values }, values));
    }

    [Fact]
    public void A_toggle_turns_off_only_when_all_its_flags_are_on_and_land_drops_unknown_keys()
    {
        var a = new Field { Id = "a", Kind = "checkbox" };
        var b = new Field { Id = "b", Kind = "checkbox" };
        var values = new Values();
        values.Learn([a, b]);
        var both = new Preset { Toggle = new() { ["a"] = J("true"), ["b"] = J("true") } };
        values.Set(a, "true");
        // a is on and b is off, so not all flags are on and the first press sets both. The second
        // press finds both on and turns both off.
        Presets.Press(both, values, _ => []);
        Assert.Equal(("true", "true"), (values.Get(a), values.Get(b)));
        Presets.Press(both, values, _ => []);
        Assert.Equal(("false", "false"), (values.Get(a), values.Get(b)));

        var list = new Field { Id = "list", Kind = "checkboxes" };
        // Land keeps the keys in the order given ("z" before "y"), not in option order. It drops
        // "gone" because no option has that key, so the result is "z\ny".
        Presets.Land(values, list, ["z", "y", "gone"], [new Option { Key = "y" }, new Option { Key = "z" }, new Option { Key = "h", Header = true }]);
        Assert.Equal("z\ny", values.Get(list));
    }
}
