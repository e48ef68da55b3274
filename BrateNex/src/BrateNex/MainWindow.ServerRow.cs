/*
 * Builds one row of the server list: a status dot, a name-and-caption stack and a state label in a
 * three-column grid, all bound to the row's DataContext. IsActive toggles the dot's and row's
 * style classes, and pointer presses on the row go to server_pressed.
 */
#pragma warning disable CS0105
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace BrateNex;

public partial class MainWindow
{
    // ---------- factories ----------
    Border BuildServerRow(ServerItem item)
    {
        var status = new Border { Classes = { "status" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        // Bindings resolve against the inherited DataContext, not the parameter; the "online"
        // class is set while "IsActive" is true.
        status.BindClass("online", new Binding("IsActive"), null);

        // In the "Auto,*,Auto" layout the status dot and state label take their natural width, and
        // the name column takes whatever width is left.
        var border = new Border
        {
            Classes = { "server" }
            ,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
                , Children =
                {
                    status
                    ,
                    new StackPanel { [Grid.ColumnProperty] = 1, Spacing = 1, Children =
                    {
                        new TextBlock { Classes = { "name" }, [!TextBlock.TextProperty] = new Binding("Name") }
                        ,
                        new TextBlock { Classes = { "hint" },   [!TextBlock.TextProperty] = new Binding("Caption") }
                    } }
                    ,
                    new TextBlock { [Grid.ColumnProperty] = 2, Classes = { "caption" }, [!TextBlock.TextProperty] = new Binding("State"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) }
                }
            }
            ,
        };
        // The same "IsActive" value also marks the whole row "active".
        border.BindClass("active", new Binding("IsActive"), null);
        // Bubble lets presses that start on the child text blocks reach the row, and Direct covers
        // presses on the border itself.
        border.AddHandler(InputElement.PointerPressedEvent, server_pressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        return border;
    }

    /// <summary>
    /// Returns a new empty vertical panel with 10 units between children.
    /// </summary>
    static StackPanel Cmdline() => new StackPanel { Spacing = 10 };
}
#pragma warning restore CS0105
