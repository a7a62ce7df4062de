/*
 * Reads and writes INI-style text as named sections of key/value pairs, and remembers the order in
 * which sections and keys were first seen so that Save writes them back in that order. Load builds
 * a new instance line by line through Set, and Get, Set and the Remove methods all use the same
 * case-insensitive dictionaries. _sections holds the values, while _sectionOrder and _keyOrder
 * record the ordering. EnsureSection and RemoveSection keep those three collections in step. A
 * file that does not exist loads as an empty instance instead of failing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PatrolSuite.Config
{
    public sealed class IniFile
    {
        /// <summary>
        /// Maps section name to key to value; both levels ignore case, so "[general]" and
        /// "[General]" share one section and "Key" and "key" share one entry.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sections in first-seen order, each stored with the spelling used when it was first
        /// created; Save iterates this list, not the dictionary.
        /// </summary>
        private readonly List<string> _sectionOrder = new List<string>();
        /// <summary>
        /// Key order per section, used only by Save; each key keeps the spelling from its first
        /// Set, because later Sets with other casing update the existing entry.
        /// </summary>
        private readonly Dictionary<string, List<string>> _keyOrder = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public static IniFile Load(string path)
        {
            IniFile ini = new IniFile();
            // A missing file gives an instance with no sections at all, not even "General".
            if (!File.Exists(path))
                return ini;

            // Key lines that come before any header land in "General"; creating it first also
            // makes it the first section Save writes, even if it stays empty.
            string currentSection = "General";
            ini.EnsureSection(currentSection);

            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Comment markers are recognised only at the start of a trimmed line, so a ";"
                // after a value stays part of that value.
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                    continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Brackets and surrounding spaces are stripped, so "[ Modules ]" becomes
                    // section "Modules".
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    ini.EnsureSection(currentSection);
                    continue;
                }

                int separator = line.IndexOf('=');
                // Skips lines with no '=' (index -1) and lines that start with '=' (index 0, an
                // empty key).
                if (separator <= 0)
                    continue;

                // Splits at the first '=' only, so "a=b=c" gives key "a" and value "b=c".
                string key = line.Substring(0, separator).Trim();
                string value = line.Substring(separator + 1).Trim();
                // A key repeated in the file keeps the later value but stays at the position where
                // it first appeared.
                ini.Set(currentSection, key, value);
            }

            return ini;
        }

        public void Save(string path)
        {
            // A path with no directory part is written to the current directory, because
            // GetDirectoryName then returns null or an empty string.
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            // The false argument overwrites any existing file instead of appending to it.
            using (StreamWriter writer = new StreamWriter(path, false))
            {
                foreach (string section in _sectionOrder)
                {
                    // Every section gets a header and a trailing blank line, including sections
                    // that have no keys.
                    writer.WriteLine("[" + section + "]");
                    List<string> keys;
                    if (_keyOrder.TryGetValue(section, out keys))
                    {
                        foreach (string key in keys)
                        {
                            writer.WriteLine(key + "=" + _sections[section][key]);
                        }
                    }
                    writer.WriteLine();
                }
            }
        }

        public bool HasSection(string section)
        {
            return _sections.ContainsKey(section);
        }

        public void RemoveSection(string section)
        {
            if (!_sections.Remove(section))
                return;
            _keyOrder.Remove(section);
            // The list is filtered with the same case-insensitive rule as the dictionary, so a
            // differently cased name still clears its order entry.
            _sectionOrder.RemoveAll(delegate(string s) { return string.Equals(s, section, StringComparison.OrdinalIgnoreCase); });
        }

        public void Remove(string section, string key)
        {
            Dictionary<string, string> values;
            if (!_sections.TryGetValue(section, out values))
                return;
            // The order list is touched only when the key was actually present.
            if (values.Remove(key))
            {
                List<string> keys;
                if (_keyOrder.TryGetValue(section, out keys))
                {
                    keys.RemoveAll(delegate(string k) { return string.Equals(k, key, StringComparison.OrdinalIgnoreCase); });
                }
            }
        }

        public string Get(string section, string key, string defaultValue)
        {
            Dictionary<string, string> values;
            if (!_sections.TryGetValue(section, out values))
                return defaultValue;

            string value;
            // An existing empty value is returned as empty; the default is used only when the
            // section or key is absent.
            return values.TryGetValue(key, out value) ? value : defaultValue;
        }

        public void Set(string section, string key, string value)
        {
            // Creates the section on demand; the ContainsKey check keeps a repeated Set from
            // adding the key to the order list twice.
            EnsureSection(section);
            if (!_sections[section].ContainsKey(key))
            {
                _keyOrder[section].Add(key);
            }
            _sections[section][key] = value;
        }

        private void EnsureSection(string section)
        {
            if (!_sections.ContainsKey(section))
            {
                _sections[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _keyOrder[section] = new List<string>();
                _sectionOrder.Add(section);
            }
        }
    }
}
