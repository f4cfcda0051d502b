/*
 * The crosshair's saved state: whether it is shown, on which screens, and its appearance (colour,
 * size, thickness, gap, opacity in percent and shape index 0-3). Load and Save keep it in a plain
 * text file of Key=Value lines, one Monitor line per selected screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace ObleTix;

internal sealed class CrosshairSettings
{
    /// <summary>
    /// By default the crosshair is hidden and set to all screens, with an empty Monitors set.
    /// </summary>
    public bool Enabled, AllMonitors = true;
    public HashSet<string> Monitors = new();
    public Color Color = Color.Cyan;
    public int Size = 8, Thickness = 2, Gap = 2, Opacity = 100, Shape = 3;

    public static CrosshairSettings Load(string path)
    {
        CrosshairSettings settings = new();
        // The key and value are split at the first '=', so a value may itself contain '='. Lines
        // without '=' and unknown keys are skipped, and keys that are absent keep their defaults.
        // A value that fails bool.Parse or int.Parse throws, and so does a missing file.
        foreach (string line in File.ReadAllLines(path))
        {
            int split = line.IndexOf('=');
            if (split < 0) continue;
            string key = line.Substring(0, split), value = line.Substring(split + 1);
            switch (key)
            {
                case "Enabled": settings.Enabled = bool.Parse(value); break;
                case "AllMonitors": settings.AllMonitors = bool.Parse(value); break;
                // Monitors is a HashSet, so repeated Monitor lines collapse into one entry.
                case "Monitor": settings.Monitors.Add(value); break;
                // Colours are stored as eight hex digits in ARGB order; for example, opaque cyan
                // is saved as FF00FFFF and read back as the same value.
                case "Color": settings.Color = Color.FromArgb(int.Parse(value, NumberStyles.HexNumber)); break;
                case "Size": settings.Size = int.Parse(value); break;
                case "Thickness": settings.Thickness = int.Parse(value); break;
                case "Gap": settings.Gap = int.Parse(value); break;
                case "Opacity": settings.Opacity = int.Parse(value); break;
                case "Shape": settings.Shape = int.Parse(value); break;
            }
        }
        return settings;
    }

    public void Save(string path)
    {
        // The folder is created first so that writing to a new location works.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        List<string> lines = ["Enabled=" + Enabled, "AllMonitors=" + AllMonitors, "Color=" + Color.ToArgb().ToString("X8"), "Size=" + Size,
            "Thickness=" + Thickness, "Gap=" + Gap, "Opacity=" + Opacity, "Shape=" + Shape];
        // Monitor lines follow the fixed keys, and their order is whatever the HashSet enumerates.
        foreach (string monitor in Monitors) lines.Add("Monitor=" + monitor);
        File.WriteAllLines(path, lines);
    }

    public CrosshairSettings Copy()
    {
        // The copy gets its own Monitors set, so editing one set does not change the other.
        CrosshairSettings copy = new() { Enabled = Enabled, AllMonitors = AllMonitors, Monitors = new(Monitors) };
        copy.CopyAppearanceFrom(this);
        return copy;
    }

    public void CopyAppearanceFrom(CrosshairSettings other)
    {
        Color = other.Color; Size = other.Size; Thickness = other.Thickness; Gap = other.Gap; Opacity = other.Opacity; Shape = other.Shape;
    }

    /// <summary>
    /// Colours are compared by ToArgb because Color equality also compares names, so a named colour
    /// and the same value built with FromArgb would otherwise count as different.
    /// </summary>
    public bool HasSameAppearance(CrosshairSettings other) =>
        Color.ToArgb() == other.Color.ToArgb() && Size == other.Size && Thickness == other.Thickness
        && Gap == other.Gap && Opacity == other.Opacity && Shape == other.Shape;
}
