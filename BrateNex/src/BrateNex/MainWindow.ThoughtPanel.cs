/*
 * Builds one reply's collapsible reasoning section in code: a toggle button whose header holds a
 * chevron and a status label, and below it a bordered markdown body that shows only while the
 * section is open. Every binding resolves against the inherited DataContext. Font families are
 * looked up through ProvideStaticResource, using the service provider handed to BuildThought.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace BrateNex
{
    public partial class MainWindow : Window
    {
        private partial class ReplyBuilders
        {
            /// <summary>
            /// Builds the reasoning section for one reply; every binding resolves against the
            /// inherited DataContext, which must expose IsOpen, IsThinking and Text.
            /// </summary>
            public static object BuildThought(IServiceProvider serviceProvider)
            {
                // The root stacks the header toggle above the body, with a 4-pixel gap between
                // them.
                var root = new StackPanel();
                root.Spacing = 4;

                var toggle = new ToggleButton();
                root.Children.Add(toggle);
                toggle.Classes.Add("think");
                toggle.Classes.Add("tap");
                // Two-way toggle state is the single source for expansion: the chevron's "open"
                // class and the body's visibility bind to the same IsOpen path, so they stay
                // in step.
                toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsOpen"));

                var header = new StackPanel();
                // The header panel is the toggle's content, so clicking the chevron or the label
                // flips IsOpen.
                toggle.Content = header;
                header.Orientation = Orientation.Horizontal;
                header.Spacing = 6;

                var chevron = new PathIcon();
                header.Children.Add(chevron);
                chevron.Classes.Add("chev");
                // Adds the "open" class while IsOpen is true and removes it otherwise; styles
                // keyed on "chev.open" handle the turn.
                chevron.BindClass("open", new Binding("IsOpen"), null);
                chevron.Width = 7;
                chevron.Height = 7;
                // Brush values are ARGB; the top byte 0xFF makes this colour opaque, while the
                // done label's 0x94 leaves it partly transparent.
                chevron.Foreground = new ImmutableSolidColorBrush(0xFFA70022);
                // The path draws a closed triangle that points right; the "chev.open" styles turn
                // it when the section is open.
                chevron.Data = Geometry.Parse("M8,5 L16,12 L8,19 Z");

                var thinkingLabel = new TextBlock();
                header.Children.Add(thinkingLabel);
                thinkingLabel.Classes.Add("pulse");
                thinkingLabel.Text = "Přemýšlím…";
                // The two labels bind to IsThinking and to its negation (the "!" prefix in the
                // binding path), so the pulsing label shows while thinking and the other shows
                // afterwards.
                thinkingLabel.Bind(Visual.IsVisibleProperty, new Binding("IsThinking"));
                thinkingLabel.SetValue(TextBlock.FontFamilyProperty, ProvideStaticResource(serviceProvider, "Poppins"));
                thinkingLabel.FontSize = 12;
                thinkingLabel.Foreground = new ImmutableSolidColorBrush(0xFFA70022);

                var doneLabel = new TextBlock();
                header.Children.Add(doneLabel);
                doneLabel.Text = "Myšlenkový postup";
                doneLabel.Bind(Visual.IsVisibleProperty, new Binding("!IsThinking"));
                doneLabel.SetValue(TextBlock.FontFamilyProperty, ProvideStaticResource(serviceProvider, "Poppins"));
                doneLabel.FontSize = 12;
                doneLabel.Foreground = new ImmutableSolidColorBrush(0x94252525);

                var body = new Border();
                root.Children.Add(body);
                // The body binds to the same IsOpen path as the toggle, so collapsing the section
                // removes it from layout entirely.
                body.Bind(Visual.IsVisibleProperty, new Binding("IsOpen"));
                body.Margin = new Thickness(3, 0, 0, 0);
                body.Padding = new Thickness(10, 2, 0, 2);
                // Only the left edge gets a 2-pixel border, which draws a vertical rule; the
                // margin and the 10-pixel left padding set the rule and the text apart.
                body.BorderThickness = new Thickness(2, 0, 0, 0);
                body.BorderBrush = new ImmutableSolidColorBrush(0x28E20B16);

                var markdown = new MarkdownView();
                body.Child = markdown;
                markdown.Spacing = 5;
                markdown.SetValue(MarkdownView.HeadingFontFamilyProperty, ProvideStaticResource(serviceProvider, "Poppins"));
                // Font, size, style and foreground are set as TextElement properties on the
                // markdown view so its text inherits them; headings take their own font from
                // HeadingFontFamilyProperty.
                markdown.SetValue(TextElement.FontFamilyProperty, ProvideStaticResource(serviceProvider, "Lora"));
                TextElement.SetFontSize(markdown, 12.5);
                TextElement.SetFontStyle(markdown, FontStyle.Italic);
                TextElement.SetForeground(markdown, new ImmutableSolidColorBrush(0x8C252525));
                markdown.Bind(MarkdownView.TextProperty, new Binding("Text"));

                return root;
            }

            /// <summary>
            /// Wraps StaticResourceExtension so code-built controls resolve resource keys through
            /// the same service provider a XAML-loaded template would use.
            /// </summary>
            private static object ProvideStaticResource(IServiceProvider serviceProvider, string key)
            {
                return new StaticResourceExtension(key).ProvideValue(serviceProvider);
            }
        }
    }
}
