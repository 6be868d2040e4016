/*
 * Builds the app's theme resources and opens the main window. Initialize loads the XAML, then
 * walks the objects yielded by CreateThemeResources and stores only those whose position is listed
 * in a small index-to-key table, so the order of yields decides which key gets which brush or
 * font. OnFrameworkInitializationCompleted creates the window on desktop and asks its view model
 * to clean up on shutdown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using PrineLin.ViewModels;

namespace PrineLin;

public partial class App : Application
{
    /// <summary>
    /// Yielded first, taking positions 0 to 78, so reordering entries shifts which colors the named
    /// keys receive.
    /// </summary>
    private static readonly uint[] PaletteColors =
    {
        0xFF639922, 0xFF412402, 0xFFBA7517, 0xFF412402, 0xFFBA7517,
        0xFFFAC775, 0xFF8A5A16, 0xFFFAC775, 0xFFE8C9A0, 0xFFF28500,
        0xFFD97757, 0xFF412402, 0xFFBA7517, 0xFFCBAB55, 0xFF5F92C9,
        0xFF4A9D80, 0xFFDD9A56, 0xFF46A9BD, 0xFFA98CC9, 0xFF8B97A0,
        0xFF4A565E, 0xFF32D74B, 0xFFD99642, 0xFFD0682F, 0xFFC9D6DE,
        0xFF7D8B95, 0xFF58A6FF, 0xFF32D74B, 0xFFD99642, 0xFFDC6B5D,
        0xFF3AC35A, 0xFFE8773A, 0xFF3B9CF0, 0xFF13171F, 0xFF0E1219,
        0xFF0C1016, 0xFF171D26, 0xFF10151C, 0xFF161E2A, 0xFF1F2732,
        0xFF1C242B, 0xFF1C242B, 0xFF1C242B, 0xFFE0E3E7, 0xFFA9B0BD,
        0xFF2C3644, 0xFF1F272F, 0xFF2C3644, 0xFF2C3644, 0xFF2A3341,
        0xFF232B37, 0xFF2A3341, 0xFF01AAFF, 0xFF1E5B85, 0xFF14374E,
        0xFF5CC2D6, 0xFF161B1F, 0xFF5B6A74, 0x0FFFFFFF, 0xFF2A7488,
        0xFF18232A, 0xFF27485C, 0xFF232C32, 0xFF2DB56A, 0xFF10301A,
        0xFF228B22, 0xFF06B025, 0xFF33200C, 0xFF8F4B0A, 0xFF3A2109,
        0xFFB85C0B, 0xFFF57C00, 0xFF3A2F1D, 0xFFB0782F, 0xFFF0C878,
        0xFF7A6334, 0xFFD99642, 0xFFD9B27C, 0xFFF28500
    };

    private static readonly uint[] AccentColors =
    {
        0xFF1A73E8, 0xFF3384EE, 0xFF1663C7, 0xFFD9541E, 0xFFE5662F,
        0xFFBD4614, 0xFFFFFFFF
    };

    public override void Initialize()
    {
        // Entries set below use the indexer, so they replace any same-key resource loaded here.
        AvaloniaXamlLoader.Load(this);
        // Put in by position, named only where used.
        var names = new Dictionary<int, string>
        {
            [33] = "AppBg", [36] = "PanelBg", [43] = "TextMain", [44] = "TextMuted", [45] = "BorderSoft",
            [71] = "Warn", [79] = "FontUi", [81] = "FontMono",
        };
        // Counts every yielded object, named or not: the 79 palette brushes fill 0–78, so 79 is
        // the first Inter font and 81 the mono font.
        var position = 0;
        foreach (var resource in CreateThemeResources(new Uri("avares://PrineLin/")))
            if (names.TryGetValue(position++, out var name))
                Resources[name] = resource;
    }

    /// <summary>The brush resource of that key.</summary>
    public static IBrush? Ink(string key) =>
        Current != null && Current.TryGetResource(key, null, out var brush) ? brush as IBrush : null;

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var mainWindow = new MainWindow();
            desktop.MainWindow = mainWindow;
            
            // 窗口关闭时清理资源
            desktop.ShutdownRequested += (sender, e) =>
            {
                if (mainWindow.DataContext is ViewModels.MainWindowViewModel viewModel)
                {
                    // Discarded task: shutdown does not wait for cleanup to finish.
                    _ = viewModel.CleanupServerAsync();
                }
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Lazy iterator creating fresh objects on each enumeration: palette brushes, three fonts, then
    /// the accent brushes.
    /// </summary>
    internal static IEnumerable<object> CreateThemeResources(Uri baseUri)
    {
        foreach (var color in PaletteColors)
        {
            yield return new SolidColorBrush { Color = Color.FromUInt32(color) };
        }

        yield return new FontFamily(baseUri, "fonts:Inter#Inter");
        // Duplicate entry holds position 80 so the mono font lands at 81.
        yield return new FontFamily(baseUri, "fonts:Inter#Inter");
        yield return new FontFamily(baseUri, "fonts:JetBrainsMono#JetBrains Mono");

        foreach (var color in AccentColors)
        {
            yield return new SolidColorBrush { Color = Color.FromUInt32(color) };
        }
    }
}
