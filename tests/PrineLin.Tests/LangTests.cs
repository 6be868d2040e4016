/*
 * Checks which language the window shows from a settings.json written just for the test, and how
 * auto follows the UI culture. The language lives in the static Lang, so a test that switches it
 * to English sets it back to Russian afterwards.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using PrineLin.Core;
using PrineLin.Views;
using static PrineLin.Tests.PageTests;

namespace PrineLin.Tests;

/// <summary>Russian and English, from config/settings.json.</summary>
public class LangTests
{
    static readonly string File_ = Path.Combine(Paths.Config, "settings.json");

    static MainWindow In(string settings)
    {
        // The file is deleted again as soon as it has been read, so later tests and starts go back
        // to the defaults.
        File.WriteAllText(File_, settings);
        try { Lang.Set(Settings.Load().LanguageInUse); }
        finally { File.Delete(File_); }
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// Collects the tab headers from the schema labels, the source caption, and the Reset button of
    /// page 0, which come from the translation table.
    /// </summary>
    static List<string> Texts(MainWindow window) =>
    [
        .. window.Find<TabControl>("Pages").Items.Cast<TabItem>().Select(tab => (string)tab.Header!),
        window.Find<TextBlock>("SourceCaption").Text!,
        (string)Page(window, 0).Find<Button>("Reset_recognize").Content!,
    ];

    [AvaloniaFact]
    public void English_shows_the_table_and_the_schemas_label()
    {
        try
        {
            var window = In("""{"language": "en"}""");
            Assert.Equal(["Recognize", "Export", "Viewer", "From", "Reset"], Texts(window));
            // The title is in the table and gets translated. The body text is not in the table, so
            // it comes back exactly as given.
            _ = AskDialog.YesNo(window, "Очистить историю", "Нет в таблице");
            var dialog = window.OwnedWindows.OfType<AskDialog>().Last();
            Assert.Equal("Clear the history", dialog.Title);
            Assert.Equal(("CANCEL", "YES"), (dialog.Find<Button>("AskCancel").Content, dialog.Find<Button>("AskYes").Content));
            Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text == "Нет в таблице");
            // F translates the format first and then fills in the arguments.
            Assert.Equal("[window] a was not saved: b", Lang.F("[окно] не сохранилось {0}: {1}", "a", "b"));
        }
        finally
        {
            // Putting Russian back keeps the static language from leaking into tests that run
            // later.
            Lang.Set("ru");
        }
    }

    [AvaloniaFact]
    public void Russian_shows_the_source_texts_and_label_ru()
    {
        var window = In("""{"language": "ru"}""");
        // In Russian the schema's label_ru is used for the tabs, and the Russian source texts are
        // shown as they are.
        Assert.Equal(["Распознавание", "Выгрузка", "Просмотрщик", "Откуда", "Сбросить"], Texts(window));
        _ = AskDialog.Ok(window, "Мало выбрано", "");
        Assert.Equal("ПОНЯТНО", window.OwnedWindows.OfType<AskDialog>().Last().Find<Button>("AskOk").Content);
    }

    [Fact]
    public void Auto_follows_the_ui_culture()
    {
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("ru-RU");
            // A new Settings defaults to auto, so a Russian UI culture gives "ru".
            Assert.Equal("ru", new Settings().LanguageInUse);
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            Assert.Equal("en", new Settings { Language = "auto" }.LanguageInUse);
        }
        finally
        {
            // The culture is restored so that the rest of the test run keeps its own culture.
            CultureInfo.CurrentUICulture = culture;
        }
    }
}
