using System;
using System.Collections.Generic;
using System.IO;

namespace VisiQuickWebLink
{
    /// <summary>
    /// Reads and writes one section of an INI file. Writing updates the section in place, so that
    /// one file can serve several machines and programs: other sections, comments and keys that
    /// the caller does not pass are kept as they were.
    /// </summary>
    public static class IniFile
    {
        /// <summary>
        /// An absent file or section gives an empty dictionary, so callers fall back to their
        /// defaults. It parses as the bridge parses vqdde32.ini: ';' and '#' start comments.
        /// </summary>
        public static Dictionary<string, string> Read(string path, string section)
        {
            if (String.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            return VisiQuickBridge.GetSection(VisiQuickBridge.ParseIniSections(File.ReadAllLines(path)), section);
        }

        public static string Get(Dictionary<string, string> values, string key, string fallback)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : fallback;
        }

        /// <summary>
        /// Keys that the section already holds are replaced on their own line; new keys go after
        /// the section's last entry, and a missing section is appended to the file.
        /// </summary>
        public static void Write(string path, string section, Dictionary<string, string> values)
        {
            List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
            Dictionary<string, bool> written = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            int start = -1;
            int insertAt = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                string header = SectionName(line);
                if (header != null)
                {
                    if (start >= 0)
                    {
                        break;
                    }
                    if (String.Equals(header, section, StringComparison.OrdinalIgnoreCase))
                    {
                        start = i;
                        insertAt = i + 1;
                    }
                    continue;
                }
                if (start < 0 || String.IsNullOrEmpty(line))
                {
                    continue;
                }
                insertAt = i + 1;
                int equals = line.IndexOf('=');
                if (equals > 0 && !line.StartsWith(";") && !line.StartsWith("#"))
                {
                    string key = line.Substring(0, equals).Trim();
                    if (values.ContainsKey(key))
                    {
                        lines[i] = key + "=" + values[key];
                        written[key] = true;
                    }
                }
            }

            if (start < 0)
            {
                if (lines.Count > 0 && !String.IsNullOrEmpty(lines[lines.Count - 1].Trim()))
                {
                    lines.Add("");
                }
                lines.Add("[" + section + "]");
                insertAt = lines.Count;
            }
            List<string> added = new List<string>();
            foreach (KeyValuePair<string, string> pair in values)
            {
                if (!written.ContainsKey(pair.Key))
                {
                    added.Add(pair.Key + "=" + pair.Value);
                }
            }
            lines.InsertRange(insertAt, added);
            File.WriteAllLines(path, lines.ToArray());
        }

        /// <summary>
        /// The name inside "[...]", or null when the line is no section header.
        /// </summary>
        private static string SectionName(string line)
        {
            if (line.StartsWith("[") && line.EndsWith("]") && line.Length > 2)
            {
                return line.Substring(1, line.Length - 2).Trim();
            }
            return null;
        }
    }
}
