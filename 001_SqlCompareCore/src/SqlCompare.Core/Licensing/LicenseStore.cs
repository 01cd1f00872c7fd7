/*
 * Stores the license state as indented JSON in one file, by default in the user's application data
 * folder. Load never throws and yields a fresh state, while Save creates the folder, overwrites
 * the file and leaves any exception to its caller.
 */
using System.Text.Json;

namespace SqlCompare.Core.Licensing;

/// <summary>License state on disk under %APPDATA%\SqlCompare. A missing or unreadable file loads as a fresh state.</summary>
public sealed class LicenseStore
{
	public static string DefaultPath { get; } = System.IO.Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
		"SqlCompare",
		"license.json");

	public string Path { get; }

	public LicenseStore(string? path = null)
	{
		Path = path ?? DefaultPath;
	}

	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

	public LicenseState Load()
	{
		try
		{
			// A file holding just JSON null also yields a fresh state.
			return File.Exists(Path) ? JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(Path), Json) ?? new LicenseState() : new LicenseState();
		}
		catch
		{
			return new LicenseState();
		}
	}

	public void Save(LicenseState state)
	{
		var directory = System.IO.Path.GetDirectoryName(Path);
		if (!string.IsNullOrEmpty(directory))
		{
			Directory.CreateDirectory(directory);
		}
		File.WriteAllText(Path, JsonSerializer.Serialize(state, Json));
	}
}
