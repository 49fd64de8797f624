using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using UltimateAscent.Compat;
using UltimateAscent.Core;

namespace UltimateAscent.Features
{
    /// <summary>
    /// Levels from True Final Ascent's Builder: each .map file in any "BuilderMaps"
    /// folder under the plugins whose name starts with a number and an underscore
    /// becomes a map, one per number, with the letters of its triggers as its code.
    /// They are offered only when True Final Ascent can load them.
    /// </summary>
    static internal class BuilderMaps
    {
        /// <summary>
        /// Searched at any depth under the plugins folder.
        /// </summary>
        const string FolderName = "BuilderMaps";
        /// <summary>
        /// The first line must match exactly, apart from a trailing carriage return.
        /// </summary>
        const string Magic = "TFAMap 1";

        static List<Map> found;

        /// <summary>
        /// Listed on first use only; later changes to the files are not seen.
        /// </summary>
        internal static List<Map> All => found ?? (found = Find());

        // Needs TFA itself; without it, they are neither offered nor counted
        internal static bool Offered => All.Count > 0 && TfaMaps.Ready && !RunSettings.IsCustomRun;

        // How many maps are offered
        internal static int Count => Offered ? All.Count : 0;

        /// <summary>
        /// For example "Builder: MAP 7".
        /// </summary>
        internal static string Name(Map map)
            => "Builder: " + (LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.Russian ? "КАРТА " : "MAP ") + map.Number;

        // -- The files --------------------------------------------------------

        internal sealed class Map
        {
            internal int Number;
            internal string Path;
            internal string Code = "";
        }

        static List<Map> Find()
        {
            List<Map> result = new List<Map>();
            try
            {
                if (!Directory.Exists(Paths.PluginPath))
                    return result;
                foreach (string folder in Directory.GetDirectories(Paths.PluginPath, FolderName, SearchOption.AllDirectories))
                    foreach (string file in Directory.GetFiles(folder, "*.map"))
                    {
                        // For example, "12_cliffs.map" gives 12 and "cliffs.map" is skipped;
                        // "007_x.map" gives 7.
                        Match number = Regex.Match(Path.GetFileName(file), @"^(\d+)_");
                        if (!number.Success)
                            continue;
                        string code = CodeOf(file, out bool isMap);
                        // A number too large for int throws in int.Parse, and the catch below then
                        // ends the listing with the maps found so far.
                        if (isMap)
                            result.Add(new Map { Number = int.Parse(number.Groups[1].Value), Path = file, Code = code });
                    }
            } catch (Exception ex)
            {
                // Maps found before the failure are kept.
                Plugin.Log.LogWarning("Builder maps: the maps could not be listed (" + ex.Message + ").");
            }
            // Only the first map found for each number is kept, ordered by number.
            result = result.GroupBy(m => m.Number).Select(g => g.First()).OrderBy(m => m.Number).ToList();
            if (result.Count > 0)
                Plugin.Log.LogInfo("Builder maps: " + result.Count + " found"
                    + (TfaMaps.Ready ? "." : " (True Final Ascent is needed to play them)."));
            return result;
        }

        // The letters of a map's triggers, read from the start of the file; isMap tells
        // whether the file begins like a map at all
        static string CodeOf(string file, out bool isMap)
        {
            isMap = false;
            // Only the start of the file is read
            byte[] head = new byte[8192];
            // Only the first 8192 bytes are read, so a key= line beyond them leaves the code
            // empty.
            int read;
            using (FileStream stream = File.OpenRead(file))
                read = stream.Read(head, 0, head.Length);
            string[] lines = Encoding.UTF8.GetString(head, 0, read).Split('\n');
            // At least two lines are needed.
            if (lines.Length < 2 || lines[0].TrimEnd('\r') != Magic)
                return "";
            isMap = true;

            string level = lines.FirstOrDefault(l => l.StartsWith("key=", StringComparison.Ordinal));
            // After "key=", the second tab-separated field holds "|"-separated parts, and the
            // triggers are the part that starts with "ch=".
            string[] markers = level != null ? level.Substring(4).Split('\t') : new string[0];
            string triggers = markers.Length > 1
                ? markers[1].Split('|').FirstOrDefault(p => p.StartsWith("ch=", StringComparison.Ordinal))
                : null;
            if (triggers == null)
                return "";
            StringBuilder code = new StringBuilder();
            // Each comma-separated entry counts by its first letter, with C shown as V and G as S;
            // other letters and empty entries are dropped. "S1,C2,X3,G4" gives "SVS".
            foreach (string data in triggers.Substring(3).Split(','))
                switch (data.Length > 0 ? data[0] : ' ')
                {
                    case 'S': code.Append('S'); break;
                    case 'T': code.Append('T'); break;
                    case 'R': code.Append('R'); break;
                    case 'A': code.Append('A'); break;
                    case 'M': code.Append('M'); break;
                    case 'C': code.Append('V'); break;
                    case 'G': code.Append('S'); break;
                }
            return code.ToString();
        }
    }
}
