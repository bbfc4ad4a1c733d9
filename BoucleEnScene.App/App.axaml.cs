/*
 * Starts the desktop app. If another instance already holds the single-instance lock, only a small
 * notice window opens. Otherwise it loads settings, creates the audio output and a MIDI-backed
 * live session, starts audio with the session engine's Process method, and binds a view model to
 * the main window. Unhandled UI-thread exceptions go to the view model's error report, and exit
 * tears everything down in a fixed order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using BoucleEnScene.App.ViewModels;
using BoucleEnScene.App.Views;
using BoucleEnScene.Audio;
using BoucleEnScene.Core.Session;
using BoucleEnScene.Midi;

namespace BoucleEnScene.App
{
    public sealed class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                if (!SingleInstance.TryAcquire())
                {
                    // The notice becomes the main window, so closing it ends the process without
                    // ever creating audio or a session.
                    var alreadyRunning = new Window
                    {
                        Title = "Boucle en Scène",
                        Width = 400,
                        Height = 150,
                        CanResize = false,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    };
                    alreadyRunning.Content = new TextBlock
                    {
                        Margin = new Thickness(24),
                        FontSize = 15,
                        TextWrapping = TextWrapping.Wrap,
                        Text = "Boucle en Scène est déjà lancé.\nUne seule fenêtre peut être ouverte à la fois.",
                    };
                    desktop.MainWindow = alreadyRunning;
                    // The early return skips the base call at the end, so it is made here.
                    base.OnFrameworkInitializationCompleted();
                    return;
                }

                var settings = AppSettings.Load(null);
                var audio = AudioOutputFactory.Create(settings.AudioBufferFrames);
                // The session needs the output's sample rate and latency, so the audio output must
                // exist first.
                var session = new LiveSession(settings, MidiBackendFactory.Create("Boucle en Scène"), audio.SampleRate, audio.Latency)
                {
                    Autosave = new ProjectAutosave(ProjectAutosave.DefaultDirectory),
                };
                audio.Start(session.Engine.Process);

                var viewModel = new MainWindowViewModel(session, audio);
                Dispatcher.UIThread.UnhandledException += (_, e) =>
                {
                    // Marking the exception handled keeps the app running after the error is
                    // reported.
                    e.Handled = true;
                    viewModel.ReportError("Erreur inattendue", e.Exception);
                };

                var mainWindow = new MainWindow { DataContext = viewModel };
                viewModel.Ui = mainWindow;
                desktop.MainWindow = mainWindow;
                desktop.Exit += (_, _) =>
                {
                    // The audio output is disposed before the session whose engine it was started
                    // with, and settings are saved last.
                    viewModel.Shutdown();
                    session.StopAutosave();
                    audio.Dispose();
                    session.Dispose();
                    settings.Save(null);
                };

                // Called without awaiting, after Ui is set, so startup finishes while it runs.
                viewModel.InitializeAsync();
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
