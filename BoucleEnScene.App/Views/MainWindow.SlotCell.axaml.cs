/*
 * Builds in code the template for one cell of the loop grid: a Border whose parts are bound by
 * name to properties and commands of the cell's data context. The Border carries the selection
 * class, the background, drop permission and a right-click menu whose items show or hide by track
 * kind. Inside, a two-column grid holds a launch button, a clickable body showing the name, a
 * clone glyph and badges, a move grip overlaid at the right, and a progress bar along the bottom
 * row. The Tag strings label the cell, its body and its grip.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BoucleEnScene.App.Controls;
using BoucleEnScene.App.ViewModels;

namespace BoucleEnScene.App.Views;

public partial class MainWindow : Window, IUiServices
{
    // Modèle d'une case de la grille : bouton de lancement à gauche, corps cliquable,
    // poignée de déplacement et barre de progression.
    private static Control CreateSlotCell()
    {
        var border = new Border
        {
            Margin = new Thickness(0, 1, 0, 1),
            Tag = "slot",
        };
        border.Classes.Add("slot");
        // Styles that target the selected class follow IsSelected, so highlighting needs no code
        // here.
        border.BindClass("selected", new Binding("IsSelected"), null!);
        Assoc.SetAction(border, "LaunchSlot");
        border.Bind(Border.BackgroundProperty, new Binding("Background"));
        // Avalonia raises drag-over and drop events on this cell only because AllowDrop is set.
        DragDrop.SetAllowDrop(border, true);

        // Menu contextuel (clic droit) sur la cellule.
        var ctx = new ContextMenu();
        // The MIDI entries appear only when IsMidiTrack is true, and the audio import only when
        // IsAudioTrack is true. Duplicate, clone, delete and unbind are always listed, and detach
        // appears only on clones.
        var newLoop = new MenuItem { Header = "Nouvelle boucle MIDI" };
        newLoop.Bind(MenuItem.CommandProperty, new Binding("CreateLoopCommand"));
        newLoop.Bind(IsVisibleProperty, new Binding("IsMidiTrack"));
        ctx.Items.Add(newLoop);
        var importMidi = new MenuItem { Header = "Importer un fichier .mid…" };
        importMidi.Bind(MenuItem.CommandProperty, new Binding("ImportMidiCommand"));
        importMidi.Bind(IsVisibleProperty, new Binding("IsMidiTrack"));
        ctx.Items.Add(importMidi);
        var importAudio = new MenuItem { Header = "Importer un fichier audio…" };
        importAudio.Bind(MenuItem.CommandProperty, new Binding("ImportAudioCommand"));
        importAudio.Bind(IsVisibleProperty, new Binding("IsAudioTrack"));
        ctx.Items.Add(importAudio);
        var exportMidi = new MenuItem { Header = "Exporter en .mid…" };
        exportMidi.Bind(MenuItem.CommandProperty, new Binding("ExportMidiCommand"));
        exportMidi.Bind(IsVisibleProperty, new Binding("IsMidiTrack"));
        ctx.Items.Add(exportMidi);
        var duplicateLoop = new MenuItem { Header = "Dupliquer" };
        duplicateLoop.Bind(MenuItem.CommandProperty, new Binding("DuplicateCommand"));
        ctx.Items.Add(duplicateLoop);
        var cloneLoop = new MenuItem { Header = "Cloner" };
        cloneLoop.Bind(MenuItem.CommandProperty, new Binding("CloneCommand"));
        ctx.Items.Add(cloneLoop);
        var detachClone = new MenuItem { Header = "Détacher le clone" };
        detachClone.Bind(MenuItem.CommandProperty, new Binding("DetachCommand"));
        detachClone.Bind(IsVisibleProperty, new Binding("IsClone"));
        ctx.Items.Add(detachClone);
        var delete = new MenuItem { Header = "Supprimer" };
        delete.Bind(MenuItem.CommandProperty, new Binding("DeleteCommand"));
        ctx.Items.Add(delete);
        ctx.Items.Add(new Separator());
        // Placed after the separator to keep it apart from the loop commands above.
        var unbind = new MenuItem { Header = "Retirer l'association" };
        unbind.Bind(MenuItem.CommandProperty, new Binding("UnbindCommand"));
        ctx.Items.Add(unbind);
        border.ContextMenu = ctx;

        // Column 0 is a fixed 26-pixel strip for the launch button and the body takes the rest.
        // Row 0 takes all height left after row 1, which is sized to the progress bar.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("26,*"),
            RowDefinitions = new RowDefinitions("*,Auto"),
        };
        border.Child = grid;

        // Bouton de lancement (colonne étroite à gauche).
        var launch = new Button();
        launch.Classes.Add("launch");
        // The "blank" class is applied when Icon is null or empty, letting styles render an
        // empty slot's button differently while the content binding stays the same.
        launch.BindClass("blank", new Binding("Icon") { Converter = StringConverters.IsNullOrEmpty }, null!);
        launch.Bind(ContentControl.ContentProperty, new Binding("Icon"));
        launch.Bind(Button.CommandProperty, new Binding("LaunchCommand"));
        ToolTip.SetTip(launch, "Lancer / enregistrer");
        grid.Children.Add(launch);

        // Corps cliquable.
        var body = new Button
        {
            Tag = "body",
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // Column 1 puts the body beside the launch button.
        Grid.SetColumn(body, 1);
        body.Classes.Add("slotbody");
        body.Bind(Button.CommandProperty, new Binding("SelectCommand"));

        var nameLine = new DockPanel();
        nameLine.Classes.Add("slotname");
        var badgesText = new TextBlock
        {
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };
        // Right-docked children must be added before nameText, the last child, which fills the
        // remaining space; reordering would make the label stop short of the badges.
        DockPanel.SetDock(badgesText, Dock.Right);
        badgesText.Bind(TextBlock.TextProperty, new Binding("Badges"));
        badgesText.Bind(IsVisibleProperty, new Binding("Badges") { Converter = StringConverters.IsNotNullOrEmpty });
        nameLine.Children.Add(badgesText);
        // The path draws two overlapping 6-by-6 squares offset by 3 units. The .5 coordinates
        // centre the 1-pixel stroke on pixel rows so the lines stay sharp.
        var cloneGlyph = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M0.5,3.5 h6 v6 h-6 z M3.5,0.5 h6 v6 h-6 z"),
            Stroke = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
            StrokeThickness = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };
        DockPanel.SetDock(cloneGlyph, Dock.Right);
        cloneGlyph.Bind(IsVisibleProperty, new Binding("IsClone"));
        nameLine.Children.Add(cloneGlyph);
        var nameText = new TextBlock
        {
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameLine.Children.Add(nameText);
        body.Content = nameLine;
        grid.Children.Add(body);

        // Bloc d'édition : poignée de déplacement à droite de la case.
        var edit = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Classes = { "edit" },
        };
        // Sharing column 1 with the body and aligned right, this panel overlays the body's right
        // edge. Being added later, it is drawn above the body and gets pointer hits there first.
        Grid.SetColumn(edit, 1);

        var grip = new Border
        {
            Width = 16,
            Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255)),
            Tag = "loopgrip",
            Cursor = new Cursor(StandardCursorType.SizeAll),
        };
        // Hidden when the cell has no loop, so an empty cell offers no handle to drag.
        grip.Bind(IsVisibleProperty, new Binding("HasLoop"));
        ToolTip.SetTip(grip, "Glisser pour déplacer la boucle (avec Ctrl : la copier ; Ctrl + Maj : la cloner)");
        var dots = new StackPanel
        {
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.55,
            IsHitTestVisible = false,
        };
        dots.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = 3, Height = 3, Fill = new SolidColorBrush(Colors.White) });
        dots.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = 3, Height = 3, Fill = new SolidColorBrush(Colors.White) });
        dots.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = 3, Height = 3, Fill = new SolidColorBrush(Colors.White) });
        grip.Child = dots;
        edit.Children.Add(grip);
        grid.Children.Add(edit);

        // Barre de progression sur toute la largeur de la case.
        var meter = new ProgressBar
        {
            Margin = new Thickness(2, 0, 2, 1),
            Foreground = new SolidColorBrush(Colors.White),
            Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255)),
            Minimum = 0,
            Maximum = 1,
        };
        // Row 1 spanning both columns stretches the bar under both the launch button and the body.
        Grid.SetRow(meter, 1);
        Grid.SetColumnSpan(meter, 2);
        meter.Classes.Add("meter");
        // With Minimum 0 and Maximum 1, Progress is read as a fraction: 0.25 fills a quarter of
        // the width.
        meter.Classes.Add("slotProgress");
        meter.Bind(Avalonia.Controls.Primitives.RangeBase.ValueProperty, new Binding("Progress"));
        grid.Children.Add(meter);

        // Every binding above resolves against the DataContext that this returned border receives
        // or inherits where it is placed.
        return border;
    }
}
