using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenrefen.Agent.Core.Services.Plugins;

/// <summary>Where plugin settings are kept, and the rules for a value someone types at a prompt.</summary>
/// <remarks>
/// Plugin settings live in the user settings file under <c>pluginConfigs</c>, keyed by plugin id.
/// A plugin option's value goes at <c>pluginConfigs.&lt;id&gt;.options.&lt;key&gt;</c>, and for a plugin's
/// own MCP server under <c>pluginConfigs.&lt;id&gt;.mcpServers.&lt;server&gt;.options.&lt;key&gt;</c>.
/// A <c>sensitive</c> option is not saved there but kept in a sealed file of its own.
/// </remarks>
public static class PluginConfigStore
{
	private static string SecretsFile => Path.Combine(PluginStore.Root, "secrets.dat");

	/// <summary>What a plugin's settings are worth here: the saved value of each option it declares, its
	/// default where nothing was saved, and the sealed value of each sensitive option when secrets are asked for.</summary>
	public static Dictionary<string, JsonNode?> Values(
		string pluginId, IReadOnlyList<PluginManifest.UserConfigOption> options,
		string? server = null, bool includeSensitive = true)
	{
		var values = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
		if (options.Count == 0) return values;

		var saved = SavedOptions(pluginId, server);
		// The secrets file is decrypted only when secrets are asked for and at least one option is
		// sensitive. Its entry is found under SecretKey, so each server of a plugin has its own
		// set.
		var secret = includeSensitive && options.Any(o => o.Sensitive) && Secrets().TryGetValue(SecretKey(pluginId, server), out var s)
			? s : new Dictionary<string, string>();

		foreach (var option in options)
		{
			// A sensitive option is read only from the secrets file, never from the settings file.
			// When neither file has a value, the declared default is used. Parsing the default's
			// raw text gives every call its own node.
			if (option.Sensitive && secret.TryGetValue(option.Key, out var secretValue))
				values[option.Key] = JsonValue.Create(secretValue);
			else if (!option.Sensitive && saved?[option.Key] is { } value)
				values[option.Key] = value.DeepClone();
			else if (option.Default is { } d)
				values[option.Key] = JsonNode.Parse(d.GetRawText());
		}
		return values;
	}

	/// <summary>The required options a plugin declares that have no value, saved or default.</summary>
	public static IReadOnlyList<PluginManifest.UserConfigOption> Missing(
		string pluginId, IReadOnlyList<PluginManifest.UserConfigOption> options, string? server = null)
	{
		var values = Values(pluginId, options, server);
		// Secrets are included, so a required sensitive option counts as set only if the secrets
		// file holds it. An empty string or an empty list counts as missing.
		return options.Where(o => o.Required && (!values.TryGetValue(o.Key, out var v) || AsText(v).Length == 0)).ToList();
	}

	public static void Save(
		string pluginId, IReadOnlyList<PluginManifest.UserConfigOption> options,
		IReadOnlyDictionary<string, JsonNode?> values, string? server = null)
	{
		var settings = ReadSettings()
			?? (File.Exists(HookSet.UserSettingsFile) ? throw new IOException("The user settings file could not be read.") : new JsonObject());
		var configs = settings["pluginConfigs"] as JsonObject ?? new JsonObject();
		var plugin = configs[pluginId] as JsonObject ?? new JsonObject();
		var pluginServers = server is null ? null : plugin["mcpServers"] as JsonObject ?? new JsonObject();
		var owner = server is null ? plugin : pluginServers![server] as JsonObject ?? new JsonObject();
		var stored = owner["options"] as JsonObject ?? new JsonObject();

		var secrets = Secrets();
		var secret = secrets.TryGetValue(SecretKey(pluginId, server), out var fromFile) ? fromFile : new Dictionary<string, string>();
		foreach (var option in options)
		{
			// An option left out of values keeps its saved value. A null value removes it.
			if (!values.TryGetValue(option.Key, out var value)) continue;
			if (option.Sensitive)
			{
				if (value is null) secret.Remove(option.Key);
				else secret[option.Key] = AsText(value);
				// A sensitive value is also dropped from the settings file, so it is never kept
				// there in plain text.
				stored.Remove(option.Key);
			}
			else if (value is null) stored.Remove(option.Key);
			else stored[option.Key] = value.DeepClone();
		}
		// Any level created above as a new object is attached here, from the inside out, before
		// the file is written.
		owner["options"] = stored;
		if (server is not null)
		{
			pluginServers![server] = owner;
			plugin["mcpServers"] = pluginServers;
		}
		configs[pluginId] = plugin;
		settings["pluginConfigs"] = configs;
		WriteSettings(settings);

		// An emptied entry is still put back, and WriteSecrets leaves out empty entries.
		secrets[SecretKey(pluginId, server)] = secret;
		WriteSecrets(secrets);
	}

