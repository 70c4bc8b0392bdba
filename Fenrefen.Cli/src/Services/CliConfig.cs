/*
 * Reads and writes a flat JSON object kept in the config file at AgentPaths.ConfigFile. The
 * getters read the element AgentPaths.LoadConfig returns. When the key is missing or holds another
 * JSON kind, they give back null, the caller's default or an empty list. The setters load the
 * whole object as a mutable JsonObject, change one key and rewrite the whole file indented. Every
 * setter reads the file again before it saves, so keys it doesn't touch are carried over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Cli.Services;

public static class CliConfig
{
    private static JsonObject LoadObject()
    {
        var raw = AgentPaths.LoadConfig();
        if (raw == null)
            return [];

        try
        {
            // If the text can't be parsed, or its root isn't an object (an array, say), this gives
            // an empty object. A save after that writes an object holding only the keys set from
            // then on.
            return JsonNode.Parse(raw.Value.GetRawText()) as JsonObject ?? [];
        }
        catch
        {
            return [];
        }
    }

    private static void SaveObject(JsonObject obj)
    {
        AgentPaths.EnsureRootDir();
        File.WriteAllText(AgentPaths.ConfigFile, obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    public static string? GetString(string key)
    {
        var raw = AgentPaths.LoadConfig();
        if (raw == null)
            return null;
        // A key holding a number, a null or any other non-string reads as null, the same as a
        // missing key.
        return raw.Value.TryGetProperty(key, out var val) && val.ValueKind == JsonValueKind.String ? val.GetString() : null;
    }

    public static void SetString(string key, string value)
    {
        var obj = LoadObject();
        obj[key] = value;
        SaveObject(obj);
    }

    public static void Remove(string key)
    {
        var obj = LoadObject();
        // The file is saved only when the key was there, so removing an absent key leaves the file
        // untouched.
        if (obj.Remove(key))
            SaveObject(obj);
    }

    public static bool GetBool(string key, bool defaultValue)
    {
        var raw = AgentPaths.LoadConfig();
        // Only JSON true and false count: the string "true" or the number 1 gives back
        // defaultValue.
        if (raw == null || !raw.Value.TryGetProperty(key, out var val) || (val.ValueKind != JsonValueKind.True && val.ValueKind != JsonValueKind.False))
            return defaultValue;
        return val.GetBoolean();
    }

    public static void SetBool(string key, bool value)
    {
        var obj = LoadObject();
        obj[key] = value;
        SaveObject(obj);
    }

    public static List<string> GetStringArray(string key)
    {
        var raw = AgentPaths.LoadConfig();
        if (raw == null || !raw.Value.TryGetProperty(key, out var val) || val.ValueKind != JsonValueKind.Array)
            return [];
        // Elements that aren't strings are dropped: ["a", 1, "b"] reads as ["a", "b"].
        return val.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString()!)
            .ToList();
    }

    public static void AddToStringArray(string key, string value)
    {
        var list = GetStringArray(key);
        // Membership ignores case, so with ["Foo"] stored, adding "foo" changes nothing.
        if (list.Contains(value, StringComparer.OrdinalIgnoreCase))
            return;
        list.Add(value);
        var obj = LoadObject();
        // The array is rebuilt from the filtered list, so any non-string elements stored under the
        // key are gone after this write.
        obj[key] = new JsonArray([.. list.Select(v => (JsonNode?)JsonValue.Create(v))]);
        SaveObject(obj);
    }

    public static void RemoveFromStringArray(string key, string value)
    {
        // Every case-insensitive match is removed. The file is written even when nothing matched,
        // and an absent key is saved as an empty array.
        var list = GetStringArray(key).Where(v => !string.Equals(v, value, StringComparison.OrdinalIgnoreCase)).ToList();
        var obj = LoadObject();
        obj[key] = new JsonArray([.. list.Select(v => (JsonNode?)JsonValue.Create(v))]);
        SaveObject(obj);
    }
}
