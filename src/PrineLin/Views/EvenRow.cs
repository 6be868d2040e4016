/*
 * A horizontal panel that lays its visible children out in one row, sized to the full width it is
 * given. Measure collects each child's natural width. Arrange hands that width list and the free
 * room to Shares, which decides each child's final width, and then places the children left to
 * right with Spacing between them.
 */
using Avalonia;
using Avalonia.Controls;
using System;
using System.Linq;

namespace PrineLin.Views;

public sealed class EvenRow : Panel
{
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<EvenRow, double>("Spacing", 0);

    static EvenRow()
    {
        AffectsMeasure<EvenRow>(SpacingProperty);
    }

    public double Spacing { get => GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

    /// <summary>
    /// Children are measured with unlimited width to get their natural width. The panel asks for
    /// the whole offered width when it is finite, and otherwise for the summed widths plus gaps;
    /// its height is that of the tallest child.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        double width = 0, height = 0;
        var visible = 0;
        foreach (var child in Children) if (child.IsVisible)
        {
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            width += child.DesiredSize.Width;
            height = Math.Max(height, child.DesiredSize.Height);
            visible++;
        }

        width += Spacing * Math.Max(0, visible - 1);
        return new Size(double.IsInfinity(availableSize.Width) ? width : availableSize.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var visible = Children.Where(child => child.IsVisible).ToList();
        if (visible.Count == 0) return finalSize;
        var wants = visible.Select(child => child.DesiredSize.Width).ToArray();
        // The room shared out is the final width minus one Spacing for each gap between visible
        // children.
        var widths = Shares(wants, finalSize.Width - Spacing * (visible.Count - 1));

        double x = 0;
        for (var i = 0; i < visible.Count; i++)
        {
            visible[i].Arrange(new Rect(x, 0, widths[i], finalSize.Height));
            x += widths[i] + Spacing;
        }
        return finalSize;
    }

    // A band whose words need less keeps its words and gives back the rest; the tight bands share what is left equally
    public static double[] Shares(double[] wants, double room)
    {
        // Bands that want more than the current even share are fixed at their want, and the share
        // is recomputed from what is left; once no band exceeds it, the remaining bands all get
        // it. For example, wants 40, 150, 50 with room 300: the even share of 100 fixes 150, then
        // (300-150)/2 = 75 exceeds neither 40 nor 50, giving 75, 150, 75.
        var widths = new double[wants.Length];
        var settled = new bool[wants.Length];
        int left;
        while ((left = settled.Count(one => !one)) > 0)
        {
            // Clamped at zero when the settled widths already use up the room.
            var even = Math.Max(0, (room - Enumerable.Range(0, wants.Length)
                .Where(i => settled[i]).Sum(i => widths[i])) / left);
            var grew = false;
            for (var i = 0; i < wants.Length; i++)
                if (!settled[i] && wants[i] > even) { settled[i] = true; widths[i] = wants[i]; grew = true; }
            if (!grew)
            {
                for (var i = 0; i < wants.Length; i++)
                    if (!settled[i]) widths[i] = even;
                return widths;
            }
        }
        return widths;
    }
}
