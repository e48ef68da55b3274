/*
 * Builds in code the visual tree for one selectable setup option card, binding every changing text
 * and state by property name to the card's inherited data context. The outer border toggles style
 * classes from IsSelected and IsAvailable. A header grid lines up name, quantization, mark and
 * size above a hint line. An accelerator row holds an icon, labels and a switch. Missing panel
 * resources leave the defaults in place.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
namespace BrateNex;
/// <summary>
/// A choice between setup options, each shown as a selectable card
/// that may offer an optional accelerator switch.
/// </summary>
public partial class SetupPanel : UserControl {
/// <summary>
/// Each call makes a new, separate tree whose bindings have no source, so they resolve against
/// whatever DataContext the returned card receives.
/// </summary>
private Control BuildChoiceCard() {
    var card = new Border();
    card.Classes.Add("choice");
    card.BindClass("selected", new Binding("IsSelected"), null);
    // The leading "!" negates the bound value, so "unavailable" is applied exactly when
    // IsAvailable is false.
    card.BindClass("unavailable", new Binding("!IsAvailable"), null);

    var body = new StackPanel { Spacing = 3 };
    card.Child = body;

    // Column 2 is star-sized, so the mark fills the leftover width and pushes Size to the right
    // edge while title and caption keep their natural widths.
    var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
    body.Children.Add(header);

    var title = new TextBlock();
    title.Classes.Add("name");
    title.Bind(TextBlock.TextProperty, new Binding("Name"));
    header.Children.Add(title);

    var caption = new TextBlock { Margin = new Thickness(7, 1.6, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    caption.Classes.Add("caption");
    caption.Bind(TextBlock.TextProperty, new Binding("Quantization"));
    Grid.SetColumn(caption, 1);
    header.Children.Add(caption);

    // Caption, mark and size share the 1.6 top offset so they sit level with each other.
    var mark = new TextBlock { Margin = new Thickness(10, 1.6, 0, 0) };
    mark.Classes.Add("mark");
    mark.Bind(TextBlock.TextProperty, new Binding("Mark"));
    Grid.SetColumn(mark, 2);
    header.Children.Add(mark);

    var detail = new TextBlock { Margin = new Thickness(0, 1.6, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    detail.Classes.Add("caption");
    detail.Bind(TextBlock.TextProperty, new Binding("Size"));
    Grid.SetColumn(detail, 3);
    header.Children.Add(detail);

    var hint = new TextBlock();
    hint.Classes.Add("hint");
    hint.Bind(TextBlock.TextProperty, new Binding("Detail"));
    body.Children.Add(hint);

    var boost = new Border();
    boost.Classes.Add("boost");
    // The whole accelerator row, switch included, is hidden unless the option reports HasCompanion.
    boost.Bind(Visual.IsVisibleProperty, new Binding("HasCompanion"));
    body.Children.Add(boost);

    var boostRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
    boost.Child = boostRow;

    // RenderTransformOrigin at the centre makes the 30 degree rotation turn the 11 by 11 icon in
    // place rather than about its top-left corner.
    var bolt = new Avalonia.Controls.Shapes.Path {
        Height = 11,
        Width = 11,
        Stretch = Stretch.Uniform,
        VerticalAlignment = VerticalAlignment.Center,
        Fill = new ImmutableSolidColorBrush(0xFFA70022),
        Stroke = new ImmutableSolidColorBrush(0xFFA70022),
        StrokeThickness = 1.2,
        StrokeJoin = PenLineJoin.Round,
        RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
        RenderTransform = new RotateTransform { Angle = 30 }
    };
    // If BoltIcon is absent or is not a Geometry, Data stays unset and the path draws nothing
    // while still taking its 11 by 11 space.
    if (this.FindResource("BoltIcon") is Geometry boltIcon) bolt.Data = boltIcon;
    boostRow.Children.Add(bolt);

    var boostText = new StackPanel { Margin = new Thickness(10, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
    Grid.SetColumn(boostText, 1);
    boostRow.Children.Add(boostText);

    var boostTitle = new TextBlock {
        Text = "HeliBot Accelerator",
        FontSize = 11.5,
        Foreground = new ImmutableSolidColorBrush(0xFF252525)
    };
    // Without a Poppins resource the title keeps its inherited font family.
    if (this.FindResource("Poppins") is FontFamily poppins) boostTitle.FontFamily = poppins;
    boostText.Children.Add(boostTitle);

    var boostHint = new TextBlock();
    boostHint.Classes.Add("hint");
    boostHint.Bind(TextBlock.TextProperty, new Binding("CompanionText"));
    boostText.Children.Add(boostHint);

    // The Auto third column keeps the switch at the row's right edge, while the star column gives
    // the labels the remaining width.
    var boostSwitch = new PillSwitch { VerticalAlignment = VerticalAlignment.Center };
    Grid.SetColumn(boostSwitch, 2);
    boostSwitch.Bind(PillSwitch.IsCheckedProperty, new Binding("Accelerated"));
    // The switch follows IsAvailable, so an unavailable option still shows its Accelerated state
    // but cannot be toggled.
    boostSwitch.Bind(InputElement.IsEnabledProperty, new Binding("IsAvailable"));
    boostRow.Children.Add(boostSwitch);

    // Only the border is returned and no child is kept in a field, so later changes reach the
    // parts only through their bindings.
    return card;
}
}
