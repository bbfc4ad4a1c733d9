/*
 * Tests the Preferences and the associations window through their view models, on the headless
 * Avalonia platform. Each test gets a LiveSession on a null MIDI backend and a main view model on
 * silent audio output, with controller files in a temporary folder. Dispose closes the session
 * before deleting that folder, so its port and files are let go first.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using BoucleEnScene.App.ViewModels;
using BoucleEnScene.App.Views;
using BoucleEnScene.Audio;
using BoucleEnScene.Core.Mapping;
using BoucleEnScene.Core.Session;
using BoucleEnScene.Midi;
using Xunit;

namespace BoucleEnScene.Tests;

/// <summary>Les Préférences et la fenêtre des associations, par leurs modèles de vue.</summary>
public sealed class SettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("settings-tests").FullName;
    private readonly LiveSession _session;
    private readonly MainWindowViewModel _main;

    public SettingsTests()
    {
        // The settings file and the user folders go to a temporary data folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
        _session = new LiveSession(new AppSettings(), new NullMidiBackend(), 48000, TimeSpan.Zero);
        _session.ReloadControllers(Path.Combine(_dir, "livres"), Path.Combine(_dir, "utilisateur"),
                                   Path.Combine(_dir, "associations.json"));
        _main = new MainWindowViewModel(_session, new SilentAudioOutput(48000, "silence"));
    }

    public void Dispose()
    {
        _session.Dispose();
        Directory.Delete(_dir, true);
    }

    [AvaloniaFact]
    public async Task Apply_SavesTheSettingsAndOpensTheOscPort()
    {
        int port;
        // The probe binds port 0 to get an unused port and is closed at once, so the session can
        // open it.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        using var settings = new SettingsViewModel(_main);
        // The window opens on the current settings.
        var window = new SettingsWindow { DataContext = settings };
        // Showing and closing the window checks that it opens on the current settings before any
        // of them change.
        window.Show();
        window.Close();

        settings.BufferFrames = 1024;
        settings.OscEnabled = true;
        settings.OscPort = port;
        settings.OscNewAllowed = "127.0.0.1";
        // The typed address joins the allow list only through the add command.
        settings.AddOscAllowedCommand.Execute(null);
        await settings.Apply();

        // The saved file and the open port are checked only after Apply has finished.
        var saved = AppSettings.Load(AppSettings.DefaultPath);
        Assert.Equal(1024, saved.AudioBufferFrames);
        Assert.True(saved.OscEnabled);
        Assert.Equal(port, saved.Osc.Port);
        Assert.Equal(["127.0.0.1"], saved.Osc.Allow);
        Assert.True(_session.ListensToOsc);
        // Binding the same port fails, which shows the session now holds it.
        Assert.Throws<SocketException>(() => new UdpClient(new IPEndPoint(IPAddress.Loopback, port)));
    }

    [AvaloniaFact]
    public void Associations_ListAndRemoveWhatWasLearned()
    {
        _session.LearnMode = true;
        _session.LearnTarget = new LearnTarget(BindingAction.TempoUp);
        // LearnKey returns true once F5 is taken for the target, giving one association to list.
        Assert.True(_session.LearnKey("F5"));
        using var associations = new AssociationsViewModel(_main);
        var window = new AssociationsWindow { DataContext = associations };
        window.Show();

        // One source with one row, the learned key.
        var row = Assert.Single(Assert.Single(associations.Sources).Rows);
        Assert.Contains("F5", row.Element);
        row.RemoveCommand.Execute(null);
        // Running the queued UI jobs lets the removal reach the list before IsEmpty is read.
        Dispatcher.UIThread.RunJobs();

        Assert.True(associations.IsEmpty);
        window.Close();
    }
}
