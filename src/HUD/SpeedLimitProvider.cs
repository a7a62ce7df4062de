/*
 * Resolves a speed limit in mph for a street, cross street and zone, preferring rows read from
 * delimited files in a Traffic data folder and otherwise using road-name heuristics. Resolve calls
 * EnsureLoaded, which throttles reloads by game time and calls LoadFromDisk; that clears the
 * shared entry list, writes a default SpeedLimits.csv and readme when absent, and parses each
 * top-level .csv through LoadCsv. FindEntry then searches the list for the street, then the cross
 * street, and ResolveFallback takes over when neither matches. Every returned limit passes through
 * ClampLimit, so it is a multiple of 5 between 25 and 65.
 */
using Rage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using PatrolSuite.Core;
namespace PatrolSuite.HUD
{
    /// <summary>
    /// Local speed-limit reader for Patrol Suite.
    /// Accepts CSV/TXT rows as: street,limit OR street,zone,limit.
    /// </summary>
    public sealed class SpeedLimitProvider
    {
        /// <summary>
        /// Shared by the loader and FindEntry and rebuilt from scratch on each load; entries keep
        /// file and line order, and FindEntry returns the earliest match, so order decides ties.
        /// </summary>
        private readonly List<SpeedLimitEntry> _entries = new List<SpeedLimitEntry>();
        /// <summary>
        /// Game time in milliseconds of the last load attempt; zero is treated as never attempted.
        /// </summary>
        private uint _lastLoadAttempt;
        private string _summary = "No speed-limit file loaded";

        public string Summary { get { return _summary; } }
        public int Count { get { return _entries.Count; } }

        public void EnsureLoaded()
        {
            uint now = Game.GameTime;
            // With entries loaded, reload at most every 30000 ms, so edited files are picked up
            // later: loaded at 100000 and called at 125000 gives 25000, which returns early.
            if (_entries.Count > 0 && now - _lastLoadAttempt < 30000u)
            {
                return;
            }
            // An empty list is retried every 10000 ms instead; the non-zero check lets the very
            // first call through.
            if (_entries.Count == 0 && _lastLoadAttempt != 0u && now - _lastLoadAttempt < 10000u)
            {
                return;
            }
            // Stamped before loading, so a load that fails or finds nothing still waits out the
            // retry delay.
            _lastLoadAttempt = now;
            LoadFromDisk();
        }

        /// <summary>
        /// With useFile false the files are neither loaded nor searched and only the fallback rules
        /// apply.
        /// </summary>
        public SpeedLimitResult Resolve(string street, string crossStreet, string zone, bool useFile, int urbanDefault, int countyDefault, int freewayDefault)
        {
            if (useFile)
            {
                EnsureLoaded();
            }

            // Clean turns null or blank input into an empty string, so FindEntry and the fallback
            // never compare against null.
            string cleanStreet = Clean(street);
            string cleanCross = Clean(crossStreet);
            string cleanZone = Clean(zone);
            SpeedLimitEntry entry = null;

            if (useFile)
            {
                // The cross street is tried only when the main street finds nothing; both lookups
                // use the same zone.
                entry = FindEntry(cleanStreet, cleanZone);
                if (entry == null && !string.IsNullOrWhiteSpace(cleanCross))
                {
                    entry = FindEntry(cleanCross, cleanZone);
                }
                if (entry != null)
                {
                    // Loaded limits are already clamped, and clamping again leaves them unchanged;
                    // Source carries the matched row's street name.
                    return new SpeedLimitResult()
                    {
                        LimitMph = ClampLimit(entry.LimitMph),
                        Source = string.IsNullOrWhiteSpace(entry.Street) ? "Local file" : entry.Street,
                        FromFile = true
                    };
                }
            }

            int fallback = ResolveFallback(cleanStreet, cleanZone, urbanDefault, countyDefault, freewayDefault);
            return new SpeedLimitResult() { LimitMph = fallback, Source = "Fallback", FromFile = false };
        }

