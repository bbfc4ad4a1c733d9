using Avalonia;
using BoucleEnScene.Core.Session;

namespace BoucleEnScene.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Every handled error goes to the log from the start.
        ErrorLog.FilePath = ErrorLog.DefaultPath;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
