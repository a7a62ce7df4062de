/*
 * Drives the Patrol HUD module end to end through GameSession. Each test writes a [PatrolHud]
 * section, opens the HUD menu or presses hotkeys, then checks the drawn frame, the messages, map
 * blips, Config.ini or the runtime data file. Speeds come from the fixed world in the class
 * summary. At 2.237 mph per m/s the sultan's 20 m/s reads 045 MPH, the blista's 36 m/s reads 081
 * and the pounder's 15 m/s reads 034. At 3.6 km/h per m/s the sultan and blista read 072 and 130
 * KPH. A reflection helper reaches the plug-in's data store to check recorded plate reader hits.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using PatrolSuite.Core;
using PatrolSuite.Data;
using Rage;
using Xunit;

namespace PatrolSuite.Tests
{
    /// <summary>
    /// The Patrol HUD module as the plug-in joins it, in the host's world: the police car at the
    /// origin facing +Y, the sultan 4ABC123 40 m ahead at 20 m/s, the stolen blista 7XYZ890 90 m
    /// ahead at 36 m/s, the pounder 2TRK555 35 m behind at 15 m/s, all driving north.
    /// </summary>
    public class PatrolHudTests
    {
        /// <summary>Starts with these [PatrolHud] settings (";" between them); a sign image for 55 when asked.</summary>
        private static GameSession Start(string settings = "", bool signImage = false)
        {
            // The hook runs before the plug-in starts, so the Config.ini written here is what it
            // loads.
            return new GameSession(folder =>
            {
                string plugin = Path.Combine(folder, "plugins", "LSPDFR", "PatrolSuite");
                Directory.CreateDirectory(plugin);
                // The vehicle status strip draws single gear letters too, so it is off here.
                File.WriteAllText(Path.Combine(plugin, "Config.ini"), "[VehicleControl]\nEnabled=false\n[PatrolHud]\n" + settings.Replace(';', '\n') + "\n");
                if (!signImage) return;
                // 55 is the limit of no other test, since the sign cache lasts the whole process.
                Directory.CreateDirectory(Path.Combine(plugin, "Runtime", "Traffic"));
                // The CSV gives Alta Street, the street the player starts on, a limit of 55, so
                // the sign for 55 is chosen.
                File.WriteAllText(Path.Combine(plugin, "Runtime", "Traffic", "SpeedLimits.csv"), "street,zone,limit\nAlta Street,,55\n");
                string signs = Path.Combine(plugin, "Runtime", "Images", "HUD", "SpeedLimits");
                Directory.CreateDirectory(signs);
                // The host's frame text shows an image as its file name in brackets, which is what
                // the test looks for.
                File.WriteAllText(Path.Combine(signs, "speed_limit_55.png"), "png");
            });
        }

        private static void OpenMenu(GameSession session, params string[] items)
        {
            // Control+O opens the main menu, and the HUD submenu is then chosen by its label
            // prefix.
            session.Run("press LControlKey+O");
            session.Select("Patrol HUD/UI");
            // Each further item is chosen in turn, so Display Placement followed by an editor name
            // walks down nested menus.
            foreach (string item in items) session.Select(item);
        }

        /// <summary>The road watch plate reader draws a plate without glyph images letter by letter.</summary>
        private static string PlateShown(GameSession session)
        {
            // Each frame line made of one character followed by ' @' is a drawn glyph. The first
            // characters of all such lines, in draw order, spell the plate.
            return string.Concat(HostControl.LastFrameText.Where(t => Regex.IsMatch(t, @"^\S @")).Select(t => t[0]));
        }

        /// <summary>The road watch readouts (target, lock, patrol) draw each character as the image named after it.</summary>
        private static string Readouts()
        {
            // A line such as '[7.png] @...' yields 7; the captured characters are joined in draw
            // order.
            return string.Concat(HostControl.LastFrameText.Select(t => Regex.Match(t, @"^\[(.)\.png\] @")).Where(m => m.Success).Select(m => m.Groups[1].Value));
        }

        private static RuntimeDataStore DataStore()
        {
            // Reads EntryPoint's private static _plugin and that object's private _context by
            // name; renaming either field breaks every test that uses this helper.
            object plugin = typeof(EntryPoint).GetField("_plugin", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return ((PatrolSuiteContext)plugin.GetType().GetField("_context", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin)).DataStore;
        }

        private static string RuntimeData(GameSession session)
        {
            // Reads the saved runtime data file, used to check that hits and evidence were written
            // to disk.
            return File.ReadAllText(Path.Combine(session.PluginFolder, "Runtime", "PatrolSuite.Data.xml"));
        }

        [Fact]
        public void HudAndSpeedLimitSignFollowTheShowSwitches()
        {
            using (GameSession session = Start(signImage: true))
            {
                // With default settings and the sign image present, each of these default HUD
                // parts shows.
                foreach (string shown in new[] { "Alta Street / Vespucci Boulevard", "Pillbox Hill", "N 000  Northbound", "09:00", "7-NORA-10  Los Santos Police", "ON PATROL", "[speed_limit_55.png]" })
                    Assert.Contains(shown, session.Screen);
                // Vehicle info is off by default, so the car's LSPD 042 label stays hidden.
                Assert.DoesNotContain("LSPD 042", session.Screen);

                // Selecting the switch that reads On turns the HUD off, which removes the street
                // line and the sign together.
                OpenMenu(session, "Enabled: On");
                Assert.DoesNotContain("Alta Street", session.Screen);
                Assert.DoesNotContain("speed_limit", session.Screen);
            }

            // Every show switch except vehicle info is off, and the layout is compact.
            using (GameSession session = Start("ShowStreet=false;ShowZone=false;ShowCompass=false;ShowTime=false;ShowAgencyProfile=false;ShowVehicleInfo=true;ShowSpeedLimitSign=false;HudLayout=Compact", true))
            {
                // pullover starts a traffic stop, so the compact line's status reads TRAFFIC STOP;
                // the parked car shows 0 MPH.
                session.Run("pullover");
                Assert.Contains("Northbound  |  POLICE  LSPD 042  0 MPH  |  TRAFFIC STOP", session.Screen);
                Assert.DoesNotContain("Alta Street", session.Screen);
                Assert.DoesNotContain("09:00", session.Screen);
                Assert.DoesNotContain("speed_limit", session.Screen);
            }
        }

        [Fact]
        public void RadarMenuControlsReadTheHostsTrafficAndAutoLockTheSpeeder()
        {
            using (GameSession session = Start())
            {
                OpenMenu(session, "Radar:");
                Assert.Contains("Status: Off", session.Screen);
                // Selecting an item toggles the value its label shows, so choosing Power: Off
                // turns the power on.
                session.Select("Power: Off");
                session.Select("Transmit: Off");
                Assert.Contains("Status: Transmitting front", session.Screen);
                // Moving mode hears the opposite direction by default; the host's cars all go north.
                Assert.Contains("Target: --- MPH", session.Screen);

                // With same direction on, the nearest car ahead, the sultan at 045, becomes the
                // target, and the faster blista at 081 is the fast reading.
                session.Select("Same direction: Off");
                // One host wait lets the radar take a new reading after the change.
                session.Run("wait 1");
                Assert.Contains("Target: 045 MPH AWAY", session.Screen);
                Assert.Contains("Fast: 081 MPH", session.Screen);

                // Auto lock picks the fast blista, and its lock blip is found on the blista by
                // name.
                session.Select("Auto lock: Off");
                session.Run("wait 1");
                Assert.Contains("Status: Auto-locked fast 7XYZ890", session.Screen);
                Assert.Contains("Lock: 081 MPH (fast)", session.Screen);
                Assert.Equal("7XYZ890", ((Vehicle)World.Blips.Single(b => b.Name == "Patrol Suite Radar Lock: 7XYZ890").Entity).LicensePlate);
                // Turning the tracking blip off removes every radar lock blip.
                session.Select("Tracking blip: On");
                Assert.DoesNotContain(World.Blips, b => b.Name.StartsWith("Patrol Suite Radar Lock"));

                // With auto lock off, Clear lock empties the lock, and each Lock item sets it by
                // its own rule: strongest gives the sultan, fastest gives the blista.
                session.Select("Auto lock: On");
                session.Select("Clear lock");
                Assert.Contains("Lock: --- MPH", session.Screen);
                session.Select("Lock strongest target");
                Assert.Contains("Status: Locked strongest 4ABC123", session.Screen);
                session.Select("Lock fastest target");
                Assert.Contains("Status: Locked fast 7XYZ890", session.Screen);

                // After switching to the rear antenna no target reads here, and selecting the mode
                // item moves it from Moving to StationaryClosing.
                session.Select("Antenna: Front");
                session.Run("wait 1");
                Assert.Contains("Target: --- MPH", session.Screen);
                session.Select("Patrol mode: Moving");
                Assert.Contains("Patrol mode: StationaryClosing", session.Screen);

                // Powering off clears both the status and the lock.
                session.Select("Power: On");
                Assert.Contains("Status: Off", session.Screen);
                Assert.Contains("Lock: --- MPH", session.Screen);
            }
        }

        [Fact]
        public void RadarKeysTapAndHoldForTheHoldInterval()
        {
            using (GameSession session = Start())
            {
                // The first NumPad4 comes before NumPad9 powers the radar and NumPad0 starts
                // transmitting, and no 'Radar: no target' message may follow.
                session.Run("press NumPad4", "press NumPad9", "press NumPad0");
                Assert.DoesNotContain("Radar: no target", session.Messages);
                // NumPad1 held past RadarHoldIntervalMs switches the antenna instead of the mode.
                session.Run("hold NumPad1", "wait 35", "release NumPad1", "wait 1", "press NumPad4", "press NumPad2");
                // Facing rear, the strongest target is the pounder behind, which NumPad4 locks,
                // and NumPad2 turns auto lock on.
                OpenMenu(session, "Radar:");
                Assert.Contains("Antenna: Rear", session.Screen);
                Assert.Contains("Patrol mode: Moving", session.Screen);
                Assert.Contains("Status: Locked strongest 2TRK555", session.Screen);
                Assert.Contains("Auto lock: On", session.Screen);

                // A second NumPad4 clears the lock, a quick NumPad1 tap changes the patrol mode,
                // and NumPad9 turns the power off.
                session.Run("press NumPad4", "press NumPad1", "press NumPad9");
                Assert.Contains("Lock: --- MPH", session.Screen);
                Assert.Contains("Patrol mode: StationaryClosing", session.Screen);
                Assert.Contains("Power: Off", session.Screen);
            }
        }

        [Fact]
        public void PlateReaderKeyTogglesReadsAndRecordsHits()
        {
            using (GameSession session = Start())
            {
                // Control+Q turns the plate reader on, and the wait lets it read the pounder
                // behind.
                session.Run("press LControlKey+Q", "wait 70");
                Assert.Contains("ONLINE", session.Screen);
                Assert.Contains("2TRK555", session.Screen);

                // Catching up with the blista brings it into the reader's range.
                session.Run("hold W", "wait 1650", "release W", "wait 70");
                Assert.Contains("7XYZ890", session.Screen);
                Assert.Contains("STOLEN VEHICLE", session.Screen);
                // GetRecentAlprHits is called with the current game time and 12; Single proves the
                // blista is the only hit recorded out of all the reads so far.
                AlprHitRecord hit = DataStore().GetRecentAlprHits(Game.GameTime, 12).Single();
                Assert.Equal("7XYZ890", hit.Plate);
                Assert.Equal("Stolen Vehicle", hit.ReturnStatus);
                // The hit is also written to the runtime data file on disk.
                Assert.Contains("status=\"Stolen Vehicle\"", RuntimeData(session));

                // A second Control+Q turns the reader off.
                session.Run("press LControlKey+Q");
                Assert.DoesNotContain("ONLINE", session.Screen);
            }
        }

        [Fact]
        public void RoadWatchPanelShowsRadarAndPlateReadsRecordsEvidenceAndTakesOverThePlateReader()
        {
            using (GameSession session = Start("RadarSameDirectionMode=true"))
            {
                // The road watch panel opens from the menu, and Escape leaves the menu; no plate
                // has been read yet.
                OpenMenu(session, "Open Patrol HUD/UI");
                session.Run("press Escape");
                Assert.Equal("NOREAD", PlateShown(session));

                // A radar lock goes to the plate reader and is kept once a traffic stop on it starts.
                session.Run("press NumPad9");
                Assert.Equal("HLD[]", Readouts());
                session.Run("press NumPad0", "press NumPad4", "pullover", "wait 70");
                Assert.Contains("XMIT @", session.Screen);
                Assert.Equal("0810450", Readouts());
                Assert.Equal("4ABC123", PlateShown(session));
                // The saved evidence names the antenna that captured the plate and notes that the
                // traffic stop is active.
                Assert.Contains("Radar-locked plate captured from Front Antenna. LSPDFR traffic stop active.", RuntimeData(session));

                session.Run("press NumPad9", "press NumPad4");
                // Pressing NumPad9 then NumPad4 adds another capture, recorded as a standalone
                // plate reader lock.
                Assert.Contains("Standalone Plate Reader lock captured", RuntimeData(session));

                // With road watch on, Control+Q brings up its own reader panel rather than the
                // standalone ALPR SYSTEM display.
                session.Run("press LControlKey+Q");
                Assert.Contains("ONLINE", session.Screen);
                Assert.DoesNotContain("ALPR SYSTEM", session.Screen);
            }
        }

        private static void Place(GameSession session, string editor, params string[] commands)
        {
            // Placement editors sit under Display Placement. The menu must be gone while an editor
            // is open, which the MENU check asserts.
            OpenMenu(session, "Display Placement", editor);
            Assert.DoesNotContain("MENU", session.Screen);
            session.Run(commands);
        }

        [Fact]
        public void PlacementEditorsSaveToConfig()
        {
            using (GameSession session = Start())
            {
                // The drag moves the pointer by -100 and -50, the test expects 1420 and 740 saved,
                // and one scroll notch takes the scale to 105.
                Place(session, "Place radar display", "mouse 1600 850", "hold LButton", "wait 2", "mouse 1500 800", "wait 2", "release LButton", "scroll 1", "press Return");
                // Scrolling down takes the HUD scale to 95, and Back ends this editor; the new
                // values still reach Config.ini.
                Place(session, "Place patrol HUD", "press Right", "scroll -1", "press Back");
                // Each editor here ends with Return, Back or Escape, and the checks below expect
                // every moved value in Config.ini.
                Place(session, "Place speed limit sign", "press Up", "press Escape");
                Place(session, "Place road watch", "press Tab", "press Left", "press Return");
                // With road watch on, the plate reader is placed as one of its displays.
                Place(session, "Place plate reader", "press Left", "press Return");
                string ini = File.ReadAllText(session.ConfigPath);
                foreach (string saved in new[] { "RadarDisplayX=1420", "RadarDisplayY=740", "RadarDisplayScale=105", "HudX=23", "HudScale=95", "SpeedLimitSignY=932", "RoadWatchPlateReaderPanelX=756" })
                    Assert.Contains(saved, ini);
                // The editors also report the save in the message list.
                Assert.Contains("placement saved.", session.Messages);
            }

            // The standalone plate reader is used, and placed, only without road watch.
            using (GameSession session = Start("EnableRoadWatch=false"))
            {
                // Without road watch, the same editor writes AlprPanelX instead of the road watch
                // key.
                Place(session, "Place plate reader", "press Left", "press Return");
                Assert.Contains("AlprPanelX=1482", File.ReadAllText(session.ConfigPath));
            }
        }

        /// <summary>
        /// Row by row: the defaults give the sultan at 045 and the blista at 081. Same direction
        /// off hears no northbound car. The rear antenna hears the pounder closing at 034. A 50 mph
        /// minimum drops the sultan, so the blista becomes the target. Beam width 2 or sensitivity
        /// 1 leaves only the sultan.
        /// </summary>
        [Theory]
        [InlineData("", "Target: 045 MPH AWAY", "Fast: 081 MPH")]
        [InlineData("RadarSameDirectionMode=false", "Target: --- MPH", "Fast: --- MPH")]
        [InlineData("RadarFrontAntenna=false;RadarSameDirectionMode=false", "Target: 034 MPH CLOSING", "Fast: --- MPH")]
        [InlineData("RadarMinTargetSpeed=50", "Target: 081 MPH AWAY", "Fast: --- MPH")]
        [InlineData("RadarBeamWidth=2", "Target: 045 MPH AWAY", "Fast: --- MPH")]
        [InlineData("RadarSensitivity=1", "Target: 045 MPH AWAY", "Fast: --- MPH")]
        public void RadarKeepsTheNearestAsStrongestAndAFasterOneAsFastWithinDirectionSpeedAndBeam(string settings, string target, string fast)
        {
            // Power, transmit and same direction are on from the start, so each row changes only
            // the setting it tests.
            using (GameSession session = Start("RadarPowerOn=true;RadarTransmitOn=true;RadarSameDirectionMode=true;" + settings))
            {
                OpenMenu(session, "Radar:");
                Assert.Contains(target, session.Screen);
                Assert.Contains(fast, session.Screen);
            }
        }

        /// <summary>
        /// At a limit of 85 the blista's 81 is under it and nothing locks; at 80 it locks as fast.
        /// With a 50 mph minimum the blista is the only target and locks as strongest. In metric,
        /// 100 is read in KPH and the blista's 130 is over it.
        /// </summary>
        [Theory]
        [InlineData("RadarAutoLockSpeedLimit=85", "Lock: --- MPH")]
        [InlineData("RadarAutoLockSpeedLimit=80", "Lock: 081 MPH (fast)")]
        [InlineData("RadarAutoLockSpeedLimit=40;RadarMinTargetSpeed=50", "Lock: 081 MPH (strongest)")]
        [InlineData("RadarUseMetric=true;RadarAutoLockSpeedLimit=100", "Lock: 130 KPH (fast)")]
        public void AutoLockTakesTheFastestTargetOverTheLimitInTheDisplayUnit(string settings, string lockText)
        {
            // Auto lock is on in every row; only the limit and the units differ.
            using (GameSession session = Start("RadarPowerOn=true;RadarTransmitOn=true;RadarSameDirectionMode=true;RadarAutoLockEnabled=true;" + settings))
            {
                OpenMenu(session, "Radar:");
                Assert.Contains(lockText, session.Screen);
            }
        }

        [Fact]
        public void MetricUnitsForReadoutsMinimumSpeedAndHud()
        {
            // The 50 minimum is read in KPH here, so the sultan's 72 KPH passes and stays the
            // target, unlike the mph case where 45 is dropped.
            using (GameSession session = Start("RadarPowerOn=true;RadarTransmitOn=true;RadarSameDirectionMode=true;RadarUseMetric=true;RadarMinTargetSpeed=50;ShowVehicleInfo=true"))
            {
                // The HUD's vehicle speed follows the radar's unit setting as well.
                Assert.Contains("POLICE  LSPD 042  0 KPH", session.Screen);
                OpenMenu(session, "Radar:");
                Assert.Contains("Target: 072 KPH AWAY", session.Screen);
                Assert.Contains("Fast: 130 KPH", session.Screen);
                Assert.Contains("Auto lock: Off (over 70 KPH)", session.Screen);
            }
        }

        [Fact]
        public void StandalonePlateReaderRecordsOnlyFlaggedReadsAsHits()
        {
            using (GameSession session = Start("EnableRoadWatch=false"))
            {
                // Without road watch, Control+Q shows the standalone ALPR SYSTEM panel, and a
                // plain read like the pounder adds no hit.
                session.Run("press LControlKey+Q", "wait 60");
                Assert.Contains("ALPR SYSTEM", session.Screen);
                Assert.Contains("2TRK555", session.Screen);
                Assert.Empty(DataStore().GetRecentAlprHits(Game.GameTime, 12));

                session.Run("hold W", "wait 1650", "release W", "wait 70");
                // Only the flagged blista becomes a hit, and it gets a map blip named after its
                // plate and status.
                Assert.Contains("7XYZ890 Stolen Vehicle", session.Screen);
                AlprHitRecord hit = DataStore().GetRecentAlprHits(Game.GameTime, 12).Single();
                Assert.Equal("Stolen Vehicle", hit.ReturnStatus);
                Assert.Contains(World.Blips, b => b.Name == "Patrol Suite ALPR Hit: 7XYZ890 - Stolen Vehicle");
            }
        }

        [Fact]
        public void PlateReaderReadsFromAnyCarWhenNoEmergencyVehicleIsRequired()
        {
            using (GameSession session = Start("EnableRoadWatch=false;AlprRequiresEmergencyVehicle=false"))
            {
                // The player is moved into a plain sultan 4 m left of the origin, which is not an
                // emergency vehicle.
                session.Player.WarpIntoVehicle(new Vehicle(new Model("sultan"), new Vector3(-4f, 0f, 0f), 0f), -1);
                session.Run("press LControlKey+Q", "wait 60");
                Assert.Contains("2TRK555", session.Screen);
            }
        }
    }
}
