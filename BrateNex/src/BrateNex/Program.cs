/*
 * Sends a first argument that is a converter command to Converter.Run and --cleanup to
 * Uninstall.Run; with no arguments or any other first argument, the Avalonia desktop app starts.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace BrateNex;

class Program
{
    [STAThread]
    public static int Main(string[] args) => args.Length > 0 && Converter.Commands.Contains(args[0])
        ? Converter.Run(args)
        : args.Length > 0 && args[0] == "--cleanup"
        ? Uninstall.Run(args)
        : BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();
}
