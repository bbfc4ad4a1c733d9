using System;
using System.IO;

namespace BoucleEnScene.Core;

/// <summary>Informations générales de l'application : nom, version, auteur et dossier de données.</summary>
public static class AppInfo
{
    public const string Name = "Boucle en Scène";
    public const string Slogan = "Vos boucles, vos scènes, votre concert";
    public const string VersionNumber = "0.5";
    public const string Version = "0.5 Bêta";
    public const string ReleaseDate = "Novembre 2026";
    public const string Author = "Alex Martin (aka StudioNote)";
    /// <summary>
    /// Constant concatenation is resolved at compile time, so callers embed the combined text.
    /// </summary>
    public const string VersionLine = "Version " + Version + " - " + ReleaseDate;
    public const string AuthorLine = Author + " - Logiciel Gratuit";
    public const string DataFolderName = "BoucleEnScene";

    /// <summary>Dossier de données utilisateur, créé au besoin dans le profil itinérant.</summary>
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        DataFolderName);
}
