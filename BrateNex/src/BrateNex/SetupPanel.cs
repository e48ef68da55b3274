/*
 * Builds the whole setup screen in code: styles, five overlapping stage panels, a back and a
 * primary button, a status line and a step indicator, all bound to a SetupState data context
 * through compiled bindings that listen for property-changed notifications. InitializeComponent
 * runs BuildLayout, which creates the controls, registers the named ones in a fresh NameScope,
 * attaches that scope to the panel and completes it. InitializeComponent then reads those names
 * back into the fields, so the lookups only work after BuildLayout has run. Brushes, fonts and the
 * logo geometry come from resources looked up while the tree is being built, and a missing one
 * throws.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;

namespace BrateNex;

public partial class SetupPanel : UserControl
{
    // The named parts of the view BuildLayout builds, looked up once it has registered them.
    private TextBox CodeBox;
    private Border PrimaryButton, BackButton;
    private ItemsControl ChoiceList;
    /// <summary>
    /// The five stage panels share one parent Panel and overlap; each stage's own IsVisible binding
    /// decides which one appears.
    /// </summary>
    private Panel ActivationStage, HardwareStage, ModelStage, DownloadStage, DoneStage;

    /// <summary>
    /// BuildLayout has to run first, because GetNameScope returns nothing until BuildLayout calls
    /// SetNameScope; the null-forgiving operator relies on that order. Each nameof must match the
    /// string registered in BuildLayout exactly, e.g. "CodeBox".
    /// </summary>
    private void InitializeComponent()
    {
        BuildLayout(this);
        INameScope names = NameScope.GetNameScope(this)!;
        CodeBox = names.Get<TextBox>(nameof(CodeBox));
        PrimaryButton = names.Get<Border>(nameof(PrimaryButton));
        BackButton = names.Get<Border>(nameof(BackButton));
        ChoiceList = names.Get<ItemsControl>(nameof(ChoiceList));
        ActivationStage = names.Get<Panel>(nameof(ActivationStage));
        HardwareStage = names.Get<Panel>(nameof(HardwareStage));
        ModelStage = names.Get<Panel>(nameof(ModelStage));
        DownloadStage = names.Get<Panel>(nameof(DownloadStage));
        DoneStage = names.Get<Panel>(nameof(DoneStage));
    }

    /// <summary>
    /// Static, so it reaches the instance only through the panel argument. That instance is both
    /// the style host and the place where resources are looked up.
    /// </summary>
    private static void BuildLayout(SetupPanel panel)
    {
        // Names go into a standalone scope while the tree is assembled. The scope is attached to
        // the panel only at the end, once every control exists.
        var nameScope = new NameScope();

        // ARGB value with alpha FF, so the panel background is opaque.
        panel.Background = new ImmutableSolidColorBrush(0xFFFFFFFF);

        // Step dots are 8×8 with corner radius 4, so they start as circles. The width transition
        // animates the 8→30 change from the "current" rule below over 450 ms, turning the current
        // dot into a 30×8 pill.
        panel.Styles.Add(new Style(x => x.OfType<Border>().Class("dot"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 8d),
                new Setter(Layoutable.HeightProperty, 8d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x26A70022)),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new DoubleTransition
                    {
                        Property = Layoutable.WidthProperty,
                        Duration = TimeSpan.FromMilliseconds(450),
                        Easing = new CubicEaseInOut()
                    }
                })
            }
        });
        // Only width changes here; height and radius stay 8 and 4, which keeps the ends rounded.
        panel.Styles.Add(new Style(x => x.OfType<Border>().Class("dot").Class("current"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 30d)
            }
        });
        // Each dot holds an inner "fill" border painted with the gradient resource and hidden at
        // opacity 0. The done and current rules below raise that opacity, and the 450 ms
        // transition fades between levels.
        panel.Styles.Add(new Style(x => x.OfType<Border>().Class("dot").Descendant().OfType<Border>().Class("fill"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Border.BackgroundProperty, Resource(panel, "HeliGradient")),
                new Setter(Visual.OpacityProperty, 0d),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(450),
                        Easing = new CubicEaseOut()
                    }
                })
            }
        });
        // Finished steps show the fill at 0.55 opacity, dimmer than the current step's 1.
        panel.Styles.Add(new Style(x => x.OfType<Border>().Class("dot").Class("done").Descendant().OfType<Border>().Class("fill"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.55)
            }
        });
        panel.Styles.Add(new Style(x => x.OfType<Border>().Class("dot").Class("current").Descendant().OfType<Border>().Class("fill"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 1d)
            }
        });
        // A second style with the same selector as the one above adds a looping pulse. It runs
        // 2400 ms each way in alternate direction, so opacity goes 1→0.7→1 over 4800 ms while the
        // dot keeps the "current" class.
        panel.Styles.Add(new Style(x => x.OfType<Border>().Class("dot").Class("current").Descendant().OfType<Border>().Class("fill"))
        {
            Animations =
            {
                new Animation
                {
                    Duration = TimeSpan.FromMilliseconds(2400),
                    IterationCount = IterationCount.Infinite,
                    PlaybackDirection = PlaybackDirection.Alternate,
                    Easing = new SineEaseInOut(),
                    Children =
                    {
                        new KeyFrame
                        {
                            Cue = new Cue(0d),
                            Setters = { new Setter(Visual.OpacityProperty, 1d) }
                        },
                        new KeyFrame
                        {
                            Cue = new Cue(1d),
                            Setters = { new Setter(Visual.OpacityProperty, 0.7) }
                        }
                    }
                }
            }
        });
        // Stages start transparent and 10 px low. Adding "shown" (next rule) fades them in over
        // 300 ms and slides them up over 350 ms. A stage needs IsVisible true and the shown class
        // together to be seen at full opacity.
        panel.Styles.Add(new Style(x => x.Is<Panel>().Class("stage"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0d),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("translateY(10px)")),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(300),
                        Easing = new CubicEaseOut()
                    },
                    new TransformOperationsTransition
                    {
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(350),
                        Easing = new CubicEaseOut()
                    }
                })
            }
        });
        // translateY(0px) is the end point of the 10 px slide; the TransformOperationsTransition
        // interpolates between the two parsed operations.
        panel.Styles.Add(new Style(x => x.Is<Panel>().Class("stage").Class("shown"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 1d),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("translateY(0px)"))
            }
        });
        // Horizontal scrolling is disabled so list content is measured to the viewer's width;
        // vertical scrollbars appear only when content overflows.
        panel.Styles.Add(new Style(x => x.OfType<ScrollViewer>().Class("list"))
        {
            Setters =
            {
                new Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled),
                new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto)
            }
        });
        // The note foreground has alpha 0x80 (128/255), so note text is drawn at about half
        // strength.
        panel.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("note"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Resource(panel, "Poppins")),
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0x80252525)),
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
            }
        });
        // Shares the same opaque brush as the "warn" rule below, so activation failures and
        // hardware warnings use one colour.
        panel.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("note").Class("alert"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFCB0034))
            }
        });
        // Needs both classes: "info" comes from AddInfoRow, and "warn" is toggled by the BindClass
        // calls on the hardware rows.
        panel.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("info").Class("warn"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFCB0034))
            }
        });
        // Base look of each model card. The two 150 ms brush transitions make the hover and
        // selection changes below fade instead of snapping.
        panel.Styles.Add(new Style(x => x.OfType<Border>().Class("choice"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xB3FFFFFF)),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x12E20B16)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1.2)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Decorator.PaddingProperty, new Thickness(14, 11, 14, 11)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition
                    {
                        Property = Border.BorderBrushProperty,
                        Duration = TimeSpan.FromMilliseconds(150)
                    },
                    new BrushTransition
                    {
                        Property = Border.BackgroundProperty,
                        Duration = TimeSpan.FromMilliseconds(150)
                    }
                })
            }
        });
        // Class with a colon prefix selects the pointerover pseudo-class. Hover raises the
        // background alpha from 0xB3 to 0xE6 and strengthens the border.
        panel.Styles.Add(new Style(x => x.OfType<Border>().Class("choice").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xE6FFFFFF)),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x38E20B16))
            }
        });
        // The selected card gets an opaque background, the gradient resource as its border and a
        // soft shadow whose negative spread keeps it under the card.
        panel.Styles.Add(new Style(x => x.OfType<Border>().Class("choice").Class("selected"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                new Setter(Border.BorderBrushProperty, Resource(panel, "HeliGradient")),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 4 10 -6 #26A70022"))
            }
        });
        // Only styling: half opacity and an arrow cursor. Nothing in this rule stops the card from
        // receiving input.
        panel.Styles.Add(new Style(x => x.OfType<Border>().Class("choice").Class("unavailable"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.5),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow))
            }
        });
        // Descendant selectors reach into the card content, so these text rules apply to any
        // TextBlock with the class inside a choice card, however deep.
        panel.Styles.Add(new Style(x => x.OfType<Border>().Class("choice").Descendant().OfType<TextBlock>().Class("name"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Resource(panel, "Poppins")),
                new Setter(TextBlock.FontSizeProperty, 12.5),
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFF252525)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // Declared after the base name rule with the same property, so the selected colour takes
        // precedence for selected cards.
        panel.Styles.Add(new Style(x => x.OfType<Border>().Class("choice").Class("selected").Descendant().OfType<TextBlock>().Class("name"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFA70022))
            }
        });
        // Inner "boost" box inside a card. Its arrow cursor overrides the hand cursor inherited
        // from the card so the inner box doesn't read as a separate click target.
        panel.Styles.Add(new Style(x => x.OfType<Border>().Class("choice").Descendant().OfType<Border>().Class("boost"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x80FFFFFF)),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x14E20B16)),
                new Setter(Border.BorderThicknessProperty, new Thickness(0.5)),
                new Setter(Decorator.PaddingProperty, new Thickness(11, 7, 11, 7)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 7, 0, 0)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow))
            }
        });
        // Selected cards tint the inner box instead of the translucent white used by default.
        panel.Styles.Add(new Style(x => x.OfType<Border>().Class("choice").Class("selected").Descendant().OfType<Border>().Class("boost"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x0DA70022))
            }
        });
        // Small accent-coloured marker text inside a card, sized 10.5 against 12.5 for the name.
        panel.Styles.Add(new Style(x => x.OfType<Border>().Class("choice").Descendant().OfType<TextBlock>().Class("mark"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Resource(panel, "Poppins")),
                new Setter(TextBlock.FontSizeProperty, 10.5),
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFA70022)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });

        // Vertical opacity mask for the scrolling lists. Only alpha matters: it rises from 0 at
        // the top to full by 2.5 % of the height and falls back to 0 at the bottom. For a 400 px
        // viewer, that means a 10 px fade at each edge. A new brush is built for every call.
        LinearGradientBrush FadeMask() => new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromUInt32(0x00FFFFFF), 0),
                new GradientStop(Color.FromUInt32(0xFF000000), 0.025),
                new GradientStop(Color.FromUInt32(0xFF000000), 0.975),
                new GradientStop(Color.FromUInt32(0x00FFFFFF), 1)
            }
        };

        // Adds a two-column row to the card: the label goes in the Auto column 0, and the returned
        // "info" TextBlock sits in column 1, which takes the remaining width. The caller binds
        // text, tooltip and the warn class onto it.
        TextBlock AddInfoRow(Panel rows, string label)
        {
            var info = new TextBlock { [Grid.ColumnProperty] = 1, Classes = { "info" } };
            rows.Children.Add(new Border
            {
                Classes = { "row" },
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Children =
                    {
                        new TextBlock { Classes = { "setting" }, Text = label },
                        info
                    }
                }
            });
            return info;
        }

        // Activation
        var codeBox = new TextBox
        {
            Name = "CodeBox",
            Classes = { "field" },
            Margin = new Thickness(0, 24, 0, 0),
            MaxLength = 24,
            FontSize = 15,
            LetterSpacing = 1,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            PlaceholderText = "HELI-XXXX-XXXX-XXXX"
        };
        // This is the only two-way binding on the screen. Typing in the box writes straight back
        // into Code; every other binding is read-only because no setter is passed.
        codeBox.Bind(TextBox.TextProperty, PanelBinding(nameof(SetupState.Code), p => p.Code, (p, v) => p.Code = v));
        // Must match the nameof lookup in InitializeComponent.
        nameScope.Register("CodeBox", codeBox);

        var message = new TextBlock { Classes = { "note" }, Margin = new Thickness(0, 10, 0, 0) };
        // The message always uses note styling and only gains the red "alert" colour while ActivationFailed
        // is true.
        message.BindClass("alert", PanelBinding(nameof(SetupState.ActivationFailed), p => p.ActivationFailed), null);
        // One-way text; empty or null text leaves the line blank, but the block still takes its 10
        // px top margin.
        message.Bind(TextBlock.TextProperty, PanelBinding(nameof(SetupState.ActivationMessage), p => p.ActivationMessage));

        // First stage: headline, explanation, code field and the activation message, stacked top
        // to bottom.
        var activationStage = new StackPanel
        {
            Name = "ActivationStage",
            Classes = { "stage" },
            Children =
            {
                new TextBlock { Classes = { "headline" }, Text = "Aktivujte HELIBOT" },
                new TextBlock
                {
                    Classes = { "lead" },
                    Text = "Zadejte aktivační kód z e-mailu s licencí. Aktivace proběhne jednou přes internet, potom HELIBOT pracuje i bez připojení."
                },
                codeBox,
                message
            }
        };
        // Visibility follows the IsActivation flag; the "shown" class for the fade-in is not set here.
        activationStage.Bind(Visual.IsVisibleProperty, PanelBinding(nameof(SetupState.IsActivation), p => p.IsActivation));
        // Registered under the same string that InitializeComponent reads back into the
        // ActivationStage field.
        nameScope.Register("ActivationStage", activationStage);

        // Hardware
        var hardwareRows = new StackPanel();

        // The GPU row gets three bindings: the warn colour, the text and a tooltip repeating the
        // same text.
        var gpuInfo = AddInfoRow(hardwareRows, "Grafika");
        gpuInfo.BindClass("warn", PanelBinding(nameof(SetupState.GpuWarn), p => p.GpuWarn), null);
        gpuInfo.Bind(TextBlock.TextProperty, PanelBinding(nameof(SetupState.GpuText), p => p.GpuText));
        gpuInfo.Bind(ToolTip.TipProperty, PanelBinding(nameof(SetupState.GpuText), p => p.GpuText));

        // Memory row: warn colour and text, but no tooltip.
        var ramInfo = AddInfoRow(hardwareRows, "Paměť");
        ramInfo.BindClass("warn", PanelBinding(nameof(SetupState.RamWarn), p => p.RamWarn), null);
        ramInfo.Bind(TextBlock.TextProperty, PanelBinding(nameof(SetupState.RamText), p => p.RamText));

        // The processor row has no warn binding; only its text and tooltip follow CpuText.
        var procInfo = AddInfoRow(hardwareRows, "Procesor");
        procInfo.Bind(TextBlock.TextProperty, PanelBinding(nameof(SetupState.CpuText), p => p.CpuText));
        procInfo.Bind(ToolTip.TipProperty, PanelBinding(nameof(SetupState.CpuText), p => p.CpuText));

        // Disk-space row uses the same warn mechanism as the GPU and memory rows.
        var diskInfo = AddInfoRow(hardwareRows, "Místo pro modely");
        diskInfo.BindClass("warn", PanelBinding(nameof(SetupState.DiskWarn), p => p.DiskWarn), null);
        diskInfo.Bind(TextBlock.TextProperty, PanelBinding(nameof(SetupState.DiskText), p => p.DiskText));

        // The accelerator row only shows text and never turns red.
        var accelInfo = AddInfoRow(hardwareRows, "Akcelerátor");
        accelInfo.Bind(TextBlock.TextProperty, PanelBinding(nameof(SetupState.AcceleratorText), p => p.AcceleratorText));

        var setupStatus = new TextBlock { Classes = { "note" }, Margin = new Thickness(0, 14, 0, 0) };
        // Summary note under the card; it uses the grey note style because it has no alert class
        // or binding.
        setupStatus.Bind(TextBlock.TextProperty, PanelBinding(nameof(SetupState.HardwareSummary), p => p.HardwareSummary));

        // Rows Auto, Auto and * give the scroll list all the leftover height. The list's −16 px
        // side margins, cancelled by its content's +16 px padding, widen the scroll area beyond
        // the stage while keeping the text aligned with the headline.
        var hardwareStage = new Grid
        {
            Name = "HardwareStage",
            Classes = { "stage" },
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Children =
            {
                new TextBlock { Classes = { "headline" }, Text = "Váš počítač" },
                new TextBlock
                {
                    [Grid.RowProperty] = 1,
                    Classes = { "lead" },
                    Text = "Podle výbavy vybereme model, který na něm poběží nejlépe."
                },
                new ScrollViewer
                {
                    [Grid.RowProperty] = 2,
                    Classes = { "list" },
                    Margin = new Thickness(-16, 14, -16, 0),
                    OpacityMask = FadeMask(),
                    Content = new StackPanel
                    {
                        Margin = new Thickness(16, 10, 16, 8),
                        Children =
                        {
                            new Border { Classes = { "card" }, Child = hardwareRows },
                            setupStatus
                        }
                    }
                }
            }
        };
        // Each stage's visibility has its own flag, so SetupState decides whether only one is
        // visible at a time.
        hardwareStage.Bind(Visual.IsVisibleProperty, PanelBinding(nameof(SetupState.IsHardware), p => p.IsHardware));
        nameScope.Register("HardwareStage", hardwareStage);

        // Model choice
        var catalogStatus = new TextBlock
        {
            [Grid.RowProperty] = 2,
            Classes = { "note", "alert" },
            Margin = new Thickness(0, 14, 0, 0)
        };
        // The text is bound separately from visibility, so an empty message can still take space
        // when HasCatalogMessage is true.
        catalogStatus.Bind(TextBlock.TextProperty, PanelBinding(nameof(SetupState.CatalogMessage), p => p.CatalogMessage));
        // The catalog message always has the alert colour. Whether it is shown depends only on
        // HasCatalogMessage, not on whether the text is empty.
        catalogStatus.Bind(Visual.IsVisibleProperty, PanelBinding(nameof(SetupState.HasCatalogMessage), p => p.HasCatalogMessage));

        // The template ignores both arguments and calls the panel's BuildChoiceCard for each item.
        // It matches only ModelChoice items, and each generated card gets its item as its
        // DataContext.
        var choiceList = new ItemsControl
        {
            Name = "ChoiceList",
            Margin = new Thickness(16, 10, 16, 8),
            ItemTemplate = new FuncDataTemplate<ModelChoice>((_, _) => panel.BuildChoiceCard())
        };
        // Cards are generated from whatever collection Choices exposes; replacing the collection
        // raises a notification and rebuilds the list.
        choiceList.Bind(ItemsControl.ItemsSourceProperty, PanelBinding(nameof(SetupState.Choices), p => p.Choices));
        nameScope.Register("ChoiceList", choiceList);

        // Rows: headline, lead, catalog message (row 2) and the scrolling card list (row 3), which
        // fills the rest.
        var modelStage = new Grid
        {
            Name = "ModelStage",
            Classes = { "stage" },
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
            Children =
            {
                new TextBlock { Classes = { "headline" }, Text = "Vyberte model" },
                new TextBlock
                {
                    [Grid.RowProperty] = 1,
                    Classes = { "lead" },
                    Text = "Doporučený model je předvybraný. Další můžete kdykoli stáhnout ve Správci modelů."
                },
                catalogStatus,
                new ScrollViewer
                {
                    [Grid.RowProperty] = 3,
                    Classes = { "list" },
                    Margin = new Thickness(-16, 14, -16, 0),
                    OpacityMask = FadeMask(),
                    Content = choiceList
                }
            }
        };
        // Same visibility pattern as the other stages, driven by IsModel.
        modelStage.Bind(Visual.IsVisibleProperty, PanelBinding(nameof(SetupState.IsModel), p => p.IsModel));
        nameScope.Register("ModelStage", modelStage);

        // Download
        var downloadHeadline = new TextBlock { Classes = { "headline" } };
        // Unlike the other stages, the download headline text comes from state rather than a fixed
        // string.
        downloadHeadline.Bind(TextBlock.TextProperty, PanelBinding(nameof(SetupState.DownloadHeading), p => p.DownloadHeading));

        // The file name sits in the * column and is cut with an ellipsis, so a long name can't
        // push the Auto percentage column off the card.
        var status = new TextBlock { Classes = { "setting" }, TextTrimming = TextTrimming.CharacterEllipsis };
        status.Bind(TextBlock.TextProperty, PanelBinding(nameof(SetupState.DownloadFile), p => p.DownloadFile));

        // Column 1 is the Auto column, so the percentage text keeps its full width.
        var detail = new TextBlock { [Grid.ColumnProperty] = 1, Classes = { "setting", "value" } };
        detail.Bind(TextBlock.TextProperty, PanelBinding(nameof(SetupState.DownloadPercent), p => p.DownloadPercent));

        // The range is 0 to 1, so DownloadProgress is a fraction: 0.42 fills 42 % of the bar.
        var progress = new ProgressBar { Classes = { "gauge" }, Minimum = 0, Maximum = 1 };
        progress.Bind(RangeBase.ValueProperty, PanelBinding(nameof(SetupState.DownloadProgress), p => p.DownloadProgress));

        var hint = new TextBlock { Classes = { "hint" }, Margin = new Thickness(0, 8, 0, 0) };
        // Secondary line under the bar, styled by the "hint" class.
        hint.Bind(TextBlock.TextProperty, PanelBinding(nameof(SetupState.DownloadDetail), p => p.DownloadDetail));

        var downloadError = new TextBlock { Classes = { "note", "alert" }, Margin = new Thickness(0, 12, 0, 0) };
        downloadError.Bind(TextBlock.TextProperty, PanelBinding(nameof(SetupState.DownloadError), p => p.DownloadError));
        // As with the catalog message, visibility follows a separate HasDownloadError flag, not
        // the text.
        downloadError.Bind(Visual.IsVisibleProperty, PanelBinding(nameof(SetupState.HasDownloadError), p => p.HasDownloadError));

        var downloadStage = new StackPanel
        {
            Name = "DownloadStage",
            Classes = { "stage" },
            Children =
            {
                downloadHeadline,
                new TextBlock
                {
                    Classes = { "lead" },
                    Text = "Stahování můžete přerušit, příště naváže tam, kde skončilo. Po stažení HELIBOT ověří, že je model v pořádku."
                },
                new Border
                {
                    Classes = { "card" },
                    Margin = new Thickness(0, 24, 0, 0),
                    Padding = new Thickness(16, 14, 16, 14),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Children = { status, detail }
                            },
                            progress,
                            hint
                        }
                    }
                },
                downloadError
            }
        };
        // This stage uses IsDownload for its visibility.
        downloadStage.Bind(Visual.IsVisibleProperty, PanelBinding(nameof(SetupState.IsDownload), p => p.IsDownload));
        // Registered for the DownloadStage field.
        nameScope.Register("DownloadStage", downloadStage);

        // Done
        var doneTitle = new TextBlock { Classes = { "lead" } };
        // Despite its name, the done text uses the "lead" style under a fixed headline.
        doneTitle.Bind(TextBlock.TextProperty, PanelBinding(nameof(SetupState.DoneText), p => p.DoneText));

        var doneStage = new StackPanel
        {
            Name = "DoneStage",
            Classes = { "stage" },
            Children =
            {
                new TextBlock { Classes = { "headline" }, Text = "HELIBOT je připravený" },
                doneTitle
            }
        };
        // Shown only while IsDone is true.
        doneStage.Bind(Visual.IsVisibleProperty, PanelBinding(nameof(SetupState.IsDone), p => p.IsDone));
        nameScope.Register("DoneStage", doneStage);

        // Buttons
        var backButton = new Border
        {
            Name = "BackButton",
            Classes = { "new", "tap" },
            Padding = new Thickness(16, 8, 16, 8),
            Child = new TextBlock
            {
                Text = "Zpět",
                FontFamily = (FontFamily)Resource(panel, "Poppins"),
                FontSize = 12.5,
                Foreground = new ImmutableSolidColorBrush(0xFF252525)
            }
        };
        // The back button is hidden rather than disabled when CanGoBack is false, so the primary
        // button re-centres itself in the row.
        backButton.Bind(Visual.IsVisibleProperty, PanelBinding(nameof(SetupState.CanGoBack), p => p.CanGoBack));
        // Registered for the BackButton field.
        nameScope.Register("BackButton", backButton);

        // The primary button's caption changes per stage through PrimaryText.
        var goText = new TextBlock();
        goText.Bind(TextBlock.TextProperty, PanelBinding(nameof(SetupState.PrimaryText), p => p.PrimaryText));

        // A styled Border rather than a Button; its look comes from the "go" and "tap" classes.
        var primaryButton = new Border
        {
            Name = "PrimaryButton",
            Classes = { "go", "tap" },
            Child = goText
        };
        // The primary button stays visible but is disabled when PrimaryEnabled is false.
        primaryButton.Bind(InputElement.IsEnabledProperty, PanelBinding(nameof(SetupState.PrimaryEnabled), p => p.PrimaryEnabled));
        nameScope.Register("PrimaryButton", primaryButton);

        // Sits in row 3 of the inner grid, under the button row, and uses plain note styling
        // without the alert class.
        var error = new TextBlock
        {
            [Grid.RowProperty] = 3,
            Classes = { "note" },
            Margin = new Thickness(0, 12, 0, 0)
        };
        error.Bind(TextBlock.TextProperty, PanelBinding(nameof(SetupState.Status), p => p.Status));
        // A second binding on the same Status property, converted to bool: null or "" hides the
        // line, and any other text shows it.
        var errorShown = PanelBinding(nameof(SetupState.Status), p => p.Status);
        errorShown.Converter = StringConverters.IsNotNullOrEmpty;
        error.Bind(Visual.IsVisibleProperty, errorShown);

        // Steps
        var steps = new ItemsControl
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            ItemsPanel = StepsPanel,
            ItemTemplate = StepTemplate
        };
        // The step indicator draws one item per entry in Steps.
        steps.Bind(ItemsControl.ItemsSourceProperty, PanelBinding(nameof(SetupState.Steps), p => p.Steps));

        var comment = new TextBlock { Classes = { "caption" }, HorizontalAlignment = HorizontalAlignment.Center };
        // Caption under the dots, centred, fed by StepText.
        comment.Bind(TextBlock.TextProperty, PanelBinding(nameof(SetupState.StepText), p => p.StepText));

        // The outer border is inset 5 px with a thin gradient edge. Its grid puts the content in a
        // * row and pins the step indicator in an Auto row at the bottom.
        panel.Content = new Border
        {
            Margin = new Thickness(5),
            CornerRadius = new CornerRadius(5),
            Background = new ImmutableSolidColorBrush(0xDBF5F2ED),
            BorderThickness = new Thickness(0.5),
            BorderBrush = (IBrush)Resource(panel, "HeliGradient"),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto"),
                Children =
                {
                    new Grid
                    {
                        // Fixed 440 px content column, centred in both directions. Its rows are
                        // logo, stages (*), button row and the status line.
                        Width = 440,
                        Margin = new Thickness(24, 32, 24, 16),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"),
                        Children =
                        {
                            new Viewbox
                            {
                                // The Viewbox scales the 512×512 icon down to 44×44, a factor of
                                // about 0.086. The icon's −45° rotation is applied around its
                                // centre because the origin is set to (0.5, 0.5).
                                Width = 44,
                                Height = 44,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Child = new PathIcon
                                {
                                    Width = 512,
                                    Height = 512,
                                    Data = (Geometry)Resource(panel, "HeliLogo"),
                                    Foreground = (IBrush)Resource(panel, "HeliDarkGradient"),
                                    RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                                    RenderTransform = new RotateTransform(-45)
                                }
                            },
                            new Panel
                            {
                                [Grid.RowProperty] = 1,
                                Margin = new Thickness(0, 22, 0, 0),
                                Children = { activationStage, hardwareStage, modelStage, downloadStage, doneStage }
                            },
                            new StackPanel
                            {
                                [Grid.RowProperty] = 2,
                                Orientation = Orientation.Horizontal,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Spacing = 10,
                                Margin = new Thickness(0, 24, 0, 0),
                                Children = { backButton, primaryButton }
                            },
                            error
                        }
                    },
                    new StackPanel
                    {
                        [Grid.RowProperty] = 1,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 4, 0, 24),
                        Spacing = 10,
                        Children = { steps, comment }
                    }
                }
            }
        };

        // The scope is attached only after the whole tree is built, and then completed to close it
        // to further registrations.
        NameScope.SetNameScope(panel, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Creates a compiled binding path over one property, using property-changed notification under
    /// the given name. That name must match the property whose change events are raised, or the
    /// target never updates. The bound source must be the panel's SetupState, otherwise the getter
    /// cast throws InvalidCastException.
    /// </summary>
    private static CompiledBindingExtension PanelBinding<T>(string name, Func<SetupState, T> get, Action<SetupState, T>? set = null)
    {
        // Stays null for read-only bindings, so the property info gets no setter and the binding
        // can't write back.
        Action<object, object?>? setter = null;
        if (set != null)
        {
            // Wraps the typed setter so the binding can call it with untyped source and value.
            setter = (source, value) => set((SetupState)source, (T)value!);
        }

        // typeof(T) tells the binding the property's type. The getter lambda casts the source to
        // SetupState before reading.
        var property = new ClrPropertyInfo(name, source => get((SetupState)source), setter, typeof(T));
        // The INPC accessor subscribes to the source's PropertyChanged and re-reads the getter
        // when an event names this property.
        var path = new CompiledBindingPathBuilder()
            .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
            .Build();
        // Returned as a markup extension, so callers can change it before binding, as the Status
        // visibility converter does.
        return new CompiledBindingExtension(path);
    }

    private static object Resource(SetupPanel panel, string key)
    {
        // The panel's own lookup is tried first. A key that resolves to null counts as not found
        // and falls through.
        if (panel.TryFindResource(key, out var value) && value != null)
        {
            return value;
        }

        // Then application-level resources are tried, only when an Application instance exists.
        if (Application.Current != null && Application.Current.TryFindResource(key, out value) && value != null)
        {
            return value;
        }

        // A missing resource stops the screen from being built. The thrown message includes the
        // key, e.g. 'HeliLogo'.
        throw new KeyNotFoundException($"Static resource '{key}' not found.");
    }
}
