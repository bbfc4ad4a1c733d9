namespace BoucleEnScene.App.Controls;

/// <summary>Les percussions General MIDI (GM2, canal 10) : le nom de chaque touche de la batterie.</summary>
public static class GeneralMidiDrums
{
    /// <summary>La plus haute touche nommée ; la plus basse est 27.</summary>
    public const int Last = 87;

    private const int First = 27;

    private static readonly string[] Names =
    [
        "Aigu Q", "Slap", "Scratch poussé", "Scratch tiré", "Baguettes", "Clic carré",
        "Clic métronome", "Cloche métronome", "Grosse caisse acoust.", "Grosse caisse", "Side stick",
        "Caisse claire", "Clap", "Caisse claire élec.", "Tom basse grave", "Charleston fermé",
        "Tom basse aigu", "Charleston pédale", "Tom grave", "Charleston ouvert", "Tom médium grave",
        "Tom médium aigu", "Crash 1", "Tom aigu", "Ride 1", "Chinoise", "Cloche de ride", "Tambourin",
        "Splash", "Cowbell", "Crash 2", "Vibraslap", "Ride 2", "Bongo aigu", "Bongo grave",
        "Conga aiguë étouffée", "Conga aiguë ouverte", "Conga grave", "Timbale aiguë", "Timbale grave",
        "Agogo aigu", "Agogo grave", "Cabasa", "Maracas", "Sifflet court", "Sifflet long", "Guiro court",
        "Guiro long", "Claves", "Wood-block aigu", "Wood-block grave", "Cuíca étouffée", "Cuíca ouverte",
        "Triangle étouffé", "Triangle ouvert", "Shaker", "Grelots", "Arbre à cloches", "Castagnettes",
        "Surdo étouffé", "Surdo ouvert",
    ];

    /// <summary>Le nom de la percussion d'une touche, ou null hors de la batterie.</summary>
    public static string? Name(int pitch) => pitch is >= First and <= Last ? Names[pitch - First] : null;
}
