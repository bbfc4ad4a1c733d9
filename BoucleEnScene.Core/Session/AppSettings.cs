using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BoucleEnScene.Core.Control;

namespace BoucleEnScene.Core.Session;

/// <summary>Ports mémorisés d'un instrument externe (sortie MIDI et entrée associées).</summary>
public sealed class ControllerPorts
{
    public string Input { get; set; }
    public string Output { get; set; }
}

/// <summary>
/// Réglages globaux de l'application, distincts des projets : contrôleur choisi, mode
/// d'horloge, port MIDI d'entrée de l'horloge et chemin du banc d'instruments samplés.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Contrôleur choisi.</summary>
    public string Controller { get; set; }

    /// <summary>Noms des entrées MIDI activées.</summary>
    public List<string> EnabledInputs { get; set; } = new();

    public ClockMode ClockMode { get; set; }

    /// <summary>Ports MIDI de sortie de l'horloge.</summary>
    public List<string> ClockOutputs { get; set; } = new();

    public string ClockInput { get; set; }
    public string SoundFontPath { get; set; }

    /// <summary>Tampon de sortie du lecteur audio, en frames.</summary>
    public int AudioBufferFrames { get; set; } = 768;

    /// <summary>Écoute automatique dans le navigateur.</summary>
    public bool PreviewAuto { get; set; } = true;

    /// <summary>Décalage d'envoi des notes MIDI en ms.</summary>
    public double MidiOutputOffsetMs { get; set; }

    /// <summary>Activation de l'interface OSC d'entrée.</summary>
    public bool OscEnabled { get; set; }
    public OscSettings Osc { get; set; } = new();

    /// <summary>Contrôleurs activés parmi ceux reconnus par l'application.</summary>
    public Dictionary<string, bool> ControllerEnabled { get; set; } = new();

    /// <summary>Ports MIDI (sortie et entrée) associés à chaque instrument externe.</summary>
    public Dictionary<string, ControllerPorts> ControllerPorts { get; set; } = new();

    /// <summary>Dernier projet. Null si aucun.</summary>
    public string LastProject { get; set; }

    public bool ShowBrowser { get; set; } = true;
    public bool ShowEditor { get; set; } = true;
    public bool ShowControls { get; set; } = true;
    public bool ShowTrackSettings { get; set; } = true;
    public bool ShowVelocity { get; set; } = true;
    public bool ShowSustain { get; set; } = true;
    public bool ShowBend { get; set; } = true;
    public bool ShowModulation { get; set; } = true;
    /// <summary>
    /// Unlike the other lists, this one has no default and stays null until assigned or loaded.
    /// </summary>
    public List<string> LibraryFolders { get; set; }
    public bool TemplatesSeeded { get; set; }
    public bool PreviewLoop { get; set; } = true;
    public int PreviewBank { get; set; }
    public int PreviewProgram { get; set; }
    public bool UsedDrumsOnly { get; set; }

    /// <summary>Emplacement du fichier : le dossier de données utilisateur.</summary>
    public static string DefaultPath => Path.Combine(AppInfo.DataDirectory, "settings.json");

    /// <summary>
    /// Property names are written exactly as declared, and the same options are used for reading
    /// and writing so files round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Charge les réglages, ou des réglages vides s'il n'a jamais été sauvegardé.</summary>
    public static AppSettings Load(string path = null)
    {
        path ??= DefaultPath;
        try
        {
            if (File.Exists(path))
            {
                // A file holding the JSON "null" deserializes to null, so fresh settings are
                // returned in that case too.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options) ?? new AppSettings();
            }
        }
        catch (Exception)
        {
            // Réglages illisibles (fichier altéré) : on repart de zéro plutôt que de bloquer le démarrage.
        }

        return new AppSettings();
    }

    public void Save(string path = null)
    {
        path ??= DefaultPath;
        // Creates the data folder on first save; the null-forgiving operator assumes the path has
        // a directory part.
        _ = Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes over the file in place, with no temporary copy, and any I/O error propagates to
        // the caller.
        File.WriteAllText(path, JsonSerializer.Serialize(this, Options));
    }
}
