using System.ComponentModel;
using System.Globalization;
using Avalonia.Media;
using Avalonia.Threading;
using BoucleEnScene.Core.Mapping;
using BoucleEnScene.Core.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BoucleEnScene.App.ViewModels;

/** Une scène telle qu'elle existe dans le projet. */
public sealed partial class SceneViewModel : ObservableObject
{
    readonly MainWindowViewModel main;

    [ObservableProperty] bool _isPlaying;
    [ObservableProperty] bool _isSelected;
    [ObservableProperty] string _icon = "▷";
    [ObservableProperty] IBrush _buttonBrush;

    /** Intensité de _buttonBrush, gardée pour la reconstruire au changement de couleur. */
    byte _level;

    public SceneViewModel(MainWindowViewModel main, Scene model, int index)
    {
        this.main = main;
        Model = model;
        Index = index;
        // The brush and _level must start at the same intensity, because ColorName rebuilds the
        // brush from _level.
        _buttonBrush = Palette.Brush(model.Color, Palette.Rest);
        _level = Palette.Rest;
    }

    public Scene Model { get; }
    public int Index { get; }

    public void Refresh(bool playing, bool waiting, bool blink)
    {
        IsPlaying = playing;
        // While waiting, the blink phase drives the lit state instead of the playing flag.
        var on = waiting ? blink : playing;
        Icon = on ? "▶" : "▷";
        /** Ligne allumée : pleine couleur ; en attente ou au repos : intensité réduite. */
        _level = on ? (byte)255 : waiting ? Palette.Waiting : Palette.Rest;
        ButtonBrush = Palette.Brush(Model.Color, _level);
    }

    /** Les choix du sélecteur de couleur ; l'index de domaine y donne son rang. */
    public IReadOnlyList<FormChoice> ColorChoices
    {
        get
        {
            var choices = new List<FormChoice>();
            choices.AddRange(main.ColorChoices.Select(c => new FormChoice(c.Name, c.Brush)));
            return new EditorList<FormChoice>(choices);
        }
    }

    /** Nom de la couleur courante, remonté en clé de sélection. */
    public string ColorName
    {
        // Falls back to the colour with index 1 when the model's colour is not in the list; First
        // throws if that one is missing too.
        get => (main.ColorChoices.FirstOrDefault(c => c.Index == Model.Color)
                ?? main.ColorChoices.First(c => c.Index == 1)).Name;
        set
        {
            var choice = main.ColorChoices.FirstOrDefault(c => c.Name == value);
            // An unknown name leaves the model and the brush unchanged.
            if (choice is null) return;
            Model.Color = choice.Index;
            /** Nouvelle couleur, même intensité : rien ne s'éteint en changeant. */
            ButtonBrush = Palette.Brush(Model.Color, _level);
        }
    }

    /**
     * Propriété d'édition dans la liste latérale. La source est le domaine
     * lui-même, pas une copie.
     */
    public string Name
    {
        get => Model.Name;
        set
        {
            Model.Name = value;
            OnPropertyChanged();
            // Model.Name feeds the editor title, so the title must be refreshed after each edit.
            main.Editor.RefreshTitle();
        }
    }

    public string Tempo
    {
        get => Model.Bpm?.ToString("0.##") ?? "";
        set
        {
            /** Vide ou invalide : hérité du global. */
            Model.Bpm = double.TryParse(value.Replace(',', '.'),
                CultureInfo.InvariantCulture, out var bpm)
                ? Timing.ClampBpm(bpm)
                : null;
            OnPropertyChanged();
            // Details is derived from Tempo and Signature, so it needs its own notification.
            OnPropertyChanged(nameof(Details));
        }
    }

    public string Signature
    {
        get => Model.TimeSignature?.ToString() ?? "";
        set
        {
            Model.TimeSignature = TimeSignature.TryParse(value, out var ts)
                ? ts : null;
            OnPropertyChanged();
            // Same reason as for Tempo: the summary must follow the signature.
            OnPropertyChanged(nameof(Details));
        }
    }

    /**
     * Résumé aux deux champs d'édition à la fois : la liste n'a pas la place
     * d'en garder trois pour une information dont la moitié est vide la
     * plupart du temps.
     */
    public string Details =>
        string.Join(" ", new[] { Tempo, Signature }.Where(s => s.Length > 0));

    /// <summary>
    /// Built from Index, so a scene that has moved to a new row maps to a different controller
    /// target.
    /// </summary>
    public LearnTarget LearnTarget => new(BindingAction.LaunchScene, Scene: Index);

    [RelayCommand]
    void Launch() => main.OnSceneLaunch(this);

    [RelayCommand]
    void Select() => main.SelectScene(this);

    [RelayCommand]
    Task Edit() => main.EditScene(this);

    [RelayCommand]
    void MoveUp() => main.MoveScene(Index, Index - 1);

    [RelayCommand]
    void MoveDown() => main.MoveScene(Index, Index + 1);

    [RelayCommand]
    void Remove() => main.RemoveScene(this);

    [RelayCommand]
    void Unbind() => main.RemoveAssociations(LearnTarget);
}
