/*
 * Drives a full game session through the CAD screen and checks what it draws and what it saves.
 * Each test opens a GameSession, sometimes seeded with a data file, court file or settings file
 * built by Cad.Folder. It works the UI with Cad.Click, Cad.Type and Run script steps, then reads
 * session.Screen, whose entries carry an "@x,y" position for each drawn text. The tests also read
 * the saved XML through Cad.Data, and the messages and last-frame text through HostControl.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Rage;
using Xunit;

namespace PatrolSuite.Tests
{
    public class CompuProRulesTests
    {
        /// <summary>
        /// Opens the plate search and clears it before focusing the field, so every plate is typed
        /// after the same clicks whatever page or text the last search left.
        /// </summary>
        private static void SearchPlate(GameSession session, string plate)
        {
            Cad.Click(session, "Vehicle Search");
            Cad.Click(session, "CLEAR");
            Cad.Click(session, "Click to search plate");
            Cad.Type(session, plate);
        }

        private static void SearchName(GameSession session, string name)
        {
            Cad.Click(session, "Person Search");
            Cad.Click(session, "CLEAR");
            Cad.Click(session, "Click to search name");
            Cad.Type(session, name);
        }

        /// <summary>
        /// Returns one "key|provider" string per child of the named cache list, such as
        /// "4ABC123|Native / limited". A missing attribute casts to null and adds nothing to the
        /// string.
        /// </summary>
        private static string[] Cached(GameSession session, string list, string key)
        {
            return Cad.Data(session).Element(list).Elements().Select(e => (string)e.Attribute(key) + "|" + (string)e.Attribute("provider")).ToArray();
        }

        [Fact]
        public void PlateLookupsTakeTheLiveVehicleThenTheCacheThenAManualRecord()
        {
            using (GameSession session = new GameSession())
            {
                Cad.Open(session);
                SearchPlate(session, "LSPD042");
                Assert.Contains("LSPD 042 @760,336", session.Screen);
                Assert.Contains("Vehicle still active @760,642", session.Screen);

                // The first search for a live plate writes the cache entry that the search after
                // the Delete must fall back on.
                SearchPlate(session, "4ABC123");
                Assert.Contains("4ABC123|Native / limited", Cached(session, "VehicleRecordCache", "plate"));
                World.GetAllVehicles().First(v => v.LicensePlate == "4ABC123").Delete();
                SearchPlate(session, "4ABC123");
                Assert.Contains("CompuPro Cache / Native / limited @760,608", session.Screen);
                Assert.Contains("Manual plate search matched CompuPro's learned record cache. @", session.Screen);

                // A plate with neither a live vehicle nor a cache entry gets a manual record, and
                // that record must not be written to the cache.
                SearchPlate(session, "ZZZ999");
                Assert.Contains("Manual Search @760,608", session.Screen);
                Assert.Contains("No live vehicle reference @760,642", session.Screen);
                Assert.DoesNotContain(Cached(session, "VehicleRecordCache", "plate"), p => p.StartsWith("ZZZ999"));
            }
        }

        [Fact]
        public void NameLookupsTakeALivePedByFullNameThenTheCacheThenAManualRecord()
        {
            // The seeded file holds one clean cached ped, "Jane Doe", so the last search can reach
            // a cache hit without first finding a live ped.
            using (GameSession session = new GameSession(Cad.Folder(null, "PatrolSuite.Data.xml", "<PatrolSuiteData><PedRecordCache><Ped name=\"Jane Doe\" provider=\"StopThePed\" warrants=\"No warrants\" /></PedRecordCache></PatrolSuiteData>")))
            {
                Cad.Open(session);
                // Part of a live ped's name gives the manual record.
                SearchName(session, "becker");
                Assert.Contains("becker @760,336", session.Screen);
                Assert.Contains("No provider match / Unknown @760,438", session.Screen);
                Assert.Contains("Manual Search @760,540", session.Screen);
                Assert.DoesNotContain(Cached(session, "PedRecordCache", "name"), n => n.StartsWith("BECKER"));

                // The full name of a live ped matches. The active warrant and the generated priors
                // are drawn together in the history line.
                SearchName(session, "Tom Becker");
                Assert.Contains("Tom Becker @760,336", session.Screen);
                Assert.Contains("Active Warrant @760,472", session.Screen);
                Assert.Contains("History: Active warrant detail available / Generated background priors: 2 prior item(s) @588,610", session.Screen);

                SearchName(session, "Lena Ortiz");
                // Cache keys are asserted in upper case ("LENA ORTIZ"), while the search itself
                // was typed in mixed case.
                Assert.Contains("LENA ORTIZ|Native / limited", Cached(session, "PedRecordCache", "name"));
                Cad.PedNamed("Lena Ortiz").Delete();
                SearchName(session, "Lena Ortiz");
                Assert.Contains("LENA ORTIZ @760,336", session.Screen);
                Assert.Contains("CompuPro Cache / Native / limited @760,540", session.Screen);

                // A cached clean record draws neither a warrant entry nor the wanted priors.
                SearchName(session, "Jane Doe");
                Assert.Contains("No warrants @760,472", session.Screen);
                Assert.Contains("History: No generated background priors @588,610", session.Screen);
            }
        }

        [Fact]
        public void EachOffenseAndChargeIsSavedWithACourtDateAtLeastThreeDaysOut()
        {
            // The court file asks for a one-day default, yet every case is expected three days
            // out, so three days is the floor.
            using (GameSession session = new GameSession(Cad.Folder(null, "PatrolSuite.Court.xml", "<PatrolSuiteCourt><Settings defaultDaysUntilCourt=\"1\" /></PatrolSuiteCourt>")))
            {
                Cad.Open(session);
                SearchName(session, "Ruth Kim");
                Cad.Click(session, "Citation");
                Cad.Click(session, "Submit Citation");
                // Submitting with no offenses leaves a status message, and the rest of the test
                // shows it saves no citation.
                Assert.Contains("Status: Add at least one citation offense.", session.Screen);
                Cad.Click(session, "Traffic Violations");
                Cad.Click(session, "+ Speeding / $250");
                Cad.Click(session, "+ Failure to Signal / $150");
                Cad.Click(session, "Submit Citation");
                SearchName(session, "Ruth Kim");
                Cad.Click(session, "Arrest");
                Cad.Click(session, "Charges: Traffic Crimes");
                Cad.Click(session, "+ Reckless Driving");
                Cad.Click(session, "Submit Arrest Report");

                XElement data = Cad.Data(session);
                // Two citation offenses and one arrest charge give three court cases. The offense
                // order asserted here is not the order they were clicked.
                Assert.Equal(new[] { "Failure to Signal", "Speeding" }, data.Element("Citations").Elements().Select(c => (string)c.Attribute("offense")));
                Assert.Single(data.Element("ArrestReports").Elements());
                XElement[] cases = data.Element("CourtCases").Elements().ToArray();
                Assert.Equal(3, cases.Length);
                foreach (XElement court in cases)
                {
                    TimeSpan untilCourt = (DateTime)court.Attribute("courtDateUtc") - (DateTime)court.Attribute("createdUtc");
                    // The window of 2.99 to 3.01 days allows about 14 minutes either side of
                    // exactly three days between creation and court date.
                    Assert.InRange(untilCourt.TotalDays, 2.99, 3.01);
                    // Every court case must have a case file with the same id.
                    Assert.Contains(data.Element("CaseFiles").Elements(), f => (string)f.Attribute("id") == (string)court.Attribute("id"));
                }
            }
        }

        [Fact]
        public void OnlyTheCitedPersonOnFootWithinReachGetsTheServePromptAndOnlyOnce()
        {
            using (GameSession session = new GameSession())
            {
                Cad.Open(session);
                Cad.WriteReport(session, "Ruth Kim", true, "Public Violations", "Public Intoxication / $500", "Staggering");
                // Right after the report is written, before the later steps, no serve prompt may
                // show.
                session.Run("press Back", "press Back", "wait 2");
                Assert.DoesNotContain("to serve", session.Screen);

                // The prompt is still absent after these steps. The only walk that brings it up is
                // the later one.
                session.Run("hold F", "wait 40", "release F", "walk 3 2", "wait 1");
                Assert.DoesNotContain("to serve", session.Screen);
                session.Run("walk 5 -1", "wait 1");
                Assert.Contains("Press J to serve @", session.Screen);
                // J is pressed twice with waits between, and exactly one served message must
                // appear. The prompt is gone afterwards.
                session.Run("press J", "wait 90", "press J", "wait 90");
                Assert.Single(HostControl.Messages, m => m.Contains("citation served to ~y~Ruth Kim"));
                Assert.DoesNotContain("to serve", session.Screen);
            }
        }

        [Fact]
        public void AnAlprHitUsesACachedRecordOnlyWhenAFullProviderWroteIt()
        {
            using (GameSession session = new GameSession())
            {
                Cad.Open(session);
                SearchPlate(session, "4ABC123");
                // With the vehicle deleted, the ALPR entry for 4ABC123 can only be resolved from
                // the cache that the search wrote.
                World.GetAllVehicles().First(v => v.LicensePlate == "4ABC123").Delete();
                // The positional arguments include the plate, a status text and a model. Only
                // 9GONE99 is given an owner name, which later shows as "Ann Gone".
                Cad.Context().DataStore.RecordAlprHit("4ABC123", "Expired", null, "Sultan", null, null, null, false, Game.GameTime);
                Cad.Context().DataStore.RecordAlprHit("9GONE99", "Stolen", null, "Blista", "Ann Gone", null, null, false, Game.GameTime);
                // One frame passes so that the two ALPR entries are drawn and can be clicked.
                session.Run("wait 1");

                // 9GONE99 has no cache entry, so its record comes from the hit alone: its owner
                // and a stolen status, labelled as a native source.
                Cad.Click(session, "ALPR 9GONE99");
                Assert.Contains("Native / limited @760,608", session.Screen);
                Assert.Contains("Ann Gone @760,404", session.Screen);
                Assert.Contains("Stolen Vehicle @760,540", session.Screen);

                Cad.Click(session, "ALPR 4ABC123");
                Assert.Contains("CompuPro Cache / Native / limited @760,608", session.Screen);
                Assert.Contains("4ABC123|Native / limited", Cached(session, "VehicleRecordCache", "plate"));
            }
        }

        [Fact]
        public void ClicksLandOnWhatIsDrawnWhenTheDisplayIsMovedAndScaled()
        {
            // The settings move the display to 700,600 at 80 scale. Every Cad.Click below must
            // still land on the drawn label, so hit testing follows the same move and scale.
            using (GameSession session = new GameSession(Cad.Folder("[PatrolLinkCad]\nCadDisplayX=700\nCadDisplayY=600\nCadDisplayScale=80\n")))
            {
                // The first step lets the session start up and the second opens the CAD. Its HOME
                // title is then drawn at x 370.
                session.Run("wait 25", "press Q");
                Assert.Contains("HOME @370,", session.Screen);

                Cad.Click(session, "Court System");
                Assert.Contains("COURT SYSTEM @", session.Screen);
                Cad.Click(session, "Resolved");
                Assert.Contains("No resolved court cases.", session.Screen);
                Cad.Click(session, "Settings");
                Assert.Contains("SETTINGS @", session.Screen);
                Cad.Click(session, "Color palette");
                Assert.Contains("Grey @", session.Screen);
                Cad.Click(session, "Calendar");
                Assert.Contains("CALENDAR @", session.Screen);

                // The 8 pixels between the Month and Court tabs belong to no tab.
                string month = HostControl.LastFrameText.First(t => t.StartsWith("Month @"));
                // The "Month @x,y" entry is split at '@' and ','. The click goes 82 pixels right
                // and 3 down of that point, into the gap.
                string[] xy = month.Substring(month.IndexOf('@') + 1).Split(',');
                session.Run("click " + (int.Parse(xy[0]) + 82) + " " + (int.Parse(xy[1]) + 3));
                // After the gap click the status still shows the earlier palette change, not a
                // calendar view change. Only the real Court tab click changes the view.
                Assert.Contains("Status: CompuPro color palette changed.", session.Screen);
                Cad.Click(session, "Court");
                Assert.Contains("Status: Calendar view changed to Court.", session.Screen);
            }
        }
    }
}
