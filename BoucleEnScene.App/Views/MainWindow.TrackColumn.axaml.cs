/*
 * Builds in code the control tree for one track column of the main window. The tree has a coloured
 * header (track kind, name, drag grip and a context menu), the list of slot cells, and a mixer
 * body: stop, arm/mute/solo, volume, meters, pan, MIDI routing and colour. Every binding is by
 * property name, so the column works only when its DataContext is a track view model that exposes
 * those names. Several controls also get an action name through Assoc.SetAction, and the root
 * follows IsSelected through the "selected" class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using BoucleEnScene.App.Controls;
using BoucleEnScene.App.ViewModels;

namespace BoucleEnScene.App.Views;

public partial class MainWindow : Window, IUiServices
{
    // ------------------------------------------------- colonne d'une piste ---
    private Control BuildTrackColumn()
    {
        // The label text comes from the IsMidi boolean, passed through the BoolText.TrackKind
        // converter. It sits in column 0 of the header grid, which is sized Auto.
        TextBlock kind = new()
        {
            Foreground = new ImmutableSolidColorBrush(0xFF101010u),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(6, 6, 2, 0),
            [!TextBlock.TextProperty] = new Binding("IsMidi") { Converter = BoolText.TrackKind },
        };

        // Column 1 is the star column of "Auto,*,Auto", so the name gets whatever width the kind
        // label and the grip leave.
        TextBlock name = new()
        {
            Classes = { "trackname" },
            [Grid.ColumnProperty] = 1,
            [!TextBlock.TextProperty] = new Binding("Name"),
        };

        // A local function returns a new Ellipse on each call, because an Avalonia control can
        // have only one parent, so the three dots cannot share one instance.
        Ellipse Dot() => new()
        {
            Width = 3, Height = 3,
            Fill = new ImmutableSolidColorBrush(0xFF101010u),
        };

        // The background 0x00FFFFFF has alpha 0, so it is invisible but not null, and the whole
        // 16-pixel strip takes pointer input. The dot stack has IsHitTestVisible false, so presses
        // on the dots land on this Border, which carries the "trackgrip" tag.
        Border grip = new()
        {
            Classes = { "edit" },
            Width = 16,
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Cursor = new Cursor(StandardCursorType.SizeWestEast),
            Tag = "trackgrip",
            [Grid.ColumnProperty] = 2,
            [ToolTip.TipProperty] = "Glisser pour déplacer la piste",
            Child = new StackPanel
            {
                Spacing = 2,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.6,
                IsHitTestVisible = false,
                Children = { Dot(), Dot(), Dot() },
            },
        };

        // Only the top corners are rounded (3,3,0,0), so the header joins the slot list directly
        // below it. The background follows HeaderBrush from the view model. Each menu item binds
        // its command by name: RenameCommand, MoveLeftCommand, MoveRightCommand and RemoveCommand.
        Border header = new()
        {
            Height = 26,
            CornerRadius = new CornerRadius(3, 3, 0, 0),
            Tag = "trackheader",
            [!Border.BackgroundProperty] = new Binding("HeaderBrush"),
            ContextMenu = new ContextMenu
            {
                Items =
                {
                    new MenuItem { Header = "Renommer la piste…", [!MenuItem.CommandProperty] = new Binding("RenameCommand") },
                    new Separator(),
                    new MenuItem { Header = "Déplacer vers la gauche", [!MenuItem.CommandProperty] = new Binding("MoveLeftCommand") },
                    new MenuItem { Header = "Déplacer vers la droite", [!MenuItem.CommandProperty] = new Binding("MoveRightCommand") },
                    new Separator(),
                    new MenuItem { Header = "Supprimer la piste", [!MenuItem.CommandProperty] = new Binding("RemoveCommand") },
                },
            },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { kind, name, grip },
            },
        };
        // The header, tagged "trackheader", is given the "SelectTrack" action name.
        Assoc.SetAction(header, "SelectTrack");

        // Each slot cell is built fresh by CreateSlotCell for every SlotViewModel the template
        // receives.
        ItemsControl slots = new()
        {
            Margin = new Thickness(2, 1, 2, 1),
            [!ItemsControl.ItemsSourceProperty] = new Binding("Slots"),
            ItemTemplate = new FuncDataTemplate<SlotViewModel>((_, _) => CreateSlotCell()),
        };

        // The button stretches across the body's full width, and its content is centred so the
        // square glyph stays in the middle.
        Button stop = new()
        {
            Content = "■",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Height = 26,
            [!Button.CommandProperty] = new Binding("StopCommand"),
            [ToolTip.TipProperty] = "Arrêter la piste",
        };
        Assoc.SetAction(stop, "StopTrack");

        // IsChecked is bound to Armed. The button shows only while IsMidi is true, and it sits in
        // column 0 of the toggles grid by default.
        ToggleButton arm = new()
        {
            Classes = { "arm" },
            Content = "● Rec",
            [!ToggleButton.IsCheckedProperty] = new Binding("Armed"),
            [!Visual.IsVisibleProperty] = new Binding("IsMidi"),
            [ToolTip.TipProperty] = "Armer : le clavier joue cette piste et l'enregistre",
        };
        Assoc.SetAction(arm, "TrackArm");

        // Mute takes column 2, the second star column; columns 1 and 3 are the 2-pixel gaps.
        ToggleButton mute = new()
        {
            Classes = { "mute" },
            Content = "M",
            [Grid.ColumnProperty] = 2,
            [!ToggleButton.IsCheckedProperty] = new Binding("Mute"),
            [ToolTip.TipProperty] = "Mute",
        };
        Assoc.SetAction(mute, "TrackMute");

        // Solo takes column 4, the last star column.
        ToggleButton solo = new()
        {
            Classes = { "solo" },
            Content = "S",
            [Grid.ColumnProperty] = 4,
            [!ToggleButton.IsCheckedProperty] = new Binding("Solo"),
            [ToolTip.TipProperty] = "Solo",
        };
        Assoc.SetAction(solo, "TrackSolo");

        // "*,2,*,2,*" gives three equal star columns with 2-pixel gaps between them. Star widths
        // do not depend on content, so when arm is hidden for a non-MIDI track its column stays as
        // empty space and mute and solo keep the same width.
        Grid toggles = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,2,*,2,*"),
            Children = { arm, mute, solo },
        };

        // The range is 0 to 1, and ResetValue 0.8 is the value the tooltip gives as 80 %. The
        // margins of -6 above and below take 12 pixels of the slider's height out of layout, which
        // pulls its neighbours closer.
        ValueSlider volume = new()
        {
            Minimum = 0,
            Maximum = 1,
            ResetValue = 0.8,
            Margin = new Thickness(0, -6, 0, -6),
            [!RangeBase.ValueProperty] = new Binding("Volume"),
            [ToolTip.TipProperty] = "Volume (double-clic : 80 %)",
        };
        Assoc.SetAction(volume, "TrackVolume");

        // A Panel draws its children on top of one another in order. The peak bar is painted first
        // and the level bar over it, both on the same 0 to 1 scale.
        Panel meters = new()
        {
            Children =
            {
                new ProgressBar
                {
                    // The classes "meter" plus "peak" or "level" are what tell the two otherwise
                    // identical bars apart for styling.
                    Classes = { "meter", "peak" },
                    Minimum = 0, Maximum = 1,
                    [!RangeBase.ValueProperty] = new Binding("MeterPeak"),
                },
                new ProgressBar
                {
                    Classes = { "meter", "level" },
                    Minimum = 0, Maximum = 1,
                    [!RangeBase.ValueProperty] = new Binding("Meter"),
                },
            },
        };

        // Pan runs from -1 to 1, and ResetValue 0 is the centre named in the tooltip. It has the
        // same negative vertical margins as the volume slider.
        ValueSlider pan = new()
        {
            Shows = SliderValue.Pan,
            Minimum = -1,
            Maximum = 1,
            ResetValue = 0,
            Margin = new Thickness(0, -6, 0, -6),
            [!RangeBase.ValueProperty] = new Binding("Pan"),
            [ToolTip.TipProperty] = "Panoramique (double-clic : au centre)",
        };
        Assoc.SetAction(pan, "TrackPan");

        // The instrument picker shows only while IsInternal is true. Its list comes from Presets
        // and the chosen item is bound to Preset.
        ComboBox instrument = new()
        {
            Classes = { "small" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!Visual.IsVisibleProperty] = new Binding("IsInternal"),
            [!ItemsControl.ItemsSourceProperty] = new Binding("Presets"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("Preset"),
            [ToolTip.TipProperty] = "Instrument de la SoundFont",
        };

        // The output port picker shows only while IsExternal is true. Its placeholder text shows
        // while no port is selected.
        ComboBox midiOut = new()
        {
            Classes = { "small" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = "Port MIDI",
            [!Visual.IsVisibleProperty] = new Binding("IsExternal"),
            [!ItemsControl.ItemsSourceProperty] = new Binding("OutputPorts"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("OutputPort"),
        };

        // The output channel label and picker are grouped in one horizontal row, so a single
        // IsExternal binding hides both together.
        StackPanel outChannel = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            [!Visual.IsVisibleProperty] = new Binding("IsExternal"),
            Children =
            {
                new TextBlock { Classes = { "label" }, Text = "Canal" },
                new ComboBox
                {
                    Classes = { "small" },
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Channels"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("Channel"),
                },
            },
        };

        // A 2×2 grid: the labels go in the Auto column 0 and the pickers fill the star column 1.
        // The port row and the channel row are 0 and 1, and the first two children rely on the
        // default row 0.
        Grid input = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 4,
            RowSpacing = 3,
            Children =
            {
                new TextBlock { Classes = { "label" }, Text = "Entrée", VerticalAlignment = VerticalAlignment.Center },
                new ComboBox
                {
                    Classes = { "small" },
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    [Grid.ColumnProperty] = 1,
                    [!ItemsControl.ItemsSourceProperty] = new Binding("InputPorts"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("InputPort"),
                    [ToolTip.TipProperty] = "Le clavier qui joue cette piste, armée ou non. Tous : elle joue quand elle est armée ou sélectionnée.",
                },
                new TextBlock
                {
                    Classes = { "label" }, Text = "Canal", VerticalAlignment = VerticalAlignment.Center,
                    [Grid.RowProperty] = 1,
                },
                new ComboBox
                {
                    Classes = { "small" },
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    [Grid.RowProperty] = 1,
                    [Grid.ColumnProperty] = 1,
                    [!ItemsControl.ItemsSourceProperty] = new Binding("InputChannels"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("InputChannel"),
                    [ToolTip.TipProperty] = "Le canal MIDI qui joue cette piste, armée ou non. Tous : tous les canaux.",
                },
            },
        };

        // The classes "edit" and "trackSettings" are set on this panel.
        Panel settings = new()
        {
            Classes = { "edit", "trackSettings" },
            Children =
            {
                new StackPanel
                {
                    // The whole MIDI block hides while IsMidi is false, so a non-MIDI track shows
                    // nothing in this panel.
                    Spacing = 3,
                    [!Visual.IsVisibleProperty] = new Binding("IsMidi"),
                    Children =
                    {
                        new CheckBox
                        {
                            // The checkbox is bound to IsExternal, the same property that drives
                            // the visibility of the output port and output channel controls below
                            // it.
                            Content = "Synthé externe",
                            FontSize = 11,
                            [!ToggleButton.IsCheckedProperty] = new Binding("IsExternal"),
                        },
                        instrument,
                        midiOut,
                        outChannel,
                        input,
                    },
                },
            },
        };

        // The item template is looked up under the "ColorItem" key each time a column is built.
        // The null-forgiving operator lets the result be cast straight to IDataTemplate.
        ComboBox color = new()
        {
            Classes = { "small", "edit", "trackSettings" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Colors"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("Color"),
            ItemTemplate = (IDataTemplate)this.FindResource("ColorItem")!,
        };

        // Children appear top to bottom in this order, under the header and the slot list.
        StackPanel body = new()
        {
            Margin = new Thickness(4, 2, 4, 6),
            Spacing = 4,
            Children = { stop, toggles, volume, meters, pan, settings, color },
        };

        // In the inner Panel the "rowveil" border is the first child, so it is drawn beneath the
        // header, slots and body stack. The right margin of 4 spaces this column from the next
        // one.
        Border root = new()
        {
            Classes = { "track", "column" },
            Margin = new Thickness(0, 0, 4, 0),
            Child = new Panel
            {
                Children =
                {
                    new Border { Classes = { "rowveil" } },
                    new StackPanel { Children = { header, slots, body } },
                },
            },
        };
        // The "selected" class is added to or removed from the root as the bound IsSelected value
        // changes, so styles can mark the selected track's column.
        root.BindClass("selected", new Binding("IsSelected"), null);
        return root;
    }
}
