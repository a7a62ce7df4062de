/*
 * Reads offense definitions from an XML file into a list of named groups. It follows the same
 * pattern as the charge loader, but each Offense element carries only name, fine and arrestable
 * attributes. Load clears the list, then walks the OffenseGroup elements under the root and falls
 * back to defaults for missing or unparsable attributes. Failures are logged rather than thrown,
 * and groups already added stay in the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using PatrolSuite.Core;
using PatrolSuite.Data.Models;

namespace PatrolSuite.Data
{
    public sealed class OffenseRepository
    {
        private readonly string _path;
        private readonly List<OffenseGroup> _groups = new List<OffenseGroup>();

        public OffenseRepository(string path)
        {
            _path = path;
        }

        public IList<OffenseGroup> Groups
        {
            get { return _groups.AsReadOnly(); }
        }

        public void Load()
        {
            // This runs outside the try, so a file that fails to load leaves none of the offenses
            // from an earlier Load.
            _groups.Clear();

            try
            {
                XDocument doc = XDocument.Load(_path);
                foreach (XElement groupNode in doc.Root.Elements("OffenseGroup"))
                {
                    OffenseGroup group = new OffenseGroup { Name = ReadString(groupNode, "name", "Other") };
                    foreach (XElement offenseNode in groupNode.Elements("Offense"))
                    {
                        // The defaults are "Unnamed Offense", a fine of 0 and not arrestable.
                        // Offenses have no fine_k form, so a fine_k attribute is ignored here.
                        group.Offenses.Add(new OffenseDefinition
                        {
                            Name = ReadString(offenseNode, "name", "Unnamed Offense"),
                            Fine = ReadInt(offenseNode, "fine", 0),
                            Arrestable = ReadBool(offenseNode, "arrestable", false)
                        });
                    }
                    _groups.Add(group);
                }
                Logger.Info("Loaded " + _groups.Count.ToString() + " offense groups.");
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load offenses XML.", ex);
            }
        }

        private static string ReadString(XElement node, string name, string fallback)
        {
            XAttribute attr = node.Attribute(name);
            return attr == null ? fallback : attr.Value;
        }

        /// <summary>
        /// With the invariant culture and NumberStyles.Integer, "1000" parses the same on any
        /// locale. "1,000" fails because thousands separators are not allowed, and it yields the
        /// fallback.
        /// </summary>
        private static int ReadInt(XElement node, string name, int fallback)
        {
            XAttribute attr = node.Attribute(name);
            int value;
            return attr != null && int.TryParse(attr.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        private static bool ReadBool(XElement node, string name, bool fallback)
        {
            XAttribute attr = node.Attribute(name);
            bool value;
            return attr != null && bool.TryParse(attr.Value, out value) ? value : fallback;
        }
    }
}
