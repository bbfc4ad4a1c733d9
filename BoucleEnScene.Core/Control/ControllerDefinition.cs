using System.Text.Json;
using System.Text.Json.Serialization;

namespace BoucleEnScene.Core.Control;

// Un contrôleur nommé, comme le dessine son fichier — les champs et leurs défauts.
public sealed class ControllerDefinition
{
	public string Name { get; set; } = "";
	public string? Description { get; set; }
	public string? Author { get; set; }
	// désactivé, le contrôleur reste à disposition
	public bool Enabled { get; set; } = true;
	public PortMatch? Match { get; set; }
	public GridDefinition? Grid { get; set; }
	public List<ControlDefinition> Controls { get; set; } = new();
	public List<ControlDefinition> Associations { get; set; } = new();
	public StringList? TrackModes { get; set; }
	public Dictionary<string, StringList> KnobPages { get; set; } = new();
	public List<string> Init { get; set; } = new();
	public List<string> Exit { get; set; } = new();
	public bool PassThrough { get; set; } = true;
	public Dictionary<string, int>? Colors { get; set; }
	public OscSettings? Osc { get; set; }

	// une copie du contrôleur avec d'autres associations, l'original intact
	public ControllerDefinition WithAssociations(List<ControlDefinition> associations)
	{
		// The clone is shallow, so every list, dictionary and nested object is shared with the
		// original. Only the Associations reference is replaced on the copy.
		var copy = (ControllerDefinition)MemberwiseClone();
		copy.Associations = associations;
		return copy;
	}
}

// les ports d'un appareil, reconnus par leurs noms
public sealed class PortMatch
{
	public string? Input { get; set; }
	public string? Output { get; set; }
}

// le canal OSC d'un contrôleur
public sealed class OscSettings
{
	public int Port { get; set; } = 8000;
	public string Bind { get; set; } = "127.0.0.1";
	public List<string> Allow { get; set; } = new();
}

// une grille de notes
public sealed class GridDefinition
{
	public string Type { get; set; } = "note";
	public int Channel { get; set; } = 1;
	public int Columns { get; set; } = 8;
	public int Rows { get; set; } = 8;
	public int[][]? Notes { get; set; }
	public int FirstNote { get; set; }
	public int? RowStride { get; set; }
	public string Origin { get; set; } = "bottomLeft";
	public string Press { get; set; } = "launch";
	public string ShiftPress { get; set; } = "select";
	public GridLeds? Leds { get; set; }
}

// l'éclairage de la grille suivant l'état du slot
public sealed class GridLeds
{
	public Led Empty { get; set; } = null!;
	public Led? EmptyArmed { get; set; }
	public Led Stopped { get; set; } = null!;
	public Led Playing { get; set; } = null!;
	public Led? Queued { get; set; }
	public Led? QueuedStop { get; set; }
	public Led? Recording { get; set; }
	public Led? QueuedRecord { get; set; }
}

// un éclairage ; value est numérique ou un jeton de palette
public sealed class Led
{
	public string? Type { get; set; }
	public int Channel { get; set; } = 1;
	public JsonElement Value { get; set; }
}

// un contrôle associé
public sealed class ControlDefinition
{
	public string? Name { get; set; }
	public string Type { get; set; } = "note";
	public int Channel { get; set; } = 1;
	public int? Number { get; set; }
	public int[]? Numbers { get; set; }
	public int Count { get; set; }
	public string Encoding { get; set; } = "absolute";  // absolute | relative
	public string? Key { get; set; }
	public string[]? Keys { get; set; }
	public string? Address { get; set; }
	public string[]? Addresses { get; set; }
	public StringList? Action { get; set; }
	public StringList? Shift { get; set; }
	public double? Min { get; set; }
	public double? Max { get; set; }
	public double? Step { get; set; }
	public ButtonLed? Led { get; set; }

	// MemberwiseClone évite de tenir la copie à jour au fil des ajouts
	public ControlDefinition Copy() => (ControlDefinition)MemberwiseClone();
}

// ce que le contrôleur lit de sa note sortante
public sealed class ButtonLed
{
	public string? Type { get; set; }
	public int? Channel { get; set; }
	public int On { get; set; } = 127;
	public int Off { get; set; }
	public int? Blink { get; set; }
}

// un texte ou une liste de textes, les deux formes acceptées des champs du format
[JsonConverter(typeof(StringListConverter))]
public sealed class StringList : List<string>
{
	public StringList() { }
	public StringList(IEnumerable<string> items) : base(items) { }
}

public sealed class StringListConverter : JsonConverter<StringList>
{
	public override StringList Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		// A bare string becomes a one-item list, and a null string is stored here as it stands.
		if (reader.TokenType == JsonTokenType.String) return new StringList { reader.GetString()! };
		var list = new StringList();
		// Only a string or an array is accepted. Numbers, objects and null throw a JsonException.
		if (reader.TokenType != JsonTokenType.StartArray)
			throw new JsonException("texte ou liste de textes attendu");
		while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
			list.Add(reader.GetString() ?? "");
		return list;
	}

	public override void Write(Utf8JsonWriter writer, StringList value, JsonSerializerOptions options)
	{
		// un seul jeton en texte ; la liste n'ouvre ses crochets que pour plusieurs jetons
		if (value.Count == 1)
		{
			writer.WriteStringValue(value[0]);
			return;
		}

		writer.WriteStartArray();
		foreach (var item in value) writer.WriteStringValue(item);
		writer.WriteEndArray();
	}
}
