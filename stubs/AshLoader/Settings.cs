// Stand-in for the RenriMex Mod Loader (AshLoader): its settings window, kept in $ASHLOADER_HOME/settings.txt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AshLoader;

public static partial class Loader
{
    private sealed class Setting
    {
        public string Key, Label;
        public double Min, Max, Value;
        public bool Whole, Toggle;
        public Action Changed;
        public Action<string> Log;
    }

    private static readonly List<Setting> Settings = new();
    private static Dictionary<string, string> stored;

    /// <summary>The settings window: one line per setting, "key = value  (label)".</summary>
    public static IEnumerable<string> SettingsLines() => Settings.Select(Line).ToList();

    /// <summary>Sets a value from the window, keeps it in the settings file and runs the setting's callback.</summary>
    public static string Set(string key, string value)
    {
        var s = Settings.FirstOrDefault(x => x.Key == key);
        if (s == null) return $"no setting '{key}'";
        if (!TryParse(s, value, out double v)) return $"{key}: '{value}' is not {(s.Toggle ? "true or false" : "a number")}";
        s.Value = v;
        Stored()[key] = Text(s);
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
        File.WriteAllLines(SettingsFile, stored.Select(kv => kv.Key + "=" + kv.Value));
        try { s.Changed?.Invoke(); }
        catch (Exception e) { s.Log($"setting {key}: its change failed: {e}"); }
        return Line(s);
    }

    private static string SettingsFile => Path.Combine(
        Environment.GetEnvironmentVariable("ASHLOADER_HOME") is { Length: > 0 } home ? home : Path.Combine(Path.GetTempPath(), "ashloader"),
        "settings.txt");

    /// <summary>A stored value wins over the default; a key registered again keeps its current value.</summary>
    private static Setting AddSetting(Setting s, double def)
    {
        var old = Settings.FirstOrDefault(x => x.Key == s.Key);
        s.Value = old != null ? old.Value : Stored().TryGetValue(s.Key, out string text) && TryParse(s, text, out double v) ? v : def;
        if (old != null) Settings[Settings.IndexOf(old)] = s;
        else Settings.Add(s);
        return s;
    }

    private static Dictionary<string, string> Stored()
    {
        if (stored != null) return stored;
        stored = new Dictionary<string, string>();
        if (!File.Exists(SettingsFile)) return stored;
        foreach (string line in File.ReadAllLines(SettingsFile))
        {
            int eq = line.IndexOf('=');
            if (eq > 0) stored[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        return stored;
    }

    private static bool TryParse(Setting s, string text, out double v)
    {
        text = (text ?? "").Trim().ToLowerInvariant();
        if (s.Toggle)
        {
            v = text is "true" or "on" or "1" or "yes" ? 1 : 0;
            return v == 1 || text is "false" or "off" or "0" or "no";
        }
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v) || double.IsNaN(v)) return false;
        v = Math.Max(s.Min, Math.Min(s.Max, v));
        if (s.Whole) v = Math.Round(v);
        return true;
    }

    private static string Text(Setting s) => s.Toggle ? (s.Value != 0 ? "true" : "false") : s.Value.ToString(CultureInfo.InvariantCulture);

    private static string Line(Setting s) => $"{s.Key} = {Text(s)}  ({s.Label})";
}
