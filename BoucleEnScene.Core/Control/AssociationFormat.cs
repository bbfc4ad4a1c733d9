/*
 * Converts between learn targets, legacy MIDI bindings and control definitions, and turns
 * definitions into text. Action maps a target to a ControlAction; Target reverses it, accepting
 * only a definition whose single action parses and carries the parameters its kind needs.
 * FromMidi, FromKey and FromOsc each build a definition holding one action, and FromLegacy sends a
 * binding through Action before picking a key or MIDI definition. Element reduces a definition to
 * a comparable tuple that SameElement uses, while Describe and Short give long and compact labels.
 */
using BoucleEnScene.Core.Mapping;
using BoucleEnScene.Midi;

namespace BoucleEnScene.Core.Control;

/// <summary>
/// Conversion entre cibles d'apprentissage, associations héritées (<see cref="MidiBinding"/>) et définitions
/// de contrôle, et description lisible de ces définitions.
/// </summary>
public static class AssociationFormat
{
    /// <summary>Action équivalente à une cible d'apprentissage.</summary>
    public static ControlAction Action(LearnTarget target)
    {
        // Negative indices mean "none" in a learn target, so they become null here; Target maps
        // null back to -1.
        int? track = target.Track < 0 ? null : target.Track;
        int? scene = target.Scene < 0 ? null : target.Scene;
        // The last two arms parse the BindingAction name as a ControlActionKind, so both enums
        // must share those member names or Enum.Parse throws. The mixer actions keep only the
        // track.
        return target.Action switch
        {
            BindingAction.LaunchSlot => new ControlAction(ControlActionKind.Slot, track, scene),
            BindingAction.LaunchScene => new ControlAction(ControlActionKind.Scene, null, scene),
            BindingAction.StopTrack => new ControlAction(ControlActionKind.TrackStop, track),
            BindingAction.SelectTrack => new ControlAction(ControlActionKind.TrackSelect, track),
            BindingAction.TrackVolume or BindingAction.TrackPan or BindingAction.TrackArm
                or BindingAction.TrackMute or BindingAction.TrackSolo
                => new ControlAction(Enum.Parse<ControlActionKind>(target.Action.ToString()), track),
            _ => new ControlAction(Enum.Parse<ControlActionKind>(target.Action.ToString()), null, null)
        };
    }

    /// <summary>
    /// Channel is stored one-based: a MidiKey on channel 0 gives Channel = 1, which Describe and
    /// Short leave out of their labels.
    /// </summary>
    public static ControlDefinition FromMidi(MidiKey key, ControlAction action, bool relative) => new()
    {
        Type = key.IsControlChange ? "cc" : "note",
        Channel = key.Channel + 1,
        Number = key.Number,
        Action = [action.ToString()],
        Encoding = relative ? "relative" : "absolute"
    };

    public static ControlDefinition FromKey(string key, ControlAction action) => new()
    {
        Type = "key",
        Key = key,
        Action = [action.ToString()]
    };

    public static ControlDefinition FromOsc(string address, ControlAction action) => new()
    {
        Type = "osc",
        Address = address,
        Action = [action.ToString()]
    };

    /// <summary>Élément d'entrée d'une définition (type évalué sans casse, canal n'existant que pour la MIDI).</summary>
    public static (string Type, int Channel, int Number, string? Text)? Element(ControlDefinition value)
    {
        switch (value.Type.ToLowerInvariant())
        {
            case "key":
                // Keys are upper-cased so "a" and "A" count as the same element. Channel and
                // number are zero for keys and OSC, so only the text tells them apart.
                if (value.Key is not null) return ("key", 0, 0, value.Key.ToUpperInvariant());
                break;
            case "osc":
                if (value.Address is not null) return ("osc", 0, 0, value.Address);
                break;
            case "note" or "cc":
                // The type is lower-cased again because the switch matched it without regard to
                // case. A note or cc with no number falls through to null.
                if (value.Number is not null) return (value.Type.ToLowerInvariant(), value.Channel, value.Number.Value, null);
                break;
        }
        return null;
    }

    public static bool SameElement(ControlDefinition a, ControlDefinition b)
    {
        // A definition with no usable element never matches anything, not even itself.
        if (Element(a) is { } left && Element(b) is { } right)
            return left.Type == right.Type && left.Channel == right.Channel && left.Number == right.Number && left.Text == right.Text;
        return false;
    }

