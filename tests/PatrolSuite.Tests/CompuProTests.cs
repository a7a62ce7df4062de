/*
 * Exercises the in-car computer through a GameSession, the way a player would. Each test starts a
 * session, optionally seeding the plug-in folder with a Config.ini or a runtime data file through
 * Cad.Folder, and opens the computer with Q. It then finds labels in the last frame's drawn text
 * by their " @x,y" suffix and clicks just inside them. Results are checked in three places: the
 * drawn screen text, the session's messages and log, and the PatrolSuite.Data.xml file that the
 * plug-in writes under its Runtime folder. Cad.Context reaches into the running plug-in by
 * reflection, so a test can record an ALPR hit directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using LSPD_First_Response.Mod.API;
using PatrolSuite.Core;
using Rage;
using Xunit;

namespace PatrolSuite.Tests
{
    /// <summary>Drives the in-car computer by what it draws: labels are found on the screen and clicked.</summary>
    internal static class Cad
    {
        /// <summary>
        /// Waits, presses Q, then asserts that some label is drawn at 548,176. That is the spot
        /// where HOME and every page title appear in these tests, so a failure here means the
        /// computer never opened.
        /// </summary>
        public static void Open(GameSession session)
        {
            // CadController ignores an open within 350 ms of game time 0 (its last close).
            session.Run("wait 25", "press Q");
            Assert.Contains(" @548,176", session.Screen);
        }

        /// <summary>Clicks just inside the start of the drawn label; last picks the last copy on screen.</summary>
        public static void Click(GameSession session, string label, bool last = false)
        {
            // Matches by exact ordinal prefix "label @", so "Search" finds only a line beginning
            // "Search @" and never "Person Search @…". Likewise "Court" does not pick up "Court
            // System @…".
            string[] lines = HostControl.LastFrameText.Where(t => t.StartsWith(label + " @", StringComparison.Ordinal)).ToArray();
            Assert.True(lines.Length > 0, label + " is not drawn:\n" + session.Screen);
            // When a label is drawn more than once in a frame, the first or last copy is chosen by
            // draw order. The home items and "Close CompuPro" are clicked with last set to true.
            string line = last ? lines.Last() : lines.First();
            // Takes the text after the last " @", so a label that itself contains " @" still
            // parses. For example, "HOME @548,176" splits into "548" and "176".
            string[] xy = line.Substring(line.LastIndexOf(" @", StringComparison.Ordinal) + 2).Split(',');
            // Adds 3 to each coordinate so the click lands inside the label rather than on its
            // corner; "HOME @548,176" becomes "click 551 179".
            session.Run("click " + (int.Parse(xy[0]) + 3) + " " + (int.Parse(xy[1]) + 3));
        }

        public static void Type(GameSession session, string text)
        {
            // Return submits whatever was typed into the focused field; without it the search or
            // note would not run.
            session.Run("type " + text, "press Return");
        }

        public static XElement Data(GameSession session)
        {
            // Reads the file again on every call, so it reflects what the plug-in has saved up to
            // that point. Its root element is PatrolSuiteData, as the seeded runtime file in the
            // court test shows.
            return XDocument.Load(Path.Combine(session.PluginFolder, "Runtime", "PatrolSuite.Data.xml")).Root;
        }

        /// <summary>
        /// The running plug-in's context. ALPR hits come only from the Patrol HUD module, so tests
        /// record them through the data store.
        /// </summary>
        public static PatrolSuiteContext Context()
        {
            // Reads the private static _plugin field of EntryPoint, then that object's private
            // _context field. If either field is renamed, GetField returns null and this line
            // throws instead of returning a context.
            object plugin = typeof(EntryPoint).GetField("_plugin", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return (PatrolSuiteContext)plugin.GetType().GetField("_context", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
        }

        public static Ped PedNamed(string name)
        {
            // First throws InvalidOperationException when no non-player ped has that full name, so
            // callers must ask only for names the session has spawned.
            return World.GetAllPeds().First(p => !p.IsPlayer && PoliceModHost.GetPersona(p).FullName == name);
        }

        public static Action<string> Folder(string configIni, string runtimeFile = null, string runtimeText = null)
        {
            // The returned setup step creates plugins/LSPDFR/PatrolSuite/Runtime under the given
            // root folder. A null configIni leaves Config.ini unwritten, and a null runtimeFile
            // writes no runtime file.
            return folder =>
            {
                string plugin = Path.Combine(folder, "plugins", "LSPDFR", "PatrolSuite");
                Directory.CreateDirectory(Path.Combine(plugin, "Runtime"));
                if (configIni != null) File.WriteAllText(Path.Combine(plugin, "Config.ini"), configIni);
                if (runtimeFile != null) File.WriteAllText(Path.Combine(plugin, "Runtime", runtimeFile), runtimeText);
            };
        }

        /// <summary>Searches the person on the Person Search page and opens the citation or arrest writer from the profile.</summary>
        public static void WriteReport(GameSession session, string person, bool citation, string category, string item, string notes)
        {
            // Each step clicks a label that must be drawn after the step before it. Because Click
            // asserts the label is on screen, a broken step fails at the label it could not find,
            // with the whole screen text in the message.
            Click(session, "Person Search");
            Click(session, "CLEAR");
            Click(session, "Click to search name");
            Type(session, person);
            Click(session, citation ? "Citation" : "Arrest");
            Click(session, category);
            // Offense items are drawn with a "+ " prefix, for example "+ Speeding / $250", so the
            // caller passes the item without it.
            Click(session, "+ " + item);
            Click(session, "Notes");
            Type(session, notes);
            Click(session, citation ? "Submit Citation" : "Submit Arrest Report");
        }
    }

    public class CompuProTests
    {
        /// <summary>
        /// Index i matches HomeItem(i) and the home menu order, so page i is reached by pressing
        /// Down i times from the first item.
        /// </summary>
        private static readonly string[] PageTitles = { "VEHICLE SEARCH", "PERSON SEARCH", "FIREARM SEARCH", "COURT SYSTEM", "CASE FILES", "TRAFFIC STOP SESSION", "SHIFT HISTORY", "ACTIVE CALLOUT", "CALENDAR" };

        [Fact]
        public void TheComputerOpensWithQOnlyInThePoliceCarAndWhileItIsSwitchedOn()
        {
            // With Enabled=false under [PatrolLinkCad], pressing Q after the startup wait must
            // draw no HOME label.
            using (GameSession session = new GameSession(Cad.Folder("[PatrolLinkCad]\nEnabled=false\n")))
            {
                session.Run("wait 25", "press Q");
                Assert.DoesNotContain("HOME @", session.Screen);
            }

            using (GameSession session = new GameSession())
            {
                Cad.Open(session);
                Assert.Contains("HOME @548,176", session.Screen);
                Assert.False(Game.IsPaused);
                session.Run("press Back");
                Assert.DoesNotContain("HOME @", session.Screen);

                // Holding F for 40 waits leaves the car, which the Null check on CurrentVehicle
                // confirms. Pressing Q on foot then only logs that an emergency vehicle is
                // required.
                session.Run("wait 25", "press Q", "hold F", "wait 40", "release F");
                Assert.Contains("CompuPro~s~ disconnected. Emergency vehicle required.", session.Messages);
                Assert.Null(session.Player.CurrentVehicle);
                session.Run("wait 25", "press Q");
                Assert.DoesNotContain("HOME @", session.Screen);
                Assert.Contains("CompuPro requires an emergency vehicle.", session.ReadLog());
            }
        }

        [Fact]
        public void EveryHomeItemOpensByKeysAndByMouse()
        {
            using (GameSession session = new GameSession())
            {
                Cad.Open(session);
                for (int i = 0; i < PageTitles.Length; i++)
                {
                    // This assumes the highlight is back on the first home item each time the test
                    // returns with Back; otherwise i Down presses would land on the wrong page.
                    for (int down = 0; down < i; down++) session.Run("press Down");
                    session.Run("press Return");
                    Assert.Contains(PageTitles[i] + " @548,176", session.Screen);
                    session.Run("press Back");

                    Cad.Click(session, HomeItem(i), true);
                    Assert.Contains(PageTitles[i] + " @548,176", session.Screen);
                    session.Run("press Back");
                }

                Cad.Click(session, "Close CompuPro", true);
                Assert.DoesNotContain("HOME @", session.Screen);
                session.Run("wait 25", "press Q", "press Up", "press Return");
                Assert.DoesNotContain("HOME @", session.Screen);
            }
        }

        private static string HomeItem(int index)
        {
            return new[] { "Vehicle Search", "Person Search", "Firearm Search", "Court System", "Case Files", "Traffic Stop Session", "Shift History", "Active Callout", "Calendar" }[index];
        }

        [Fact]
        public void VehicleSearchGivesTheProviderRecordTheManualRecordAndOpensAlprHits()
        {
            using (GameSession session = new GameSession())
            {
                Cad.Open(session);
                Cad.Click(session, "Vehicle Search");
                Cad.Click(session, "Click to search plate");
                Cad.Type(session, "7XYZ890");
                // Plate results sit at fixed rows in column x=760: the model at y=370, the
                // provider line at 608 and the vehicle state at 642.
                Assert.Contains("BLISTA @760,370", session.Screen);
                Assert.Contains("Native / limited @760,608", session.Screen);
                Assert.Contains("Vehicle still active @760,642", session.Screen);

                Cad.Click(session, "CLEAR");
                Cad.Click(session, "Click to search plate");
                Cad.Type(session, "zzz999");
                // The lowercase input "zzz999" is shown as "ZZZ999". A plate with no matching
                // vehicle falls back to "Manual Search" as its source line.
                Assert.Contains("ZZZ999 @760,336", session.Screen);
                Assert.Contains("No provider match / Unknown @760,438", session.Screen);
                Assert.Contains("Manual Search @760,608", session.Screen);

                Vehicle blista = World.GetAllVehicles().First(v => v.LicensePlate == "7XYZ890");
                // Records the hit straight into the data store, stamped with the current game
                // time. The following "wait 1" lets a frame draw, so LastFrameText contains the
                // new "ALPR 7XYZ890" entry.
                Cad.Context().DataStore.RecordAlprHit("7XYZ890", "Stolen", "Front", "Blista", "Dana Whitfield", null, blista, false, Game.GameTime);
                session.Run("wait 1");
                Assert.Contains("ALPR 7XYZ890 @", session.Screen);
                Cad.Click(session, "ALPR 7XYZ890");
                Assert.Contains("7XYZ890 (ALPR) @580,290", session.Screen);
                Assert.Contains("Stolen Vehicle @760,676", session.Screen);
            }
        }

        [Fact]
        public void PersonSearchFindsAPedByNameAndListsThePeopleIdentifiedInAStop()
        {
            using (GameSession session = new GameSession())
            {
                Cad.Open(session);
                Cad.Click(session, "Person Search");
                Cad.Click(session, "Click to search name");
                Cad.Type(session, "Lena Ortiz");
                Assert.Contains("Lena Ortiz @760,336", session.Screen);
                Assert.Contains("Valid / Unknown @760,438", session.Screen);
                Assert.Contains("Live ped linked @760,574", session.Screen);

                // Pulls a car over, then asks for ID, which makes the driver appear in the stop
                // list. The driver is listed in upper case as "MARCUS HALE" and cached with
                // provider "StopThePed".
                session.Run("pullover", "askid");
                Cad.Click(session, "Search");
                Assert.Contains("MARCUS HALE @594,", session.Screen);
                XElement cached = Cad.Data(session).Element("PedRecordCache").Elements("Ped").First(p => (string)p.Attribute("name") == "MARCUS HALE");
                Assert.Equal("StopThePed", (string)cached.Attribute("provider"));
                // The identification is also written to the shift history in the data file, as an
                // entry titled "ID Received".
                Assert.Contains("title=\"ID Received\"", Cad.Data(session).Element("ShiftHistory").ToString());

                Cad.Click(session, "MARCUS HALE");
                Assert.Contains("Marcus Hale @760,336", session.Screen);
            }
        }

        [Fact]
        public void FirearmSearchChecksASerialAndListsItAmongRecentFirearms()
        {
            using (GameSession session = new GameSession())
            {
                Cad.Open(session);
                Cad.Click(session, "Firearm Search");
                Cad.Click(session, "Click to search serial");
                // The serial "ab-1234" is shown upper-cased as "AB-1234" in the result. In the
                // recent-firearms list it appears without the hyphen as "AB1234".
                Cad.Type(session, "ab-1234");
                Assert.Contains("AB-1234 @760,336", session.Screen);
                Assert.Contains("CompuPro local / Native context @760,608", session.Screen);
                Cad.Click(session, "Search");
                Assert.Contains("AB1234  ", session.Screen);
            }
        }

        [Fact]
        public void CitationAndArrestReportsAreSavedWithTheirCourtCases()
        {
            using (GameSession session = new GameSession())
            {
                Cad.Open(session);
                Cad.WriteReport(session, "Marcus Hale", true, "Traffic Violations", "Speeding / $250", "Rolled the stop sign");
                Assert.Contains("citation printed: ~y~Speeding", session.Messages);
                Assert.Contains("Citation  Speeding  ", session.Screen);

                // Element takes the first Citation only, which is the one just written because
                // each session starts without seeded runtime data.
                XElement citation = Cad.Data(session).Element("Citations").Element("Citation");
                Assert.Equal("Marcus Hale", (string)citation.Attribute("person"));
                Assert.Equal("4ABC123", (string)citation.Attribute("plate"));
                Assert.Equal("250", (string)citation.Attribute("fine"));
                Assert.StartsWith("Rolled the stop sign", (string)citation.Attribute("notes"));

                Cad.WriteReport(session, "Tom Becker", false, "Charges: Traffic Crimes", "Reckless Driving", "Fled on foot");
                Assert.Contains("arrest report saved: ~y~Reckless Driving", session.Messages);
                XElement data = Cad.Data(session);
                Assert.Equal("Tom Becker", (string)data.Element("ArrestReports").Element("ArrestReport").Attribute("person"));
                string[] cases = data.Element("CourtCases").Elements("CourtCase").Select(c => (string)c.Attribute("source") + ":" + (string)c.Attribute("subject") + ":" + (string)c.Attribute("chargeOrOffense")).ToArray();
                // The expected order puts the arrest case before the citation case, even though
                // the citation was written first.
                Assert.Equal(new[] { "Arrest:Tom Becker:Reckless Driving", "Citation:Marcus Hale / 4ABC123:Speeding" }, cases);
            }
        }

        [Fact]
        public void CourtCaseFilesNotesShiftHistoryCalendarAndCalloutPages()
        {
            // A court date one day in the past, written in round-trip "o" format, makes the seeded
            // case due. Clicking it then reveals the outcome and sets resolved to true.
            string past = DateTime.UtcNow.AddDays(-1).ToString("o");
            string runtime = "<PatrolSuiteData><CourtCases><CourtCase id=\"CRT-1\" createdUtc=\"" + past + "\" courtDateUtc=\"" + past + "\" source=\"Citation\" subject=\"Ruth Kim / 1OLD111\" chargeOrOffense=\"Speeding\" resolved=\"false\" outcome=\"Pending\" /></CourtCases></PatrolSuiteData>";
            using (GameSession session = new GameSession(Cad.Folder(null, "PatrolSuite.Data.xml", runtime)))
            {
                Cad.Open(session);
                Cad.Click(session, "Court System");
                // The case row ends with the court date, converted to local time and formatted
                // MM/dd/yyyy, so the test rebuilds the label the same way.
                Cad.Click(session, "Citation  Ruth Kim / 1OLD111  Speeding  Court " + DateTime.UtcNow.AddDays(-1).ToLocalTime().ToString("MM/dd/yyyy"));
                Assert.Contains("Status: Court outcome revealed for Ruth Kim / 1OLD111.", session.Screen);
                Assert.Equal("true", (string)Cad.Data(session).Element("CourtCases").Element("CourtCase").Attribute("resolved"));
                Cad.Click(session, "Resolved");
                Assert.Contains("Citation  Ruth Kim / 1OLD111  Speeding  ", session.Screen);

                Cad.Click(session, "Person Search");
                Cad.Click(session, "Click to search name");
                Cad.Type(session, "Ruth Kim");
                Cad.Click(session, "Actions");
                Cad.Click(session, "Add Note");
                Cad.Type(session, "Witness to the crash");
                Cad.Click(session, "Attach Case File");
                Assert.Contains("added to case file.", session.Messages);

                Cad.Click(session, "Case Files");
                // The note is listed with its person and text at x=916. The search that produced
                // it is listed separately at x=548 as "Person Search: query / match".
                Assert.Contains(" Ruth Kim: Witness to the crash @916,", session.Screen);
                Assert.Contains(" Person Search: Ruth Kim / Ruth Kim @548,", session.Screen);
                Cad.Click(session, "Shift History");
                Assert.Contains("  Person  Person search  Ruth Kim @", session.Screen);
                Cad.Click(session, "Calendar");
                Cad.Click(session, "Court");
                Assert.Contains("Court: Ruth Kim / 1OLD111 - Speeding (", session.Screen);
                Cad.Click(session, "Active Callout");
                Assert.Contains("No active callout @760,300", session.Screen);
            }
        }

        [Fact]
        public void ActiveCalloutShowsTheRunningCalloutAndACitationFromItLinksIt()
        {
            using (GameSession session = new GameSession())
            {
                // Starts a callout named Burglary at world coordinates 20, 380 with the rest of
                // the line as its description, before the computer is opened.
                session.Run("callout Burglary 20 380 Alarm at a jewelry store");
                Cad.Open(session);
                Cad.Click(session, "Active Callout");
                Assert.Contains("Burglary @760,300", session.Screen);
                Assert.Contains("Running @760,334", session.Screen);
                Cad.Click(session, "Details");
                Assert.Contains("Alarm at a jewelry store @760,334", session.Screen);
                Assert.Contains("lspd @760,402", session.Screen);
                Cad.Click(session, "Location");
                Assert.Contains("Vespucci Boulevard @760,334", session.Screen);
                Assert.Contains("Little Seoul @760,368", session.Screen);
                Assert.Contains("381 m @760,402", session.Screen);

                Cad.Click(session, "Write Citation");
                Cad.Click(session, "Traffic Violations");
                Cad.Click(session, "+ Speeding / $250");
                Cad.Click(session, "Submit Citation");
                // A citation written from the Active Callout page gets the callout's name, state
                // and street appended to its notes.
                Assert.Contains("Linked Callout: Burglary / Running / Vespucci Boulevard", (string)Cad.Data(session).Element("Citations").Element("Citation").Attribute("notes"));
            }
        }

        [Fact]
        public void ATrafficStopShowsItsSessionAndTheServeKeyServesTheCitation()
        {
            using (GameSession session = new GameSession())
            {
                // The wait comes before pullover so the later Q press is not dropped by the open
                // delay after game start.
                session.Run("wait 25", "pullover");
                Cad.Open(session);
                Cad.Click(session, "Traffic Stop Session");
                Assert.Contains("SULTAN @760,310", session.Screen);
                Assert.Contains("4ABC123 @760,344", session.Screen);
                Assert.Contains("ID pending - not identified yet @760,378", session.Screen);
                session.Run("askid");
                Assert.Contains("Marcus Hale @760,378", session.Screen);

                Cad.WriteReport(session, "Marcus Hale", true, "Traffic Violations", "Failure to Signal / $150", "No signal");
                Ped marcus = Cad.PedNamed("Marcus Hale");
                // After leaving the car, the player walks to a point 1 m east and 2 m south of
                // Marcus. The serve prompt appears only once the player stands there and a frame
                // has drawn.
                session.Run("hold F", "wait 40", "release F", "walk " + (marcus.Position.X + 1f) + " " + (marcus.Position.Y - 2f), "wait 1");
                Assert.Contains("Press J to serve @", session.Screen);
                // The 90 waits give serving time to finish before the test checks the message, the
                // served flag and that the prompt is gone.
                session.Run("press J", "wait 90");
                Assert.Contains("citation served to ~y~Marcus Hale", session.Messages);
                Assert.Equal("true", (string)Cad.Data(session).Element("Citations").Element("Citation").Attribute("served"));
                Assert.DoesNotContain("Press J to serve", session.Screen);
            }
        }

        [Fact]
        public void PauseModePausesTheGameAndRunsTheScriptedShell()
        {
            // With CompuProDisplayMode=Pause, Q opens a full-screen shell that pauses the game and
            // locks input, instead of the overlay that leaves the game running.
            using (GameSession session = new GameSession(Cad.Folder("[PatrolLinkCad]\nCompuProDisplayMode=Pause\n")))
            {
                session.Run("wait 25", "press Q");
                Assert.Contains("PAUSED / INPUT LOCKED", session.Screen);
                Assert.Contains("SESSION STATUS @302,226", session.Screen);
                Assert.True(Game.IsPaused);

                session.Run("press E", "press E", "press Return");
                Assert.Contains("VEHICLE RECORDS @300,176", session.Screen);
                Cad.Type(session, "4ABC123");
                Assert.Contains("4ABC123 @954,", session.Screen);

                // Back held on a detail card closes the card, not the computer.
                session.Run("press Q", "press Return");
                Cad.Type(session, "Tom Becker");
                // Clicks a fixed screen point rather than a label, to open the detail card that
                // shows "Fine / Bond".
                session.Run("click 320 750");
                Assert.Contains("Fine / Bond", session.Screen);
                session.Run("hold Back", "wait 6", "release Back");
                Assert.DoesNotContain("Fine / Bond", session.Screen);
                Assert.Contains("PAUSED / INPUT LOCKED", session.Screen);

                // Delete leaves the shell entirely, removing the locked-input banner and unpausing
                // the game.
                session.Run("press Delete");
                Assert.DoesNotContain("PAUSED / INPUT LOCKED", session.Screen);
                Assert.False(Game.IsPaused);
            }
        }

        [Fact]
        public void ThePlacementEditorFromTheMainMenuMovesAndScalesAndSavesTheDisplay()
        {
            using (GameSession session = new GameSession())
            {
                // Ctrl+O opens the main menu; the two Select calls go through the CompuPro submenu
                // to the placement editor.
                session.Run("wait 25", "press LControlKey+O");
                session.Select("CompuPro");
                session.Select("Display Placement Editor");
                Assert.DoesNotContain("MENU", session.Screen);
                Assert.Contains("MOVE COMPUPRO  960,540  100%", session.Screen);

                // The asserted numbers trace as follows. Holding Right moves the display from
                // 960,540 to 990,540. The two scroll steps lower the scale from 100% to 90%.
                // Dragging from 1100,540 to 900,500 shifts it by -200,-40, ending at 790,500.
                session.Run("hold Right", "wait 10", "release Right", "scroll -1", "scroll -1");
                session.Run("mouse 1100 540", "hold LButton", "wait 1", "mouse 900 500", "wait 2", "release LButton", "wait 1");
                Assert.Contains("MOVE COMPUPRO  790,500  90%", session.Screen);
                session.Run("press Return");
                Assert.Contains("CompuPro display position saved.", session.Messages);

                // Return writes the placement to Config.ini as CadDisplayX, CadDisplayY and
                // CadDisplayScale, with the scale stored as a whole percentage.
                string ini = File.ReadAllText(session.ConfigPath);
                Assert.Contains("CadDisplayX=790", ini);
                Assert.Contains("CadDisplayY=500", ini);
                Assert.Contains("CadDisplayScale=90", ini);
            }
        }
    }
}
