namespace BoucleEnScene.Core.Control;

// Les contrôleurs : livrés à côté de l'exécutable, ceux de l'utilisateur
// là où sa configuration tient. Un fichier de même nom côté
// utilisateur remplace le livré.
public static class ControllerLibrary
{
	public const string BackupFolder = "sauvegarde";

	public static string BuiltInDirectory => Path.Combine(AppContext.BaseDirectory, "Controllers");
	public static string UserDirectory => Path.Combine(AppInfo.DataDirectory, "controllers");

	// les deux dossiers, l'utilisateur par-dessus le livré — la clé est le nom de fichier, casse ignorée
	public static List<CompiledController> LoadAll(string? builtInDirectory = null, string? userDirectory = null)
	{
		var controllers = new Dictionary<string, CompiledController>(StringComparer.OrdinalIgnoreCase);
		// Built-in files are loaded first and user files second. A user file with the same name
		// therefore replaces the built-in entry in the dictionary.
		foreach (var (directory, builtIn) in new[] { (builtInDirectory ?? BuiltInDirectory, true), (userDirectory ?? UserDirectory, false) })
			if (Directory.Exists(directory))
				foreach (var file in Directory.EnumerateFiles(directory, "*.json").Order())
					controllers[Path.GetFileName(file)] = CompiledController.Load(file, builtIn);
		// False sorts before true, so user controllers come first and built-in ones after them,
		// each group ordered by name.
		return controllers.Values.OrderBy(c => c.BuiltIn).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
	}

	// le fichier modifiable d'un contrôleur : pour un livré, sa copie dans le
	// dossier utilisateur — écrire dans le dossier livré serait jeté par la prochaine mise à jour
	public static string EditableFile(CompiledController controller, string? userDirectory = null)
	{
		var file = controller.FilePath ?? throw new InvalidOperationException($"« {controller.Name} » n'a pas de fichier.");
		if (!controller.BuiltIn) return file;
		// The default user directory goes through EnsureUserDirectory so the example and guides
		// are seeded. A custom directory is only created.
		if (userDirectory is null) EnsureUserDirectory(); else Directory.CreateDirectory(userDirectory);
		var copy = Path.Combine(userDirectory ?? UserDirectory, Path.GetFileName(file));
		// An existing copy is never overwritten, so earlier user edits survive and the built-in
		// version is not copied again.
		if (!File.Exists(copy)) File.Copy(file, copy);
		return copy;
	}

	// le preset livré de même nom de fichier qu'un contrôleur de l'utilisateur éclipse
	public static CompiledController? ReplacedPreset(CompiledController controller, string? builtInDirectory = null)
	{
		if (controller.BuiltIn || controller.FilePath is not { } file) return null;
		var preset = Path.Combine(builtInDirectory ?? BuiltInDirectory, Path.GetFileName(file));
		return File.Exists(preset) ? CompiledController.Load(preset, builtIn: true) : null;
	}

	// le remplacement remisé dans le dossier de sauvegarde et le preset rendu
	public static string RestorePreset(CompiledController controller, string? builtInDirectory = null)
	{
		// Throws when no built-in file shares the name, so a user-only controller is never moved
		// aside.
		_ = ReplacedPreset(controller, builtInDirectory) ?? throw new InvalidOperationException($"« {controller.Name} » ne remplace aucun preset.");
		var folder = Path.Combine(Path.GetDirectoryName(controller.FilePath!)!, BackupFolder);
		Directory.CreateDirectory(folder);
		var stem = $"{Path.GetFileNameWithoutExtension(controller.FilePath!)}-{DateTime.Now:yyyy-MM-dd}";
		var target = Path.Combine(folder, stem + ".json");
		var copy = 2;
		while (File.Exists(target)) target = Path.Combine(folder, $"{stem}-{copy++}.json");
		// Moving the file away leaves no user file, so the next LoadAll falls back to the built-in
		// preset.
		File.Move(controller.FilePath!, target);
		return target;
	}

	// le dossier utilisateur, assorti d'un exemple et des guides — recopiés quand
	// ceux de l'application sont plus neufs
	public static void EnsureUserDirectory()
	{
		Directory.CreateDirectory(UserDirectory);
		var example = Path.Combine(UserDirectory, "exemple-mon-controleur.json");
		var model = Path.Combine(BuiltInDirectory, "_modele.json.txt");
		// The example is copied only once. Later edits or a deletion by the user are not undone.
		if (!File.Exists(example) && File.Exists(model)) File.Copy(model, example);
		foreach (var guide in new[] { "LISEZMOI.md", "GUIDE-IA.md" })
		{
			var destination = Path.Combine(UserDirectory, guide);
			var source = Path.Combine(BuiltInDirectory, guide);
			// A guide is refreshed only when the shipped copy is newer, so a user's changes to a
			// guide are overwritten once the application ships a newer one.
			if (File.Exists(source) && (!File.Exists(destination)
				|| File.GetLastWriteTimeUtc(source) > File.GetLastWriteTimeUtc(destination)))
				File.Copy(source, destination, overwrite: true);
		}
	}
}
