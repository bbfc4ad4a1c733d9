/*
 * Drives the main window's jobs through its view models, and in some tests through a real
 * MainWindow on the headless platform, with simulated keys, mouse and drag-and-drop. Each test
 * builds a fresh LiveSession on a null MIDI backend and a silent audio output, and FakeUi answers
 * the dialogs: file pickers return null, the folder picker returns Folder, and Ask returns 1. The
 * engine applies queued changes only when it processes a block, so tests call Engine.Process by
 * hand. Settle runs pending UI jobs and one render tick so bindings and layout are up to date
 * before the asserts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BoucleEnScene.App.ViewModels;
using BoucleEnScene.App.Views;
using BoucleEnScene.Audio;
using BoucleEnScene.Core.IO;
using BoucleEnScene.Core.Mapping;
using BoucleEnScene.Core.Model;
using BoucleEnScene.Core.Session;
using BoucleEnScene.Midi;
using Xunit;

namespace BoucleEnScene.Tests;

/// <summary>The window's jobs, through the view models the window binds.</summary>
public class ViewModelTests
{
    /// <summary>
    /// A static constructor runs once, before the first test of the class, so all tests share this
    /// one folder.
    /// </summary>
    static ViewModelTests()
    {
        // Settings the view models save go to a scratch folder, not the user's.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
    }

    private sealed class FakeUi : IUiServices
    {
        public string? Folder;
        public Task<string?> PickFileToOpen(string title, string filterName, params string[] patterns) => Task.FromResult<string?>(null);
        public Task<string?> PickFolder(string title) => Task.FromResult(Folder);
        public Task<string?> PickFileToSave(string title, string suggestedName, string extension, string filterName) => Task.FromResult<string?>(null);
        public Task ShowSettings(SettingsViewModel settings) => Task.CompletedTask;
        public Task ShowAssociations(AssociationsViewModel associations) => Task.CompletedTask;
        public Task OpenFolder(string path) => Task.CompletedTask;
        public Task OpenFile(string path) => Task.CompletedTask;
        public Task ShowAbout() => Task.CompletedTask;
        public Task ShowShortcuts() => Task.CompletedTask;
        public void Close() { }
        public Task<string[]?> AskFields(string title, params FormField[] fields) => Task.FromResult<string[]?>(null);
        public Task<int> Ask(string title, string message, params string[] choices) => Task.FromResult(1);
    }

    private static MainWindowViewModel NewViewModel(FakeUi? ui = null)
    {
        // No library folders are given, so the library has no roots until a test adds one.
        var settings = new AppSettings { TemplatesSeeded = true, LibraryFolders = [] };
        var session = new LiveSession(settings, new NullMidiBackend(), 48000, TimeSpan.FromMilliseconds(5));
        return new MainWindowViewModel(session, new SilentAudioOutput(48000, "test")) { Ui = ui ?? new FakeUi() };
    }

    private static void Settle()
    {
        Dispatcher.UIThread.RunJobs();
        // Forcing a render tick does at once the work that waits for the next frame.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
    }

    [AvaloniaFact]
    public void Grid_AddsTracksAndScenes_CopiesALoop_AndUndoes()
    {
        var vm = NewViewModel();
        // The counts are taken first, as a new project already has tracks and scenes.
        int tracks = vm.Tracks.Count, scenes = vm.Scenes.Count;
        vm.AddMidiTrackCommand.Execute(null);
        vm.AddSceneCommand.Execute(null);
        Settle();
        Assert.Equal(tracks + 1, vm.Tracks.Count);
        Assert.Equal(scenes + 1, vm.Scenes.Count);

        vm.CreateLoop(vm.Tracks[1].Slots[0]);
        var loop = vm.Tracks[1].Model.GetLoop(0)!;
        // The loop made in slot 0 is copied to slot 2 with copy true and clone false, so slot 0
        // keeps its loop.
        vm.MoveLoop(loop, vm.Tracks[1].Slots[2], copy: true, clone: false);
        Settle();
        Assert.NotNull(vm.Tracks[1].Model.GetLoop(0));
        Assert.NotNull(vm.Tracks[1].Model.GetLoop(2));

        // One undo takes back the copy in slot 2.
        vm.UndoCommand.Execute(null);
        Settle();
        Assert.Null(vm.Tracks[1].Model.GetLoop(2));
    }

    [AvaloniaFact]
    public async Task Transport_EnterInTheTempoBoxAppliesACommaAndBadTextReverts()
    {
        var (vm, window) = OpenDemo();
        var box = window.FindControl<TextBox>("TempoBox")!;
        // Selecting all first makes the typed text replace the box's content, and Enter commits
        // it; then up to 100 waits of 30 ms, about 3 seconds, let the view model catch up with the
        // engine's tempo.
        async Task Type(string text)
        {
            box.Focus();
            box.SelectAll();
            window.KeyTextInput(text);
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            vm.Session.Engine.Process(new float[512], 0);   // the engine takes the tempo, as the audio callback does
            // The window shows the engine's tempo on one of its next frames.
            for (int i = 0; i < 100 && vm.Bpm != vm.Session.Engine.Bpm; i++)
                await Task.Delay(30);
        }
        // The comma is read as a decimal separator, so "120,5" gives 120.5, and Enter takes the
        // focus away from the box.
        await Type("120,5");
        Assert.Equal(120.5, vm.Bpm);
        Assert.False(box.IsFocused);
        // Text that is not a number leaves the tempo at 120.5, and the box shows it again with a
        // dot and two decimals.
        await Type("vite");
        Assert.Equal(120.5, vm.Bpm);
        Assert.Equal("120.50", box.Text);
        vm.TempoUpCommand.Execute(null);
        Assert.Equal(121, vm.Bpm);   // 120.5 rounds to even first
        window.Close();
    }

    [AvaloniaFact]
    public void Editor_EditsTheSelectedLoopAndUndoesIt()
    {
        var vm = NewViewModel();
        vm.CreateLoop(vm.Tracks[1].Slots[0]);
        var loop = vm.Tracks[1].Model.GetLoop(0)!;
        Assert.Same(loop, vm.Editor.Loop);
        Assert.True(vm.Editor.IsMidi);
        int before = loop.LengthTicks;

        // Three bars make the length 3 times the time signature's ticks per bar, and the editor's
        // own undo brings back the old length.
        vm.Editor.LengthBars = 3;
        Assert.Equal(3 * vm.TimeSignature.TicksPerBar, loop.LengthTicks);
        vm.Editor.UndoCommand.Execute(null);
        Assert.Equal(before, loop.LengthTicks);
    }

    [AvaloniaFact]
    public void Library_AddsBrowsesAndRemovesAFolder()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // An empty file is enough, as only its name is checked in the listing.
        File.WriteAllBytes(Path.Combine(folder, "boucle.mid"), []);
        var vm = NewViewModel(new FakeUi { Folder = folder });

        // The add command takes the folder that FakeUi returns.
        vm.Library.AddFolderCommand.Execute(null);
        Settle();
        var root = Assert.Single(vm.Library.Roots);
        root.IsExpanded = true;
        Assert.Contains(root.Children, n => n.Name == "boucle.mid" && !n.IsFolder);

        // Remove acts on the selected node, here the one root.
        vm.Library.Selected = root;
        vm.Library.RemoveFolderCommand.Execute(null);
        Assert.Empty(vm.Library.Roots);
    }

    [AvaloniaFact]
    public void StageMode_LeavesLearnMode()
    {
        var vm = NewViewModel();
        // Learn mode is turned on first, so stage mode can be seen to turn it off.
        vm.ToggleAssociationCommand.Execute(null);
        Assert.True(vm.LearnMode);
        vm.ToggleStageModeCommand.Execute(null);
        Assert.True(vm.StageMode);
        Assert.False(vm.LearnMode);
    }

    private static (MainWindowViewModel, MainWindow) OpenDemo()
    {
        var vm = NewViewModel();
        // The demo gives a grid full of loops to show, drag and drop onto.
        vm.Session.NewProject(DemoStyle.Electro);
        Settle();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Settle();
        return (vm, window);
    }

    [AvaloniaFact]
    public void MainWindow_ShowsTheDemoGrid()
    {
        var (vm, window) = OpenDemo();
        // Each track and each scene is one item in its list.
        Assert.Equal(vm.Tracks.Count, window.FindControl<ItemsControl>("TrackList")!.ItemCount);
        Assert.Equal(vm.Scenes.Count, window.FindControl<ItemsControl>("SceneList")!.ItemCount);
        // The name of the first slot that has a loop must show in some TextBlock of the window.
        var name = vm.Tracks.SelectMany(t => t.Slots).First(s => s.HasLoop).Name;
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == name);
        window.Close();
    }

    [AvaloniaFact]
    public void MainWindow_AShortcutHeldWhenTheWindowLosesTheKeyboardActsOnTheNextPress()
    {
        var (vm, window) = OpenDemo();
        vm.Session.LearnMode = true;
        vm.Session.LearnTarget = new LearnTarget(BindingAction.Metronome);
        // The M key is learned to the metronome, so each press flips the project's metronome flag.
        Assert.True(vm.Session.LearnKey("M"));
        vm.Session.LearnMode = false;
        bool metronome = vm.Session.Project.Metronome;
        void Press()
        {
            window.KeyPress(Key.M, RawInputModifiers.None, PhysicalKey.M, "m");
            // Each press is followed by one engine block so the toggle is applied before the flag
            // is read.
            vm.Session.Engine.Process(new float[512], 0);
        }

        Press();
        Assert.NotEqual(metronome, vm.Session.Project.Metronome);
        // The platform tells the window it lost the keyboard; no key-up follows.
        var impl = window.PlatformImpl!;
        ((Action)impl.GetType().GetProperty("Deactivated")!.GetValue(impl)!)();
        // The Deactivated callback is read by reflection and called as the platform would; the
        // next press must still act, flipping the flag back, instead of being taken for the key
        // still held.
        Press();
        Assert.Equal(metronome, vm.Session.Project.Metronome);
        window.Close();
    }

    [AvaloniaFact]
    public async Task FormDialog_MadeOnlyOfChoicesOpensAndCancels()
    {
        var (_, window) = OpenDemo();
        // A form with a single choice field; closing its owned window without confirming must give
        // null.
        var shown = FormDialog.Show(window, "Couleur", [new FormField("Couleur", "Rouge", Choices: [new FormChoice("Rouge", null)])]);
        Settle();
        window.OwnedWindows.Single().Close();
        Assert.Null(await shown);
        window.Close();
    }

    [AvaloniaFact]
    public void MainWindow_DraggingALoopWithCtrlCopiesIt()
    {
        var (vm, window) = OpenDemo();
        // Slot cells are the visible borders tagged "slot"; the source holds a loop, and the
        // target is an empty slot on the same track.
        var slots = window.GetVisualDescendants().OfType<Border>()
            .Where(b => b.Tag as string == "slot" && b.IsEffectivelyVisible).ToList();
        var from = slots.First(b => b.DataContext is SlotViewModel { HasLoop: true });
        var source = (SlotViewModel)from.DataContext!;
        var to = slots.First(b => b.DataContext is SlotViewModel { HasLoop: false } s && s.Track == source.Track);
        var target = (SlotViewModel)to.DataContext!;
        // The drag starts on the loop's grip, the border tagged "loopgrip" inside the source cell.
        var grip = from.GetVisualDescendants().OfType<Border>().First(b => b.Tag as string == "loopgrip");

        Point Center(Visual v) => v.TranslatePoint(new Point(v.Bounds.Width / 2, v.Bounds.Height / 2), window)!.Value;
        // The left button and Ctrl stay held through the moves; with Ctrl the drop copies, so the
        // source keeps its loop.
        var held = RawInputModifiers.LeftMouseButton | RawInputModifiers.Control;
        window.MouseDown(Center(grip), MouseButton.Left, RawInputModifiers.Control);
        window.MouseMove(Center(grip) + new Vector(0, 10), held);
        window.MouseMove(Center(to), held);
        window.MouseUp(Center(to), MouseButton.Left, RawInputModifiers.Control);
        Settle();

        Assert.NotNull(source.Track.Model.GetLoop(source.Scene));
        Assert.NotNull(target.Track.Model.GetLoop(target.Scene));
        window.Close();
    }

    [AvaloniaTheory]
    [InlineData(".mid")]
    [InlineData(".midi")]
    public void MainWindow_AFileDroppedOnASlotLoads(string extension)
    {
        var (vm, window) = OpenDemo();
        // Each run uses its own folder, and both extensions must load as MIDI.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "boucle" + extension);
        var midi = vm.Session.Project.Tracks.SelectMany(t => t.Slots).OfType<MidiLoop>().First();
        // The first MIDI loop of the demo is written at 120 BPM, giving a real file to drop.
        MidiFileIO.Export(file, 120, [("boucle", midi, 0)]);
        // The target is a visible, empty slot on a MIDI track.
        var cell = window.GetVisualDescendants().OfType<Border>().First(b => b.Tag as string == "slot"
            && b.IsEffectivelyVisible && b.DataContext is SlotViewModel { HasLoop: false, IsMidiTrack: true });
        var slot = (SlotViewModel)cell.DataContext!;

        var data = new DataObject();
        // The file is handed over as a storage item from the window's own storage provider, the
        // form a drop delivers.
        var dropped = window.StorageProvider.TryGetFileFromPathAsync(new Uri(file)).GetAwaiter().GetResult()!;
        data.Set(DataFormats.Files, new IStorageItem[] { dropped });
        var at = cell.TranslatePoint(new Point(cell.Bounds.Width / 2, cell.Bounds.Height / 2), window)!.Value;
        // A drop comes as enter, over, then drop, in that order, as a real drag does.
        window.DragDrop(at, RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        window.DragDrop(at, RawDragEventType.DragOver, data, DragDropEffects.Copy);
        window.DragDrop(at, RawDragEventType.Drop, data, DragDropEffects.Copy);
        Settle();

        Assert.IsType<MidiLoop>(slot.Track.Model.GetLoop(slot.Scene));
    }
}
