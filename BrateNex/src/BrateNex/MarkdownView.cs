/*
 * Renders a Markdown string as a vertical stack of Avalonia controls, one top-level control per
 * block. Setting Text runs parse, which splits the lines into Block records, and then render,
 * which compares them by index with the blocks already shown. Equal blocks keep their control, and
 * blocks with the same kind, level and marker are updated in place by refresh. Any other block
 * gets a new control from create that fades in, and surplus trailing controls fade out. Inline
 * text becomes styled Runs through append, and math goes through latex, which rewrites a LaTeX
 * subset as plain Unicode.
 */
using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;


namespace BrateNex;

public sealed partial class MarkdownView : StackPanel
{
    /// <summary>
    /// The Markdown source; every change re-parses the whole string and reconciles the shown
    /// controls against the new blocks.
    /// </summary>
    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<MarkdownView, string>(nameof(Text));

    /// <summary>
    /// Font for headings, list numbers and table header cells; changing it rebuilds every control
    /// because create copies it into each one.
    /// </summary>
    public static readonly StyledProperty<FontFamily> HeadingFontFamilyProperty =
        AvaloniaProperty.Register<MarkdownView, FontFamily>(
            nameof(HeadingFontFamily),
            FontFamily.Default);

    /// <summary>
    /// Shared brushes: accent colors markers, links and inline code; line draws rules, quote bars
    /// and nested bullets; surface and surface_border frame code blocks and tables; code_background
    /// shades inline code; selection highlights selected text.
    /// </summary>
    private static readonly IBrush accent = new SolidColorBrush(Color.Parse("#A70022"));
    private static readonly IBrush line = new SolidColorBrush(Color.Parse("#28E20B16"));
    private static readonly IBrush surface = new SolidColorBrush(Color.Parse("#B3FFFFFF"));
    private static readonly IBrush surface_border = new SolidColorBrush(Color.Parse("#1AE20B16"));
    private static readonly IBrush code_background = new SolidColorBrush(Color.Parse("#12E20B16"));
    private static readonly IBrush selection = new SolidColorBrush(Color.Parse("#63DE2121"));
    /// <summary>
    /// Comma-separated fallback list for code text, so the first available family in the list is
    /// used.
    /// </summary>
    private static readonly FontFamily mono = new("Cascadia Mono, Consolas, Courier New");

    /// <summary>
    /// Shown blocks in document order, each paired with its top-level control; entry i matches
    /// block i of the last parse. Controls that are fading out have already left this list but may
    /// still be in Children.
    /// </summary>
    private readonly List<(Block Block, Control Control)> rendered = new();

    /// <summary>
    /// One transition set shared by every fading control; its 180 ms duration matches the delay
    /// render waits before removing a faded control.
    /// </summary>
    private static readonly Transitions fade_transitions =
    [
        new DoubleTransition
        {
            Property = OpacityProperty,
            Duration = TimeSpan.FromMilliseconds(180),
            Easing = new CubicEaseOut()
        }
    ];

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public FontFamily HeadingFontFamily
    {
        get => GetValue(HeadingFontFamilyProperty);
        set => SetValue(HeadingFontFamilyProperty, value);
    }

    public MarkdownView()
    {
        Spacing = 7;
    }

    /// <summary>
    /// A Text change reconciles incrementally. A font size or heading font change clears both the
    /// list and Children first, because sizes and families are copied into controls at creation and
    /// refresh never revisits them, so every block goes through create again.
    /// </summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == TextProperty)
        {
            render();
            return;
        }

