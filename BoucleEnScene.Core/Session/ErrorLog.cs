using System;
using System.Diagnostics;
using System.IO;

namespace BoucleEnScene.Core.Session;

/// <summary>
/// Journal d'erreurs de l'application : chaque erreur gérée y est ajoutée avec sa date, le
/// sujet (fichier, appareil) et la trace complète.
/// </summary>
public static class ErrorLog
{
    private const long MaxBytes = 1024 * 1024;
    private static readonly object Lock = new();
    private static readonly TimeSpan RepeatWindow = TimeSpan.FromSeconds(5);
    private static string _lastKey;
    private static long _lastTimestamp;

    /// <summary>Emplacement par défaut, avec les réglages utilisateur.</summary>
    public static string DefaultPath => Path.Combine(AppInfo.DataDirectory, "boucle-en-scene.log");

    /// <summary>Fichier utilisé. Null pour ignorer l'écriture (tests).</summary>
    public static string FilePath { get; set; }

    /// <summary>
    /// Ajoute une erreur. Best effort : un fichier illisible ou un disque plein ne doivent
    /// jamais faire remonter d'erreur.
    /// </summary>
    public static void Write(string context, Exception exception)
    {
        // Logging does nothing until a path is assigned; DefaultPath is not used automatically.
        if (FilePath is not { } path)
        {
            return;
        }

        // The deduplication key leaves out the stack trace, so the same message raised from
        // different places still counts as a repeat.
        var key = context + "|" + exception.GetType() + "|" + exception.Message;
        lock (Lock)
        {
            // La même erreur répétée dans un court délai n'est écrite qu'une fois.
            var now = Stopwatch.GetTimestamp();
            // Only the immediately preceding error is remembered; alternating errors are all
            // written.
            if (key == _lastKey && Stopwatch.GetElapsedTime(_lastTimestamp, now) < RepeatWindow)
            {
                return;
            }

            _lastKey = key;
            _lastTimestamp = now;
            try
            {
                // The full path is resolved first, because GetDirectoryName on a bare file name
                // returns an empty string.
                _ = Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                {
                    // Past 1 MiB the log is rotated to a single ".old" file, which replaces any
                    // earlier one, so at most about two megabytes are kept.
                    File.Move(path, path + ".old", overwrite: true);
                }

                File.AppendAllText(path,
                    "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + context + Environment.NewLine
                    + exception + Environment.NewLine + Environment.NewLine);
            }
            catch (Exception)
            {
                // Aucun canal où le signaler: ce serait remonter la même erreur à chaque tentative.
            }
        }
    }
}
