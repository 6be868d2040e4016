/*
 * Keeps one window-level Values plus one per page, created on first request and reused after; page
 * Values route shared ids to the window one. Open registers a page's operation fields, then
 * applies its fixed values.
 */
using System.Collections.Generic;

namespace PrineLin.Core;

public sealed class ValueStore
{
    /// <summary>Page fields outside `shared` belong to the page they are asked on.</summary>
    public ValueStore(IEnumerable<string>? shared = null) => _shared = new(shared ?? []);

    public Values Window { get; } = new();
    private readonly HashSet<string> _shared;
    private readonly Dictionary<string, Values> _pages = [];

    /// <summary>
    /// A page without a section gets a key such as "/id", since a null section id joins as empty
    /// text.
    /// </summary>
    public static string KeyOf(Page page) => page.Section?.Id + "/" + page.Id;

    public Values ForPage(Page? page) =>
        page == null ? Window : _pages.TryGetValue(KeyOf(page), out var values) ? values : _pages[KeyOf(page)] = new(Window, _shared);

    public Values Open(Page page)
    {
        var values = ForPage(page);
        foreach (var node in page.Operations)
            values.Learn(node.Fields);
        foreach (var (id, element) in page.Fixed)
            values.Fix(id, Values.TextOf(element));
        return values;
    }
}
