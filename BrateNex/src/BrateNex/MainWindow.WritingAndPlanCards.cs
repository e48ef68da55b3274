/*
 * Builds, in code, the two cards the window uses to show a tool being written or run and a plan
 * with its progress. Each card binds to its DataContext by property name: the tool card reads
 * Progress as a 0–1 fraction for its bar and Text for a preview, and the plan card reads Items,
 * Done, Progress and IsFinished. Both cards share the static accent brush and the Poppins font
 * lookup. The plan card's item list gets its panel from BuildPlanItemsPanel and its rows from
 * StepRow.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace BrateNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// It is static and immutable, so a single instance serves every card built.
    /// </summary>
    static readonly IBrush AccentBrush = new ImmutableSolidColorBrush(0xFFA70022);

    /// <summary>
    /// The resource lookup runs on each access and falls back to the default font when nothing
    /// named Poppins resolves to a FontFamily.
    /// </summary>
    FontFamily PoppinsFont => this.FindResource("Poppins") as FontFamily ?? FontFamily.Default;

    /// <summary>Card shown while a tool is being written or run.</summary>
    Control BuildToolRunningCard()
    {
        // Clipping hides the parts of the progress bar that its negative margins push past the
        // card's bounds.
        var card = new Border { ClipToBounds = true };
        card.Classes.Add("tool");

        // The grid has no row or column definitions, so the progress bar and the row share one
        // cell, with the bar layered along the bottom under the row.
        var grid = new Grid();
        card.Child = grid;

        // Progress is read as a fraction, so 0.25 fills a quarter of the bar.
        var context = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
        };
        context.Classes.Add("context");
        // No source is given, so the binding resolves against the card's DataContext.
        context.Bind(RangeBase.ValueProperty, new Binding("Progress"));
        context.VerticalAlignment = VerticalAlignment.Bottom;
        // These margins extend the bar 10 left, 12 right and 6 below its cell, and the card's
        // clipping trims anything beyond its edges.
        context.Margin = new Thickness(-10, 0, -12, -6);
        grid.Children.Add(context);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        grid.Children.Add(row);

        var icon = new PathIcon
        {
            Width = 11,
            Height = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Data = Geometry.Parse("M22.7,19L13.6,9.9C14.5,7.6 14,4.9 12.1,3C10.1,1 7.1,0.6 4.7,1.7L9,6L6,9L1.6,4.7C0.4,7.1 0.9,10.1 2.9,12.1C4.8,14 7.5,14.5 9.8,13.6L18.9,22.7C19.3,23.1 19.9,23.1 20.3,22.7L22.6,20.4C23.1,20 23.1,19.3 22.7,19Z"),
        };
        // These classes only hook the icon to styles; any look or animation comes from whatever
        // style matches them.
        icon.Classes.Add("tool");
        icon.Classes.Add("running");
        row.Children.Add(icon);

        var label = new TextBlock
        {
            Text = "Píše nástroj…",
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = PoppinsFont,
            FontSize = 12,
            Foreground = AccentBrush,
        };
        label.Classes.Add("pulse");
        row.Children.Add(label);

        var preview = new TextBlock();
        preview.Bind(TextBlock.TextProperty, new Binding("Text"));
        preview.VerticalAlignment = VerticalAlignment.Center;
        preview.Margin = new Thickness(0, 2, 0, 0);
        preview.FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New");
        preview.FontSize = 11;
        preview.Foreground = new ImmutableSolidColorBrush(0x66252525);
        row.Children.Add(preview);

        return card;
    }

    /// <summary>Card listing the plan with its progress.</summary>
    Control BuildPlanCard()
    {
        var card = new Border();
        card.Classes.Add("plan");

        var stack = new StackPanel { Spacing = 10 };
        card.Child = stack;

        // The icon column is auto-sized, the title takes the remaining width, and the count badge
        // is auto-sized and sits at the right edge.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        stack.Children.Add(header);

        // With no Grid.SetColumn call, the icon stays in column 0.
        header.Children.Add(new PathIcon
        {
            Width = 11,
            Height = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = AccentBrush,
            Data = Geometry.Parse("M3,13H5V11H3V13M3,17H5V15H3V17M3,9H5V7H3V9M7,13H21V11H7V13M7,17H21V15H7V17M7,7V9H21V7H7Z"),
        });

        var title = new TextBlock
        {
            Margin = new Thickness(8, 1, 0, 0),
            Text = "PLÁN",
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = PoppinsFont,
            FontSize = 10.5,
            LetterSpacing = 1,
            Foreground = new ImmutableSolidColorBrush(0x94252525),
        };
        Grid.SetColumn(title, 1);
        header.Children.Add(title);

        var count = new Border();
        Grid.SetColumn(count, 2);
        count.Classes.Add("count");
        // Toggles the "finished" class while IsFinished is true.
        count.BindClass("finished", new Binding("IsFinished"), null!);
        header.Children.Add(count);

        var countText = new TextBlock();
        // Here Progress is shown as text rather than used as a bar fraction as in the tool card.
        countText.Bind(TextBlock.TextProperty, new Binding("Progress"));
        countText.VerticalAlignment = VerticalAlignment.Center;
        countText.FontFamily = PoppinsFont;
        countText.FontSize = 10.5;
        count.Child = countText;

        var progress = new ProgressBar { Minimum = 0 };
        progress.Classes.Add("plan");
        // The maximum follows the item count and the value follows Done, so with 3 of 4 items done
        // the bar is three quarters full.
        progress.Bind(RangeBase.MaximumProperty, new Binding("Items.Count"));
        progress.Bind(RangeBase.ValueProperty, new Binding("Done"));
        stack.Children.Add(progress);

        var items = new ItemsControl();
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        items.ItemsPanel = new FuncTemplate<Panel?>(BuildPlanItemsPanel);
        // The template ignores both of its arguments, and StepRow's bindings resolve against the
        // ChecklistItem that the ItemsControl sets as each row's DataContext.
        items.ItemTemplate = new FuncDataTemplate<ChecklistItem>((_, _) => StepRow());
        stack.Children.Add(items);

        return card;
    }

    Panel BuildPlanItemsPanel()
    {
        var panel = new StackPanel();
        // Template priority ranks below a local value, so spacing set directly on the panel
        // overrides this 8.
        panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
        return panel;
    }
}
