/*
 * Reads charge definitions from an XML file into an in-memory list of named groups. Each Charge
 * element under a ChargeGroup becomes a ChargeDefinition built from its attributes. Missing or
 * unparsable attributes fall back to defaults through the ReadString, ReadInt and ReadBool
 * helpers. The minimum and maximum sentence text is built from year or month attributes, with
 * years taking precedence. Load logs and swallows any exception, so groups added before the
 * failure stay in the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using PatrolSuite.Core;
using PatrolSuite.Data.Models;

namespace PatrolSuite.Data
{
    public sealed class ChargeRepository
    {
        private readonly string _path;
        /// <summary>
        /// Load clears and refills this list. Groups wraps it with AsReadOnly, a view over the same
        /// list, so a reference a caller keeps will show the results of later loads.
        /// </summary>
        private readonly List<ChargeGroup> _groups = new List<ChargeGroup>();

        public ChargeRepository(string path)
        {
            _path = path;
        }

        public IList<ChargeGroup> Groups
        {
            get { return _groups.AsReadOnly(); }
        }

        public void Load()
        {
            // This runs before the try, so a file that fails to load leaves the list empty or
            // partly filled, never holding the previous contents.
            _groups.Clear();

            try
            {
                XDocument doc = XDocument.Load(_path);
                foreach (XElement groupNode in doc.Root.Elements("ChargeGroup"))
                {
                    ChargeGroup group = new ChargeGroup { Name = ReadString(groupNode, "name", "Other") };
                    foreach (XElement chargeNode in groupNode.Elements("Charge"))
                    {
                        // The -1 fallback marks an attribute as absent or unparsable, so an
                        // explicit fine of "0" is still kept. A fine attribute wins over fine_k,
                        // which is counted in thousands. For example, fine_k="5" with no fine
                        // gives 5 * 1000 = 5000, and neither attribute gives 0.
                        int fine = ReadInt(chargeNode, "fine", -1);
                        int fineK = ReadInt(chargeNode, "fine_k", -1);

                        ChargeDefinition charge = new ChargeDefinition
                        {
                            Name = ReadString(chargeNode, "name", "Unnamed Charge"),
                            IsTraffic = ReadBool(chargeNode, "traffic", false),
                            Fine = fine >= 0 ? fine : (fineK >= 0 ? fineK * 1000 : 0),
                            ProbationChance = ReadInt(chargeNode, "probation_chance", 0),
                            MinimumSentence = BuildMinimum(chargeNode),
                            MaximumSentence = BuildMaximum(chargeNode)
                        };

                        group.Charges.Add(charge);
                    }
                    _groups.Add(group);
                }
                Logger.Info("Loaded " + _groups.Count.ToString() + " charge groups.");
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load charges XML.", ex);
            }
        }

        /// <summary>
        /// Years win over months, so min_years="1" with min_months="6" gives "1 years". The
        /// attribute text is appended verbatim, with no numeric check or pluralisation. An empty
        /// attribute counts as absent, and "None" is returned when neither attribute is usable.
        /// </summary>
        private static string BuildMinimum(XElement node)
        {
            string minMonths = ReadString(node, "min_months", null);
            string minYears = ReadString(node, "min_years", null);
            if (!string.IsNullOrEmpty(minYears)) return minYears + " years";
            if (!string.IsNullOrEmpty(minMonths)) return minMonths + " months";
            return "None";
        }

        /// <summary>
        /// Works like BuildMinimum but reads max_years and max_months.
        /// </summary>
        private static string BuildMaximum(XElement node)
        {
            string maxMonths = ReadString(node, "max_months", null);
            string maxYears = ReadString(node, "max_years", null);
            if (!string.IsNullOrEmpty(maxYears)) return maxYears + " years";
            if (!string.IsNullOrEmpty(maxMonths)) return maxMonths + " months";
            return "None";
        }

        /// <summary>
        /// The fallback is used only when the attribute is missing. An attribute that is present
        /// but empty returns an empty string.
        /// </summary>
        private static string ReadString(XElement node, string name, string fallback)
        {
            XAttribute attr = node.Attribute(name);
            return attr == null ? fallback : attr.Value;
        }

        /// <summary>
        /// Parsing uses the invariant culture, so the result does not depend on the machine's
        /// locale. A missing attribute or non-integer text returns the fallback.
        /// </summary>
        private static int ReadInt(XElement node, string name, int fallback)
        {
            XAttribute attr = node.Attribute(name);
            int value;
            return attr != null && int.TryParse(attr.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>
        /// bool.TryParse accepts only "true" or "false", in any letter case. Values such as "1" or
        /// "yes" return the fallback.
        /// </summary>
        private static bool ReadBool(XElement node, string name, bool fallback)
        {
            XAttribute attr = node.Attribute(name);
            bool value;
            return attr != null && bool.TryParse(attr.Value, out value) ? value : fallback;
        }
    }
}
