/*
 * Moves the setup wizard to a given page. It records the page in the shared state, shows that
 * page's stage panel and clears the leftover status and activation-failure flag. It then sets the
 * primary button's text and enabled state and whether the user can go back. For the hardware,
 * model and download pages it awaits detection, catalog loading or the download before returning.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace BrateNex
{
    public partial class SetupPanel : UserControl
    {
        private async Task go_to_page(SetupPage page)
        {
            state.Page = page;
            switch (page)
            {
                case SetupPage.Activation:
                    reveal(ActivationStage); break;
                case SetupPage.Hardware:
                    reveal(HardwareStage); break;
                case SetupPage.Model:
                    reveal(ModelStage); break;
                case SetupPage.Download:
                    reveal(DownloadStage); break;
                // Covers Done and any other enum value; such other values get only the reset
                // below, since the second switch has no default.
                default:
                    reveal(DoneStage); break;
            }
            // Cleared on every page change so a message from the previous page never lingers.
            state.Status = "";
            state.ActivationFailed = false;
            switch (page)
            {
                case SetupPage.Activation:
                {
                    state.ActivationMessage = "Kód má tvar HELI-XXXX-XXXX-XXXX.";
                    state.PrimaryText = "Aktivovat";
                    state.PrimaryEnabled = true;
                    state.CanGoBack = false;
                    // Posting at Loaded priority delays focusing until after this call returns, so
                    // the newly revealed stage's box can take focus.
                    Dispatcher.UIThread.Post(() => CodeBox.Focus(), DispatcherPriority.Loaded);
                    return;
                }
                case SetupPage.Hardware:
                {
                    state.PrimaryText = "Pokračovat";
                    state.CanGoBack = false;
                    // Disabled while detection runs. If detect throws, the button stays disabled
                    // because the re-enable below is skipped.
                    state.PrimaryEnabled = false;
                    state.Status = "Zjišťuji výbavu počítače…";
                    await detect();
                    state.Status = "";
                    state.PrimaryEnabled = true;
                    return;
                }
                case SetupPage.Model:
                {
                    state.PrimaryText = "Stáhnout";
                    state.CanGoBack = true;
                    state.PrimaryEnabled = false;
                    // Detection runs only when no earlier page has filled in hardware, so arriving
                    // from the Hardware page avoids a second detection.
                    if (hardware == null)
                    {
                        state.Status = "Zjišťuji výbavu počítače…";
                        await detect();
                    }
                    await load_catalog();
                    return;
                }
                case SetupPage.Download:
                {
                    state.PrimaryText = "Stahuji…";
                    state.PrimaryEnabled = false;
                    state.CanGoBack = true;
                    // The primary button is left disabled here; this method never re-enables it
                    // after the download.
                    await download();
                    return;
                }
                case SetupPage.Done:
                {
                    state.PrimaryText = "Začít";
                    state.PrimaryEnabled = true;
                    state.CanGoBack = false;
                    return;
                }
            }
        }
    }
}
