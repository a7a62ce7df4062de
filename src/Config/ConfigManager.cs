/*
 * Maps PatrolSuiteConfig to Config.ini by reflection: each public property is read as a section
 * object, and each public field on that object is a key under the property's name. LoadOrCreate
 * parses the file's values over a fresh default config and then always calls Save, which reloads
 * the file and writes every known key back. Format and TryParse are the two directions of the
 * value conversion, and both use the invariant culture for numbers. Read and write errors are
 * logged through Logger rather than thrown.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using PatrolSuite.Core;

namespace PatrolSuite.Config
{
    /// <summary>
    /// Reads and writes Config.ini through IniFile. Each section of PatrolSuiteConfig is an INI
    /// section of the same name and each public field a key; a missing or unreadable value keeps
    /// the code default.
    /// </summary>
    public sealed class ConfigManager
    {
        private readonly string _path;

        public ConfigManager(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Loads the file over the defaults, then saves it back, so a new or partial file ends up
        /// holding every section and field.
        /// </summary>
        public PatrolSuiteConfig LoadOrCreate()
        {
            PatrolSuiteConfig config = new PatrolSuiteConfig();
            try
            {
                IniFile ini = IniFile.Load(_path);
                foreach (PropertyInfo section in typeof(PatrolSuiteConfig).GetProperties())
                {
                    object values = section.GetValue(config, null);
                    foreach (FieldInfo field in values.GetType().GetFields())
                    {
                        object value;
                        // Get is given null as its fallback, and TryParse returns false for null
                        // text, so a missing key leaves the field at its default.
                        if (TryParse(field.FieldType, ini.Get(section.Name, field.Name, null), out value))
                            field.SetValue(values, value);
                    }
                }
            }
            catch (Exception ex)
            {
                // If an exception is thrown partway through, the fields parsed before it keep
                // their file values and the rest keep their defaults.
                Logger.Error("Config.ini could not be read; defaults are used.", ex);
            }

            // Save runs even after a failed read, so the file is rewritten with whatever the
            // config now holds.
            Save(config);
            return config;
        }

        /// <summary>
        /// Writes every field into the existing file, so keys the code does not know stay.
        /// </summary>
        public void Save(PatrolSuiteConfig config)
        {
            try
            {
                IniFile ini;
                try
                {
                    ini = IniFile.Load(_path);
                }
                catch (Exception)
                {
                    // An unreadable file is replaced by an empty IniFile, so in that case keys the
                    // code does not know are lost on save.
                    ini = new IniFile();
                }

                foreach (PropertyInfo section in typeof(PatrolSuiteConfig).GetProperties())
                {
                    object values = section.GetValue(config, null);
                    foreach (FieldInfo field in values.GetType().GetFields())
                    {
                        ini.Set(section.Name, field.Name, Format(field.GetValue(values)));
                    }
                }

                ini.Save(_path);
            }
            catch (Exception ex)
            {
                Logger.Error("Config.ini could not be saved.", ex);
            }
        }

        private static string Format(object value)
        {
            // Booleans are written in lowercase; bool.TryParse reads them back without regard to
            // case.
            if (value is bool) return (bool)value ? "true" : "false";
            IFormattable formattable = value as IFormattable;
            // Numbers are formatted with the invariant culture, so 1.5 stays "1.5" under a
            // comma-decimal culture and matches TryParse. Enums and strings go through
            // Convert.ToString, which gives a Keys name such as "F7" and turns null into an empty
            // string.
            return formattable != null && !(value is Enum) ? formattable.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value);
        }

        private static bool TryParse(Type type, string text, out object value)
        {
            value = null;
            if (text == null) return false;
            // Surrounding spaces are dropped from every value, including string values.
            text = text.Trim();

            if (type == typeof(string))
            {
                value = text;
                return true;
            }

            if (type == typeof(bool))
            {
                bool b;
                if (!bool.TryParse(text, out b)) return false;
                value = b;
                return true;
            }

            if (type == typeof(int))
            {
                int i;
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return false;
                value = i;
                return true;
            }

            if (type == typeof(float))
            {
                float f;
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return false;
                value = f;
                return true;
            }

            if (type == typeof(Keys))
            {
                Keys key;
                // The name match ignores case, so "f7" is accepted. IsDefined rejects numbers and
                // combined names such as "9999" or "Shift, F7", which Enum.TryParse alone would
                // accept.
                if (!Enum.TryParse(text, true, out key) || !Enum.IsDefined(typeof(Keys), key)) return false;
                value = key;
                return true;
            }

            // A field of any other type is written by Save but never read back, so it always keeps
            // its code default.
            return false;
        }
    }
}