	/// <summary>
	/// A server's secrets are keyed "plugin#server". Forget relies on this form.
	/// </summary>
	private static string SecretKey(string pluginId, string? server)
		=> server is null ? pluginId : $"{pluginId}#{server}";

	/// <summary>Put a plugin's settings back to what they were before anyone set them.</summary>
	public static void Forget(string pluginId)
	{
		var settings = ReadSettings();
		if (settings?["pluginConfigs"] is JsonObject configs && configs.Remove(pluginId))
			WriteSettings(settings);

		var secrets = Secrets();
		// The prefix includes '#', so forgetting "a" leaves "ab" alone.
		var dropped = secrets.Keys.Where(k => k == pluginId || k.StartsWith(pluginId + "#", StringComparison.Ordinal)).ToList();
		foreach (var key in dropped) secrets.Remove(key);
		if (dropped.Count > 0) WriteSecrets(secrets);
	}

	/// <summary>Turn what a person typed at a prompt into the JSON the settings file holds, or say why it won't do.</summary>
	public static (JsonNode? Value, string? BadNews) Parse(PluginManifest.UserConfigOption option, string text)
	{
		var trimmed = (text ?? "").Trim();
		// A blank optional answer gives (null, null), which Save treats as removing the value.
		if (trimmed.Length == 0) return option.Required ? (null, $"{option.Title} is required") : (null, null);
		switch (option.Type)
		{
			case "number":
				// Invariant culture, so "1.5" parses and "1,5" doesn't. Min and Max are inclusive.
				if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
					return (null, $"{option.Title} needs a number");
				if (option.Min is { } min && number < min) return (null, $"{option.Title} is at least {min.ToString(CultureInfo.InvariantCulture)}");
				if (option.Max is { } max && number > max) return (null, $"{option.Title} is at most {max.ToString(CultureInfo.InvariantCulture)}");
				return (JsonValue.Create(number), null);

			case "boolean":
				return trimmed.ToLowerInvariant() switch
				{
					"true" or "yes" or "on" or "1" or "y" => (JsonValue.Create(true), null),
					"false" or "no" or "off" or "0" or "n" => (JsonValue.Create(false), null),
					_ => (null, $"{option.Title} is yes or no"),
				};

			// The failing path checks must come before the case that accepts the path. The error
			// shows the text as typed, but the expanded path is what gets checked.
			case "directory" when !Directory.Exists(Expand(trimmed)): return (null, $"{option.Title}: {trimmed} isn't a folder");
			case "file" when !File.Exists(Expand(trimmed)): return (null, $"{option.Title}: {trimmed} isn't a file");
			// The path is stored in full, so "~/src" becomes the absolute path under the user
			// profile.
			case "directory" or "file": return (JsonValue.Create(Path.GetFullPath(Expand(trimmed))), null);
		}

		// Types other than the four above end up here. With Multiple, "a, ,b" becomes ["a","b"].
		if (option.Multiple) return (new JsonArray(trimmed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(s => (JsonNode?)JsonValue.Create(s)).ToArray()), null);
		if (option.Options is { } choices && !choices.Contains(trimmed)) return (null, $"{option.Title} is one of {string.Join(", ", choices)}");
		return (JsonValue.Create(trimmed), null);
	}

