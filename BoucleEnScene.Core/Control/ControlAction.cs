namespace BoucleEnScene.Core.Control;

// Une action de contrôleur, tout en valeurs.
public readonly record struct ControlAction(
	ControlActionKind Kind,
	// piste et scène : indice à partir de 0 une fois analysé
	// (les formes écrites gardent « à partir de 1 »)
	int? Track = null,
	int? Scene = null,
	string? Argument = null,
	int Number = 0)
{
	// les noms canoniques, la casse ignorée
	private static readonly Dictionary<string, ControlActionKind> Names = Enum.GetValues<ControlActionKind>()
		.ToDictionary(k => k.ToString(), k => k, StringComparer.OrdinalIgnoreCase);

	public static readonly ControlAction None = new(ControlActionKind.None);

	// les équivalences de l'ancien monde, toujours reçues
	private static readonly Dictionary<string, ControlActionKind> Aliases = new(StringComparer.OrdinalIgnoreCase)
	{
		["cc"] = ControlActionKind.ControlChange,
		["launchScene"] = ControlActionKind.Scene,
		["stopAllLoops"] = ControlActionKind.StopAll,
		["stopAllClips"] = ControlActionKind.StopAll,
		["tap"] = ControlActionKind.TapTempo,
		["rec"] = ControlActionKind.Record,
		["arm"] = ControlActionKind.TrackArm,
		["mute"] = ControlActionKind.TrackMute,
		["solo"] = ControlActionKind.TrackSolo,
		["volume"] = ControlActionKind.TrackVolume,
		["pan"] = ControlActionKind.TrackPan,
		["launchSlot"] = ControlActionKind.Slot,
	};

	// les modes d'une piste
	public static readonly string[] TrackModes = { "loopStop", "solo", "mute", "arm", "select" };

	// une action à valeur continue (fader, potentiomètre, CC)
	public bool IsContinuous => Kind is ControlActionKind.TrackVolume or ControlActionKind.TrackPan
		or ControlActionKind.Tempo or ControlActionKind.MasterVolume or ControlActionKind.MasterPan
		or ControlActionKind.QuantizeStrength or ControlActionKind.Swing
		or ControlActionKind.Knob or ControlActionKind.ControlChange;

	public bool IsEditor => Kind is >= ControlActionKind.EditorQuantize and <= ControlActionKind.EditorRedo;

	// une action tenue tant que le bouton reste enfoncé
	public bool IsMomentary => Kind == ControlActionKind.Shift;

	// le mode canonique d'un texte, la casse absorbée et l'héritage compris
	// (clipStop ⇒ loopStop) ; null hors liste
	public static string? FindTrackMode(string name)
	{
		if (string.Equals(name, "clipStop", StringComparison.OrdinalIgnoreCase)) return "loopStop";
		return TrackModes.FirstOrDefault(m => m.Equals(name, StringComparison.OrdinalIgnoreCase));
	}

	// « trackMute:3 », « scene:2 », « slot:1:4 », « shift », « knobPage:volume », « cc:74 »
	// (Slot, Track : les deux indices à partir de 1 en écrit)
	public static ControlAction Parse(string text)
	{
		// Blank or whitespace-only text gives None rather than an error, so an empty binding field
		// reads as "no action".
		if (string.IsNullOrWhiteSpace(text)) return None;
		var parts = text.Trim().Split(':', StringSplitOptions.TrimEntries);

		// Written indices start at 1 and are stored from 0: "trackMute:3" gives Track 2. A missing
		// field gives null, while zero, a negative or a non-number throws.
		int? Index(int field)
		{
			if (parts.Length <= field) return null;
			if (!int.TryParse(parts[field], out var n) || n < 1)
				throw new FormatException($"« {text} » : numéro attendu (à partir de 1)");
			return n - 1;
		}

		// Canonical enum names are tried before the aliases, so an alias can never shadow a real
		// kind name.
		if (!Names.TryGetValue(parts[0], out var kind) && !Aliases.TryGetValue(parts[0], out kind))
			throw new FormatException($"action inconnue « {parts[0]} »");
		switch (kind)
		{
			case ControlActionKind.Scene:
				return new ControlAction(kind, Scene: Index(1));
			case ControlActionKind.Slot:
				// Slot needs exactly both indices. "slot:1:4" gives Track 0 and Scene 3, and
				// "slot:1" or "slot:1:2:3" throws.
				if (parts.Length != 3)
					throw new FormatException($"« {text} » : écrivez slot:piste:scène");
				return new ControlAction(kind, Track: Index(1), Scene: Index(2));
			case ControlActionKind.TrackStop or ControlActionKind.TrackMute
				or ControlActionKind.TrackSolo or ControlActionKind.TrackArm
				or ControlActionKind.TrackSelect or ControlActionKind.TrackButton
				or ControlActionKind.TrackVolume or ControlActionKind.TrackPan:
				// la piste en position 1
				return new ControlAction(kind, Track: Index(1));
			case ControlActionKind.TrackMode:
				// The mode is stored in canonical spelling, so "CLIPSTOP" is kept as "loopStop"
				// and ToString writes it back that way.
				var mode = parts.Length >= 2 ? FindTrackMode(parts[1]) : null;
				if (mode is null)
					throw new FormatException($"« {text} » : modes possibles " + string.Join(", ", TrackModes));
				return new ControlAction(kind, Argument: mode);
			case ControlActionKind.KnobPage:
				if (parts.Length < 2)
					throw new FormatException($"« {text} » : nom de page attendu (knobPage:volume)");
				return new ControlAction(kind, Argument: parts[1]);
			case ControlActionKind.ControlChange:
				// The CC number must fall within 0 to 127: "cc:74" passes, while "cc:128" and
				// "cc:-1" throw.
				if (parts.Length < 2 || !int.TryParse(parts[1], out var number) || number is < 0 or > 127)
					throw new FormatException($"« {text} » : numéro de CC attendu (cc:74)");
				return new ControlAction(kind, Number: number);
			default:
				// Every other kind takes no parameter, so "shift:1" is rejected instead of
				// silently dropping the ":1".
				if (parts.Length > 1)
					throw new FormatException($"« {text} » : l'action {parts[0]} ne prend pas de paramètre");
				return new ControlAction(kind);
		}
	}

	// forme canonique, relue par Parse
	public override string ToString()
	{
		// Lower-cases only the first letter of the kind name: TrackMute becomes "trackMute", which
		// Parse reads back through the case-insensitive names.
		var text = char.ToLowerInvariant(Kind.ToString()[0]) + Kind.ToString()[1..];
		// ControlChange is written under its alias "cc", since Parse accepts only that short form
		// as the written one.
		if (Kind == ControlActionKind.ControlChange) return $"cc:{Number}";
		if (Argument is not null) return text + ":" + Argument;          // page ou mode
		// Adds 1 back to each stored index, so Track 1 and Scene 3 give "slot:2:4".
		if (Kind == ControlActionKind.Slot) return $"slot:{Track + 1}:{Scene + 1}";
		return Track is not null ? $"{text}:{Track + 1}" : Scene is not null ? $"{text}:{Scene + 1}" : text;
	}
}
