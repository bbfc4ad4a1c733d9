using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using BoucleEnScene.Core.Control;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.Core.IO;

/// <summary>The file of default association sources.</summary>
public static class AssociationFile
{
    public const string FileName = "associations-par-defaut.json";

    private sealed class Content
    {
        public int Version { get; set; } = 1;
        public List<AssociationSource> Sources { get; set; } = [];
    }

    /// <summary>The controller's JSON options, with a relaxed encoder so accents and punctuation stay readable in the file.</summary>
    private static readonly JsonSerializerOptions Options = new(CompiledController.JsonOptions)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>Reads the sources from the file and cleans them; <paramref name="removed"/> tells how many were dropped. An absent file gives an empty list.</summary>
    public static List<AssociationSource> Load(string path, out int removed)
    {
        removed = 0;
        if (!File.Exists(path))
        {
            return [];
        }

        // A file that holds only the JSON null gives a null content, handled below as an empty
        // list.
        var content = JsonSerializer.Deserialize<Content>(File.ReadAllText(path), Options);
        // Malformed JSON is not caught here, so the exception reaches the caller; cleaning happens
        // only after a successful read.
        return ProjectValidator.CleanAssociations(content?.Sources ?? [], out removed);
    }

    /// <summary>Writes the sources through a temporary file, then moves it over the target.</summary>
    public static void Save(string path, IEnumerable<AssociationSource> sources)
    {
        // GetFullPath lets a bare file name resolve to the current directory, so GetDirectoryName
        // does not return empty.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(new Content { Sources = [.. sources] }, Options));
        // The move happens only after the whole text is written, so an interrupted write leaves
        // the former file in place with a stray .tmp beside it.
        File.Move(temp, path, overwrite: true);
    }
}
