// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, its logger and its
// settings file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx {
  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin(string GUID, string Name, string Version) : Attribute {
    public string GUID = GUID, Name = Name, Version = Version;
  }

  public class BaseUnityPlugin : UnityEngine.MonoBehaviour {
    protected ManualLogSource Logger { get; }
    protected ConfigFile Config { get; }

    protected BaseUnityPlugin() {
      var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
      Logger = new ManualLogSource(info.Name);
      Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
    }
  }
}

namespace BepInEx.Logging {
  public class ManualLogSource(string name) {
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);

    void Log(string level, object data) {
      Console.WriteLine($"[{level,-7}:{name}] {data}");
    }
  }
}

namespace BepInEx.Configuration {
  public abstract class ConfigEntryBase {
    public string Section, Key, Description;
    // The value as it stands in the file.
    public abstract string Text { get; set; }
  }

  public class ConfigEntry<T> : ConfigEntryBase {
    public T Value { get; set; }

    public override string Text {
      get => Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
      set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }
  }

  public class ConfigFile {
    readonly string path;
    readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
    Dictionary<string, string> values;

    public ConfigFile(string path) {
      this.path = path;
      values = Read();
    }

    /// <summary>
    /// Binding a section and key that are already bound adds a second entry in this stub, whereas
    /// BepInEx hands back the entry already bound to them.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null) {
      var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
      if (values.TryGetValue(section + "." + key, out var text)) entry.Text = text;
      entries.Add(entry);
      Save();
      return entry;
    }

    public void Reload() {
      values = Read();
      foreach (var entry in entries)
        if (values.TryGetValue(entry.Section + "." + entry.Key, out var text)) entry.Text = text;
    }

    // "section.key" to the value's text, from the file's "[section]" and "key = value" lines.
    Dictionary<string, string> Read() {
      var read = new Dictionary<string, string>();
      if (!File.Exists(path)) return read;
      var section = "";
      foreach (var raw in File.ReadAllLines(path)) {
        var line = raw.Trim();
        if (line.StartsWith("[") && line.EndsWith("]")) {
          section = line.Substring(1, line.Length - 2);
        } else if (!line.StartsWith("#") && line.Contains('=')) {
          var parts = line.Split('=', 2);
          read[section + "." + parts[0].Trim()] = parts[1].Trim();
        }
      }
      return read;
    }

    void Save() {
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      var lines = new List<string>();
      foreach (var section in entries.GroupBy(e => e.Section)) {
        lines.Add($"[{section.Key}]");
        foreach (var entry in section) {
          lines.Add("");
          // Only the description is written above a key here, while BepInEx also writes the
          // setting's type and default value as comment lines.
          if (entry.Description != null) lines.Add("## " + entry.Description);
          lines.Add($"{entry.Key} = {entry.Text}");
        }
        lines.Add("");
      }
      File.WriteAllLines(path, lines);
    }
  }
}
