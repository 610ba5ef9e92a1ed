/*
 * Keeps plugin metadata as string name/value pairs and reads them back as bool, int, DateTime? or
 * string. Missing or unparseable values fall back to the caller's default, except in the plain
 * string read.
 */
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.MetadataRW;

public class SharedPluginMetadata : ISerializableType
{
	/// <summary>
	/// General metadata stored as name/value pairs.
	/// </summary>
	public Dictionary<string, string> Properties { get; set; } = new();

	public string SerializedName => nameof(SharedPluginMetadata);

	public bool GetProperty(string name, bool defaultValue)
	{
		// A missing key gives null, which TryParse rejects, so absent and bad values both return
		// defaultValue; "True" parses, "yes" does not.
		if (!bool.TryParse(Properties.GetValueOrDefault(name), out var valueBool))
			return defaultValue;

		return valueBool;
	}

	public string GetProperty(string name)
	{
		// Missing keys and stored nulls both come back as an empty string.
		return Properties.GetValueOrDefault(name) ?? string.Empty;
	}

	public DateTime? GetProperty(string name, DateTime? defaultValue)
	{
		// Parsing follows the current culture, so the same text can read differently under other
		// culture settings.
		if (!DateTime.TryParse(Properties.GetValueOrDefault(name), out var value))
			return defaultValue;

		return value;
	}

	public int GetProperty(string name, int defaultValue)
	{
		if (!int.TryParse(Properties.GetValueOrDefault(name), out var value))
			return defaultValue;

		return value;
	}

	/// <summary>
	/// The typed reads above, chosen by T (bool, int, DateTime? or string).
	/// </summary>
	public T GetProperty<T>(string name, T defaultValue)
	{
		if (typeof(T) == typeof(bool))
			return (T)(object)GetProperty(name, (bool)(object)defaultValue);
		if (typeof(T) == typeof(int))
			return (T)(object)GetProperty(name, (int)(object)defaultValue);
		if (typeof(T) == typeof(DateTime?) || typeof(T) == typeof(DateTime))
			return (T)(object)GetProperty(name, (DateTime?)(object)defaultValue);
		// Any other T uses the string read, and an empty or missing value returns defaultValue.
		var value = GetProperty(name);
		return string.IsNullOrEmpty(value) ? defaultValue : (T)(object)value;
	}
}
