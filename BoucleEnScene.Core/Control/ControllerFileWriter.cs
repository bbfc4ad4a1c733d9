using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BoucleEnScene.Core.Control;

// Réécrit les associations d'un fichier de contrôleur, et rien d'autre —
// le reste du fichier garde ses octets, commentaires et mise en forme compris.
public static class ControllerFileWriter
{
	private static readonly byte[] Utf8Bom = { 0xEF, 0xBB, 0xBF };

	// les valeurs sur une ligne : un contrôle par ligne à l'intérieur du tableau
	private static readonly JsonSerializerOptions ValueOptions = new(CompiledController.JsonOptions)
	{
		WriteIndented = false,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
	};

	public static void WriteAssociations(string path, IReadOnlyList<ControlDefinition> associations)
	{
		var raw = File.ReadAllBytes(path);
		// The BOM is skipped for the reader and put back on write, so a file keeps its leading BOM
		// when it had one.
		var hasBom = ((ReadOnlySpan<byte>)raw).StartsWith(Utf8Bom);
		var span = raw.AsSpan(hasBom ? Utf8Bom.Length : 0);

		// le texte tel que tapé, puis le tableau nouveau — tout le reste sans toucher
		var (valueStart, valueEnd, objectEnd, noProperty) = Locate(span);
		var formatted = Format(associations);
		var text = valueStart < 0
			// la première association du fichier : la propriété se crée après la dernière valeur
			? Concat(span[..objectEnd], (noProperty ? "" : ",") + "\n  \"associations\": " + formatted, span[objectEnd..])
			: Concat(span[..valueStart], formatted, span[valueEnd..]);

		Write(path, (hasBom ? "\uFEFF" : "") + text);
	}

	// la valeur de la propriété « associations » de l'objet racine, ses octets
	private static (int ValueStart, int ValueEnd, int ObjectEnd, bool NoProperty) Locate(ReadOnlySpan<byte> json)
	{
		// Comments and trailing commas are accepted here so that hand-edited files can be read.
		// The skipped comments are still kept in the output, because the splice works on raw
		// bytes.
		var reader = new Utf8JsonReader(json, new JsonReaderOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
		if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
			throw new FormatException("le fichier n'est pas un objet JSON");
		// objectEnd starts just after "{". Each property then moves it to the end of its value, so
		// it ends at the last value and not at the closing brace.
		var (start, valueEnd, objectEnd) = (-1, -1, (int)reader.BytesConsumed);
		var properties = 0;
		while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
		{
			// The property name is compared case-insensitively. If it appears more than once, the
			// last occurrence wins.
			var found = string.Equals(reader.GetString(), "associations", StringComparison.OrdinalIgnoreCase);
			reader.Read();
			var valueStart = (int)reader.TokenStartIndex;
			reader.Skip();
			objectEnd = (int)reader.BytesConsumed;
			properties++;
			if (found) (start, valueEnd) = (valueStart, objectEnd);
		}
		return (start, valueEnd, objectEnd, properties == 0);
	}

	// le tableau tel qu'écrit à la main, un contrôle par ligne, type et canal
	// avant number, absolute par défaut
	private static string Format(IReadOnlyList<ControlDefinition> associations)
	{
		// An empty list is written inline as "[]" rather than as an empty indented block.
		if (associations.Count == 0) return "[]";
		var lines = associations.Select(a =>
		{
			var fields = new List<string> { "\"type\": " + Value(a.Type) };
			if (a.Type.Equals("key", StringComparison.OrdinalIgnoreCase))
			{
				fields.Add("\"key\": " + Value(a.Key));
				if (a.Keys is not null) fields.Add("\"keys\": " + Value(a.Keys));
			}
			else if (a.Type.Equals("osc", StringComparison.OrdinalIgnoreCase))
			{
				fields.Add("\"address\": " + Value(a.Address));
				if (a.Addresses is not null) fields.Add("\"addresses\": " + Value(a.Addresses));
			}
			else
			{
				// canal physique : l'ordre canal ⇒ numéro ; une liste de numéros peut tenir lieu de numéro
				fields.Add($"\"channel\": {a.Channel}");
				if (a.Number is not null) fields.Add($"\"number\": {a.Number}");
				if (a.Numbers is not null) fields.Add("\"numbers\": " + Value(a.Numbers));
				if (a.Count != 0) fields.Add($"\"count\": {a.Count}");
			}
			fields.Add("\"action\": " + Value(a.Action));
			if (!a.Encoding.Equals("absolute", StringComparison.OrdinalIgnoreCase)) fields.Add("\"encoding\": " + Value(a.Encoding));
			if (a.Min is not null) fields.Add("\"min\": " + Value(a.Min));
			if (a.Max is not null) fields.Add("\"max\": " + Value(a.Max));
			if (a.Step is not null) fields.Add("\"step\": " + Value(a.Step));
			if (a.Shift is not null) fields.Add("\"shift\": " + Value(a.Shift));
			if (a.Led is not null) fields.Add("\"led\": " + Value(a.Led));
			// The name is put in first place after the other fields are built, so it always leads
			// the line.
			if (a.Name is not null) fields.Insert(0, "\"name\": " + Value(a.Name));
			return "    { " + string.Join(", ", fields) + " }";
		});
		return "[\n" + string.Join(",\n", lines) + "\n  ]";
	}

	private static string Value<T>(T value) => JsonSerializer.Serialize(value, ValueOptions);

	// le texte avec les octets autour
	private static string Concat(ReadOnlySpan<byte> before, string middle, ReadOnlySpan<byte> after) =>
		Encoding.UTF8.GetString(before) + middle + Encoding.UTF8.GetString(after);

	// à côté puis déplacé : le fichier n'est jamais écrit à moitié
	private static void Write(string path, string text)
	{
		// A leftover ".tmp" file from an earlier interrupted run is overwritten by WriteAllText.
		var temporary = path + ".tmp";
		File.WriteAllText(temporary, text, new UTF8Encoding(false));
		File.Move(temporary, path, overwrite: true);
	}
}
