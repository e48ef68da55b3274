/*
 * Builds in code the visual templates for the history list, the model list and the chat, and
 * join_templates attaches them to those lists and to the window. Each template property creates a
 * new template on every read, and its builder ignores the item it is given. The controls it
 * returns get their content through bindings by property name against their DataContext, for
 * example Title, Name or Text. Chat items pick a builder by their runtime type, and presses on
 * history rows and model rows go to the window's pointer handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace BrateNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// A fresh FuncDataTemplate is returned on every read, so assigning this twice gives two
    /// distinct templates. Each row shows its item's Title only through the binding set in
    /// BuildEntry.
    /// </summary>
    private IDataTemplate EntryTemplate => new FuncDataTemplate<object>((_, _) => BuildEntry());

    /// <summary>
    /// Stacks history rows vertically with a 2-pixel gap; the message panel below uses 14.
    /// </summary>
    private static ITemplate<Panel?> EntryPanelTemplate => new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 2 });

    private IDataTemplate ModelTemplate => new FuncDataTemplate<object>((_, _) => BuildModelEntry());

    private static ITemplate<Panel?> MessagePanelTemplate => new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 14 });

    private IDataTemplate MessageTemplate => new FuncDataTemplate<object>((_, _) => BuildMessage());

    /// <summary>
    /// Joins the code-built templates to the view. The chat's turns and steps find theirs by type on
    /// the message list, so the tool, writing, plan and answer cards inside a reply (BuildReply) find them
    /// there too. The closure builders read static resources through Avalonia's root provider, which
    /// reaches the application's resources as a compiled view's provider does.
    /// </summary>
    private void join_templates()
    {
        // One provider is created here and shared by every BotTurn reply built later. No new
        // provider is made per turn.
        IServiceProvider provider = XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null);
        HistoryList.ItemsPanel = EntryPanelTemplate;
        HistoryList.ItemTemplate = EntryTemplate;
        ModelList.ItemTemplate = ModelTemplate;
        Messages.ItemsPanel = MessagePanelTemplate;
        // Templates in this collection are matched by item type, so each chat type gets exactly
        // one builder.
        Messages.DataTemplates.Add(new FuncDataTemplate<BotTurn>((_, _) => (Control)ReplyBuilders.BuildReply(provider)));
        // Passing the turn to Build does not reach BuildMessage, which ignores it. The bubble's
        // text comes from the Text binding against the turn set as DataContext.
        Messages.DataTemplates.Add(new FuncDataTemplate<UserTurn>((turn, _) => MessageTemplate.Build(turn)));
        Messages.DataTemplates.Add(new FuncDataTemplate<GemmaToolCall>((_, _) => BuildToolCard()));
        Messages.DataTemplates.Add(new FuncDataTemplate<WritingStep>((_, _) => BuildToolRunningCard()));
        Messages.DataTemplates.Add(new FuncDataTemplate<ChecklistStep>((_, _) => BuildPlanCard()));
        Messages.DataTemplates.Add(new FuncDataTemplate<AnswerStep>((_, _) => MarkdownBlock()));
        // These two are added to the window rather than to a list, so any content in the window
        // holding an McpServer or ServerItem resolves to them.
        DataTemplates.Add(new FuncDataTemplate<McpServer>((_, _) => build_mcp_server_card()));
        DataTemplates.Add(new FuncDataTemplate<ServerItem>((item, _) => BuildServerRow(item)));
    }

    /// <summary>
    /// If the "Lora" resource is missing or is not a FontFamily, the default family is used instead
    /// of null.
    /// </summary>
    private FontFamily LoraFont => this.FindResource("Lora") as FontFamily ?? FontFamily.Default;

    private Border BuildEntry()
    {
        var bar = new Border { Classes = { "bar" } };
        // Column Auto,*,Auto: the bar and the remove icon take their natural width, and the title
        // fills the rest. Long titles are cut with an ellipsis.
        Grid.SetColumn(bar, 0);

        var title = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(8, 7, 4, 7),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = LoraFont,
            FontSize = 13
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        Grid.SetColumn(title, 1);

        var remove = new Border
        {
            Classes = { "remove" },
            Child = new PathIcon
            {
                Width = 7,
                Height = 7,
                Data = Geometry.Parse("M5.3,3.9L12,10.6L18.7,3.9L20.1,5.3L13.4,12L20.1,18.7L18.7,20.1L12,13.4L5.3,20.1L3.9,18.7L10.6,12L3.9,5.3Z")
            }
        };
        Grid.SetColumn(remove, 2);
        // Pressing the small cross goes to remove_pressed, registered as a routed-event handler on
        // that border only.
        remove.AddHandler(PointerPressedEvent, remove_pressed);

        return new Border
        {
            Classes = { "entry" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { bar, title, remove }
            }
        };
    }

    private Border BuildModelEntry()
    {
        var name = new TextBlock { Classes = { "name" } };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var size = new TextBlock
        {
            Classes = { "caption" },
            Margin = new Thickness(7, 1.6, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(size, 1);
        size.Bind(TextBlock.TextProperty, new Binding("Quantization"));

        var bolt = new Avalonia.Controls.Shapes.Path
        {
            Classes = { "bolt" },
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid.SetColumn(bolt, 2);
        // The bolt shape is shown only while IsBoosted is true; the "bolt" style class has to
        // supply its geometry.
        bolt.Bind(Visual.IsVisibleProperty, new Binding("IsBoosted"));
        ToolTip.SetTip(bolt, "Poběží na akcelerátoru");

        var status = new TextBlock
        {
            Classes = { "caption" },
            Margin = new Thickness(0, 1.6, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(status, 3);
        // The "warn" class is on exactly while IsTooLarge is true, so styles can colour the
        // requirement text.
        status.BindClass("warn", new Binding("IsTooLarge"), null!);
        status.Bind(TextBlock.TextProperty, new Binding("Requirements"));

        var model = new Border
        {
            Classes = { "model" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
                Children = { name, size, bolt, status }
            }
        };
        // The "active" class tracks IsActive, and a press anywhere on the row is sent to
        // model_pressed.
        model.BindClass("active", new Binding("IsActive"), null!);
        model.AddHandler(PointerPressedEvent, model_pressed);
        return model;
    }

    private Border BuildMessage()
    {
        // Selectable so that users can copy from their own messages. The selection colour is
        // semi-transparent.
        var text = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontFamily = LoraFont,
            FontSize = 14,
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#FF252525")),
            SelectionBrush = new ImmutableSolidColorBrush(Color.Parse("#63DE2121"))
        };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));

        // The bubble sits right-aligned, and the 60-pixel left margin stops it from reaching the
        // left edge. CornerRadius(8, 8, 2, 8) makes only the bottom-right corner tight. If
        // "HeliGradient" is missing, the cast yields null and no border brush is set.
        return new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(60, 0, 0, 0),
            CornerRadius = new CornerRadius(8, 8, 2, 8),
            Padding = new Thickness(12, 8, 12, 8),
            Background = new ImmutableSolidColorBrush(Color.Parse("#E6FFFFFF")),
            BorderBrush = this.FindResource("HeliGradient") as IBrush,
            BorderThickness = new Thickness(1.2),
            BoxShadow = BoxShadows.Parse("0 4 10 -6 #26A70022"),
            Child = text
        };
    }
}
