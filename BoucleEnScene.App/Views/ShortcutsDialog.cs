/*
 * Builds and shows a modal, fixed-size reference of keyboard shortcuts. Show creates the window
 * and its close button, then lays out the static Columns table: each outer entry becomes a
 * vertical stack of sections built by Section. The dialog is display text only and binds no keys.
 * To change what it lists, edit Columns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BoucleEnScene.App.ViewModels;
using BoucleEnScene.Core.Session;

namespace BoucleEnScene.App.Views;

public static class ShortcutsDialog
{
    /// <summary>Aide-mémoire des raccourcis clavier, en colonnes par thème.</summary>
    public static Task Show(Window owner)
    {
        // The window takes the size of its content and cannot be resized, so adding rows or
        // columns enlarges it.
        var dialog = new Window
        {
            Title = "Raccourcis clavier",
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#1E2025"))
        };
        // Being both default and cancel button, it responds to Enter and to Escape, and either one
        // closes the dialog.
        var close = new Button
        {
            Content = "Fermer",
            IsDefault = true,
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        close.Classes.Add("accent");
        // The handler closes the dialog, which completes the task returned by Show.
        close.Click += (_, _) => dialog.Close();

        // Three columns: table columns go in 0 and 2, and column 1 is a fixed 36-wide gap between
        // them.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,36,Auto")
        };
        for (var c = 0; c < Columns.Length; c++)
        {
            var column = new StackPanel { Spacing = 16 };
            foreach (var (title, items) in Columns[c])
                column.Children.Add(Section(title, items));
            // Table column 0 goes to grid column 0 and table column 1 to grid column 2. A third
            // table entry would need more ColumnDefinitions above.
            Grid.SetColumn(column, c * 2);
            grid.Children.Add(column);
        }
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(28, 20),
            Spacing = 16,
            Children =
            {
                grid,
                new TextBlock
                {
                    Text = "Dans une case de saisie, les touches écrivent dans la case : "
                         + "Entrée ou un clic ailleurs en sort. F1, F11 et F12 répondent toujours.",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.Parse("#9AA0AA"))
                },
                close
            }
        };
        // The returned task completes when the dialog closes. The owner window stays modal-blocked
        // until then.
        return dialog.ShowDialog(owner);
    }

    private static StackPanel Section(string title, (string Keys, string Action)[] items)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(
            new TextBlock
            {
                Text = title,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.Parse("#8AD4FF")),
                Margin = new Thickness(0, 0, 0, 2)
            }
        );
        foreach (var (keys, action) in items)
        {
            // The fixed 165-wide key column keeps action texts aligned from row to row within a
            // section.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("165,Auto") };
            var actionText = new TextBlock { Text = action };
            // Only the action text is moved to column 1; the key text added next stays in the
            // default column 0.
            Grid.SetColumn(actionText, 1);
            row.Children.Add(new TextBlock { Text = keys, FontWeight = FontWeight.SemiBold });
            row.Children.Add(actionText);
            panel.Children.Add(row);
        }
        return panel;
    }

    /// <summary>
    /// Outer array: one entry per displayed column. Each column holds (Title, Items) sections in
    /// display order, and each item is a (Keys, Action) pair of plain text.
    /// </summary>
    private static readonly (string Title, (string Keys, string Action)[] Items)[][] Columns =
    [
        [
            ("Lecture et affichage", [
                ("Espace", "Lecture / arrêt ; au-dessus de l'éditeur MIDI : cette boucle"),
                ("Échap", "Panique : couper toutes les notes ; annule un déplacement en cours"),
                ("F1", "Cet aide-mémoire"),
                ("F11", "Plein écran de la fenêtre de travail, ou de la fenêtre détachée"),
                ("F12", "Mode scène"),
                ("Ctrl + molette", "Sur la grille : son zoom"),
                ("Ctrl + + / − / 0", "Zoom de la grille (pavé numérique)"),
            ]),
            ("Projet", [
                ("Ctrl+N", "Nouveau projet"),
                ("Ctrl+O", "Ouvrir"),
                ("Ctrl+S", "Enregistrer"),
                ("Ctrl+Maj+S", "Enregistrer sous"),
                ("Ctrl+Q", "Fermer le logiciel"),
                ("Ctrl+L", "Préférences"),
                ("Ctrl+M", "Mode Association"),
                ("Ctrl+Z / Ctrl+Y", "Annuler / rétablir"),
            ]),
            ("Éditeur de boucle", [
                ("Ctrl+A", "Sélectionner toutes les notes"),
                ("Ctrl+C / X / V", "Copier / couper / coller des notes"),
                ("Suppr", "Supprimer les notes sélectionnées"),
                ("Ctrl + molette", "Zoom horizontal"),
                ("Ctrl + Maj + molette", "Zoom vertical, bandes comprises"),
            ]),
        ],
        [
            ("Jouer au clavier (AZERTY)", [
                ("Q S D F G H J K L M", "Notes ; rangée du dessus : dièses"),
                ("W / X", "Octave − / +"),
            ]),
            ("Curseurs", [
                ("Ctrl + curseur", "De 5 en 5"),
                ("Double-clic", "Volume à 80 %, panoramique au centre"),
            ]),
            ("Preset « Clavier de l'ordinateur »", [
                ("Arrêt défil", "Scène 1"),
                ("F2 à F8", "Scènes 2 à 8"),
                ("F9", "Arrêter toutes les boucles"),
                ("F10", "Métronome"),
                ("Fin", "Tap tempo"),
                ("Début", "Enregistrement"),
                ("Page préc. / suiv.", "Scène sélectionnée"),
                ("Inser", "Lancer le slot sélectionné"),
                ("+ / − du pavé", "Tempo +1 / −1"),
                ("Pause", "Lecture / arrêt"),
            ]),
        ],
    ];
}
