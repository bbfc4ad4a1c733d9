using Avalonia.Controls;
using Avalonia.Interactivity;
using BoucleEnScene.App.ViewModels;

namespace BoucleEnScene.App.Views;

/// <summary>
/// La table des associations du projet : d'où elles partent, ce qu'elles font,
/// où elles sont rangées (contrôleur — projet). Modale : le réglage se fait ici,
/// Ctrl+S reste à l'atelier.
/// </summary>
public partial class AssociationsWindow : Window
{
    public AssociationsWindow()
    {
        InitializeComponent();
        // Close is wired here because the button is named in the XAML, not bound.
        CloseButton.Click += (_, _) => Close();
    }

    // Un item non listé : le choisir ouvre la même question que « Rattacher… »,
    // on annule après coup pour garder la boîte déroulante propre.
    private async void OnDestinationChosen(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox combo || combo.DataContext is not AssociationSourceItem source
            || combo.SelectedItem is not Option<Core.Session.AssociationDevice> chosen)
        {
            return;
        }

        // Clearing the selection first makes the box show its placeholder again and lets the same
        // device be picked twice in a row. The handler re-enters on this change, but SelectedItem
        // is then null, so the guard returns.
        combo.SelectedItem = null;
        // The move happens only when the first button, "Rattacher", is chosen (result 0).
        if (await ChoiceDialog.Show(this, "Rattacher les associations", source.MoveQuestion(chosen.Value), "Rattacher", "Annuler")
            == 0)
        {
            source.MoveTo(chosen.Value);
        }
    }
}
