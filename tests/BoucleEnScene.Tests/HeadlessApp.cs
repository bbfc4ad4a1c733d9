using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(BoucleEnScene.Tests.HeadlessApp))]

namespace BoucleEnScene.Tests;

/// <summary>The program's own App, on Avalonia's headless platform.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<BoucleEnScene.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
