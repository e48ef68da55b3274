/*
 * Builds, in code, the control tree for one tool card in the main window. Every dynamic value
 * comes from a string-path binding against the card's inherited DataContext, so the property names
 * are only checked when the bindings resolve at run time. The card has a one-line header for
 * state, detail, transfer progress, summary and route, and an approval box below it with an
 * optional before/after diff and approve and decline links. FindFont and ApplyFont let the card
 * use theme fonts when they exist and keep the styled default when they don't.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace BrateNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each call returns a new, independent tree, so this can serve as an item template. The three
    /// click handlers are wired here, which means they must live on this window.
    /// </summary>
    private Control BuildToolCard()
    {
        var ink = new ImmutableSolidColorBrush(0xFF252525);
        var faint = new ImmutableSolidColorBrush(0x80252525);
        var accent = new ImmutableSolidColorBrush(0xFFA70022);
        // Avalonia reads a comma-separated family name as a fallback list and uses the first one
        // it can resolve.
        var mono = new FontFamily("Cascadia Mono, Consolas, Courier New");
        // These lookups run once per card. A missing resource gives null, and ApplyFont then
        // leaves the font alone.
        var poppins = FindFont("Poppins");
        var lora = FindFont("Lora");

        // ClipToBounds matters because the context bar below uses negative margins to reach past
        // the border's padding. Without clipping, it would paint outside the card.
        var root = new Border { ClipToBounds = true };
        root.Classes.Add("tool");

        var grid = new Grid();
        root.Child = grid;

        // The bar goes into the grid before the body, so both share one cell and the body draws on
        // top of it. The bar acts as a thin strip along the bottom edge.
        var contextBar = new ProgressBar();
        contextBar.Classes.Add("context");
        contextBar.Bind(Visual.IsVisibleProperty, new Binding("ShowContext"));
        // A 0..1 range means ContextFill is a fraction. For example, 0.25 fills a quarter of the
        // width.
        contextBar.Minimum = 0;
        contextBar.Maximum = 1;
        contextBar.Bind(RangeBase.ValueProperty, new Binding("ContextFill"));
        contextBar.VerticalAlignment = VerticalAlignment.Bottom;
        contextBar.Margin = new Thickness(-10, 0, -12, -6);
        grid.Children.Add(contextBar);

        var body = new StackPanel();
        grid.Children.Add(body);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        body.Children.Add(header);

        var icon = new PathIcon();
        icon.Classes.Add("tool");
        // Toggles the "running" style class on and off as IsRunning changes. Any styling keyed on
        // that class, such as animation, follows the flag without further code.
        icon.BindClass("running", new Binding("IsRunning"), null);
        icon.Width = 11;
        icon.Height = 11;
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Data = Geometry.Parse("M22.7,19L13.6,9.9C14.5,7.6 14,4.9 12.1,3C10.1,1 7.1,0.6 4.7,1.7L9,6L6,9L1.6,4.7C0.4,7.1 0.9,10.1 2.9,12.1C4.8,14 7.5,14.5 9.8,13.6L18.9,22.7C19.3,23.1 19.9,23.1 20.3,22.7L22.6,20.4C23.1,20 23.1,19.3 22.7,19Z");
        header.Children.Add(icon);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.VerticalAlignment = VerticalAlignment.Center;
        ApplyFont(title, poppins);
        title.FontSize = 12;
        title.Foreground = ink;
        header.Children.Add(title);

        var detail = new TextBlock();
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.VerticalAlignment = VerticalAlignment.Center;
        detail.Margin = new Thickness(0, 2, 0, 0);
        detail.MaxWidth = 220;
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        // The converter hides the detail when it is null or an empty string, so no empty text
        // block sits in the header.
        detail.Bind(Visual.IsVisibleProperty, new Binding("Detail") { Converter = StringConverters.IsNotNullOrEmpty });
        detail.FontFamily = mono;
        detail.FontSize = 11;
        detail.Foreground = faint;
        header.Children.Add(detail);

        var separator = new Border
        {
            Width = 0.5,
            Height = 12,
            Background = new ImmutableSolidColorBrush(0x28E20B16),
            VerticalAlignment = VerticalAlignment.Center
        };
        header.Children.Add(separator);

        var awaiting = new TextBlock();
        awaiting.Classes.Add("pulse");
        // This label is static text. Only its visibility follows IsAwaitingApproval, the same flag
        // that shows the approval box below.
        awaiting.Text = "Čeká na schválení";
        awaiting.Bind(Visual.IsVisibleProperty, new Binding("IsAwaitingApproval"));
        awaiting.VerticalAlignment = VerticalAlignment.Center;
        ApplyFont(awaiting, poppins);
        awaiting.FontSize = 11;
        awaiting.Foreground = accent;
        header.Children.Add(awaiting);

        var running = new TextBlock();
        running.Classes.Add("pulse");
        running.Text = "Probíhá…";
        running.Bind(Visual.IsVisibleProperty, new Binding("ShowRunningLabel"));
        running.VerticalAlignment = VerticalAlignment.Center;
        ApplyFont(running, poppins);
        running.FontSize = 11;
        running.Foreground = accent;
        header.Children.Add(running);

        var transferBar = new ProgressBar();
        transferBar.Classes.Add("transfer");
        // The bar, the transfer text and the cancel link all bind visibility to IsTransferring, so
        // they appear and disappear together.
        transferBar.Bind(Visual.IsVisibleProperty, new Binding("IsTransferring"));
        transferBar.Minimum = 0;
        transferBar.Maximum = 1;
        transferBar.Bind(RangeBase.ValueProperty, new Binding("TransferProgress"));
        // While IsIndeterminate is true, the bar shows continuous activity and the bound
        // TransferProgress value has no visible effect.
        transferBar.Bind(ProgressBar.IsIndeterminateProperty, new Binding("IsTransferIndeterminate"));
        header.Children.Add(transferBar);

        var transferText = new TextBlock();
        transferText.Bind(TextBlock.TextProperty, new Binding("TransferText"));
        transferText.Bind(Visual.IsVisibleProperty, new Binding("IsTransferring"));
        transferText.VerticalAlignment = VerticalAlignment.Center;
        ApplyFont(transferText, poppins);
        transferText.FontSize = 11;
        transferText.Foreground = faint;
        header.Children.Add(transferText);

        var cancel = new TextBlock();
        cancel.Classes.Add("link");
        cancel.Text = "Zrušit";
        cancel.Bind(Visual.IsVisibleProperty, new Binding("IsTransferring"));
        cancel.VerticalAlignment = VerticalAlignment.Center;
        // The TextBlock works as a link through PointerPressed. The action therefore fires on
        // press, not on release, and any pointer button triggers it.
        cancel.PointerPressed += cancel_pressed;
        header.Children.Add(cancel);

        var summary = new TextBlock();
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        summary.Bind(Visual.IsVisibleProperty, new Binding("HasSummary"));
        summary.VerticalAlignment = VerticalAlignment.Center;
        summary.MaxWidth = 320;
        summary.TextWrapping = TextWrapping.NoWrap;
        summary.TextTrimming = TextTrimming.CharacterEllipsis;
        ApplyFont(summary, lora);
        summary.FontSize = 12.5;
        summary.Foreground = ink;
        header.Children.Add(summary);

        var route = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        // ShowRoute controls the whole group. Inside it, the two end points hide on their own when
        // their text is empty, while the badge in the middle always stays inside the group.
        route.Bind(Visual.IsVisibleProperty, new Binding("ShowRoute"));
        header.Children.Add(route);

        var routeFrom = new TextBlock();
        routeFrom.Bind(TextBlock.TextProperty, new Binding("RouteFrom"));
        routeFrom.VerticalAlignment = VerticalAlignment.Center;
        routeFrom.MaxWidth = 140;
        // Binds Text and IsVisible to the same RouteFrom path, so a route with no source shows
        // only the badge and the destination.
        routeFrom.Bind(Visual.IsVisibleProperty, new Binding("RouteFrom") { Converter = StringConverters.IsNotNullOrEmpty });
        routeFrom.TextWrapping = TextWrapping.NoWrap;
        routeFrom.TextTrimming = TextTrimming.CharacterEllipsis;
        ApplyFont(routeFrom, lora);
        routeFrom.FontSize = 12.5;
        routeFrom.Foreground = ink;
        route.Children.Add(routeFrom);

        var badge = new Border
        {
            Background = new ImmutableSolidColorBrush(0x0F252525),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The full route description lives in the tooltip, because RouteLabel in the badge is
        // trimmed at 200 units.
        badge.Bind(ToolTip.TipProperty, new Binding("RouteTip"));
        route.Children.Add(badge);

        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("RouteLabel"));
        badgeText.MaxWidth = 200;
        badgeText.TextWrapping = TextWrapping.NoWrap;
        badgeText.TextTrimming = TextTrimming.CharacterEllipsis;
        badgeText.FontFamily = mono;
        badgeText.FontSize = 11.5;
        badgeText.Foreground = ink;
        badge.Child = badgeText;

        var routeTo = new TextBlock();
        routeTo.Bind(TextBlock.TextProperty, new Binding("RouteTo"));
        routeTo.VerticalAlignment = VerticalAlignment.Center;
        routeTo.MaxWidth = 140;
        routeTo.Bind(Visual.IsVisibleProperty, new Binding("RouteTo") { Converter = StringConverters.IsNotNullOrEmpty });
        routeTo.TextWrapping = TextWrapping.NoWrap;
        routeTo.TextTrimming = TextTrimming.CharacterEllipsis;
        ApplyFont(routeTo, lora);
        routeTo.FontSize = 12.5;
        routeTo.Foreground = ink;
        route.Children.Add(routeTo);

        var ask = new Border();
        // The box sits in the body below the header, not inside it, so approval content can take
        // the card's full width and wrap.
        ask.Bind(Visual.IsVisibleProperty, new Binding("IsAwaitingApproval"));
        ask.Classes.Add("ask");
        body.Children.Add(ask);

        var askPanel = new StackPanel { Spacing = 7 };
        ask.Child = askPanel;

        var askHeader = new StackPanel { Spacing = 1 };
        askPanel.Children.Add(askHeader);

        var askTitle = new TextBlock();
        // Paths starting with "Approval." resolve through the Approval object on the DataContext.
        // The box gets its data there, not from the card's own properties.
        askTitle.Bind(TextBlock.TextProperty, new Binding("Approval.Title"));
        ApplyFont(askTitle, poppins);
        askTitle.FontSize = 12;
        askTitle.Foreground = ink;
        askHeader.Children.Add(askTitle);

        // SelectableTextBlock lets the user select and copy the details. The SelectionBrush sets
        // the highlight color for that selection.
        var askDetails = new SelectableTextBlock();
        askDetails.Bind(TextBlock.TextProperty, new Binding("Approval.Details"));
        askDetails.TextWrapping = TextWrapping.Wrap;
        askDetails.FontFamily = mono;
        askDetails.FontSize = 10.5;
        askDetails.Foreground = faint;
        askDetails.SelectionBrush = new ImmutableSolidColorBrush(0x63DE2121);
        askHeader.Children.Add(askDetails);

        // Turning off horizontal scrolling constrains the content to the viewport width. Together
        // with MaxHeight, this keeps a long diff from widening the card or making it too tall;
        // taller content scrolls vertically.
        var diffScroll = new ScrollViewer { MaxHeight = 160, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        diffScroll.Bind(Visual.IsVisibleProperty, new Binding("Approval.HasDiff"));
        askPanel.Children.Add(diffScroll);

        var diffPanel = new StackPanel { Spacing = 3 };
        diffScroll.Content = diffPanel;

        // The "14,*" layout gives the mark a fixed 14-unit column, and the text takes the rest of
        // the row's width.
        var beforeRow = new Grid { ColumnDefinitions = new ColumnDefinitions("14,*") };
        beforeRow.Bind(Visual.IsVisibleProperty, new Binding("Approval.HasBefore"));
        diffPanel.Children.Add(beforeRow);

        var beforeMark = new TextBlock { Text = "−" };
        beforeMark.Classes.Add("mark");
        beforeRow.Children.Add(beforeMark);

        var beforeText = new SelectableTextBlock();
        // Column 1 places the text next to the mark. Without it, both children would overlap in
        // column 0.
        Grid.SetColumn(beforeText, 1);
        beforeText.Classes.Add("diff");
        beforeText.Classes.Add("before");
        beforeText.Bind(TextBlock.TextProperty, new Binding("Approval.Before"));
        beforeRow.Children.Add(beforeText);

        var afterRow = new Grid { ColumnDefinitions = new ColumnDefinitions("14,*") };
        // Unlike the before row, this row has no visibility binding of its own. It appears
        // whenever the diff scroller is visible.
        diffPanel.Children.Add(afterRow);

        var afterMark = new TextBlock { Text = "+" };
        afterMark.Classes.Add("mark");
        afterMark.Classes.Add("after");
        afterRow.Children.Add(afterMark);

        var afterText = new SelectableTextBlock();
        Grid.SetColumn(afterText, 1);
        afterText.Classes.Add("diff");
        afterText.Bind(TextBlock.TextProperty, new Binding("Approval.After"));
        afterRow.Children.Add(afterText);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Margin = new Thickness(0, 1, 0, 0) };
        askPanel.Children.Add(actions);

        var approve = new TextBlock { Text = "Povolit" };
        approve.Classes.Add("link");
        approve.Classes.Add("approve");
        // Approve and decline share the "link" class. Only approve adds the "approve" class, so
        // styles can treat it differently.
        approve.PointerPressed += approve_pressed;
        actions.Children.Add(approve);

        var decline = new TextBlock { Text = "Zamítnout" };
        decline.Classes.Add("link");
        decline.PointerPressed += decline_pressed;
        actions.Children.Add(decline);

        return root;
    }

    /// <summary>
    /// TryFindResource searches this window's resources and their ancestors, including the
    /// application. The result is null when the key is missing or the resource is not a FontFamily.
    /// </summary>
    private FontFamily? FindFont(string key) =>
        this.TryFindResource(key, out var value) ? value as FontFamily : null;

    /// <summary>
    /// A null font is skipped, so the block keeps the family set by styles or inheritance instead
    /// of being reset.
    /// </summary>
    private static void ApplyFont(TextBlock block, FontFamily? font)
    {
        if (font != null)
            block.FontFamily = font;
    }
}
