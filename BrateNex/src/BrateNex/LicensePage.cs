/*
 * Turns pointer presses on tagged child controls, and Enter in the code box, into calls on the
 * LicenseView data context, doing nothing when the data context is anything else.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace BrateNex
{
    public partial class LicensePage : UserControl
    {
        public LicensePage()
        {
            InitializeComponent();
            // The final true also delivers presses that child controls have already marked
            // handled, so tagged buttons still reach this handler.
            AddHandler(PointerPressedEvent, pressed, RoutingStrategies.Bubble, true);
            // Tunnel routing catches Enter before the text box itself handles the key.
            CodeBox.AddHandler(KeyDownEvent, (a, e) =>
            {
                if (e.Key != Key.Enter || DataContext is not LicenseView v) return;
                e.Handled = true;
                _ = v.ChangeAsync();
            }, RoutingStrategies.Tunnel);
        }

        private void pressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is not LicenseView v) return;
            // Walks up from the pressed element toward the page, stopping at the first ancestor
            // whose Tag is a string.
            for (var c = e.Source as Control; c != null && c != this; c = c.Parent as Control)
            {
                if (c.Tag is not string a) continue;
                // A disabled tagged control ends the search without acting or marking the event
                // handled.
                if (!c.IsEnabled) return;
                e.Handled = true;
                switch (a)
                {
                    case "verify": _ = v.VerifyAsync(); break;
                    // Focus is posted at Loaded priority, so it runs after the current press
                    // handling finishes.
                    case "edit": v.StartEdit(); Dispatcher.UIThread.Post(() => CodeBox.Focus(), DispatcherPriority.Loaded); break;
                    case "change": _ = v.ChangeAsync(); break;
                    case "cancel": v.CancelEdit(); break;
                    case "deactivate": v.AskDeactivate(); break;
                    case "confirm": _ = v.DeactivateAsync(); break;
                    case "keep": v.Keep(); break;
                }
                // Only the nearest tagged control counts, even when its tag matches no case.
                return;
            }
        }
    }
}
