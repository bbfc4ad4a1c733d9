using System.ComponentModel;
using System.Globalization;
using Avalonia.Media;
using Avalonia.Threading;
using BoucleEnScene.Core.Mapping;
using BoucleEnScene.Core.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BoucleEnScene.App.ViewModels;

internal static class MeterScale
{
    /** Haut de l'échelle. */
    public const double TrackTopDb = -12;
    public const double MasterTopDb = -6;
    public const double RangeDb = 60;

    /** Position, sur une échelle en unité, d'un niveau d'amplitude. */
    public static double Position(double peak, double topDb) =>
        peak <= 0 ? 0 : Math.Clamp((20 * Math.Log10(peak) - topDb) / RangeDb + 1, 0, 1);
}

/** Retombée d'un afficheur : la colonne, et le chiffre à côté d'elle. */
internal sealed class MeterBallistics
{
    /** Le porteur doit retomber en ~1,7 s, soit 2 % par image à 30 fps. */
    const double LevelFall = 0.02;
    /// <summary>
    /// The peak marker falls 1/150 of the scale per frame, so a full-scale fall takes 150 frames, 5
    /// s at 30 fps.
    /// </summary>
    const double PeakFall = 1.0 / 150;
    /** Images de tenue après une nouvelle crête : 1,5 s. */
    const int PeakHold = 45;

    double top;
    int hold;

    public double Level { get; private set; }
    public double Peak { get; private set; }

    public MeterBallistics(double topDb) => top = topDb;

    public void Update(double peak)
    {
        var position = MeterScale.Position(peak, top);

        // The column jumps up at once but drops by at most 0.02 per call, so 50 calls (about 1.7
        // s) cover the whole scale.
        Level = Math.Max(position, Level - LevelFall);

        /** Le porteur ne retombe pas si la crête monte : il la rejoint. */
        if (position >= Peak)
        {
            Peak = position;
            hold = PeakHold;
        }
        else if (hold > 0)
        {
            hold--;
        }
        else
        {
            // The marker never falls below the current column position.
            Peak = Math.Max(position, Peak - PeakFall);
        }
    }
}

public static class Palette
{
    public static readonly IBrush EmptySlot = new SolidColorBrush(
        Color.FromRgb(0x2A, 0x2D, 0x33));

    public static readonly IBrush Recording = new SolidColorBrush(
        Color.FromRgb(0xE5, 0x39, 0x35));

    /** Le fond de la grille, contre lequel l'intensité mélange. */
    static readonly Color Ground = Color.FromRgb(0x1F, 0x22, 0x27);

    /** Intensités retenues, étalées sur Rest (rien qui joue) et 255. */
    public const byte Rest = 140;
    /** En attente de garde sans clignotement. */
    public const byte Waiting = 110;

    /** Couleur du domaine, sans intensité. */
    public static Color ColorOf(int index)
    {
        var rgb = LoopColors.ToRgb(index);
        // Unpacks 0xRRGGBB; each byte cast keeps only the low 8 bits of the shift.
        return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    /** Une couleur par intensité et par index, construite à la demande. */
    static readonly Dictionary<(int, byte), IBrush> Cache = [];

    /** La couleur d'index donné, mêlée au fond : 255 la donne pleine, 0 ne laisse que le fond. */
    public static IBrush Brush(int index, byte intensity = 255)
    {
        if (Cache.TryGetValue((index, intensity), out var brush)) return brush;
        var color = ColorOf(index);
        byte Mix(byte from, byte to) => (byte)(from + (to - from) * intensity / 255);
        brush = new SolidColorBrush(Color.FromRgb(
            Mix(Ground.R, color.R), Mix(Ground.G, color.G), Mix(Ground.B, color.B)));
        Cache[(index, intensity)] = brush;
        return brush;
    }
}

/** Couleur d'un domaine : l'index, un nom, et la pastille, calculée une fois par couleur. */
public sealed record ColorChoice(int Index, string Name)
{
    public IBrush Brush => Palette.Brush(Index, 255);
}

/** Les choix d'un champ du formulaire, en lecture seule. */
public sealed class EditorList<T>(IList<T> items) : System.Collections.ObjectModel.ReadOnlyCollection<T>(items);

/** Une valeur du domaine et l'étiquette d'interface associée. */
public sealed record Option<T>(T Value, string Label)
{
    public override string ToString() => Label;
}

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
