using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.Core.Control;

// Un contrôleur prêt à l'emploi, tiré de sa définition : ses entrées indexées,
// sa grille, ses pages de potentiomètres et ses messages. Immuable : une autre
// définition donne un autre contrôleur. Un fichier fautif donne un contrôleur
// invalide avec ses erreurs, jamais une exception.
public sealed class CompiledController
{
	// le format des fichiers : noms en camelCase lus sans casse, commentaires et
	// virgules finales tolérés, valeurs nulles omises à l'écriture
	public static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
		ReadCommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		WriteIndented = true,
	};

	// le jeton d'éclairage qui prend la couleur de la boucle (ou de la piste)
	public const string BaseColorToken = "color";

	private readonly List<string> _errors = new();
	private readonly List<ControlEntry> _entries = new();
	private readonly List<ControlEntry> _associationEntries = new();
	private readonly Dictionary<MidiKey, ControlEntry> _midi = new();
	private readonly Dictionary<MidiKey, ControlEntry> _associatedMidi = new();
	private readonly Dictionary<string, ControlEntry> _keys = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, ControlEntry> _associatedKeys = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, ControlEntry> _osc = new(StringComparer.Ordinal);
	private readonly Dictionary<string, ControlEntry> _associatedOsc = new(StringComparer.Ordinal);
	private readonly Dictionary<MidiKey, (int Column, int Row)> _gridPads = new();
	private readonly Dictionary<string, ControlAction[]> _knobPages = new(StringComparer.OrdinalIgnoreCase);
	// les noms de couleurs de la palette des boucles, et ceux que le fichier ajoute ou remplace
	private readonly Dictionary<string, int> _palette = LoopColors.Choices.ToDictionary(c => c.Key, c => c.Index, StringComparer.OrdinalIgnoreCase);

	public ControllerDefinition Definition { get; }
	public string Name { get; }
	public string? FilePath { get; }
	public bool BuiltIn { get; }
	public IReadOnlyList<string> Errors => _errors;
	public bool IsValid => _errors.Count == 0;

	// fait pour des associations seules (un port, le clavier) : toujours actif
	public bool AssociationsOnly { get; }

	public Regex? InputPattern { get; }
	public Regex? OutputPattern { get; }
	public bool UsesMidi => InputPattern is not null;
	public bool UsesKeys => _keys.Count > 0 || _associatedKeys.Count > 0;
	public bool UsesOsc => Definition.Osc is not null;

	public IReadOnlyList<ControlEntry> Entries => _entries;
	public IReadOnlyList<ControlEntry> AssociationEntries => _associationEntries;
	public IReadOnlyDictionary<MidiKey, ControlEntry> Midi => _midi;
	public IReadOnlyDictionary<MidiKey, ControlEntry> AssociatedMidi => _associatedMidi;
	public IReadOnlyDictionary<string, ControlEntry> Keys => _keys;
	public IReadOnlyDictionary<string, ControlEntry> AssociatedKeys => _associatedKeys;
	public IReadOnlyDictionary<string, ControlEntry> Osc => _osc;
	public IReadOnlyDictionary<string, ControlEntry> AssociatedOsc => _associatedOsc;

	// la grille : rangée 0 en haut (première scène), colonne 0 à gauche (première piste) ;
	// canal à partir de 0
	public int GridRows { get; }
	public int GridColumns { get; }
	public int GridChannel { get; }
	public bool GridIsControlChange { get; }
	public int[,] GridNumbers { get; } = new int[0, 0];
	public IReadOnlyDictionary<MidiKey, (int Column, int Row)> GridPads => _gridPads;
	public ControlAction GridPress { get; }
	public ControlAction GridShiftPress { get; }

	public IReadOnlyDictionary<string, ControlAction[]> KnobPages => _knobPages;
	public string[] TrackModes { get; } = [];
	public IReadOnlyList<byte[]> InitMessages { get; } = [];
	public IReadOnlyList<byte[]> ExitMessages { get; } = [];

	public int OscPort { get; }
	public IPAddress OscBind { get; } = IPAddress.Loopback;
	public IPNetwork[] OscAllow { get; } = [];
	// l'OSC des Préférences : une liste vide n'autorise personne d'autre que cet ordinateur
	public bool OscAllowsOnlyItsList { get; }

	private CompiledController(ControllerDefinition definition, string? filePath, bool builtIn,
		bool associationsOnly = false, bool oscAllowsOnlyItsList = false, string? loadError = null)
	{
		Definition = definition;
		FilePath = filePath;
		BuiltIn = builtIn;
		AssociationsOnly = associationsOnly;
		OscAllowsOnlyItsList = oscAllowsOnlyItsList;
		// sans nom, le contrôleur prend celui de son fichier
		Name = !string.IsNullOrWhiteSpace(definition.Name) ? definition.Name
			: filePath is not null ? Path.GetFileNameWithoutExtension(filePath) : "";
		if (loadError is not null)
		{
			_errors.Add(loadError);
			return;
		}

		InputPattern = Pattern("match.input", definition.Match?.Input);
		// sans sortie nommée, les LEDs partent vers le port de même nom que l'entrée
		OutputPattern = definition.Match?.Output is { } output ? Pattern("match.output", output) : InputPattern;

		if (definition.Colors is not null)
			foreach (var (name, value) in definition.Colors)
			{
				if (value is < 0 or > 127) _errors.Add($"colors.{name} : valeur de 0 à 127 attendue");
				_palette[name] = value;
			}

		for (var i = 0; i < definition.Controls.Count; i++)
			AddEntries(definition.Controls[i], $"controls[{i}]", false);
		for (var i = 0; i < definition.Associations.Count; i++)
			AddEntries(definition.Associations[i], $"associations[{i}]", true);

		if (definition.Grid is { } grid)
		{
			GridRows = grid.Rows;
			GridColumns = grid.Columns;
			GridChannel = grid.Channel - 1;
			GridIsControlChange = grid.Type.Equals("cc", StringComparison.OrdinalIgnoreCase);
			GridNumbers = Grid(grid);
			for (var row = 0; row < GridRows; row++)
				for (var column = 0; column < GridColumns; column++)
					_gridPads[new MidiKey(GridIsControlChange, GridChannel, GridNumbers[row, column])] = (column, row);
			GridPress = Action("grid.press", grid.Press);
			GridShiftPress = Action("grid.shiftPress", grid.ShiftPress);
			if (grid.Leds is { } leds)
				foreach (var (name, led) in new[] { ("empty", leds.Empty), ("emptyArmed", leds.EmptyArmed), ("stopped", leds.Stopped),
					("playing", leds.Playing), ("queued", leds.Queued), ("queuedStop", leds.QueuedStop),
					("recording", leds.Recording), ("queuedRecord", leds.QueuedRecord) })
					if (led is not null) CheckLed("grid.leds." + name, led);
		}

		foreach (var (page, actions) in definition.KnobPages)
			_knobPages[page] = (actions ?? []).Select(a => Action("knobPages." + page, a)).ToArray();
		if (definition.TrackModes is { } modes)
			TrackModes = modes.Select(m => ControlAction.FindTrackMode(m) ?? Error<string>(
				$"trackModes : « {m} » inconnu, modes possibles " + string.Join(", ", ControlAction.TrackModes))).ToArray();
		InitMessages = Messages("init", definition.Init);
		ExitMessages = Messages("exit", definition.Exit);

		if (definition.Osc is { } osc)
		{
			OscPort = osc.Port;
			if (osc.Port is < 1 or > 65535) _errors.Add("osc.port : port UDP de 1 à 65535 attendu");
			if (IPAddress.TryParse(osc.Bind, out var bind)) OscBind = bind;
			else _errors.Add($"osc.bind : « {osc.Bind} » n'est pas une adresse IP");
			OscAllow = (osc.Allow ?? []).Select(a => TryParseNetwork(a, out var network) ? network
				: Error<IPNetwork>($"osc.allow : « {a} » n'est ni une adresse IP ni une plage (192.168.1.0/24)")).ToArray();
		}
		else if (_osc.Count > 0 || _associatedOsc.Count > 0)
			_errors.Add("des contrôles OSC sans section « osc » (port d'écoute)");
	}

	// ------------------------------------------------------------ Fabrication

	// lit et compile un fichier ; un fichier illisible donne un contrôleur invalide
	public static CompiledController Load(string path, bool builtIn)
	{
		// LoadAll ne rattrape rien : toute erreur de lecture ou de forme (un « null »
		// là où le format attend une valeur) devient l'erreur du contrôleur
		try
		{
			var definition = JsonSerializer.Deserialize<ControllerDefinition>(File.ReadAllText(path), JsonOptions)
				?? throw new JsonException("fichier vide (null)");
			return Compile(definition, path, builtIn);
		}
		catch (Exception e)
		{
			return new CompiledController(new ControllerDefinition(), path, builtIn,
				loadError: e is NullReferenceException ? "une valeur « null » là où le format en attend une" : e.Message);
		}
	}

	public static CompiledController Compile(ControllerDefinition definition, string? filePath, bool builtIn)
		=> new(definition, filePath, builtIn);

	// des associations seules, rattachées à un port ou à un appareil sans fichier
	public static CompiledController ForAssociations(ControllerDefinition definition)
		=> new(definition, null, false, associationsOnly: true);

	// l'appareil OSC des Préférences et ses associations générales
	public static CompiledController ForOsc(string name, OscSettings osc, List<ControlDefinition> associations)
		=> new(new ControllerDefinition { Name = name, Osc = osc, Associations = associations }, null, false,
			oscAllowsOnlyItsList: true);

	// une adresse IP (192.168.1.20) ou une plage (192.168.1.0/24)
	public static bool TryParseNetwork(string text, out IPNetwork network)
	{
		text = text.Trim();
		// IPAddress accepte « 192.168.1 » : une adresse IPv4 s'écrit ici en entier
		if (IPAddress.TryParse(text, out var address)
			&& (address.AddressFamily != AddressFamily.InterNetwork || text.Count(c => c == '.') == 3))
		{
			network = new IPNetwork(address, address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128);
			return true;
		}
		return IPNetwork.TryParse(text, out network) && text.Contains('/');
	}

	// ------------------------------------------------------------ Usage

	// la valeur d'un éclairage : un nombre, « color » pour la couleur de la boucle
	// (traduite par la palette du fichier s'il la nomme), ou un nom de couleur
	public int LedValue(Led led, int baseColor)
	{
		if (led.Value.ValueKind == JsonValueKind.Number) return led.Value.GetInt32();
		var token = led.Value.GetString()!;
		if (token.Equals(BaseColorToken, StringComparison.OrdinalIgnoreCase))
			return LoopColors.Find(baseColor) is { } choice ? _palette[choice.Key] : baseColor;
		return _palette[token];
	}

	// cet ordinateur est toujours accepté ; sinon la liste, et sans liste tout le
	// réseau, sauf pour l'OSC des Préférences
	public bool AcceptsOscFrom(IPAddress sender)
	{
		if (sender.IsIPv4MappedToIPv6) sender = sender.MapToIPv4();
		return IPAddress.IsLoopback(sender) || OscAllow.Any(n => n.Contains(sender))
			|| (OscAllow.Length == 0 && !OscAllowsOnlyItsList);
	}

	public override string ToString() => Name;

	// ------------------------------------------------------------ Compilation

	private T Error<T>(string message)
	{
		_errors.Add(message);
		return default!;
	}

	private Regex? Pattern(string where, string? pattern)
	{
		if (pattern is null) return null;
		try { return new Regex(pattern, RegexOptions.IgnoreCase); }
		catch (ArgumentException e) { return Error<Regex?>($"{where} : expression invalide ({e.Message})"); }
	}

	private ControlAction Action(string where, string text)
	{
		try { return ControlAction.Parse(text); }
		catch (FormatException e) { return Error<ControlAction>($"{where} : {e.Message}"); }
	}

	// une action par élément, ou une seule pour tous
	private ControlAction[] Actions(string where, StringList? texts, int count)
	{
		if (texts is null || texts.Count == 0) return Enumerable.Repeat(ControlAction.None, count).ToArray();
		if (texts.Count != 1 && texts.Count != count)
		{
			_errors.Add($"{where} : une action, ou une par élément ({count}), attendue");
			return new ControlAction[count];
		}
		var actions = texts.Select(t => Action(where, t)).ToArray();
		return texts.Count == 1 ? Enumerable.Repeat(actions[0], count).ToArray() : actions;
	}

	// un contrôle donne une entrée par numéro, touche ou adresse ; une liste (ou
	// « count ») numérote ses entrées à partir de 0, un élément seul n'a pas d'indice
	private void AddEntries(ControlDefinition control, string where, bool associated)
	{
		if (control.Name is not null) where += $" « {control.Name} »";
		var type = control.Type.ToLowerInvariant();
		InputKind kind;
		int[] numbers = [];
		string[] texts = [];
		bool list;
		switch (type)
		{
			case "note" or "cc":
				kind = type == "cc" ? InputKind.ControlChange : InputKind.Note;
				list = control.Numbers is not null || control.Count > 0;
				numbers = control.Numbers
					?? (control.Number is { } first ? Enumerable.Range(first, Math.Max(1, control.Count)).ToArray() : []);
				if (numbers.Length == 0) { _errors.Add($"{where} : « number » attendu"); return; }
				if (numbers.Any(n => n is < 0 or > 127)) _errors.Add($"{where} : numéros de 0 à 127 attendus");
				if (control.Channel is < 1 or > 16) _errors.Add($"{where} : canal de 1 à 16 attendu");
				break;
			case "key":
				kind = InputKind.Key;
				list = control.Keys is not null;
				texts = control.Keys ?? (control.Key is { } key ? [key] : []);
				if (texts.Length == 0) { _errors.Add($"{where} : « key » attendu"); return; }
				break;
			case "osc":
				kind = InputKind.Osc;
				list = control.Addresses is not null;
				texts = control.Addresses ?? (control.Address is { } address ? [address] : []);
				if (texts.Length == 0) { _errors.Add($"{where} : « address » attendu"); return; }
				break;
			default:
				_errors.Add($"{where} : type « {control.Type} » inconnu (note, cc, key ou osc)");
				return;
		}

		if (!Enum.TryParse<KnobEncoding>(control.Encoding, true, out var encoding) || !Enum.IsDefined(encoding))
			_errors.Add($"{where} : encodage « {control.Encoding} » inconnu (absolute ou relative)");
		if (control.Action is null || control.Action.Count == 0)
			_errors.Add($"{where} : « action » attendue");
		var count = Math.Max(numbers.Length, texts.Length);
		var actions = Actions(where, control.Action, count);
		var shifts = Actions(where + " shift", control.Shift, count);
		for (var i = 0; i < count; i++)
		{
			var entry = new ControlEntry(control, list ? i : -1, kind, kind is InputKind.Note or InputKind.ControlChange ? control.Channel - 1 : 0,
				numbers.Length > 0 ? numbers[i] : 0, kind == InputKind.Key ? texts[i] : null, kind == InputKind.Osc ? texts[i] : null,
				actions[i], shifts[i], encoding, control.Led, associated);
			(associated ? _associationEntries : _entries).Add(entry);
			switch (kind)
			{
				case InputKind.Key:
					(associated ? _associatedKeys : _keys)[texts[i]] = entry;
					break;
				case InputKind.Osc:
					(associated ? _associatedOsc : _osc)[texts[i]] = entry;
					break;
				default:
					(associated ? _associatedMidi : _midi)[new MidiKey(kind == InputKind.ControlChange, entry.Channel, entry.Number)] = entry;
					break;
			}
		}
	}

	// les numéros de la grille, rangée du haut d'abord : écrits note à note, ou
	// comptés depuis la première note, pas d'une rangée à l'autre à « rowStride »
	private int[,] Grid(GridDefinition grid)
	{
		var numbers = new int[Math.Max(0, grid.Rows), Math.Max(0, grid.Columns)];
		if (grid.Rows < 1 || grid.Columns < 1)
		{
			_errors.Add("grid : rows et columns d'au moins 1 attendus");
			return numbers;
		}
		if (grid.Channel is < 1 or > 16) _errors.Add("grid.channel : canal de 1 à 16 attendu");
		if (!grid.Type.Equals("note", StringComparison.OrdinalIgnoreCase) && !grid.Type.Equals("cc", StringComparison.OrdinalIgnoreCase))
			_errors.Add($"grid.type : « {grid.Type} » inconnu (note ou cc)");
		var bottom = grid.Origin.Equals("bottomLeft", StringComparison.OrdinalIgnoreCase);
		if (!bottom && !grid.Origin.Equals("topLeft", StringComparison.OrdinalIgnoreCase))
			_errors.Add($"grid.origin : « {grid.Origin} » inconnu (bottomLeft ou topLeft)");
		if (grid.Notes is not null && (grid.Notes.Length != grid.Rows || grid.Notes.Any(r => r is null || r.Length != grid.Columns)))
		{
			_errors.Add($"grid.notes : {grid.Rows} rangées de {grid.Columns} notes attendues");
			return numbers;
		}
		for (var row = 0; row < grid.Rows; row++)
			for (var column = 0; column < grid.Columns; column++)
				numbers[row, column] = grid.Notes?[row][column]
					?? grid.FirstNote + (bottom ? grid.Rows - 1 - row : row) * (grid.RowStride ?? grid.Columns) + column;
		if (numbers.Cast<int>().Any(n => n is < 0 or > 127)) _errors.Add("grid : numéros de 0 à 127 attendus");
		return numbers;
	}

	private void CheckLed(string where, Led led)
	{
		if (led.Channel is < 1 or > 16) _errors.Add($"{where} : canal de 1 à 16 attendu");
		var valid = led.Value.ValueKind switch
		{
			JsonValueKind.Number => led.Value.TryGetInt32(out var value) && value is >= 0 and <= 127,
			JsonValueKind.String => led.Value.GetString() is { } token
				&& (token.Equals(BaseColorToken, StringComparison.OrdinalIgnoreCase) || _palette.ContainsKey(token)),
			_ => false,
		};
		if (!valid)
			_errors.Add($"{where} : « value » attendue, de 0 à 127, « {BaseColorToken} » ou un nom de couleur ("
				+ string.Join(", ", _palette.Keys) + ")");
	}

	// des messages bruts écrits en hexadécimal : « F0 00 20 29 02 0D 0E 01 F7 »
	private byte[][] Messages(string where, List<string> texts) => texts.Select(text =>
	{
		try { return Convert.FromHexString(string.Concat(text.Where(c => !char.IsWhiteSpace(c)))); }
		catch (FormatException)
		{
			_errors.Add($"{where} : « {text} » n'est pas de l'hexadécimal");
			return [];
		}
	}).ToArray();
}
