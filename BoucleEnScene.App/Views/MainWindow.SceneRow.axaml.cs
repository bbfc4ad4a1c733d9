/*
 * Builds, in code, one row of the main window's scene list: a bordered row with a context menu, a
 * launch button, a select button showing the scene's name and details, and a drag grip laid over
 * the right edge of that button. Every brush, text and command is a binding by path, so the row
 * shows and acts on whatever scene object becomes its data context. The tags "scenerow" and
 * "scenegrip" and the action name "LaunchScene" let the row and its grip be told apart from other
 * controls.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BoucleEnScene.App.Controls;
using BoucleEnScene.App.ViewModels;
using Border = Avalonia.Controls.Border;

namespace BoucleEnScene.App.Views;

/// <summary>FR: Fenêtre principale — câblage des actions UI et du glisser-déposer.
/// EN: Main window — wires UI actions and drag-and-drop.</summary>
public partial class MainWindow : Window, IUiServices
{
    // FR: Ligne de scène : lancer, sélectionner, poignée de déplacement et menu contextuel.
    // EN: Scene row: launch, select, move grip and context menu.
    private Control BuildSceneRow()
    {
        var row = new Border();
        row.Classes.Add("scene");
        row[!Border.BackgroundProperty] = new Binding("ButtonBrush");
        // The row itself gets no command here, only the action name "LaunchScene" through Assoc.
        Assoc.SetAction(row, "LaunchScene");
        row.Tag = "scenerow";

        var menu = new ContextMenu();
        // Each entry binds its command by path against the data context, so it acts on the scene
        // the row shows.
        menu.Items.Add(MenuEntry("Modifier la scène (nom, tempo, signature, couleur)…", "EditCommand"));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry("Monter", "MoveUpCommand"));
        menu.Items.Add(MenuEntry("Descendre", "MoveDownCommand"));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry("Supprimer la scène", "RemoveCommand"));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry("Retirer l'association", "UnbindCommand"));
        row.ContextMenu = menu;

        // Column 0 is a fixed 26-pixel strip for the launch button. Column 1 takes the remaining
        // width and is shared by the body and the grip.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("26,*") };
        row.Child = grid;

        var launch = new Button();
        launch.Classes.Add("launch");
        launch[!ContentControl.ContentProperty] = new Binding("Icon");
        launch[!Button.CommandProperty] = new Binding("LaunchCommand");
        ToolTip.SetTip(launch, "Lancer la scène");
        grid.Children.Add(launch);

        var body = new Button();
        Grid.SetColumn(body, 1);
        body.Classes.Add("slotbody");
        body[!Button.CommandProperty] = new Binding("SelectCommand");
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        label.Classes.Add("slotname");
        var name = new TextBlock();
        name[!TextBlock.TextProperty] = new Binding("Name");
        name.FontSize = 12;
        label.Children.Add(name);
        var info = new TextBlock();
        info[!TextBlock.TextProperty] = new Binding("Details");
        info.FontSize = 10;
        info.Opacity = 0.75;
        info.VerticalAlignment = VerticalAlignment.Center;
        label.Children.Add(info);
        body.Content = label;
        grid.Children.Add(body);

        // The grip sits in the same column as the body and is added after it, so it is drawn above
        // it and takes pointer input on the right 16 pixels. Its fully transparent brush (alpha 0)
        // keeps it hit-testable, which a null background would not.
        var grip = new Border
        {
            Width = 16,
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Cursor = new Cursor(StandardCursorType.SizeNorthSouth),
            Tag = "scenegrip",
        };
        Grid.SetColumn(grip, 1);
        grip.Classes.Add("edit");
        ToolTip.SetTip(grip, "Glisser pour déplacer la scène");
        // The dots ignore hit testing, so a press on them reaches the grip border.
        var dots = new StackPanel
        {
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.55,
            IsHitTestVisible = false,
        };
        // Three 3-pixel dots with 2 pixels between them make a handle 13 pixels high (3×3 + 2×2).
        for (int i = 0; i < 3; i++)
            dots.Children.Add(new Ellipse { Width = 3, Height = 3, Fill = new ImmutableSolidColorBrush(Colors.White) });
        grip.Child = dots;
        grid.Children.Add(grip);

        return row;
    }

    /// <summary>
    /// Creates a menu entry that shows the header text and whose command is looked up by path once
    /// the entry has a data context.
    /// </summary>
    private static MenuItem MenuEntry(string header, string commandPath)
    {
        var item = new MenuItem { Header = header };
        item[!MenuItem.CommandProperty] = new Binding(commandPath);
        return item;
    }
}
