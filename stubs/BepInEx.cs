/*
 * Stand-in for the BepInEx plugin loader (BepInEx, BepInEx.Configuration), which can't be had
 * here. A plugin's Config is the file BepInEx/config/<GUID>.cfg under the working folder, in the
 * loader's plain format: [Section] headers, # comments and Key = value lines. Bind reads an entry
 * from it (enums by name, numbers in the invariant culture), falls back to the default, keeps the
 * value within its range, and writes the file back when the entry was missing, so a user finds
 * every setting there to edit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin : Attribute
  {
    public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;

    public string GUID { get; }
  }

  public abstract class BaseUnityPlugin : MonoBehaviour
  {
    protected BaseUnityPlugin() =>
      Config = new ConfigFile(Path.Combine("BepInEx", "config", GetType().GetCustomAttribute<BepInPlugin>()!.GUID + ".cfg"));

    public ConfigFile Config { get; }
  }
}

namespace BepInEx.Configuration
{
  public class ConfigFile
  {
    private readonly string _path;
    // The values as the file has them, by section and key.
    private readonly Dictionary<(string, string), string> _values = new();
    private readonly List<(string Section, string Key, string Description, object Value)> _bound = new();

    public ConfigFile(string path)
    {
      _path = path;
      if (!File.Exists(path)) return;

      var section = "";
      foreach (var line in File.ReadLines(path).Select(l => l.Trim()))
        if (line.StartsWith('[') && line.EndsWith(']'))
          section = line[1..^1];
        else if (!line.StartsWith('#') && line.IndexOf('=') is var eq and > 0)
          _values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
      Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
      var value = defaultValue;
      var found = _values.TryGetValue((section, key), out var text);
      try
      {
        if (found)
          value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
      }
      catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
      {
        // A value that doesn't read as its type leaves the default in place.
      }

      if (configDescription.AcceptableValues != null) value = (T)configDescription.AcceptableValues.Clamp(value);

      _bound.Add((section, key, configDescription.Description, value));
      if (!found) Save();

      return new ConfigEntry<T>(value);
    }

    // Every bound entry with its description, then the file's other entries as they were.
    private void Save()
    {
      var entries = _bound.Concat(_values.Where(v => !_bound.Any(b => (b.Section, b.Key) == v.Key))
        .Select(v => (Section: v.Key.Item1, Key: v.Key.Item2, Description: (string)null, Value: (object)v.Value)));
      var text = new StringBuilder();
      foreach (var section in entries.GroupBy(e => e.Section))
      {
        text.Append('[').Append(section.Key).Append("]\n");
        foreach (var (_, key, description, value) in section)
        {
          if (description != null) text.Append("\n## ").Append(description).Append('\n');

          text.Append(key).Append(" = ").Append(Convert.ToString(value, CultureInfo.InvariantCulture)).Append('\n');
        }

        text.Append('\n');
      }

      Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
      File.WriteAllText(_path, text.ToString());
    }
  }

  public sealed class ConfigEntry<T>
  {
    internal ConfigEntry(T value) => Value = value;

    public T Value { get; }
  }

  public class ConfigDescription
  {
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
      Description = description;
      AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
  }

  public abstract class AcceptableValueBase
  {
    public abstract object Clamp(object value);
  }

  public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
  {
    public AcceptableValueRange(T minValue, T maxValue)
    {
      MinValue = minValue;
      MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value) =>
      MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
  }
}
