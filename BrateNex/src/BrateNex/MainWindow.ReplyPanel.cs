using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.Composition;
using Avalonia.Styling;

namespace BrateNex;

public partial class MainWindow : Window
{
    private partial class ReplyBuilders
    {
        /// <summary>
        /// Builds the message-level panel: a reading indicator, the step list and a summary line,
        /// stacked top to bottom in that order. Every binding resolves against the control's data
        /// context.
        /// </summary>
        public static object BuildReply(IServiceProvider provider)
        {
            StackPanel panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0.0, 0.0, 60.0, 0.0),
                Spacing = 6
            };

            StackPanel readingPanel = new StackPanel();
            panel.Children.Add(readingPanel);
            readingPanel.Bind(Visual.IsVisibleProperty, new Binding("IsReading"));
            // The "reading" class follows IsReading together with visibility, so styles that
            // target it apply only while the indicator is shown.
            readingPanel.BindClass("reading", new Binding("IsReading"), null);
            readingPanel.Orientation = Orientation.Horizontal;
            readingPanel.Spacing = 9;
            readingPanel.Margin = new Thickness(2.0, 4.0, 0.0, 4.0);

            ProgressRing ring = new ProgressRing();
            readingPanel.Children.Add(ring);
            ring.Width = 16;
            ring.Height = 16;
            // ReadFraction feeds the ring's value directly, so the ring's range is 0 to 1 like it.
            ring.Maximum = 1;
            ring.Bind(ProgressRing.ValueProperty, new Binding("ReadFraction"));
            ring.VerticalAlignment = VerticalAlignment.Center;

            TextBlock text = new TextBlock();
            readingPanel.Children.Add(text);
            text.Classes.Add("pulse");
            text.Text = "Čtu zadání…";
            text.VerticalAlignment = VerticalAlignment.Center;
            text.Margin = new Thickness(0.0, 2.0, 0.0, 0.0);
            ApplyPoppins(text, provider);
            text.FontSize = 12;
            // The brush colour is packed as ARGB, so the top byte sets the opacity for this dimmed
            // label.
            text.Foreground = new ImmutableSolidColorBrush(0x94252525);

            TextBlock preview = new TextBlock();
            readingPanel.Children.Add(preview);
            preview.Bind(TextBlock.TextProperty, new Binding("ReadText"));
            preview.VerticalAlignment = VerticalAlignment.Center;
            preview.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
            // Collapses the preview while ReadText is null or empty, so that an empty block
            // adds no extra spacing to the reading row.
            preview.Bind(Visual.IsVisibleProperty, new Binding("ReadText")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });
            preview.FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New");
            preview.FontSize = 11;
            preview.Foreground = new ImmutableSolidColorBrush(0x40252525);

            ItemsControl itemsControl = new ItemsControl();
            panel.Children.Add(itemsControl);
            itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Steps"));
            itemsControl.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildStepsPanel(provider));
            // Each step type gets its own template, matched by the item's runtime type. The tool,
            // writing, plan and answer cards are the window's own builders, found by type on the
            // message list (join_templates).
            itemsControl.DataTemplates.Add(new FuncDataTemplate<ThoughtStep>((_, _) => (Control)BuildThought(provider)));

            TextBlock summary = new TextBlock();
            panel.Children.Add(summary);
            summary.Bind(TextBlock.TextProperty, new Binding("Speed"));
            summary.Margin = new Thickness(4.0, 2.0, 0.0, 0.0);
            // Hides the summary while Speed is null or empty, so the panel's 6-unit spacing
            // adds no gap below the step list.
            summary.Bind(Visual.IsVisibleProperty, new Binding("Speed")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });
            ApplyPoppins(summary, provider);
            summary.FontSize = 10.5;
            summary.Foreground = new ImmutableSolidColorBrush(0x59252525);

            return panel;
        }

        public static object BuildStepsPanel(IServiceProvider provider)
        {
            StackPanel panel = new StackPanel();
            // Set at Template priority, so a style or a local value on the items panel can
            // override this 6-unit spacing.
            panel.SetValue(StackPanel.SpacingProperty, 6.0, BindingPriority.Template);
            return panel;
        }

        private static void ApplyPoppins(TextBlock text, IServiceProvider provider)
        {
            // When the Poppins resource is missing or is not a FontFamily, the text keeps its
            // inherited font and no exception is raised.
            if (new StaticResourceExtension("Poppins").ProvideValue(provider) is FontFamily family)
            {
                text.FontFamily = family;
            }
        }
    }
}
