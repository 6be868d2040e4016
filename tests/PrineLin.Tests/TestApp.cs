using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using PrineLin.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
// The tests share one project root (its config/ and history file), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrineLin.Tests;

/// <summary>The real App, on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>The first control of that type (and name, when given) below <paramref name="root"/>.</summary>
    public static T Find<T>(this ILogical root, string? name = null) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(control => name == null || control.Name == name);
}
