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
using BrateNex.Export;

namespace BrateNex;

public partial class MainWindow : Window
{
    private partial class XamlClosure_2
    {
        /// <summary>
        /// Builds the message-level panel: a reading indicator, the step list and a summary line,
        /// stacked top to bottom in that order. Every binding resolves against the control's data
        /// context.
        /// </summary>
        public static object Build_6(IServiceProvider provider)
        {
            StackPanel panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0.0, 0.0, 60.0, 0.0),
                Spacing = 6
            };

            StackPanel readingPanel = new StackPanel();
            panel.Children.Add(readingPanel);
            readingPanel.Bind(Visual.IsVisibleProperty, new Binding("IsThinking"));
            // The "reading" class follows IsThinking together with visibility, so styles that
            // target it apply only while the indicator is shown.
            readingPanel.BindClass("reading", new Binding("IsThinking"), null);
            readingPanel.Orientation = Orientation.Horizontal;
            readingPanel.Spacing = 9;
            readingPanel.Margin = new Thickness(2.0, 4.0, 0.0, 4.0);

            ProgressRing ring = new ProgressRing();
            readingPanel.Children.Add(ring);
            ring.Width = 16;
            ring.Height = 16;
            // ProgressPercent feeds the ring's value directly, so it has to use the same scale as
            // the ring's range.
            ring.Bind(ProgressRing.ValueProperty, new Binding("ProgressPercent"));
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
            text.Foreground = new ImmutableSolidColorBrush(2485462309u);

            TextBlock preview = new TextBlock();
            readingPanel.Children.Add(preview);
            preview.Bind(TextBlock.TextProperty, new Binding("WritingPreview"));
            preview.VerticalAlignment = VerticalAlignment.Center;
            preview.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
            // Collapses the preview while WritingPreview is null or empty, so that an empty block
            // adds no extra spacing to the reading row.
            preview.Bind(Visual.IsVisibleProperty, new Binding("WritingPreview")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });
            preview.FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New");
            preview.FontSize = 11;
            preview.Foreground = new ImmutableSolidColorBrush(1076176165u);

            ItemsControl itemsControl = new ItemsControl();
            panel.Children.Add(itemsControl);
            itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("ThoughtSteps"));
            itemsControl.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_7(provider));
            // Each step type gets its own template, matched by the item's runtime type. An item
            // whose type matches none of these falls back to the default item presentation.
            itemsControl.DataTemplates.Add(new FuncDataTemplate<ThoughtStep>((_, _) => (Control)Build_8(provider)));
            itemsControl.DataTemplates.Add(new FuncDataTemplate<GemmaToolCall>((_, _) => (Control)Build_9(provider)));
            itemsControl.DataTemplates.Add(new FuncDataTemplate<WritingStep>((_, _) => (Control)Build_10(provider)));
            itemsControl.DataTemplates.Add(new FuncDataTemplate<ChecklistStep>((_, _) => (Control)Build_11(provider)));
            itemsControl.DataTemplates.Add(new FuncDataTemplate<AnswerStep>((_, _) => (Control)Build_14(provider)));

            TextBlock summary = new TextBlock();
            panel.Children.Add(summary);
            summary.Bind(TextBlock.TextProperty, new Binding("OtherSummary"));
            summary.Margin = new Thickness(4.0, 2.0, 0.0, 0.0);
            // Hides the summary while OtherSummary is null or empty, so the panel's 6-unit spacing
            // adds no gap below the step list.
            summary.Bind(Visual.IsVisibleProperty, new Binding("OtherSummary")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });
            ApplyPoppins(summary, provider);
            summary.FontSize = 10.5;
            summary.Foreground = new ImmutableSolidColorBrush(1495606565u);

            return panel;
        }

        public static object Build_7(IServiceProvider provider)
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
