/*
 * Creates the suite's XML data files with default content whenever they are missing.
 * EnsureDefaults creates both folders, then writes a built-in document for each of the four files
 * only when no file exists at that path, so edits to existing files are not overwritten. The
 * offense and charge lists go in the plugin folder. The court settings and the data store go in
 * the internal data folder. The default documents use the element and attribute names the
 * repository loaders read.
 */
using System.IO;
using System.Xml.Linq;

namespace PatrolSuite.Data
{
    public static class XmlDataFiles
    {
        public static void EnsureDefaults(string pluginFolder, string internalDataFolder)
        {
            // Directory.CreateDirectory does nothing when the folder already exists, so this
            // method can run on every startup without failing.
            Directory.CreateDirectory(pluginFolder);
            Directory.CreateDirectory(internalDataFolder);

            string offensesPath = Path.Combine(pluginFolder, "PatrolSuite.Offenses.xml");
            string chargesPath = Path.Combine(pluginFolder, "PatrolSuite.Charges.xml");
            string courtPath = Path.Combine(internalDataFolder, "PatrolSuite.Court.xml");
            string dataPath = Path.Combine(internalDataFolder, "PatrolSuite.Data.xml");

            // Only existence is checked. An existing file that is empty or malformed is kept, and
            // the matching repository's Load then logs its parse error.
            if (!File.Exists(offensesPath)) CreateDefaultOffenses().Save(offensesPath);
            if (!File.Exists(chargesPath)) CreateDefaultCharges().Save(chargesPath);
            if (!File.Exists(courtPath)) CreateDefaultCourt().Save(courtPath);
            if (!File.Exists(dataPath)) CreateDefaultData().Save(dataPath);
        }

        /// <summary>
        /// Attribute values are written as strings and parsed later by ReadInt. These offenses have
        /// no arrestable attribute, so they load as not arrestable.
        /// </summary>
        private static XDocument CreateDefaultOffenses()
        {
            return new XDocument(
                new XElement("PatrolSuiteOffenses",
                    new XElement("OffenseGroup",
                        new XAttribute("name", "Traffic Violations"),
                        new XElement("Offense", new XAttribute("name", "Speeding"), new XAttribute("fine", "250")),
                        new XElement("Offense", new XAttribute("name", "Failure to Signal"), new XAttribute("fine", "150"))
                    ),
                    new XElement("OffenseGroup",
                        new XAttribute("name", "Public Violations"),
                        new XElement("Offense", new XAttribute("name", "Public Intoxication"), new XAttribute("fine", "500"))
                    )
                )
            );
        }

        /// <summary>
        /// Shows both fine forms. Reckless Driving has fine="1000", and Vehicle Theft has
        /// fine_k="5", which ChargeRepository turns into 5 * 1000 = 5000. Vehicle Theft's year
        /// attributes give "1 years" and "5 years". Reckless Driving has no sentence attributes, so
        /// it gets "None" for both. Vehicle Theft has no probation_chance or traffic attributes, so
        /// it loads as 0 and false.
        /// </summary>
        private static XDocument CreateDefaultCharges()
        {
            return new XDocument(
                new XElement("PatrolSuiteCharges",
                    new XElement("ChargeGroup",
                        new XAttribute("name", "Traffic Crimes"),
                        new XElement("Charge",
                            new XAttribute("name", "Reckless Driving"),
                            new XAttribute("traffic", "true"),
                            new XAttribute("fine", "1000"),
                            new XAttribute("probation_chance", "25"))
                    ),
                    new XElement("ChargeGroup",
                        new XAttribute("name", "Property Crimes"),
                        new XElement("Charge",
                            new XAttribute("name", "Vehicle Theft"),
                            new XAttribute("fine_k", "5"),
                            new XAttribute("min_years", "1"),
                            new XAttribute("max_years", "5"))
                    )
                )
            );
        }

        /// <summary>
        /// The Settings values equal CourtRepository's constructor defaults of 7 and true, so
        /// loading this file changes neither value. The verdict weights 70, 20 and 10 sum to 100.
        /// CourtRepository.Load reads only the Settings element.
        /// </summary>
        private static XDocument CreateDefaultCourt()
        {
            return new XDocument(
                new XElement("PatrolSuiteCourt",
                    new XElement("Settings",
                        new XAttribute("defaultDaysUntilCourt", "7"),
                        new XAttribute("allowRevealOutcome", "true")
                    ),
                    new XElement("Verdicts",
                        new XElement("Verdict", new XAttribute("name", "Guilty"), new XAttribute("weight", "70")),
                        new XElement("Verdict", new XAttribute("name", "Not Guilty"), new XAttribute("weight", "20")),
                        new XElement("Verdict", new XAttribute("name", "Dismissed"), new XAttribute("weight", "10"))
                    )
                )
            );
        }

        /// <summary>
        /// Writes a root element with five empty child sections.
        /// </summary>
        private static XDocument CreateDefaultData()
        {
            return new XDocument(
                new XElement("PatrolSuiteData",
                    new XElement("Citations"),
                    new XElement("ArrestReports"),
                    new XElement("CourtCases"),
                    new XElement("AlprHistory"),
                    new XElement("Notes")
                )
            );
        }
    }
}
