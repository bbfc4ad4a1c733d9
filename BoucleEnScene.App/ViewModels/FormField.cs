using Avalonia.Media;

namespace BoucleEnScene.App.ViewModels;

/// <summary>Un champ du générateur de formulaires.</summary>
public sealed record FormField(string Label, string Value, string? Hint = null, IReadOnlyList<FormChoice>? Choices = null);

/// <summary>Un choix d'un champ du générateur : son nom et sa pastille de couleur.</summary>
public sealed record FormChoice(string Name, IBrush? Swatch);
