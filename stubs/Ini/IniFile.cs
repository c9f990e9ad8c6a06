// Replacement for the Ini helper (Ini.IniFile, not in the project): only the members PridaTix
// uses. Plain managed INI reading and writing (no Windows profile API): sections and keys are
// matched without regard to case, keys may contain spaces, a missing key reads as "".
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ini
{
    public class IniFile
    {
        private readonly string _path;

        public IniFile(string path)
        {
            _path = path;
        }

        /// <summary>The value of key in section, or "" when the file, the section or the key is missing.</summary>
        public string IniReadValue(string section, string key)
        {
            if (!File.Exists(_path)) return "";
            string current = null;
            foreach (string raw in File.ReadAllLines(_path, Encoding.Default))
            {
                string line = raw.Trim();
                string name;
                if (IsSection(line, out name))
                {
                    current = name;
                }
                else if (current != null && Same(current, section) && Same(KeyOf(line), key))
                {
                    string value = line.Substring(line.IndexOf('=') + 1).Trim();
                    if (value.Length > 1 && value[0] == '"' && value[value.Length - 1] == '"') value = value.Substring(1, value.Length - 2);
                    return value;
                }
            }
            return "";
        }

        /// <summary>
        /// Sets key in section to value (creating the file, section or key as needed); the rest of
        /// the file stays as it was. The fourth argument is not used (callers pass "").
        /// </summary>
        public void IniWriteValue(string section, string key, string value, string unused)
        {
            List<string> lines = File.Exists(_path) ? new List<string>(File.ReadAllLines(_path, Encoding.Default)) : new List<string>();
            string entry = key + "=" + (value ?? "");
            int sectionLine = -1;
            int insertAt = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                string name;
                if (IsSection(line, out name))
                {
                    if (sectionLine >= 0) break;
                    if (Same(name, section))
                    {
                        sectionLine = i;
                        insertAt = i + 1;
                    }
                }
                else if (sectionLine >= 0)
                {
                    if (Same(KeyOf(line), key))
                    {
                        lines[i] = entry;
                        File.WriteAllLines(_path, lines, Encoding.Default);
                        return;
                    }
                    if (line.Length > 0) insertAt = i + 1;
                }
            }
            if (sectionLine >= 0)
            {
                lines.Insert(insertAt, entry);
            }
            else
            {
                if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0) lines.Add("");
                lines.Add("[" + section + "]");
                lines.Add(entry);
            }
            File.WriteAllLines(_path, lines, Encoding.Default);
        }

        private static bool IsSection(string line, out string name)
        {
            name = null;
            if (line.Length < 2 || line[0] != '[' || line.IndexOf(']') < 0) return false;
            name = line.Substring(1, line.IndexOf(']') - 1).Trim();
            return true;
        }

        private static string KeyOf(string line)
        {
            if (line.Length == 0 || line[0] == ';' || line[0] == '#') return null;
            int eq = line.IndexOf('=');
            return eq > 0 ? line.Substring(0, eq).Trim() : null;
        }

        private static bool Same(string a, string b)
        {
            return a != null && b != null && string.Equals(a, b.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
