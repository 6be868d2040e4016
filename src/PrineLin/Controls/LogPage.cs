/*
 * Selectable text block whose arrange step simply accepts the whole final size offered by its
 * parent.
 */
using Avalonia.Controls;
using Avalonia.Media.TextFormatting;

namespace PrineLin.Controls;

public class LogPage : SelectableTextBlock
{
    protected override TextLayout CreateTextLayout(string text) => base.CreateTextLayout(text);
    protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize) => finalSize;
}
