/*
 * Builds, in code and not in markup, the visual tree of one editable tool-server card for the main
 * window. The card has a header row (status indicator, title with status text, remove link and
 * enable switch) and a form row of four labelled text fields. The controls that need event
 * handlers are created first as locals, so handlers can be attached before they are placed into
 * the tree. All data arrives through bindings relative to the card's DataContext, while pointer
 * presses and focus loss are passed on to window handlers that the card does not define.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BrateNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds one card for a single tool-server entry. Every binding is relative, so the card
        /// shows nothing until its DataContext is set to an entry that exposes Connected, Title,
        /// Status, Enabled, Name, Url, User and Password.
        /// </summary>
        private Border build_mcp_server_card()
        {
            // Each call returns a fresh, unshared tree, so one card per entry is needed; reusing a
            // card for two entries would leave it showing only one DataContext.
            Border border = new();
            // The "card" class, like "row", "field", "setting", "hint" and "link" below, is only a
            // style hook: sizes, colours and spacing not set here come from the style sheet.
            border.Classes.Add("card");

            // The indicator is an empty Border with no Grid.Column set, so it lands in the default
            // column 0, the first Auto column of the header grid.
            Border status = new Border
            {
                Classes = { "status" },
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            };
            // Toggles the "online" style class on the indicator from the bound Connected value, so
            // its look comes from the style sheet and not from code here; null! passes no anchor
            // to the binding.
            status.BindClass("online", new Binding("Connected"), null!);

            // A TextBlock acting as a link rather than a Button. It has no click event, so the
            // press is caught through the routed pointer event below.
            TextBlock remove = new TextBlock
            {
                [Grid.ColumnProperty] = 2,
                Classes = { "link" },
                Text = "Odebrat",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0),
            };
            // Pointer press rather than release means the removal handler runs as soon as the
            // button goes down. That handler receives this TextBlock as sender and can reach the
            // entry through its DataContext.
            remove.AddHandler(PointerPressedEvent, mcp_remove_pressed);

            // TextBox.Text binds two-way by default in Avalonia, so typing writes straight back to
            // the entry's Name. MaxLength caps typed input at 40 characters.
            TextBox name = new TextBox
            {
                [Grid.ColumnProperty] = 1,
                Classes = { "field" },
                [!TextBox.TextProperty] = new Binding("Name"),
                MaxLength = 40,
                PlaceholderText = "Například Fluo",
            };
            // All four fields share one lost-focus handler, so the handler gets no field-specific
            // argument from here and must work from the sender or the bound entry.
            name.AddHandler(LostFocusEvent, mcp_field_lost);

            // Unlike the name field, the address field has no MaxLength, so URLs of any length are
            // accepted.
            TextBox address = new TextBox
            {
                [Grid.ColumnProperty] = 1,
                Classes = { "field" },
                [!TextBox.TextProperty] = new Binding("Url"),
                PlaceholderText = "https://server/mcp",
            };
            // Leaving the address field triggers the same shared handler as the other three
            // fields.
            address.AddHandler(LostFocusEvent, mcp_field_lost);

            // An empty User means the server is used without a login, as the placeholder states.
            // Nothing here checks or trims the value.
            TextBox user = new TextBox
            {
                [Grid.ColumnProperty] = 1,
                Classes = { "field" },
                [!TextBox.TextProperty] = new Binding("User"),
                PlaceholderText = "Bez přihlášení nechte prázdné",
            };
            // Focus loss here is routed to the same shared handler as the other fields.
            user.AddHandler(LostFocusEvent, mcp_field_lost);

            // PasswordChar only masks what is drawn. The bound Password still carries the plain
            // text both ways.
            TextBox pass = new TextBox
            {
                [Grid.ColumnProperty] = 1,
                Classes = { "field" },
                [!TextBox.TextProperty] = new Binding("Password"),
                PasswordChar = '•',
            };
            // Attached last, so all four fields report to the handler in the same way.
            pass.AddHandler(LostFocusEvent, mcp_field_lost);

            // The card holds two stacked rows: the header grid first, then the form with one small
            // grid per field.
            border.Child = new StackPanel
            {
                Children =
                {
                    new Border
                    {
                        // Header columns are Auto, Star, Auto, Auto. For example, in a
                        // 500-pixel-wide row with a 12-pixel indicator, a 60-pixel link and a
                        // 40-pixel switch, column 1 gets 388 pixels, minus its 16-pixel right
                        // margin, for the title and status.
                        Classes = { "row" },
                        Child = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions
                            {
                                new ColumnDefinition(0,GridUnitType.Auto),
                                new ColumnDefinition(1,GridUnitType.Star),
                                new ColumnDefinition(0,GridUnitType.Auto),
                                new ColumnDefinition(0,GridUnitType.Auto),
                            },
                            Children =
                            {
                                // line 0
                                status,
                                // line 1
                                // A dock panel and not a horizontal stack: a stack measures its
                                // children at unlimited width, so neither text would ever trim.
                                new DockPanel
                                {
                                    [Grid.ColumnProperty] = 1,
                                    HorizontalSpacing = 10,
                                    Margin = new Thickness(0, 0, 16, 0),
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The title and description share one docked
                                            // row, so both trim against the width of column 1
                                            // together: the title takes what it needs, and the
                                            // description, the last child, fills what is left.
                                            Classes = { "setting" },
                                            [!TextBlock.TextProperty] = new Binding("Title"),
                                            TextTrimming = TextTrimming.CharacterEllipsis,
                                        },
                                        new TextBlock
                                        {
                                            Classes = { "hint" },
                                            [!TextBlock.TextProperty] = new Binding("Status"),
                                            VerticalAlignment = VerticalAlignment.Center,
                                            TextWrapping = TextWrapping.NoWrap,
                                            TextTrimming = TextTrimming.CharacterEllipsis,
                                        },
                                    }
                                },
                                // line 2
                                remove,
                                // line 3
                                new PillSwitch
                                {
                                    [Grid.ColumnProperty] = 3,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    [!PillSwitch.IsCheckedProperty] = new Binding("Enabled")
                                }
                            }
                        }
                    },

                    new Border
                    {
                        Classes = { "row" },
                        Child = new StackPanel
                        {
                            Spacing=8,
                            Children =
                            {
                                new Grid
                                {
                                    // Every field grid uses the same fixed 96-pixel label column.
                                    // Because the four grids are separate, this shared width is
                                    // what lines the fields up; Auto would size each label column
                                    // on its own and leave them ragged.
                                    ColumnDefinitions = new ColumnDefinitions
                                    {
                                        new ColumnDefinition(96.0,GridUnitType.Pixel),
                                        new ColumnDefinition(1,GridUnitType.Star),
                                    },
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The label has no Grid.Column, so it sits in column
                                            // 0, while the field sets column 1 itself.
                                            Classes = { "setting" },
                                            Text = "Název"
                                        },
                                        name,
                                    }
                                },
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions
                                    {
                                        new ColumnDefinition(96.0,GridUnitType.Pixel),
                                        new ColumnDefinition(1,GridUnitType.Star),
                                    },
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // This label follows the same column-0 layout as the
                                            // name row.
                                            Classes = { "setting" },
                                            Text = "Adresa"
                                        },
                                        address,
                                    }
                                },
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions
                                    {
                                        new ColumnDefinition(96.0,GridUnitType.Pixel),
                                        new ColumnDefinition(1,GridUnitType.Star),
                                    },
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // This label follows the same column-0 layout as the
                                            // name row.
                                            Classes = { "setting" },
                                            Text = "Uživatel"
                                        },
                                        user,
                                    }
                                },
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions
                                    {
                                        new ColumnDefinition(96.0,GridUnitType.Pixel),
                                        new ColumnDefinition(1,GridUnitType.Star),
                                    },
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // This label follows the same column-0 layout as the
                                            // name row.
                                            Classes = { "setting" },
                                            Text = "Heslo"
                                        },
                                        pass,
                                    }
                                },
                            }
                        }
                    },
                }
            };
            // The caller must insert the card into the tree and set its DataContext. Until then,
            // every binding in the card resolves to nothing.
            return border;
        }
    }
}
