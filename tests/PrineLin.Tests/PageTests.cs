/*
 * Headless UI tests that build a MainWindow and check its pages through the logical tree: the tab
 * headers, each field's starting value, fields shared across pages, dependent fields returning to
 * their defaults, and the page's Reset button. Page, Rows and Click are reused by the other test
 * classes through using static. Each test builds its own window, so no field state carries from
 * one test to the next.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;

namespace PrineLin.Tests;

/// <summary>The window's pages: tabs, fields at their defaults, shared and dependent fields, reset.</summary>
public class PageTests
{
    /// <summary>
    /// Reaches a tab's content by position: the item is cast to TabItem and its Content to Control,
    /// so an index past the last tab throws.
    /// </summary>
    internal static Control Page(MainWindow window, int index) =>
        (Control)((TabItem)window.Find<TabControl>("Pages").Items[index]!).Content!;

    /// <summary>
    /// Collects every CheckBox anywhere below the named panel, in logical-tree order, so an index
    /// into the result follows the order of the rows on the page.
    /// </summary>
    internal static List<CheckBox> Rows(Control page, string list) =>
        page.Find<StackPanel>(list).GetLogicalDescendants().OfType<CheckBox>().ToList();

    /// <summary>
    /// Raises Button.ClickEvent on the button itself, which reaches its Click handlers without
    /// pointer input or a shown window.
    /// </summary>
    internal static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void Every_page_is_a_tab_and_every_field_shows_its_default()
    {
        var window = new MainWindow();
        Assert.Equal(["Распознавание", "Выгрузка", "Просмотрщик"],
            window.Find<TabControl>("Pages").Items.Cast<TabItem>().Select(tab => tab.Header));
        var page = Page(window, 0);
        Assert.Equal("300", page.Find<TextBox>("dpi").Text);
        Assert.Equal("", page.Find<TextBox>("title").Text);
        Assert.False(page.Find<CheckBox>("protect").IsChecked);
        // A choice field without a default starts on its first option.
        Assert.Equal(0, page.Find<ComboBox>("language").SelectedIndex);
        // The first quality radio button starts checked and the second does not.
        Assert.Equal([true, false], page.Find<StackPanel>("quality").Children.Cast<RadioButton>().Select(radio => radio.IsChecked == true));
        // The layout panel holds toggle buttons used as tabs, and only the first one starts
        // checked.
        Assert.Equal([true, false, false], page.Find<Avalonia.Controls.Panel>("layout").Children.Cast<ToggleButton>().Select(tab => tab.IsChecked == true));
        // The header row is a caption, not a check box.
        Assert.Equal([true, true, false], Rows(page, "pages").Select(row => row.IsChecked == true));
    }

    [AvaloniaFact]
    public void A_shared_field_is_the_same_on_every_page_and_a_page_field_stays_on_its_page()
    {
        var window = new MainWindow();
        // Page 1 sees the language index set on page 0, but keeps its own title ("export") after
        // page 0's title becomes "scan".
        Page(window, 0).Find<ComboBox>("language").SelectedIndex = 2;
        Page(window, 0).Find<TextBox>("title").Text = "scan";
        Assert.Equal(2, Page(window, 1).Find<ComboBox>("language").SelectedIndex);
        Assert.Equal("export", Page(window, 1).Find<TextBox>("title").Text);
    }

    [AvaloniaFact]
    public void Changing_a_field_sends_its_dependents_back_to_their_defaults()
    {
        var page = Page(new MainWindow(), 0);
        // Checking the third row gives three checked rows. Picking the last quality option then
        // puts the rows back to [true, true, false], which shows that the list depends on quality.
        Rows(page, "pages")[2].IsChecked = true;
        Assert.Equal([true, true, true], Rows(page, "pages").Select(row => row.IsChecked == true));
        page.Find<StackPanel>("quality").Children.Cast<RadioButton>().Last().IsChecked = true;
        Assert.Equal([true, true, false], Rows(page, "pages").Select(row => row.IsChecked == true));
    }

    [AvaloniaFact]
    public void Reset_brings_every_field_of_the_page_back_to_its_default()
    {
        var page = Page(new MainWindow(), 0);
        page.Find<TextBox>("dpi").Text = "150";
        page.Find<CheckBox>("protect").IsChecked = true;
        // Raises Click on the last layout toggle, so the layout has a change for Reset to undo.
        // The last check shows the first toggle is back on.
        page.Find<Avalonia.Controls.Panel>("layout").Children.Cast<ToggleButton>().Last().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Reset_recognize resets the fields of this page only.
        Click(page.Find<Button>("Reset_recognize"));
        Assert.Equal("300", page.Find<TextBox>("dpi").Text);
        Assert.False(page.Find<CheckBox>("protect").IsChecked);
        Assert.True(((ToggleButton)page.Find<Avalonia.Controls.Panel>("layout").Children[0]).IsChecked);
    }
}
