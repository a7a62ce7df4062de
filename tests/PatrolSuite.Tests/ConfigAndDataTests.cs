/*
 * Checks the configuration and data layer without starting the game host: the INI reader and
 * writer, the typed config load and save, the default XML data files and their repositories, and
 * the choice of records provider. The constructor makes a temporary folder and points the logger
 * into it. Dispose deletes that folder with its contents, so tests never share files.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PatrolSuite.Config;
using PatrolSuite.Data;
using PatrolSuite.Providers;
using Xunit;

namespace PatrolSuite.Tests
{
    public class ConfigAndDataTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps folders apart, since xUnit builds a fresh instance of
        /// the class for every test.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "PatrolSuiteTests", Guid.NewGuid().ToString("N"));

        public ConfigAndDataTests()
        {
            Directory.CreateDirectory(_folder);
            // The log goes inside the temporary folder, so Dispose removes it along with
            // everything else.
            Core.Logger.Initialize(Path.Combine(_folder, "Logs", "PatrolSuite.log"));
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void ConfigRoundTripKeepsEveryTypeAndUnknownKeys()
        {
            string path = Path.Combine(_folder, "Config.ini");
            // An unknown section is written before the first load. It must survive both
            // LoadOrCreate and Save, and the last assertion reads it back with IniFile directly.
            File.WriteAllText(path, "[Custom]\nNote=kept\n");
            ConfigManager manager = new ConfigManager(path);
            PatrolSuiteConfig config = manager.LoadOrCreate();
            // One value of each stored kind is changed: a key enum, a float, an int, a string and
            // a bool.
            config.General.OpenMainMenuKey = Keys.F7;
            config.PatrolTools.OCSprayFaceExposureDropSeconds = 2.5f;
            config.PatrolHud.RadarDisplayX = 1234;
            config.PatrolLinkCad.OfficerCallsign = "1-ADAM-12";
            config.Modules.EnablePatrolHud = false;
            manager.Save(config);

            // A second manager reads the file fresh, so nothing can come from the first manager's
            // memory.
            PatrolSuiteConfig loaded = new ConfigManager(path).LoadOrCreate();
            Assert.Equal(Keys.F7, loaded.General.OpenMainMenuKey);
            Assert.Equal(2.5f, loaded.PatrolTools.OCSprayFaceExposureDropSeconds);
            Assert.Equal(1234, loaded.PatrolHud.RadarDisplayX);
            Assert.Equal("1-ADAM-12", loaded.PatrolLinkCad.OfficerCallsign);
            Assert.False(loaded.Modules.EnablePatrolHud);
            Assert.Equal("kept", IniFile.Load(path).Get("Custom", "Note", null));
        }

        [Fact]
        public void UnreadableOrMissingValuesKeepTheDefaults()
        {
            string path = Path.Combine(_folder, "Config.ini");
            // NoSuchKey names no key, maybe is no bool and 1,5 is no int, so those three keep
            // their defaults; RadarBeamWidth=30 parses and is kept.
            File.WriteAllText(path, "[General]\nOpenMainMenuKey=NoSuchKey\nDebugMode=maybe\n[PatrolHud]\nHudScale=1,5\nRadarBeamWidth=30\n");
            PatrolSuiteConfig config = new ConfigManager(path).LoadOrCreate();
            Assert.Equal(Keys.O, config.General.OpenMainMenuKey);
            Assert.False(config.General.DebugMode);
            Assert.Equal(100, config.PatrolHud.HudScale);
            Assert.Equal(30, config.PatrolHud.RadarBeamWidth);
            // After the load, the file itself holds the default O, so loading writes the repaired
            // value back to disk.
            Assert.Equal("O", IniFile.Load(path).Get("General", "OpenMainMenuKey", null));
        }

        [Fact]
        public void IniFileReadsSectionsCommentsAndValuesWithEquals()
        {
            string path = Path.Combine(_folder, "a.ini");
            // The input covers a key before any section, both comment markers, spaces around key
            // and value, an '=' inside a value, a line with no key, and the same section and key
            // in another case.
            File.WriteAllText(path, "Loose=1\n; comment\n# other\n[One]\nKey = a=b \n=nokey\n[one]\nkey=c\n");
            IniFile ini = IniFile.Load(path);
            // A key before any section lands in General.
            Assert.Equal("1", ini.Get("General", "Loose", null));
            // Section and key names match without case, so the later key=c in [one] replaces the
            // trimmed a=b from [One].
            Assert.Equal("c", ini.Get("ONE", "KEY", null));
            // The line =nokey produces no entry under an empty key.
            Assert.Null(ini.Get("One", "", null));
            ini.Set("One", "Key", "a=b");
            ini.Save(path);
            // Save writes each section header, then its keys as key=value, then a blank line after
            // the section.
            Assert.Equal(new[] { "[General]", "Loose=1", "", "[One]", "Key=a=b", "" }, File.ReadAllLines(path));
            // Loading a missing file gives an empty result rather than throwing.
            Assert.False(IniFile.Load(Path.Combine(_folder, "missing.ini")).HasSection("General"));
        }

        [Fact]
        public void DefaultDataFilesAreWrittenOnceAndLoadedByTheRepositories()
        {
            string plugin = Path.Combine(_folder, "plugin");
            string runtime = Path.Combine(plugin, "Runtime");
            // EnsureDefaults puts the offense and charge files in the plugin folder and the court
            // file under Runtime, as the paths below show.
            XmlDataFiles.EnsureDefaults(plugin, runtime);
            string offensesPath = Path.Combine(plugin, "PatrolSuite.Offenses.xml");
            OffenseRepository offenses = new OffenseRepository(offensesPath);
            offenses.Load();
            Assert.Equal(new[] { "Traffic Violations", "Public Violations" }, offenses.Groups.Select(g => g.Name));
            Assert.Equal(250, offenses.Groups[0].Offenses[0].Fine);

            ChargeRepository charges = new ChargeRepository(Path.Combine(plugin, "PatrolSuite.Charges.xml"));
            charges.Load();
            Assert.Equal(1000, charges.Groups[0].Charges[0].Fine);
            Assert.Equal(5000, charges.Groups[1].Charges[0].Fine);
            // MinimumSentence is kept as text, not as a number.
            Assert.Equal("1 years", charges.Groups[1].Charges[0].MinimumSentence);

            CourtRepository court = new CourtRepository(Path.Combine(runtime, "PatrolSuite.Court.xml"));
            court.Load();
            Assert.Equal(7, court.DefaultDaysUntilCourt);

            // This stands in for a user-edited offenses file whose fine is not a number.
            File.WriteAllText(offensesPath, "<PatrolSuiteOffenses><OffenseGroup name=\"Mine\"><Offense name=\"Loitering\" fine=\"x\" /></OffenseGroup></PatrolSuiteOffenses>");
            // A second EnsureDefaults must leave an existing file alone, which the custom group
            // name proves.
            XmlDataFiles.EnsureDefaults(plugin, runtime);
            offenses.Load();
            Assert.Equal("Mine", offenses.Groups.Single().Name);
            // The unreadable fine x loads as 0 instead of failing the whole group.
            Assert.Equal(0, offenses.Groups[0].Offenses[0].Fine);
        }

        [Fact]
        public void ProviderManagerFallsBackToNativeUnlessAnAddOnIsReady()
        {
            PatrolSuiteConfig config = new PatrolSuiteConfig();
            ProviderManager providers = new ProviderManager(_folder, config);
            // With no add-on file in the game folder, records come from the native provider.
            providers.Refresh();
            Assert.Equal("Native", providers.RecordsProvider.Name);
            Assert.False(providers.TrafficStopPedProviderAvailable);

            Directory.CreateDirectory(Path.Combine(_folder, "plugins", "LSPDFR"));
            // Only the file's presence is tested: the bytes are no assembly, yet the add-on still
            // counts as available.
            File.WriteAllText(Path.Combine(_folder, "plugins", "LSPDFR", "StopThePed.dll"), "not an assembly");
            config.Integrations.PreferredProvider = "StopThePed";
            providers.Refresh();
            Assert.True(providers.TrafficStopPedProviderAvailable);
            // Detecting the file does not make it the records source, so the native provider stays
            // in use and both status texts report the fallback.
            Assert.Equal("Native", providers.RecordsProvider.Name);
            Assert.Equal("Native fallback active / StopThePed unavailable", providers.GetRecordsProviderTruthStatusText());
            Assert.StartsWith("StopThePed: detected/no records", providers.GetRecordsProviderAvailabilityText());

            // Turning the integration off hides the add-on even though its file is still present.
            config.Integrations.EnableTrafficStopPedProvider = false;
            providers.Refresh();
            Assert.False(providers.TrafficStopPedProviderAvailable);
        }
    }
}