	/// <summary>A setting as plain text; a list is joined with commas.</summary>
	public static string AsText(JsonNode? value) => value switch
	{
		null => "",
		JsonArray array => string.Join(",", array.Select(AsText)),
		JsonValue raw => raw.TryGetValue<string>(out var s) ? s
			: raw.TryGetValue<bool>(out var b) ? (b ? "true" : "false")
			: raw.TryGetValue<double>(out var d) ? d.ToString(CultureInfo.InvariantCulture)
			: value.ToJsonString(),
		_ => value.ToJsonString(),
	};

	/// <summary>
	/// Only "~/" and "~\" are expanded. A bare "~" is kept as typed.
	/// </summary>
	private static string Expand(string path) =>
		path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith("~\\", StringComparison.Ordinal)
			? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[2..])
			: path;

	private static JsonObject? SavedOptions(string pluginId, string? server)
		=> (server is null
			? ReadSettings()?["pluginConfigs"]?[pluginId]?["options"]
			: ReadSettings()?["pluginConfigs"]?[pluginId]?["mcpServers"]?[server]?["options"])
		as JsonObject;

	private static JsonObject? ReadSettings()
	{
		try
		{
			var path = HookSet.UserSettingsFile;
			if (!File.Exists(path)) return null;
			return JsonNode.Parse(File.ReadAllText(path), null,
				new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject;
		}
		catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
		{
			// Treat an unreadable file like no file.
			return null;
		}
	}

	/// <summary>Writes the whole settings file back through a temporary file; keys other than
	/// <c>pluginConfigs</c> are written through untouched.</summary>
	private static void WriteSettings(JsonObject settings)
	{
		var path = HookSet.UserSettingsFile;
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// Writing to a temporary file and then moving it means readers see either the old file or
		// the complete new one.
		var temp = path + ".tmp";
		File.WriteAllText(temp, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
		File.Move(temp, path, overwrite: true);
	}

	private static Dictionary<string, Dictionary<string, string>> Secrets()
	{
		try
		{
			if (!File.Exists(SecretsFile)) return new();
			var data = DataProtection.Unprotect(File.ReadAllBytes(SecretsFile));
			var root = JsonNode.Parse(Encoding.UTF8.GetString(data)) as JsonObject;
			var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
			if (root is null) return result;
			foreach (var (plugin, node) in root)
			{
				if (node is not JsonObject values) continue;
				// A value that isn't a string throws, and the catch below then treats the whole
				// file as empty.
				result[plugin] = values.Where(p => p.Value is JsonValue).ToDictionary(p => p.Key, p => p.Value!.GetValue<string>(), StringComparer.Ordinal);
			}
			return result;
		}
		catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or CryptographicException or InvalidOperationException or FormatException)
		{
			// An unreadable or undecryptable file is treated as empty; the next save rewrites it.
			return new();
		}
	}

	/// <summary>One file, sealed at rest, so sensitive options aren't a plaintext JSON file.</summary>
	private static void WriteSecrets(Dictionary<string, Dictionary<string, string>> secrets)
	{
		var root = new JsonObject();
		foreach (var (plugin, values) in secrets.Where(s => s.Value.Count > 0))
			root[plugin] = new JsonObject(values.Select(v => KeyValuePair.Create(v.Key, (JsonNode?)JsonValue.Create(v.Value))));

		Directory.CreateDirectory(PluginStore.Root);
		// When no secrets remain, the file is deleted instead of being written sealed and empty.
		if (root.Count == 0)
		{
			if (File.Exists(SecretsFile)) File.Delete(SecretsFile);
			return;
		}
		File.WriteAllBytes(SecretsFile, DataProtection.Protect(Encoding.UTF8.GetBytes(root.ToJsonString())));
		DataProtection.TrySetOwnerOnlyPermissions(SecretsFile);
	}
}
