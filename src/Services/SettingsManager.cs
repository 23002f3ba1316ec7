/*
 * Reads and writes the app settings as JSON in a roaming app-data folder. Loads fall back from
 * config.json to the legacy settings.json and then to defaults. A shared lock keeps loads and
 * saves within this process from interleaving.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace zensaRix.Services;

public static class SettingsManager
{
	/// <summary>
	/// Both Load and Save take this lock, so a save cannot run while a load is reading the file in
	/// this process.
	/// </summary>
	private static readonly Lock Gate = new();
	private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

	public static string Folder => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), // C:/Users/User/AppData/Roaming
		"zensaRix"
	);
	public static string ConfigPath => Path.Combine(Folder, "config.json");
	public static string LegacySettingsPath => Path.Combine(Folder, "settings.json");

	public static AppSettings Load()
	{
		using (Gate.EnterScope())
		{
			// LoadFromPath returns null for a missing file, a read error or invalid JSON, so each
			// case falls through to the next source.
			return LoadFromPath(ConfigPath)
				?? LoadFromPath(LegacySettingsPath)
				?? new AppSettings();
		}
	}

	public static void Save(AppSettings settings)
	{
		using (Gate.EnterScope())
		{
			try
			{
				// Save writes only config.json. Once it exists, Load reads it ahead of the legacy
				// file. Any failure here is silently dropped.
				Directory.CreateDirectory(Folder);
				string json = JsonSerializer.Serialize(settings, JsonOptions);
				File.WriteAllText(ConfigPath, json);
			}
			catch
			{
			}
		}
	}

	private static AppSettings? LoadFromPath(string path)
	{
		try
		{
			if (!File.Exists(path))
				return null;
			string content = File.ReadAllText(path);
			return JsonSerializer.Deserialize<AppSettings>(content);
		}
		catch
		{
			return null;
		}
	}
}
