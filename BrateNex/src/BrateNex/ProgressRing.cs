using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace BrateNex;

/// <summary>
/// A small ring that fills clockwise from the top as Value goes from Minimum to Maximum; the reading indicator of a
/// reply shows with it how much of the prompt the model has read.
/// </summary>
public sealed class ProgressRing : RangeBase
{
    static readonly IPen track = new Pen(new SolidColorBrush(Color.Parse("#1FA70022")), 2),
        arc = new Pen(new SolidColorBrush(Color.Parse("#A70022")), 2, lineCap: PenLineCap.Round);

    static ProgressRing() => AffectsRender<ProgressRing>(ValueProperty, MinimumProperty, MaximumProperty);

    public override void Render(DrawingContext context)
    {
        double radius = Math.Min(Bounds.Width, Bounds.Height) / 2 - 1;
        if (radius <= 0)
            return;
        var centre = new Point(Bounds.Width / 2, Bounds.Height / 2);
        context.DrawEllipse(null, track, centre, radius, radius);
        double span = Maximum - Minimum, share = span > 0 ? Math.Clamp((Value - Minimum) / span, 0, 1) : 0;
        if (share <= 0)
            return;
        // A full circle can't be one arc segment, so a full ring is drawn as a circle.
        if (share >= 1)
        {
            context.DrawEllipse(null, arc, centre, radius, radius);
            return;
        }
        double angle = share * 2 * Math.PI;
        var geometry = new StreamGeometry();
        using (StreamGeometryContext path = geometry.Open())
        {
            path.BeginFigure(new Point(centre.X, centre.Y - radius), false);
            path.ArcTo(new Point(centre.X + radius * Math.Sin(angle), centre.Y - radius * Math.Cos(angle)),
                new Size(radius, radius), 0, angle > Math.PI, SweepDirection.Clockwise);
            path.EndFigure(false);
        }
        context.DrawGeometry(null, arc, geometry);
    }
}