        /// <summary>
        /// Three passes: an exact street plus zone match returns at once, else the first
        /// street-only row for that street, else the first row whose street contains or is
        /// contained in the query, ignoring zone. That last pass can return a row for another zone:
        /// with only "Route 68,Sandy,50" on file and zone "Harmony", pass one skips it but pass
        /// three returns it.
        /// </summary>
        private SpeedLimitEntry FindEntry(string street, string zone)
        {
            // Without this guard an empty query would match every row in the substring pass, since
            // IndexOf of an empty string returns 0.
            if (string.IsNullOrWhiteSpace(street))
            {
                return null;
            }

            SpeedLimitEntry streetOnly = null;
            for (int i = 0; i < _entries.Count; i++)
            {
                SpeedLimitEntry entry = _entries[i];
                if (entry == null || string.IsNullOrWhiteSpace(entry.Street))
                {
                    continue;
                }
                string entryStreet = Clean(entry.Street);
                if (!string.Equals(entryStreet, street, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(entry.Zone))
                {
                    // The first street-only row is remembered but the scan goes on, because a
                    // later row with the matching zone takes priority.
                    if (streetOnly == null) streetOnly = entry;
                    continue;
                }
                string entryZone = Clean(entry.Zone);
                if (string.Equals(entryZone, zone, StringComparison.OrdinalIgnoreCase))
                {
                    return entry;
                }
            }

            if (streetOnly != null)
            {
                return streetOnly;
            }

            // Example: query "North Joshua Road" has no exact row, and the first listed row whose
            // name it contains, such as "Joshua Road", supplies 45.
            for (int i = 0; i < _entries.Count; i++)
            {
                SpeedLimitEntry entry = _entries[i];
                if (entry == null || string.IsNullOrWhiteSpace(entry.Street))
                {
                    continue;
                }
                string entryStreet = Clean(entry.Street);
                if (street.IndexOf(entryStreet, StringComparison.OrdinalIgnoreCase) >= 0 || entryStreet.IndexOf(street, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return entry;
                }
            }

            return null;
        }

        private void LoadFromDisk()
        {
            // Clearing first means a failed load leaves only the rows added before the exception.
            _entries.Clear();
            string dir = Path.Combine(PatrolSuitePaths.InternalDataFolderPath, "Traffic");
            try
            {
                Directory.CreateDirectory(dir);
                // Defaults are written before scanning, so a first run loads the file it just
                // created.
                WriteDefaultsIfMissing(dir);

                // Only .csv files are read, in the order GetFiles returns them, which is not
                // guaranteed to be sorted; the readme is never parsed.
                string[] files = Directory.GetFiles(dir, "*.csv", SearchOption.TopDirectoryOnly);
                for (int i = 0; i < files.Length; i++)
                {
                    LoadCsv(files[i]);
                }
                _summary = _entries.Count > 0 ? _entries.Count.ToString(CultureInfo.InvariantCulture) + " speed-limit entries loaded" : "No speed-limit entries found";
            }
            catch (Exception ex)
            {
                // Only the exception type name is kept; any read error ends the scan, so later
                // files are skipped.
                _summary = "Speed-limit load failed: " + ex.GetType().Name;
            }
        }

        private void LoadCsv(string path)
        {
            // Read errors are not caught here and propagate to LoadFromDisk.
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                string trimmed = line.Trim();
                if (trimmed.StartsWith("#", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("//", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Treats any line containing both words as a header, so a data row whose text
                // includes both words is dropped as well.
                if (trimmed.IndexOf("street", StringComparison.OrdinalIgnoreCase) >= 0 && trimmed.IndexOf("limit", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                // No quoting is supported; StringSplitOptions.None keeps empty fields, so "Route
                // 68,,55" yields three parts with an empty zone.
                string[] parts = trimmed.Split(new char[] { ',', ';', '\t', '|' }, StringSplitOptions.None);
                if (parts.Length < 2)
                {
                    continue;
                }

                string street = parts[0].Trim();
                string zone = string.Empty;
                int limit;
                // The three-column form wins when the third field parses: "Route 68,,55" gives
                // zone "" and 55. Otherwise the second field must be the limit: "Main,40" gives
                // 40, "Main,40,x" gives 40 with no zone, and "Main,Bar,x" is skipped.
                if (parts.Length >= 3 && TryParseInt(parts[2], out limit))
                {
                    zone = parts[1].Trim();
                }
                else if (!TryParseInt(parts[1], out limit))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(street))
                {
                    continue;
                }
                // The limit is clamped at load, so a row of 70 is stored as 65.
                _entries.Add(new SpeedLimitEntry() { Street = street, Zone = zone, LimitMph = ClampLimit(limit) });
            }
        }

        /// <summary>
        /// Errors are swallowed so that a folder that cannot be written to still lets existing
        /// files load; existing files are never overwritten.
        /// </summary>
        private static void WriteDefaultsIfMissing(string folder)
        {
            try
            {
                string path = Path.Combine(folder, "SpeedLimits.csv");
                if (!File.Exists(path))
                {
                    File.WriteAllText(path, DefaultSpeedLimitCsv());
                }
                string readme = Path.Combine(folder, "README_SpeedLimits.txt");
                if (!File.Exists(readme))
                {
                    File.WriteAllText(readme, "Patrol Suite SpeedLimits.csv\r\n\r\nFormat:\r\nstreet,zone,limit\r\nor:\r\nstreet,limit\r\n\r\nZone is optional. Patrol Suite first checks exact street + zone, then street-only, then fallback road-type rules.\r\nThis file powers the SimpleHUD-style speed-limit sign and patrol HUD road readout without any OpenIV map installer.\r\n");
                }
            }
            catch
            {
            }
        }

        private static string DefaultSpeedLimitCsv()
        {
            // The header row is skipped by LoadCsv's header rule, and every default row leaves the
            // zone empty, so each is a street-only entry.
            return "street,zone,limit\r\n" +
                   "Los Santos Freeway,,65\r\n" +
                   "Del Perro Freeway,,65\r\n" +
                   "La Puerta Freeway,,65\r\n" +
                   "Olympic Freeway,,65\r\n" +
                   "Palomino Freeway,,65\r\n" +
                   "Senora Freeway,,65\r\n" +
                   "Great Ocean Highway,,55\r\n" +
                   "Route 68,,55\r\n" +
                   "Senora Road,,50\r\n" +
                   "East Joshua Road,,45\r\n" +
                   "Joshua Road,,45\r\n" +
                   "Seaview Road,,45\r\n" +
                   "North Calafia Way,,45\r\n" +
                   "Calafia Road,,40\r\n" +
                   "Procopio Promenade,,35\r\n" +
                   "Procopio Drive,,35\r\n" +
                   "Paleto Boulevard,,30\r\n" +
                   "Pyrite Avenue,,30\r\n" +
                   "Duluoz Avenue,,30\r\n" +
                   "Zancudo Avenue,,30\r\n" +
                   "Marina Drive,,35\r\n" +
                   "Algonquin Boulevard,,35\r\n" +
                   "Panorama Drive,,40\r\n" +
                   "Armadillo Avenue,,30\r\n" +
                   "Mountain View Drive,,30\r\n" +
                   "Grapeseed Main Street,,30\r\n" +
                   "Grapeseed Avenue,,30\r\n" +
                   "Union Road,,35\r\n" +
                   "Joad Lane,,35\r\n" +
                   "O'Neil Way,,35\r\n" +
                   "Baytree Canyon Road,,45\r\n" +
                   "Tongva Drive,,35\r\n" +
                   "West Eclipse Boulevard,,35\r\n" +
                   "Vinewood Boulevard,,35\r\n" +
                   "Eclipse Boulevard,,35\r\n" +
                   "Hawick Avenue,,35\r\n" +
                   "San Andreas Avenue,,35\r\n" +
                   "Spanish Avenue,,35\r\n" +
                   "Dorset Drive,,30\r\n" +
                   "Portola Drive,,30\r\n" +
                   "South Boulevard Del Perro,,30\r\n" +
                   "Abe Milton Parkway,,35\r\n" +
                   "Milton Road,,30\r\n" +
                   "Mad Wayne Thunder Drive,,35\r\n" +
                   "Picture Perfect Drive,,25\r\n" +
                   "North Rockford Drive,,35\r\n" +
                   "South Rockford Drive,,35\r\n" +
                   "Bay City Avenue,,35\r\n" +
                   "Del Perro Boulevard,,35\r\n" +
                   "Red Desert Avenue,,35\r\n" +
                   "Vespucci Boulevard,,35\r\n" +
                   "Innocence Boulevard,,35\r\n" +
                   "Strawberry Avenue,,35\r\n" +
                   "Davis Avenue,,35\r\n" +
                   "Carson Avenue,,35\r\n" +
                   "Forum Drive,,30\r\n" +
                   "Grove Street,,25\r\n" +
                   "Jamestown Street,,25\r\n" +
                   "Chamberlain Avenue,,30\r\n" +
                   "Macdonald Street,,25\r\n" +
                   "Roy Lowenstein Boulevard,,35\r\n" +
                   "Elgin Avenue,,35\r\n" +
                   "Power Street,,35\r\n" +
                   "Alta Street,,35\r\n" +
                   "Integrity Way,,30\r\n" +
                   "Occupation Avenue,,30\r\n" +
                   "Adam's Apple Boulevard,,35\r\n" +
                   "Sinner Street,,35\r\n" +
                   "Popular Street,,35\r\n" +
                   "El Rancho Boulevard,,35\r\n" +
                   "Fudge Lane,,25\r\n" +
                   "Chum Street,,35\r\n" +
                   "Elysian Fields Freeway,,65\r\n" +
                   "Buccaneer Way,,35\r\n" +
                   "Dutch London Street,,35\r\n" +
                   "Greenwich Parkway,,45\r\n" +
                   "Exceptionalists Way,,35\r\n" +
                   "New Empire Way,,35\r\n";
        }

        /// <summary>
        /// Checks run in order: blank street uses the zone rule, then freeway names, highway names,
        /// canyon, trail or road names, residential names at a flat 25, and finally the zone rule.
        /// For example "Senora Road" in a rural zone gets the county default, while "Grove Street"
        /// gets 25.
        /// </summary>
        private static int ResolveFallback(string street, string zone, int urbanDefault, int countyDefault, int freewayDefault)
        {
            if (string.IsNullOrWhiteSpace(street))
            {
                return ClampLimit(IsUrbanZone(zone) ? urbanDefault : countyDefault);
            }
            string s = street.ToUpperInvariant();
            // " FWY" needs a leading space, so it matches an abbreviation after a word but not one
            // at the start.
            if (s.IndexOf("FREEWAY", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf(" FWY", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ClampLimit(freewayDefault);
            }
            if (s.IndexOf("HIGHWAY", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf(" HWY", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("ROUTE 68", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Highways get at least 45: a county default of 40 gives 45 and 55 stays 55.
                return ClampLimit(Math.Max(45, countyDefault));
            }
            // Checked before the residential rule, so a name containing both ROAD and STREET uses
            // the zone default.
            if (s.IndexOf("CANYON", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("TRAIL", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("ROAD", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ClampLimit(IsUrbanZone(zone) ? urbanDefault : countyDefault);
            }
            if (IsResidentialStreet(s))
            {
                return 25;
            }
            return ClampLimit(IsUrbanZone(zone) ? urbanDefault : countyDefault);
        }

        /// <summary>
        /// A blank zone counts as urban, and any zone name containing one of the listed words
        /// matches.
        /// </summary>
        private static bool IsUrbanZone(string zone)
        {
            if (string.IsNullOrWhiteSpace(zone)) return true;
            string z = zone.ToUpperInvariant();
            return z.IndexOf("LOS SANTOS", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   z.IndexOf("DOWNTOWN", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   z.IndexOf("VINEWOOD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   z.IndexOf("ROCKFORD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   z.IndexOf("RICHMAN", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   z.IndexOf("VESPUCCI", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   z.IndexOf("DEL PERRO", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   z.IndexOf("DAVIS", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   z.IndexOf("RANCHO", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   z.IndexOf("STRAWBERRY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   z.IndexOf("MISSION", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   z.IndexOf("PALETO", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   z.IndexOf("SANDY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   z.IndexOf("GRAPESEED", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Substring matches, so any name containing LANE, COURT, DRIVE or STREET qualifies,
        /// including "Mountain View Drive".
        /// </summary>
        private static bool IsResidentialStreet(string streetUpper)
        {
            if (string.IsNullOrWhiteSpace(streetUpper)) return false;
            return streetUpper.IndexOf("LANE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   streetUpper.IndexOf("COURT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   streetUpper.IndexOf("DRIVE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   streetUpper.IndexOf("STREET", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Clamps to 25–65, then rounds to the nearest 5: 32 gives 6.4 and 30, 33 gives 6.6 and 35.
        /// An integer divided by 5 has a fractional part in steps of 0.2, so Math.Round never meets
        /// a half.
        /// </summary>
        private static int ClampLimit(int value)
        {
            if (value < 25) value = 25;
            if (value > 65) value = 65;
            int rounded = (int)(Math.Round(value / 5.0) * 5.0);
            if (rounded < 25) return 25;
            if (rounded > 65) return 65;
            return rounded;
        }

        /// <summary>
        /// Null-safe and culture-invariant; NumberStyles.Integer accepts a leading sign, so "-5"
        /// parses and is later clamped to 25, while "35.5" fails.
        /// </summary>
        private static bool TryParseInt(string text, out int value)
        {
            return int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        private static string Clean(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            return value.Trim();
        }

        /// <summary>
        /// Source is either "Fallback" or the matched row's street name, and FromFile tells the two
        /// apart.
        /// </summary>
        public sealed class SpeedLimitResult
        {
            public int LimitMph;
            public string Source;
            public bool FromFile;
        }

        /// <summary>
        /// An empty Zone marks a street-only row that FindEntry uses when no zone-specific row
        /// matches.
        /// </summary>
        private sealed class SpeedLimitEntry
        {
            public string Street;
            public string Zone;
            public int LimitMph;
        }
    }
}