    /// <summary>Texte de l'action, s'il en reste une valable dans la définition.</summary>
    public static string? ActionOf(ControlDefinition value)
    {
        // Only a definition holding exactly one action qualifies; a null, empty or multi-action
        // list gives null.
        if (value.Action is not { Count: 1 }) return null;
        try
        {
            // Parsing and reprinting normalizes the text. An unparsable string raises
            // FormatException and yields null.
            return ControlAction.Parse(value.Action[0]).ToString();
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Cible d'apprentissage de la définition, ou null si l'action n'en est pas une.</summary>
    public static LearnTarget? Target(ControlDefinition value)
    {
        if (ActionOf(value) is null) return null;
        // ActionOf has just shown that this single action parses, so this parse does not raise
        // FormatException.
        ControlAction action = ControlAction.Parse(value.Action![0]);
        BindingAction? binding = action.Kind switch
        {
            ControlActionKind.Slot => BindingAction.LaunchSlot,
            ControlActionKind.Scene => BindingAction.LaunchScene,
            ControlActionKind.TrackStop => BindingAction.StopTrack,
            ControlActionKind.TrackSelect => BindingAction.SelectTrack,
            _ => Enum.TryParse(action.Kind.ToString(), out BindingAction parsed) ? parsed : null
        };
        // Une action sans les paramètres que sa cible exige n'en donne pas ; les autres paramètres
        // manquants valent -1, comme dans l'apprentissage.
        bool complete = binding switch
        {
            null => false,
            BindingAction.LaunchSlot => action.Track is not null && action.Scene is not null,
            BindingAction.LaunchScene => action.Scene is not null,
            BindingAction.StopTrack or BindingAction.TrackVolume or BindingAction.TrackPan or BindingAction.TrackArm
                or BindingAction.TrackMute or BindingAction.TrackSolo or BindingAction.SelectTrack => action.Track is not null,
            _ => true
        };
        // For example, a Slot action with a track but no scene fails the LaunchSlot check and
        // returns null. A TrackVolume action on track 3 gives a target with track 3 and scene -1.
        return complete ? new LearnTarget(binding!.Value, action.Track ?? -1, action.Scene ?? -1) : null;
    }

    public static string Describe(ControlDefinition value)
    {
        // Channel 1 is treated as the default and omitted, so CC 7 on channel 1 reads "CC 7", and
        // on channel 2 it reads "CC 7 canal 2".
        string channel = value.Channel != 1 ? $" canal {value.Channel}" : "";
        // Any type other than key, osc or cc is labelled as a note. A note name is added only for
        // numbers from 0 to 127, so 60 gets one and 200 does not.
        return value.Type.ToLowerInvariant() switch
        {
            "key" => "touche " + value.Key,
            "osc" => "adresse OSC " + value.Address,
            "cc" => $"CC {value.Number}{channel}",
            _ when value.Number is { } number and >= 0 and <= 127 => $"note {number} ({MidiMessage.NoteName(number)}){channel}",
            _ => $"note {value.Number}{channel}"
        };
    }

    public static string Short(ControlDefinition value)
    {
        string channel = value.Channel != 1 ? $" c{value.Channel}" : "";
        // Compact form: CC 7 on channel 2 becomes "CC7 c2", and note 60 on channel 1 becomes
        // "N60".
        return value.Type.ToLowerInvariant() switch
        {
            "key" => value.Key ?? "",
            "osc" => value.Address ?? "",
            "cc" => $"CC{value.Number}{channel}",
            _ => $"N{value.Number}{channel}"
        };
    }

    /// <summary>Définition équivalente à une association héritée.</summary>
    public static ControlDefinition FromLegacy(MidiBinding binding)
    {
        ControlAction action = Action(new LearnTarget(binding.Action, binding.Track, binding.Scene));
        // A binding with a key becomes a keyboard definition and its MIDI fields are ignored.
        // Otherwise FromMidi builds the MIDI definition, adding one to the binding's channel.
        return binding.Key is not null
            ? FromKey(binding.Key, action)
            : FromMidi(new MidiKey(binding.IsController, binding.Channel, binding.Number), action, binding.Relative);
    }
}

/// <summary>
/// Une entrée de contrôle résolue : sa définition d'origine, sa position dans la liste des entrées, l'élément
/// d'entrée, les actions associées (normale et avec Shift), l'encodage du bouton rotatif et le retour lumineux éventuel.
/// </summary>
public sealed record ControlEntry(
    ControlDefinition Definition,
    int Index,
    InputKind Kind,
    int Channel,
    int Number,
    string? Key,
    string? Address,
    ControlAction Action,
    ControlAction ShiftAction,
    KnobEncoding Encoding,
    ButtonLed? Led,
    bool Associated = false);