        if (change.Property == TextElement.FontSizeProperty || change.Property == HeadingFontFamilyProperty)
        {
            rendered.Clear();
            Children.Clear();
            render();
        }
    }

    /// <summary>
    /// Reconciles by position. For example, going from "Hi\n\nA" to "Hi\n\nAb" keeps the first
    /// paragraph control because its record is equal, and refreshes the second in place with no
    /// fade.
    /// </summary>
    private void render()
    {
        var blocks = parse(Text ?? "");

        for (var index = 0; index < blocks.Count; index++)
        {
            // Block is a record, so == compares Kind, Text, Level and Marker by value; an
            // identical block keeps its control untouched.
            if (index < rendered.Count && rendered[index].Block == blocks[index])
                continue;

            // The block has the same shape but different text, so the existing control is updated
            // and only the stored block is swapped.
            if (index < rendered.Count && refresh(rendered[index], blocks[index]))
            {
                rendered[index] = (blocks[index], rendered[index].Control);
                continue;
            }

            // New controls start transparent. The change to 1 is posted to the dispatcher, so it
            // runs after this pass and the Opacity transition animates the rise from 0.
            var control = create(blocks[index]);
            control.Transitions = fade_transitions;
            control.Opacity = 0d;

            if (index < rendered.Count)
            {
                // Child positions can differ from list indexes while removed controls are still
                // fading, so the code looks up the old control's actual slot in Children.
                Children[Children.IndexOf(rendered[index].Control)] = control;
                rendered[index] = (blocks[index], control);
            }
            else
            {
                // Appended controls go right after the last tracked control, or at the front when
                // none is tracked. This places them ahead of any controls still fading out at the
                // end.
                Children.Insert(rendered.Count == 0 ? 0 : Children.IndexOf(rendered[^1].Control) + 1, control);
                rendered.Add((blocks[index], control));
            }

            Dispatcher.UIThread.Post(() => control.Opacity = 1);
        }

        // Blocks beyond the new count are dropped from the end. Each of their controls fades out,
        // stops taking pointer input, and leaves Children after the 180 ms the fade needs.
        while (rendered.Count > blocks.Count)
        {
            var doomed = rendered[^1].Control;
            rendered.RemoveAt(rendered.Count - 1);
            doomed.Transitions = fade_transitions;
            doomed.Opacity = 0;
            doomed.IsHitTestVisible = false;

            Dispatcher.UIThread.Post(async () =>
            {
                await Task.Delay(180);
                Children.Remove(doomed);
            });
        }
    }

    /// <summary>
    /// Tries to reuse a control for a changed block and returns false when it can't, which makes
    /// render create a new one. Kind, Level and Marker must all match because they decide the
    /// control's type, indent, scale or marker. Each case also checks that the control has the tree
    /// create builds for that kind. Rule falls to default, and a table that lost rows or columns
    /// fails inside lay.
    /// </summary>
    private bool refresh((Block Block, Control Control) current, Block next)
    {
        if (current.Block.Kind != next.Kind ||
            current.Block.Level != next.Level ||
            current.Block.Marker != next.Marker)
            return false;

        switch (next.Kind)
        {
            case Kind.Paragraph:
            case Kind.Heading:
                return fill(current.Control as SelectableTextBlock, next.Text);
            case Kind.Bullet:
            case Kind.Number:
                // create adds the marker first and the text second, so the text is always child 1.
                return current.Control is Grid { Children.Count: 2 } row &&
                    fill(row.Children[1] as SelectableTextBlock, next.Text);
            case Kind.Quote:
                return current.Control is Border { Child: SelectableTextBlock text } &&
                    fill(text, next.Text);
            case Kind.Code:
                return current.Control is Border
                {
                    Child: ScrollViewer { Content: SelectableTextBlock code }
                } &&
                    set_text(code, next.Text);
            case Kind.Math:
                // Math controls hold converted plain text, not inlines, so the source goes through
                // latex again.
                return set_text(current.Control as SelectableTextBlock, latex(next.Text));
            case Kind.Table:
                return current.Control is Border
                {
                    Child: ScrollViewer { Content: Grid table }
                } &&
                    lay(table, next.Text, TextElement.GetFontSize(this));
            default:
                return false;
        }
    }

    /// <summary>
    /// Replaces all inlines of the block with a fresh parse of the markdown; returns false when the
    /// target is missing or has no inline collection.
    /// </summary>
    private static bool fill(SelectableTextBlock? target, string markdown)
    {
        if (target?.Inlines is null)
            return false;

        target.Inlines.Clear();
        target.Inlines.AddRange(inlines(markdown));
        return true;
    }

    /// <summary>
    /// Used for code and math, which show plain text without inline parsing.
    /// </summary>
    private static bool set_text(SelectableTextBlock? target, string text)
    {
        if (target is null)
            return false;

        target.Text = text;
        return true;
    }

    /// <summary>
    /// Turns source text into blocks in one pass over the lines, after stripping carriage returns.
    /// Each structural line first flushes any pending paragraph. Lines that match nothing join the
    /// paragraph with a single space, and a blank line ends it. Checks run in a fixed order, so "-
    /// - -" becomes a rule before the bullet test sees it.
    /// </summary>
    private static List<Block> parse(string text)
    {
        var blocks = new List<Block>();
        var lines = text.Replace("\r", "").Split('\n');
        var paragraph = new StringBuilder();

        void flush()
        {
            if (paragraph.Length == 0)
                return;

            blocks.Add(new Block(Kind.Paragraph, paragraph.ToString()));
            paragraph.Clear();
        }

        for (var index = 0; index < lines.Length; index++)
        {
            var raw = lines[index];
            var trimmed = raw.Trim();

            // Fenced code keeps its inner lines verbatim, indentation included. The inner loop
            // stops on the closing fence, and the outer loop's increment then skips that fence.
            // Without a closing fence, the block runs to the end of the text.
            if (trimmed.StartsWith("```"))
            {
                flush();
                var code = new List<string>();
                index++;

                for (; index < lines.Length && !lines[index].Trim().StartsWith("```"); index++)
                    code.Add(lines[index]);

                blocks.Add(new Block(Kind.Code, string.Join("\n", code)));
                continue;
            }

            // Display math opens with $$ or \[, both two characters long, hence trimmed[2..]. It
            // closes with $$ or \] to match the opener.
            if (trimmed.StartsWith("$$") || trimmed.StartsWith(@"\["))
            {
                flush();
                var delimiter = trimmed.StartsWith("$$") ? "$$" : @"\]";
                var first = trimmed[2..];
                var end = first.IndexOf(delimiter, StringComparison.Ordinal);

                // When opener and closer are on one line, the formula between them is the whole
                // block, and anything after the closer is dropped.
                if (end >= 0)
                    blocks.Add(new Block(Kind.Math, first[..end].Trim()));
                else
                {
                    // Multi-line formulas collect each following line up to the closer and keep
                    // only the part before it. The trimmed parts are joined with spaces, so "$$ a
                    // +" then "b $$" gives "a + b". An unclosed formula takes the rest of the
                    // text.
                    var formula = new List<string> { first };
                    index++;

                    for (; index < lines.Length; index++)
                    {
                        var next = lines[index];
                        var closing = next.IndexOf(delimiter, StringComparison.Ordinal);

                        if (closing >= 0)
                        {
                            formula.Add(next[..closing]);
                            break;
                        }

                        formula.Add(next);
                    }

                    blocks.Add(new Block(Kind.Math, string.Join(" ", formula.Select(part => part.Trim())).Trim()));
                }

                continue;
            }

            if (trimmed.Length == 0)
            {
                flush();
                continue;
            }

            // Level is the count of leading hashes, 1 to 6, and later scales the font in create.
            if (heading_pattern().Match(trimmed) is { Success: true } heading)
            {
                flush();

                blocks.Add(new Block(
                    Kind.Heading,
                    heading.Groups[2].Value.TrimEnd(),
                    heading.Groups[1].Length));

                continue;
            }

            if (rule_pattern().IsMatch(trimmed))
            {
                flush();
                blocks.Add(new Block(Kind.Rule, ""));
                continue;
            }

            // A table needs a row starting with '|' directly followed by a separator line. The
            // separator is skipped and not stored, so row 0 of the block text is the header.
            // Following lines that start with '|' are body rows.
            if (trimmed.StartsWith('|') && index + 1 < lines.Length && separator_pattern().IsMatch(lines[index + 1].Trim()))
            {
                flush();
                var rows = new List<string> { trimmed };
                index += 2;

                for (; index < lines.Length && lines[index].Trim().StartsWith('|'); index++)
                    rows.Add(lines[index].Trim());

                // Steps back onto the last table row so the outer loop's increment lands on the
                // first line after the table.
                index--;
                blocks.Add(new Block(Kind.Table, string.Join("\n", rows)));
                continue;
            }

            // List patterns match the untrimmed line so leading whitespace can become the nesting
            // level.
            if (bullet_pattern().Match(raw) is { Success: true } bullet)
            {
                flush();
                blocks.Add(new Block(Kind.Bullet, bullet.Groups[2].Value.Trim(), indent(bullet.Groups[1].Value)));
                continue;
            }

            // The marker keeps the written number but always ends with a period, so "3)" and "3."
            // render alike.
            if (number_pattern().Match(raw) is { Success: true } numbered)
            {
                flush();
                blocks.Add(new Block(
                    Kind.Number,
                    numbered.Groups[3].Value.Trim(),
                    indent(numbered.Groups[1].Value),
                    $"{numbered.Groups[2].Value}."));

                continue;
            }

            if (trimmed.StartsWith('>'))
            {
                flush();
                var quote = trimmed.TrimStart('>').Trim();

                // Consecutive '>' lines merge into one quote joined by spaces; a blank or other
                // line in between starts a new quote.
                if (blocks.Count > 0 &&
                    blocks[^1].Kind == Kind.Quote &&
                    index > 0 &&
                    lines[index - 1].Trim().StartsWith('>'))
                    blocks[^1] = blocks[^1] with { Text = $"{blocks[^1].Text} {quote}" };
                else
                    blocks.Add(new Block(Kind.Quote, quote));

                continue;
            }

            // An indented line directly below a list item, with no paragraph pending, continues
            // that item's text. raw[0] exists because trimmed is non-empty.
            if (paragraph.Length == 0 &&
                char.IsWhiteSpace(raw[0]) &&
                blocks.Count > 0 &&
                blocks[^1].Kind is Kind.Bullet or Kind.Number &&
                index > 0 &&
                lines[index - 1].Trim().Length > 0)
            {
                blocks[^1] = blocks[^1] with { Text = $"{blocks[^1].Text} {trimmed}" };
                continue;
            }

            paragraph.Append(paragraph.Length > 0 ? " " : "").Append(trimmed);
        }

        flush();
        return blocks;
    }

    /// <summary>
    /// Gets the nesting level from leading whitespace. A tab counts as four spaces, every two
    /// spaces add a level, and the result is capped at 6. For example, two spaces give 1, one tab
    /// gives 2, and fourteen spaces give 6.
    /// </summary>
    private static int indent(string whitespace) =>
        Math.Min((whitespace.Replace("\t", "    ").Length) / 2, 6);

    /// <summary>
    /// Builds the control for a block. All sizes scale with the inherited font size read here,
    /// which is why a font size change must rebuild everything. refresh and lay pattern-match the
    /// control shapes made here, so changing a layout means changing those checks too.
    /// </summary>
    private Control create(Block block)
    {
        var size = TextElement.GetFontSize(this);

        switch (block.Kind)
        {
            case Kind.Heading:
            {
                var heading = text_block(block.Text);
                heading.FontFamily = HeadingFontFamily;
                heading.FontWeight = FontWeight.SemiBold;
                // For example, with a font size of 14, level 1 is 18.9, level 2 is 16.8, level 3
                // is about 15.1, and levels 4 to 6 stay at 14.
                heading.FontSize = size * block.Level switch
                {
                    1 => 1.35,
                    2 => 1.2,
                    3 => 1.08,
                    _ => 1
                };
                heading.Margin = new Thickness(0, 4, 0, 0);
                return heading;
            }
            case Kind.Bullet or Kind.Number:
            {
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("auto,*") };
                // Each nesting level indents 9 units; top-level bullets use the accent brush and
                // nested ones the paler line brush.
                row.Margin = new Thickness(block.Level * 9, 0, 0, 0);

                Control marker = block.Kind == Kind.Bullet
                    ? new Ellipse
                    {
                        Width = 4.5,
                        Height = 4.5,
                        Fill = block.Level == 0 ? accent : line,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(3, size * 0.58, 10, 0)
                    }
                    : new TextBlock
                    {
                        Text = block.Marker,
                        FontFamily = HeadingFontFamily,
                        FontSize = size * 0.88,
                        Foreground = accent,
                        MinWidth = 18,
                        Margin = new Thickness(0, size * 0.1, 6, 0)
                    };

                var text = text_block(block.Text);
                Grid.SetColumn(text, 1);
                row.Children.Add(marker);
                row.Children.Add(text);
                return row;
            }
            case Kind.Quote:
            {
                var text = text_block(block.Text);
                text.Opacity = 0.8;
                return new Border
                {
                    BorderBrush = line,
                    BorderThickness = new Thickness(2, 0, 0, 0),
                    Padding = new Thickness(10, 2, 0, 2),
                    Child = text
                };
            }
            case Kind.Code:
            {
                // Code text is set as plain Text, so Markdown inside a fence is shown literally.
                var text = new SelectableTextBlock
                {
                    Text = block.Text,
                    FontFamily = mono,
                    FontSize = size * 0.86,
                    FontStyle = FontStyle.Normal,
                    SelectionBrush = selection
                };

                return new Border
                {
                    Background = surface,
                    BorderBrush = surface_border,
                    BorderThickness = new Thickness(0.5),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(12, 9),
                    Child = scroller(text)
                };
            }
            case Kind.Math:
            {
                // Display math is converted once to Unicode and shown centered and italic.
                var text = new SelectableTextBlock
                {
                    Text = latex(block.Text),
                    FontSize = size * 1.05,
                    FontStyle = FontStyle.Italic,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    SelectionBrush = selection,
                    Margin = new Thickness(0, 2)
                };

                return text;
            }
            case Kind.Rule:
                return new Border
                {
                    Height = 0.5,
                    Background = line,
                    Margin = new Thickness(0, 4)
                };
            case Kind.Table:
                return table(block.Text, size);
            default:
                return text_block(block.Text);
        }
    }

    /// <summary>
    /// Fits a table grid to new source and returns false when the table shrank in rows or columns,
    /// since cells are only ever added. A cache of each cell's raw text lives in grid.Tag, so
    /// unchanged cells are skipped and only changed ones are re-parsed. Header styling is applied
    /// only when a row 0 cell is created.
    /// </summary>
    private bool lay(Grid grid, string source, double size)
    {
        var rows = source.Split('\n').Select(cells).ToList();
        // Rows may differ in cell count: the widest row sets the column count, and short rows get
        // empty cells.
        var columns = rows.Max(row => row.Count);

        if (rows.Count < grid.RowDefinitions.Count || columns < grid.ColumnDefinitions.Count)
            return false;

        var cache = grid.Tag as Dictionary<(int Row, int Column), string>
                    ?? new Dictionary<(int Row, int Column), string>();
        grid.Tag = cache;

        // Definitions are only added; the check above rules out shrinking.
        while (grid.ColumnDefinitions.Count < columns)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        while (grid.RowDefinitions.Count < rows.Count)
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        foreach (var item in grid.Children.OfType<Border>())
        {
            var row = Grid.GetRow(item);
            var column = Grid.GetColumn(item);
            var raw = column < rows[row].Count ? rows[row][column] : "";
            // Draws inner grid lines: a right edge except on the last column, and a bottom edge
            // except on the last row. In a 3 by 2 table, cell (0,0) gets both, (2,0) only the
            // right edge, and (2,1) neither. Existing cells are rechecked because a former last
            // row or column may no longer be last.
            var border = new Thickness(
                0,
                0,
                column < columns - 1 ? 0.5 : 0,
                row < rows.Count - 1 ? 0.5 : 0);

            if (item.BorderThickness != border)
                item.BorderThickness = border;

            // Every existing cell has a cache entry, because cells are cached when created below.
            if (cache[(row, column)] == raw) continue;
            fill(item.Child as SelectableTextBlock, raw);
            cache[(row, column)] = raw;
        }

        for (var row = 0; row < rows.Count; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                // Positions already in the cache have a Border in the grid, so only new positions
                // get one.
                if (cache.ContainsKey((row, column))) continue;
                var raw = column < rows[row].Count ? rows[row][column] : "";
                var text = text_block(raw);
                text.TextWrapping = TextWrapping.NoWrap;

                if (row == 0)
                {
                    text.FontFamily = HeadingFontFamily;
                    text.FontWeight = FontWeight.SemiBold;
                    text.FontSize = size * 0.9;
                }

                var cell = new Border
                {
                    Padding = new Thickness(12, 7),
                    BorderBrush = surface_border,
                    BorderThickness = new Thickness(
                        0,
                        0,
                        column < columns - 1 ? 0.5 : 0,
                        row < rows.Count - 1 ? 0.5 : 0),
                    Child = text
                };

                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, column);
                grid.Children.Add(cell);
                cache[(row, column)] = raw;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds a fresh grid through lay, which on an empty grid always returns true. It frames the
    /// grid in a left-aligned, clipped, rounded border.
    /// </summary>
    private Control table(string source, double size)
    {
        var grid = new Grid();
        lay(grid, source, size);

        return new Border
        {
            Background = surface,
            BorderBrush = surface_border,
            BorderThickness = new Thickness(0.5),
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = scroller(grid)
        };
    }

    /// <summary>
    /// Wraps content for horizontal-only scrolling. Whenever the extent or viewport changes, the
    /// content gets an 11 unit bottom margin if it is wider than the viewport by more than half a
    /// unit, and none otherwise. This leaves room under it for the auto horizontal scroll bar.
    /// </summary>
    private static ScrollViewer scroller(Control content)
    {
        var viewer = new ScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        viewer.PropertyChanged += (_, change) =>
        {
            if (change.Property != ScrollViewer.ExtentProperty &&
                change.Property != ScrollViewer.ViewportProperty)
                return;

            var overflow = viewer.Extent.Width > viewer.Viewport.Width + 0.5;
            content.Margin = new Thickness(0, 0, 0, overflow ? 11 : 0);
        };

        return viewer;
    }

    /// <summary>
    /// Splits a table row into trimmed cells after dropping one outer pipe at each end. For
    /// example, "| a | b |" gives "a" and "b", and "a|b" gives the same.
    /// </summary>
    private static List<string> cells(string row)
    {
        var trimmed = row.Trim();
        if (trimmed.StartsWith('|')) trimmed = trimmed[1..];
        if (trimmed.EndsWith('|')) trimmed = trimmed[..^1];
        return trimmed.Split('|').Select(cell => cell.Trim()).ToList();
    }

    /// <summary>
    /// Creates a wrapping selectable text block whose inlines come from the Markdown, creating the
    /// inline collection first when the control has none.
    /// </summary>
    private static SelectableTextBlock text_block(string markdown)
    {
        var text = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            SelectionBrush = selection
        };

        text.Inlines ??= new InlineCollection();
        text.Inlines.AddRange(inlines(markdown));
        return text;
    }

    private static List<Inline> inlines(string text)
    {
        var result = new List<Inline>();
        append(text, Style.None, result);
        return result;
    }

    /// <summary>
    /// Parses inline markup recursively. Plain characters collect in a buffer that is flushed as
    /// one Run with the current style before any span. Bold, strike, italic and link text recurse
    /// with their flag added, so nested markup combines flags, while code and math content is
    /// emitted as is. Checks run in a fixed order at each position: escape, code, math, link,
    /// double markers, strike, then single markers, so "**" is never read as two italic markers.
    /// </summary>
    private static void append(string text, Style style, List<Inline> result)
    {
        var plain = new StringBuilder();

        void flush()
        {
            if (plain.Length == 0)
                return;

            result.Add(run(plain.ToString(), style));
            plain.Clear();
        }

        for (var index = 0; index < text.Length;)
        {
            var character = text[index];

            // A backslash before one of these punctuation characters outputs that character
            // literally and skips both; other backslashes stay as text.
            if (character == '\\' && index + 1 < text.Length && @"\`*_{}[]()#+-.!|~$>".Contains(text[index + 1]))
            {
                plain.Append(text[index + 1]);
                index += 2;
                continue;
            }

            if (character == '`')
            {
                var end = text.IndexOf('`', index + 1);

                // Only a non-empty span counts; an empty pair or an unclosed backtick falls
                // through and stays plain. Thin spaces pad the code run on both sides.
                if (end > index + 1)
                {
                    flush();
                    result.Add(run("\u2009" + text[(index + 1)..end] + "\u2009", style | Style.Code));
                    index = end + 1;
                    continue;
                }
            }

            // Inline math needs a non-space after the opening $, a non-space before the closing $,
            // and no digit right after it. In "costs $5 and $10", the candidate span ends in a
            // space, so both dollar signs stay as text.
            if (character == '$' &&
                index + 1 < text.Length &&
                !char.IsWhiteSpace(text[index + 1]))
            {
                var end = text.IndexOf('$', index + 1);

                if (end > index + 1 &&
                    !char.IsWhiteSpace(text[end - 1]) &&
                    (end + 1 >= text.Length || !char.IsDigit(text[end + 1])))
                {
                    flush();
                    result.Add(run(text[(index + 1)..end], style | Style.Math));
                    index = end + 1;
                    continue;
                }
            }

            // A link is [label](target): the label is parsed with the Link flag and the target is
            // dropped. Without a later "](" and a ")" after it, the bracket stays plain.
            if (character == '[')
            {
                var separator = text.IndexOf("](", index + 1, StringComparison.Ordinal);
                var end = separator > index ? text.IndexOf(')', separator + 2) : -1;

                if (end > separator)
                {
                    flush();
                    append(text[(index + 1)..separator], style | Style.Link, result);
                    index = end + 1;
                    continue;
                }
            }

            if (delimited(text, index, "**", out var inner, out var next) ||
                delimited(text, index, "__", out inner, out next))
            {
                flush();
                append(inner, style | Style.Bold, result);
                index = next;
                continue;
            }

            if (delimited(text, index, "~~", out inner, out next))
            {
                flush();
                append(inner, style | Style.Strike, result);
                index = next;
                continue;
            }

            if (delimited(text, index, "*", out inner, out next) ||
                delimited(text, index, "_", out inner, out next))
            {
                flush();
                append(inner, style | Style.Italic, result);
                index = next;
                continue;
            }

            plain.Append(character);
            index++;
        }

        flush();
    }

    /// <summary>
    /// Tests whether a span delimited by marker starts at start, returning its inner text and the
    /// index just past the closing marker. The opener must be followed by a non-space, a single
    /// marker must not be doubled, and an underscore opener must not follow a letter or digit. So
    /// "snake_case_name" stays plain.
    /// </summary>
    private static bool delimited(
        string text,
        int start,
        string marker,
        out string inner,
        out int next)
    {
        inner = "";
        next = start;

        if (string.CompareOrdinal(text, start, marker, 0, marker.Length) != 0)
            return false;

        var end = start + marker.Length;
        if (end >= text.Length || char.IsWhiteSpace(text[end])) return false;

        var single = marker.Length == 1;
        if (single && text[end] == marker[0])
            return false;

        if (marker[0] == '_' && start > 0 && char.IsLetterOrDigit(text[start - 1]))
            return false;

        // close > end keeps the inner text non-empty; a closer found right at end stops the search
        // with no match. A closer preceded by a space, touching another copy of a single marker,
        // or (for underscores) followed by a letter or digit is skipped.
        for (var close = text.IndexOf(marker, end, StringComparison.Ordinal);
             close > end;
             close = text.IndexOf(marker, close + 1, StringComparison.Ordinal))
        {
            if (char.IsWhiteSpace(text[close - 1])) continue;
            if (single && text[close - 1] == marker[0]) continue;
            if (single && close + 1 < text.Length && text[close + 1] == marker[0]) continue;

            if (marker[0] == '_' &&
                close + marker.Length < text.Length &&
                char.IsLetterOrDigit(text[close + marker.Length])) continue;

            inner = text[end..close];
            next = close + marker.Length;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Applies flags to one Run in a fixed order: code resets italic to normal, and the link
    /// underline replaces any strikethrough set earlier. Math text is converted by latex here, so
    /// inline math goes through the same conversion as display math.
    /// </summary>
    private static Run run(string text, Style style)
    {
        var run = new Run(style.HasFlag(Style.Math) ? latex(text) : text);

        if (style.HasFlag(Style.Bold)) run.FontWeight = FontWeight.SemiBold;
        if (style.HasFlag(Style.Italic) || style.HasFlag(Style.Math)) run.FontStyle = FontStyle.Italic;
        if (style.HasFlag(Style.Strike)) run.TextDecorations = TextDecorations.Strikethrough;

        if (style.HasFlag(Style.Code))
        {
            run.FontFamily = mono;
            run.FontStyle = FontStyle.Normal;
            run.Background = code_background;
            run.Foreground = accent;
        }

        if (style.HasFlag(Style.Link))
        {
            run.Foreground = accent;
            run.TextDecorations = TextDecorations.Underline;
        }

        return run;
    }

    /// <summary>
    /// Maps LaTeX command names, without the backslash, to Unicode. Spacing commands become spaces,
    /// and \!, \left and \right disappear. Unlisted names stay as their bare name.
    /// </summary>
    private static readonly Dictionary<string, string> symbols = new()
    {
        ["times"] = "×",
        ["cdot"] = "·",
        ["div"] = "÷",
        ["pm"] = "±",
        ["mp"] = "∓",
        ["le"] = "≤",
        ["leq"] = "≤",
        ["ge"] = "≥",
        ["geq"] = "≥",
        ["ne"] = "≠",
        ["neq"] = "≠",
        ["approx"] = "≈",
        ["equiv"] = "≡",
        ["infty"] = "∞",
        ["to"] = "→",
        ["rightarrow"] = "→",
        ["Rightarrow"] = "⇒",
        ["leftarrow"] = "←",
        ["sum"] = "Σ",
        ["prod"] = "Π",
        ["int"] = "∫",
        ["partial"] = "∂",
        ["circ"] = "°",
        ["degree"] = "°",
        ["alpha"] = "α",
        ["beta"] = "β",
        ["gamma"] = "γ",
        ["delta"] = "δ",
        ["Delta"] = "Δ",
        ["epsilon"] = "ε",
        ["theta"] = "θ",
        ["lambda"] = "λ",
        ["mu"] = "μ",
        ["pi"] = "π",
        ["sigma"] = "σ",
        ["Sigma"] = "Σ",
        ["phi"] = "φ",
        ["omega"] = "ω",
        ["Omega"] = "Ω",
        ["ldots"] = "…",
        ["cdots"] = "⋯",
        ["quad"] = " ",
        ["qquad"] = "  ",
        [","] = " ",
        [";"] = " ",
        [":"] = " ",
        [" "] = " ",
        ["!"] = "",
        ["left"] = "",
        ["right"] = ""
    };

    /// <summary>
    /// Parallel strings: the character at an index in a from string maps to the character at the
    /// same index in its to string, so both must keep equal length and order.
    /// </summary>
    private const string superscript_from = "0123456789+-=()ni";
    private const string superscript_to = "⁰¹²³⁴⁵⁶⁷⁸⁹⁺⁻⁼⁽⁾ⁿⁱ";
    private const string subscript_from = "0123456789+-=()aeoxhklmnpstijruv";
    private const string subscript_to = "₀₁₂₃₄₅₆₇₈₉₊₋₌₍₎ₐₑₒₓₕₖₗₘₙₚₛₜᵢⱼᵣᵤᵥ";

    /// <summary>
    /// Rewrites a LaTeX subset as plain Unicode in steps whose order matters: text wrappers,
    /// fractions, roots, command names, then scripts. Finally, leftover braces are removed and runs
    /// of whitespace collapse. For example, "\frac{a+b}{2}" becomes "(a+b)/2" and "x^{10}" becomes
    /// "x¹⁰".
    /// </summary>
    private static string latex(string source)
    {
        var result = text_command_pattern().Replace(source, match => match.Groups[1].Value);
        string previous;

        // Fractions repeat until nothing changes, because the pattern only matches arguments
        // without braces, so inner fractions go first. For example, \frac{\frac{a}{b}}{c} becomes
        // \frac{a/b}{c} and then (a/b)/c.
        do
        {
            previous = result;

            result = fraction_pattern().Replace(
                result,
                match => $"{group(match.Groups[1].Value)}/{group(match.Groups[2].Value)}");
        } while (result != previous);

        result = root_pattern().Replace(result, match => $"√{group(match.Groups[1].Value)}");

        result = command_pattern().Replace(result, match =>
            symbols.TryGetValue(match.Groups[1].Value, out var symbol)
                ? symbol
                : match.Groups[1].Value);

        result = script_pattern().Replace(result, match =>
        {
            // Group 2 holds braced content and group 3 a single word character.
            var content = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
            return match.Groups[1].Value == "^"
                ? convert(content, superscript_from, superscript_to, "^")
                : convert(content, subscript_from, subscript_to, "_");
        });

        return space_pattern().Replace(result.Replace("{", "").Replace("}", ""), " ").Trim();
    }

    /// <summary>
    /// Wraps fraction and root arguments in parentheses when they contain a space or an operator,
    /// so "a+b" becomes "(a+b)" and "x" stays "x".
    /// </summary>
    private static string group(string content) =>
        content.Trim().Any(c => char.IsWhiteSpace(c) || "+-*/×·".Contains(c))
            ? $"({content.Trim()})"
            : content.Trim();

    /// <summary>
    /// Maps every character to its script form when all of them have one. Otherwise it keeps the
    /// text behind its ^ or _ prefix, in parentheses if it has whitespace. For example, a
    /// superscript "2n" gives "²ⁿ", while "ab" gives "^ab".
    /// </summary>
    private static string convert(string content, string from, string to, string prefix)
    {
        if (!content.All(c => from.Contains(c)))
            return content.Any(char.IsWhiteSpace) ? $"{prefix}({content})" : prefix + content;

        return string.Concat(content.Select(c => to[from.IndexOf(c)]));
    }

    // A closing run of '#' counts only after a space, so "## Jazyk C#" keeps its last hash.
    [GeneratedRegex(@"^(#{1,6})\s+(.*?)(?:(?<=\s)#+)?\s*$")]
    private static partial Regex heading_pattern();

    /// <summary>
    /// Matches three or more of the same character among -, * and _, with optional spaces between,
    /// such as "- - -" or "***"; mixed characters don't match.
    /// </summary>
    [GeneratedRegex(@"^([-*_])(\s*\1){2,}$")]
    private static partial Regex rule_pattern();

    /// <summary>
    /// Separator cells need at least two dashes with optional alignment colons, such as
    /// "|---|:--:|".
    /// </summary>
    [GeneratedRegex(@"^\|?\s*:?-{2,}:?\s*(\|\s*:?-{2,}:?\s*)*\|?$")]
    private static partial Regex separator_pattern();

    [GeneratedRegex(@"^(\s*)[-*+]\s+(.*)$")]
    private static partial Regex bullet_pattern();

    [GeneratedRegex(@"^(\s*)(\d+)[.)]\s+(.*)$")]
    private static partial Regex number_pattern();

    /// <summary>
    /// Unwraps text-style commands to their content when that content has no braces.
    /// </summary>
    [GeneratedRegex(@"\\(?:text|mathrm|mathbf|mathit|operatorname)\{([^{}]*)\}")]
    private static partial Regex text_command_pattern();

    [GeneratedRegex(@"\\[dt]?frac\{([^{}]*)\}\{([^{}]*)\}")]
    private static partial Regex fraction_pattern();

    [GeneratedRegex(@"\\sqrt\{([^{}]*)\}")]
    private static partial Regex root_pattern();

    /// <summary>
    /// A command is a run of letters or one of the spacing punctuation commands.
    /// </summary>
    [GeneratedRegex(@"\\([A-Za-z]+|[,;:! ])")]
    private static partial Regex command_pattern();

    [GeneratedRegex(@"([\^_])(?:\{([^{}]*)\}|(\w))")]
    private static partial Regex script_pattern();

    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex space_pattern();

    private enum Kind { Paragraph, Heading, Bullet, Number, Quote, Code, Math, Rule, Table }

    /// <summary>
    /// Flags combine as append recurses, so bold text inside a link carries both Bold and Link.
    /// </summary>
    [Flags]
    private enum Style
    {
        None = 0,
        Bold = 1,
        Italic = 2,
        Strike = 4,
        Code = 8,
        Math = 16,
        Link = 32
    }

    /// <summary>
    /// Level is the heading level or the list nesting level, and Marker is the list number text.
    /// Value equality of this record is what lets render keep unchanged controls.
    /// </summary>
    private sealed record Block(Kind Kind, string Text, int Level = 0, string Marker = "");
}
