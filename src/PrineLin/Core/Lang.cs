using System.Globalization;

namespace PrineLin.Core;

/// <summary>The window's texts are written in Russian; in English they come from <see cref="English"/>.</summary>
public static class Lang
{
    public static bool Ru { get; private set; } = true;

    /// <summary>"ru" or "en", as <see cref="Settings.LanguageInUse"/> gives it.</summary>
    public static void Set(string language) => Ru = language == "ru";

    /// <summary>A text the table lacks comes back as given.</summary>
    public static string T(string text) => !Ru && English.TryGetValue(text, out var english) ? english : text;

    public static string F(string format, params object?[] args) => string.Format(CultureInfo.CurrentCulture, T(format), args);

    /// <summary>The schema's label in the language in use: label_ru in Russian when it has one, else label.</summary>
    public static string Label(string label, string labelRu) => Ru && labelRu.Length > 0 ? labelRu : label;

    private static readonly Dictionary<string, string> English = new()
    {
        ["ОТМЕНА"] = "CANCEL",
        ["ДА"] = "YES",
        ["ПОНЯТНО"] = "UNDERSTOOD",
        ["ГОТОВО"] = "DONE",
        ["[окно] {0} испорчен ({1}); отложен как {2}, история начата с чистого"] = "[window] {0} is broken ({1}); set aside as {2}, the history starts clean",
        ["[окно] не сохранилось {0}: {1}"] = "[window] {0} was not saved: {1}",
        ["Откуда"] = "From",
        ["Куда"] = "To",
        ["Использован {0} раз, последний {1}"] = "Used {0} times, last {1}",
        ["Закрепить"] = "Pin",
        ["Открепить"] = "Unpin",
        ["Забыть"] = "Forget",
        ["☆ Очистить без ★"] = "☆ Clear non-★",
        ["Очистить историю"] = "Clear the history",
        ["Убрать из обоих списков все пути без ★?"] = "Remove every path without ★ from both lists?",
        ["В истории осталось: {0}"] = "Left in the history: {0}",
        ["Сбросить"] = "Reset",
        ["Выполнить только для этой строки"] = "Run for this row alone",
        ["Мало выбрано"] = "Too few picked",
        ["{0}: выберите не меньше {1}"] = "{0}: pick at least {1}",
        ["{0}: готово"] = "{0}: done",
        ["{0}: ошибка, код {1}"] = "{0}: failed, exit code {1}",
    };
}
