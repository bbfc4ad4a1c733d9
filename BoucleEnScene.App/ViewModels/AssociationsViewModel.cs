/*
 * Builds the view models for the associations panel from snapshots of the session.
 * AssociationsViewModel rebuilds one AssociationSourceItem per state from Session.ListAssociations
 * each time the main view model raises AssociationsChanged. Each source item wraps its rows as
 * AssociationRowItem objects and lists the devices they can be moved to. Items keep the state they
 * were built from, so they are replaced rather than updated in place. Dispose unsubscribes from
 * the event.
 */
using System.Collections.Generic;
using BoucleEnScene.Core;
using BoucleEnScene.Core.Control;
using BoucleEnScene.Core.Mapping;
using BoucleEnScene.Core.Model;
using BoucleEnScene.Core.Session;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BoucleEnScene.App.ViewModels;

/// <summary>Une carte par source (contrôleur ou port), telles que la session les connaît à l'instant.</summary>
public sealed class AssociationsViewModel : ObservableObject, IDisposable
{
    private readonly MainWindowViewModel _main;

    public AssociationsViewModel(MainWindowViewModel main)
    {
        _main = main;
        // Until Dispose removes this handler, the main view model's event keeps this instance
        // reachable.
        _main.AssociationsChanged += Refresh;
        Refresh();
    }

    public IReadOnlyList<AssociationSourceItem> Sources { get; private set; } = Array.Empty<AssociationSourceItem>();
    public bool IsEmpty => Sources.Count == 0;

    private void Refresh()
    {
        // A new list of new items replaces the old one, so views only see the change through the
        // PropertyChanged calls that follow.
        Sources = _main.Session
            .ListAssociations()
            .Select(state => new AssociationSourceItem(_main, state))
            .ToList();
        OnPropertyChanged(nameof(Sources));
        // IsEmpty is computed from Sources and has no notification of its own, so it has to be
        // raised here as well.
        OnPropertyChanged(nameof(IsEmpty));
    }

    public void Dispose() => _main.AssociationsChanged -= Refresh;
}

/// <summary>Une source et ses associations.</summary>
public sealed class AssociationSourceItem
{
    private readonly MainWindowViewModel _main;
    private readonly AssociationSourceState _state;

    public AssociationSourceItem(MainWindowViewModel main, AssociationSourceState state)
    {
        _main = main;
        _state = state;
        Rows = state.Rows.Select(row => new AssociationRowItem(_main, state.Source, row)).ToList();
        // A device that is not present gets " (inactif)" appended to its label, so "Pad" is shown
        // as "Pad (inactif)".
        Destinations = _main.Session.AssociationDestinations(state.Source)
            .Select(device => new Option<AssociationDevice>(
                device,
                device.Present ? device.Name : device.Name + " (inactif)"
            ))
            .ToList();
    }

    public string Name => _state.Name;
    public string State => _state.State;

    /// <summary>Le contrôleur ou le port a quitté la liste du système.</summary>
    public bool IsAbsent => !_state.Present;
    public IReadOnlyList<AssociationRowItem> Rows { get; }

    public IReadOnlyList<Option<AssociationDevice>> Destinations { get; }

    /// <summary>La phrase de confirmation du rattachement.</summary>
    public string MoveQuestion(AssociationDevice device)
    {
        // Example with 3 rows, source "Clavier" and device "Pad" where 1 association is replaced:
        // "Rattacher les 3 associations de « Clavier » à « Pad » ? Les numéros… restent les mêmes.
        // Une association de « Pad » sera remplacée." With 0 replaced, the last sentence is left
        // out.
        var rows = _state.Rows.Count;
        var replaced = _main.Session.AssociationsReplacedByMove(_state.Source, device);
        var what = rows == 1 ? "l'association" : $"les {rows} associations";
        var replacing = replaced == 0
            ? string.Empty
            : replaced == 1
                ? " Une association de « " + device.Name + " » sera remplacée."
                : $" {replaced} associations de « {device.Name} » seront remplacées.";
        return $"Rattacher {what} de « {Name} » à « {device.Name} » ? "
            + "Les numéros de notes et de CC restent les mêmes." + replacing;
    }

    /// <summary>Rattacher toutes les associations à l'autre contrôleur ou port.</summary>
    public void MoveTo(AssociationDevice device)
    {
        // The status is set only after the session call returns, so it is not updated if
        // MoveAssociations throws.
        _main.Session.MoveAssociations(_state.Source, device);
        _main.Status =
            $"Associations de « {Name} » rattachées à « {device.Name} »"
            + " (Ctrl+S pour l'enregistrer).";
    }
}

/// <summary>Une ligne : l'élément du contrôleur physique et son action.</summary>
public sealed partial class AssociationRowItem
{
    private readonly MainWindowViewModel _main;
    private readonly AssociationSource _source;
    private readonly AssociationRow _row;

    public AssociationRowItem(MainWindowViewModel main, AssociationSource source, AssociationRow row)
    {
        _main = main;
        _source = source;
        _row = row;
    }

    public string Element => _row.Element;

    public string Action
    {
        get
        {
            // When there is no target, the label falls back to the raw action strings joined with
            // ", ". A null Action gives an empty label.
            var target = AssociationFormat.Target(_row.Item);
            return target is null
                ? string.Join(", ", _row.Item.Action ?? new StringList())
                : MainWindowViewModel.Describe(target);
        }
    }

    public bool HasSameAction => _row.SameAction.Count > 0;
    /// <summary>
    /// The text is built even when the list is empty; HasSameAction is the flag for deciding
    /// whether to show it.
    /// </summary>
    public string SameAction => "Même action : " + string.Join(", ", _row.SameAction);

    /// <summary>
    /// The CommunityToolkit source generator turns this private method into a public RemoveCommand,
    /// which is why the class is partial.
    /// </summary>
    [RelayCommand]
    private void Remove()
    {
        _main.Session.RemoveAssociation(_source, _row.Item);
        // The source is named by its controller, or by its port when Controller is null.
        _main.Status = $"Association retirée : {Element} de « {_source.Controller ?? _source.Port} »"
            + " (Ctrl+S pour l'enregistrer).";
    }
}
