/*
 * Converts selected distance settings in a BepInEx config file by multiplying them by a scale, and
 * does so at most once per config file. UpgradeText is the pure text pass: it walks the file line
 * by line, tracks the current section, rewrites only the values whose section and key the caller's
 * predicate accepts, and puts a marker line at the top. Upgrade adds the file handling: it skips
 * the work when a record file exists next to the config, replaces the config through a temporary
 * file while keeping a timestamped backup, then writes the record and reloads the ConfigFile.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;

namespace PeakGameMeters
{
    /// <summary>Pure text conversion used by the startup migration.</summary>
    internal static class GameMeterMigration
    {
        internal const string Marker = "# PEAK game-metre migration v1 completed";

        internal static string UpgradeText(string text, float scale, Func<string, string, bool> matches)
        {
            // If the marker is already present, the text is returned unchanged, so Upgrade sees no
            // difference and writes nothing.
            if (text.Contains(Marker))
            {
                return text;
            }
            if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0f)
            {
                throw new InvalidOperationException("Invalid PEAK unitsToMeters.");
            }

            string section = string.Empty;
            // The first line ending found in the text is reused for the marker line, so the file
            // keeps its existing line-ending style.
            string lineEnding = Regex.Match(text, @"\r\n|\n|\r").Value;
            if (lineEnding.Length == 0)
            {
                lineEnding = Environment.NewLine;
            }
            StringBuilder output = new StringBuilder(Marker + lineEnding);
            // Each match is one line together with its terminator. The $ alternative can produce
            // an empty match at the end of the text, and that match is skipped.
            foreach (Match lineMatch in Regex.Matches(text, @"[^\r\n]*(?:\r\n|\n|\r|$)"))
            {
                if (lineMatch.Length == 0)
                {
                    continue;
                }
                string line = lineMatch.Value;
                string trimmed = line.Trim();
                if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
                {
                    section = trimmed.Substring(1, trimmed.Length - 2).Trim();
                }

                int assignment = line.IndexOf('=');
                if (assignment >= 0 &&
                    !trimmed.StartsWith("#", StringComparison.Ordinal) &&
                    !trimmed.StartsWith(";", StringComparison.Ordinal) &&
                    matches(section, line.Substring(0, assignment).Trim()))
                {
                    // Any unparsable or non-finite value throws before anything is written, so the
                    // file is never left partly converted. Example: with a scale of 2, the line
                    // "Key = 20" becomes "Key = 40".
                    if (!float.TryParse(line.Substring(assignment + 1).Trim(), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out float legacyMeters) ||
                        float.IsNaN(legacyMeters) || float.IsInfinity(legacyMeters))
                    {
                        throw new FormatException("Invalid legacy distance in section " + section + "; migration aborted.");
                    }
                    float unityValue = legacyMeters * scale;
                    if (float.IsNaN(unityValue) || float.IsInfinity(unityValue))
                    {
                        throw new FormatException("Legacy distance overflow; migration aborted.");
                    }
                    string ending = Regex.Match(line, @"(?:\r\n|\n|\r)$").Value;
                    // The key, any leading whitespace and the '=' are kept, the spacing after '='
                    // becomes a single space, and the value is written in round-trip "R" format
                    // with the original line ending.
                    line = line.Substring(0, assignment + 1) + " " +
                        unityValue.ToString("R", CultureInfo.InvariantCulture) + ending;
                }
                output.Append(line);
            }

            return output.ToString();
        }

        /// <summary>Rewrites the config file once (keeping a backup), records completion, then reloads the ConfigFile.</summary>
        internal static void Upgrade(ConfigFile config, float scale, Func<string, string, bool> matches)
        {
            string path = config.ConfigFilePath;
            string record = path + ".game-meters-v1";
            if (File.Exists(record))
            {
                // A record whose trimmed contents differ from the marker causes an IOException,
                // which is not caught here.
                if (File.ReadAllText(record).Trim() != Marker)
                {
                    throw new IOException("Invalid game-metre migration record: " + record);
                }
                return;
            }

            bool previousSaveOnConfigSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                if (File.Exists(path))
                {
                    string original = File.ReadAllText(path);
                    string upgraded = UpgradeText(original, scale, matches);
                    // Because the marker is always prepended, any file without it differs from the
                    // upgraded text, so the file is rewritten even when no key matched.
                    if (upgraded != original)
                    {
                        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        string backup = path + ".unity-units-" +
                            DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff", CultureInfo.InvariantCulture) + ".bak";
                        try
                        {
                            File.WriteAllText(temporary, upgraded, new UTF8Encoding(false));
                            // File.Replace moves the temporary file into place and keeps the
                            // previous contents under the backup name.
                            File.Replace(temporary, path, backup);
                        }
                        finally
                        {
                            // After a successful Replace, the temporary file no longer exists.
                            // This cleanup removes it only when writing or replacing failed.
                            if (File.Exists(temporary))
                            {
                                File.Delete(temporary);
                            }
                        }
                    }
                }

                // The record is also created when no config file exists yet. As a result, a file
                // created later with the scaled defaults is never converted.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string markerPath = record + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(markerPath, Marker, new UTF8Encoding(false));
                    // The marker is written to a temporary name and then moved, so the record
                    // never appears partly written.
                    File.Move(markerPath, record);
                }
                finally
                {
                    if (File.Exists(markerPath))
                    {
                        File.Delete(markerPath);
                    }
                }
                if (File.Exists(path))
                {
                    // Reloading makes the ConfigFile's in-memory values match the file that was
                    // just rewritten.
                    config.Reload();
                }
            }
            finally
            {
                config.SaveOnConfigSet = previousSaveOnConfigSet;
            }
        }
    }
}
