/*
 * Mirrors an UpdateView's IsOpen on this overlay and maps presses on tagged children to the view's
 * actions. Showing sets IsVisible, then adds the veil's shown class on a later dispatcher pass;
 * hiding removes the class and collapses after 240 ms.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;
using Microsoft.Win32;

namespace BrateNex;

public partial class UpdatePanel : UserControl
{
    private UpdateView? view;

    public UpdatePanel()
    {
        InitializeComponent();
        // handledEventsToo is true, so presses that children already handled still reach pressed.
        AddHandler(PointerPressedEvent, pressed, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the old view so a replaced DataContext stops driving this panel.
        if (view != null)
            view.PropertyChanged -= changed;

        view = DataContext as UpdateView;
        if (view != null)
            view.PropertyChanged += changed;

        show(view?.IsOpen == true);
    }

    private void changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(UpdateView.IsOpen))
            show(view?.IsOpen == true);
    }

    private void show(bool open)
    {
        if (open)
        {
            IsVisible = true;
            Dispatcher.UIThread.Post(() => Veil.Classes.Set("shown", true), DispatcherPriority.Background);
        }
        else
        {
            Veil.Classes.Set("shown", false);
            // Rechecks IsOpen when the timer fires, so reopening within 240 ms keeps the panel
            // visible.
            DispatcherTimer.RunOnce(() => IsVisible = view?.IsOpen == true, TimeSpan.FromMilliseconds(240));
        }
    }

    private void pressed(object? sender, PointerPressedEventArgs e)
    {
        if (view == null)
            return;
        Control? c = e.Source as Control;
        // The nearest enabled ancestor with a string Tag decides; unknown tags are still marked
        // handled and stop the walk.
        while (c != null && c != this)
        {
            if (c.Tag is string tag && c.IsEffectivelyEnabled)
            {
                e.Handled = true;

                switch (tag)
                {
                    case "update": view.StartAsync(); break;
                    case "later": view.Postpone(); break;
                    case "cancel": view.Cancel(); break;
                }
                break;
            }
            c = c.Parent as Control;
        }
    }
}
