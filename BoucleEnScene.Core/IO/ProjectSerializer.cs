/*
 * Reads and writes project files as indented JSON, with enums written as strings and null
 * properties omitted. Save serializes to a node tree, rewrites rooted slot FilePath values
 * relative to the project directory, then writes a temporary file and moves it over the target.
 * Load rejects oversized files and oversized arrays on the raw document, deserializes, then
 * repairs, links clones, resolves relative audio paths and normalizes, in that order. Fingerprint
 * streams a compact serialization without Workspace into SHA-256.
 */
namespace BoucleEnScene.Core.IO;

using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using BoucleEnScene.Core.Model;

/// <summary>Fichier projet : JSON lisible indenté, extension .bes.</summary>
public static class ProjectSerializer
{
    public const string Extension = ".bes";

    /// <summary>
    /// 64 MiB, compared with the file length before any bytes are read into memory.
    /// </summary>
    public const long MaxFileBytes = 64L * 1024 * 1024;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Options de l'empreinte : celles du format, sans indentation et sans la
    /// propriété Workspace du projet.
    /// </summary>
    private static readonly JsonSerializerOptions FingerprintOptions = new(Options)
    {
        WriteIndented = false,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                info =>
                {
                    // The modifier runs on every type's metadata; only Project is altered, so a
                    // Workspace property on any other type still counts in the fingerprint.
                    if (info.Type != typeof(Project))
                        return;
                    // Walking backwards keeps RemoveAt from shifting indices not yet visited.
                    for (int i = info.Properties.Count - 1; i >= 0; i--)
                        if (info.Properties[i].Name == "Workspace")
                            info.Properties.RemoveAt(i);
                },
            },
        },
    };

    /// <summary>
    /// SHA-256 du projet sérialisé avec <see cref="FingerprintOptions"/>.
    /// </summary>
    public static byte[] Fingerprint(Project project)
    {
        // Disposing the stream also disposes its IncrementalHash, so the digest must be taken
        // inside this using scope.
        using var stream = new HashingStream();
        JsonSerializer.Serialize(stream, project, FingerprintOptions);
        return stream.Hash.GetHashAndReset();
    }

    public static void Save(Project project, string path)
    {
        string dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // Rewriting paths on a JsonNode changes only the output, leaving the Project passed in
        // untouched.
        var node = JsonSerializer.SerializeToNode(project, Options)!;
        foreach (var track in node["Tracks"]!.AsArray())
            foreach (var slot in track!["Slots"]!.AsArray())
            {
                // Null slots and slots without FilePath are skipped; already relative paths stay
                // as written. Example: dir /music/set and file /music/set/audio/kick.wav gives
                // audio/kick.wav.
                string? file = slot?["FilePath"]?.GetValue<string>();
                if (file is not null && Path.IsPathRooted(file))
                    slot!["FilePath"] = Path.GetRelativePath(dir, file);
            }
        // The whole text goes to a sibling .tmp first, so a failed write leaves the existing file
        // at path intact.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, node.ToJsonString(Options));
        File.Move(tmp, path, overwrite: true);
    }

    public static Project Load(string path) => Load(path, out _);

    /// <summary>Charge le projet et rapporte les corrections de cohérence appliquées.</summary>
    public static Project Load(string path, out IReadOnlyList<string> repairs)
    {
        // Shifting by 20 turns the byte limit into megabytes for the message, giving 64.
        if (new FileInfo(path).Length > MaxFileBytes)
            throw new InvalidDataException($"fichier trop volumineux (plus de {MaxFileBytes >> 20} Mo).");
        using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
        // Array lengths are bounded on the parsed document, before deserialization builds model
        // objects for them.
        CheckSizes(doc.RootElement);
        var project = doc.Deserialize<Project>(Options)
            ?? throw new InvalidDataException("fichier projet vide.");
        // Repair runs before LinkClones, so clone groups are built from repaired loops.
        repairs = ProjectValidator.Repair(project);
        LinkClones(project);
        string dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // Relative paths, as Save writes them, resolve against the project file's directory rather
        // than the working directory.
        foreach (var audio in project.Tracks.SelectMany(t => t.Slots).OfType<AudioLoop>())
            if (!Path.IsPathRooted(audio.FilePath))
                audio.FilePath = Path.GetFullPath(Path.Combine(dir, audio.FilePath));
        project.Normalize();
        return project;
    }

    /// <summary>
    /// Relie les boucles d'un même <see cref="Loop.CloneId"/> et d'un même type :
    /// chacune partage le contenu de la première ; un identifiant isolé est effacé.
    /// </summary>
    private static void LinkClones(Project project)
    {
        // The key includes the runtime type, so loops of different types sharing a CloneId form
        // separate groups.
        foreach (var group in project.Tracks.SelectMany(t => t.Slots).OfType<Loop>()
            .Where(loop => loop.CloneId is not null)
            .GroupBy(loop => (loop.CloneId, loop.GetType())))
        {
            var clones = group.ToList();
            if (clones.Count == 1)
                clones[0].CloneId = null;
            // The first loop in track-then-slot order is the source; each later one takes its
            // content.
            foreach (var clone in clones.Skip(1))
                clone.ShareContentOf(clones[0]);
        }
    }

    /// <summary>Bornes vérifiées avant désérialisation, sur le document brut.</summary>
    private static void CheckSizes(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("ce n'est pas un fichier projet Boucle en Scène.");
        int tracks = ArrayLength(root, "Tracks");
        if (tracks > Project.MaxTracks)
            throw new InvalidDataException($"{tracks} pistes, au plus {Project.MaxTracks} sont acceptées.");
        int scenes = ArrayLength(root, "Scenes");
        if (scenes > Project.MaxScenes)
            throw new InvalidDataException($"{scenes} scènes, au plus {Project.MaxScenes} sont acceptées.");
        // Zero also covers a missing or non-array Tracks, where GetProperty below could not be
        // used.
        if (tracks == 0)
            return;
        foreach (var track in root.GetProperty("Tracks").EnumerateArray())
        {
            int slots = ArrayLength(track, "Slots");
            if (slots > Project.MaxScenes)
                throw new InvalidDataException($"piste de {slots} emplacements, au plus {Project.MaxScenes} sont acceptés.");
        }
    }

    /// <summary>
    /// Yields 0 when the element is not an object or the property is absent or not an array, so
    /// such cases pass the limits.
    /// </summary>
    private static int ArrayLength(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(property, out var array)
        && array.ValueKind == JsonValueKind.Array ? array.GetArrayLength() : 0;

    /// <summary>
    /// Flux d'écriture seule qui hache en SHA-256 tout ce qu'on y écrit.
    /// </summary>
    private sealed class HashingStream : Stream
    {
        /// <summary>
        /// Public so Fingerprint can read the digest once serialization ends.
        /// </summary>
        public readonly IncrementalHash Hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        /// <summary>
        /// Overriding the span overload keeps span writes from going through the base class's array
        /// path.
        /// </summary>
        public override void Write(ReadOnlySpan<byte> buffer) => Hash.AppendData(buffer);

        public override void Write(byte[] buffer, int offset, int count) =>
            Hash.AppendData(buffer, offset, count);

        /// <summary>
        /// Nothing is buffered, so there is nothing to flush.
        /// </summary>
        public override void Flush() { }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        /// <summary>
        /// The serializer only writes, so length, position, seeking and reading are unsupported.
        /// </summary>
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Hash.Dispose();
            base.Dispose(disposing);
        }
    }
}
