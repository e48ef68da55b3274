/*
 * Maps each pointer press in the page to a ModelLibrary action, chosen by the string Tag of the
 * nearest tagged ancestor of the pressed control; per-model actions take their LibraryModel from
 * that control's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace BrateNex;

public partial class ModelsPage : UserControl
{
    public ModelsPage()
    {
        InitializeComponent();
        // Passing true runs the handler even after a child control has marked the press handled.
        AddHandler(InputElement.PointerPressedEvent, pressed, RoutingStrategies.Bubble, true);
    }

    private void pressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not ModelLibrary library) return;
        // The walk stops at this page, and the first tagged control ends it even when its tag
        // matches no action.
        for (var element = e.Source as Control; element != null && element != this; element = element.Parent as Control)
        {
            if (element.Tag is not string action) continue;
            e.Handled = true;
            if (action == "retry") { _ = library.RefreshAsync(); return; }
            if (action == "open") { library.OpenFolder(); return; }
            // A tagged control without a model context still consumes the press.
            if (element.DataContext is not LibraryModel model) return;
            switch (action)
            {
                case "use": library.Choose(model); break;
                case "download": _ = library.DownloadAsync(model); break;
                case "cancel": library.Cancel(model); break;
                case "delete": library.AskDelete(model); break;
                case "confirm": _ = library.DeleteAsync(model); break;
                case "keep": library.KeepModel(model); break;
            }
            return;
        }
    }
}
