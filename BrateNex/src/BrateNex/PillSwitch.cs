using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace BrateNex;

/// <summary>
/// The small on/off switch of the settings, the model manager and the wizard's accelerator rows: a pill track with
/// a round knob, drawn by itself. A toggle button underneath, so IsChecked binds two-way and a click flips it.
/// </summary>
public sealed class PillSwitch : ToggleButton
{
    const double width = 30, height = 16, inset = 2;
    static readonly IBrush on = new SolidColorBrush(Color.Parse("#A70022")), off = new SolidColorBrush(Color.Parse("#2E252525")),
        knob = Brushes.White;

    static PillSwitch() => AffectsRender<PillSwitch>(IsCheckedProperty, IsEnabledProperty);

    protected override Size MeasureOverride(Size available) => new(width, height);

    protected override Size ArrangeOverride(Size final) => new(width, height);

    public override void Render(DrawingContext context)
    {
        bool checked_ = IsChecked == true;
        using (context.PushOpacity(IsEffectivelyEnabled ? 1 : 0.45))
        {
            context.DrawRectangle(checked_ ? on : off, null, new RoundedRect(new Rect(0, 0, width, height), height / 2));
            double radius = height / 2 - inset;
            context.DrawEllipse(knob, null, new Point(checked_ ? width - height / 2 : height / 2, height / 2), radius, radius);
        }
    }
}
