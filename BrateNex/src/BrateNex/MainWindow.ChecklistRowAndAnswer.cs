/*
 * Builds the controls that render checklist items: a step row with a bullet and title and proof
 * text, a markdown block for an item's answer, and a spaced panel that holds steps. Every
 * displayed value comes from a binding against the DataContext, so the same control shows
 * whichever item object is assigned to it, and the window keeps no per-item state. Fonts are
 * looked up by the resource keys "Poppins" and "Lora" from the window's resource scope.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace BrateNex;

public partial class MainWindow : Window
{

    /// <summary>
    /// Bindings resolve against the row's DataContext, which needs IsDone, IsCurrent, Text and Proof
    /// members.
    /// </summary>
    private Control StepRow()
    {
        // The first column is fixed at 22 pixels for the bullet, and the text takes the rest of
        // the width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("22,*"),
        };

        var bullet = new Border { Classes = { "bullet" } };
        // These class bindings add or remove the "done" and "current" style classes as the bound
        // values change, so styles can restyle the bullet.
        bullet.BindClass("done", new Avalonia.Data.Binding { Path = "IsDone" }, null);
        bullet.BindClass("current", new Avalonia.Data.Binding { Path = "IsCurrent" }, null);

        var bulletPanel = new Panel();
        // The checkmark is drawn as a path inside a 12 by 12 box.
        var check = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M2.5,6 L5.1,8.6 L9.5,3.4"),
            Stroke = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
            StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = 12, Height = 12,
        };
        // The check and the dot share one Panel and overlap, so each is shown or hidden only
        // through its own binding.
        check.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding { Path = "IsDone" });

        var dot = new Border
        {
            Width = 6, Height = 6,
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromRgb(167, 0, 34)),
        };
        dot.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding { Path = "IsCurrent" });

        bulletPanel.Children.Add(check);
        bulletPanel.Children.Add(dot);
        bullet.Child = bulletPanel;
        grid.Children.Add(bullet);

        // The negative top margin lifts the text column by one pixel relative to the bullet.
        var stack = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, -1, 0, 0),
        };
        Grid.SetColumn(stack, 1);

        var title = new TextBlock
        {
            Classes = { "step" },
            FontFamily = (FontFamily)this.FindResource("Poppins")!,
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
        };
        title.BindClass("done", new Avalonia.Data.Binding { Path = "IsDone" }, null);
        title.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding { Path = "Text" });

        var body = new TextBlock
        {
            FontFamily = (FontFamily)this.FindResource("Lora")!,
            FontSize = 11.5,
            FontStyle = FontStyle.Italic,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromArgb(102, 37, 37, 37)),
        };
        // The italic proof line appears only for steps whose IsDone is true.
        body.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding { Path = "IsDone" });
        body.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding { Path = "Proof" });

        stack.Children.Add(title);
        stack.Children.Add(body);
        grid.Children.Add(stack);

        return grid;
    }

    private Control MarkdownBlock()
    {
        var markdown = new MarkdownView();
        // Hidden whenever "Shown" is null or empty, so an answer-less item adds no blank block.
        markdown.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding { Path = "Shown", Converter = StringConverters.IsNotNullOrEmpty });
        // The heading font is passed as the raw resource object, with no cast.
        markdown.SetValue(MarkdownView.HeadingFontFamilyProperty, this.FindResource("Poppins"));
        // The body font, size and colour are set as TextElement attached properties on the view.
        TextElement.SetFontFamily(markdown, (FontFamily)this.FindResource("Lora")!);
        TextElement.SetFontSize(markdown, 14);
        TextElement.SetForeground(markdown, new SolidColorBrush(Color.FromRgb(37, 37, 37)));
        markdown.Bind(MarkdownView.TextProperty, new Avalonia.Data.Binding { Path = "Shown" });
        return markdown;
    }

    private static Control StepsPanel()
    {
        var panel = new StackPanel();
        // Spacing is set at Template priority, so a local value set later replaces the 6-pixel
        // gap.
        panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
        return panel;
    }
}
